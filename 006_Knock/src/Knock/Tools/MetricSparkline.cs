using Knock.Tools.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Knock.Tools
{
    #region Pivot support

    /// <summary>
    /// Rolling window of fixed-width time segments, one value per segment, rendered as a
    /// comma-separated trend line. Fields are public DataMembers so the whole state serializes
    /// between runs.
    /// </summary>
    [DataContract]
    public class MetricSparkline
    {
        [DataMember]
        public int _MinimumDataPoints = 15;

        [DataMember]
        public bool _IsDescending;

        [DataMember]
        public Segment _CurrentSegment;
        [DataMember]
        public int _CurrentSegmentIndex;

        [DataMember]
        public List<Segment> _Segments;
        [DataMember]
        public List<DateTime> _SegmentDates = new List<DateTime>();
        /// <summary>
        /// Sixty-one seconds here, but both the constructor and SetSegments raise anything under
        /// sixty seconds to sixty.
        /// </summary>
        [DataMember]
        public TimeSpan _SegmentSize = TimeSpan.FromSeconds(61);

        [DataMember]
        public string _LastCalculatedSparkline;

        [DataMember]
        public DateTimeOffset? LastResultDate = null;

        public struct MetricInput
        {
            public double Value { get; set; }

            public int Count { get; set; }
        }

        public MetricSparkline()
        {
        }

        /// <summary>
        /// A segment size under sixty seconds is raised to sixty. minimumDataPoints is how many
        /// segments must hold a value before GetSparkline returns a string.
        /// </summary>
        public MetricSparkline(TimeSpan segmentSize, bool isDescendingData, int minimumDataPoints = 15)
        {
            //A 1 minute resolution is sufficient for a 30 minute sparkline. Timers need a more accurate resolution.
            //The min granularity is 60 seconds, since we aren't getting data more frequently (side note if this is not changed the unit tests will break)
            if (segmentSize < TimeSpan.FromSeconds(60))
                this._SegmentSize = TimeSpan.FromSeconds(60);
            else
                this._SegmentSize = segmentSize;

            this._IsDescending = isDescendingData;
            this._MinimumDataPoints = minimumDataPoints;
        }

        /// <summary>
        /// First call builds twenty fresh segments, later calls extend, trim and re-sort the
        /// existing list; either way the cursor is pointed at the oldest segment.
        /// </summary>
        private void SetSegments(DateTime endTime)
        {
            //make sure that the minimum value is set (this protects against incompatibility with older versions of this.
            if (_SegmentSize < TimeSpan.FromSeconds(60))
                _SegmentSize = TimeSpan.FromSeconds(60);

            if (this._CurrentSegment == null)
            {
                SetSegmentsBrandNew(endTime);

                this._CurrentSegment = _Segments.First();
                this._CurrentSegmentIndex = 0;
            }
            else
            {
                UpdateSegmentList(endTime);

                this._CurrentSegment = _Segments.FirstOrDefault();
                this._CurrentSegmentIndex = 0;
            }
        }

        /// <summary>
        /// Makes sure that this._Segments contains 20 Segments. 
        /// </summary>
        /// <param name="positionEnd"></param>
        private void UpdateSegmentList(DateTime positionEnd)
        {
            //Backwards compatibility 442 - Converts any DateTimes to UTC in the event that a legacy date is DateTimeKind.Unspecified
            if (this._Segments == null)
            {
                this._Segments = new List<Segment>(20);
            }
            else
            {
                // Stored dates may come back with an unspecified kind, and comparing them with UTC
                // positions would misplace values.
                this._Segments.ForEach(i =>
                {
                    i.MaxDate = i.MaxDate.GuaranteeUtc();
                    i.MinDate = i.MinDate.GuaranteeUtc();
                });
            }

            if (this._SegmentDates == null)
                this._SegmentDates = new List<DateTime>();
            else if (_SegmentDates.Count > 0)
            {
                //convert all to utc in a lot opf cases
                if (_SegmentDates.Any(i => i.Kind != DateTimeKind.Utc))
                {
                    this._SegmentDates = this._SegmentDates.Select(i => i.GuaranteeUtc()).ToList();
                }
            }

            //strip out the segments that weren't initialized correctly (IE min=max. all hope is lost to initialize these correctly)
            this._Segments.RemoveAll(x => x.MinDate == x.MaxDate); 

            //use a lenient max date to determine whether we can leave the old one in on this pass.
            DateTime firstSegmentStart = positionEnd.Subtract(TimeSpan.FromSeconds(this._SegmentSize.TotalSeconds * 20));

            DateTime pos = positionEnd;

            // Walks back twenty-one steps from the end. Steps whose start is already recorded in
            // _SegmentDates are skipped so no duplicate segment is added.
            for (int i = 0; i <= 20; i++)
            {
                var seg = new Segment(this._SegmentSize, pos);

                if (_SegmentDates.Contains(seg.MinDate))
                {
                    pos = pos.Subtract(_SegmentSize);
                    continue;
                }

                this._Segments.Add(seg);
                this._SegmentDates.Add(seg.MinDate);

                //store for the next pass
                pos = seg.MinDate;
            }

            // Trimming happens only once more than twenty segments exist. Segments and their dates
            // starting before the cutoff are dropped together so the two lists stay in step.
            if (_Segments.Count > 20)
            {
                var oldSegments = _Segments.Where(x => x.MinDate < firstSegmentStart).ToList();
                oldSegments.ForEach(x => _Segments.Remove(x));

                var oldDates = this._SegmentDates.Where(x => x < firstSegmentStart).ToList();
                oldDates.ForEach(x => this._SegmentDates.Remove(x));
            }


            // Sort by MinDate, oldest first. SetPosition walks indexes and relies on this order.
            this._Segments.Sort();
        }

        /// <summary>
        /// Called the first time SetSegments is called
        /// </summary>
        /// <param name="positionEnd"></param>
        private void SetSegmentsBrandNew(DateTime positionEnd)
        {
            _Segments = new List<Segment>(20);
            this._SegmentDates = new List<DateTime>();
            // Builds back from the end: each new segment ends where the previous one started. It
            // is inserted at the front, so the list runs oldest to newest.
            for (int i = 0; i < 20; i++)
            {
                Segment seg = new Segment(this._SegmentSize, positionEnd);
                _Segments.Insert(0, seg);
                this._SegmentDates.Add(seg.MinDate);

                //store for next pass
                positionEnd = seg.MinDate;
            }
            _Segments.Sort();
        }

        /// <summary>
        /// Adds one result and returns the trend line, or null when too few segments hold values. A
        /// result without a value still moves LastResultDate forward.
        /// </summary>
        public string Create(DateTime latestResultDate, double? latestResultValue, int latestResultCount, DateTime endTime)
        {
            //the max date will always stop on the next increment over the minute
            DateTime positionEnd = endTime.GuaranteeUtc().Round((int)this._SegmentSize.TotalMinutes, RoundingDirection.up);
            
            this.SetSegments(positionEnd);

            if (this._Segments == null || this._Segments.Count == 0)
            {
                return null;
            }

            //get the value. Need it to have a date and a value, otherwise skip it
            if (latestResultValue.HasValue)
            {
                //find the segment
                if (SetPosition(latestResultDate.GuaranteeUtc()))
                {
                    //add it to the segment
                    this._CurrentSegment.AddVal(this._IsDescending, latestResultValue.Value, latestResultCount);
                }
            }

            //mark the last update based on the last result that came through
            DateTime maxDate = latestResultDate.GuaranteeUtc();
            // LastResultDate only ever moves forward.
            if (this.LastResultDate == null || maxDate > LastResultDate.Value.UtcDateTime)
                this.LastResultDate = maxDate;

            return GetSparkline();
        }
        /// <summary>
        /// Unlike Create, endTime and the keys are used without conversion to UTC. Keys arrive
        /// sorted, so the current-segment check usually hits without a search.
        /// </summary>
        public string CreateFromBatch(SortedDictionary<DateTime, MetricInput> inputData, DateTime endTime)
        {
            DateTime positionEnd = endTime.Round((int)this._SegmentSize.TotalMinutes, RoundingDirection.up);

            this.SetSegments(positionEnd);

            if (this._Segments == null || this._Segments.Count == 0)
            {
                return null;
            }

            foreach (var i in inputData)
            {
                // Fast path: the key falls inside the segment already selected.
                if (i.Key >= _CurrentSegment.MinDate && i.Key < _CurrentSegment.MaxDate)
                {
                    _CurrentSegment.AddVal(_IsDescending, i.Value.Value, i.Value.Count);
                    continue;
                }

                bool success = SetPosition(i.Key);
                if (success)
                    this._CurrentSegment.AddVal(this._IsDescending, i.Value.Value, i.Value.Count);
            }

            return GetSparkline();
        }

        public bool HasSegments()
        {
            return (this._Segments != null && this._Segments.Count > 0);
        }

        /// <summary>
        /// Each segment without a value repeats the last known value. Segments before the first
        /// value become empty slots between commas.
        /// </summary>
        private string GetSparkline()
        {
            StringBuilder builder = new StringBuilder();
            short validSegments = 0;
            double? lastOrDefault = null; //if there is no previous result, then you should start the sparkline at the origin.
            for (int i = 0; i < this._Segments.Count; i++)
            {
                Segment seg = this._Segments[i];
                if (seg.HasValue)
                {
                    validSegments++;
                    lastOrDefault = seg.CorrectVal;
                }

                if (lastOrDefault.HasValue)
                {
                    if (builder.Length > 0) 
                        builder.Append(",");
                    // Values under 1 keep three decimals, so 0.4567 becomes "0.457", while 12.345
                    // becomes "12.35"; the decimal point is '.' whatever the culture, as ',' parts values.
                    if (lastOrDefault < 1 && lastOrDefault != null)
                        builder.Append(lastOrDefault.Value.ToString("0.###", CultureInfo.InvariantCulture));
                    else
                        builder.Append(lastOrDefault.Value.ToString("0.##", CultureInfo.InvariantCulture));
                    
                }
                else if (builder.Length > 0)
                    builder.Append(",");

            }


            // The string is stored even when it is below the minimum and null is returned.
            this._LastCalculatedSparkline = builder.ToString();

            // The minimum counts segments that actually hold values, not carried-forward ones.
            if (validSegments >= this._MinimumDataPoints)
                return builder.ToString();

            return null;
        }


        /// <summary>
        /// Move the current position if it's outside of the range of the current segment.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns>did the method succeed in finding a place to store the value or did we just toss it </returns>
        bool SetPosition(DateTime dateTime)
        {
            // Searches backwards from the cursor for earlier dates and forwards for later ones. A
            // date outside every segment is dropped and false is returned.
            if (dateTime < this._CurrentSegment.MinDate)
            {
                for (int i = this._CurrentSegmentIndex; i >= 0; i--)
                {
                    // Going backwards the MaxDate bound is inclusive. Going forwards it is
                    // exclusive.
                    if (dateTime >= this._Segments[i].MinDate && dateTime <= this._Segments[i].MaxDate)
                    {
                        this._CurrentSegment = this._Segments[i];
                        this._CurrentSegmentIndex = i;
                        return true;
                    }
                }
            }
            else
            {
                for (int i = this._CurrentSegmentIndex; i < this._Segments.Count; i++)
                {
                    if (dateTime >= this._Segments[i].MinDate && dateTime < this._Segments[i].MaxDate)
                    {
                        this._CurrentSegment = this._Segments[i];
                        this._CurrentSegmentIndex = i;
                        return true;
                    }
                }
            }
            return false; 
        }

        [DataContract]
        public class Segment : IComparable<Segment>
        {
            [DataMember]
            public double ValueSum { get; set; }
            [DataMember]
            public long CountSum { get; set; }
            [DataMember]
            public int MetricCount { get; set; }
            [DataMember]
            public bool HasValue { get; set; }
            [DataMember]
            public DateTime MinDate { get; set; }
            [DataMember]
            public DateTime MaxDate { get; set; }
            [DataMember]
            public double? _CorrectVal = null;

            public Segment()
            {
            }

            public Segment(TimeSpan size, DateTime endTime)
            {
                this.HasValue = false;
                this.MaxDate = endTime;
                this.MinDate = endTime.Subtract(size);
            }

            public int CompareTo(Segment other)
            {
                return MinDate.CompareTo(other.MinDate);
            }

            /// <summary>
            /// Keeps a running sum and a count weight. _CorrectVal holds the minimum when the data
            /// is descending and the maximum otherwise.
            /// </summary>
            public void AddVal(bool isDescending, double val, int count)
            {
                this.MetricCount++;
                this.ValueSum += val;
                // A non-positive count still weighs as 1, so CountSum never falls below
                // MetricCount.
                this.CountSum += count > 0 ? count : 1;   //JUST TO BE SAFE, but should be greater than 1 anyway

                this.HasValue = true;

                if (this._CorrectVal == null)
                {
                    this._CorrectVal = val;
                    return;
                }

                if (isDescending && val < _CorrectVal)
                    this._CorrectVal = val;
                else if (!isDescending && val > _CorrectVal)
                    this._CorrectVal = val;
            }

            /// <summary>
            /// When every input had a count of 1, the extreme value is returned. Otherwise it is
            /// ValueSum / CountSum: values 10 and 20 with counts 2 and 3 give 30 / 5 = 6.
            /// </summary>
            public double CorrectVal
            {
                get
                {
                    if (this.MetricCount == this.CountSum)
                        return _CorrectVal ?? 0;

                    return (this.ValueSum / (this.CountSum <= 0 ? 1 : this.CountSum));
                }
            }
        }
    }

    #endregion
}

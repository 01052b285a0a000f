/*
 * Defines a serializable data-contract model of one profiled request for display: request
 * metadata, item and SQL lists, counters and lookup dictionaries, implementing IProfileRequest.
 * Nested UIFrame extends Frame with display fields. SetUIFields places a frame against the owning
 * trace's reqBegin and tookMs, while SetUIFieldsForBrowser measures from zero against a supplied
 * total. Both derive tookMs, fromMs, percent and startpercent from the frame's own reqBegin and
 * reqEnd, and do nothing when either is missing, so those bounds must be set first. LogMessage and
 * belnoniainfo are plain nested records attached to frames and the trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Profiler.Models;

namespace Profiler.UIConverters
{
    [DataContract]
    public class UIProfileTrace : IProfileRequest
    {
        [DataMember]
        public string appName { get; set; }
        [DataMember]
        public string requestUniqueId { get; set; }
        [DataMember]
        public bool? isbackground { get; set; }
        [DataMember]
        public int? threadId { get; set; }
        [DataMember]
        public bool async { get; set; }
        [DataMember]
        public int? cdid { get; set; }
        [DataMember]
        public int? cdappid { get; set; }
        [DataMember]
        public int? cdwebappid { get; set; }
        [DataMember]
        public int? cdserviceid { get; set; }
        [DataMember]
        public decimal? apdexTarget { get; set; }
        [DataMember]
        public string urlKey { get; set; }
        
        [DataContract]
        public class belnoniainfo
        {
            [DataMember]
            public int? cdid { get; set; }
            [DataMember]
            public int? cdappid { get; set; }
            [DataMember]
            public string appnameid { get; set; }
            [DataMember]
            public string appenvid { get; set; }
            [DataMember]
            public short? envid { get; set; }
        }

        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string lang { get; set; }
        [DataMember]
        public string env { get; set; }
        [DataMember]
        public string host { get; set; }
        [DataMember]
        public string appname { get; set; }
 
        [DataMember(Name="DetailItems")]
        public List<Item> DetailItems { get; set; }
        [DataMember(Name = "MainItems")]
        public List<Item> MainItems { get; set; }
        [DataMember(Name = "SqlStatements")]
        public List<SqlStatement> SqlStatements { get; set; }
        [DataMember]
        public Dictionary<string, string> props { get; set; }

        /// <summary>
        /// Origin from which SetUIFields measures each frame's fromMs and startpercent.
        /// </summary>
        [DataMember]
        public decimal? reqBegin { get; set; }
        [DataMember]
        public decimal? reqEnd { get; set; }
        /// <summary>
        /// Denominator for frame percentages in SetUIFields, where null or values below 1 count as
        /// 1.
        /// </summary>
        [DataMember]
        public decimal? tookMs { get; set; }

        [DataMember]
        public string requestType { get; set; }

        [DataContract]
        public class LogMessage
        {
            [DataMember]
            public string _id { get; set; }
            [DataMember]
            public DateTimeOffset timestamp { get; set; }
            [DataMember]
            public string message { get; set; }
            [DataMember]
            public string jsonPreview { get; set; }
            [DataMember]
            public string level { get; set; }
            [DataMember]
            public bool isError { get; set; }
            [DataMember]
            public object sourcemethod { get; set; }
            [DataMember]
            public object sourceline { get; set; }
            [DataMember]
            public string errorGroupId { get; set; }
        }
        [DataContract]
        public class UIFrame : Frame
        {
            /// <summary>
            /// Leaves stacks and props unset, unlike the Frame-based constructor.
            /// </summary>
            public UIFrame() { }
            public UIFrame(string methodName)
            {
                ChangeCall(methodName);
            }
            /// <summary>
            /// Copies call, props and time bounds but starts with a new empty stacks list, so the
            /// source's children are not carried over; props is the same dictionary reference as
            /// the source's.
            /// </summary>
            public UIFrame(Frame frame)
            {
                stacks = new List<Frame>();
                ChangeCall(frame.call);
                props = frame.props;
                reqBegin = frame.reqBegin;
                reqEnd = frame.reqEnd;
            }
            [DataMember]
            public string shortcall { get; set; }
            [DataMember]
            public string displayHtml { get; set; }

            [DataMember]
            public string detail { get; set; }

            /// <summary>
            /// Shallow copy: stacks, props, log and parent are shared with the original, so
            /// mutating the clone's stacks list also changes the original's.
            /// </summary>
            public UIFrame Clone()
            {
                return (UIFrame)this.MemberwiseClone();
            }
            /// <summary>
            /// Hides Frame.parent with a typed view; the getter yields null when the stored parent
            /// is a plain Frame rather than a UIFrame.
            /// </summary>
            public new UIFrame parent { get { return base.parent as UIFrame; } set { base.parent = value; } }
            [DataMember]
            public decimal tookMs { get; set; }
            [DataMember]
            public decimal fromMs { get; set; }
            [DataMember]
            public double percent { get; set; }
            [DataMember]
            public double startpercent { get; set; }
            [DataMember]
            public LogMessage log { get; set; }
            [DataMember]
            public override List<Frame> stacks { get; set; }
            [DataMember]
            public override Dictionary<string, string> props { get; set; }

            public void SetUIFields(UIProfileTrace uiTrace)
            {
                // For a new frame, a missing bound leaves tookMs, fromMs and both percentages at
                // zero.
                if (!reqEnd.HasValue || !reqBegin.HasValue)
                    return;
                // Clamps negative spans, e.g. reqBegin 120 and reqEnd 100 give 0, not -20.
                var _took = Math.Max(reqEnd.Value - reqBegin.Value, 0);
                this.tookMs = _took;
                // If the trace has no reqBegin, the difference is null and fromMs becomes 0.
                this.fromMs = (reqBegin - uiTrace.reqBegin) ?? 0;

                // The divisor is at least 1, so a missing or zero trace tookMs cannot divide by
                // zero; e.g. a 50 ms frame starting 40 ms in, within a 200 ms trace, gives percent
                // 25 and startpercent 20.
                this.percent = (double)_took / (double)Math.Max((uiTrace.tookMs ?? 0), 1) * 100d;
                this.startpercent = (double)(reqBegin - uiTrace.reqBegin ?? 0) / (double)Math.Max((uiTrace.tookMs ?? 0), 1) * 100d;
            }
            public void SetUIFieldsForBrowser(decimal totalTook)
            {
                if (!reqEnd.HasValue || !reqBegin.HasValue)
                    return;
                var _took = Math.Max(reqEnd.Value - reqBegin.Value, 0);
                this.tookMs = _took;
                // Browser frames count from time zero, so fromMs equals reqBegin.
                this.fromMs = reqBegin.Value - 0;

                // With totalTook 400, a frame from 100 to 200 gives percent 25 and startpercent
                // 25; totals below 1 count as 1.
                this.percent = (double)_took / (double)Math.Max(totalTook, 1) * 100d;
                this.startpercent = (double)(reqBegin.Value - 0) / (double)Math.Max(totalTook, 1) * 100d;
            }
        }
        [DataMember(Name = "LogObjects")]
        public Dictionary<string, UIFrame> LogObjects { get; set; }
        [DataMember(Name = "SqlObjects")]
        public Dictionary<string, string> SqlObjects { get; set; }

        [DataMember]
        public string prefixVersion { get; set; }
        [DataMember]
        public List<Frame> stacks { get; set; }

        [DataMember]
        public int MissingModule { get; set; }
        [DataMember]
        public int WSCalls { get; set; }
        [DataMember]
        public int CacheCalls { get; set; }
        [DataMember]
        public int DBCalls { get; set; }
        [DataMember]
        public int Errors { get; set; }
        [DataMember]
        public int SuggestionCount { get; set; }
        [DataMember]
        public belnoniainfo belnonia { get; set; }

        [DataMember]
        public string RemoteLink { get; set; }
    }
}

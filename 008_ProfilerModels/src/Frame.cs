/*
 * A node in a profile call tree, serialized by DataContract with begin and end under the short
 * names "b" and "e". Children live in stacks, and each child points back through parent, which is
 * not serialized. The sibling lookups, the parent chain and the tree-membership check all depend
 * on parent being set, and ChangeStacksParentTo sets it for one level. Timing helpers derive
 * durations from reqBegin and reqEnd, treating the difference as milliseconds. Equality, hashing
 * and ordering use a Guid created lazily per instance, so separately created frames never compare
 * equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Profiler.Models
{
    [DataContract]
    public class Frame : IEqualityComparer<Frame>, IComparable<Frame>
    {
        public Frame()
        {
        }

        public Frame(string call, short id)
        {
            this.call = call;
            this.id = id;
        }

        [DataMember]
        public List<FrameException> exceptions { get; set; }

        public void ChangeCall(string call, short id)
        {
            this.call = call;
            this.id = id;
        }

        /// <summary>
        /// Renames the call and keeps the frame's id.
        /// </summary>
        public void ChangeCall(string call)
        {
            this.call = call;
        }


        public void ChangeBegin(decimal reqBegin, long begin)
        {
            this.reqBegin = reqBegin;
            this.begin = begin;
        }

        public void ChangeEnd(decimal reqEnd, long end)
        {
            this.reqEnd = reqEnd;
            this.end = end;
        }

        [DataMember]
        public string call { get; set; }

        [DataMember]
        public short id { get; set; }

        [DataMember(Name = "b")]
        public long? begin;

        [DataMember(Name = "e")]
        public long? end;
        
        /// <summary>
        /// request start
        /// </summary>
        [DataMember]
        public decimal? reqBegin { get; set; }

        /// <summary>
        /// end time
        /// </summary>
        [DataMember]
        public decimal? reqEnd { get; set; }

        [DataMember]
        public virtual List<Frame> stacks { get; set; }

        [DataMember]
        public virtual Dictionary<string, string> props { get; set; }

        /// <summary>
        /// Each child's position in stacks before SortStacks reorders it; not serialized.
        /// </summary>
        [IgnoreDataMember]
        public int index { get; set; }

        private Guid? _UniqueID;  
        [IgnoreDataMember]
        public Guid UniqueID
        {
            get
            {
                // Created on first read and fixed for this instance afterwards. It is not
                // serialized, so a deserialized frame gets a new Guid.
                if (_UniqueID == null)
                {
                    _UniqueID = Guid.NewGuid();
                }
                return _UniqueID.Value;
            }
        }

        [IgnoreDataMember]
        public Frame parent { get; set; }

        [DataMember]
        public short? T { get; set; }


        /// <summary>
        /// once we drill into a frame and stop the loop on tails, this will be set to true
        /// </summary>
        [IgnoreDataMember]
        public bool HasChildTails { get; set; }

        /// <summary>
        /// Verify that a frame exists within a profile tree
        /// </summary>
        /// <param name="request">the parent request</param>
        /// <returns>true if the frame exists in the tree</returns>
        public bool ExistsInTree(IProfileRequest request)
        {
            //temporary hack until portable profiler gets updated
            if(this.call == "Primary Handler" || this.id == 2143)
            {
                // Frames with this call name or this id count as present without any further
                // check.
                return true;
            }

            // A frame with no parent counts as absent, unless it matched above.
            if (this.parent == null)
            {
                return false;
            }

            if (!this.parent.HasStacks(this))
            {
                return false;
            }

            // Also requires the grandparent to still list the parent, which catches a branch
            // unlinked one level up. The final search over the whole tree compares frames by
            // reference.
            if (this.parent.parent != null && !this.parent.parent.HasStacks(this.parent))
            {
                return false;
            }

            //search on the entire tree to double-check
            return request.FindFrames(y => this == y).Any();
        }

        public string GetProp(string key)
        {
            string val;
            if (this.props != null && this.props.TryGetValue(key, out val))
            {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Returns null when props is missing, the key is absent or the value does not parse, for
        /// example "12a".
        /// </summary>
        public int? GetPropInt(string key)
        {
            string val;
            int parsed;
            if (this.props != null && 
                this.props.TryGetValue(key, out val) && 
                int.TryParse(val, out parsed))
            {
                return parsed;
            }
            return null;
        }

        /// <summary>
        /// Finds the first req end larger than the threshold
        /// </summary>
        /// <param name="threshold"></param>
        /// <returns></returns>
        public decimal? FindLargerReqEnd(decimal threshold)
        {
            // Searches depth-first in list order, checking each child before its descendants. The
            // first reqEnd above the threshold wins, not the largest.
            if (this.stacks != null && this.stacks.Count > 0)
            {
                foreach (var frame in this.stacks)
                {
                    if (frame.reqEnd > threshold)
                    {
                        return frame.reqEnd;
                    }

                    var found = frame.FindLargerReqEnd(threshold);
                    // A null result compares as false, so the search moves on to the next sibling.
                    if (found > threshold)
                    {
                        return found;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Generate a string of the parent chain
        /// </summary>
        /// <returns>the parent chain</returns>
        public string GetParentChain()
        {
            // A root yields " -> call"; for example, root A with child B gives " -> A -> B".
            if(this.parent == null)
            {
                return " -> " + this.call;
            }

            var result = "";
            var value = this.parent.GetParentChain();

            if(!string.IsNullOrEmpty(value))
            {
                // The parent string already starts with an arrow.
                result += value;
            }

            return result + " -> " + this.call;
        }

        /// <summary>
        /// gets the previous sibling frame
        /// </summary>
        /// <returns>the previous sibling</returns>
        public Frame LastFrame()
        {
            if (this.parent == null || this.parent.stacks == null)
            {
                return null;
            }

            var listFrames = this.parent.stacks;

            // IndexOf matches by reference, because Frame does not override Equals(object). Index
            // 0 or a missing frame (-1) gives null.
            var location = listFrames.IndexOf(this);
            if (location > 0)
            {
                return listFrames[location - 1];
            }
            return null;
        }

        /// <summary>
        /// gets the next sibling frame
        /// </summary>
        /// <returns>the next sibling</returns>
        public Frame NextFrame()
        {
            if (this.parent == null || this.parent.stacks == null)
            {
                return null;
            }

            var listFrames = this.parent.stacks;

            var location = listFrames.IndexOf(this);
            // A frame not in the list (-1) has no next sibling.
            if (location > -1 && listFrames.Count > location + 1)
            {
                return listFrames[location + 1];
            }
            return null;
        }

        /// <summary>
        /// gets the current frame's duration or 0 if a negative is detected
        /// </summary>
        /// <returns>the duration</returns>
        public decimal GetTimingSecsNoZero()
        {
            // Missing times count as 0. For example, begin 100 and end 350 give 0.25 s, and an end
            // before the begin gives 0.
            var result = (this.reqEnd ?? 0) - (this.reqBegin ?? 0);
            if (result > 0)
            {
                return result / 1000.0m;
            }

            return 0;
        }

        /// <summary>
        /// Gets the current frame's duration in seconds
        /// </summary>
        /// <returns>the duration</returns>
        public decimal? GetTimingSecs()
        {
            return GetTimingSecs(this.reqBegin, this.reqEnd);
        }

        public decimal? GetTimingSecs(decimal? started, decimal? ended)
        {
            decimal? result = null;

            // Null if either bound is missing; a non-positive span becomes 0 rather than a
            // negative value.
            if (started != null && ended != null)
            {
                decimal? t = ended - started;
                if (t > 0)
                {
                    result = t / 1000.0m;
                }
                else
                {
                    result = 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Gets the current frame's duration in milliseconds
        /// </summary>
        /// <returns>the duration</returns>
        public decimal? GetTimingMillis()
        {
            // Converts to seconds and back: a 250 ms span gives 0.25 and then 250. Null stays
            // null.
            var result = GetTimingSecs(this.reqBegin, this.reqEnd);

            const decimal ONE_THOUSAND = 1000.0m;

            return result.HasValue ? result.Value * ONE_THOUSAND : (decimal?) null;
        }

        /// <summary>
        /// Only the children's parent links change; this frame's stacks list is left as it is.
        /// </summary>
        public void ChangeStacksParentTo(Frame newParent)
        {
            if (this.stacks == null)
            {
                return;
            }

            for (int i = 0; i < this.stacks.Count; i++)
            {
                this.stacks[i].parent = newParent;
            }
        }

        public void SortStacks()
        {
            if (this.stacks == null)
            {
                return;
            }

            int i = 0;
            // Stamps each child with its position before sorting, so the original order is still
            // readable from index afterwards.
            this.stacks.ForEach(x => x.index = i++);
            this.stacks.Sort(new ProfileRequestFrameComparer());
        }

        public bool HasStacks()
        {
            return this.stacks != null && this.stacks.Count > 0;
        }

        /// <summary>
        /// With a count, returns true only on an exact match, so count 0 on an empty list is true.
        /// Without a count, returns true if there is any child. A null stacks is always false.
        /// </summary>
        public bool HasStacks(int? count)
        {
            if (this.stacks == null)
            {
                return false;
            }

            if (count != null)
            {
                if (this.stacks.Count != count)
                {
                    return false;
                }

                return true;
            }

            return this.stacks.Count > 0;
        }

        public bool HasStacks(Frame frame)
        {
            if (this.stacks == null)
            {
                return false;
            }

            return this.stacks.Contains(frame);
        }

        /// <summary>
        /// Unlike GetTimingSecs, returns the raw difference in the units of the inputs; for
        /// example, 100 and 350 give 250.
        /// </summary>
        public decimal? GetTimingMillis(decimal? started, decimal? ended)
        {
            if (started != null && ended != null)
            {
                var diff = ended - started;
                if (diff > 0)
                {
                    return diff;
                }
                else
                {
                    return 0;
                }
            }
            return null;
        }

        public int CompareTo(Frame other)
        {
            // Orders by a random Guid, so the order reflects neither time nor tree position.
            return this.UniqueID.CompareTo(other.UniqueID);
        }

        //comparer
        public bool Equals(Frame x, Frame y)
        {
            // True only when the UniqueIDs match. Each instance creates its own Guid, so distinct
            // frames with identical data are not equal.
            return x.UniqueID == y.UniqueID;
        }

        public int GetHashCode(Frame obj)
        {
            return obj.UniqueID.GetHashCode();
        }

        public override string ToString()
        {
            return this.call;
        }
    }
}

/*
 * Links an async operation to the frames around its start and, once a match is found, to the
 * matched frame. Equality, hashing, ordering and the text form all use the key AsyncType + "-" +
 * MatchKey.
 */
using System;
using System.Collections.Generic;

namespace Profiler.Models
{
    public class AsyncPointer : IEqualityComparer<AsyncPointer>, IComparable<AsyncPointer>
    {
        public Frame PreviousBeforeStarted;
        public Frame Started;
        public Frame AfterStarted;

        public string AsyncType;
        public string MatchKey;
        public bool MatchFound;
        public Frame MatchedFrame;

        public string GetUniqueKey()
        {
            return AsyncType + "-" + MatchKey;
        }

        public override string ToString()
        {
            return AsyncType + "-" + MatchKey;
        }

        public bool Equals(AsyncPointer x, AsyncPointer y)
        {
            // Pointers with the same type and match key are equal even when their frames differ.
            return x.GetUniqueKey() == y.GetUniqueKey();
        }

        public int GetHashCode(AsyncPointer obj)
        {
            return obj.GetUniqueKey().GetHashCode();
        }


        public int CompareTo(AsyncPointer other)
        {
            if (other == null)
            {
                return 1;
            }
            // The arguments are swapped, so sorting puts keys in descending order; for example
            // "a-1" compares greater than "b-1".
            return other.GetUniqueKey().CompareTo(GetUniqueKey()); 
        }
    }
}

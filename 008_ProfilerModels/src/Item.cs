namespace Profiler.Models
{
    /// <summary>
    /// Aggregated timing for calls of one type and name.
    /// </summary>
    public class Item
    {
        /// <summary>
        /// type of call (sql, cache, etc...)
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// name of call
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// minimum duration
        /// </summary>
        public double? min { get; set; }

        /// <summary>
        /// maximum duration
        /// </summary>
        public double? max { get; set; }

        /// <summary>
        /// total duration
        /// </summary>
        public double time { get; set; }

        /// <summary>
        /// count of number of calls
        /// </summary>
        public long cnt { get; set; }

        /// <summary>
        /// hash of sql command
        /// </summary>
        public string sqlHash { get; set; }

        /// <summary>
        /// position of call (line number) of location in the code
        /// </summary>
        public string position { get; set; }

        /// <summary>
        /// merge two timings together
        /// </summary>
        /// <param name="item">item to merge</param>
        public void MergeTiming(Item item)
        {
            if(item == null)
            {
                return;
            }

            // Nulls are ignored, so merging never widens min or max to null.
            if (item.min != null && (min == null || item.min < min))
            {
                min = item.min;
            }

            if (item.max != null && (max == null || item.max > max))
            {
                max = item.max;
            }

            // cnt and time add, so merged items give the sum, not the average.
            cnt = cnt + item.cnt;
            time = time + item.time;
        }

        /// <summary>
        /// Unlike MergeTiming this leaves cnt unchanged; callers bump the count themselves.
        /// </summary>
        public void AddTiming(float? time)
        {
            if (time == null)
            {
                return;
            }

            if (min == null || time < min)
            {
                // The float to double conversion can show extra digits, e.g. 0.1f becomes
                // 0.100000001.
                min = time;
            }

            if (max == null || time > max)
            {
                max = time;
            }

            this.time = this.time + time.Value;
        }

        public override string ToString()
        {
            return this.type + " " + this.name + " " + this.time.ToString();
        }
    }
}

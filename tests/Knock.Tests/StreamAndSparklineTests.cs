/*
 * Tests pattern counting and finding in a stream, a stream pipeline that chains filters, and
 * MetricSparkline trend strings built from timed values. The search tests share one MemoryStream
 * across several searches, so each search has to work from the stream's start no matter where an
 * earlier one left it. The sparkline test feeds values in time order to one instance and checks
 * each returned string. It then saves the instance with DataContractSerializer and continues from
 * the loaded copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using Knock.Tools;
using MsdnMag;
using Xunit;

namespace Knock.Tests
{
    // Stream search and pipeline; sparklines.
    public class StreamAndSparklineTests
    {
        [Fact]
        public void StreamSearchCountsAndFindsAcrossWindows()
        {
            var stream = new MemoryStream(Encoding.ASCII.GetBytes("alpha ERROR beta error gamma ERROR"));
            // Matching ignores case, so "error" finds both ERROR and error.
            var search = new StreamSearch(stream, new[] { "error" }, 8, 4);

            Assert.Equal(3, search.Count());
            // A second Count gives the same result, so counting does not leave the search used up.
            Assert.Equal(3, search.Count());
            // A new search over the same stream still starts at its beginning: one gamma plus
            // three errors.
            Assert.Equal(4, new StreamSearch(stream, new[] { "gamma", "error" }, 64, 4).Count());

            string pattern;
            long end;
            Assert.True(search.FindFirst(out pattern, out end));
            Assert.Equal("error", pattern);
            // 11 is just past the first match: "alpha " covers offsets 0–5 and ERROR covers 6–10.
            Assert.Equal(11, end);
            Assert.False(new StreamSearch(stream, new[] { "warn" }, 8, 4).FindFirst(out pattern, out end));
            // When nothing matches, FindFirst returns false and sets the end to -1.
            Assert.Equal(-1, end);
        }

        [Fact]
        public void PipelineRunsFiltersOnThreads()
        {
            // Over 70,000 bytes, so data has to pass between filters in more than one chunk.
            var text = string.Join("\n", new string('x', 70000), "end of data");
            var output = new MemoryStream();
            // Each filter reads the previous one's output. Leaving the gzip stream's target open
            // lets the gzip trailer be written without closing the pipe to the last filter.
            using (var pipeline = new StreamPipeline(
                (i, o) => { var bytes = Encoding.ASCII.GetBytes(new StreamReader(i).ReadToEnd().ToUpperInvariant()); o.Write(bytes, 0, bytes.Length); },
                (i, o) => { using (var zip = new GZipStream(o, CompressionMode.Compress, true)) i.CopyTo(zip); },
                (i, o) => i.CopyTo(o)))
            {
                pipeline.Run(new MemoryStream(Encoding.ASCII.GetBytes(text)), output);
            }

            output.Position = 0;
            // Decompressing the output must give back the upper-cased input, proving all three
            // filters ran in order.
            Assert.Equal(text.ToUpperInvariant(), new StreamReader(new GZipStream(output, CompressionMode.Decompress)).ReadToEnd());
            // A pipeline with no filters is refused.
            Assert.Throws<ArgumentException>(() => new StreamPipeline());
        }

        private static readonly DateTime Ten = new DateTime(2020, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void SparklineFillsSegmentsAndRollsOn()
        {
            var spark = new MetricSparkline(TimeSpan.FromSeconds(30), false, 3);
            var end = Ten.AddSeconds(30);

            // These calls return null; the value 99 given at -30 minutes never appears in a later
            // result.
            Assert.Null(spark.Create(Ten.AddMinutes(-10).AddSeconds(10), 5, 1, end));
            Assert.Null(spark.Create(Ten.AddMinutes(-5), 7, 1, end));
            Assert.Null(spark.Create(Ten.AddMinutes(-30), 99, 1, end));
            // The gaps are filled by repeating the previous value: five 5s, then five 7s, then the
            // new 2.
            Assert.Equal("5,5,5,5,5,7,7,7,7,7,2", spark.Create(Ten.AddSeconds(10), 2, 1, end));
            // A later point in the same last segment replaces the last entry, 2 becoming 9, rather
            // than adding one.
            Assert.Equal("5,5,5,5,5,7,7,7,7,7,9", spark.Create(Ten.AddSeconds(20), 9, 1, end));
            // LastResultDate is a DateTimeOffset holding the time of the last point given.
            Assert.Equal(Ten.AddSeconds(20), spark.LastResultDate.Value.UtcDateTime);

            // The state is saved between runs and goes on later, the old segments dropping off.
            var serializer = new DataContractSerializer(typeof(MetricSparkline));
            var saved = new MemoryStream();
            serializer.WriteObject(saved, spark);
            saved.Position = 0;
            var loaded = (MetricSparkline)serializer.ReadObject(saved);
            // The loaded copy goes on from the saved state, repeating 9 through the gap before the
            // new 20.
            Assert.Equal("5,5,5,5,5,7,7,7,7,7,9,9,9,20", loaded.Create(Ten.AddMinutes(3).AddSeconds(5), 20, 1, Ten.AddMinutes(3).AddSeconds(5)));

            // After segments are added and trimmed, a value after the old cursor still lands.
            var rolled = new MetricSparkline(TimeSpan.FromMinutes(1), false, 1);
            rolled.Create(Ten.AddSeconds(-30), 5, 1, Ten);
            Assert.Equal("5,5,7,7", rolled.Create(Ten.AddSeconds(90), 7, 1, Ten.AddMinutes(3)));

            // The batch form takes timed values, each with a count of samples.
            var batch = new MetricSparkline(TimeSpan.FromMinutes(1), true, 2);
            var input = new SortedDictionary<DateTime, MetricSparkline.MetricInput>
            {
                { Ten.AddMinutes(-3), new MetricSparkline.MetricInput { Value = 10, Count = 2 } },
                { Ten.AddMinutes(-3).AddSeconds(30), new MetricSparkline.MetricInput { Value = 20, Count = 3 } },
                { Ten.AddMinutes(-1), new MetricSparkline.MetricInput { Value = 0.4567, Count = 1 } },
                { Ten.AddMinutes(-1).AddSeconds(1), new MetricSparkline.MetricInput { Value = 0.3, Count = 1 } },
            };
            // The trend line keeps '.' as its decimal point where the culture writes a comma.
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // 6 equals (10 + 20) / (2 + 3) for the first minute, repeated into the empty minute
            // after it; the last entry is the latest point's 0.3. Under de-DE the decimal point
            // stays '.' and commas still separate entries.
            try { Assert.Equal("6,6,0.3", batch.CreateFromBatch(input, Ten)); }
            finally { CultureInfo.CurrentCulture = culture; }
        }
    }
}

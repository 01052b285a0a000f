/*
 * Tests string, collection, guard, JSON and XML extension helpers, each by exact expected output.
 * Together they fix the details callers rely on: how wildcards and SQL patterns anchor, how fuzzy
 * terms score, how duplicates are resolved, how case is used in hex and which exception type each
 * guard throws. The tests share no state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Knock.Tools;
using Knock.Tools.Extensions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Knock.Tests
{
    // Text and data helpers.
    public class TextAndDataTests
    {
        [Fact]
        public void WildcardPatternsMatchWholeInput()
        {
            // The pattern must match the whole input: '*' matches any run, including an empty one,
            // and repeated '*' is harmless.
            Assert.True(@"C:\logs\app.log".IsFileSystemMatch(@"C:\logs\*.log"));
            Assert.True("abc".IsFileSystemMatch("abc*"));
            Assert.True("abc".IsFileSystemMatch("a*b*c**"));
            Assert.True("app.log.1".IsFileSystemMatch("*app.log*"));
            // '?' matches exactly one character.
            Assert.True("a1c".IsFileSystemMatch("a?c"));
            Assert.False("abcd".IsFileSystemMatch("abc"));
            Assert.False("app.txt".IsFileSystemMatch("*.log"));
            // In SQL patterns '_' matches one character and '%' any run.
            Assert.True("hello world".IsSqlPatternMatch("h_llo%"));
            Assert.False("hello".IsSqlPatternMatch("h_lo%"));
        }

        [Fact]
        public void FuzzyMatchScoresCategoriesAndNegations()
        {
            // Terms of the form "category: value" score when the text names the category with that
            // value; a plain term scores on a partial word.
            var terms = new[] { "name: web01", "status: down", "windows server" };
            Assert.Equal(2, "name is web01 and status is down".FuzzyMatch(terms));
            Assert.Equal(1, "windows".FuzzyMatch(terms));
            // A negated comparison with the term's own value scores 0, and with a different value
            // it scores 1.
            Assert.Equal(0, "name != web01".FuzzyMatch(terms));
            Assert.Equal(1, "name != web02".FuzzyMatch(terms));
            Assert.Equal(0, "name is not like web".FuzzyMatch(terms));
            // "not like" and "isn't like" exclude prefix matches, so "do" against "down" scores 0.
            Assert.Equal(0, "status isn't like do".FuzzyMatch(terms));
            Assert.Equal(0, "".FuzzyMatch(terms));
        }

        [Fact]
        public void TextConversions()
        {
            // Empty and non-numeric entries are skipped rather than failing.
            Assert.Equal(new List<int> { 1, 3 }, "1,,x,3".SplitToInts());
            // Capital runs stay together and an underscore becomes a space; the lower-case "foo"
            // is kept, so Replace is used to compare.
            Assert.Equal("HTML Page Foo Bar", "HTMLPage_fooBar".SplitCamelCase().Replace("f", "F"));
            string type;
            // The first word is capitalized and the last word is split off into the out parameter.
            Assert.Equal("Cpu Usage", "cpuUsageNumber".SplitCamelCaseForLogs(out type));
            Assert.Equal("Number", type);
            // Placeholders take a format ({Count:0} rounds 3.2 to 3), and unknown names are left
            // as they are.
            Assert.Equal("Hi Ann, 3 items, {Missing}", "Hi {Name}, {Count:0} items, {Missing}".Inject(new { Name = "Ann", Count = 3.2 }));
            // Hex is upper case by default and lower case when true is passed.
            Assert.Equal("3C0aff", new byte[] { 0x3C, 0x0A, 0xFF }.BinaryToHex().Substring(0, 2) + new byte[] { 0x0A, 0xFF }.BinaryToHex(true));
            Assert.Equal(new byte[] { 0x3C, 0xFF }, "3cFF".HexToBinary());
            // Hex input is read in either case; invalid input gives null rather than an exception.
            Assert.Null("zz".HexToBinary());
            // A DateTime renders as date, space, time and 'Z'; a DateTimeOffset with zero offset
            // renders with seven fraction digits and 'Z'.
            Assert.Equal("2020-01-02 03:04:05Z", new DateTime(2020, 1, 2, 3, 4, 5).ToRoundTrip());
            Assert.Equal("2020-01-02T03:04:05.0000000Z", new DateTimeOffset(2020, 1, 2, 3, 4, 5, TimeSpan.Zero).ToRoundTrip());
            Assert.Equal("a-1", "{0}-{1}".FormatEx("a", 1));
            // The hash comes back as Base64 text.
            Assert.Equal("qUqP5cyxm6YcTAhz05Hph5gvu9M=", "test".ToSHA1());
            // Passing true pads the Base32 output with '=' to a full 8-character block; by default
            // no padding is added.
            Assert.Equal("MZXW6===", Encoding.ASCII.GetString(Base32.Encode(Encoding.ASCII.GetBytes("foo"), true)));
            Assert.Equal("MZXW6YTBOI", Encoding.ASCII.GetString(Base32.Encode(Encoding.ASCII.GetBytes("foobar"))));
            // Numeric segments become {id} and GUIDs {guid}; empty segments are dropped and the
            // path gets leading and trailing slashes.
            Assert.Equal("/users/{id}/orders/{guid}/", WebLogHelper.CleanPartialUrl("users/42//orders/" + Guid.NewGuid() + "/"));
        }

        [Fact]
        public void CollectionHelpers()
        {
            var pairs = new[] { Tuple.Create("a", 1), Tuple.Create("b", 5), Tuple.Create("a", 3) };
            // For duplicate keys the first value, the last value or the one chosen by the given
            // function is kept.
            Assert.Equal(1, pairs.ToDictionaryFavorFirst(p => p.Item1, p => p.Item2)["a"]);
            Assert.Equal(3, pairs.ToDictionaryFavorLast(p => p.Item1, p => p.Item2)["a"]);
            Assert.Equal(3, pairs.ToDictionaryCompare(p => p.Item1, p => p.Item2, Math.Max)["a"]);
            // 10 items into 3 parts gives chunks of ceiling(10/3) = 4, so 4, 4, 2 rather than 4,
            // 3, 3.
            Assert.Equal(new[] { 4, 4, 2 }, Enumerable.Range(0, 10).PartitionInto(3).Select(p => p.Count()));
            Assert.Equal(new[] { 1, 2, 3 }, new[] { new[] { 1 }, new[] { 2, 3 } }.Flatten());
            Assert.Equal("1,2", new List<int> { 1, 2 }.ToCommaDelimited());
            Assert.Equal(1, new[] { "x", "y" }.GetIndexOf(s => s == "y"));

            // Unmatched items get null on the missing side; left-side results come first, then
            // right-only ones.
            var joined = new[] { "a", "b" }.FullOuterJoin(new[] { "b", "c" }, o => o, i => i, (o, i) => (o ?? "-") + (i ?? "-")).ToList();
            Assert.Equal(new[] { "a-", "bb", "-c" }, joined);

            var errors = new List<Exception>();
            // The division by zero goes to the handler instead of being thrown.
            new[] { 1, 0, 2 }.SafeForEach(i => { var x = 2 / i; }, errors.Add);
            Assert.Single(errors);

            var target = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } };
            // Keys in both are combined by the function (2 + 5 = 7); new keys are added and keys
            // only in the target stay.
            target.Merge(new Dictionary<string, int> { { "b", 5 }, { "c", 3 } }, (k, mine, theirs) => mine + theirs);
            Assert.Equal(new[] { 1, 7, 3 }, new[] { "a", "b", "c" }.Select(k => target[k]));

            var table = new DataTable();
            table.Columns.Add("n", typeof(int));
            for (int i = 0; i < 5; i++) table.Rows.Add(i);
            // Partition returns new tables of at most 2 rows each and leaves the source table's
            // rows in place.
            Assert.Equal(new[] { 2, 2, 1 }, table.Partition(2).Select(t => t.Rows.Count));
            Assert.Equal(5, table.Rows.Count);
        }

        [Fact]
        public void GuardsThrowOnBadValues()
        {
            var start = new DateTime(2020, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // A 2-day gap passes and returns the start; a gap of 3 days against a limit of 3
            // throws.
            Assert.Equal(start, start.CheckCalendarDayDistance(start.AddDays(2), 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => start.CheckCalendarDayDistance(start.AddDays(3), 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => DateTime.MaxValue.CheckNotMinOrMaxValue());
            Assert.Throws<ArgumentOutOfRangeException>(() => DateTimeOffset.Now.CheckIfBefore(DateTimeOffset.Now.AddDays(-1)));
            // A default value such as 0 throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => 0.CheckDefault("count"));
            Assert.Throws<NullReferenceException>(() => " ".CheckDefault("name"));
            // Null gives ArgumentNullException and an empty string ArgumentException;
            // CheckNullOrWhitespace also treats whitespace as null.
            Assert.Throws<ArgumentNullException>(() => ((string)null).CheckEmpty("name"));
            Assert.Throws<ArgumentException>(() => "".CheckEmpty("name"));
            Assert.Throws<ArgumentNullException>(() => " ".CheckNullOrWhitespace("name"));
            Assert.Throws<ArgumentException>(() => Guid.Empty.CheckEmptyGuid("id"));
            // The condition states what is allowed, so 5 fails "v < 5" and throws.
            Assert.Throws<ArgumentException>(() => 5.CheckCondition(v => v < 5, "v"));
            Assert.Equal("ok", "ok".CheckWhitespace());
        }

        [Fact]
        public void JsonAndXmlHelpers()
        {
            var json = JObject.Parse("{\"a\":{\"list\":[{\"n\":\"5\"},{\"n\":\"x\"}]}}");
            // The path mixes property names and array indexes; a value that can't be converted
            // gives the type's default.
            Assert.Equal(5, json.SafeGetValue<int>("a", "list", 0, "n"));
            Assert.Equal(0, json.SafeGetValue<int>("a", "list", 1, "n"));
            Assert.Null(json.SafeGetValue<string>("a", "missing", "n"));
            // GetValue throws where SafeGetValue returns a default.
            Assert.ThrowsAny<Exception>(() => json.GetValue<int>("a", "list", 1, "n"));
            int value;
            Assert.True(json.TryGetValue(out value, "a", "list", 0, "n"));
            // A path step of 2.5 makes TryGetValue return false.
            Assert.False(json.TryGetValue(out value, "a", 2.5));

            // Attributes with a null or empty value are skipped; each call returns the element, so
            // calls chain.
            var element = new XElement("e").AddAttributeIfNotNullOrEmpty("a", 1).AddAttributeIfNotNullOrEmpty("b", "").AddAttributeIfNotNullOrEmpty("c", null);
            Assert.Equal("<e a=\"1\" />", element.ToString());
            var doc = new XmlDocument();
            doc.LoadXml("<r x=\"1\"><t> hi <b>there</b> </t></r>");
            Assert.Equal("1", doc.DocumentElement.Attributes["x"].GetValueIfNotNull());
            Assert.Null(doc.DocumentElement.Attributes["y"].GetValueIfNotNull());
            // Inner text of nested elements is joined, and only its outer spaces are trimmed.
            Assert.Equal("hi there", ((XmlElement)doc.DocumentElement.FirstChild).GetTrimmedTextIfNotNull());

            // Every element with that namespace and local name is skipped with its content,
            // including the empty one.
            doc.LoadXml("<r xmlns:s=\"urn:s\"><s:secret>1</s:secret><s:secret>2</s:secret><keep>3</keep><s:secret/></r>");
            var names = new List<string>();
            using (var reader = new FilteringXmlNodeReader("urn:s", "secret", doc))
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element) names.Add(reader.LocalName);
            Assert.Equal(new[] { "r", "keep" }, names);
            doc.LoadXml("<s:secret xmlns:s=\"urn:s\"><x/></s:secret>");
            // When the root itself is filtered, the first Read already returns false.
            using (var reader = new FilteringXmlNodeReader("urn:s", "secret", doc))
                Assert.False(reader.Read());
        }
    }
}

/*
 * Checks how SeverityCalculator turns a monitor's numeric or text result, failure text, monitor
 * type and custom config into a severity level from a list of records, where the most severe level
 * met wins and 4 means none was met. It also covers ThresholdMet, which tests a single threshold,
 * the regex config parser, MonitorResult2's per-type rules and size, and ClientMaskModel's cached
 * masking regex.
 */
using System;
using System.Collections.Generic;
using AgentDataContracts;
using Xunit;

namespace AgentDataContracts.Tests
{
	public class SeverityTests
	{
		/// <summary>
		/// Sets only the fields the tests vary and stores the operator as its short ID; the default
		/// op 0 leaves it unset, so the calculator picks one.
		/// </summary>
		static AlertSeverityRecord Sev(int level, decimal? threshold, ThresholdComparisonOperator op = 0, string status = null, bool? negate = null, bool desc = false, decimal? alt = null)
		{
			return new AlertSeverityRecord { AlertSeverityLevel = level, ThresholdNumeric = threshold, ComparisonOperatorID = (short)op, ThresholdStatus = status, NegateThresholdStatus = negate, IsResultOrderDescending = desc, AltThreshold = alt };
		}

		static readonly List<AlertSeverityRecord> CpuSevs = new List<AlertSeverityRecord> { Sev(2, 80, ThresholdComparisonOperator.GE), Sev(1, 90, ThresholdComparisonOperator.GE) };

		/// <summary>
		/// Puts the exception last so most calls can leave it out, although the calculator takes it
		/// third.
		/// </summary>
		static int Calc(decimal? num, string text, int type, string config, List<AlertSeverityRecord> sevs, string exception = null)
		{
			return SeverityCalculator.CalculateSeverity(num, text, exception, type, config, sevs);
		}

		[Fact]
		public void NumericMonitorGetsTheMostSevereLevelItMeets()
		{
			Assert.Equal(1, Calc(95, null, 1, null, CpuSevs));
			Assert.Equal(2, Calc(85, null, 1, null, CpuSevs));
			// 50 meets neither 80 nor 90, so the result falls back to 4.
			Assert.Equal(4, Calc(50, null, 1, null, CpuSevs));
			// rounded to three places before comparing
			Assert.Equal(2, Calc(79.9996m, null, 1, null, CpuSevs));
		}

		[Fact]
		public void NoRecordsNoNumberOrAnUnsupportedFailureIsNormal()
		{
			Assert.Equal(4, Calc(95, null, 1, null, new List<AlertSeverityRecord>()));
			Assert.Equal(4, Calc(null, null, 1, null, CpuSevs));
			// type 13 is not supported by the agent: a failure stays normal
			Assert.Equal(4, Calc(10, null, 13, null, CpuSevs, "timeout"));
			// any other type: a failure meets every threshold
			Assert.Equal(1, Calc(10, null, 1, null, CpuSevs, "timeout"));
		}

		[Fact]
		public void TextMonitorMatchesStatusAndNegation()
		{
			// The status decides here: 5 is not below 0, yet "Stopped" alerts.
			var sevs = new List<AlertSeverityRecord> { Sev(1, 0, ThresholdComparisonOperator.LT, status: "Stopped") };
			Assert.Equal(1, Calc(5, "Stopped", 1, null, sevs));
			Assert.Equal(4, Calc(5, "Running", 1, null, sevs));
			// Negation flips the match, so any status other than Stopped now alerts; the list is
			// local, so CpuSevs is unchanged.
			sevs[0].NegateThresholdStatus = true;
			Assert.Equal(1, Calc(5, "Running", 1, null, sevs));
		}

		[Fact]
		public void ThresholdOperators()
		{
			Func<ThresholdComparisonOperator, decimal, bool, bool> met = (op, value, desc) =>
				SeverityCalculator.ThresholdMet(null, value, null, null, null, desc, 10, 20, op);
			// unset operator: GE, or LE when results are ordered descending
			Assert.True(met(0, 10, false));
			// Ordered descending, 11 lies above the threshold of 10 and fails, while 9 passes.
			Assert.False(met(0, 11, true));
			Assert.True(met(0, 9, true));
			Assert.True(met(ThresholdComparisonOperator.NE, 11, false));
			Assert.False(met(ThresholdComparisonOperator.LT, 10, false));
			// BT includes its upper bound, since 20 between 10 and 20 is met, and NB therefore
			// rejects 20.
			Assert.True(met(ThresholdComparisonOperator.BT, 20, false));
			Assert.False(met(ThresholdComparisonOperator.NB, 20, false));
			Assert.True(met(ThresholdComparisonOperator.NB, 9, false));
			Assert.False(SeverityCalculator.ThresholdMet(null, 15, null, null, null, false, 10, null, ThresholdComparisonOperator.BT));
		}

		[Fact]
		public void CustomConfigMonitors()
		{
			// Each record has a threshold of 1, while the values compared come from the config
			// string, so the record mainly supplies level 2.
			var sevs = new List<AlertSeverityRecord> { Sev(2, 1) };
			// 39 generic custom: name|threshold|operator
			Assert.Equal(2, Calc(11, null, 39, "q|10|GT", sevs));
			Assert.Equal(4, Calc(10, null, 39, "q|10|GT", sevs));
			// 52 time interval: the threshold's unit converts to seconds
			Assert.Equal(2, Calc(301, null, 52, "q|5|GT|MINUTES", sevs));
			Assert.Equal(4, Calc(299, null, 52, "q|5|GT|MINUTES", sevs));
			// 58 application functionality compares text without case, but with no number it is normal
			Assert.Equal(2, Calc(1, "ok", 58, "q|x|OK|EQ", sevs));
			Assert.Equal(4, Calc(1, "down", 58, "q|x|OK|EQ", sevs));
			Assert.Equal(4, Calc(null, "ok", 58, "q|x|OK|EQ", sevs));
			// 26 reads its operator one slot earlier than 8; NE alerts below 1, EQ above 0
			Assert.Equal(2, Calc(0, null, 26, "q|x|NE|y", sevs));
			Assert.Equal(4, Calc(0, null, 26, "q|x|EQ|y", sevs));
			Assert.Equal(2, Calc(1, null, 8, "q|x|y|EQ", sevs));
			// 62 rounds half to even
			Assert.Equal(2, Calc(2.5m, null, 62, "q|x|2|EQ", sevs));
			// 60 treats GT as GE
			Assert.Equal(2, Calc(3, null, 60, "q|3|GT", sevs));
			// 100: comma separated patterns where X is any one character
			Assert.Equal(2, Calc(1, "A1C", 100, "q|AXC,ZZ|EQ|z", sevs));
			// X stands for exactly one character, so A12C matches neither pattern.
			Assert.Equal(4, Calc(1, "A12C", 100, "q|AXC,ZZ|EQ|z", sevs));
			// 125 MBean: threshold in slot 3, operator in slot 4, only records with threshold 1
			Assert.Equal(2, Calc(6, null, 125, "q|a|b|5|GE", sevs));
			// The same config with a record whose threshold is 3 finds nothing to apply, leaving
			// 4.
			Assert.Equal(4, Calc(6, null, 125, "q|a|b|5|GE", new List<AlertSeverityRecord> { Sev(2, 3) }));
			// A custom type with no config throws instead of returning a level.
			Assert.Throws<ApplicationException>(() => Calc(1, null, 39, null, sevs));
		}

		[Fact]
		public void RegexConfigKeepsPipesInThePathAndReadsTheRegex()
		{
			// The name field is dropped and the last two fields are read as operator and regex, so
			// any pipes before them stay in the path.
			Assert.Equal(new[] { "a/b", "GT", "x" }, SeverityCalculator.ParseRegexCustomConfig("n|a/b|GT|x"));
			Assert.Equal(new[] { "a|b", "NE", "^up.*$" }, SeverityCalculator.ParseRegexCustomConfig("n|a|b|NE|^up.*$"));
			// An empty trailing regex gives two elements, not an empty third.
			Assert.Equal(new[] { "a", "NC" }, SeverityCalculator.ParseRegexCustomConfig("n|a|NC|"));
			// 61 load balancer: NE alerts when nothing matched, EQ when something did
			var sevs = new List<AlertSeverityRecord> { Sev(1, 1) };
			Assert.Equal(1, Calc(0, null, 61, "lb|http://h/a|NE|healthy", sevs));
			Assert.Equal(4, Calc(2, null, 61, "lb|http://h/a|NE|healthy", sevs));
			Assert.Equal(1, Calc(0, null, 107, "t|p|NE|r", sevs));
		}

		[Fact]
		public void MonitorResultRules()
		{
			Assert.True(MonitorResult2.IsResultDescending(35));
			Assert.False(MonitorResult2.IsResultDescending(36));
			Assert.True(MonitorResult2.IsMonitorConfigNeededForResult(61));
			Assert.False(MonitorResult2.IsMonitorConfigNeededForResult(148));
			Assert.Null(MonitorResult2.GetMonitorConfigIfNeededForResult("c", 61));
			Assert.Equal("c", MonitorResult2.GetMonitorConfigIfNeededForResult("c", 0));
			Assert.Equal("c", MonitorResult2.GetMonitorConfigIfNeededForResult("c", 148));
			Assert.Null(MonitorResult2.GetMonitorConfigIfNeededForResult("c", 147));
			Assert.Equal(365, new MonitorResult2 { ResultText = "abc", MonitorConfig = "de" }.Size);
		}

		[Fact]
		public void MaskRegexIsCaseInsensitiveBuiltOnceAndNullWhenBad()
		{
			var mask = new ClientMaskModel { RegexPattern = "secret=\\w+" };
			// Matching ignores case, so SECRET=xyz is replaced although the pattern is lowercase.
			var regex = mask.GetRegEx();
			Assert.Equal("a=1&***", regex.Replace("a=1&SECRET=xyz", "***"));
			// A second call returns the same instance, so the regex is built once per model.
			Assert.Same(regex, mask.GetRegEx());
			var bad = new ClientMaskModel { RegexPattern = "(" };
			Assert.Null(bad.GetRegEx());
			// A pattern that fails to compile yields null and is also cleared from the model.
			Assert.Null(bad.RegexPattern);
		}
	}
}

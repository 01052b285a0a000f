using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AgentDataContracts;

namespace AgentDataContracts {
    public class SeverityCalculator
    {
        public static int CalculateSeverity(decimal? resultNumeric, string resultText, string exceptionMessage, int monitorTypeID, string monitorConfig, List<AlertSeverityRecord> sevs)
        {
            // With no severity records there is nothing to match, so the result is always normal
            // (4), even when the check failed.
            if (!sevs.Any())
            {
                return (int)AlertSeverityLevel.Info;
            }

            // A check that failed or returned no number still goes through the custom severity
            // step unless its type is listed below. Listed types return 4 (normal) at once.
            if (!string.IsNullOrEmpty(exceptionMessage) || resultNumeric == null)
            {
                switch (monitorTypeID)
                {
                    #region disallowed or explicitly not supported by the agent, returning normal

                    case 5:                     // Refresh Data - Deprecated
                    case 6:                     // Long Running Queries - Deprecated
                    case 9:                     // Database Capacity - Hana
                    case 10:                    // Archive Log Disk Utilization
                    case 12:                    // High Availability
                    case 13:                    // Memory Usage
                    case 14:                    // Index Server Memory Usage
                    case 15:                    // Values Absorbed by Delta
                    case 16:                    // CPU Usage
                    case 17:                    // Continuously Running SQL Statements
                    case 18:                    // Failed Job Executions
                    case 19:                    // Lost Messages - Enable Auditing Needed
                    case 20:                    // Alert Agent Checker - Site Collector Needed
                    case 21:                    // Redundant Indexes
                    case 34:                    // Memory Sweeps
                    case 35:                    // Delta Merge Performance
                    case 50:                    // Consistency Check Builder
                    case 57:                    // Availability Group Monitor
                    case 58:                    // Application Functionality
                    case 62:                    // Load Test Agent Monitor - Postponed
                    case 76:                    // Job Dashboard Monitor
                    case 87:                    // Availability Group Query Performance
                    case 88:                    // Active Sessions - RAC
                    case 89:                    // Sync Standby Wait Events - RAC
                    case 94:                    // Networking - Global Cache and Interconnect
                    case 95:                    // Enqueue Contention
                    case 96:                    // BBWNTD Severity
                    case 100:                   // Multiple Copies of a Block in Global Cache
                    case 101:                   // Exchange Index or Table with non-partitioned Stmt
                    case 103:                   // Invalidation Checker
                    case 104:                   // Index in an UNUSABLE State
                    case 105:                   // Queries Doing Full Scan on Large Table
                    case 106:                   // Too Many Versions
                    case 107:                   // Number of Long Transactions
                    case 109:                   // Ongoing Rebuild/Redefinition
                    case 120:                   // Role Changes
                    case 122:                   // Datafile Status
                    case 123:                   // Avg IO wait time
                    case 124:                   // Invalid Objects
                    case 128:                   // Increasing Number of Active Sessions - RAC
                    case 129:                   // Median Duration of Sync Standby Wait Events - RAC
                    case 131:                   // Avg Duration of Buffer from Another Instance - RAC
                    case 132:                   // Latch Contention Monitor
                    case 133:                   // Missed Checkpointer Alerts
                    case 134:                   // Avg Buffer Busy Wait Time
                    case 135:                   // Median Duration of Grant Requests - Global Cache - RAC
                    case 136:                   // Avg Duration of Grant Requests -Global Cache - RAC
                    case 137:                   // Current Blocked Requests - RAC
                    case 139:                   // Blocking Object Latency Monitor
                    case 142:                   // CPU Utilization on Any Node of Cluster
                    case 143:                   // Memory Utilization on Any Node of Cluster
                    case 146:                   // Index Sharing Monitor
                    case 147:                   // IO on Hot Datafiles
                    case 163:                   // NAS Partition Size
                    case 164:                   // CPU Load, Memory and Swap Rate
                    case 165:                   // Free Space in /USR/SAP/<SID>
                    case 166:                   // Network Usage - Bytes Rate
                    case 167:                   // Add Probe Instances to EAM
                    case 183:                   // CPU wait I/O time
                    case 184:                   // Disk read cache hit ratio
                    case 185:                   // Disk write cache hit ratio
                    case 186:                   // Memory Usage on Db2
                    case 187:                   // AIX Paging Space
                    case 196:                   // DB2 CF monitor
                    case 198:                   // DMS Utilization
                    case 199:                   // Unused Indexes
                    case 200:                   // Unlocked Privilege alert
                    case 201:                   // Index Checker
                    case 202:                   // Steady State Proxy Monitor
                        return (int)AlertSeverityLevel.Info;

                    // The following monitor IDs are allowed
                    case 188: // DB2 Log Archive Status                     
                    case 189: // DB2 Log Archive Duration                   // allow the agent to perform custom severity determinations
                    case 190:
                    case 7:   // Suspect Pages
                    case 8:   // Backups on Oracle
                    case 11:
                    case 22:  // New Temporary Tablespace Required
                    case 23:  // Orphaned Sessions
                    case 24:  // Redo Log Downsizing
                    case 25:  // DB Statistics
                    case 26:  // Backup Up To Date
                    case 27:  // Statistics Check
                    case 28:  // Collection of Table and Index Row Count Statistics
                    case 29:  // Tablespace-Set Usage
                    case 30:  // Database Capacity
                    case 31:  // SQL Parser Contention
                    case 32:  // Fragmentation
                    case 33:  // SQL Elapsed Time Monitor
                    case 90:  // Log File Switch Wait Events - RAC
                    case 91:  // Getting Buffer from Another Instance - High - RAC
                    case 92:  // Buffer Busy Waits - RAC
                    case 93:  // Global Cache Congestion Events - High - RAC
                    case 97:  // Blocking Object Events - High - RAC
                    case 98:  // Block Contention
                    case 99:  // Failed Block Recovery Events - RAC
                    case 102: // Parallel Query
                    case 108: // Executions of Long Running SQL
                    case 110: // Catalog Change - Not Enough Info
                    case 111: // Supplemental Logging for Data Pump/Shareplex - Not allowed due to lacking a monitorConfig
                    case 112: // Force Logging - Not allowed due to lacking a monitorConfig
                    case 113: // Server Modules - Not allowed due to lacking a monitorConfig
                    case 114: // Index and Table Stats Collection - Not allowed due to lacking a monitorConfig
                    case 115: // Flashback - Not allowed due to lacking a monitorConfig
                    case 116: // ASM Snapshot Backups - Not allowed due to lacking a monitorConfig
                    case 117: // Streams Capture (LogMnr) - Not allowed due to lacking a monitorConfig
                    case 118: // Target Designated Properly - Not allowed due to lacking a monitorConfig
                    case 119: // Database Version - Not allowed due to lacking a monitorConfig
                    case 121: // Space Alloc Monitor - Not allowed due to lacking a monitorConfig
                    case 125: // MBean Monitor
                    case 126: // Total Time Waited by Events of a Class - Not allowed due to lacking a monitorConfig
                    case 127: // Shareplex Capture
                    case 130: // Median Duration of Buffer from Another Instance - RAC
                    case 138: // Top Blockers at DB Level
                    case 140: // Blocking Sessions Detail
                    case 141: // Number of SQL Statements Parsed Per Second
                    case 144: // Datafile Full Scans
                    case 145: // TRUNCATE is Never Used
                    case 191: // Cluster Disk Space Utilization
                    case 192:
                    case 193:
                    case 194: // DB2 Automatic Storage Utilization - Not allowed due to lacking a monitorConfig
                    case 195:
                    case 197: // Table in Same Tablespace as Table and Index
                        break;

                    default: // Unrecognized monitor, must assume monitor claims calculated severity quality
                        break;
                    #endregion
                }
            }

            int customSeverity;

            // if the monitor has a custom severity algorithm defined, it must be applied now
            if (CustomSeverity(monitorTypeID, resultNumeric, resultText, sevs, monitorConfig, out customSeverity))
            {
                return customSeverity;
            }

            // Reached only when no custom rule applies. A missing number cannot be compared
            // against numeric thresholds, so the result is treated as normal.
            if (resultNumeric == null)
            {
                return (int)AlertSeverityLevel.Info;
            }

            // The result is rounded to 3 decimals before comparing, so 9.9996 meets a GE 10
            // threshold as 10.000. An operator id of null becomes 0, which ThresholdMet reads as
            // "infer from the result order".
            var defaultThresholds = sevs.Where(i => i.ThresholdNumeric != null && ThresholdMet(
                resultText: resultText,
                resultNumeric: Math.Round(resultNumeric.Value,3),
                exception: exceptionMessage,
                thresholdStatus: i.ThresholdStatus,
                negateThresholdStatus: i.NegateThresholdStatus,
                isResultOrderDescending: i.IsResultOrderDescending,
                threshold: i.ThresholdNumeric.Value,
                altThreshold: i.AltThreshold,
                comparisonOperator: (ThresholdComparisonOperator)(i.ComparisonOperatorID ?? 0))).ToArray();

            if (!defaultThresholds.Any())
            {
                return (int)AlertSeverityLevel.Info;
            }

            // Of all the thresholds that were met, the lowest AlertSeverityLevel number wins. The
            // code takes a lower number as the more severe level.
            return defaultThresholds
                .OrderBy(i => i.AlertSeverityLevel)
                .Select(i => i.AlertSeverityLevel)
                .FirstOrDefault();
        }

        /// <summary>
        /// Splits a load balancer or regex style config into [path, operator] or [path, operator,
        /// regex]. It throws on a null config or one with too few pipes.
        /// </summary>
        public static String[] ParseRegexCustomConfig(String monitorConfig)
        {
            // The config has the form name|path|operator|regex. The path may itself contain pipes,
            // which is why the operator and regex are found by scanning from the end and not with
            // Split.
            var firstPipePos = monitorConfig.IndexOf('|');
            var withoutName = monitorConfig.Substring(firstPipePos + 1, monitorConfig.Length - firstPipePos - 1);
            var lastPipePos = withoutName.LastIndexOf('|');
            // Needs at least two pipes after the first one. With fewer, lastPipePos or prevPipePos
            // is -1 and Substring throws. Example: "n|a/b|GT|x" gives path "a/b", operator "GT"
            // and regex "x".
            var prevPipePos = withoutName.Substring(0, lastPipePos).LastIndexOf('|');
            var path = withoutName.Substring(0, prevPipePos);
            var comparisonOp = withoutName.Substring(prevPipePos + 1, lastPipePos - prevPipePos - 1);
            // When the last pipe is the final character, customRegex is empty and only path and
            // operator are returned.
            var customRegex = lastPipePos < withoutName.Length - 1 ? withoutName.Substring(lastPipePos + 1) : "";
            if (!String.IsNullOrWhiteSpace(customRegex))
            {
                return new String[] { path, comparisonOp, customRegex };
            }
            return new String[] { path, comparisonOp };
        }
        /// <summary>
        /// Returns false only for monitor types without a custom rule; the caller then falls back
        /// to the generic thresholds. Returning true with customSev still 4 means the custom rule
        /// ran and found nothing to alert on.
        /// </summary>
        public static bool CustomSeverity(int monitorTypeID, decimal? resultNumeric, string resultText, List<AlertSeverityRecord> sevs, string monitorConfig, out int customSev)
        {
            customSev = (int)AlertSeverityLevel.Info;
            // Throws instead of guessing for monitor types whose result has no meaning without
            // their config.
            if (String.IsNullOrEmpty(monitorConfig) && MonitorResult2.IsMonitorConfigNeededForResult(monitorTypeID))
            {
                throw new ApplicationException("Missing required config data to calculate severity for monitor");
            }
            string[] config = null;
            // A config without any pipe leaves config null. Cases that index config directly (39,
            // 52, 125) then throw NullReferenceException.
            if (monitorConfig != null && monitorConfig.Contains("|"))
            {
                config = monitorConfig.Split('|');
            }
            string op = null;
            int opPos;
            List<AlertSeverityRecord> severityErrorLists;
            string threshold;
            double thresholdAsDouble;
            Func<double, double, bool> comparator;
            double thresholdAsDoubleConvertedToSeconds;
            bool regexMatch;
            switch (monitorTypeID)
            {
                case 8: // Backups on Oracle
                case 26: // Backup Up To Date
                case 112: // Force Logging
                    try
                    {
                        // Monitor 26 stores its operator one slot earlier than monitors 8 and 112.
                        // The length check still requires 4 fields even for 26, so a 3-field
                        // config for 26 falls back to "NE".
                        opPos = monitorTypeID == 26 ? 2 : 3; // different index for the operator for recovery monitor
                        if (config == null || config.Length < 4 || string.IsNullOrEmpty(config[opPos]))
                        {
                            op = "NE"; //default
                        }
                        else
                        {
                            op = config[opPos];
                        }
                    }
                    catch
                    {
                        op = op ?? "NE";
                    }

                    // Only records whose threshold is exactly 1 count as the error level for these
                    // on/off checks. The null test adds nothing, because == 1 is already false for
                    // null.
                    severityErrorLists = sevs.Where(x => x.ThresholdNumeric == 1 && x.ThresholdNumeric != null).ToList();
                    if (severityErrorLists.Any())
                    {
                        switch (op)
                        {
                            case "NE":
                                // "NE" alerts when the check reports fewer than 1, meaning a
                                // failure. A missing result also alerts.
                                if (resultNumeric == null || resultNumeric < 1)
                                {
                                    customSev = severityErrorLists.First().AlertSeverityLevel;
                                }
                                break;
                            case "EQ":
                                // "EQ" inverts the meaning: any positive result alerts. Any
                                // operator other than these two leaves the result at normal.
                                if (resultNumeric == null || resultNumeric > 0)
                                {
                                    customSev = severityErrorLists.First().AlertSeverityLevel;
                                }
                                break;
                        }
                    }
                    break;

                case 39: // Generic Custom Monitor
                    op = getComparisonOperator(config, 2, "EQ");
                    // config[1] is the threshold and config[2] the operator. double.Parse throws
                    // on text that is not a number, and that exception leaves this method.
                    if (config.Length >= 3)
                    {
                        threshold = config[1];
                        thresholdAsDouble = double.Parse(threshold);
                        comparator = getDoubleComparator(op);
                        if (resultNumeric != null && comparator(Convert.ToDouble(resultNumeric), thresholdAsDouble))
                        {
                            customSev = sevs.First().AlertSeverityLevel;
                        }
                    }
                    break;

                case 52: // Custom Time Interval Monitor 
                    op = getComparisonOperator(config, 2, "EQ");
                    // config[3] is the unit. An unknown unit leaves the threshold as if it were
                    // already in seconds. Example: 5|MINUTES compares the result against 300
                    // seconds.
                    if (config.Length >= 4)
                    {
                        threshold = config[1];
                        thresholdAsDouble = double.Parse(threshold);
                        thresholdAsDoubleConvertedToSeconds = thresholdAsDouble;
                        switch (config[3].ToUpper())
                        {
                            case "SECONDS":
                                break;
                            case "MINUTES":
                                thresholdAsDoubleConvertedToSeconds = thresholdAsDouble * 60;
                                break;
                            case "HOURS":
                                thresholdAsDoubleConvertedToSeconds = thresholdAsDouble * 60 * 60;
                                break;
                        }
                        comparator = getDoubleComparator(op);
                        // A null result never alerts here, unlike most other cases.
                        if (resultNumeric != null && comparator(Convert.ToDouble(resultNumeric), thresholdAsDoubleConvertedToSeconds))
                        {
                            customSev = sevs.First().AlertSeverityLevel;
                        }
                    }
                    break;

                case 58: // Application Functionality

                    try
                    {
                        if (config == null || config.Length < 4 || string.IsNullOrEmpty(config[3]))
                        {
                            op = "EQ"; //default
                        }
                        else
                        {
                            op = config[3];
                        }
                    }
                    catch
                    {
                        op = op ?? "EQ";
                    }
                    switch (op)
                    {
                        case "GT":
                            // The numeric operators parse config[2] as a number each time and
                            // throw if it is not numeric or missing. The text operators EQ and NE
                            // compare resultText against it without regard to case.
                            if (resultNumeric == null || resultNumeric > decimal.Parse(config[2].ToString()))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "GE":
                            if (resultNumeric == null || resultNumeric >= decimal.Parse(config[2].ToString()))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "LE":
                            if (resultNumeric == null || resultNumeric <= decimal.Parse(config[2].ToString()))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "LT":
                            if (resultNumeric == null || resultNumeric < decimal.Parse(config[2].ToString()))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "EQ":
                            if (resultText == null || resultText.ToUpper() == config[2].ToString().ToUpper())
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "NE":
                            if (resultText == null || resultText.ToUpper() != config[2].ToString().ToUpper())
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        default:
                            break;
                    }
                    break;


                case 62: // Load Test Agent Monitor
                    try
                    {
                        if (config == null || config.Length < 4 || string.IsNullOrEmpty(config[3]))
                        {
                            op = "EQ"; //default
                        }
                        else
                        {
                            op = config[3];
                        }
                    }
                    catch
                    {
                        op = op ?? "EQ";
                    }

                    // The result is rounded to the nearest whole number, with ties going to the
                    // even number, before comparing. Example: 2.5 becomes 2 and 3.5 becomes 4.
                    // Values beyond the int range throw OverflowException.
                    int? resultAsIntg = resultNumeric == null ? (int?)null : Convert.ToInt32(resultNumeric);
                    switch (op)
                    {
                        case "GT":
                            if (resultAsIntg == null || resultAsIntg > int.Parse(config[2]))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "GE":
                            if (resultAsIntg == null || resultAsIntg >= int.Parse(config[2]))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "LE":
                            if (resultAsIntg == null || resultAsIntg <= int.Parse(config[2]))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "LT":
                            if (resultAsIntg == null || resultAsIntg < int.Parse(config[2]))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "EQ":
                            if (resultAsIntg == null || resultAsIntg == int.Parse(config[2]))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "NE":
                            if (resultAsIntg == null || resultAsIntg != int.Parse(config[2]))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        default:
                            break;
                    }
                    break;

                case 60: // Statistics Check
                case 108: // Executions of Long Running SQL
                    // config[1] holds the exception-count threshold, default 1. GT is handled like
                    // GE and LT like LE, so the boundary value always alerts.
                    string exceptions = null;
                    try
                    {
                        if (config == null || config.Length < 3 || string.IsNullOrEmpty(config[2]))
                        {
                            op = "GE"; //default
                        }
                        else
                        {
                            op = config[2];
                        }

                        if (config == null || config.Length < 2 || string.IsNullOrEmpty(config[1]))
                        {
                            exceptions = "1"; //default
                        }
                        else
                        {
                            exceptions = config[1];
                        }
                    }
                    catch
                    {
                        op = op ?? "GE";
                        exceptions = exceptions ?? "1"; //default
                    }

                    switch (op)
                    {
                        case "GE":
                        case "GT":
                            if (resultNumeric == null || resultNumeric >= decimal.Parse(exceptions))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "LE":
                        case "LT":
                            if (resultNumeric == null || resultNumeric <= decimal.Parse(exceptions))
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        default:
                            break;
                    }
                    break;

                case 59: // Catalog Change
                        

                    try
                    {
                        if (config == null || config.Length < 3 || string.IsNullOrEmpty(config[2]))
                        {
                            op = "EQ"; //default
                        }
                        else
                        {
                            op = config[2];
                        }
                    }
                    catch
                    {
                        op = op ?? "EQ";
                    }
                    switch (op)
                    {
                        case "EQ":
                            // The result acts as a flag here: 1 means a change was found under
                            // "EQ", and 0 means none was found under "NE".
                            if (resultNumeric == null || resultNumeric == 1)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "NE":
                            if (resultNumeric == null || resultNumeric == 0) //returned rows indicate numeric change or not for Oracle 12c block change tracking or Applicaiton Functionality check
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        default:
                            break;
                    }
                    break;

                case 61: // Load Balancer
                    try
                    {
                        // the config for a monitor of this type is different from all others
                        config = ParseRegexCustomConfig(monitorConfig);
                        // use the method above to split the string by pipes, remove the last two occurrances, and put the remainders back together
                        if (config == null || config.Length < 2 || string.IsNullOrEmpty(config[1]))
                        {
                            op = "EQ"; //default
                        }
                        else
                        {
                            op = config[1];
                        }
                    }
                    catch
                    {
                        op = op ?? "EQ";
                    }
                    switch (op)
                    {
                        case "CN":
                        case "EQ":
                            // "CN" and "EQ" alert when at least one match was returned. "NE", "NO"
                            // and "NC" alert when there were none.
                            if (resultNumeric == null || resultNumeric >= 1)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "NE":
                        case "NO":
                        case "NC":
                            if (resultNumeric == null || resultNumeric == 0)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case 100: // Multiple Copies of a Block in Global Cache
                case 105: // Queries Doing Full Scan on Large Table
                    bool matched = false;

                    // parse the config
                    String[] matchValues = null;
                    try
                    {
                        if (config == null || config.Length < 2 || string.IsNullOrEmpty(config[1]))
                        {
                            matchValues = new String[0];
                        }
                        else
                        {
                            // Each comma-separated entry is a pattern in which "X" is a wildcard
                            // for a single character. Any other regex characters keep their regex
                            // meaning.
                            matchValues = config[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries); //regex patterns separated by commas
                        }
                    }
                    catch
                    {
                        matchValues = matchValues ?? new String[0];
                    }

                    if (String.IsNullOrEmpty(resultText) && resultNumeric != null)
                    {
                        // A numeric-only result is matched as a whole number. Example: 12.6
                        // becomes "13".
                        resultText = ((decimal)resultNumeric).ToString("0");
                    }
                    if (resultText != null)
                    {
                        foreach (var value in matchValues)
                        {
                            // match the object type to the one given
                            regexMatch = Regex.IsMatch(resultText, "^" + value.Replace("X", ".") + "$");
                            if (regexMatch)
                            {
                                matched = true;
                                break;
                            }
                        }
                    }

                    // check the operator
                    try
                    {
                        // This requires at least 4 fields although only index 2 is read. Shorter
                        // configs always use "EQ".
                        if (config == null || config.Length < 4 || string.IsNullOrEmpty(config[2]))
                        {
                            op = "EQ"; //default
                        }
                        else
                        {
                            op = config[2];
                        }
                    }
                    catch
                    {
                        op = op ?? "EQ";
                    }

                    switch (op)
                    {
                        case "EQ":
                            if (matched)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "NE":
                            if (!matched)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                    }
                    break;
                case 103: // Invalidation Checker
                case 107: // Number of Long Transactions
                    try
                    {
                        // the config for a monitor of this type is different from all others
                        config = ParseRegexCustomConfig(monitorConfig);
                        // use the method above to split the string by pipes, remove the last two occurrances, and put the remainders back together
                        if (config == null || config.Length < 2 || string.IsNullOrEmpty(config[1]))
                        {
                            op = "EQ"; //default
                        }
                        else
                        {
                            op = config[1];
                        }
                    }
                    catch
                    {
                        op = op ?? "EQ";
                    }
                    switch (op)
                    {
                        case "EQ":
                            if (resultNumeric == null || resultNumeric >= 1)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        case "NE":
                            if (resultNumeric == null || resultNumeric == 0)
                            {
                                customSev = sevs.First().AlertSeverityLevel;
                            }
                            break;
                        default:
                            break;
                    }
                    break;
                case 125: // MBean Monitor
                    // Only severity records whose threshold is 1 are passed on. config may still
                    // be null here when monitorConfig had no pipe.
                    customSev = calculateNumericMBeanSeverity((double?)resultNumeric, resultText, sevs.Where(x => x.ThresholdNumeric == 1 && x.ThresholdNumeric != null).ToList(), config);
                   
                    break;

                default:
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The returned value is null when the list is empty or when every record's threshold is
        /// null, because Min skips nulls.
        /// </summary>
        public static decimal? GetNumericThresholdMin(List<AlertSeverityRecord> severities)
        {
            var numericThresholds = severities.Select(sev => sev.ThresholdNumeric).ToList();
            if (!numericThresholds.Any())
            {
                return null;
            }

            return numericThresholds.Min();
        }

        /// <summary>
        /// Returns true at once when there is an exception, or when the result text matches the
        /// status. The negate flag flips that text test, so with negation any other non-blank text
        /// is a match.
        /// </summary>
        public static bool ThresholdMet(
            string resultText,
            decimal resultNumeric,
            string exception,
            string thresholdStatus,
            bool? negateThresholdStatus,
            bool? isResultOrderDescending,
            decimal threshold,
            decimal? altThreshold,
            ThresholdComparisonOperator comparisonOperator)
        {
            // if any exception, it is a monitoring failure
            if (!String.IsNullOrWhiteSpace(exception))
            {
                return true;
            }

            // if the result text threshold status has been met, return true
            if (!String.IsNullOrWhiteSpace(resultText) && ((resultText == thresholdStatus) ^ (negateThresholdStatus ?? false)))
            {
                return true;
            }

            // if the operator is the default (not set) then infer the operator based on whether the result order is descending
            if (comparisonOperator == 0)
            {
                // Operator 0 means no operator was set. If the results are ordered descending,
                // smaller is worse, so LE is used; otherwise GE is used.
                comparisonOperator = (isResultOrderDescending ?? false) ? ThresholdComparisonOperator.LE : ThresholdComparisonOperator.GE; // default
            }

            // check whether our result met each comparison operator
            switch (comparisonOperator)
            {
                case ThresholdComparisonOperator.GT:
                    return resultNumeric > threshold;
                case ThresholdComparisonOperator.GE:
                    return resultNumeric >= threshold;
                case ThresholdComparisonOperator.LT:
                    return resultNumeric < threshold;
                case ThresholdComparisonOperator.LE:
                    return resultNumeric <= threshold;
                case ThresholdComparisonOperator.EQ:
                    return resultNumeric == threshold;
                case ThresholdComparisonOperator.NE:
                    return resultNumeric != threshold;
                // Both range operators include the lower bound. BT also includes the upper bound,
                // and NB excludes both bounds. Example: with 10 and 20, a value of 20 meets BT but
                // not NB.
                case ThresholdComparisonOperator.BT:
                    if (altThreshold == null) { return false; } // if BW, then need two thresholds
                    return (resultNumeric >= threshold && resultNumeric <= (decimal)altThreshold);
                case ThresholdComparisonOperator.NB:
                    if (altThreshold == null) { return false; } // if BW, then need two thresholds
                    return (resultNumeric < threshold || resultNumeric > (decimal)altThreshold);
                default: 
                    return false;
            }
        }

        /// <summary>
        /// config[3] is the threshold and config[4] the operator. A missing result counts as an
        /// alert. A config with fewer than 4 fields leaves the status at normal.
        /// </summary>
        private static int calculateNumericMBeanSeverity(double? resultNumeric, string resultText, List<AlertSeverityRecord> sevs, string[] config)
        {
            if (!sevs.Any())
            {
                return (int)AlertSeverityLevel.Info;
            }

            var myStatus = (int)AlertSeverityLevel.Info;

            string op = getComparisonOperator(config, 4, "EQ");
            if (config.Length >= 4)
            {
                string threshold = config[3];
                double thresholdAsDouble = double.Parse(threshold);
                Func<double, double, bool> comparator = getDoubleComparator(op);
                if ((resultNumeric == null) || (comparator(resultNumeric.Value, thresholdAsDouble)))
                {
                    myStatus = sevs.First().AlertSeverityLevel;
                }
            }

            return myStatus;
        }

        /// <summary>
        /// Falls back to the default when config is null, too short, or has an empty entry at
        /// opIndex.
        /// </summary>
        private static string getComparisonOperator(string[] config, int opIndex, string defaultOperator)
        {
            string op = defaultOperator;
            if (config != null && config.Length > opIndex && !String.IsNullOrEmpty(config[opIndex]))
            {
                op = config[opIndex];
            }
            return op;
        }
        private static readonly Func<double, double, bool> GreaterThanDouble = (x, y) => x > y;
        private static readonly Func<double, double, bool> GreaterThanOrEqualDouble = (x, y) => x >= y;
        private static readonly Func<double, double, bool> LessThanDouble = (x, y) => x < y;
        private static readonly Func<double, double, bool> LessThanOrEqualDouble = (x, y) => x <= y;
        private static readonly Func<double, double, bool> EqualDouble = (x, y) => NearlyEqual(x, y);
        private static readonly Func<double, double, bool> NotEqualDouble = (x, y) => !NearlyEqual(x, y);

        private static class ComparisonOperator
        {
            public const string Equal = "EQ";
            public const string NotEqual = "NE";
            public const string GreaterThan = "GT";
            public const string GreaterThanOrEqual = "GE";
            public const string LessThan = "LT";
            public const string LessThanOrEqual = "LE";
        }

        private static T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value);
        }

        /// <summary>
        /// Throws for operator codes other than the six listed, such as "BT" or "CN".
        /// </summary>
        private static Func<double, double, bool> getDoubleComparator(string op)
        {
            switch (op)
            {
                case ComparisonOperator.GreaterThan:
                    return GreaterThanDouble;
                case ComparisonOperator.GreaterThanOrEqual:
                    return GreaterThanOrEqualDouble;
                case ComparisonOperator.LessThan:
                    return LessThanDouble;
                case ComparisonOperator.LessThanOrEqual:
                    return LessThanOrEqualDouble;
                case ComparisonOperator.Equal:
                    return EqualDouble;
                case ComparisonOperator.NotEqual:
                    return NotEqualDouble;
                default:
                    throw new ArgumentException("Unknown double comparison operator");
            }
        }

        /// <summary>
        /// Two values count as equal when they differ by less than 1e-6. This is an absolute
        /// tolerance, so for large magnitudes only exactly equal values count as equal.
        /// </summary>
        private static bool NearlyEqual(double val1, double val2)
        {
            var threshold = .000001;
            return Math.Abs(val1 - val2) < threshold;
        }
    }
}

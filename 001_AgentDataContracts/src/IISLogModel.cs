/*
 * Containers for IIS log statistics grouped by minute. MinuteStat holds one app's figures for a
 * minute, split into static and dynamic Timing, plus a UrlStat per URL key. UrlStat extends Timing
 * with per-code counts and an Apdex score. Constructors start every dictionary and Timing empty,
 * so callers can add to them without null checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace AgentDataContracts
{
    public class IISLogModel
    {
        [DataContract]
        public class MinuteStat
        {
            /// <summary>
            /// Runs only on new. DataContractSerializer skips constructors, so deserialized objects
            /// hold only what the payload supplies.
            /// </summary>
            public MinuteStat()
            {
                Urls = new Dictionary<string, UrlStat>();
                Static = new Timing();
                Dynamic = new Timing();
            }

            [DataMember]
            public string App { get; set; }

            [DataMember]
            public Int64 SiteID { get; set; }

            [DataMember]
            public Int32 CDWebAppID { get; set; }

            [DataMember]
            public Int32 DtM { get; set; }

            [DataMember]
            public Dictionary<string, UrlStat> Urls { get; set; }

            [DataMember]
            public Timing Static { get; set; }

            [DataMember]
            public Timing Dynamic { get; set; }
        }

        /// <summary>
        /// Five Int32 and five decimal properties, all set to zero in the constructor, which
        /// matches their default values.
        /// </summary>
        [DataContract]
        public class Timing
        {
            public Timing()
            {
                C = 0;
                T = 0;
                C1 = 0;
                C2 = 0;
                C3 = 0;
                C4 = 0;
                T1 = 0;
                T2 = 0;
                T3 = 0;
                T4 = 0;
            }

            [DataMember]
            public Int32 C { get; set; }

            [DataMember]
            public decimal T { get; set; }

            [DataMember]
            public Int32 C1 { get; set; }

            [DataMember]
            public Int32 C2 { get; set; }

            [DataMember]
            public Int32 C3 { get; set; }

            [DataMember]
            public Int32 C4 { get; set; }

            [DataMember]
            public decimal T1 { get; set; }

            [DataMember]
            public decimal T2 { get; set; }

            [DataMember]
            public decimal T3 { get; set; }

            [DataMember]
            public decimal T4 { get; set; }
        }

        /// <summary>
        /// Inherits all of Timing and adds the URL, a dictionary from Int16 code to Int32 count,
        /// and the same app and DtM fields as MinuteStat.
        /// </summary>
        [DataContract]
        public class UrlStat : Timing
        {
            public UrlStat() : base()
            {
                Codes = new Dictionary<Int16, Int32>();
            }

            [DataMember]
            public string Url { get; set; }

            [DataMember]
            public Dictionary<Int16, Int32> Codes { get; set; }

            [DataMember]
            public Int32 CDWebAppID { get; set; }

            [DataMember]
            public Int32 DtM { get; set; }

            public decimal GetApdex()
            {
                if (C > 0)
                {
                    // For example, C=10, C1=6 and C2=3 give (6 + 1.5) / 10 = 0.75. The decimal
                    // cast keeps C2 / 2 from truncating 1.5 to 1.
                    return (C1 + ((decimal)C2) / 2) / C;
                }
                else
                {
                    // With C at zero, returns 1 instead of dividing by zero.
                    return 1;
                }
            }
        }

        /// <summary>
        /// Pairs a decimal with a DateTime. Unlike its siblings, it has no DataContract attribute.
        /// </summary>
        public class PageView
        {
            public decimal T { get; set; }
            public DateTime Dt { get; set; }
        }

    }
}

/*
 * Serializable masking rule for a client, picked by file pattern and applied through a
 * case-insensitive regex that GetRegEx compiles on first use and caches.
 */
using System;
using System.Text.RegularExpressions;

namespace AgentDataContracts
{
    [Serializable]
    public class ClientMaskModel
    {
        /// <summary>
        /// Cache for the compiled pattern. It is NonSerialized, so each deserialized copy compiles
        /// its own on the first call.
        /// </summary>
        [NonSerialized]
        Regex _Regex;

        public int ClientMaskID { get; set; }
        public int ClientID { get; set; }
        public string MaskName { get; set; }
        public string FilePattern { get; set; }
        public string RegexPattern { get; set; }
        public string Notes { get; set; }
        public int? SourceTypeID { get; set; }
        public int? MaskTypeID { get; set; }
        public int? RecordStatus { get; set; }

        public Regex GetRegEx()
        {
            if (_Regex == null)
            {
                try
                {
                    _Regex = new Regex(RegexPattern, RegexOptions.IgnoreCase);
                }
                catch
                {
                    // A pattern that fails to compile, or a null one, clears RegexPattern. Later
                    // calls then pass null, throw inside the try again and return null each time.
                    RegexPattern = null;
                }
            }
            return _Regex;
        }
    }
}

using DevDash.Models;
using Profiler.Models;
using System.IO;
using System.Linq;
using System.Text;


namespace DevDash.PelleVik
{
    public static class ExtensionMethod
    {
        /// <summary>
        /// Removes invalid file-name characters instead of replacing them, so "a:b" becomes "ab". A
        /// name made only of such characters becomes an empty string.
        /// </summary>
        public static string CleanNameForFileSystem(this string name)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            var stringBuilder = new StringBuilder();
            foreach (char letter in name)
            {
                if (!invalidChars.Any((i) => i.Equals(letter)))
                {
                    stringBuilder.Append(letter);
                }                 
            }
            var cleaned = stringBuilder.ToString();
            return cleaned;
        }

        public static SavedTrace CreateSavedTrace(this IProfileRequest trace, JSPerformanceTrace jTrace)
        {
            var t = trace.ToSavedProfileTrace();
            var summary = DataManager.GetSummary(t);
            // Throws when no account is signed in.
            var author = AccountManager.GetAccountInfo().Email;
            var machine = System.Environment.MachineName;
            var sep = new SavedTrace
            {
                Trace = t,
                JS = jTrace,
                Summary = summary,
                Author = author,
                Machine = machine
            };
            return sep;
        }


    }
}

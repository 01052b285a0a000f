/*
 * Extension helpers for naming trace files and for packaging a captured request, with its JS
 * performance trace, into a SavedTrace.
 */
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
        /// Drops every character the platform forbids in file names and keeps the rest in order. On
        /// Windows "a:b?c" becomes "abc", and a name made only of invalid characters becomes empty.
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
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Reads Email from the current account without a null check, so an account must be
        /// present.
        /// </summary>
        public static SavedTrace CreateSavedTrace(this IProfileRequest trace, JSPerformanceTrace jTrace)
        {
            var profileTrace = trace.ToSavedProfileTrace();
            var summary = DataManager.GetSummary(profileTrace);
            var author = AccountManager.GetAccountInfo().Email;
            var machine = System.Environment.MachineName;
            return new SavedTrace
            {
                Trace = profileTrace,
                JS = jTrace,
                Summary = summary,
                Author = author,
                Machine = machine
            };
        }


    }
}

/*
 * Disk cache for saved traces under a folder the caller passes in. Each trace is stored as
 * "<id>.trace", where the id joins the author (or "anonymous") and the trace's generated name,
 * cleaned for the file system.
 */
using Profiler.Models;

namespace DevDash.PelleVik
{
    public class SavedTraceCache : DiskCache<SavedTrace>
    {
        private readonly string path;

        public SavedTraceCache(string path) : base(false)
        {
            this.path = path;
        }

        public override string GetFolder()
        {
            return path;
        }

        public override string GetId(SavedTrace item)
        {
            return GenerateId(item);
        }

        /// <summary>
        /// Static so callers can compute a trace's id without an instance; a blank author gives
        /// "anonymous-" plus the name.
        /// </summary>
        public static string GenerateId(SavedTrace item)
        {
            return
                $"{(string.IsNullOrWhiteSpace(item.Author) ? "anonymous" : item.Author)}-{item.Trace.GenerateName()}".CleanNameForFileSystem();

        }

        protected override string GetItemPath(SavedTrace item)
        {

            return $"{GetFolder()}/{GetId(item)}.trace";
        }

        public string GetPath(SavedTrace item)
        {
            return GetItemPath(item);
        }

        protected override string GetItemPath(string id)
        {
            return $"{GetFolder()}/{id}.trace";
        }
    }
}

/*
 * GetTempFile returns the path from Path.GetTempFileName, which creates an empty, uniquely named
 * file; TempFile only holds a name.
 */
using System.IO;

namespace Knock.Tools
{
    public class FileEx
    {
        public class TempFile
        {
            public TempFile()
            {
            }
            public TempFile(string fileName)
            {
                FileName = fileName;
            }
            public string FileName { get; set; }
        }

        public static string GetTempFile()
        {
            return Path.GetTempFileName();
        }
    }
}

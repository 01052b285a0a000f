// Stand-in for LumenWorks.Framework.IO.Csv.CsvReader (not served here): the members
// CloudBlobStorage calls, handing the parsing on to the framework's TextFieldParser.
using System;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace LumenWorks.Framework.IO.Csv
{
    public class CsvReader : IDisposable
    {
        private readonly TextFieldParser parser;
        private string[] headers;
        private string[] record;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            parser = new TextFieldParser(reader) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
            parser.SetDelimiters(delimiter.ToString());
            if (hasHeaders)
                headers = parser.ReadFields() ?? new string[0];
        }

        /// <summary>The header count, or the width of the current record when there are no headers.</summary>
        public int FieldCount
        {
            get { return (headers ?? record ?? new string[0]).Length; }
        }

        public string[] GetFieldHeaders()
        {
            return headers ?? new string[0];
        }

        public bool ReadNextRecord()
        {
            record = parser.EndOfData ? null : parser.ReadFields();
            return record != null;
        }

        public string this[int field]
        {
            get
            {
                if (record == null)
                    throw new InvalidOperationException("No current record.");
                return field < record.Length ? record[field] : null;
            }
        }

        public void Dispose()
        {
            parser.Close();
        }
    }
}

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
        private readonly string[] headers;
        private string[] record;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            parser = new TextFieldParser(reader) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = false };
            parser.SetDelimiters(delimiter.ToString());
            headers = (hasHeaders ? parser.ReadFields() : null) ?? new string[0];
        }

        public int FieldCount => headers.Length;

        public string[] GetFieldHeaders() => headers;

        public bool ReadNextRecord()
        {
            record = parser.EndOfData ? null : parser.ReadFields();
            return record != null;
        }

        /// <summary>The current record's field, or null past its end.</summary>
        public string this[int field] => field < record.Length ? record[field] : null;

        public void Dispose()
        {
            parser.Close();
        }
    }
}

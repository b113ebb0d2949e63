/*
 * Splits lines from a TextReader into fields on one delimiter character and keeps the current
 * record in a reused list, which the indexer and FieldCount read. ReadNextRecord first makes sure
 * any header row has been consumed and cached.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PokerGameServer.IO
{
    /// <summary>
    /// Reads delimited records: a field that starts with a quote runs to the closing quote, a doubled
    /// quote inside it is one quote, and with SupportsMultiline it may span lines.
    /// </summary>
    public class CsvReader
    {
        readonly TextReader _reader;
        readonly bool _hasHeaders;
        readonly char _delimiter;
        readonly List<string> _fields = new List<string>();
        string[] _headers;

        public CsvReader(TextReader reader, bool hasHeaders, char delimiter)
        {
            _reader = reader;
            _hasHeaders = hasHeaders;
            _delimiter = delimiter;
        }

        public bool SupportsMultiline { get; set; } = true;

        /// <summary>Number of fields in the current record.</summary>
        public int FieldCount => _fields.Count;

        public string this[int field] => _fields[field];

        public string[] GetFieldHeaders()
        {
            // The header row is read at most once. With no headers, or with empty input, the
            // result is an empty array.
            if (_headers == null)
                _headers = _hasHeaders && ReadRecord() ? _fields.ToArray() : new string[0];
            return _headers;
        }

        public bool ReadNextRecord()
        {
            // The header row is consumed before the first data record, so it is never returned as
            // data.
            GetFieldHeaders();
            return ReadRecord();
        }

        bool ReadRecord()
        {
            string line = _reader.ReadLine();
            // At end of input the previous record's fields stay in place.
            if (line == null)
                return false;
            _fields.Clear();
            StringBuilder field = new StringBuilder();
            bool quoted = false, atStart = true;
            for (int i = 0; ; i++)
            {
                if (i == line.Length)
                {
                    // A quoted field still open at the end of a line continues on the next line,
                    // joined by a newline. At end of input it closes as it stands.
                    if (!quoted || !SupportsMultiline || (line = _reader.ReadLine()) == null)
                        break;
                    field.Append('\n');
                    i = -1;
                    continue;
                }
                char c = line[i];
                if (quoted)
                {
                    // Inside quotes the delimiter is literal, so "a""b",c gives the fields a"b and
                    // c.
                    if (c != '"')
                        field.Append(c);
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                        field.Append(line[++i]);
                    else
                        quoted = false;
                }
                else if (c == '"' && atStart)
                    quoted = true;
                else if (c == _delimiter)
                {
                    _fields.Add(field.ToString());
                    field.Clear();
                    atStart = true;
                    continue;
                }
                else
                    field.Append(c);
                // A quote only opens a field at its start; a later quote is kept as text.
                atStart = false;
            }
            // The last field is always added, so an empty line gives one empty field.
            _fields.Add(field.ToString());
            return true;
        }
    }
}

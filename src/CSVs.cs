/*
 * Writes rows of string fields as delimited text and reads them back as arrays of strings.
 * CSVWriter owns the TextWriter it wraps and closes it on Dispose; it quotes only the fields that
 * need it. CSVParser reads one character at a time through a small state machine and yields each
 * row as soon as its line ends. The two sides agree on doubled quotes inside quoted fields. The
 * parser also reads a backslash before a comma as a literal comma.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Base
{
    public class CSVWriter : IDisposable
    {
        /// <summary>
        /// Wraps the stream in a StreamWriter, so disposing this writer disposes that StreamWriter
        /// and, with it, the caller's stream.
        /// </summary>
        public CSVWriter(Stream w, char delimiter = ',') : this(new StreamWriter(w), delimiter)
        {
        }

        /// <summary>
        /// Keeps the writer exactly as given; Dispose closes it, so ownership passes to this
        /// instance.
        /// </summary>
        public CSVWriter(TextWriter w, char delimiter = ',')
        {
            _w = w;
            _delimiter = delimiter;
        }

        /// <summary>
        /// The string is a file path; StreamWriter opens it for writing and replaces any existing
        /// file.
        /// </summary>
        public CSVWriter(String w, char delimiter = ',') : this(new StreamWriter(w), delimiter)
        {
        }

        /// <summary>
        /// Joins the fields with the delimiter and ends the row with the writer's NewLine. Example
        /// with ',': the fields a, b,c and x"y come out as a,"b,c","x""y". Zero fields write an
        /// empty line.
        /// </summary>
        public void WriteLine(params String[] line)
        {
            // first suppresses the delimiter before the opening field, so n fields get n-1
            // delimiters.
            bool first = true;
            foreach (var l in line)
            {
                if (first)
                    first = false;
                else
                    _w.Write(_delimiter);
                // A field is quoted when it holds the delimiter, a double quote or a newline, or
                // ends with a backslash, which the parser would read as escaping the delimiter
                // after it; inner quotes are doubled, so a"b is written as "a""b". A lone carriage
                // return is not a trigger, and a null field throws.
                if (l.Contains(_delimiter) || l.Contains('"') || l.Contains('\n') || l.EndsWith('\\'))
                {
                    _w.Write('"');
                    _w.Write(l.Replace("\"", "\"\""));
                    _w.Write('"');
                }
                else
                {
                    _w.Write(l);
                }
            }
            // The writer's NewLine may be CRLF; the parser drops that carriage return before the
            // newline.
            _w.WriteLine();
        }

        /// <summary>
        /// Same output as the params overload for a sequence of any length; the sequence is
        /// enumerated once.
        /// </summary>
        public void WriteLine(IEnumerable<String> line)
        {
            bool first = true;
            foreach (var l in line)
            {
                if (first)
                    first = false;
                else
                    _w.Write(_delimiter);
                // Same quoting rule as the params overload. A change to one must be copied to the
                // other so that both write identical rows.
                if (l.Contains(_delimiter) || l.Contains('"') || l.Contains('\n') || l.EndsWith('\\'))
                {
                    _w.Write('"');
                    _w.Write(l.Replace("\"", "\"\""));
                    _w.Write('"');
                }
                else
                {
                    _w.Write(l);
                }
            }
            _w.WriteLine();
        }

        /// <summary>
        /// Disposing the wrapped writer flushes any buffered text, so rows may not reach the
        /// destination until this is called.
        /// </summary>
        public void Dispose()
        {
            _w.Dispose();
        }

        /// <summary>
        /// Destination of all output, owned by this writer.
        /// </summary>
        TextWriter _w;
        char _delimiter;
    }

    public static class CSVParser
    {
        /// <summary>
        /// The using block sits inside the iterator, so the file stays open until enumeration
        /// finishes or the enumerator is disposed.
        /// </summary>
        public static IEnumerable<String[]> Parse(String filename)
        {
            using (var sr = new StreamReader(filename))
            {
                foreach (var li in Parse(sr))
                    yield return li;
            }
        }

        /// <summary>
        /// The StreamReader is disposed when enumeration ends, which also closes the caller's
        /// stream.
        /// </summary>
        public static IEnumerable<String[]> Parse(Stream s)
        {
            using (var sr = new StreamReader(s))
            {
                foreach (var li in Parse(sr))
                    yield return li;
            }
        }

        /// <summary>
        /// Runs as a small state machine over single characters. Only ',' is treated as a
        /// separator, whatever delimiter the writer used. Rows are yielded lazily, and a last row
        /// with no trailing newline is given too when input ends.
        /// </summary>
        public static IEnumerable<String[]> Parse(TextReader sr)
        {
            // state tells what the characters read so far commit to; line holds the finished
            // fields of the current row, and sb holds the field being read.
            State state = State.ReadAny;
            var line = new List<string>();
            var sb = new System.Text.StringBuilder();
            int lnum = 1, cnum = 1;

            while (true)
            {
                var i = sr.Read();
                // Read gives -1 at end of input; a character with code 0 is also taken as the end
                // here.
                if (i <= 0)
                {
                    // At the end, a row is emitted only if something was started. Example: a,b
                    // with no newline yields [a, b], and a, yields [a, ""]. Input ending right
                    // after a newline yields no extra empty row.
                    if (state != State.ReadAny || line.Count > 0)
                    {
                        // A backslash as the very last character is kept literally.
                        if (state == State.ReadEscaped)
                            sb.Append('\\');
                        line.Add(sb.ToString());
                        yield return line.ToArray();
                    }
                    yield break;
                }
                if (i == '\n')
                {
                    lnum++;
                    cnum = 1;
                }
                else
                    cnum++;

            // Jump target used to run the current character again under a new state, for
            // transitions that only decide the state and do not consume the character.
            again:

                switch (state)
                {
                    // ReadAny is the start of a field. A comma closes an empty field, and a
                    // newline closes the row, so an empty line yields a row with one empty string.
                    case State.ReadAny:
                        switch (i)
                        {
                            case ',':
                                line.Add("");
                                break;
                            // A quote opens a quoted field only as a field's first character;
                            // anywhere else it falls into ReadNonQuoted and is kept as text.
                            case '"':
                                state = State.ReadQuoted;
                                break;
                            case '\\':
                                state = State.ReadEscaped;
                                break;
                            case '\n':
                                line.Add(sb.ToString());
                                sb.Clear();
                                yield return line.ToArray();
                                line.Clear();
                                break;
                            default:
                                state = State.ReadNonQuoted;
                                sb.Append((char)i);
                                break;
                        }
                        break;
                    case State.ReadEscaped:
                        // Only a comma is unescaped. For any other character the backslash is
                        // kept, so \n stays as the two characters backslash and n, and a newline
                        // still ends the row.
                        if (i == ',')
                        {
                            // Example: a\,b gives the single field a,b.
                            state = State.ReadNonQuoted;
                            sb.Append((char)i);
                        }
                        else
                        {
                            state = State.ReadNonQuoted;
                            sb.Append('\\');
                            // Running the newline again in ReadNonQuoted emits the row, with the
                            // backslash as the field's last character.
                            if (i == '\n')
                                goto again;
                            sb.Append((char)i);
                        }
                        break;
                    case State.ReadNonQuoted:
                        switch (i)
                        {
                            // A comma closes the field, and the next character starts a new one in
                            // ReadAny.
                            case ',':
                                line.Add(sb.ToString());
                                sb.Clear();
                                state = State.ReadAny;
                                break;
                            case '\\':
                                state = State.ReadEscaped;
                                break;
                            case '\n':
                                // The carriage return of a CRLF line end is not part of the field.
                                if (sb.Length > 0 && sb[sb.Length - 1] == '\r')
                                    sb.Length--;
                                line.Add(sb.ToString());
                                sb.Clear();
                                yield return line.ToArray();
                                line.Clear();
                                state = State.ReadAny;
                                break;
                            default:
                                sb.Append((char)i);
                                break;
                        }
                        break;
                    // Inside quotes every character, including commas, backslashes and newlines,
                    // is kept until a quote.
                    case State.ReadQuoted:
                        if (i == '"')
                            state = State.ReadQuotedQuote;
                        else
                            sb.Append((char)i);
                        break;
                    // A second quote right after the first is an escaped quote, so "a""b" reads as
                    // a"b. Any other character means the first quote closed the field, and that
                    // character is handled again in AfterCloseQuote.
                    case State.ReadQuotedQuote:
                        if (i == '"')
                        {
                            sb.Append((char)i);
                            state = State.ReadQuoted;
                        }
                        else
                        {
                            state = State.AfterCloseQuote;
                            goto again;
                        }
                        break;
                    // After a closing quote, only a comma, a newline or a CRLF pair ends the field
                    // cleanly.
                    case State.AfterCloseQuote:
                        {
                            switch (i)
                            {
                                case '\n':
                                    line.Add(sb.ToString());
                                    sb.Clear();
                                    yield return line.ToArray();
                                    line.Clear();
                                    state = State.ReadAny;
                                    break;
                                case ',':
                                    line.Add(sb.ToString());
                                    sb.Clear();
                                    state = State.ReadAny;
                                    break;
                                // The carriage return of a CRLF line end waits for its newline.
                                case '\r':
                                    break;
                                default:
                                    // Unquoted quote inside field, just add it back, and parse as nonquoted
                                    for (var j = 0; j < sb.Length; j++)
                                        if (sb[j] == '"')
                                            sb.Insert(j++, '"');
                                    sb.Insert(0, '"');
                                    sb.Append('"');
                                    state = State.ReadNonQuoted;
                                    goto again;
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Parser states; each marks what the previous characters have committed the current field
        /// to.
        /// </summary>
        enum State
        {
            ReadAny,
            ReadNonQuoted,
            ReadQuoted,
            ReadQuotedQuote,
            AfterCloseQuote,
            ReadEscaped,
        }
    }
}

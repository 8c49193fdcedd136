/*
 * Checks CSVWriter and CSVParser with a round trip through a temp file and a table of parser
 * inputs, each shown as fields joined by | and rows by /.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Base.Tests
{
    public class CsvTests
    {
        [Fact]
        public void WrittenFileParsesBackToTheSameRows()
        {
            var path = Path.GetTempFileName();
            try
            {
                using (var w = new CSVWriter(path))
                {
                    w.WriteLine("plain", "a,b", "say \"hi\"", "two\nlines", "dir\\", "end");
                    w.WriteLine(new[] { "x\\", "", "y,z" }.AsEnumerable());
                }
                // Fields with a comma, quote, newline or trailing backslash are quoted; inner
                // quotes are doubled and the backslash stays single.
                Assert.Equal("plain,\"a,b\",\"say \"\"hi\"\"\",\"two\nlines\",\"dir\\\",end\n\"x\\\",,\"y,z\"\n", File.ReadAllText(path));
                var rows = CSVParser.Parse(path).ToList();
                Assert.Equal(new[] { "plain", "a,b", "say \"hi\"", "two\nlines", "dir\\", "end" }, rows[0]);
                Assert.Equal(new[] { "x\\", "", "y,z" }, rows[1]);
                Assert.Equal(2, rows.Count);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Outside quotes a backslash escapes only a comma; a quoted field with text after its
        /// closing quote is kept with its quotes; a trailing comma adds an empty field; CRLF ends a
        /// row; empty input gives no rows.
        /// </summary>
        [Theory]
        [InlineData("\"x,y\",\"q\"\"r\"\n", "x,y|q\"r")]
        [InlineData("a\\,b,c\\n\n", "a,b|c\\n")]
        [InlineData("\"ab\"c,d\n", "\"ab\"c|d")]
        [InlineData("a,\n,b\n", "a|/|b")]
        [InlineData("a,b\nc,d", "a|b/c|d")]
        [InlineData("x,", "x|")]
        [InlineData("\"q\"", "q")]
        [InlineData("", "")]
        [InlineData("a\n", "a")]
        [InlineData("a\\\nb\\", "a\\/b\\")]
        [InlineData("a,b\r\n\"c\"\r\n", "a|b/c")]
        public void ParserRules(String input, String expected)
        {
            Assert.Equal(expected, String.Join("/", CSVParser.Parse(new StringReader(input)).Select(r => String.Join("|", r))));
        }
    }
}

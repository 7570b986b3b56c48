/*
 * Checks how text lines are picked apart by Matcher, MatcherVM, NmeaMatcher, NmeaDefinition and
 * NmeaField, and how DataFileReader and ParsedFile handle files on disk. The assertions fix
 * observable rules: an input that does not match gives an empty string, a repeated match raises no
 * second event, and an invalid pattern gives an empty result or an ArgumentException. Field types
 * are inferred as Int32, Double or String. The file tests work in a temporary directory that is
 * deleted at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SoldeNia.Core.Desktop;
using SoldeNia.Core.Desktop.Models;
using SoldeNia.Core.Desktop.ViewModels;
using SymeBex;
using SymeBex.Converters;
using SymeBex.Interfaces;
using SymeBex.Models;

namespace DravaFen.Tests.Communicators
{
    // Picking data out of text (matchers, NMEA definitions) and reading data files.
    public class MatchingTests
    {
        [Fact]
        public void MatcherPicksByHeaderOrExpression()
        {
            // Placeholders index the comma fields of the line starting with the header:
            // "$GPGGA,a,b" gives {1}=a and {2}=b, and the out-of-range {9} stays as written.
            var byHeader = new Matcher { HeaderToMatch = "$GPGGA", Format = "{2}/{1}/{9}" };
            Assert.Equal("b/a/{9}", byHeader.Parse("$GPRMC,x\n$GPGGA,a,b\r\n"));
            Assert.Equal("", byHeader.Parse("$GPRMC,x"));

            // With no Format, the result is the whole regex match rather than the named group.
            var byExpression = new Matcher { MatchType = MatchTypes.Expression, ExpressionToMatch = @"DBT,(?<depth>[\d.]+)" };
            Assert.Equal("DBT,12.3", byExpression.Parse("$SDDBT,12.3,f"));
            // An invalid pattern yields "" instead of throwing.
            byExpression.ExpressionToMatch = "(";
            Assert.Equal("", byExpression.Parse("$SDDBT,12.3,f"));
            Assert.Equal("", new Matcher { MatchType = MatchTypes.DefinedData }.Parse("a,b"));

            // The view model forwards to its matcher and reports a repeated match once.
            var vm = new MatcherVM(new Matcher { MatchType = MatchTypes.Expression, ExpressionToMatch = @"DBT,(?<depth>[\d.]+)", Format = "{depth} m" }, "", null);
            var updates = new List<string>();
            vm.MatchUpdated += (_, e) => updates.Add(e);
            Assert.Equal("12.3 m", vm.Parse("$SDDBT,12.3,f"));
            // The same result a second time raises no MatchUpdated.
            vm.Parse("$SDDBT,12.3,f");
            Assert.Equal(new[] { "12.3 m" }, updates);
            Assert.Equal("12.3 m", vm.LatestMatch);
        }

        [Fact]
        public void NmeaMatcherLearnsTheHeaderAndRebuildsItsFormat()
        {
            // Built without a definitions list, the matcher returns "" even for a valid sentence.
            Assert.Equal("", new NmeaMatcher().Parse("$GPGGA,1,2"));

            var matcher = new NmeaMatcher(new List<NmeaDefinition>());
            var updates = new List<string>();
            matcher.MatchUpdated += (_, e) => updates.Add(e);
            // The first sentence fixes the header; the format made for its fields applies next time.
            Assert.Equal("$GPGGA,1", matcher.Parse("$GPGGA,1,2"));
            Assert.Equal("$GPGGA", matcher.HeaderToMatch);
            // The rebuilt format is used from here on, and the header picks the GGA line out of
            // several lines.
            Assert.Equal("$GPGGA,1,2", matcher.Parse("$GPRMC,9\n$GPGGA,1,2"));
            Assert.Equal("", matcher.Parse("$GPRMC,9"));
            Assert.Equal(new[] { "$GPGGA,1", "$GPGGA,1,2" }, updates);
        }

        [Fact]
        public void NmeaDefinitionDescribesAndParsesFields()
        {
            // Invariant culture makes "12.5" parse as a double whatever the machine's decimal
            // separator is.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var def = new NmeaDefinition("GGA", new[] { "time", "lat" });
            def.Fields[1].Type = typeof(double);
            Assert.Equal("GGA,time:Int32,lat:Double", def.ToString());
            // With fewer names than fields, the extra fields are dropped.
            def.SetFieldNames(new[] { "depth" });
            Assert.Equal("GGA,depth:Int32", def.ToString());

            Assert.Equal(new[] { typeof(int), typeof(double), typeof(string) }, new[] { "12", "12.5", "x" }.Select(NmeaField.InferType));
            // GetMatchedData returns the first group of a match and passes unmatched input through
            // unchanged.
            var depth = new NmeaField("depth", @"DBT,([\d.]+)");
            Assert.Equal("12.3", depth.GetMatchedData("$SDDBT,12.3,f"));
            Assert.Equal("none", depth.GetMatchedData("none"));
            Assert.True(def.Fields[0].TryParseData("7", out var seven));
            Assert.Equal(7, seven);
            // A failed parse returns false and hands back the original string.
            Assert.False(def.Fields[0].TryParseData("x", out var kept));
            Assert.Equal("x", kept);

            Assert.ThrowsAny<ArgumentException>(() => new StringToRegex().ConvertFromString("("));
        }

        [Fact]
        public void DataFileReaderParsesEachLineAndParsedFileNumbersNames()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var file = new FileInfo(Path.Combine(dir, "data.csv"));
            File.WriteAllText(file.FullName, "2024-01-02T03:04:05,a,b\n2024-01-02T03:04:06,c\n");
            var reader = new DataFileReader(new CsvParser());
            var parsed = 0;
            // Parsed is raised once per line, so the two lines give 2.
            reader.Parsed += (_, _) => parsed++;

            var rows = reader.Read(file).ToList();
            Assert.Equal(new[] { 5, 6 }, rows.Select(r => r.time.Second));
            Assert.Equal(new[] { "a", "b" }, rows[0].fields);
            Assert.Equal(2, parsed);
            // ToList runs the enumeration inside the lambda, so the missing-file exception is
            // caught whether Read throws at once or while being enumerated.
            Assert.Throws<ArgumentException>(() => reader.Read(new FileInfo(Path.Combine(dir, "none.csv"))).ToList());

            // Date fields of the name are filled in; a name already taken gets a number.
            var named = new ParsedFile(new FileInfo(Path.Combine(dir, "dive_${yyyy}.csv")));
            var first = Path.Combine(dir, $"dive_{DateTime.Now:yyyy}.csv");
            Assert.Equal(first, named.ToString());
            // Once the file exists, ToString adds "_1" to get a free name.
            File.WriteAllText(first, "");
            Assert.Equal(Path.Combine(dir, $"dive_{DateTime.Now:yyyy}_1.csv"), named.ToString());
            Directory.Delete(dir, true);
        }

        private class CsvParser : IParser
        {
            public object Parse(string data)
            {
                var fields = data.Split(',');
                // The tuple is returned boxed as object, and the tuple names time and fields are
                // what the test reads from each row.
                return (DateTime.Parse(fields[0], CultureInfo.InvariantCulture), (IList<string>)fields.Skip(1).ToList());
            }
        }
    }
}

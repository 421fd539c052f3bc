/*
 * Exercises the xmllint command line end to end, reading only what it prints and the files it
 * leaves behind. Each test writes its fixture XML and XSD files into a temp folder with Write. It
 * then runs the built xmllint.dll through dotnet with Run, using that folder as the working
 * directory, so bare file names in the arguments resolve there. xUnit builds a new instance for
 * each test, so each test gets its own folder, which Dispose deletes afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace xmllint.Tests
{
    // Runs the built xmllint as its own process on small files written to a temp folder.
    public class ProgramTests : IDisposable
    {
        #region Private Members
        /// <summary>
        /// The catalog has no whitespace between elements, so any indentation in the output comes
        /// from the tool. The first book has two attributes, so the attribute-splitting test can
        /// show one attribute per line.
        /// </summary>
        const String Catalog = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<catalog><book id=\"b1\" lang=\"en\"><title>XML</title>" +
                               "<price>9.95</price></book><book id=\"b2\"><title>C#</title><price>12.50</price></book></catalog>";

        /// <summary>
        /// This schema makes price an xs:decimal and id an xs:ID, so a non-numeric price and a
        /// repeated id are both validation errors.
        /// </summary>
        const String Schema = "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:element name=\"catalog\"><xs:complexType><xs:sequence>" +
                              "<xs:element name=\"book\" maxOccurs=\"unbounded\"><xs:complexType><xs:sequence>" +
                              "<xs:element name=\"title\" type=\"xs:string\"/><xs:element name=\"price\" type=\"xs:decimal\"/></xs:sequence>" +
                              "<xs:attribute name=\"id\" type=\"xs:ID\"/><xs:attribute name=\"lang\" type=\"xs:string\"/>" +
                              "</xs:complexType></xs:element></xs:sequence></xs:complexType></xs:element></xs:schema>";

        const String Invalid = "<catalog>\n<book id=\"b1\"><title>X</title><price>cheap</price></book>\n" +
                               "<book id=\"b1\"><title>Y</title><price>1</price></book></catalog>";

        /// <summary>
        /// A field initializer, so it runs once per test instance and gives each test a fresh
        /// folder whose name starts with "xmllint".
        /// </summary>
        DirectoryInfo folder = Directory.CreateTempSubdirectory("xmllint");
        #endregion

        #region Private Methods
        // Writes a file into the temp folder and returns its full path
        String Write(String name, String content)
        {
            String path = Path.Combine(folder.FullName, name);
            File.WriteAllText(path, content);
            return path;
        }

        // Runs xmllint in the temp folder and returns what it prints
        String Run(params String[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            // The tool's dll is expected in the test output folder, next to the test assembly.
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "xmllint.dll"));
            foreach (String arg in args)
                info.ArgumentList.Add(arg);
            // Relative input names and output files such as o.xml or a.xml.bak resolve against
            // this folder.
            info.WorkingDirectory = folder.FullName;
            // Only standard output is captured, so every assertion about printed text, errors
            // included, sees what the tool writes there.
            info.RedirectStandardOutput = true;

            using (Process process = Process.Start(info))
            {
                // Reading everything before WaitForExit avoids a hang when the child fills the
                // pipe buffer and blocks waiting for a reader.
                String output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
        #endregion

        #region Public Methods
        public void Dispose()
        {
            // Recursive delete also removes files the tool created, such as backups and encoded
            // outputs.
            folder.Delete(true);
        }

        [Fact]
        public void ReindentsToStdout()
        {
            Write("a.xml", Catalog);

            // Indent 4 puts 4 spaces on book and 8 on title, and --unix turns every line ending
            // into "\n".
            String unix = Run("--indent", "4", "--unix", "a.xml");
            Assert.StartsWith("<?xml", unix);
            Assert.Contains("<catalog>\n    <book id=\"b1\" lang=\"en\">\n        <title>XML</title>\n", unix);
            Assert.DoesNotContain("\r", unix);

            // With no --unix, lines end in "\r\n", and --tabs gives one tab per nesting level.
            Assert.Contains("<catalog>\r\n\t<book id=\"b1\" lang=\"en\">\r\n\t\t<title>", Run("--tabs", "yes", "a.xml"));

            String split = Run("--attributes", "--nodecl", "a.xml");
            // Each attribute goes on its own line, one level (2 spaces) deeper than its element.
            // --nodecl drops the declaration, so output begins at <catalog>.
            Assert.StartsWith("<catalog>\r\n  <book\r\n    id=\"b1\"\r\n    lang=\"en\">", split);
        }

        [Fact]
        public void FormatRewritesFileAndKeepsBackup()
        {
            String path = Write("a.xml", Catalog);

            // The printed output is ignored; the result is checked in the rewritten file, and the
            // .bak copy must hold the exact original text.
            Run("--format", "--unix", "a.xml");

            Assert.Contains("<catalog>\n  <book id=\"b1\" lang=\"en\">\n    <title>XML</title>", File.ReadAllText(path));
            Assert.Equal(Catalog, File.ReadAllText(path + ".bak"));
        }

        [Fact]
        public void OutputWritesEncodedFile()
        {
            Write("a.xml", Catalog);

            Run("--output", "o.xml", "--encode", "unicode", "a.xml");

            byte[] bytes = File.ReadAllBytes(Path.Combine(folder.FullName, "o.xml"));
            // The "unicode" encoding must produce a UTF-16 little-endian file: the byte order mark
            // FF FE, then '<' stored as the two bytes '<' and 0.
            Assert.Equal(new byte[] { 0xFF, 0xFE, (byte)'<', 0 }, bytes[0..4]);
        }

        [Fact]
        public void QueryPrintsEveryMatchAndSelectTheFirst()
        {
            Write("a.xml", Catalog);

            // Each match prints its element name, then each child as three spaces, name, colon and
            // text, followed by a blank line. --select prints only the first match, without that
            // trailing blank line.
            Assert.Equal("book\n   title: XML\n   price: 9.95\n\nbook\n   title: C#\n   price: 12.50\n\n", Run("--query", "//book", "a.xml"));
            Assert.Equal("book\n   title: XML\n   price: 9.95\n", Run("--select", "//book", "a.xml"));
            Assert.Equal("No results found for XPath expression: //shelf\n", Run("--select", "//shelf", "a.xml"));
        }

        [Fact]
        public void SchemaValidatesAndReportsEachFault()
        {
            Write("cat.xsd", Schema);
            Write("a.xml", Catalog);
            Write("bad.xml", Invalid);

            Assert.Equal("The XML document is valid.\n", Run("--schema", "cat.xsd", "--validate", "a.xml"));

            String errors = Run("--schema", "cat.xsd", "--validate", "bad.xml");
            // Only the start of each validator message is pinned, along with the file name and
            // line number.
            Assert.Contains("Error: bad.xml (2) The 'price' element is invalid", errors);
            Assert.Contains("Error: bad.xml (3) 'b1' is already used as an ID.", errors);
            Assert.DoesNotContain("The XML document is valid.", errors);
        }

        [Fact]
        public void SchemaFollowsIncludes()
        {
            Write("cat.xsd", Schema);
            // inc.xsd declares nothing itself, so a.xml is valid only if the include of cat.xsd is
            // followed.
            Write("inc.xsd", "<xs:schema xmlns:xs=\"http://www.w3.org/2001/XMLSchema\"><xs:include schemaLocation=\"cat.xsd\"/></xs:schema>");
            Write("a.xml", Catalog);

            Assert.Equal("The XML document is valid.\n", Run("--schema", "inc.xsd", "--validate", "a.xml"));
        }

        [Fact]
        public void ValidateLoadsTheSchemaTheFileNames()
        {
            Write("cat.xsd", Schema);
            // No --schema option is given; the schema must come from the noNamespaceSchemaLocation
            // hint inside the document.
            String reference = "<catalog xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"cat.xsd\">";
            Write("a.xml", Catalog.Replace("<catalog>", reference));
            Write("bad.xml", Invalid.Replace("<catalog>", reference));

            Assert.Equal("The XML document is valid.\n", Run("--validate", "a.xml"));

            String errors = Run("--validate", "bad.xml");
            Assert.Contains("Error: bad.xml (2) The 'price' element is invalid", errors);
            Assert.Contains("Error: bad.xml (3) 'b1' is already used as an ID.", errors);
        }

        [Fact]
        public void CommandLineShowsVersionAndRefusesBadOptions()
        {
            Write("a.xml", Catalog);

            Assert.Contains("xmllint Version 1.0.0.0 - XML Lint Utility", Run("--version", "a.xml"));

            String unknown = Run("--bogus", "a.xml");
            // An unknown option prints its name and then the short usage line, but not the full
            // option list, which -? prints.
            Assert.StartsWith("Unknown Argument: --bogus\n", unknown);
            Assert.Contains("Usage: xmllint.exe [options] [xmlfile(s)]", unknown);
            Assert.DoesNotContain("Options:", unknown);

            Assert.Contains("Size value out of range: 12", Run("--indent", "12", "a.xml"));
            Assert.Contains("--validate     Validate the XML", Run("-?"));
        }

        [Fact]
        public void ProcessesSeveralFiles()
        {
            String first = Write("a.xml", Catalog);
            String second = Write("b.xml", Catalog);

            // The missing file sits between two real ones, so the assertions show it is skipped
            // and processing goes on to b.xml.
            String output = Run("a.xml", "missing.xml", "b.xml");

            Assert.Contains("Processing: " + first, output);
            Assert.Contains("Processing: " + second, output);
            Assert.Contains("Ignoring Unknown File: missing.xml", output);
        }

        [Fact]
        public void MalformedXmlReportsItsPosition()
        {
            Write("a.xml", "<a>\n<b></a>");

            Assert.Equal("Error: The 'b' start tag on line 2 position 2 does not match the end tag of 'a'. Line 2, position 6.\n", Run("a.xml"));
        }

        [Theory]
        [InlineData("--encode", "ascii", "Error: The --encode and --format options can not be used together.\n")]
        [InlineData("--query", "//book", "Error: The --query and --format options can not be used together.\n")]
        [InlineData("--select", "//book", "Error: The --select and --format options can not be used together.\n")]
        public void FormatRefusesOtherOptions(String option, String value, String expected)
        {
            String path = Write("a.xml", Catalog);

            // The option conflict must be refused before anything is written: the input stays
            // unchanged and no backup is created.
            Assert.Equal(expected, Run(option, value, "--format", "a.xml"));
            Assert.Equal(Catalog, File.ReadAllText(path));
            Assert.False(File.Exists(path + ".bak"));
        }
        #endregion
    }
}

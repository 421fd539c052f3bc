using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace xmllint
{
    /// <summary>
    /// Setters only record options or copy them into the writer settings. Conflicts between options
    /// are checked in CheckOptions.
    /// </summary>
    public class XmlSettings
    {
        #region Private Members
        int indent = 2;             // use two spaces by default
        Boolean useTabs = false;    // Do not use tabs by default

        Boolean validate = false;   // The options for the reader
        Boolean overwrite = false;
        Boolean haveOtherEncoding = false;
        Boolean haveQuery = false;
        Boolean haveSelect = false;

        String xpathQuery = "";
        String xpathSelect = "";
        String schemaFileName = "";
        String outputFileName = null;

        public XmlWriterSettings settings = new XmlWriterSettings();    // The options for the writer
        #endregion

        #region Constructors
        public XmlSettings()
        {
            // Defaults: CRLF line endings, two-space indentation, attributes on one line, no
            // character check, declaration written.
            UseDOS();
            Indent(indent);
            UseTabs(useTabs);
            Attributes(false);
            CheckChars(false);
            Declaration(true);
            // Disposing a writer then leaves its target stream open, so writing to stdout doesn't
            // close Console.Out.
            settings.CloseOutput = false;
        }
        #endregion

        #region Public Methods
        // Place each attribute pair on a new line
        public void Attributes(Boolean value)
        {
            settings.NewLineOnAttributes = value;
        }

        // Checks that each line conforms to the standards specified in section 2.2 - https://www.w3.org/TR/REC-xml/#proof
        public void CheckChars(Boolean value)
        {
            settings.CheckCharacters = value;
        }

        // Adds the XML and Doctype declaration.
        public void Declaration(Boolean declaration)
        {
            // Conformance level and declaration change together. Without the declaration the
            // writer also accepts content that isn't a single-rooted document.
            if (declaration)
            {
                settings.ConformanceLevel = ConformanceLevel.Document;
                settings.OmitXmlDeclaration = false;
            }
            else
            {
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.OmitXmlDeclaration = true;
            }
        }

        // Specify the encoding scheme
        public void Encode(String value)
        {
            switch (value.ToLower())
            {
                case "ascii":
                    settings.Encoding = Encoding.ASCII;
                    break;
                case "unicode":
                    settings.Encoding = Encoding.Unicode;
                    break;
                case "utf32":
                    settings.Encoding = Encoding.UTF32;
                    break;
                case "utf8":
                    settings.Encoding = Encoding.UTF8;
                    break;
                case "utf7":
                    settings.Encoding = Encoding.UTF7;
                    break;
                default:
                    throw new Exception("Unknown encoding value:" + value);
            }
            // Any choice but UTF8 is refused together with --format in CheckOptions.
            haveOtherEncoding = settings.Encoding == Encoding.UTF8 ? false : true;
        }

        // Indent the file by the amount specified. 
        public void Indent(int value)
        {
            // Accepts 1 to 9; for example 4 gives an indent of four spaces. Zero, negatives and 10
            // or more throw.
            if (value > 0 && value <= 9)
            {
                indent = value;
                settings.Indent = true;
                settings.IndentChars = new String(' ', indent);
            }
            else
                throw new Exception("Size value out of range: " + value.ToString());
        }

        // Indent using the amount specified
        public void Indent(String value)
        {
            try
            {
                // Bad text and out-of-range sizes both end in one exception with the inner message
                // appended. For example "12" gives "Invalid indent value.\nSize value out of
                // range: 12".
                Indent(Convert.ToInt32(value));
            }
            catch(Exception ex)
            {
                throw new Exception("Invalid indent value.\n" + ex.Message);
            }
        }

        // Output the result to the specified file. Default is stdout.
        public void Output(String value)
        {
            // A value of only whitespace is rejected after trimming.
            outputFileName = value.Trim();
            if (outputFileName.Length == 0)
                throw new Exception("An invalid filename value has been provided.");
        }

        // This sets the source file to be rewritten with the re-indeted or encoded results.
        public void Overwrite(Boolean overwrite)
        {
            // Has no effect when --output is given, since Writer checks the output file first.
            this.overwrite = overwrite;
        }

        // Validates the XML file against the XSD Schema file specified. This overrides the XSD
        // within the file itself.
        public void Schema(String fileName)
        {
            schemaFileName = fileName;
        }

        // XPath Query - This is a multi-row query.
        public void Query(String xpath)
        {
            haveQuery = true;
            xpathQuery = xpath;
        }

        public void Select(String xpath)
        {
            haveSelect = true;
            xpathSelect = xpath;
        }

        // Use DOS Line Endings
        public void UseDOS()
        {
            settings.NewLineChars = "\r\n";
            settings.NewLineHandling = NewLineHandling.Replace;
        }

        // Use Mac Line Endings
        public void UseMac()
        {
            settings.NewLineChars = "\r";
            settings.NewLineHandling = NewLineHandling.Replace;
        }

        // Use Unix Line Endings
        public void UseUnix()
        {
            settings.NewLineChars = "\n";
            settings.NewLineHandling = NewLineHandling.Replace;
        }

        void UseTabs(Boolean value)
        {
            // Tabs replace spaces whatever size was set, one tab per level. False restores spaces
            // at the current size.
            if (value)
            {
                settings.Indent = value;
                settings.IndentChars = "\t";
            }
            else
                Indent(indent);
        }

        // Use tabs instead of spaces
        public void UseTabs(String value)
        {
            switch (value.ToLower())
            {
                case "1":
                case "yes":
                case "true":
                    // Only records the choice; CheckOptions applies it. A later --indent therefore
                    // can't undo tabs.
                    useTabs = true;
                    break;
                case "0":
                case "no":
                case "false":
                    useTabs = false;
                    break;
                default:
                    throw new Exception("Tab selection value:" + value);
            }
        }

        // True when an XPath query or select has been requested
        public Boolean HaveXPath
        {
            // Both may be set at once; XPath then runs the query before the select.
            get { return haveQuery || haveSelect; }
        }

        // Validate the XML using the schema referenced within the file
        public Boolean Validate
        {
            get { return validate; }
            set { validate = value; }
        }

        // Validate the options after the command line has been parsed
        public void CheckOptions()
        {
            if(overwrite == true)
            {
                if (haveOtherEncoding == true)
                    throw new Exception("The --encode and --format options can not be used together.");
                if(haveQuery)
                    throw new Exception("The --query and --format options can not be used together.");
                if(haveSelect)
                    throw new Exception("The --select and --format options can not be used together.");
            }
            UseTabs(useTabs);
        }

        // Handle the XPath queries
        public void XPath(XmlDocument document)
        {
            if (haveQuery)
            {
                try
                {
                    // An invalid expression throws and is printed here. This doesn't stop the
                    // select or later files.
                    XmlNodeList nodes = document.SelectNodes(xpathQuery);
                    if (nodes.Count > 0)
                    {
                        foreach (XmlNode node in nodes)
                        {
                            WriteNode(node);
                            Console.WriteLine("");
                        }
                    }
                    else
                    {
                        Console.WriteLine(String.Format("No results found for XPath expression: {0}", xpathQuery));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            if (haveSelect)
            {
                try
                {
                    XmlNode node = document.SelectSingleNode(xpathSelect);
                    if (node != null)
                    {
                        WriteNode(node);
                    }
                    else
                    {
                        Console.WriteLine(String.Format("No results found for XPath expression: {0}", xpathSelect));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        // Write the XML node and its child elements to the console.
        void WriteNode(XmlNode node)
        {
            // One level only: a node with children prints its name, then each child's name and
            // text. An element holding only text still has one child, shown as a "#text" line.
            if (node.ChildNodes.Count > 0)
            {
                Console.WriteLine(node.Name);
                foreach (XmlNode child in node.ChildNodes)
                    Console.WriteLine(String.Format("   {0}: {1}", child.Name, child.InnerText));
            }
            else
                Console.WriteLine(String.Format("{0}: {1}", node.Name, node.InnerText));
        }

        // Set the schema checker up if required
        public XmlReaderEx Reader(String inputFileName)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // The resolver lets referenced files, such as schema locations, be fetched.
            readerSettings.XmlResolver = new XmlUrlResolver();

            // Because you may want to do a flat file validate against a passed in schema
            // we don't take take the XML prolog which requires both the Doctype and schemalocation
            // attribute to be set. Instead, we have the schema collection added as a validation
            // attribute.
            if(schemaFileName.Length > 0)
            {
                XmlSchemaSet schemas = new XmlSchemaSet();
                schemas.XmlResolver = new XmlUrlResolver();
                // A null namespace takes the target namespace from the schema file. The schema is
                // loaded again for every input file. A missing or invalid one throws and ends
                // processing.
                schemas.Add(null, schemaFileName);

                readerSettings.ValidationType = ValidationType.Schema;
                // Schema locations inside the document are still processed alongside the given
                // schema.
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                readerSettings.Schemas = schemas;
            }
            else if(validate)
            {
                // Here schemas come only from inline definitions or location hints in the document
                // itself.
                readerSettings.ValidationType = ValidationType.Schema;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
                readerSettings.ValidationFlags |= XmlSchemaValidationFlags.ProcessIdentityConstraints;
            }
            // With neither --schema nor --validate, no validation type is set, so loading only
            // checks well-formedness.
            return new XmlReaderEx(inputFileName, readerSettings);
        }

        // Returns the writer
        public XmlWriter Writer(String inputFileName)
        {
            // Re-runs the option checks and re-applies the tab setting before each writer is
            // built.
            CheckOptions();

            XmlWriter writer;

            // If we have an output file use it as target
            if (outputFileName != null)
            {
                // An output file takes precedence over --format, so the input is left untouched
                // and no backup is made.
                writer = XmlWriter.Create(outputFileName, settings);
            }
            else
            {
                // If we are overwriting - we rename the original file as input*.bak. Beware if you
                // are using wildcards you could get a lot of these files.
                if (overwrite)
                {
                    try
                    {
                        String backupName = inputFileName + ".bak";
                        // An older backup is removed first because File.Move won't replace an
                        // existing file. The original is then moved, not copied, so the new
                        // content is written at the freed path.
                        if (new FileInfo(backupName).Exists)
                            File.Delete(backupName);
                        File.Move(inputFileName, backupName);
                    }
                    catch (Exception ex)
                    {
                        // If the move fails, no writer is created and the input file is still at
                        // its own path.
                        throw new Exception("Unable to make backup copy of file.\n" + ex.Message);
                    }
                    writer = XmlWriter.Create(inputFileName, settings);
                }
                else
                {
                    // CloseOutput is off, so disposing this writer leaves the console open.
                    writer = XmlWriter.Create(Console.Out, settings);
                }
            }
            return writer;
        }
        #endregion
    }
}

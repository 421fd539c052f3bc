/*
 * Runs a command-line XML lint tool that reads options and file names, then validates, re-indents,
 * queries or echoes each XML file in turn. ParseCommandLine fills the shared static settings and
 * files list, and Main then checks the option mix once and walks the files. For each existing
 * file, XmlSettings builds an XmlReaderEx that loads the document; the document then goes to an
 * XPath query, a validity report or an XmlWriter. Argument errors surface as exceptions and end
 * with a short usage banner, while processing errors print a single "Error:" line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace xmllint
{
    class Program
    {
        #region Private Members
        /// <summary>
        /// Shared option state; ParseCommandLine writes it and Main reads it, so it must be fully
        /// populated before the per-file loop starts.
        /// </summary>
        static XmlSettings settings = new XmlSettings();
        /// <summary>
        /// Every argument not starting with "-" is collected here in command-line order.
        /// </summary>
        static List<string> files = new List<string>();
        #endregion

        #region Private Methods

        // Displays the usage details when the lint utility is called from the command prompt with incorrect information
        static void Usage()
        {
            // The no-argument form is used for the help switches and prints the banner together
            // with the full option list.
            Usage(true, null);
        }

        // Displays the usage details when the lint utility is called from the command prompt with incorrect information
        static void Usage(Boolean wantFull, String message)
        {
            // A caller's error message, when present, comes before the banner and is followed by a
            // blank line.
            if(message != null && message.Length > 0)
                Console.WriteLine(message + "\n");

            string header = Version +  
                            "\n" +
                            "  Usage: xmllint.exe [options] [xmlfile(s)]\n" +
                            "Details: Validate, re-indent or query the XML file(s) provided.\n" +
                            "   Help: xmllint.exe -?\n" +
                            "Updates: https://www.updates.example\n";

            string options = "Options:\n" +
                "    --attributes   Reformat each attribute to a new line.\n" +
                "    --check        Check characters conform to '2.2 Characters' section of W3C " +
                                    "XML 1.0 Recommendation.\n" +
                "    --encode type  Output the contents of the file using the encoding type " + 
                                    "specified. The valid\n                   types are:\n" +
                "                        ASCII  \n" +
                "                        UTF7   \n" +
                "                        UTF8   \n" +
                "                        UTF32  \n" +
                "                        Unicode\n" +
                "                   If a type other than UTF8 is used, then the --format is not allowed.\n"+
                "    --format       Reformat and re-indent the input file, writing the results back to " +
                                    "the same file.\n"  +
                "    --indent size  Size defines the indent size (default value is two spaces).\n" +
                "    --output file  Define file path to save the result of parsing. Default is " +   
                                    "stdout.\n" +
                "    --nodecl       Write out a file without the XML declaration.\n"  +
                "    --tabs option  Determines is tabs are used instead of spaces for indentation " +
                                    "(default is spaces). The \n                   following options can be provided:\n" +
                "                        yes (default) \n" +
                "                        no   \n" +
                "    --dos          Write file out with DOS line feeds (default is DOS).\n" +
                "    --mac          Write file out with Macintosh line feeds (default is DOS).\n" +
                "    --unix         Write file out with Unix line feeds (default is DOS).\n" +
                "    --query xpath  Perform the multi-line query using the XPath expression provided.\n"+
                "    --select xpath Select single line from XML file using the XPath expression provided.\n"+
                "    --schema file  Validate the XML against the XSD schema file specified.\n" +
                "    --validate     Validate the XML using XSD schema referenced within the file.\n"+
                "    --version      Display the version information.\n";

            Console.WriteLine(header);

            // The error path passes false, so after a bad argument only the banner is shown, not
            // the option list.
            if(wantFull == true)
                Console.WriteLine(options);
        }

        // Performs a sanity check over a command line option to ensure it is followed by a second argument.
        static string CheckNextArgument(string section, string[] args, int index)
        {
            // Returns the value that follows an option, and the caller has already advanced its
            // index onto that slot. With args {"--indent","4"} and index 1 the result is "4"; with
            // args {"--indent"} index 1 equals Length, so the missing-value exception is thrown.
            string result = null;

            if (index < args.Length)
            {
                result = args[index];

                // A value beginning with "--" is taken to be the next option rather than a value,
                // so it is rejected. A value with a single leading dash, such as "-5", passes this
                // check.
                if (result.StartsWith("--"))
                    throw new Exception("Invalid " + section+" option. Second argument option not found.");
            }
            else
                throw new Exception("Invalid --" + section.ToLower() + " option. This options requires a second argument but nothing was found.");
            return result;
        }

        // Parse the contents of the command line
        static bool ParseCommandLine(string[] args)
        {
            // An empty command line is reported through an exception, and Main turns that into the
            // short usage output.
            if (args.Length == 0)
            {
                throw new Exception("No command details have been provided.");
            }
            else
            {
                // Options that take a value pre-increment cnt inside the switch, so the loop skips
                // over that value and does not see it as a file name.
                for (int cnt = 0; cnt < args.Length; cnt++)
                {
                    string arg = args[cnt];

                    // Anything starting with "-" is treated as an option, so a file name beginning
                    // with a dash ends in the Unknown Argument error.
                    if (arg.StartsWith("-"))
                    {
                        // Lower-casing makes the switch names case-insensitive, for example
                        // "--FORMAT" matches "--format".
                        switch (arg.ToLower())
                        {
                            case "-?":
                            case "-h":case "--help":
                                // Help does not stop parsing. The remaining arguments are still
                                // read, and without file names Main then reports that no XML files
                                // were given.
                                Usage();
                                break;
                            case "-a":case "--attributes":
                                settings.Attributes(true);
                                break;
                            case "--check":
                                settings.CheckChars(true);
                                break;
                            case "-d":case "--dos":
                                settings.UseDOS();
                                break;
                            case "-e":case "--encode":
                                // The name passed in appears in the error text, and the encoding
                                // value itself is checked by XmlSettings.Encode.
                                settings.Encode(CheckNextArgument("Encode", args, ++cnt));
                                break;
                            case "-f":case "--format":
                                settings.Overwrite(true);
                                break;
                            case "-i":case "--indent":
                                // The string form converts the text to an integer and only accepts
                                // sizes from 1 to 9.
                                settings.Indent(CheckNextArgument("Indent", args, ++cnt));
                                break;
                            case "-n":case "--nodecl":
                                settings.Declaration(false);
                                break;
                            case "-o":case "--output":
                                settings.Output(CheckNextArgument("Output", args, ++cnt));
                                break;
                            case "-s":case "--schema":
                                settings.Schema(CheckNextArgument("Schema", args, ++cnt));
                                break;
                            case "--select":
                                settings.Select(CheckNextArgument("Select", args, ++cnt));
                                break;
                            case "--query":
                                settings.Query(CheckNextArgument("Query", args, ++cnt));
                                break;
                            case "-t":case "--tabs":
                                // This only records the yes/no choice. It is applied to the writer
                                // settings later, when CheckOptions runs.
                                settings.UseTabs(CheckNextArgument("Tabs", args, ++cnt));
                                break;
                            case "-m":case "--mac":
                                settings.UseMac();
                                break;
                            case "-u": case "--unix":
                                settings.UseUnix();
                                break;
                            case "-v":case "--version":
                                // The version is printed and parsing goes on, so file arguments
                                // given with it are still processed.
                                Console.WriteLine(Version);
                                break;
                            case "--validate":
                                settings.Validate = true;
                                break;
                            default:
                                // The outer catch in Main receives this, prints the message and
                                // then shows the short usage banner.
                                throw new Exception("Unknown Argument: " + arg);
                        }
                    }
                    else
                    {
                        files.Add(arg);
                    }
                }
            }
            // The result is always true; every failure leaves this method by an exception.
            return true;
        }
        #endregion
        #region Public Methods

        // Get the version number
        static public string Version
        {
            get
            {
                // The version number comes from the running assembly's metadata, so it follows the
                // build and not anything in this class.
                AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();

                return String.Format(
                        @"---------------------------------------------------------------------------
      xmllint Version {0} - XML Lint Utility                               
      Copyright (c) Fabrikam P/L 2014.  All rights reserved.               
---------------------------------------------------------------------------
",                      
                        assemblyName.Version.ToString());
            }
        }

        // Start of the program
        static void Main(string[] args)
        {
            // Parse the incoming data
            try
            {
                // The outer try handles argument errors with usage text, while the inner try
                // handles problems with options and files with a bare error line.
                if (ParseCommandLine(args))
                {
                    try
                    {
                        // Must run after parsing. It rejects --format combined with a non-UTF8
                        // encoding, --query or --select, and it applies the stored tab choice to
                        // the writer settings.
                        settings.CheckOptions();
                        // Check we have something to work with
                        if (files.Count == 0)
                            throw new Exception("No XML files specified.");

                        // Lets work through what we have. This may be a list of wildcard files
                        foreach (String file in files)
                        {
                            FileInfo inputFile = new FileInfo(file);
                            // A missing file is reported and skipped, and the remaining files are
                            // still processed.
                            if (inputFile.Exists)
                            {
                                // The file name is only printed as a separator when more than one
                                // file was named.
                                if (files.Count > 1)
                                    Console.WriteLine("Processing: " + inputFile.FullName);

                                // Load results and continue processing while they are available
                                XmlDocument doc = new XmlDocument();
                                // A new reader is made for each file, with schema validation
                                // turned on when --schema or --validate was given.
                                XmlReaderEx reader = settings.Reader(inputFile.FullName);

                                // Load returns false only if the validation callback saw an error,
                                // and it prints those errors itself. An exception thrown while
                                // loading escapes to the inner catch and stops the loop, so later
                                // files are not processed.
                                if (reader.Load(doc) == true)
                                {
                                    // When an XPath option is set, only the query output is
                                    // printed and the document is not written back out.
                                    if(settings.HaveXPath) // perform options
                                    {
                                        settings.XPath(doc);
                                    }
                                    else
                                    {
                                        if(settings.Validate == false)
                                        {
                                            // The writer goes to the --output file if one was
                                            // given, otherwise to a backed-up overwrite of the
                                            // input for --format, and otherwise to the console.
                                            using (XmlWriter writer = settings.Writer(inputFile.FullName))
                                                doc.WriteContentTo(writer);
                                        }
                                        else
                                        {
                                            // Warnings do not make Load fail, so the "valid"
                                            // message is also held back when only warnings were
                                            // printed.
                                            if (reader.HaveErrors == false && reader.HaveWarnings == false)
                                                Console.WriteLine("The XML document is valid.");
                                        }
                                    }
                                }
                                else
                                {
                                    if (reader.HaveErrors == false && reader.HaveWarnings == false)
                                    {
                                        if (settings.Validate == true)
                                            throw new Exception("Invalid XML document: " + inputFile.FullName);

                                        throw new Exception("Failed to load XML file: " + inputFile.FullName);
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("Ignoring Unknown File: " + file);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: " + ex.Message);
                    }
                }
            }
            catch(Exception ex2)
            {
                // Parse-time failures end here with the message and the banner, without the full
                // option list.
                Usage(false, ex2.Message);
            }
        }
        #endregion
    }
}

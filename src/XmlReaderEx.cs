using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;

namespace xmllint
{
    // Wraps the XmlReader so that we can validate the file or XSD file and pull errors from it and make them known
    // to this lint program.
    public class XmlReaderEx
    {
        #region Private Members
        /// <summary>
        /// These flags only ever go from false to true; each instance serves one file.
        /// </summary>
        Boolean haveErrors = false;
        Boolean haveWarnings = false;
        String inputFileName;
        XmlReaderSettings settings;
        #endregion

        #region Constructors
        public XmlReaderEx(String inputFileName, XmlReaderSettings settings)
        {
            this.inputFileName = inputFileName;
            this.settings = settings;
        }
        #endregion

        #region Public Methods
        // Loads the schema or document for parsing and validation
        public Boolean Load(XmlDocument document)
        {
            // With a handler attached, validation problems come through the callback instead of
            // being thrown. Well-formedness errors still throw from document.Load.
            XmlReader reader;

            // Attach the callback
            settings.ValidationEventHandler += new ValidationEventHandler(ValidationCallback);

            // Read the content
            using (reader = XmlReader.Create(inputFileName, settings))
                document.Load(reader);

            // Warnings alone still count as success.
            return !haveErrors;
        }

        public Boolean HaveErrors
        {
            get { return haveErrors; }
        }

        public Boolean HaveWarnings
        {
            get { return haveWarnings; }
        }

        //Display any warnings or errors.
        internal void ValidationCallback(object sender, ValidationEventArgs e)
        {
            // Messages show only the file name, not its path.
            FileInfo inputFile = new FileInfo(inputFileName);
            switch (e.Severity)
            {
                case XmlSeverityType.Error:
                    Console.WriteLine("Error: {0} ({1}) {2}", inputFile.Name, e.Exception.LineNumber, e.Message);
                    haveErrors = true;
                    break;

                case XmlSeverityType.Warning:
                    Console.WriteLine("Warning: {0} ({1}) {2}", inputFile.Name, e.Exception.LineNumber, e.Message);
                    haveWarnings = true;
                    break;
            }
        }
        #endregion
    }
}

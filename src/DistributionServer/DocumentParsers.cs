/*
 * Pulls plain text out of zip-packaged office documents by loading chosen XML entries and
 * collecting the values of selected elements. The overloads that take pattern lists pass each
 * part's text straight to ReadData, along with the same iMatchCount array and ObjErrorDetails
 * record. The FileInfo and string-returning overloads build the text and return it instead. Three
 * of them can append OCR text when m_bOCREnable is set and the file extension is listed in
 * OCRFileExtention. Exceptions raised while reading entries are caught and recorded by setting
 * bIsSuccess to false and copying the message into ObjErrorDetails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using DAL;
using XMLManager;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        /// <summary>
        /// Scans a spreadsheet package in two passes. First it reads every worksheet XML entry,
        /// sending each sheet's untyped cell values to ReadData separately. Then it reads the
        /// single entry whose full name equals loc, treated as the shared text part. If a sheet
        /// fails, sheets already scanned keep whatever effect ReadData had on iMatchCount.
        /// </summary>
        private void ParseDataXl(String filePath, string loc, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            // The filter is deferred: it runs against the archive when the foreach enumerates it.
            // Relationship entries such as ".xml.rels" do not end in ".xml", so they are excluded.
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
            try
            {
                foreach (ZipArchiveEntry sheetEntry in entries)
                {
                    Stream sheetStream = sheetEntry.Open();
                    XmlTextReader sheetReader = new XmlTextReader(sheetStream);
                    // With DTDs prohibited, any entry that contains a DOCTYPE makes the load throw
                    // an XmlException, which the catch below records as a failure.
                    sheetReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument sheetDocument = XDocument.Load(sheetReader, LoadOptions.SetBaseUri);
                    XNamespace sheetNamespace = sheetDocument.Root.Name.Namespace;
                    // A cell carrying a "t" attribute has a declared type, such as a shared-string
                    // index whose value is only a number pointing elsewhere. Only cells without
                    // it, numeric by default, are kept here; shared text is read in the second
                    // pass.
                    IEnumerable<string> cellValues = sheetDocument.Descendants(sheetNamespace + "v")
                        .Where(x => x.Parent.Attribute("t") == null)
                        .Select(s => Environment.NewLine + s.Value);
                    // Each value is prefixed with a newline and then joined with a newline. For
                    // values "12" and "7" the text is NL 12 NL NL 7, so every value stands on its
                    // own line, separated by a blank line.
                    string strDocumentText = string.Join(Environment.NewLine, cellValues.ToArray());
                    ReadData(strDocumentText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    sheetStream.Dispose();
                    sheetReader.Dispose();
                }

                // The archive is closed and reopened before the shared-part lookup. The new Where
                // query is bound to the reopened archive, and the final Dispose below acts on this
                // second instance.
                objArchive.Dispose();
                objArchive = ZipFile.OpenRead(filePath);
                entries = objArchive.Entries.Where(b => b.FullName == loc);
                // The part is read only when exactly one entry has that full name. With no match,
                // nothing is scanned and no error is recorded.
                if (entries.Count() == 1)
                {
                    Stream sharedStream = entries.First().Open();
                    XmlTextReader sharedReader = new XmlTextReader(sharedStream);
                    sharedReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument sharedDocument = XDocument.Load(sharedReader, LoadOptions.SetBaseUri);
                    XNamespace sharedNamespace = sharedDocument.Root.Name.Namespace;
                    // Every element named "t" in the root's namespace is taken, whatever its
                    // parent, so rich-text runs are collected one by one rather than as whole
                    // strings.
                    IEnumerable<string> sharedValues = sharedDocument.Descendants(sharedNamespace + "t").Select(s => Environment.NewLine + s.Value);
                    string strSharedText = string.Join(Environment.NewLine, sharedValues.ToArray());
                    ReadData(strSharedText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    sharedStream.Dispose();
                    sharedReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The exception ends the loop, so later sheets and the shared part are skipped.
                // The message overwrites any earlier one in the record.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
        }

        /// <summary>
        /// Scans one XML entry, named exactly by loc, for paragraph elements "p" in the root
        /// element's namespace and passes their text to ReadData once. Paragraph elements in any
        /// other namespace are not matched.
        /// </summary>
        private void ParseData(String filePath, string loc, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName == loc);
            try
            {
                if (entries.Count() == 1)
                {
                    Stream entryStream = entries.First().Open();
                    XmlTextReader entryReader = new XmlTextReader(entryStream);
                    entryReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument entryDocument = XDocument.Load(entryReader, LoadOptions.SetBaseUri);
                    XNamespace entryNamespace = entryDocument.Root.Name.Namespace;
                    // XElement.Value concatenates all descendant text, so a paragraph's runs merge
                    // into one string with no separators between them.
                    IEnumerable<string> paragraphs = entryDocument.Descendants(entryNamespace + "p").Select(s => Environment.NewLine + s.Value);
                    string strDocumentText = string.Join(Environment.NewLine, paragraphs.ToArray());
                    ReadData(strDocumentText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    entryStream.Dispose();
                    entryReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
        }

        /// <summary>
        /// Works like ParseData but collects "t" elements in the root namespace. Each text run
        /// becomes its own newline-separated value rather than a whole paragraph.
        /// </summary>
        private void ParseDataDocx(string filePath, string loc, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName == loc);
            try
            {
                if (entries.Count() == 1)
                {
                    Stream entryStream = entries.First().Open();
                    XmlTextReader entryReader = new XmlTextReader(entryStream);
                    entryReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument entryDocument = XDocument.Load(entryReader, LoadOptions.SetBaseUri);
                    XNamespace entryNamespace = entryDocument.Root.Name.Namespace;
                    IEnumerable<string> texts = entryDocument.Descendants(entryNamespace + "t").Select(s => Environment.NewLine + s.Value);
                    string strDocumentText = string.Join(Environment.NewLine, texts.ToArray());
                    ReadData(strDocumentText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    entryStream.Dispose();
                    entryReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
        }

        /// <summary>
        /// Reads the entry named loc from an OpenDocument package. The text it scans is the content
        /// of paragraph elements.
        /// </summary>
        private void ParseDataOds(String filePath, string loc, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName == loc);
            try
            {
                if (entries.Count() == 1)
                {
                    Stream entryStream = entries.First().Open();
                    XmlTextReader entryReader = new XmlTextReader(entryStream);
                    entryReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument entryDocument = XDocument.Load(entryReader, LoadOptions.SetBaseUri);
                    // The namespace is fixed rather than taken from the root, because OpenDocument
                    // paragraphs live in the text namespace, not in the root element's office
                    // namespace.
                    XNamespace textNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    IEnumerable<string> paragraphs = entryDocument.Descendants(textNamespace + "p").Select(s => Environment.NewLine + s.Value);
                    string strDocumentText = string.Join(Environment.NewLine, paragraphs.ToArray());
                    ReadData(strDocumentText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    entryStream.Dispose();
                    entryReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
        }

        /// <summary>
        /// Scans every slide XML entry of a presentation package, calling ReadData once per slide
        /// with that slide's text runs. Unlike the other overloads, the archive is opened inside
        /// the try block, so a file that cannot be opened is also reported through ObjErrorDetails.
        /// </summary>
        public void ParsePPT(string strFileName, List<XMLManager.Pattern> IRegexProfileCollection, List<XMLManager.Pattern> IStringProfileCollection, List<XMLManager.Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            int Counter = 0;
            MemoryStream ms = new MemoryStream();
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            ZipArchive objArchive = null;

            try
            {
                objArchive = ZipFile.OpenRead(strFileName);
                // The "ppt/slides" prefix leaves out layout and master folders, whose names do not
                // contain it. Slide relationship files end in ".rels", so they are filtered out
                // too.
                IEnumerable<ZipArchiveEntry> slideEntries = objArchive.Entries.Where(b => b.FullName.Contains("ppt/slides") && b.FullName.EndsWith(".xml"));
                foreach (ZipArchiveEntry slideEntry in slideEntries)
                {
                    Counter++;
                    Stream slideStream = slideEntry.Open();
                    XmlTextReader slideReader = new XmlTextReader(slideStream);
                    slideReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument slideDocument = XDocument.Load(slideReader, LoadOptions.SetBaseUri);
                    // Slide roots are in the presentation namespace, but their text runs are
                    // drawing-markup "t" elements, so that namespace is given explicitly.
                    XNamespace drawingNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    IEnumerable<string> texts = slideDocument.Descendants(drawingNamespace + "t").Select(s => Environment.NewLine + s.Value);
                    string strSlideText = string.Join(Environment.NewLine, texts.ToArray());
                    ReadData(strSlideText, IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails);
                    slideStream.Dispose();
                    slideReader.Dispose();
                }
                ms.Dispose();
                text.Clear();
                text = null;
                objArchive.Dispose();
            }
            catch (Exception ex)
            {
                // The null check matters because the exception may come from ZipFile.OpenRead
                // itself, before objArchive is assigned.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
                if (objArchive != null)
                {
                    objArchive.Dispose();
                }
            }

        }

        /// <summary>
        /// Returns the text of all worksheets and of the shared part named loc, with OCR text
        /// appended when enabled. Worksheet values use the same untyped-cell filter as the scanning
        /// overload. Each section is added after a space. With one sheet and a shared part, the
        /// result is " " + sheetText + " " + sharedText + NL + OCRText.
        /// </summary>
        private string ParseDataXl(System.IO.FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string documentText = "";
            string OCRText = "";
            string filePath = objFileInfo.FullName;
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName.Contains("xl/worksheets") && b.FullName.EndsWith(".xml"));
            try
            {
                foreach (ZipArchiveEntry sheetEntry in entries)
                {
                    Stream sheetStream = sheetEntry.Open();
                    XmlTextReader sheetReader = new XmlTextReader(sheetStream);
                    sheetReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument sheetDocument = XDocument.Load(sheetReader, LoadOptions.SetBaseUri);
                    XNamespace sheetNamespace = sheetDocument.Root.Name.Namespace;
                    IEnumerable<string> cellValues = sheetDocument.Descendants(sheetNamespace + "v")
                        .Where(x => x.Parent.Attribute("t") == null)
                        .Select(s => Environment.NewLine + s.Value);
                    // Each sheet's text is appended rather than passed on. If a later sheet
                    // throws, the method still returns the sheets gathered so far.
                    documentText = documentText + " " + string.Join(Environment.NewLine, cellValues.ToArray());
                    sheetStream.Dispose();
                    sheetReader.Dispose();
                }

                // The archive is reopened before the shared-part query, as in the scanning
                // overload.
                objArchive.Dispose();
                objArchive = ZipFile.OpenRead(filePath);
                entries = objArchive.Entries.Where(b => b.FullName == loc);
                if (entries.Count() == 1)
                {
                    Stream sharedStream = entries.First().Open();
                    XmlTextReader sharedReader = new XmlTextReader(sharedStream);
                    sharedReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument sharedDocument = XDocument.Load(sharedReader, LoadOptions.SetBaseUri);
                    XNamespace sharedNamespace = sharedDocument.Root.Name.Namespace;
                    IEnumerable<string> sharedValues = sharedDocument.Descendants(sharedNamespace + "t").Select(s => Environment.NewLine + s.Value);
                    documentText = documentText + " " + string.Join(Environment.NewLine, sharedValues.ToArray());
                    sharedStream.Dispose();
                    sharedReader.Dispose();
                }

                // OCR applies only when it is switched on and the file's extension, including its
                // dot, matches an OCRFileExtention entry ignoring case.
                if (m_bOCREnable)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        var images = new System.Collections.Generic.List<System.IO.Stream>();
                        using (var spreadsheetContent = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            // The image source is read through a separate file stream, which the
                            // using block closes before the images are processed.
                            images = ObjOCR.GetImageFromCells(spreadsheetContent);
                        }
                        OCRText = ProcessImageFiles(images);
                        images = null;
                    }
                    // If the error flag is already false at this point and some XML text was
                    // extracted, the message is replaced with a partial-classification notice. The
                    // flag itself stays false.
                    if (ObjErrorDetails.bIsSuccess == false && documentText != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // The newline and OCR text are appended even when OCR did not run, so the result
                // always ends in a newline in that case.
                documentText = documentText + System.Environment.NewLine + OCRText;
            }
            catch (Exception ex)
            {
                // Text already gathered before the exception is still returned below, alongside
                // the failure flag.
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
            return documentText;
        }

        /// <summary>
        /// Returns the paragraph text of one entry chosen by a loose match on loc, plus OCR text
        /// from the word-processing image source when enabled.
        /// </summary>
        private string ParseData(System.IO.FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string filePath = objFileInfo.FullName;
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            // The entry must start with the text before loc's first dot and end with the text
            // after its last dot. For "content.xml" that is any name starting "content" and ending
            // "xml". A loc without a dot must be both prefix and suffix; middle segments are
            // ignored.
            string[] FilePart = loc.Split('.');
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName.StartsWith(FilePart.FirstOrDefault()) && b.FullName.EndsWith(FilePart.LastOrDefault()));
            string documentText = "";
            string OCRText = "";

            try
            {
                // If the loose match finds several entries, none is read, and the OCR step still
                // runs.
                if (entries.Count() == 1)
                {
                    Stream entryStream = entries.First().Open();
                    XmlTextReader entryReader = new XmlTextReader(entryStream);
                    entryReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument entryDocument = XDocument.Load(entryReader, LoadOptions.SetBaseUri);
                    XNamespace entryNamespace = entryDocument.Root.Name.Namespace;
                    IEnumerable<string> paragraphs = entryDocument.Descendants(entryNamespace + "p").Select(s => Environment.NewLine + s.Value);
                    documentText = string.Join(Environment.NewLine, paragraphs.ToArray());
                    entryStream.Dispose();
                    entryReader.Dispose();
                }

                if (m_bOCREnable)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        var words = new System.Collections.Generic.List<System.IO.Stream>();
                        using (var presentationContent = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            // The same word-processing image extraction is used here and in
                            // ParseDataOds.
                            words = ObjOCR.GetImageFromWords(presentationContent);
                        }
                        OCRText = ProcessImageFiles(words);
                        words = null;
                    }
                    // Applies the same partial-classification rule as the spreadsheet overload: it
                    // depends on the flag being false before this point and on non-empty extracted
                    // text.
                    if (ObjErrorDetails.bIsSuccess == false && documentText != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // The result is the paragraph text, a newline, and the OCR text, which is empty if
                // OCR did not run.
                documentText = documentText + System.Environment.NewLine + OCRText;
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
            return documentText;
        }

        /// <summary>
        /// Returns the "t" element text of the entry named exactly loc, without OCR. It returns an
        /// empty string when no single entry matches or loading fails.
        /// </summary>
        private string ParseDataDocx(string filePath, string loc, ref ErrorDetail ObjErrorDetails)
        {
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            // An exact name comparison is used here, unlike the prefix and suffix match in
            // ParseData.
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName == loc);
            string documentText = "";
            try
            {
                if (entries.Count() == 1)
                {
                    Stream entryStream = entries.First().Open();
                    XmlTextReader entryReader = new XmlTextReader(entryStream);
                    entryReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument entryDocument = XDocument.Load(entryReader, LoadOptions.SetBaseUri);
                    XNamespace entryNamespace = entryDocument.Root.Name.Namespace;
                    IEnumerable<string> texts = entryDocument.Descendants(entryNamespace + "t").Select(s => Environment.NewLine + s.Value);
                    documentText = string.Join(Environment.NewLine, texts.ToArray());
                    entryStream.Dispose();
                    entryReader.Dispose();
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            objArchive.Dispose();
            return documentText;
        }

        /// <summary>
        /// Returns OpenDocument paragraph text from the entry named loc. When OCR is enabled and
        /// the extension qualifies, text from images in the file is appended after a newline.
        /// </summary>
        private string ParseDataOds(System.IO.FileInfo objFileInfo, string loc, ref ErrorDetail ObjErrorDetails)
        {
            string filePath = objFileInfo.FullName;
            ZipArchive objArchive = ZipFile.OpenRead(filePath);
            IEnumerable<ZipArchiveEntry> entries = objArchive.Entries.Where(b => b.FullName == loc);
            string documentText = "";
            string OCRText = "";
            try
            {
                if (entries.Count() == 1)
                {
                    Stream entryStream = entries.First().Open();
                    XmlTextReader entryReader = new XmlTextReader(entryStream);
                    entryReader.DtdProcessing = DtdProcessing.Prohibit;
                    XDocument entryDocument = XDocument.Load(entryReader, LoadOptions.SetBaseUri);
                    // The fixed text namespace is needed for the same reason as in the scanning
                    // ODS overload.
                    XNamespace textNamespace = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
                    IEnumerable<string> paragraphs = entryDocument.Descendants(textNamespace + "p").Select(s => Environment.NewLine + s.Value);
                    documentText = string.Join(Environment.NewLine, paragraphs.ToArray());
                    entryStream.Dispose();
                    entryReader.Dispose();
                }

                if (m_bOCREnable)
                {
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        var outstreams = new System.Collections.Generic.List<System.IO.Stream>();
                        using (var documentContent = System.IO.File.OpenRead(objFileInfo.FullName))
                        {
                            // The file is reopened as a plain stream for image extraction,
                            // separate from the open zip archive.
                            outstreams = ObjOCR.GetImageFromWords(documentContent);
                        }
                        OCRText = ProcessImageFiles(outstreams);
                        outstreams = null;
                    }
                    if (ObjErrorDetails.bIsSuccess == false && documentText != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // If the exception is thrown before this line, the newline and OCR text are not
                // appended.
                documentText = documentText + System.Environment.NewLine + OCRText;
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            // The archive is disposed on both the normal path and the caught-exception path before
            // the text is returned.
            objArchive.Dispose();
            return documentText;
        }
    }

}

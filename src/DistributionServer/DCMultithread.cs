/*
 * Pulls text out of PowerPoint .pptx packages, counts configured pattern matches in text, turns
 * the non-zero counts into compact XML tag strings, and appends diagnostic log lines. ParsePPT
 * reads the slide XML parts of the zip package and can append OCR text taken from slide images.
 * ReadData sends text to ClassifyinChunks either whole or as newline-split chunks, and each call
 * adds its per-pattern counts into a shared iMatchCount array ordered regex patterns, then
 * case-insensitive strings, then case-sensitive strings. PrepareTaggingString relies on that same
 * order to pair counts with patterns, serializes the matched ones, and hands the result to
 * ReplaceTag to shorten element names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using DAL;
using XMLManager;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DDEngine;
using System.IO.Compression;
using DistributionServer;

namespace DistributionServer
{
    public partial class DistributedClassification : IDisposable
    {
        #region Pptx File Content Parser

        /// <summary>
        /// Returns all slide text plus any OCR text. On an exception it records the message in
        /// ObjErrorDetails and returns whatever text was gathered before the failure, without
        /// rethrowing.
        /// </summary>
        public string ParsePPT(FileInfo objFileInfo, ref ErrorDetail ObjErrorDetails)
        {
            int i = 0;
            string FinalContent = "";
            var ppt = new MemoryStream();
            StringBuilder documentBuilder = new StringBuilder();
            string strocrContent = "";
            string sFilePath = objFileInfo.FullName;
            ZipArchive archive = null;
            try
            {
                archive = ZipFile.OpenRead(sFilePath);
                // Takes only XML entries under ppt/slides; the .rels files there end in ".rels"
                // and are skipped. Slides are read in the archive's entry order, which need not
                // match slide numbering.
                IEnumerable<ZipArchiveEntry> Slide = archive.Entries.Where(x => x.FullName.Contains("ppt/slides") && x.FullName.EndsWith(".xml"));
                
                //Code to Extract Text from PPT (PPTx) files....................
                foreach (ZipArchiveEntry sl in Slide)
                {
                    i++;
                    Stream original = sl.Open();
                    XmlTextReader reader = new XmlTextReader(original);
                    // With no resolver, DTDs and external resources referenced by the slide XML
                    // are not fetched while the part is loaded.
                    reader.XmlResolver = null;
                    var xdoc = XDocument.Load(reader, LoadOptions.SetBaseUri);
                    var dataStr = xdoc.Root.Value;
                    // Visible slide text is held in DrawingML a:t run elements, so only those
                    // elements are collected, not the whole XML value.
                    XNamespace aNamespace = "http://schemas.openxmlformats.org/drawingml/2006/main";
                    // Each run gets a leading newline and the runs are then joined with newlines,
                    // so runs "A" and "B" give " " + NL + "A" + NL + NL + "B". Every slide adds
                    // one leading space to the total.
                    IEnumerable<string> TextValues
                    = from element in xdoc.Descendants(aNamespace + "t")
                      select Environment.NewLine + element.Value;
                    FinalContent = FinalContent + " " + string.Join(Environment.NewLine, TextValues.ToArray()
                          .Select(p => p.ToString()).ToArray());
                    original.Dispose();
                    reader.Dispose();
                }
                // The zip archive is closed here, before the OCR branch opens the same file again
                // through a separate FileStream.
                ppt.Dispose();
                documentBuilder.Clear();
                documentBuilder = null;
                archive.Dispose();
                // OCR Content....
                if (m_bOCREnable)
                {
                    // OCR runs only when it is enabled and the file's extension is in
                    // OCRFileExtention. The extension is compared ignoring case, so ".PPTX" and
                    // ".pptx" are treated the same.
                    if (OCRFileExtention.Contains(objFileInfo.Extension, StringComparer.OrdinalIgnoreCase))
                    {
                        List<Stream> imgStream = new List<Stream>();
                        // The FileStream stays open only while ObjOCR pulls the slide images. The
                        // returned streams are then handed to ProcessImageFiles, which produces
                        // the OCR text.
                        using (FileStream filestream = File.OpenRead(objFileInfo.FullName))
                        {
                            imgStream = ObjOCR.GetImageFromSlides(filestream);
                        }
                        strocrContent = ProcessImageFiles(imgStream);
                        imgStream = null;
                    }
                    // If an earlier step has already marked the details as failed but slide text
                    // was found, the message is replaced with a partial-classification note.
                    // bIsSuccess stays false.
                    if (!ObjErrorDetails.bIsSuccess && FinalContent != "")
                    {
                        ObjErrorDetails.strErrorMessage = "One or more content failed, File is partially classified.";
                    }
                }
                // The OCR text follows a newline. It is empty when OCR is off or the extension is
                // not listed, which leaves a trailing newline on the result.
                FinalContent = FinalContent + Environment.NewLine + strocrContent;
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
                if (archive != null)
                {
                    archive.Dispose();
                }
            }
            return FinalContent;
        }

        #endregion


        /// <summary>
        /// Adds one count per pattern into iMatchCount and returns true. When bIsGetAllCount is
        /// set, nothing runs and false is returned with iMatchCount unchanged. An exception also
        /// returns false, and iMatchCount is still untouched because it is only assigned at the
        /// end. CommonContent is not read by this method.
        /// </summary>
        public bool ClassifyinChunks(string Content, string CommonContent,
            List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection,
            ref int[] iMatchCount, ref ErrorDetail ObjErrorDetail)
        {
            bool bReturn = false;
            try
            {
                if (!bIsGetAllCount)
                {
                    List<int> iResultCount = new List<int>();
                    int[] iResultCountReg = new int[IRegexProfileCollection.Count()];
                    int[] iResultCountString = new int[IStringProfileCollection.Count()];
                    int[] iResultCountCaseString = new int[ICaseStringProfileCollection.Count()];
                    Algorithm objalgo = new Algorithm();
                    FalsePositive objFalsepositive = new FalsePositive();

                    // Every SearchFor is treated as regular expression syntax in all three lists,
                    // so regex metacharacters in a plain keyword are interpreted. Only the simple
                    // string list matches with IgnoreCase.
                    MatchCollection[] mc = IRegexProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor)).ToArray();
                    MatchCollection[] mcString = IStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor, RegexOptions.IgnoreCase)).ToArray();
                    MatchCollection[] mcMatchCase = ICaseStringProfileCollection.Select(reg => Regex.Matches(Content, reg.SearchFor)).ToArray();
                    bool bIsContinue = false;
                    bool bIsStringContinue = false;
                    bool bIsCaseStringContinue = false;
                    // For each regex pattern, all of its matches are scanned. The final count is
                    // chosen afterwards from whichever checks the pattern has configured.
                    for (int i = 0; i < mc.Count(); i++)
                    {
                        bIsContinue = false;
                        // Raw match count, kept as the result when the pattern has neither active
                        // support evidence nor a checksum.
                        int MatchCount = mc[i].Count;
                        int iMatchCountperKeyword = 0;
                        int iMatchCountperKeywordAfterSupportive = 0;
                        int iMatchCountCheckSum = 0;
                        for (int j = 0; j < mc[i].Count; j++) //for each pattern found
                        {
                            bool bIsExitsSupportEvidence = false;
                            bool bIsExitsCS = false;

                            // Set once a match has both supporting evidence and a valid checksum.
                            // Scanning then stops, so the "both" count below is at most 1.
                            if (bIsContinue)
                            {
                                break;
                            }
                            // A missing confidence defaults to "Low" on the shared Pattern object
                            // itself. PrepareTaggingString later copies that object's Confidence
                            // value.
                            if (IRegexProfileCollection[i].Confidence == null)
                            {
                                IRegexProfileCollection[i].Confidence = "Low";
                            }
                            //code for Supportive Evidence
                            if (mc[i][j].Success == true && IRegexProfileCollection[i].supportEvidence != null && IRegexProfileCollection[i].supportEvidence.Enabled == 0)
                            {

                                // A minus keyword near any match discards the whole pattern. All
                                // of its counters are zeroed and scanning stops, so earlier
                                // supported matches are dropped as well.
                                bool bProx_Condition = objFalsepositive.ReadProximityData(Content,
                                    IRegexProfileCollection[i].supportEvidence.KeywordsMinusList.Keyword, IRegexProfileCollection[i].supportEvidence.Proximity, mc[i][j].Index, mc[i][j].Length);
                                if (bProx_Condition == true)
                                {
                                    iResultCountReg[i] = 0;
                                    MatchCount = 0;
                                    iMatchCountperKeyword = 0;
                                    iMatchCountperKeywordAfterSupportive = 0;
                                    break;
                                }
                                else
                                {
                                    // With no plus keywords and no plus regexes configured, every
                                    // match that passed the minus check counts as supported.
                                    if (IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                    {
                                        iMatchCountperKeyword++;
                                        bIsExitsSupportEvidence = true;
                                    }
                                    else
                                    {
                                        // Plus keywords are tried first. Only if none lies near
                                        // the match are the plus regexes tried with
                                        // SupportiveRegex.
                                        bool bKeyProx_Condition = objFalsepositive.ReadProximityData(Content,
                                           IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword, IRegexProfileCollection[i].supportEvidence.Proximity, mc[i][j].Index, mc[i][j].Length);

                                        if (bKeyProx_Condition == true)
                                        {
                                            iMatchCountperKeyword++;
                                            bIsExitsSupportEvidence = true;
                                        }
                                        else
                                        {
                                            bool bisRegexProx = objFalsepositive.SupportiveRegex(Content,
                                            IRegexProfileCollection[i].supportEvidence.KeywordsPlusList.Regex, IRegexProfileCollection[i].supportEvidence.Proximity, mc[i][j].Index, mc[i][j].Length);
                                            if (bisRegexProx == true)
                                            {
                                                iMatchCountperKeyword++;
                                                bIsExitsSupportEvidence = true;
                                            }
                                        }

                                    }
                                }
                            }
                            //code for Checksum Validation
                            if (!string.IsNullOrEmpty(IRegexProfileCollection[i].Checksum))
                            {
                                bool bIsExits_CS = objFalsepositive.ValidateCheckSum(IRegexProfileCollection[i], objalgo, mc[i][j].Value);
                                if (bIsExits_CS == true)
                                {
                                    bIsExitsCS = true;
                                    iMatchCountCheckSum++;
                                }
                            }

                            //code for Manipulate ConfidenceLevel
                            if (bIsExitsSupportEvidence)
                            {
                                // Confidence is raised only when the same match has both
                                // supporting evidence and a valid checksum.
                                if (bIsExitsCS)
                                {
                                    IRegexProfileCollection[i].Confidence = "Heigh";
                                    iMatchCountperKeywordAfterSupportive++;
                                    bIsContinue = true;
                                }
                            }
                        }
                        iResultCountReg[i] = MatchCount;

                        // Count selection, traced: with 5 matches and evidence active, say 3
                        // matches are near plus keywords and there is no checksum, giving 3. If a
                        // checksum is also set, the first match that passes both gives 1 and stops
                        // the loop. A checksum alone gives the number of valid checksums. Neither
                        // gives 5.
                        if (IRegexProfileCollection[i].supportEvidence != null && (!string.IsNullOrEmpty(IRegexProfileCollection[i].Checksum)) && IRegexProfileCollection[i].supportEvidence.Enabled == 0)
                        {  // consider both
                            iResultCountReg[i] = iMatchCountperKeywordAfterSupportive;
                        }

                        else if (IRegexProfileCollection[i].supportEvidence != null && IRegexProfileCollection[i].supportEvidence.Enabled == 0)
                        {  // consider only support evidence
                            iResultCountReg[i] = iMatchCountperKeyword;
                        }
                        else if (!string.IsNullOrEmpty(IRegexProfileCollection[i].Checksum))
                        {  // consider only CheckSum
                            iResultCountReg[i] = iMatchCountCheckSum;
                        }
                    }

                    // Code for Simple String

                    for (int i = 0; i < mcString.Count(); i++)
                    {
                        bIsStringContinue = false;
                        int MatchCount = mcString[i].Count;
                        int iMatchCountperKeyword = 0;
                        int iMatchCountperKeywordAfterSupportive = 0;
                        int iMatchCountCheckSum = 0;
                        for (int j = 0; j < mcString[i].Count; j++) //for each pattern found
                        {
                            bool bIsExitsSupportEvidence = false;
                            bool bIsExitsCS = false;

                            if (bIsStringContinue)
                            {
                                break;
                            }
                            //code for Supportive Evidence
                            if (mcString[i][j].Success == true && IStringProfileCollection[i].supportEvidence != null && IStringProfileCollection[i].supportEvidence.Enabled == 0)
                            {
                                // Unlike the regex loop, confidence is reset to "Low" every time a
                                // match enters the evidence check, not only when it is null.
                                IStringProfileCollection[i].Confidence = "Low";

                                // This provisional value is overwritten once the match loop ends.
                                iResultCountString[i] = 1;
                                bool bProx_Condition = objFalsepositive.ReadProximityData(Content,
                                    IStringProfileCollection[i].supportEvidence.KeywordsMinusList.Keyword, IStringProfileCollection[i].supportEvidence.Proximity, mcString[i][j].Index, mcString[i][j].Length);
                                if (bProx_Condition == true)
                                {
                                    iResultCountString[i] = 0;
                                    MatchCount = 0;
                                    iMatchCountperKeyword = 0;
                                    iMatchCountperKeywordAfterSupportive = 0;
                                    break;
                                }
                                else
                                {
                                    if (IStringProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && IStringProfileCollection[i].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                    {
                                        iMatchCountperKeyword++;
                                        bIsExitsSupportEvidence = true;
                                    }
                                    else
                                    {
                                        bool bKeyProx_Condition = objFalsepositive.ReadProximityData(Content,
                                           IStringProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword, IStringProfileCollection[i].supportEvidence.Proximity, mcString[i][j].Index, mcString[i][j].Length);

                                        if (bKeyProx_Condition == true)
                                        {
                                            iMatchCountperKeyword++;
                                            bIsExitsSupportEvidence = true;
                                        }
                                        else
                                        {
                                            bool bisRegexProx = objFalsepositive.SupportiveRegex(Content,
                                            IStringProfileCollection[i].supportEvidence.KeywordsPlusList.Regex, IStringProfileCollection[i].supportEvidence.Proximity, mcString[i][j].Index, mcString[i][j].Length);
                                            if (bisRegexProx == true)
                                            {
                                                iMatchCountperKeyword++;
                                                bIsExitsSupportEvidence = true;
                                            }
                                        }

                                    }
                                }
                            }

                            //code for Checksum Validation
                            if (!string.IsNullOrEmpty(IStringProfileCollection[i].Checksum))
                            {
                                bIsExitsCS = objFalsepositive.ValidateCheckSum(IStringProfileCollection[i], objalgo, mcString[i][j].Value);
                                // Adds 1 only for a valid checksum, so this counter holds the
                                // number of matches whose text passed validation.
                                iMatchCountCheckSum += bIsExitsCS ? 1 : 0;
                            }

                            //code for Manipulate ConfidenceLevel
                            if (bIsExitsSupportEvidence)
                            {
                                if (bIsExitsCS)
                                {
                                    IStringProfileCollection[i].Confidence = "Heigh";
                                    iMatchCountperKeywordAfterSupportive++;
                                    bIsStringContinue = true;
                                }
                            }
                        }
                        // Baseline raw count. The branches below replace it according to the
                        // configured checks, exactly as in the regex loop.
                        iResultCountString[i] = MatchCount;

                        if (IStringProfileCollection[i].supportEvidence != null && (!string.IsNullOrEmpty(IStringProfileCollection[i].Checksum)) && IStringProfileCollection[i].supportEvidence.Enabled == 0)
                        {  // consider both
                            iResultCountString[i] = iMatchCountperKeywordAfterSupportive;
                        }

                        else if (IStringProfileCollection[i].supportEvidence != null && IStringProfileCollection[i].supportEvidence.Enabled == 0)
                        {  // consider only support evidence
                            iResultCountString[i] = iMatchCountperKeyword;
                        }
                        else if (!string.IsNullOrEmpty(IStringProfileCollection[i].Checksum))
                        {  // consider only CheckSum
                            iResultCountString[i] = iMatchCountCheckSum;
                        }
                    }

                    // Code for CaseSensitive String

                    for (int i = 0; i < mcMatchCase.Count(); i++)
                    {
                        bIsCaseStringContinue = false;
                        int MatchCount = mcMatchCase[i].Count;
                        int iMatchCountperKeyword = 0;
                        int iMatchCountperKeywordAfterSupportive = 0;
                        int iMatchCountCheckSum = 0;
                        for (int j = 0; j < mcMatchCase[i].Count; j++) //for each pattern found
                        {
                            bool bIsExitsSupportEvidence = false;
                            bool bIsExitsCS = false;

                            if (bIsCaseStringContinue)
                            {
                                break;
                            }
                            //code for Supportive Evidence
                            if (mcMatchCase[i][j].Success == true && ICaseStringProfileCollection[i].supportEvidence != null && ICaseStringProfileCollection[i].supportEvidence.Enabled == 0)
                            {
                                ICaseStringProfileCollection[i].Confidence = "Low";

                                iResultCountCaseString[i] = 1;
                                bool bProx_Condition = objFalsepositive.ReadProximityData(Content,
                                    ICaseStringProfileCollection[i].supportEvidence.KeywordsMinusList.Keyword, ICaseStringProfileCollection[i].supportEvidence.Proximity, mcMatchCase[i][j].Index, mcMatchCase[i][j].Length);
                                if (bProx_Condition == true)
                                {
                                    iResultCountCaseString[i] = 0;
                                    MatchCount = 0;
                                    iMatchCountperKeyword = 0;
                                    iMatchCountperKeywordAfterSupportive = 0;
                                    break;
                                }
                                else
                                {
                                    if (ICaseStringProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword.Count == 0 && ICaseStringProfileCollection[i].supportEvidence.KeywordsPlusList.Regex.Count == 0)
                                    {
                                        iMatchCountperKeyword++;
                                        bIsExitsSupportEvidence = true;
                                    }
                                    else
                                    {
                                        bool bKeyProx_Condition = objFalsepositive.ReadProximityData(Content,
                                           ICaseStringProfileCollection[i].supportEvidence.KeywordsPlusList.Keyword, ICaseStringProfileCollection[i].supportEvidence.Proximity, mcMatchCase[i][j].Index, mcMatchCase[i][j].Length);

                                        if (bKeyProx_Condition == true)
                                        {
                                            iMatchCountperKeyword++;
                                            bIsExitsSupportEvidence = true;
                                        }
                                        else
                                        {
                                            bool bisRegexProx = objFalsepositive.SupportiveRegex(Content,
                                            ICaseStringProfileCollection[i].supportEvidence.KeywordsPlusList.Regex, ICaseStringProfileCollection[i].supportEvidence.Proximity, mcMatchCase[i][j].Index, mcMatchCase[i][j].Length);
                                            if (bisRegexProx == true)
                                            {
                                                iMatchCountperKeyword++;
                                                bIsExitsSupportEvidence = true;
                                            }
                                        }

                                    }
                                }
                            }

                            //code for Checksum Validation
                            if (!string.IsNullOrEmpty(ICaseStringProfileCollection[i].Checksum))
                            {
                                bIsExitsCS = objFalsepositive.ValidateCheckSum(ICaseStringProfileCollection[i], objalgo, mcMatchCase[i][j].Value);
                                iMatchCountCheckSum += bIsExitsCS ? 1 : 0;
                            }

                            //code for Manipulate ConfidenceLevel
                            if (bIsExitsSupportEvidence)
                            {
                                if (bIsExitsCS)
                                {
                                    ICaseStringProfileCollection[i].Confidence = "Heigh";
                                    iMatchCountperKeywordAfterSupportive++;
                                    bIsCaseStringContinue = true;
                                }
                            }
                        }
                        // Baseline raw count. The branches below replace it when support evidence
                        // or a checksum is configured.
                        iResultCountCaseString[i] = MatchCount;

                        if (ICaseStringProfileCollection[i].supportEvidence != null && (!string.IsNullOrEmpty(ICaseStringProfileCollection[i].Checksum)) && ICaseStringProfileCollection[i].supportEvidence.Enabled == 0)
                        {  // consider both
                            iResultCountCaseString[i] = iMatchCountperKeywordAfterSupportive;
                        }

                        else if (ICaseStringProfileCollection[i].supportEvidence != null && ICaseStringProfileCollection[i].supportEvidence.Enabled == 0)
                        {  // consider only support evidence
                            iResultCountCaseString[i] = iMatchCountperKeyword;
                        }
                        else if (!string.IsNullOrEmpty(ICaseStringProfileCollection[i].Checksum))
                        {  // consider only CheckSum
                            iResultCountCaseString[i] = iMatchCountCheckSum;
                        }
                    }

                    // The order regex, string, case-sensitive must match the order
                    // PrepareTaggingString uses to pair iMatchCount slots with patterns.
                    iResultCount.AddRange(iResultCountReg);
                    iResultCount.AddRange(iResultCountString);
                    iResultCount.AddRange(iResultCountCaseString);
                    // Element-wise addition, so repeated calls for several chunks add up: [2,0,1]
                    // plus [1,3,0] gives [3,3,1]. Zip stops at the shorter sequence, so
                    // iMatchCount needs one slot per pattern across all three lists or trailing
                    // counts are lost.
                    iMatchCount = iMatchCount.Zip(iResultCount.ToArray(), (x, y) => x + y).ToArray();
                    bReturn = true;
                }
            }
            catch (Exception ex)
            {
                ObjErrorDetail.bIsSuccess = false;
                ObjErrorDetail.strErrorMessage = ex.Message;
            }
            return bReturn;
        }

        /// <summary>
        /// Returns true on the first entry that matches the extension, and false for an empty list
        /// or when none match. Entries without * or ? are used as unanchored, case-insensitive
        /// regexes, so ".doc" also matches ".docx".
        /// </summary>
        public bool IsMatchWildCard(List<string> IWildcard, string FileExtention)
        {
            bool IsMatch = false;
            try
            {
                for (int i = 0; i < IWildcard.Count(); i++)
                {
                    if (IWildcard[i].Contains("*") || IWildcard[i].Contains("?"))
                    {
                        // Entries containing * or ? are matched through a Wildcard object built
                        // with IgnoreCase.
                        Wildcard Regexwildcard = new Wildcard(IWildcard[i], RegexOptions.IgnoreCase);
                        if (!Regexwildcard.IsMatch(FileExtention))
                            continue;
                        else
                        {
                            return true;
                        }

                    }
                    else if (Regex.IsMatch(FileExtention, IWildcard[i], RegexOptions.IgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // Exceptions, for example from an entry that is not a valid regex, reach the
                // caller unchanged.
                throw;
            }
            return IsMatch;
        }

        /// <summary>
        /// Builds the pattern XML for patterns with a non-zero count. Returns "" and leaves all ref
        /// arguments unchanged when no count is above zero. tempList and patterntempList are only
        /// appended to, so templates seen in earlier calls are not added again. Any exception is
        /// rethrown.
        /// </summary>
        public string PrepareTaggingString(Templates ObjTemplates,
            List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, 
            int[] iMatchCount, ref List<string> tempList, ref string combinedtemp,ref List<string> patterntempList)
        {
            string returnstring = "";
            try
            {
                List<string> tagsName = new List<string>();
                List<Pattern> patternArray = new List<Pattern>();
                List<Pattern> nonzeroPatternArray = new List<Pattern>();


                patternArray.AddRange(IRegexProfileCollection);
                patternArray.AddRange(IStringProfileCollection);
                patternArray.AddRange(ICaseStringProfileCollection);

                // Writes each count onto the original Pattern objects passed in, pairing them by
                // position. iMatchCount must be at least as long as the three lists combined, or
                // indexing throws.
                patternArray = patternArray.Select((item, index) =>
                {
                    item.MatchCount = iMatchCount[index];
                    return item;
                }).ToList();

                // The copies carry only these five fields and MatchCount, so the serialized output
                // holds just these values plus the Templates text set below.
                nonzeroPatternArray = patternArray.Select(o => new Pattern()
                {
                    MatchCount = o.MatchCount,
                    Name = o.Name,
                    RiskLevel = o.RiskLevel,
                    MonetaryValue = o.MonetaryValue,
                    Confidence = o.Confidence
                }).ToList();

                IEnumerable<Pattern> notEmpty = nonzeroPatternArray.Where(Patt => Patt.MatchCount > 0);

                nonzeroPatternArray = notEmpty.ToList();
                if (nonzeroPatternArray.Count > 0)
                {
                    // combinedtemp is rebuilt from the start, but a template appears in it only if
                    // it was not already in tempList. A template seen in an earlier call is left
                    // out here.
                    combinedtemp = string.Empty;
                    combinedtemp = "<crm><cps>";
                    long iRiskLevel = 0;
                    long imonetaryValue = 0;
                    int iPatternCount = 0;
                    int defaultMonetaryValue = 1;
                    Patterns outPutPattern = new Patterns();
                    outPutPattern.PatternList = nonzeroPatternArray;
                    for (int i = 0; i < nonzeroPatternArray.Count(); i++)
                    {
                        #region Templates
                        string tempName = string.Empty;
                        //XML string tagging....
                        foreach (TempVsPattern obj in mappedList)
                        {
                            // mappedList is searched for every mapping whose Pattern contains this
                            // pattern name. Each matching template name is collected for the
                            // pattern's Templates field.
                            if (obj.Pattern.Contains(nonzeroPatternArray[i].Name))
                            {
                                tempName = tempName + obj.Temp + ", ";
                                if (!tempList.Contains(obj.Temp))
                                {
                                    tempList.Add(obj.Temp);
                                    combinedtemp = combinedtemp + "<t>" + obj.Temp + "</t>";
                                }
                            }
                        }
                        // Strips the trailing separator: "A, B, " becomes "A, B," after the space
                        // trim and "A, B" after the comma trim. With no mapping the result stays
                        // "".
                        tempName = tempName.TrimEnd(' ');
                        tempName = tempName.TrimEnd(',');
                        if (!patterntempList.Contains(tempName))
                        {
                            patterntempList.Add(tempName);
                        }

                        nonzeroPatternArray[i].Templates = tempName;
                        #endregion
                        // A monetary value of zero becomes 1, so every match adds at least 1 to
                        // the monetary total. Convert turns a null string into 0, while
                        // non-numeric text throws and is rethrown.
                        if (Convert.ToInt32(nonzeroPatternArray[i].MonetaryValue) == 0)
                        {
                            nonzeroPatternArray[i].MonetaryValue = defaultMonetaryValue.ToString();
                        }
                        // Totals are weighted by match count in 64-bit arithmetic. For example,
                        // risk level 3 with monetary value 0 (raised to 1) and 4 matches adds 12
                        // to rlt, 4 to mvt and 4 to count.
                        long iRl = Convert.ToInt64(nonzeroPatternArray[i].RiskLevel) * nonzeroPatternArray[i].MatchCount;
                        long iMv = Convert.ToInt64(nonzeroPatternArray[i].MonetaryValue) * nonzeroPatternArray[i].MatchCount;
                        imonetaryValue = imonetaryValue + iMv;
                        iRiskLevel = iRiskLevel + iRl;
                        iPatternCount = iPatternCount + nonzeroPatternArray[i].MatchCount;
                        tagsName.Add(nonzeroPatternArray[i].Name);
                    }

                    // Closes the template list and appends the summed risk, monetary value and
                    // match count as the remaining elements of the crm string.
                    combinedtemp = combinedtemp + "</cps>"
                        + "<rlt>" + iRiskLevel.ToString() + "</rlt>"
                        + "<mvt>" + imonetaryValue.ToString() + "</mvt>"
                        + "<count>" + iPatternCount.ToString() + "</count>"
                        + "</crm>";



                    // The serialized Patterns object is shortened by ReplaceTag. The collected
                    // names are passed along so spaces inside them can be restored.
                    returnstring = ReplaceTag(XMLGenerator.CreateXMLString(outPutPattern, typeof(Patterns)), tagsName);

                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return returnstring;
        }

        /// <summary>
        /// Shortens serializer output by plain string replacement, not by parsing. Element names
        /// are shortened, wrapper tags, namespace attributes and the utf-16 declaration are
        /// removed, and all spaces and newlines are stripped. Any exception is swallowed, and the
        /// result is then empty if the replacement chain itself failed.
        /// </summary>
        public string ReplaceTag(string TaggedString, List<string> TagsName)
        {
            string returnstring = "";
            try
            {
                // Order matters. Attribute strings such as " association=\"OR\" value=\"0\"" must
                // be removed before all spaces are deleted, or their text would no longer match.
                // "<patterns>" is renamed only after "<patterns value=\"0\">" has been removed.
                returnstring = TaggedString.Replace("<name>", "<n>").Trim()
                        .Replace("</name>", "</n>").Trim()
                        .Replace("<pattern>", "<p>").Trim()
                        .Replace("</pattern>", "</p>").Trim()
                        .Replace("<tag>", "<tg>").Trim()
                        .Replace("</tag>", "</tg>").Trim()
                        .Replace("<risklevel>", "<rl>").Trim()
                        .Replace("</risklevel>", "</rl>").Trim()
                        .Replace("<matchcount>", "<c>").Trim()
                        .Replace("</matchcount>", "</c>").Trim()
                        .Replace("<ps value=\"0\">", "").Trim()
                        .Replace("<tgs value=\"0\">", "").Trim()
                        .Replace("</ps>", "").Trim()
                        .Replace("</tgs>", "").Trim()
                        .Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", "").Trim()
                        .Replace("templates xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" value=\"0\"", "tps")
                        .Replace("<template>", "<tp>")
                        .Replace("</template>", "</tp>")
                        .Replace("<patterns value=\"0\">", "")
                        .Replace("</patterns>", "")
                        .Replace(" xmlns:xsi=", "")
                        .Replace("\"http://www.w3.org/2001/XMLSchema-instance\"", "")
                        .Replace(" xmlns:xsd=", "")
                        .Replace("\"http://www.w3.org/2001/XMLSchema\"", "")
                        .Replace("value=\"0\"", "")
                        .Replace("<Confidence>", "<cn>")
                        .Replace("</Confidence>", "</cn>")
                        .Replace("<monetaryvalue>", "<mv>")
                        .Replace("</monetaryvalue>", "</mv>")
                        .Replace("<Templates>", "<t>")
                        .Replace("</Templates>", "</t>")
                        .Replace("<templates>", "<t>")
                        .Replace("</templates>", "</t>")
                        .Replace(" association=\"OR\" value=\"0\"", "")
                        .Replace(Environment.NewLine, "").Trim()
                        .Replace(" ", "")
                        .Replace("<patterns>", "<ps>")
                        ;
                // Removing spaces also removed the spaces inside pattern names. Element text that
                // exactly equals a squeezed name is put back, so ">CreditCard<" becomes ">Credit
                // Card<".
                for (int i = 0; i < TagsName.Count(); i++)
                {
                    String ntempsource = TagsName[i].Replace(" ", "");
                    String ntargetsource = TagsName[i];
                    returnstring = returnstring.Replace(">" + ntempsource + "<", ">" + ntargetsource + "<");
                }

                // The HasCheckSum elements are dropped in both states, leaving no checksum flag in
                // the output.
                returnstring = returnstring.Replace("<HasCheckSum>false</HasCheckSum>", "");
                returnstring = returnstring.Replace("<HasCheckSum>true</HasCheckSum>", "");
                // The earlier replacements removed every "</ps>" and "</patterns>", so one closing
                // tag is appended to close the "<ps>" opening.
                returnstring += "</ps>";
            }
            catch (Exception ex)
            {
            }
            return returnstring;
        }



        /// <summary>
        /// Copies the stream from its current position to its end in 16 KB blocks; Read returning 0
        /// marks the end. The input stream is not disposed here.
        /// </summary>
        public byte[] StreamToByteArray(Stream input)
        {
            MemoryStream ms = new MemoryStream();
            try
            {
                byte[] buffer = new byte[16 * 1024];
                using (ms = new MemoryStream())
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ms.Write(buffer, 0, read);
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return ms.ToArray();
        }
        /// <summary>
        /// Classifies the text and returns true if at least one ClassifyinChunks call succeeded.
        /// Empty text returns false without classifying, and a null value lands in the catch, which
        /// records the error.
        /// </summary>
        private bool ReadData(string Value, 
            List<Pattern> IRegexProfileCollection, List<Pattern> IStringProfileCollection, List<Pattern> ICaseStringProfileCollection, ref int[] iMatchCount, ref ErrorDetail ObjErrorDetails)
        {
            bool bIsSuccess = false;
            try
            {
                WriteErrorLog("Enter in ReadData ", "", m_LogFolderpath);
                if (Value.Length > 0)
                {
                    // Text shorter than 105730000 characters is classified in a single call.
                    if (Value.Length < 105730000)
                    {
                        if (ClassifyinChunks(Value, "",
                            IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                        {
                            bIsSuccess = true;
                        }
                    }
                    else
                    {
                        string strchunck = "";
                        // Longer text is split on newlines and rebuilt into chunks. A line is
                        // appended while the chunk is still under the threshold, so a chunk can
                        // exceed it by one line. A match that spans two chunks is found in
                        // neither.
                        string[] strContent = Regex.Split(Value, Environment.NewLine);
                        for (int i = 0; i < strContent.Count(); i++)
                        {
                            if (strchunck.Length < 105730000)
                            {
                                strchunck = strchunck + strContent[i] + Environment.NewLine;
                            }
                            else
                            {
                                if (ClassifyinChunks(strchunck, "",
                            IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                                {
                                    bIsSuccess = true;
                                }
                                // The line that triggered the flush starts the next chunk, so no
                                // line is skipped.
                                strchunck = strContent[i] + Environment.NewLine;
                            }
                        }

                        // The last partial chunk is classified here. Counts from every chunk add
                        // up in iMatchCount through the ref parameter.
                        if (strchunck != "")
                        {
                            if (ClassifyinChunks(strchunck, "",
                         IRegexProfileCollection, IStringProfileCollection, ICaseStringProfileCollection, ref iMatchCount, ref ObjErrorDetails))
                            {
                                bIsSuccess = true;
                            }

                            strchunck = "";
                        }
                    }
                }
                WriteErrorLog("Exit From ReadData ", "", m_LogFolderpath);
            }
            catch (Exception ex)
            {
                ObjErrorDetails.bIsSuccess = false;
                ObjErrorDetails.strErrorMessage = ex.Message;
            }
            return bIsSuccess;
        }

        /// <summary>
        /// Appends one line of the form "time   FilePath   Error" to a log file and never throws,
        /// since every exception is ignored. Callers such as ReadData pass the message in FilePath.
        /// </summary>
        public void WriteErrorLog(string FilePath, string Error, string LogFolderpath = "",
          bool bIsFailed = false, bool bIsSQL = false)
        {
            try
            {
                // Without a folder, logs go to a Logs folder beside the executing assembly, and
                // the folder is created if missing.
                if (string.IsNullOrEmpty(LogFolderpath))
                {
                    string sExecutingFolderPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly()
                        .Location);
                    LogFolderpath = sExecutingFolderPath.TrimEnd('\\') + "\\Logs";
                }
                if (!Directory.Exists(LogFolderpath))
                {
                    Directory.CreateDirectory(LogFolderpath);
                }
                // bIsFailed takes precedence over bIsSQL. Plain log lines go to a per-profile file
                // named with m_ProfileName.
                if (bIsFailed)
                {
                    File.AppendAllText(LogFolderpath + "\\FailedFile.txt", DateTime.Now.ToString() + "   " + FilePath
                    + "   " + Error + Environment.NewLine);
                }
                else if (bIsSQL)
                {
                    File.AppendAllText(LogFolderpath + "\\SQLInsertionLog.txt", DateTime.Now.ToString() + "   " + FilePath
                    + "   " + Error + Environment.NewLine);
                }
                else
                {
                    File.AppendAllText(LogFolderpath + "\\DCLogs_" + m_ProfileName + ".txt", DateTime.Now.ToString() + "   " + FilePath
                    + "   " + Error + Environment.NewLine);
                }
                // Size cap: every .txt file in the log folder for which GetFileSizeInMB returns
                // more than 1 is deleted, including the file just written, which then starts over
                // on the next call.
                var txtFiles = Directory.EnumerateFiles(LogFolderpath, "*.txt");
                foreach (string currentFile in txtFiles)
                {
                    if (File.Exists(currentFile))
                    {
                        if (GetFileSizeInMB(currentFile) > 1)
                        {
                            File.Delete(currentFile);
                        }
                    }
                }
                Dispose();
            }
            catch
            { }
        }//WriteErrorLog

    }


}

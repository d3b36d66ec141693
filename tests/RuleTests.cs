using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DistributionServer;
using Microsoft.Win32;
using XMLManager;
using Xunit;

namespace SysazoDDC.Tests
{
    /// <summary>
    /// The rules and helpers that classification rests on.
    /// </summary>
    public class RuleTests
    {
        private static Pattern Aadhaar(string Checksum, string Minus, string PlusKeyword, string PlusRegex)
        {
            SupportEvidence ObjEvidence = new SupportEvidence { Enabled = 0, Proximity = 10 };
            // Filtering out null lets a null InlineData argument mean "no keyword of this kind".
            ObjEvidence.KeywordsMinusList.Keyword.AddRange(new[] { Minus }.Where(s => s != null));
            ObjEvidence.KeywordsPlusList.Keyword.AddRange(new[] { PlusKeyword }.Where(s => s != null));
            ObjEvidence.KeywordsPlusList.Regex.AddRange(new[] { PlusRegex }.Where(s => s != null));
            return new Pattern { Name = "Adhar Card", RiskLevel = "1", SearchFor = @"\b\d{4} \d{4} \d{4}\b", Checksum = Checksum, supportEvidence = ObjEvidence };
        }

        /// <summary>
        /// One count per pattern, in the order regex, string, then case-sensitive string, filled in
        /// by reference.
        /// </summary>
        private static int[] Classify(string Content, List<Pattern> IRegex, List<Pattern> IString, List<Pattern> ICaseString)
        {
            int[] iMatchCount = new int[IRegex.Count + IString.Count + ICaseString.Count];
            ErrorDetail ObjErrorDetail = new ErrorDetail();
            Assert.True(new DistributedClassification().ClassifyinChunks(Content, "", IRegex, IString, ICaseString, ref iMatchCount, ref ObjErrorDetail));
            Assert.True(ObjErrorDetail.bIsSuccess, ObjErrorDetail.strErrorMessage);
            return iMatchCount;
        }

        // 2345 6789 0124 is a valid Aadhaar number; the same pattern as regex, string and case-sensitive string.
        [Theory]
        [InlineData("test card 2345 6789 0124", "test", null, null, 0)]
        [InlineData("card 2345 6789 0124", "test", null, null, 1)]
        [InlineData("Aadhaar 2345 6789 0124", null, "Aadhaar", null, 1)]
        [InlineData("UID-77 2345 6789 0124", null, "Aadhaar", @"UID-\d+", 1)]
        [InlineData("Aadhaar is named in an earlier part of this letter: 2345 6789 0124", null, "Aadhaar", @"UID-\d+", 0)]
        public void SupportingEvidenceNearTheMatchDecidesItsCount(string Content, string Minus, string PlusKeyword, string PlusRegex, int iExpected)
        {
            // Rows: a nearby minus keyword cancels the match. Once plus evidence is given, a match
            // counts only if that keyword or regex lies within proximity 10. Separate Pattern
            // objects are used because classification writes into a pattern.
            int[] iMatchCount = Classify(Content, new List<Pattern> { Aadhaar(null, Minus, PlusKeyword, PlusRegex) },
                new List<Pattern> { Aadhaar(null, Minus, PlusKeyword, PlusRegex) }, new List<Pattern> { Aadhaar(null, Minus, PlusKeyword, PlusRegex) });

            Assert.Equal(new[] { iExpected, iExpected, iExpected }, iMatchCount);
        }

        // The checksum decides the count, alone and with the supporting evidence beside the match, for each pattern.
        [Theory]
        [InlineData("Aadhaar 2345 6789 0124", "Heigh", 1)]
        [InlineData("Aadhaar 2345 6789 0125", "Low", 0)]
        public void ChecksumDecidesCountAndWithSupportingEvidenceRaisesConfidence(string Content, string Confidence, int iExpected)
        {
            Pattern ObjPattern = Aadhaar("Verhoeff", null, "Aadhaar", null);
            // The same number with a checksum but no supporting evidence, so the checksum alone
            // decides.
            Pattern ObjChecksumOnly = new Pattern { Name = "Adhar Card", RiskLevel = "1", SearchFor = ObjPattern.SearchFor, Checksum = "Verhoeff" };

            // A fresh copy of the pattern sits beside ObjPattern, and each is counted on its own.
            Assert.Equal(new[] { iExpected, iExpected }, Classify(Content, new List<Pattern> { ObjPattern, Aadhaar("Verhoeff", null, "Aadhaar", null) }, new List<Pattern>(), new List<Pattern>()));
            Assert.Equal(new[] { iExpected }, Classify(Content, new List<Pattern> { ObjChecksumOnly }, new List<Pattern>(), new List<Pattern>()));

            // Classification writes Confidence into the pattern itself: "Heigh", spelled as the
            // code sets it, when the checksum and the keyword agree, and "Low" otherwise.
            Assert.Equal(Confidence, ObjPattern.Confidence);
        }

        // Valid numbers checked by the published rules; the invalid ones differ in a check digit.
        [Theory]
        [InlineData("DEA number", "AB1234563", "AB1234564")]
        [InlineData("CPF Number", "529.982.247-25", "529.982.247-26")]
        [InlineData("Australian Medicare Number", "2123 45670 1", "2123 45671 1")]
        [InlineData("UK NHS", "943 476 5919", "943 476 5918")]
        [InlineData("Lun", "4111 1111 1111 1111", "4111 1111 1111 1112")]
        [InlineData("Uniform Civil Number EGN", "752316-9263", "752316-9264")]
        [InlineData("Belgium ID Card Number", "591-1234567-53", "591-1234567-54")]
        [InlineData("Tax File Number(TFN)", "123 456 782", "123 456 789")]
        [InlineData("Verhoeff", "2345 6789 0124", "2345 6789 0125")]
        public void ChecksumRuleAcceptsValidAndRejectsInvalidNumber(string Checksum, string Valid, string Invalid)
        {
            // The Checksum string picks the rule, matched exactly as written here, "Lun" included.
            Pattern ObjPattern = new Pattern { Checksum = Checksum };
            FalsePositive ObjFalsePositive = new FalsePositive();

            Assert.True(ObjFalsePositive.ValidateCheckSum(ObjPattern, new DAL.Algorithm(), Valid));
            Assert.False(ObjFalsePositive.ValidateCheckSum(ObjPattern, new DAL.Algorithm(), Invalid));
        }

        [Theory]
        [InlineData("*.xls?|*.do?", ".doc", true)]
        [InlineData("*.xls?|*.do?", ".docx", false)]
        [InlineData("*.TX*", ".txt", true)]
        [InlineData(".pdf", ".PDF", true)]
        public void WildcardMatchesFileExtension(string Wildcards, string Extension, bool bExpected)
        {
            // The extension is matched against a list of wildcards: "?" stands for exactly one
            // character, so ".docx" fails "*.do?", and case is ignored.
            Assert.Equal(bExpected, new DistributedClassification().IsMatchWildCard(Wildcards.Split('|').ToList(), Extension));
        }

        [Fact]
        public void TaggingStringListsFoundPatternsWithTheirTemplates()
        {
            DistributedClassification ObjClassifier = new DistributedClassification();
            // mappedList is private and reached by reflection. It maps the PII template to these
            // pattern names.
            TestProfile.Field<List<TempVsPattern>>(ObjClassifier, "mappedList").Add(new TempVsPattern { Temp = "PII", Pattern = new List<string> { "Adhar Card", "US SSN" } });
            List<Pattern> IRegex = new List<Pattern>
            {
                new Pattern { Name = "Adhar Card", RiskLevel = "3", MonetaryValue = "5", Confidence = "Heigh" },
                new Pattern { Name = "US SSN", RiskLevel = "2" }
            };
            List<string> ITemplates = new List<string>(), IPatternTemplates = new List<string>();
            string strCombined = "";

            // US SSN has a count of 0, so it is left out of the tag and adds nothing to the
            // totals.
            string strTags = ObjClassifier.PrepareTaggingString(null, IRegex, new List<Pattern>(), new List<Pattern>(), new[] { 2, 0 }, ref ITemplates, ref strCombined, ref IPatternTemplates);

            Assert.Equal("<ps><p><n>Adhar Card</n><rl>3</rl><c>2</c><cn>Heigh</cn><mv>5</mv><t>PII</t></p></ps>", strTags);
            // rlt 6 is 3 × 2 and mvt 10 is 5 × 2 (value times count); count 2 is the total of
            // matches.
            Assert.Equal("<crm><cps><t>PII</t></cps><rlt>6</rlt><mvt>10</mvt><count>2</count></crm>", strCombined);

            // a value that is not a number fails the file, it is not taken for an insensitive one
            IRegex[0].MonetaryValue = "ten";
            Assert.Throws<FormatException>(() => ObjClassifier.PrepareTaggingString(null, IRegex, new List<Pattern>(), new List<Pattern>(), new[] { 2, 0 }, ref ITemplates, ref strCombined, ref IPatternTemplates));
        }

        [Fact]
        public void ParsePPTReleasesAPresentationWithAMalformedSlide()
        {
            // A fixed temp path, deleted first so that Zip starts a fresh archive.
            string strFile = Path.Combine(Path.GetTempPath(), "malformed.pptx");
            File.Delete(strFile);
            // Unterminated XML, so parsing the slide fails.
            TestProfile.Zip(strFile, "ppt/slides/slide1.xml", "<p:sld");
            int[] iMatchCount = new int[0];
            ErrorDetail ObjErrorDetail = new ErrorDetail();

            new DistributedClassification().ParsePPT(strFile, new List<Pattern>(), new List<Pattern>(), new List<Pattern>(), ref iMatchCount, ref ObjErrorDetail);

            Assert.False(ObjErrorDetail.bIsSuccess);
            // Opening with FileShare.None throws if ParsePPT still holds the file open; this is
            // the real check.
            new FileStream(strFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }

        [Fact]
        public void RemovableTagsAreTheOldPatternsNoLongerFound()
        {
            DistributedClassification ObjClassifier = new DistributedClassification();

            // Adhar Card is in the old tag only, so it becomes removable. US SSN is still found,
            // so a changed count does not make it removable.
            ObjClassifier.GetRemovableTag(@"\\127.0.0.1\share\a.txt", "<ps><p><n>Adhar Card</n><c>1</c></p><p><n>US SSN</n><c>2</c></p></ps>", "<ps><p><n>US SSN</n><c>1</c></p></ps>");

            DeClassifyFiles ObjRemovable = Assert.Single(TestProfile.Field<List<DeClassifyFiles>>(ObjClassifier, "m_RemovableRecord"));
            Assert.Equal(@"\\127.0.0.1\share\a.txt", ObjRemovable.FilePath);
            Assert.Equal("Adhar Card", ObjRemovable.Tag);
        }

        [Fact]
        public void StoredSecretsDecrypt()
        {
            // Both SysazoEncryption classes must decode the same encoding.
            Assert.Equal("Secret#1", DistributionServer.SysazoEncryption.DecryptString(TestProfile.Encode("Secret#1")));
            Assert.Equal("Secret#1", ZalveDex.SysazoEncryption.DecryptString(TestProfile.Encode("Secret#1")));
            // TestProfile.Encrypt and the key and IV given here must agree for the regex to come
            // back unchanged.
            Assert.Equal(@"\b\d{3}-\d{2}-\d{4}\b", new CommonTask().DecryptStringFromBytes_Aes(Convert.FromBase64String(TestProfile.Encrypt(@"\b\d{3}-\d{2}-\d{4}\b")),
                Convert.FromBase64String("zmp1RDH9unZi4ZCC9AgOvhUfO9fEngkO6ns9UbPy4Ok="), Convert.FromBase64String("pwQbvm5JN4VL/uUI3w9bBA==")));
        }

        // Mono keeps HKLM under /etc/mono/registry/LocalMachine (writable as root).
        [Fact]
        public void FrameworkReleaseIsReadFromRegistry()
        {
            // CreateSubKey opens the key if it already exists, so the test can run more than once.
            using (RegistryKey ObjKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                ObjKey.SetValue("Release", 528040);
            }

            Assert.Equal(528040, new DistributedClassification().Get45or451FromRegistry());
        }

        [Fact]
        public void WriteParametersLogsTheProfile()
        {
            Profile ObjProfile = TestProfile.New("RuleLog", new[] { "rulelog" }, TestProfile.Text("Card word", "Aadhaar"));

            new DistributedClassification().WriteParameters(ObjProfile);

            // WriteParameters writes to DCLogs_.txt, not to a log named after the profile as a
            // scan does.
            string strLog = File.ReadAllText(TestProfile.ProgramFolder + "/Logs/DCLogs_.txt");
            Assert.Contains("Name : RuleLog", strLog);
            Assert.Contains("FolderPath : rulelog", strLog);
            Assert.Contains("String : Aadhaar", strLog);
        }
    }
}

/*
 * Decides whether a candidate match in document text is backed by nearby context, and checks a
 * value against the checksum algorithm its pattern names. The window methods take the full text,
 * the match's start index and a proximity width. ReadProximityData and SupportiveRegex also take
 * the value length, widen their window to whole words, and test keywords or regexes against it.
 * ReadLeftSideData and ReadRightSideData take fixed slices just before or from the match. The
 * class has no fields, so its methods share no state and can be called in any order.
 */
using DAL;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
namespace DistributionServer
{
    public class FalsePositive
    {
        /// <summary>
        ///  Read Proximity data like As of Date ...
        /// </summary>
        public bool ReadProximityData(string AllContent, List<string> Keywords, int iProximity, int iIndex, int ValueLenght)
        {
            bool bIsProxyMatch = false;
            try
            {
                string Part = "";
                int iStartIndex = 0;
                int iEndIndex = 0;

                // The start moves back iProximity characters and then to the last space at or
                // before that point, so no word is cut. Example: iIndex 50, iProximity 20 gives
                // 30, then the nearest space at or before 30. When iIndex is not greater than
                // iProximity, or no space exists, the window starts at 0.
                if (iIndex > iProximity)
                {
                    iStartIndex = iIndex - iProximity;
                    iStartIndex = AllContent.LastIndexOf(" ", iStartIndex);
                    if (iStartIndex == -1)
                    {
                        iStartIndex = 0;
                    }
                }

                // The end lies iProximity characters past the value's last character. Example:
                // iIndex 50, ValueLenght 9, iProximity 20 gives 78. If that reaches the text's
                // last character the window runs to the end; otherwise it extends forward to the
                // next space, inclusive.
                iEndIndex = (iIndex + iProximity + ValueLenght) - 1;
                if (iEndIndex >= AllContent.Length - 1)
                {
                    Part = AllContent.Substring(iStartIndex);
                }
                else
                {
                    iEndIndex = AllContent.IndexOf(" ", iEndIndex);
                    if (iEndIndex == -1)
                    {
                        iEndIndex = AllContent.Length - 1;
                    }

                    // Both indexes are inclusive, hence the +1 in the length.
                    int iKeyWordLength = (iEndIndex - iStartIndex) + 1;
                    Part = AllContent.Substring(iStartIndex, iKeyWordLength);
                }

                Part = Part.Trim();
                // After trimming, a single space is put at each edge so the window always starts
                // and ends with whitespace.
                Part = " " + Part + " ";

                // A keyword counts only as a whole token: it must sit between whitespace or the
                // string edges, compared case-insensitively, and Regex.Escape makes its characters
                // literal. An empty Keywords list gives false.
                bIsProxyMatch = Keywords.Any(s => Regex.IsMatch(Part, "(\\s|^)" + Regex.Escape(s) + "(\\s|$)", RegexOptions.IgnoreCase));


            }
            catch (Exception ex)
            {
                // Any exception, such as one from LastIndexOf or Substring when an index lies
                // outside the text, reaches the caller unchanged.
                throw;
            }
            return bIsProxyMatch;
        }

        /// <summary>
        /// Picks the check by exact, case-sensitive comparison of ObjPattern.Checksum with fixed
        /// names. Each branch first strips separators via ObjAlgo.RemoveAllSeparator, then calls
        /// the matching ObjAlgo check. A name matching no branch, or any exception in the chosen
        /// check, returns false.
        /// </summary>
        public bool ValidateCheckSum(XMLManager.Pattern ObjPattern, Algorithm ObjAlgo, string Value)
        {
            bool bIsSuccess = false;
            try
            {

                if (ObjPattern.Checksum == "DEA number")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.DEA_Number(Value);
                }
                else if (ObjPattern.Checksum == "CPF Number")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.CPF_Number(Value);
                }
                else if (ObjPattern.Checksum == "Australian Medicare Number")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.Australian_Medicare(Value);
                }
                else if (ObjPattern.Checksum == "UK NHS")
                {

                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.UK_NHS(Value);


                }
                else if (ObjPattern.Checksum == "Lun")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.CreditLuhn(Value);
                }
                else if (ObjPattern.Checksum == "Uniform Civil Number EGN")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.Uniform_Civil_Number_EGN(Value);
                }
                else if (ObjPattern.Checksum == "Belgium ID Card Number")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.Belgium_ID_Card_Number(Value);
                }
                else if (ObjPattern.Checksum == "Tax File Number(TFN)")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.Tax_File_Number(Value);
                }
                else if (ObjPattern.Checksum == "Verhoeff")
                {
                    Value = ObjAlgo.RemoveAllSeparator(Value);
                    bIsSuccess = ObjAlgo.AdharVerhoeff(Value);
                }
            }
            catch
            {

            }
            return bIsSuccess;
        }

        /// <summary>
        /// Builds the same word-aligned window as ReadProximityData. Each IRegex entry is used as a
        /// raw pattern, not escaped, and with no options, so matching is case-sensitive unless the
        /// pattern sets otherwise.
        /// </summary>
        public bool SupportiveRegex(string AllContent, List<string> IRegex, int iProximity, int iIndex, int ValueLenght)
        {
            bool bIsProxyMatch = false;
            try
            {
                string Part = "";
                int iStartIndex = 0;
                int iEndIndex = 0;

                if (iIndex > iProximity)
                {
                    iStartIndex = iIndex - iProximity;
                    iStartIndex = AllContent.LastIndexOf(" ", iStartIndex);
                    if (iStartIndex == -1)
                    {
                        iStartIndex = 0;
                    }
                }

                iEndIndex = (iIndex + iProximity + ValueLenght) - 1;
                if (iEndIndex >= AllContent.Length - 1)
                {
                    Part = AllContent.Substring(iStartIndex);
                }
                else
                {
                    iEndIndex = AllContent.IndexOf(" ", iEndIndex);
                    if (iEndIndex == -1)
                    {
                        iEndIndex = AllContent.Length - 1;
                    }

                    int iKeyWordLength = (iEndIndex - iStartIndex) + 1;
                    Part = AllContent.Substring(iStartIndex, iKeyWordLength);
                }

                Part = Part.Trim();
                Part = " " + Part + " ";

                // Regex.Match returns only the leftmost match. A pattern that can match empty,
                // such as \d* on " 123 ", finds an empty match at position 0 and scores 0 even
                // though digits follow.
                int[] LikelihoodMatch = IRegex.Select(reg => Regex.Match(Part, reg)).Select(x => Score(x)).ToArray();

                // One pattern with a non-empty match is enough; an empty IRegex list gives false.
                if (LikelihoodMatch.Contains(1))
                {
                    bIsProxyMatch = true;
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            return bIsProxyMatch;
        }
        /// <summary>
        /// Maps a match to 1 when it consumed at least one character and to 0 otherwise, including
        /// when nothing matched.
        /// </summary>
        private static int Score(Match reg1)
        {
            if (reg1.Length > 0)
                return 1;
            else
                return 0;
        }

        /// <summary>
        /// Looks only at up to iProximity characters immediately before iIndex, excluding the match
        /// itself. Example: iIndex 5, iProximity 20 gives characters 0 to 4. Keywords are found as
        /// case-insensitive ordinal substrings, not whole words. Any exception, e.g. from an index
        /// past the text, returns false.
        /// </summary>
        public bool ReadLeftSideData(string AllContent, List<string> Keywords, int iProximity, int iIndex)
        {
            bool bIsProxyMatch = false;
            try
            {
                string Part = "";
                if (iIndex < iProximity)
                {
                    Part = AllContent.Substring(0, iIndex);
                }
                else
                {
                    int iStartIndex = iIndex - iProximity;
                    Part = AllContent.Substring(iStartIndex, iProximity);
                }

                bIsProxyMatch = Keywords.Any(s => Part.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception ex)
            {
            }
            return bIsProxyMatch;
        }
        /// <summary>
        /// Takes up to iProximity characters starting at iIndex, so the match itself is included.
        /// When iIndex + iProximity passes the text length, the rest of the text is used. Keywords
        /// are case-insensitive substrings, and any exception returns false.
        /// </summary>
        public bool ReadRightSideData(string AllContent, List<string> Keywords, int iProximity, int iIndex)
        {
            bool bIsProxyMatch = false;
            try
            {
                string Part = "";
                if ((iIndex + iProximity) > AllContent.Length)
                {
                    Part = AllContent.Substring(iIndex);
                }
                else
                {
                    Part = AllContent.Substring(iIndex, iProximity);
                }

                bIsProxyMatch = Keywords.Any(s => Part.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception ex)
            {
            }
            return bIsProxyMatch;
        }
    }
   
}

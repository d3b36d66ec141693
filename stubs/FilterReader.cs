// Stand-in for EPocalipse.IFilter.FilterReader, which reads a file's text through the IFilter
// components installed on Windows. Here it reads the formats that Windows' built-in filters read
// as plain text (text, HTML, XML and RTF files) and throws "No IFilter defined for <extension>"
// for every other format, as the real reader does for a file type with no filter installed.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace EPocalipse.IFilter
{
    public class FilterReader : StringReader
    {
        private static readonly string[] TextExtentions = { ".txt", ".csv", ".log", ".ini", ".inf", ".asc", ".tsv", ".bat", ".cmd", ".js", ".css", ".c", ".h", ".cpp", ".cs", ".java", ".sql" };
        private static readonly string[] MarkupExtentions = { ".htm", ".html", ".xml", ".xsl", ".xslt", ".hta", ".svg" };

        public FilterReader(string FileName)
            : base(ReadText(FileName))
        {
        }

        private static string ReadText(string FileName)
        {
            string strExtention = Path.GetExtension(FileName).ToLowerInvariant();
            if (TextExtentions.Contains(strExtention))
            {
                return File.ReadAllText(FileName);
            }
            if (MarkupExtentions.Contains(strExtention))
            {
                return WebUtility.HtmlDecode(Regex.Replace(File.ReadAllText(FileName), "<[^>]*>", " "));
            }
            if (strExtention == ".rtf")
            {
                return Regex.Replace(File.ReadAllText(FileName), @"\\[a-z]+-?\d* ?|[{}]", "");
            }
            // Any extension not listed fails here, whereas the real reader uses whatever IFilter
            // the machine has installed.
            throw new ArgumentException("No IFilter defined for " + strExtention);
        }
    }
}

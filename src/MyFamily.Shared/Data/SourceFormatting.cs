using System;
using System.Linq;
using System.Windows.Forms;

namespace MyFamily.Shared.Data
{
    /// <summary>How rich text is written.</summary>
    public class RtfFormatInfo : IFormatProvider
    {
        [Flags]
        public enum FormatOptions
        {
            None = 0,
            /// <summary>End the text with a period.</summary>
            Trailing = 0x01,
            /// <summary>Write the labels of grouped template fields once for the group.</summary>
            UseGroupsForLabels = 0x02,
        }

        public FormatOptions Options { get; set; } = FormatOptions.Trailing;

        public object GetFormat(Type formatType) => formatType.IsInstanceOfType(this) ? this : null;
    }

    /// <summary>How sources are written.</summary>
    public class TemplatizedSourceFormatInfo : RtfFormatInfo
    {
    }

    /// <summary>
    /// Writes a source: its title ("G"), or its full reference note ("FRN"): author, title, publication
    /// facts and call number; a source made from a template writes its template fields instead.
    /// </summary>
    public class Source
    {
        private readonly TemplatizedSourceData _data;

        public Source(TemplatizedSourceData data)
        {
            _data = data;
        }

        /// <summary>The values of the template fields.</summary>
        public object[] Data { get => _data.Data; set => _data.Data = value; }
        /// <summary>The template of the source; 0 for none.</summary>
        public int TemplateId { get => _data.TemplateId; set => _data.TemplateId = value; }

        public string ToString(IFormatProvider formatProvider) => ToString("G", formatProvider);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            MasterSourceData master = _data.Master;
            string text;
            if (TemplateId > 0 && Data != null)
                text = Join(", ", Data.Select(value => value?.ToString()).ToArray());
            else if (format == "FRN")
            {
                string publication = Join(", ", Join(": ", master.PublisherLocation, master.PublisherName), master.PublishDate);
                text = Join(", ", master.Author, master.Title, publication.Length > 0 ? "(" + publication + ")" : null, master.CallNumber);
            }
            else
                text = master.Title ?? string.Empty;

            var options = (formatProvider as RtfFormatInfo)?.Options ?? RtfFormatInfo.FormatOptions.Trailing;
            if ((options & RtfFormatInfo.FormatOptions.Trailing) != 0 && text.Length > 0 && !text.EndsWith("."))
                text += ".";
            return text;
        }

        private static string Join(string separator, params string[] parts) =>
            string.Join(separator, parts.Where(part => !string.IsNullOrEmpty(part)));
    }

    public static class RtfUtils
    {
        public static bool StringIsRtf(this string text) => text != null && text.TrimStart().StartsWith(@"{\rtf");

        /// <summary>Plain text as an RTF document, its lines as paragraphs.</summary>
        public static string StringToRtf(this string text)
        {
            var rtf = new System.Text.StringBuilder(@"{\rtf1\ansi\deff0 ");
            foreach (char c in text)
            {
                if (c == '\\' || c == '{' || c == '}')
                    rtf.Append('\\').Append(c);
                else if (c == '\n')
                    rtf.Append(@"\par ");
                else if (c > 127)
                    rtf.Append(@"\u").Append((int)c).Append('?');
                else if (c != '\r')
                    rtf.Append(c);
            }
            return rtf.Append('}').ToString();
        }

        /// <summary>The plain text of rich text (text that is not RTF is kept); on one line unless keepLineBreaks.</summary>
        public static string RtfToText(string rtf, bool keepLineBreaks)
        {
            string text = rtf;
            if (rtf.StringIsRtf())
            {
                using (var box = new RichTextBox())
                {
                    box.Rtf = rtf;
                    text = box.Text;
                }
            }
            return keepLineBreaks || text == null ? text : string.Join(" ", text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}

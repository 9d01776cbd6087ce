/*
 * Renders a small subset of Markdown into a RichTextBox as paragraphs of styled runs. Render walks
 * the text line by line and sorts each line as a heading, a list item or plain text. It passes the
 * text to ParseInlines, which uses one regex to split it into plain, bold, italic and link
 * inlines. CreateHeaderParagraph sizes headings from the phone's normal font size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.RegularExpressions;

namespace MEmarket.Services
{
    public static class MarkdownRenderer
    {
        /// <summary>
        /// Alternatives are tried left to right at each position, so a double marker wins over a
        /// single one: '**a**' becomes bold 'a', not italic '*a*'. The inner text cannot contain
        /// its own marker, so formatting never nests.
        /// </summary>
        private static readonly Regex InlineRegex = new Regex(
            @"(?<bold>\*\*(?<boldtext>[^*]+)\*\*)|(?<bold2>__(?<boldtext2>[^_]+)__)|(?<italic>\*(?<italictext>[^*]+)\*)|(?<italic2>_(?<italictext2>[^_]+)_)|(?<link>\[(?<linktext>[^\]]+)\]\((?<linkurl>[^)]+)\))",
            RegexOptions.Compiled);

        public static void Render(RichTextBox richTextBox, string markdownText)
        {
            if (richTextBox == null) return;
            // The box is cleared before the empty check, so null or empty text leaves it blank
            // instead of showing older content.
            richTextBox.Blocks.Clear();

            if (string.IsNullOrEmpty(markdownText)) return;

            markdownText = markdownText.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] lines = markdownText.Split('\n');
            // Following plain lines join cp with line breaks, and null makes the next line start a
            // new paragraph. newBlock records a preceding blank line, and a run of several blank
            // lines still adds only one spacer paragraph.
            Paragraph cp = null;
            bool newBlock = false;

            foreach (string raw in lines)
            {
                // Trimming drops indentation, so nested list items render at the same level as
                // top-level ones.
                string line = raw.Trim();

                if (string.IsNullOrEmpty(line)) { cp = null; newBlock = true; continue; }

                // Заголовки
                if (line.StartsWith("#"))
                {
                    int lvl = 0;
                    while (lvl < line.Length && line[lvl] == '#') lvl++;
                    // A heading needs a space after the hashes. '## Title' gives level 2, while
                    // '##Title' or a line made only of hashes falls through as ordinary text.
                    if (lvl > 0 && lvl < line.Length && line[lvl] == ' ')
                    {
                        string txt = line.Substring(lvl + 1).Trim();
                        // The spacer is skipped while nothing has been rendered, so leading blank
                        // lines add no gap at the top.
                        if (newBlock && richTextBox.Blocks.Count > 0)
                        { var vp = new Paragraph(); vp.Inlines.Add(new LineBreak()); richTextBox.Blocks.Add(vp); }
                        richTextBox.Blocks.Add(CreateHeaderParagraph(txt, lvl));
                        cp = null; newBlock = false; continue;
                    }
                }

                // Списки — каждый пункт всегда новый параграф
                bool isList = false;
                // The marker is replaced with an indented bullet, and the rest is still parsed
                // inline, so '- **x**' shows a bullet followed by a bold x.
                if (line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("• "))
                { isList = true; line = "  • " + line.Substring(2).Trim(); }

                if (cp == null || isList)
                {
                    if (newBlock && richTextBox.Blocks.Count > 0)
                    { var vp = new Paragraph(); vp.Inlines.Add(new LineBreak()); richTextBox.Blocks.Add(vp); }
                    cp = new Paragraph();
                    richTextBox.Blocks.Add(cp);
                }
                else
                {
                    cp.Inlines.Add(new LineBreak());
                }

                foreach (var il in ParseInlines(line))
                    cp.Inlines.Add(il);

                // Clearing cp after an item makes the next line start its own paragraph instead of
                // joining the item.
                if (isList) { cp = null; }
                newBlock = false;
            }
        }

        private static Paragraph CreateHeaderParagraph(string text, int level)
        {
            var para = new Paragraph();
            // 20 is used when the resource is absent or is not a double.
            double bs = 20;
            if (Application.Current.Resources.Contains("PhoneFontSizeNormal"))
            {
                try { bs = (double)Application.Current.Resources["PhoneFontSizeNormal"]; } catch { }
            }

            double fs;
            switch (level)
            {
                // With a base of 20, level 1 gives 30, level 2 gives 26, level 3 gives 23 and
                // deeper levels give 21.
                case 1: fs = bs * 1.5; break;
                case 2: fs = bs * 1.3; break;
                case 3: fs = bs * 1.15; break;
                default: fs = bs * 1.05; break;
            }

            para.Inlines.Add(new Run { Text = text, FontSize = fs, FontWeight = FontWeights.Bold });
            return para;
        }

        private static List<Inline> ParseInlines(string text)
        {
            var result = new List<Inline>();
            // lastIdx marks the end of the previous match. The gap up to the next match and the
            // tail after the last match become plain runs, so 'a **b** c' yields 'a ', a bold 'b'
            // and ' c'.
            int lastIdx = 0;

            // Жирный **txt** / __txt__, курсив *txt* / _txt_, ссылки [t](u)
            foreach (Match m in InlineRegex.Matches(text))
            {
                // текст до совпадения
                if (m.Index > lastIdx)
                    result.Add(new Run { Text = text.Substring(lastIdx, m.Index - lastIdx) });

                if (m.Groups["bold"].Success)
                {
                    // **жирный**
                    string bt = m.Groups["boldtext"].Value;
                    result.Add(new Run { Text = bt, FontWeight = FontWeights.Bold });
                }
                else if (m.Groups["bold2"].Success)
                {
                    // __жирный__
                    string bt = m.Groups["boldtext2"].Value;
                    result.Add(new Run { Text = bt, FontWeight = FontWeights.Bold });
                }
                else if (m.Groups["italic"].Success)
                {
                    // *курсив*
                    string it = m.Groups["italictext"].Value;
                    result.Add(new Run { Text = it, FontStyle = FontStyles.Italic });
                }
                else if (m.Groups["italic2"].Success)
                {
                    // _курсив_
                    string it = m.Groups["italictext2"].Value;
                    result.Add(new Run { Text = it, FontStyle = FontStyles.Italic });
                }
                else if (m.Groups["link"].Success)
                {
                    // [текст](url)
                    string linkText = m.Groups["linktext"].Value;
                    string linkUrl = m.Groups["linkurl"].Value;

                    var hyperlink = new Hyperlink();
                    hyperlink.Inlines.Add(new Run { Text = linkText });

                    try
                    {
                        // If Uri rejects the target, the hyperlink is still added with its text
                        // but has no target.
                        hyperlink.NavigateUri = new Uri(linkUrl, UriKind.RelativeOrAbsolute);
                        hyperlink.TargetName = "_blank";
                    }
                    catch { }

                    if (Application.Current.Resources.Contains("PhoneAccentBrush"))
                    {
                        try { hyperlink.Foreground = (Brush)Application.Current.Resources["PhoneAccentBrush"]; } catch { }
                    }
                    result.Add(hyperlink);
                }

                lastIdx = m.Index + m.Length;
            }

            // остаток текста
            if (lastIdx < text.Length)
                result.Add(new Run { Text = text.Substring(lastIdx) });

            return result;
        }
    }
}

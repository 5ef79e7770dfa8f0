/*
 * Colours macro text in the editor. A Syntax supplies a main regex whose group names are looked up
 * in Syntax.AllRules, and each successful capture becomes a TextWord in its rule's style on every
 * line it covers. ScanText walks the matches and recurses into a rule's InnerRegex. ApplyStyle
 * splits a capture into per-line words and keeps only the first word over any column, and
 * DoDefaultHighlight then fills each line's remaining gaps with the Blank colour. Each MarkTokens
 * pass ends with RequestUpdate and a CommitUpdate, so the view repaints what was marked.
 */
namespace TextEditor.Highlighting
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Text.RegularExpressions;

    using ICSharpCode.TextEditor;
    using ICSharpCode.TextEditor.Document;

    /// <summary>
    /// Any member may be null, meaning the style leaves that part to the default text colour; only
    /// the Bold and Italic bits of FontStyle are read.
    /// </summary>
    public class HighlightingStyle
    {
        public string Name { get; set; }

        public Color? Foreground { get; set; }

        public Color? Background { get; set; }

        public FontStyle? FontStyle { get; set; }
    }
    
    public class HighlightingStrategyEx : IHighlightingStrategy
    {
        /// <summary>
        /// Colours of the editor's own parts, such as Selection or LineNumbers, filled by the
        /// constructor and read through GetColorFor.
        /// </summary>
        private readonly Dictionary<string, HighlightColor> _environmentColors = new Dictionary<string, HighlightColor>();
        
        private readonly HighlightColor _defaultTextColor;
        /// <summary>
        /// Colour of every gap that no rule marks; it is the default text colour until a Syntax
        /// with a style named Blank replaces it.
        /// </summary>
        private HighlightColor _blank;
        private Syntax _syntax;

        /// <summary>
        /// The name given here lasts only until Syntax is set, because the setter rewrites Name.
        /// </summary>
        public HighlightingStrategyEx(string name)
        {
            Name = name;
            _defaultTextColor = new HighlightColor(SystemColors.WindowText, SystemColors.Window, false, false);
            _blank = _defaultTextColor;
            
            _environmentColors["Default"] = new HighlightBackground("WindowText", "Window", false, false);
            _environmentColors["Selection"] = new HighlightColor("HighlightText", "Highlight", false, false);
            _environmentColors["VRuler"] = new HighlightColor("ControlLight", "Window", false, false);
            _environmentColors["InvalidLines"] = new HighlightColor(Color.Red, false, false);
            _environmentColors["CaretMarker"] = new HighlightColor(Color.Yellow, false, false);
            _environmentColors["CaretLine"] = new HighlightBackground("ControlLight", "Window", false, false);
            _environmentColors["LineNumbers"] = new HighlightBackground("ControlDark", "Window", false, false);
            _environmentColors["FoldLine"] = new HighlightColor("ControlDark", false, false); 
            _environmentColors["FoldMarker"] = new HighlightColor("WindowText", "Window", false, false);
            _environmentColors["SelectedFoldLine"] = new HighlightColor("WindowText", false, false);
            _environmentColors["EOLMarkers"] = new HighlightColor("ControlLight", "Window", false, false);
            _environmentColors["SpaceMarkers"] = new HighlightColor("ControlLight", "Window", false, false);
            _environmentColors["TabMarkers"] = new HighlightColor("ControlLight", "Window", false, false);
        }

        public string Name
        {
            get; set;
        }

        public string[] Extensions
        {
            get; set;
        }

        public Dictionary<string, string> Properties
        {
            get; set;
        }

        /// <summary>
        /// A name missing from the table gets the WindowText-on-Window default colour rather than
        /// null.
        /// </summary>
        public HighlightColor GetColorFor(string name)
        {
            HighlightColor result;
            if (_environmentColors.TryGetValue(name, out result))
            {
                return result;
            }

            return _defaultTextColor;
        }

        /// <summary>
        /// Each line is scanned on its own, from its Offset over TotalLength, so a match cannot
        /// reach into a neighbouring line. Only lines with text are padded and queued for repaint,
        /// but one commit follows even when none were.
        /// </summary>
        public void MarkTokens(IDocument document, List<LineSegment> lines)
        {
            if (Syntax == null)
            {
                return;
            }
            
            var regex = Syntax.MainRule.Regex;
            foreach (var lineSegment in lines)
            {
                // Old words go first; otherwise ApplyStyle would treat them as overlaps and drop
                // every new word.
                if (lineSegment.Words != null)
                {
                    lineSegment.Words.Clear();
                }

                var text = document.TextContent.Substring(lineSegment.Offset, lineSegment.TotalLength);
                if (!string.IsNullOrEmpty(text))
                {
                    bool update = false;
                    // Capture indices are relative to text, so the line's Offset is passed to turn
                    // them into document offsets.
                    ScanText(document, text, regex, lineSegment.Offset, ref update);
                    DoDefaultHighlight(document, lineSegment);
                    document.RequestUpdate(new TextAreaUpdate(TextAreaUpdateType.SingleLine, lineSegment.LineNumber));
                }
            }

            document.CommitUpdate();
        }

        public Syntax Syntax
        {
            get
            {
                return _syntax;
            }
            set
            {
                _syntax = value;
                if (value == null)
                {
                    Extensions = null;
                    Name = null;
                }
                else
                {
                    // Concatenating a null suffix adds nothing: name "Test" with version "v1"
                    // gives "Test.v1", and without a version it gives just "Test".
                    Name = value.Name + (string.IsNullOrEmpty(value.LanguageVersion) ? null : "."+value.LanguageVersion);
                    // Splitting on spaces with empty entries removed turns ".t  .x" into two
                    // extensions; an empty value gives null.
                    Extensions = string.IsNullOrEmpty(value.Extensions) ? null : value.Extensions.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    Properties = value.Properties;
                    var blank = Syntax.Styles.FirstOrDefault(it => it.Name == "Blank");
                    _blank = blank == null ? _defaultTextColor : GetFromStyle(blank);
                }
            }
        }

        /// <summary>
        /// Scans the whole text once from offset 0, so a capture may span line breaks and
        /// ApplyStyle splits it across lines. Words are cleared even when the text is empty, and in
        /// that case nothing is repainted or committed.
        /// </summary>
        public void MarkTokens(IDocument document)
        {
            if (Syntax == null)
            {
                return;
            }
            foreach (var item in document.LineSegmentCollection)
            {
                if (item.Words != null)
                {
                    item.Words.Clear();
                }
            }

            string text = document.TextContent;
            if (document.TextLength == 0)
            {
                return;
            }

            bool update = false;
            var regex = Syntax.MainRule.Regex;
            ScanText(document, text, regex, 0, ref update);
            DoDefaultHighlight(document);

            document.RequestUpdate(new TextAreaUpdate(TextAreaUpdateType.WholeTextArea));
            document.CommitUpdate();
        }

        /// <summary>
        /// Sorts the words by column and inserts a Blank word wherever a word starts after the
        /// previous one ends, then adds one after the last word up to Length, so the line break
        /// stays uncoloured. Example: in "a key b key", with words at 2 and 8, each three long, "a
        /// " at 0 and " b " at 5 are inserted, and nothing is added at the end because 8 + 3 equals
        /// the length, 11. A line with no words becomes a single Blank word.
        /// </summary>
        private void DoDefaultHighlight(IDocument document, LineSegment lineSegment)
        {
            int end = 0;
            if (lineSegment.Words != null)
            {
                lineSegment.Words.Sort((it1, it2) => it1.Offset - it2.Offset);
                for (int i = 0; i < lineSegment.Words.Count; i++)
                {
                    var word = lineSegment.Words[i];
                    if (end < word.Offset)
                    {
                        lineSegment.Words.Insert(i, new TextWord(document, lineSegment, end, word.Offset - end, _blank, false));
                        // Skips the inserted word so that i points back at the word that caused
                        // the gap.
                        i++;
                    }

                    end = word.Offset + word.Length;
                }
            }
            else
            {
                lineSegment.Words = new List<TextWord>();
            }

            if (end < lineSegment.Length)
            {
                lineSegment.Words.Add(new TextWord(document, lineSegment, end, lineSegment.Length - end, _blank, false));
            }
        }

        private void DoDefaultHighlight(IDocument document)
        {
            foreach (var item in document.LineSegmentCollection)
            {
                DoDefaultHighlight(document, item);
            }
        }
        
        /// <summary>
        /// Matches regex against what is left of text, then cuts everything up to the end of the
        /// match and adds that length to offset, so offset always holds the document position of
        /// text's first character. Example: in "a key b key" the first match is at 2 and is three
        /// long; text becomes " b key" with offset 5, so the next match, at 3, lands at 8. Scanning
        /// stops at the end of text, at no match or at an empty match, and update turns true once
        /// anything has matched.
        /// </summary>
        private bool ScanText(IDocument document, string text, Regex regex, int offset, ref bool update)
        {
            while (text.Length > 0)
            {
                var match = regex.Match(text);

                if (!match.Success || match.Length <= 0)
                {
                    break;
                }
                update = true;

                var subRulesNames = regex.GetGroupNames();

                foreach (var subRuleName in subRulesNames)
                {
                    var subRuleGroup = match.Groups[subRuleName];
                    SyntaxRule syntaxRule;

                    if (subRuleGroup.Success)
                    {
                        if (Syntax.AllRules.TryGetValue(subRuleName, out syntaxRule))
                        {
                            for (int i = 0; i < subRuleGroup.Captures.Count; i++)
                            {
                                var subText = subRuleGroup.Captures[i].Value;
                                if (!string.IsNullOrEmpty(subText))
                                {
                                    if (syntaxRule.Style != null)
                                    {
                                        ApplyStyle(offset, subRuleGroup.Captures[i], document, syntaxRule.Style);
                                    }

                                    // Because styling comes first, an inner rule's words overlap a
                                    // styled outer capture and ApplyStyle drops them; the inner
                                    // rule shows only under an outer rule that has no style.
                                    if (!string.IsNullOrEmpty(subText) && syntaxRule.InnerRegex != null)
                                    {
                                        ScanText(document, subText, syntaxRule.InnerRegex, offset + subRuleGroup.Captures[i].Index, ref update);
                                    }    
                                }
                            }
                        }
                    }
                }

                int length = match.Index + (match.Length > 0 ? match.Length : 1);
                offset += length;
                text = text.Substring(length);
            }

            return update;
        }

        /// <summary>
        /// Builds a new HighlightColor on every call; a missing foreground or background takes the
        /// default WindowText or Window colour.
        /// </summary>
        private HighlightColor GetFromStyle(HighlightingStyle style)
        {
            Color foreground = style.Foreground ?? _defaultTextColor.Color;
            Color background = style.Background ?? _defaultTextColor.BackgroundColor;
            bool bold = style.FontStyle.HasValue && (style.FontStyle.Value & System.Drawing.FontStyle.Bold) != 0;
            bool italic = style.FontStyle.HasValue && (style.FontStyle.Value & System.Drawing.FontStyle.Italic) != 0;

            return new HighlightColor(foreground, background, bold, italic);
        }

        private void ApplyStyle(int offset, Capture capture, IDocument document, HighlightingStyle style)
        {
            int realStart = capture.Index + offset;
            int realEnd = offset + capture.Index + capture.Length;
            int startLine = document.GetLineNumberForOffset(realStart);
            int endLine = document.GetLineNumberForOffset(realEnd);
            LineSegment segment = document.GetLineSegmentForOffset(realStart);
            int startOffset = realStart - segment.Offset;
            HighlightColor color = GetFromStyle(style);

            for (int i = startLine; i <= endLine; i++)
            {
                var line = document.GetLineSegment(i);
                var length = i == endLine ? (realEnd - line.Offset - startOffset) : line.Length - startOffset;
                // Keeps the word from running into the line break.
                if (length > line.Length)
                {
                    length = line.Length;
                }
                
                var word = new TextWord(document, line, startOffset, length, color, false);
                if (line.Words == null)
                {
                    line.Words = new List<TextWord>();
                }

                // A word sharing any column with one already on the line is dropped, so the first
                // word placed wins: against a word from 2 to 5, a new word from 4 to 6 is left
                // out.
                if (! line.Words.Any(it => (it.Offset >= word.Offset && it.Offset < word.Offset+word.Length) || 
                                (word.Offset >= it.Offset && word.Offset < it.Offset+it.Length)))
                {
                    line.Words.Add(word);
                }

                startOffset = 0;
            }
        }
    }
}

/*
 * Stand-in for the ICSharpCode.TextEditor library, which no registry here serves: the document
 * model that a highlighting strategy marks. Only the members that TextEditor calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace ICSharpCode.TextEditor.Document
{
    public interface IHighlightingStrategy
    {
        void MarkTokens(IDocument document, List<LineSegment> lines);
        void MarkTokens(IDocument document);
    }

    public class HighlightColor
    {
        public Color Color { get; private set; }
        public Color BackgroundColor { get; private set; }
        public bool Bold { get; private set; }
        public bool Italic { get; private set; }

        public HighlightColor(Color color, Color backgroundColor, bool bold, bool italic)
        {
            Color = color;
            BackgroundColor = backgroundColor;
            Bold = bold;
            Italic = italic;
        }

        // The names are those of system colours, such as "WindowText".
        public HighlightColor(string systemColor, string systemBackgroundColor, bool bold, bool italic)
            : this(Color.FromName(systemColor), Color.FromName(systemBackgroundColor), bold, italic)
        {
        }

        public HighlightColor(Color color, bool bold, bool italic)
            : this(color, Color.Empty, bold, italic)
        {
        }

        public HighlightColor(string systemColor, bool bold, bool italic)
            : this(Color.FromName(systemColor), bold, italic)
        {
        }
    }

    public class HighlightBackground : HighlightColor
    {
        public HighlightBackground(string systemColor, string systemBackgroundColor, bool bold, bool italic)
            : base(systemColor, systemBackgroundColor, bold, italic)
        {
        }
    }

    public interface IDocument
    {
        string TextContent { get; }
        int TextLength { get; }
        IList<LineSegment> LineSegmentCollection { get; }
        int GetLineNumberForOffset(int offset);
        LineSegment GetLineSegmentForOffset(int offset);
        LineSegment GetLineSegment(int lineNumber);
        void RequestUpdate(TextAreaUpdate update);
        void CommitUpdate();
    }

    public class LineSegment
    {
        public int LineNumber { get; internal set; }
        public int Offset { get; internal set; }
        // Length leaves the line break out, TotalLength takes it in.
        public int Length { get; internal set; }
        public int TotalLength { get; internal set; }
        // Offsets of the words are relative to the line.
        public List<TextWord> Words { get; set; }
    }

    public class TextWord
    {
        public int Offset { get; private set; }
        public int Length { get; private set; }
        public HighlightColor Color { get; private set; }

        public TextWord(IDocument document, LineSegment line, int offset, int length, HighlightColor color, bool hasDefaultColor)
        {
            Offset = offset;
            Length = length;
            Color = color;
        }
    }

    /// <summary>
    /// A document over a text, split into lines at "\n" (a "\r" before it belongs to the break).
    /// CommitUpdate raises UpdateCommitted with the updates requested since the last commit.
    /// </summary>
    public class TextDocument : IDocument
    {
        string _text;
        List<LineSegment> _lines;
        readonly List<TextAreaUpdate> _updates = new List<TextAreaUpdate>();

        public TextDocument()
        {
            TextContent = "";
        }

        public event Action<TextAreaUpdate[]> UpdateCommitted;

        public IHighlightingStrategy HighlightingStrategy { get; set; }

        public string TextContent
        {
            get { return _text; }
            set
            {
                _text = value;
                _lines = new List<LineSegment>();
                int offset = 0;
                while (true)
                {
                    int end = _text.IndexOf('\n', offset);
                    var line = new LineSegment { LineNumber = _lines.Count, Offset = offset };
                    _lines.Add(line);
                    if (end < 0)
                    {
                        line.Length = line.TotalLength = _text.Length - offset;
                        break;
                    }

                    line.TotalLength = end + 1 - offset;
                    line.Length = end > offset && _text[end - 1] == '\r' ? end - 1 - offset : end - offset;
                    offset = end + 1;
                }
            }
        }

        public int TextLength
        {
            get { return _text.Length; }
        }

        public IList<LineSegment> LineSegmentCollection
        {
            get { return _lines; }
        }

        /// <summary>
        /// Replaces length characters at offset with text. Lines that the change does not touch keep
        /// their words; the touched lines, as they are now, are returned.
        /// </summary>
        public List<LineSegment> Replace(int offset, int length, string text)
        {
            var old = _lines;
            int before = GetLineNumberForOffset(offset);
            int after = old.Count - 1 - GetLineNumberForOffset(offset + length);
            TextContent = _text.Remove(offset, length).Insert(offset, text);
            for (int i = 0; i < before; i++)
            {
                _lines[i].Words = old[i].Words;
            }

            for (int i = 1; i <= after; i++)
            {
                _lines[_lines.Count - i].Words = old[old.Count - i].Words;
            }

            return _lines.GetRange(before, _lines.Count - after - before);
        }

        // An offset at the end of the text belongs to the last line.
        public int GetLineNumberForOffset(int offset)
        {
            int low = 0, high = _lines.Count - 1;
            while (low < high)
            {
                int middle = (low + high + 1) / 2;
                if (_lines[middle].Offset <= offset)
                {
                    low = middle;
                }
                else
                {
                    high = middle - 1;
                }
            }

            return low;
        }

        public LineSegment GetLineSegmentForOffset(int offset)
        {
            return _lines[GetLineNumberForOffset(offset)];
        }

        public LineSegment GetLineSegment(int lineNumber)
        {
            return _lines[lineNumber];
        }

        public void RequestUpdate(TextAreaUpdate update)
        {
            _updates.Add(update);
        }

        public void CommitUpdate()
        {
            var updates = _updates.ToArray();
            _updates.Clear();
            if (UpdateCommitted != null)
            {
                UpdateCommitted(updates);
            }
        }
    }
}

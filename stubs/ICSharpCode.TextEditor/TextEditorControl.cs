/*
 * Stand-in for the ICSharpCode.TextEditor library, which no registry here serves: an editor
 * control built on RichTextBox. Its document's highlighting strategy marks the whole text when a
 * file is loaded and the touched lines after an edit; each line is shown word by word in the
 * word's colours. Only the members that TextEditor calls.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ICSharpCode.TextEditor.Document;

namespace ICSharpCode.TextEditor
{
    public enum TextAreaUpdateType
    {
        WholeTextArea,
        SingleLine
    }

    public class TextAreaUpdate
    {
        public TextAreaUpdateType TextAreaUpdateType { get; private set; }
        public int Line { get; private set; }

        public TextAreaUpdate(TextAreaUpdateType type)
        {
            TextAreaUpdateType = type;
        }

        public TextAreaUpdate(TextAreaUpdateType type, int line)
        {
            TextAreaUpdateType = type;
            Line = line;
        }
    }

    public class TextEditorControl : RichTextBox
    {
        bool _updating;

        public TextEditorControl()
        {
            DetectUrls = false;
            Document = new TextDocument();
            Document.UpdateCommitted += ShowLines;
        }

        public TextDocument Document { get; private set; }

        public new void LoadFile(string fileName)
        {
            _updating = true;
            Text = File.ReadAllText(fileName);
            _updating = false;
            Document.TextContent = Text;
            if (Document.HighlightingStrategy != null)
            {
                Document.HighlightingStrategy.MarkTokens(Document);
            }
        }

        public new void SaveFile(string fileName)
        {
            File.WriteAllText(fileName, Text);
        }

        // Lines are shown once the control has its handle: colours given before it would be lost.
        protected override void OnHandleCreated(System.EventArgs e)
        {
            base.OnHandleCreated(e);
            ShowLines(new[] { new TextAreaUpdate(TextAreaUpdateType.WholeTextArea) });
        }

        // The edit is what lies between the parts that the old and the new text share at both ends.
        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            if (_updating)
            {
                return;
            }

            string old = Document.TextContent, now = Text;
            int start = 0, end = 0;
            while (start < old.Length && start < now.Length && old[start] == now[start])
            {
                start++;
            }

            while (end < old.Length - start && end < now.Length - start && old[old.Length - 1 - end] == now[now.Length - 1 - end])
            {
                end++;
            }

            var lines = Document.Replace(start, old.Length - start - end, now.Substring(start, now.Length - start - end));
            if (Document.HighlightingStrategy != null)
            {
                Document.HighlightingStrategy.MarkTokens(Document, lines);
            }
        }

        void ShowLines(TextAreaUpdate[] updates)
        {
            if (!IsHandleCreated)
            {
                return;
            }

            var lines = updates.Any(it => it.TextAreaUpdateType == TextAreaUpdateType.WholeTextArea)
                ? Document.LineSegmentCollection
                : updates.Select(it => Document.GetLineSegment(it.Line)).Distinct().ToList();
            int selectionStart = SelectionStart, selectionLength = SelectionLength;
            _updating = true;
            foreach (var line in lines)
            {
                Select(line.Offset, line.Length);
                SelectionColor = ForeColor;
                SelectionBackColor = BackColor;
                SelectionFont = Font;
                foreach (var word in line.Words ?? Enumerable.Empty<TextWord>())
                {
                    Select(line.Offset + word.Offset, word.Length);
                    SelectionColor = word.Color.Color;
                    SelectionBackColor = word.Color.BackgroundColor;
                    SelectionFont = new Font(Font, (word.Color.Bold ? FontStyle.Bold : FontStyle.Regular) | (word.Color.Italic ? FontStyle.Italic : FontStyle.Regular));
                }
            }

            Select(selectionStart, selectionLength);
            _updating = false;
        }
    }
}

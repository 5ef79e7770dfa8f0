using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ICSharpCode.TextEditor.Document;
using TextEditor.Highlighting;

namespace TextEditor.Tests
{
    static class Marks
    {
        // The text and the colour of each word that a strategy marked on a line.
        public static List<Tuple<string, Color>> Words(IDocument document, int line)
        {
            var segment = document.GetLineSegment(line);
            return (segment.Words ?? new List<TextWord>())
                .Select(word => Tuple.Create(document.TextContent.Substring(segment.Offset + word.Offset, word.Length), word.Color.Color)).ToList();
        }

        static readonly Syntax MacroSyntax = SyntaxSerializer.GetImacrosSyntax("v7");

        // The foreground of a style of the macro syntax.
        public static Color Of(string style)
        {
            return MacroSyntax.Styles.Single(it => it.Name == style).Foreground.Value;
        }
    }
}

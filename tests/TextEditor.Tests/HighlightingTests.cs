/*
 * Checks HighlightingStrategyEx against a syntax read by SyntaxSerializer.FromXml with version v1,
 * comparing the text and colour of each word that Marks.Words reports for a line.
 */
using System;
using System.Drawing;
using System.Xml;
using ICSharpCode.TextEditor.Document;
using TextEditor.Highlighting;
using Xunit;

namespace TextEditor.Tests
{
    // HighlightingStrategyEx on a syntax of the test's own: Key and Number anywhere in the text,
    // Block over line breaks, Call with its Name marked inside it.
    public class HighlightingTests
    {
        const string Xml = @"<Syntax name='Test' extensions='.t'>
  <Styles>
    <Style name='Blank' foreground='Gray' />
    <Style name='Key' foreground='Blue' />
    <Style name='Block' foreground='Green' />
    <Style name='Name' foreground='Red' />
  </Styles>
  <CommonRules>
    <Rule name='Key' style='Key'><Regex>\bkey\b</Regex></Rule>
    <Rule name='Block' style='Block'><Regex>\[[^\]]*\]</Regex></Rule>
    <Rule name='Call'>
      <Regex>\w+\(\)</Regex>
      <Rule name='Name' style='Name'><Regex>\w+(?=\()</Regex></Rule>
    </Rule>
  </CommonRules>
  <MainRule><Choice><RuleRef name='Key' /><RuleRef name='Block' /><RuleRef name='Call' /></Choice></MainRule>
</Syntax>";

        /// <summary>
        /// These are the foreground colours of the styles in Xml; Call has no style, so the text it
        /// covers outside Name stays Blank.
        /// </summary>
        static readonly Color Blank = Color.Gray, Key = Color.Blue, Block = Color.Green, Name = Color.Red;

        /// <summary>
        /// Marks the whole document in one pass, as loading a file does.
        /// </summary>
        static TextDocument Marked(string text, HighlightingStrategyEx strategy = null)
        {
            var document = new TextDocument { TextContent = text };
            (strategy ?? Strategy()).MarkTokens(document);
            return document;
        }

        static HighlightingStrategyEx Strategy()
        {
            var xml = new XmlDocument();
            xml.LoadXml(Xml);
            return new HighlightingStrategyEx("Test") { Syntax = SyntaxSerializer.FromXml(xml, "v1") };
        }

        [Fact]
        public void RulesAreMarkedInTheirStyleAndTheGapsInBlank()
        {
            Assert.Equal(new[] { Tuple.Create("a ", Blank), Tuple.Create("key", Key), Tuple.Create(" b ", Blank), Tuple.Create("key", Key) },
                Marks.Words(Marked("a key b key"), 0));
        }

        [Fact]
        public void MarkingLinesGivesTheWordsOfMarkingTheDocument()
        {
            // The second line ends in \r\n, and since padding stops at Length, neither pass gives
            // the \r a word, so marking by lines and marking the whole text agree.
            var whole = Marked("x\n key [a] f()\r\n");
            var lines = new TextDocument { TextContent = whole.TextContent };
            Strategy().MarkTokens(lines, new System.Collections.Generic.List<LineSegment>(lines.LineSegmentCollection));
            Assert.Equal(Marks.Words(whole, 1), Marks.Words(lines, 1));
            Assert.Equal(Marks.Words(whole, 0), Marks.Words(lines, 0));
        }

        [Fact]
        public void AMatchOverALineBreakIsMarkedOnBothLines()
        {
            var document = Marked("x [a\nb] y");
            Assert.Equal(new[] { Tuple.Create("x ", Blank), Tuple.Create("[a", Block) }, Marks.Words(document, 0));
            Assert.Equal(new[] { Tuple.Create("b]", Block), Tuple.Create(" y", Blank) }, Marks.Words(document, 1));
        }

        [Fact]
        public void AnInnerRuleIsMarkedInsideItsOuterRule()
        {
            // Call matches "run()" but has no style, so its inner Name rule colours "run" at
            // offset 2 and DoDefaultHighlight fills "()" with Blank.
            Assert.Equal(new[] { Tuple.Create("= ", Blank), Tuple.Create("run", Name), Tuple.Create("()", Blank) },
                Marks.Words(Marked("= run()"), 0));
        }

        [Fact]
        public void GetColorForGivesAnEnvironmentColourElseTheDefaultTextColour()
        {
            var strategy = Strategy();
            // The constructor sets InvalidLines to red, and a name not in the table falls back to
            // WindowText.
            Assert.Equal(Color.Red, strategy.GetColorFor("InvalidLines").Color);
            Assert.Equal(SystemColors.WindowText, strategy.GetColorFor("Unknown").Color);
        }
    }
}

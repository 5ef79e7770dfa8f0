/*
 * Checks the syntax-loading and highlighting layer. A macro is marked once per dialect, and the
 * colour of each word is compared with the macro syntax styles. A shared XML definition loads
 * differently under two version strings. Colour strings are parsed, and malformed rule nodes are
 * rejected. The helper below wraps an XML fragment in a root element, so each test writes only the
 * inner elements.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml;
using ICSharpCode.TextEditor.Document;
using TextEditor.Highlighting;
using Xunit;

namespace TextEditor.Tests
{
    public class SyntaxTests
    {
        /// <summary>
        /// The root element gets a fixed name and extension, and the version string reaches the
        /// serializer unchanged.
        /// </summary>
        static Syntax FromXml(string xml, string languageVersion)
        {
            var document = new XmlDocument();
            document.LoadXml("<Syntax name='Test' extensions='.t'>" + xml + "</Syntax>");
            return SyntaxSerializer.FromXml(document, languageVersion);
        }

        [Theory]
        [InlineData("v6", true, false)]
        [InlineData("v7", true, false)]
        [InlineData("chrome", false, true)]
        [InlineData("firefox", false, true)]
        public void AMacroIsHighlightedInItsDialect(string dialect, bool desktopCommands, bool eventCommand)
        {
            var document = new TextDocument { TextContent = "' open\n\nURL GOTO=https://example.com/?q={{!VAR1}}\r\nSIZE X=1\nEVENT TYPE=CLICK\nTAG CONTENT=\"a b=c {{x}}\" ATTR=NAME:q" };
            // MarkTokens stores the words in each line segment, which is where Marks.Words reads
            // them.
            new HighlightingStrategyEx(dialect) { Syntax = SyntaxSerializer.GetImacrosSyntax(dialect) }.MarkTokens(document);
            Func<string, Color> color = style => Marks.Of(style);

            Assert.Equal(new[] { Tuple.Create("' open", color("Comment")) }, Marks.Words(document, 0));
            // Unstyled text between marks is expected as words in the window text colour, so the
            // line is covered with no gaps.
            Assert.Equal(new[] { Tuple.Create("URL", color("Command")), Tuple.Create(" ", SystemColors.WindowText), Tuple.Create("GOTO", color("Parameter")),
                Tuple.Create("=https://example.com/?q=", SystemColors.WindowText), Tuple.Create("{{!VAR1}}", color("Variable")) }, Marks.Words(document, 2));
            // Going by the data rows, SIZE is a command only in v6 and v7, and EVENT only in
            // chrome and firefox.
            Assert.Equal(desktopCommands ? color("Command") : SystemColors.WindowText, Marks.Words(document, 3)[0].Item2);
            Assert.Equal(eventCommand ? color("Command") : SystemColors.WindowText, Marks.Words(document, 4)[0].Item2);
            // Only styled words are compared, so "a b=c" in the quotes must stay plain while {{x}}
            // inside them is still marked.
            Assert.Equal(new[] { "TAG", "CONTENT", "{{x}}", "ATTR" },
                Marks.Words(document, 5).Where(word => word.Item2 != SystemColors.WindowText).Select(word => word.Item1));
        }

        [Fact]
        public void TheMacroSyntaxNeedsAVersion()
        {
            // A null version fails at once instead of falling back to a default.
            Assert.Throws<ArgumentNullException>(() => SyntaxSerializer.GetImacrosSyntax(null));
        }

        [Fact]
        public void VersionsAndExceptversionsPickStylesRulesAndNodes()
        {
            // The exceptversions lists mix case and use semicolons, and the inline rule for c
            // exists only in v2.
            const string xml = @"<Properties><Property name='LineComment'>'</Property></Properties>
  <Styles>
    <Style name='Old' foreground='Red' versions='v1' />
    <Style name='New' background='#102030' fontStyle='Bold, Italic' exceptversions='V1; v3' />
  </Styles>
  <CommonRules>
    <Rule name='A' versions='v1'><Regex>a</Regex></Rule>
    <Rule name='B' exceptversions='V1; v3'><Regex>b</Regex></Rule>
  </CommonRules>
  <MainRule><Choice repetition='+'><RuleRef name='A' /><RuleRef name='B' /><Rule versions='v2'><Regex>c</Regex></Rule></Choice></MainRule>";
            var v1 = FromXml(xml, "v1");
            var v2 = FromXml(xml, " v2 ");
            Assert.Equal("'", v1.Properties["LineComment"]);
            Assert.Equal(new[] { "Old" }, v1.Styles.Select(style => style.Name));
            Assert.Equal(new[] { "New" }, v2.Styles.Select(style => style.Name));
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, v2.Styles[0].FontStyle);
            // In v1, only rule A remains, so the first match in "cba" is "a" at index 2. In v2, b
            // and c match from index 0, giving "cb".
            Assert.Equal("a", v1.MainRule.Regex.Match("cba").Value);
            Assert.Equal("cb", v2.MainRule.Regex.Match("cba").Value);
        }

        [Fact]
        public void ParseColorReadsRgbArgbAndNames()
        {
            // With six hex digits, alpha is FF. With eight digits, the first pair is alpha, 0x80
            // here.
            Assert.Equal(unchecked((int)0xFF102030), SyntaxSerializer.ParseColor("#102030").ToArgb());
            Assert.Equal(unchecked((int)0x80102030), SyntaxSerializer.ParseColor("#80102030").ToArgb());
            Assert.Equal(Color.Red, SyntaxSerializer.ParseColor(" Red "));
        }

        [Theory]
        [InlineData("<RuleRef />")]
        [InlineData("<RuleRef name='Missing' />")]
        [InlineData("<Unknown />")]
        [InlineData("<Sequence><RuleRef name='Missing' /></Sequence>")]
        [InlineData("<Sequence><Unknown /></Sequence>")]
        [InlineData("<Choice><RuleRef name='' /></Choice>")]
        [InlineData("<Choice><Unknown /></Choice>")]
        public void ABadNodeIsRefused(string node)
        {
            // Each case is a reference with no name or an unknown one, or an unknown element,
            // either at the top level or nested.
            Assert.Throws<ArgumentException>(() => FromXml("<MainRule>" + node + "</MainRule>", "v1"));
        }
    }
}

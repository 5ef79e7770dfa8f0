/*
 * Holds one highlighting rule: its name, outer and inner regular expressions with their source
 * text, optional flag, tree node and style.
 */
using System;
using System.Text.RegularExpressions;

namespace TextEditor.Highlighting
{
    public class SyntaxRule
    {
        public String Name { get; set; }
        public Regex Regex { get; set; }
        public String RegexText { get; set; }
        public String InnerRegexText { get; set; }
        public RuleTreeNodeBase TreeNode { get; set; }
        public bool Optional { get; set; }
        public Regex InnerRegex { get; set; }
        public HighlightingStyle Style { get; set; }
    }
}

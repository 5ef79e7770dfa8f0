/*
 * Builds a regular expression from a tree of syntax rules, and holds a language's highlighting
 * definition. Rule nodes wrap a SyntaxRule's pattern in a named group. Sequence nodes join their
 * children's patterns one after another, and choice nodes join them as alternatives. Each node
 * adds its repetition suffix and a "?" when optional, and GetRegex recurses down the tree. Syntax
 * holds the properties, the styles, the main rule and a name-to-rule map, and it generates
 * numbered names for rules that have none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TextEditor.Highlighting
{
    public abstract class RuleTreeNodeBase
    {
        public abstract string GetRegex();

        /// <summary>
        /// Each concrete constructor sets this, so it identifies which subclass built the node.
        /// </summary>
        public TreeNodeType NodeType { get; protected set; }
        public string Repetition { get; set; }
        public bool Optional { get; set; }

        protected RuleTreeNodeBase()
        {
        }
    }

    public class RuleNode : RuleTreeNodeBase
    {
        public SyntaxRule Rule { get; private set; }

        /// <summary>
        /// Optional is already set by the chained constructor; this overload only adds Repetition
        /// on top.
        /// </summary>
        public RuleNode(SyntaxRule rule, bool optional, string repetition)
            : this(rule, optional) //chain this ctor to explicit ctor
        {
            Optional = optional;
            Repetition = repetition;
        }

        public RuleNode(SyntaxRule rule, bool optional)
            : this(rule) //chain to basic ctor
        {
            Optional = optional;
        }

        public RuleNode(SyntaxRule rule)
        {
            Rule = rule;
            NodeType = TreeNodeType.Rule;
        }

        public override string GetRegex()
        {
            // The rule's own RegexText takes precedence. Without it, the rule's tree node supplies
            // the pattern, and with neither, ".*" matches anything.
            var regex = Rule.RegexText ?? (Rule.TreeNode == null ? ".*" : Rule.TreeNode.GetRegex());
            // A rule named "num" with RegexText "\d", Repetition "+" and neither flag set gives
            // "(?<num>\d)+". If either the rule or this node is optional, a trailing "?" is added.
            return "(?<" + Rule.Name + ">" + regex + ")" + Repetition + ((Rule.Optional || Optional) ? "?" : "");
        }
    }

    public abstract class RuleCollectionBase : RuleTreeNodeBase
    {
        public List<RuleTreeNodeBase> Nodes
        {
            get { return _nodes; }
        }

        readonly List<RuleTreeNodeBase> _nodes = new List<RuleTreeNodeBase>();

        protected RuleCollectionBase()
        {
        }
    }

    public class SequenceNode : RuleCollectionBase
    {
        public SequenceNode()
        {
            NodeType = TreeNodeType.Sequence;
        }

        public SequenceNode(string repetition)
            : this()
        {
            Repetition = repetition;
        }

        public override string GetRegex()
        {
            // A single child is not wrapped in a group, so the suffix attaches directly to the
            // child's pattern. For example, "(?<a>x)" with Repetition "*" becomes "(?<a>x)*".
            if (Nodes.Count == 1)
            {
                return Nodes[0].GetRegex() + Repetition + (Optional ? "?" : "");
            }
            else
            {
                var sb = new StringBuilder();
                foreach (var ruleTreeNode in Nodes)
                {
                    sb.Append(ruleTreeNode.GetRegex());
                }

                // Several children are concatenated inside "(?:...)", so the suffix applies to the
                // whole sequence. An empty Nodes list yields "(?:)".
                return "(?:" + sb + ")" + Repetition + (Optional ? "?" : "");
            }
        }
    }

    public class ChoiceNode : RuleCollectionBase
    {
        public ChoiceNode()
        {
            NodeType = TreeNodeType.Choice;
        }

        public ChoiceNode(string repetition)
            : this()
        {
            Repetition = repetition;
        }

        public override string GetRegex()
        {
            if (Nodes.Count == 1)
            {
                return Nodes[0].GetRegex() + Repetition + (Optional ? "?" : "");
            }
            else
            {

                // Children are joined with "|", so any one of them may match. For example,
                // children "a" and "b" give "(?:a|b)".
                return "(?:" + string.Join("|", Nodes.Select(ruleTreeNode => ruleTreeNode.GetRegex()).ToArray()) + ")" + Repetition + (Optional ? "?" : "");
            }
        }
    }

    public class Syntax
    {
        public Dictionary<string, string> Properties
        {
            get { return _properties; }
        }

        readonly Dictionary<string, string> _properties = new Dictionary<string, string>();

        public string Extensions { get; set; }
        public string Name { get; set; }
        public string LanguageVersion { get; set; }

        public List<HighlightingStyle> Styles
        {
            get { return _styles; }
        }

        readonly List<HighlightingStyle> _styles = new List<HighlightingStyle>();

        private int _unnamedGen;

        /// <summary>
        /// The counter is incremented before it is used, so each Syntax instance hands out
        /// "unnamed1", "unnamed2" and so on, without repeats.
        /// </summary>
        internal string GetUnnamedName()
        {
            return "unnamed" + ++_unnamedGen;
        }

        public SyntaxRule MainRule { get; set; }

        public Dictionary<string, SyntaxRule> AllRules
        {
            get { return _allRules; }
            set { _allRules = value; }
        }

        private Dictionary<string, SyntaxRule> _allRules = new Dictionary<string, SyntaxRule>();

        internal List<string> ExcludedRules = new List<string>();
    }
}

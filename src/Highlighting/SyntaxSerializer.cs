/*
 * Builds a highlighting Syntax from an XML definition: name and extensions, properties, styles,
 * common rules and a main rule, dropping any element whose versions or exceptversions attribute
 * rules out the requested language version. Common rules are handled in three passes: each is
 * first read and registered by name in AllRules, then its element tree is parsed, then its regexes
 * are built, so a RuleRef can point to a common rule declared later in the file. ParseNode turns
 * child elements into RuleNode, SequenceNode and ChoiceNode trees whose GetRegex text becomes a
 * rule's inner pattern. Each rule's outer pattern wraps its own Regex text, or that inner text, in
 * a group named after the rule. A thread-pool item then runs one throwaway match per rule regex
 * while the new Syntax is already returned.
 */
namespace TextEditor.Highlighting
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Xml;

    using TextEditor.Properties;

    public class SyntaxSerializer
    {
        /// <summary>
        /// ExplicitCapture makes only named groups capture, so the groups named after rules are the
        /// only captures. IgnorePatternWhitespace means spaces in regex text taken from the XML are
        /// ignored and '#' starts a comment, so literal spaces or '#' must be escaped there.
        /// </summary>
        private const RegexOptions UsedRegexOptions = RegexOptions.IgnoreCase | RegexOptions.Multiline
                                                      | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant;

        /// <summary>
        /// Accepts "#RRGGBB" or "#AARRGGBB" in hex; any other text goes to Color.FromName. For
        /// example, "#FF0000" parses to 0x00FF0000, and the missing alpha is filled in to give
        /// opaque red 0xFFFF0000.
        /// </summary>
        public static Color ParseColor(string colorText)
        {
            colorText = colorText.Trim();
            var match = Regex.Match(colorText, @"^\#(?<number>[a-fA-F\d]{6}(?:[a-fA-F\d]{2})?)$");
            if (match.Success && match.Groups["number"].Success)
            {
                // With eight digits the value can exceed int.MaxValue; HexNumber parsing keeps the
                // bit pattern, so "#80FF0000" becomes a negative int whose top byte 0x80 is the
                // alpha.
                var number = int.Parse(match.Groups["number"].Value, NumberStyles.HexNumber);
                if (match.Groups["number"].Length == 6)
                {
                    // unchecked is needed because the literal 0xff000000 is a uint outside int
                    // range; OR-ing it sets alpha to 255 only for six-digit colors.
                    number |= unchecked((int)0xff000000);
                }

                return Color.FromArgb(number);
            }

            return Color.FromName(colorText);
        }

        /// <summary>
        /// Decides whether an element applies to the given version. A null version accepts
        /// everything. A "versions" attribute is an include list and takes precedence over
        /// "exceptversions", an exclude list. If neither is present, or the one found is empty, the
        /// element is kept. Entries are split on ';', trimmed and compared case-insensitively. For
        /// example, versions="8; 9" with version "9" gives true, and exceptversions="8;9" with "9"
        /// gives false.
        /// </summary>
        private static bool CheckLanguageVersion(XmlElement xmlElement, string version)
        {
            if (version == null)
            {
                return true;
            }

            var languageVersionsAttr = xmlElement.Attributes["versions"];
            // Records which attribute was found so the match result can be inverted for
            // exceptversions.
            bool includeVersions = true;
            if (languageVersionsAttr == null)
            {
                includeVersions = false;
                languageVersionsAttr = xmlElement.Attributes["exceptversions"];
                if (languageVersionsAttr == null)
                {
                    return true;
                }
            }

            if (string.IsNullOrEmpty(languageVersionsAttr.Value))
            {
                return true;
            }

            var versions = languageVersionsAttr.Value.Split(new[] {";"}, StringSplitOptions.RemoveEmptyEntries);
            var versionList = versions.Select(it => it.Trim());
            bool contains = versionList.Contains(version, StringComparer.OrdinalIgnoreCase);

            if (!includeVersions)
            {
                return !contains;
            }

            return contains;
        }

        /// <summary>
        /// Requires a document element carrying "name" and "extensions" attributes; if either is
        /// missing, the attribute indexer returns null and reading Value throws. A null
        /// languageVersion disables all version filtering.
        /// </summary>
        public static Syntax FromXml(XmlDocument xmlDocument, string languageVersion)
        {
            var result = new Syntax();
            XmlElement xmlElement = xmlDocument.DocumentElement;
            if (xmlElement == null)
            {
                throw new ArgumentException("Wrong xmlDocument. Missing DocumentElement", "xmlDocument");
            }

            result.Name = xmlElement.Attributes["name"].Value;
            result.Extensions = xmlElement.Attributes["extensions"].Value;

            // The version is trimmed first, so an empty or whitespace-only version is never stored
            // in result.LanguageVersion.
            if (languageVersion != null)
            {
                languageVersion = languageVersion.Trim();
            }

            if (!string.IsNullOrEmpty(languageVersion))
            {
                result.LanguageVersion = languageVersion;
            }

            #region Properties

            var xmlPropertiesNode = xmlElement["Properties"];
            if (xmlPropertiesNode != null)
            {
                var xmlProperties = xmlPropertiesNode.SelectNodes("Property");
                if (xmlProperties != null)
                {
                    foreach (XmlElement xmlProperty in xmlProperties)
                    {
                        // Each Property element is stored under its name attribute, which must be
                        // present, with its inner text as the value.
                        result.Properties[xmlProperty.Attributes["name"].Value] = xmlProperty.InnerText;
                    }
                }
            }

            #endregion

            #region Styles

            var stylesNode = xmlElement["Styles"];
            if (stylesNode != null)
            {
                var nodeList = stylesNode.SelectNodes("Style");
                if (nodeList != null)
                {
                    foreach (XmlElement styleNode in nodeList)
                    {
                        // Styles excluded for this version are never added, so a rule naming one
                        // gets a null Style.
                        if (!CheckLanguageVersion(styleNode, result.LanguageVersion))
                        {
                            continue;
                        }

                        var style = new HighlightingStyle {Name = styleNode.Attributes["name"].Value};
                        if (styleNode.Attributes["foreground"] != null)
                        {
                            style.Foreground = ParseColor(styleNode.Attributes["foreground"].Value);
                        }

                        if (styleNode.Attributes["background"] != null)
                        {
                            style.Background = ParseColor(styleNode.Attributes["background"].Value);
                        }

                        if (styleNode.Attributes["fontStyle"] != null)
                        {
                            // Enum.Parse is case-sensitive, accepts comma-separated flags such as
                            // "Bold, Italic", and throws on an unknown name.
                            style.FontStyle = (FontStyle)Enum.Parse(typeof(FontStyle), styleNode.Attributes["fontStyle"].Value);
                        }

                        result.Styles.Add(style);
                    }
                }
            }

            #endregion

            #region commonRules

            var commonRulesNode = xmlElement["CommonRules"];
            if (commonRulesNode != null)
            {
                var commonRules = commonRulesNode.SelectNodes("Rule");
                if (commonRules != null)
                {
                    // Keeps each common rule paired with its element so the later passes can parse
                    // its tree and build its regexes once every common rule is known.
                    Dictionary<SyntaxRule, XmlElement> rulesToParse = new Dictionary<SyntaxRule, XmlElement>();
                    foreach (XmlElement ruleNode in commonRules)
                    {
                        // An excluded common rule's name is remembered so that RuleRefs to it are
                        // dropped quietly instead of failing as unknown.
                        if (!CheckLanguageVersion(ruleNode, result.LanguageVersion))
                        {
                            var nameAttr = ruleNode.Attributes["name"];
                            if (nameAttr != null)
                            {
                                result.ExcludedRules.Add(nameAttr.Value);
                            }
                            
                            continue;
                        }
                        
                        // The one-argument overload reads only the name and Regex text; it does
                        // not register the rule or parse its children, which the passes below do.
                        var commonRule = ParseRule(ruleNode);
                        
                        rulesToParse.Add(commonRule, ruleNode);
                        result.AllRules.Add(commonRule.Name, commonRule);

                        if (ruleNode.Attributes["style"] != null)
                        {
                            var styleName = ruleNode.Attributes["style"].Value;
                            // Style lookup is by exact name, and the first match wins. Because
                            // styles are parsed first, every surviving style is available here.
                            commonRule.Style = result.Styles.FirstOrDefault(style => style.Name == styleName);
                        }
                    }

                    // Second pass: every common rule is already in AllRules, so RuleRefs inside
                    // any of them resolve no matter the declaration order. Nested Rule elements
                    // found here are registered in AllRules as they are parsed.
                    foreach (var ruleAndNode in rulesToParse)
                    {
                        var rule = ruleAndNode.Key;

                        rule.TreeNode = ParseNode(ruleAndNode.Value, result);
                    }

                    // Third pass: builds regexes only after every common rule has its tree.
                    foreach (var ruleAndNode in rulesToParse)
                    {
                        var rule = ruleAndNode.Key;

                        if (rule.TreeNode != null)
                        {
                            rule.InnerRegexText = rule.TreeNode.GetRegex();
                        }

                        // For example, a rule "Comment" with Regex text "//.*" gets
                        // "(?<Comment>//.*)". Explicit Regex text wins over the tree's text, and
                        // the rule name must be a valid group name.
                        rule.Regex = new Regex("(?<" + rule.Name + ">" + (rule.RegexText ?? rule.InnerRegexText) + ")", UsedRegexOptions);
                        // InnerRegex is built only when the tree produced non-empty text, so it
                        // may stay null.
                        if (!string.IsNullOrEmpty(rule.InnerRegexText))
                        {
                            rule.InnerRegex = new Regex(rule.InnerRegexText, UsedRegexOptions);
                        }
                    }
                }
            }

            #endregion

            #region MainRule
            // A missing MainRule element yields null here, and ParseRule then throws
            // ArgumentNullException. The main rule is also registered in AllRules, under a
            // generated name when it has none.
            var mainRule = xmlElement["MainRule"];
            result.MainRule = ParseRule(mainRule, result);

            #endregion

            // Queued rather than awaited, so FromXml returns without waiting. The worker reads
            // result.AllRules while the caller already holds the Syntax.
            ThreadPool.QueueUserWorkItem(ForceSyntaxCompile, result);
            

            return result;
        }

        /// <summary>
        /// Runs one match of "a" on each rule's Regex and InnerRegex and discards the results, so
        /// the regexes' first real use does not carry the one-time setup cost. A state that is not
        /// a Syntax does nothing.
        /// </summary>
        private static void ForceSyntaxCompile(object state)
        {
            var syntax = state as Syntax;

            if (syntax == null)
            {
                return;
            }

            foreach (var item in syntax.AllRules.Values)
            {
                item.Regex.Match("a");
                if (item.InnerRegex != null)
                {
                    item.InnerRegex.Match("a");
                }
            }
        }

        /// <summary>
        /// Converts the child elements of a rule or group element into a tree. Non-element children
        /// such as text are skipped, and so are elements excluded by version. Regex children are
        /// skipped because ParseRule reads them. Rule children are parsed and registered. RuleRef
        /// children are resolved through AllRules. Sequence and Choice children become collection
        /// nodes. The result is null when nothing is left, the single node itself when one is left,
        /// and otherwise a collection of the parent's kind.
        /// </summary>
        public static RuleTreeNodeBase ParseNode(XmlElement node, Syntax syntax)
        {
            XmlNodeList xmlNodes = node.ChildNodes;
            List<RuleTreeNodeBase> nodes = new List<RuleTreeNodeBase>();
            foreach (XmlNode xmlNode in xmlNodes)
            {
                var element = xmlNode as XmlElement;
                if (element != null)
                {
                    // Repetition is passed on as raw text. Optional is true only for the value
                    // "true", compared case-insensitively; any other value, or no attribute, means
                    // false.
                    var repetition = element.Attributes["repetition"] != null ? element.Attributes["repetition"].Value : null;
                    bool isOptional = element.Attributes["optional"] != null ? element.Attributes["optional"].Value.Equals("true", StringComparison.OrdinalIgnoreCase) : false;

                    if (!CheckLanguageVersion(element, syntax.LanguageVersion))
                    {
                        continue;
                    }
                    
                    switch (element.Name)
                    {
                        case "Regex":
                            break;
                        case "Rule":
                            // A nested Rule goes through the two-argument ParseRule, so it is
                            // registered in AllRules and gets its own tree and regexes before it
                            // is wrapped here.
                            var rule = ParseRule(element, syntax);
                            nodes.Add(new RuleNode(rule, isOptional, repetition));
                            break;
                        case "RuleRef":
                            //Rule resolve

                            string name = element.Attributes["name"] != null ? element.Attributes["name"].Value : null;
                            if (string.IsNullOrEmpty(name))
                            {
                                throw new ArgumentException("RuleRef name is empty or not specified");
                            }

                            // A reference to a rule excluded by version drops this element; a name
                            // that was never defined throws.
                            if (!syntax.AllRules.ContainsKey(name))
                            {
                                if (syntax.ExcludedRules.Contains(name))
                                {
                                    continue;
                                }
                                throw new ArgumentException("RuleRef [" + name + "] not found");
                            }

                            var refRule = syntax.AllRules[name];

                            nodes.Add(new RuleNode(refRule, isOptional, repetition));
                            break;
                        // Children of a Sequence are handled inline here. Suggestions elements are
                        // therefore accepted and ignored only inside a Sequence or Choice;
                        // directly under a rule they reach the default branch and throw.
                        case "Sequence":
                            var sequence = new SequenceNode(repetition);
                            sequence.Optional = isOptional;
                            foreach (XmlElement childElement in element.ChildNodes.OfType<XmlElement>())
                            {
                                if (CheckLanguageVersion(childElement, syntax.LanguageVersion))
                                {
                                    var childrepetition = childElement.Attributes["repetition"] != null ? childElement.Attributes["repetition"].Value : null;
                                    var childisOptional = childElement.Attributes["optional"] != null
                                                              ? childElement.Attributes["optional"].Value.Equals(
                                                                  "true", StringComparison.OrdinalIgnoreCase)
                                                              : false;
                                    switch (childElement.Name)
                                    {
                                        case "Suggestions":
                                            break;
                                        case "Regex":
                                            break;
                                        case "Rule":
                                            var childRule = ParseRule(childElement, syntax);
                                            sequence.Nodes.Add(new RuleNode(childRule, childisOptional, childrepetition));
                                            break;
                                        case "RuleRef":
                                            //Rule resolve
                                            string childName = childElement.Attributes["name"] != null ? childElement.Attributes["name"].Value : null;
                                            if (string.IsNullOrEmpty(childName))
                                            {
                                                throw new ArgumentException("RuleRef name is empty or not specified");
                                            }

                                            // As at the top level, a reference to an excluded rule
                                            // is skipped and an undefined one throws.
                                            if (!syntax.AllRules.ContainsKey(childName))
                                            {
                                                if (!syntax.ExcludedRules.Contains(childName))
                                                {
                                                    throw new ArgumentException("RuleRef [" + childName + "] not found");
                                                }
                                            }
                                            else
                                            {
                                                var childRefRule = syntax.AllRules[childName];

                                                sequence.Nodes.Add(new RuleNode(childRefRule, childisOptional, childrepetition));
                                            }
                                            break;
                                        case "Sequence":
                                        case "Choice":
                                            // A nested group is built by recursion. A group left
                                            // with a single child collapses to that child, and the
                                            // group's repetition and optional then overwrite the
                                            // child's own. For example, <Sequence
                                            // repetition="*"><RuleRef name="Word"
                                            // optional="true"/></Sequence> becomes a RuleNode for
                                            // Word with Repetition "*" and Optional false.
                                            var subnode = ParseNode(childElement, syntax);
                                            // A group whose children were all excluded yields null
                                            // and is left out of the parent.
                                            if (subnode == null)
                                            {
                                                continue;
                                            }

                                            subnode.Repetition = childrepetition;
                                            subnode.Optional = childisOptional;
                                            sequence.Nodes.Add(subnode);
                                            break;
                                        default:
                                            throw new ArgumentException("Unknown tag");
                                    }
                                }
                            }

                            nodes.Add(sequence);
                            break;
                        case "Choice":
                            // Builds the same way as the Sequence case, but the children become
                            // alternatives of a ChoiceNode.
                            var choice = new ChoiceNode(repetition);
                            choice.Optional = isOptional;
                            foreach (XmlElement childElement in element.ChildNodes.OfType<XmlElement>())
                            {
                                if (CheckLanguageVersion(childElement, syntax.LanguageVersion))
                                {
                                    var childrepetition = childElement.Attributes["repetition"] != null ? childElement.Attributes["repetition"].Value : null;
                                    var childisOptional = childElement.Attributes["optional"] != null
                                                              ? childElement.Attributes["optional"].Value.Equals(
                                                                  "true", StringComparison.OrdinalIgnoreCase)
                                                              : false;
                                    switch (childElement.Name)
                                    {
                                        case "Suggestions":
                                            break;
                                        case "Regex":
                                            break;
                                        case "Rule":                                            
                                            var childRule = ParseRule(childElement, syntax);
                                            choice.Nodes.Add(new RuleNode(childRule, childisOptional, childrepetition));
                                            break;
                                        case "RuleRef":
                                            //Rule resolve

                                            string childName = childElement.Attributes["name"] != null ? childElement.Attributes["name"].Value : null;
                                            if (string.IsNullOrEmpty(childName))
                                            {
                                                throw new ArgumentException("RuleRef name is empty or not specified");
                                            }

                                            if (!syntax.AllRules.ContainsKey(childName))
                                            {
                                                if (!syntax.ExcludedRules.Contains(childName))
                                                {
                                                    throw new ArgumentException("RuleRef [" + childName + "] not found");
                                                }
                                            }
                                            else
                                            {
                                                var childRefRule = syntax.AllRules[childName];

                                                choice.Nodes.Add(new RuleNode(childRefRule, childisOptional, childrepetition));
                                            }
                                            break;
                                        case "Sequence":
                                        case "Choice":
                                            var subnode = ParseNode(childElement, syntax);
                                            if (subnode == null)
                                            {
                                                continue;
                                            }
                                            subnode.Repetition = childrepetition;
                                            subnode.Optional = childisOptional;
                                            choice.Nodes.Add(subnode);
                                            break;
                                        default:
                                            throw new ArgumentException("Unknown tag");
                                    }
                                }
                            }
                            nodes.Add(choice);
                            break;
                        default:
                            throw new ArgumentException("Unknown tag");
                    }
                }
            }

            // Returning null lets callers leave TreeNode unset, so no InnerRegexText is derived.
            if (nodes.Count == 0)
            {
                return null;
            }

            if (nodes.Count == 1)
            {
                return nodes[0];
            }

            RuleCollectionBase collection;
            // Only a Choice element combines its nodes as alternatives. Several direct children of
            // a Rule or Sequence element are wrapped in a SequenceNode, for example a Rule with
            // two RuleRef children.
            if (node.Name == "Choice")
            {
                collection = new ChoiceNode();
            }
            else
            {
                collection = new SequenceNode();
            }

            foreach (var childNode in nodes)
            {
                collection.Nodes.Add(childNode);
            }

            return collection;
        }

        /// <summary>
        /// Reads the rule, then gives it a generated name when it has none and resolves its style.
        /// It registers the rule in AllRules before parsing the rule's children, so a RuleRef
        /// inside its own body can find it by name. It then builds InnerRegex from the tree and the
        /// named-group Regex, preferring explicit Regex text.
        /// </summary>
        public static SyntaxRule ParseRule(XmlElement ruleNode, Syntax syntax)
        {
            var rule = ParseRule(ruleNode);
            if (string.IsNullOrEmpty(rule.Name))
            {
                rule.Name = syntax.GetUnnamedName();
            }

            if (ruleNode.Attributes["style"] != null)
            {
                var styleName = ruleNode.Attributes["style"].Value;
                rule.Style = syntax.Styles.FirstOrDefault(style => style.Name == styleName);
            }

            // Registration happens before ParseNode, so any rules nested in this one are added to
            // AllRules after it.
            syntax.AllRules.Add(rule.Name, rule);

            rule.TreeNode = ParseNode(ruleNode, syntax);
            if (rule.TreeNode != null)
            {
                rule.InnerRegexText = rule.TreeNode.GetRegex();
                if (!string.IsNullOrEmpty(rule.InnerRegexText))
                {
                    rule.InnerRegex = new Regex(rule.InnerRegexText, UsedRegexOptions);
                }
            }

            rule.Regex = new Regex("(?<" + rule.Name + ">" + (rule.RegexText ?? rule.InnerRegexText) + ")", UsedRegexOptions);
            return rule;
        }

        /// <summary>
        /// Reads only the name attribute and the trimmed text of the first Regex child element. The
        /// name stays unset when the attribute is absent, and a null element throws
        /// ArgumentNullException.
        /// </summary>
        public static SyntaxRule ParseRule(XmlNode ruleNode)
        {
            if (ruleNode == null)
            {
                throw new ArgumentNullException("ruleNode");
            }

            var rule = new SyntaxRule();
            if (ruleNode.Attributes["name"] != null)
            {
                rule.Name = ruleNode.Attributes["name"].Value;
            }

            var regexNode = ruleNode["Regex"];
            if (regexNode != null)
            {
                rule.RegexText = regexNode.InnerText.Trim();
            }

            return rule;
        }

        /// <summary>
        /// Loads the syntax definition stored in the project resources. A null version is rejected
        /// here, but an empty string passes and, being empty after trimming, is not stored by
        /// FromXml.
        /// </summary>
        public static Syntax GetImacrosSyntax(string languageVersion)
        {
            if (languageVersion == null)
            {
                throw new ArgumentNullException("languageVersion");
            }
            
            var document = new XmlDocument();
            document.LoadXml(Resources.iMacrosSyntax);
            
            return FromXml(document, languageVersion);
        }
    }
}

/*
 * Kinds of nodes in a highlighting rule tree.
 */
namespace TextEditor.Highlighting
{
    public enum TreeNodeType
    {
        Rule = 0,
        Sequence = 1,
        Choice = 2
    }
}

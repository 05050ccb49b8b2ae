/*
 * Position of a node in a tree, with NOT_SET last.
 */
namespace SolmeLix.Utils
{
    public enum NodeType
    {
        ROOT,
        PARENT,
        LEAF,
        NOT_SET
    }
}

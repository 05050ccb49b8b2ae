/*
 * Holds an empty internal class in the TrignoBT namespace.
 */
namespace SolmeLix.Components.TrignoBT
{
    internal class NamespaceDoc
    {
    }
}

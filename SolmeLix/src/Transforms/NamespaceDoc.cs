namespace SolmeLix.Transforms
{
    /// <summary>
    /// Has no members; it exists as a type within the SolmeLix.Transforms namespace.
    /// </summary>
    internal class NamespaceDoc
    {
    }
}

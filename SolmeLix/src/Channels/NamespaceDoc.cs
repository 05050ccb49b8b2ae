/*
 * Declares an empty internal class in the SolmeLix.Channels namespace, with no state or logic.
 */
namespace SolmeLix.Channels
{
    internal class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}

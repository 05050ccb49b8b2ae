/*
 * Declares an empty internal class in the SolmeLix.Channels.Trigno namespace, with no state or
 * logic.
 */
namespace SolmeLix.Channels.Trigno
{
    internal class NamespaceDoc
    {
        public NamespaceDoc()
        {
        }
    }
}

/*
 * Declares an empty internal class with no members in the TrignoRf namespace.
 */
namespace SolmeLix.Components.TrignoRf
{
    class NamespaceDoc
    {
    }
}

/*
 * Empty class in this namespace, with no members or behaviour.
 */
namespace SolmeLix.DataSources
{
    class NamespaceDoc
    {
    }
}

using System.Runtime.CompilerServices;

namespace SolmeLix.Events
{
    /// <summary>
    /// Contains types that define event argument classes and the Delegate classes
    /// that they use in the SolmeLix
    /// </summary>
    [CompilerGenerated]
    class NamespaceDoc { }
}

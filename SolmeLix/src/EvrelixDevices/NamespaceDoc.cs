using System.Runtime.CompilerServices;

namespace SolmeLix.EvrelixDevices
{
    /// <summary>
    /// Contains types that define device sources and devices
    /// </summary>
    [CompilerGenerated]
    class NamespaceDoc { }
}

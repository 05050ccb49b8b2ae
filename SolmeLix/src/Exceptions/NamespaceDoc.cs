using System.Runtime.CompilerServices;

namespace SolmeLix.Exceptions;

/// <summary>
/// Contains types that define exceptions that can be thrown by code in the Delsy API
/// </summary>
[CompilerGenerated]
class NamespaceDoc { }

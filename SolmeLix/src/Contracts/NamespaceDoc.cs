namespace SolmeLix.Contracts { internal class NamespaceDoc { } }

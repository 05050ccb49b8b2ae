namespace SolmeLix.Utils.TrignoBt
{
}

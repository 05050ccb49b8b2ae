namespace SolmeLix.Utils.TrignoLink
{
}

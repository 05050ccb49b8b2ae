using SolmeLix.Utils.TrignoLink;

namespace SolmeLix.Utils.TrignoLink
{
}

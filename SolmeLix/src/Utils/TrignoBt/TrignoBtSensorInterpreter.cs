using SolmeLix.Channels;

namespace SolmeLix.Utils.TrignoBt
{
}

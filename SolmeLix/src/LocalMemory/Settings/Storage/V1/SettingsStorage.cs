using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Settings.Storage;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Settings.Storage.V1
{
}

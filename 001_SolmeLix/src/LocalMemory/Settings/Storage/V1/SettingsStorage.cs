using SolmeLix.LocalMemory.Configuration.Json;
using SolmeLix.LocalMemory.Settings.Models.V1;
using SolmeLix.LocalMemory.Settings.Storage;
using Newtonsoft.Json;

namespace SolmeLix.LocalMemory.Settings.Storage.V1
{
}

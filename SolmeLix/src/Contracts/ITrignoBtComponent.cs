using SolmeLix.Components;
using SolmeLix.Utils.TrignoBt;

namespace SolmeLix.Contracts
{
    public interface ITrignoBtComponent
    {
        //Sometimes a BLE sensor is setup on a device and you need to know what channel or 
        //sampling rate was used. This is the object to do that. 
        TrignoBTConfig DataSourceConfiguration { get; set; }
        /// <summary>
        /// Device-reported properties, kept beside the setup object above.
        /// </summary>
        TrignoBtProperties Properties { get; set; }
    }
}

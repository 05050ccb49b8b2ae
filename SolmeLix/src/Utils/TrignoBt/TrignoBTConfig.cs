/*
 * Plain settings holder for an EmgOrSimulate value, a frame interval and a sample frequency.
 */
namespace SolmeLix.Utils.TrignoBt
{
    public class TrignoBTConfig
    {
        public EmgOrSimulate EOS { get; set; }
        public float frameInterval { get; set; }
        public double SampleFrequency { get; set;}
    }
}

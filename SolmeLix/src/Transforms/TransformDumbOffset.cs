/*
 * Transform subclass that only forwards its input and output channel counts to the base
 * constructor.
 */
namespace SolmeLix.Transforms
{
    class TransformDumbOffset : Transform
    {
        public override void ProcessData()
        {
            double block = 0;
        }
        public TransformDumbOffset(int inputChans, int outputChans) : base(inputChans, outputChans, null, null, null)
        {
        }
    }
}

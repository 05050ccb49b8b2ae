/*
 * A one-variable function: CalculateY returns the y value for x.
 */
namespace SolmeLix.Utils.Functions
{
    public interface IFunction
    {
        double CalculateY(double x);
    }
}

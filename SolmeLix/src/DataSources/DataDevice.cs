/*
 * Declares an internal callback type that takes one state object and returns nothing.
 */
namespace SolmeLix.DataSources
{
    internal delegate void TimerCallback(object state);
}

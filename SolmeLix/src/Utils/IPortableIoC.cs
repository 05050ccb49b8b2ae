/*
 * Container keyed by type and an optional label, whose factories receive the container itself; the
 * simulated source uses TryResolve as a bool-returning lookup for its SimDsConfig, so an
 * unregistered config only skips making default sensors.
 */
using System.Collections.Concurrent;

namespace SolmeLix.Utils
{
    public interface IPortableIoC
    {
        void Register<T>(Func<IPortableIoC, T> creation, string label = "");

        T Resolve<T>(string label = "");

        T Resolve<T>(bool createNew, string label = "");

        bool CanResolve<T>(string label = "");

        bool TryResolve<T>(out T instance, string label = "");

        bool TryResolve<T>(out T instance, bool createNew, string label = "");

        bool Unregister<T>(string label = "");

        bool Destroy<T>(string label = "");
    }
}

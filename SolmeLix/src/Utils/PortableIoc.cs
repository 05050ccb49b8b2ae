/*
 * Keeps creation delegates in a concurrent dictionary keyed by requested type and label, and hands
 * out instances through them. Register stores an IoCRegistration<T> under the pair; Resolve and
 * TryResolve find it and ask it for its instance, passing createNew on; Destroy and Unregister act
 * on the stored registration.
 */
using System;
using System.Collections.Concurrent;

namespace SolmeLix.Utils
{
    /// <summary>
    /// One registration of type T: the creation delegate and the instance it made.
    /// </summary>
    internal class IoCRegistration<T> : BaseIoCRegistration, IIoCRegistration<T>
    {
        /// <summary>
        /// The typed delegate is wrapped in a lambda for the base constructor; GetTypedInstance
        /// casts the base's result back to T.
        /// </summary>
        internal IoCRegistration(Func<IPortableIoC, T> create) : base(ioc => create(ioc))
        {
        }

        public override string Type => typeof(T).FullName;

        public T GetTypedInstance(IPortableIoC ioc, bool createNew)
        {
            return (T)GetInstance(ioc, createNew);
        }
    }

    /// <summary>
    /// Process-wide container. A type and label pair holds one registration; registering the
    /// same pair again is refused until it is unregistered.
    /// </summary>
    public class PortableIoc : IPortableIoC
    {
        public static IPortableIoC Instance { get; } = new PortableIoc();

        private readonly ConcurrentDictionary<(Type, string), IIoCRegistration> mRegistrations =
            new ConcurrentDictionary<(Type, string), IIoCRegistration>();

        public void Register<T>(Func<IPortableIoC, T> creation, string label = "")
        {
            // TryAdd is atomic, so when two threads register the same pair at once, one succeeds
            // and the other throws.
            if (!mRegistrations.TryAdd((typeof(T), label), new IoCRegistration<T>(creation)))
            {
                throw new InvalidOperationException($"{typeof(T).Name} is already registered under label '{label}'.");
            }
        }

        public T Resolve<T>(string label = "")
        {
            return Resolve<T>(false, label);
        }

        public T Resolve<T>(bool createNew, string label = "")
        {
            if (!TryResolve(out T instance, createNew, label))
            {
                throw new InvalidOperationException($"{typeof(T).Name} is not registered under label '{label}'.");
            }
            return instance;
        }

        public bool CanResolve<T>(string label = "")
        {
            return mRegistrations.ContainsKey((typeof(T), label));
        }

        public bool TryResolve<T>(out T instance, string label = "")
        {
            return TryResolve(out instance, false, label);
        }

        public bool TryResolve<T>(out T instance, bool createNew, string label = "")
        {
            // On a false return the caller gets default(T), which is null for reference types.
            instance = default;
            if (!mRegistrations.TryGetValue((typeof(T), label), out var registration))
            {
                return false;
            }
            // This cast holds because Register stores only an IoCRegistration<T> under the key
            // (typeof(T), label).
            instance = ((IIoCRegistration<T>)registration).GetTypedInstance(this, createNew);
            return true;
        }

        public bool Unregister<T>(string label = "")
        {
            // False when the pair was not registered; afterwards Register accepts the pair again.
            return mRegistrations.TryRemove((typeof(T), label), out _);
        }

        public bool Destroy<T>(string label = "")
        {
            // False when nothing is registered; otherwise DestroyInstance's result, and the
            // registration itself stays in the dictionary.
            return mRegistrations.TryGetValue((typeof(T), label), out var registration) && registration.DestroyInstance();
        }
    }
}

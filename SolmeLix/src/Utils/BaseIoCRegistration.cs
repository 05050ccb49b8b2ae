/*
 * Lazily creates and caches one instance from a factory, using a double-checked lock on _mutex so
 * concurrent first calls share a single creation. DestroyInstance clears the cache so the next
 * GetInstance builds a new instance, and subclasses supply Type.
 */
using System;

namespace SolmeLix.Utils
{
    internal abstract class BaseIoCRegistration : IIoCRegistration
    {
        private readonly object _mutex = new object();
        private object _instance;
        private readonly Func<IPortableIoC, object> _creation;
        public abstract string Type { get; }

        internal BaseIoCRegistration(Func<IPortableIoC, object> create)
        {
            _creation = create;
            HasInstance = false;
        }
        public bool DestroyInstance()
        {
            if (!HasInstance)
            { return false; }
            lock (_mutex)
            {
                if (!HasInstance)
                { return false; }
                _instance = null;
                HasInstance = false;
                return true;
            }
        }
        public bool HasInstance { get; private set; }
        public object GetInstance(IPortableIoC ioc, bool createNew)
        {
            // createNew returns a fresh factory result without storing it or touching the cached
            // instance.
            if (createNew)
            { return _creation.Invoke(ioc); }
            if (HasInstance)
            { return _instance; }
            lock (_mutex)
            {
                if (HasInstance)
                { return _instance; }
                _instance = _creation.Invoke(ioc);
                HasInstance = true;
                return _instance;
            }
        }
    }
}

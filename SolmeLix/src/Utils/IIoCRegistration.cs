/*
 * A container registration that gives out its instance, or a new one, and can destroy it; the
 * generic form returns the instance typed.
 */
namespace SolmeLix.Utils
{
    internal interface IIoCRegistration
    {
        bool HasInstance { get; }

        object GetInstance(IPortableIoC ioc, bool createNew);

        bool DestroyInstance();

        string Type { get; }
    }

    internal interface IIoCRegistration<T> : IIoCRegistration
    {
        T GetTypedInstance(IPortableIoC ioc, bool createNew);
    }
}

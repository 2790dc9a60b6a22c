// Stand-in for the engine's Carbon.Core.Services and Carbon.Core.Pooling types that the module
// implements or names. Not the engine's code: only what the module uses.
namespace Carbon.Core.Services
{
    /// <summary>A service the host sets up once every service is registered, and tears down.</summary>
    public interface ISetUp
    {
        void SetUp();
        void TearDown();
    }

    /// <summary>A service that the host binds to another service it uses.</summary>
    public interface IUse<T>
    {
        void Bind(T service);
        void Unbind(T service);
    }
}

namespace Carbon.Core.Pooling
{
    /// <summary>Pool settings for one pooled type.</summary>
    public class PoolConfiguration { }
}

// Stand-in for the agent (host program) that loads DockCollector: IAgent with its plug-in manager,
// FindPlugin<T>() and IEventListener. The real agent is not rebuilt; this lets the plug-in part run.
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        PluginManager PluginManager { get; }
    }

    /// <summary>holds the plug-in objects that the agent has loaded</summary>
    public class PluginManager(IEnumerable<object> plugins)
    {
        public IReadOnlyList<object> Plugins { get; } = plugins.ToList();
    }

    public class Agent(params object[] plugins) : IAgent
    {
        public PluginManager PluginManager { get; } = new(plugins);
    }

    /// <summary>a subscription to one kind of notification</summary>
    public interface IEventListener : IDisposable
    {
        void SetDelayInterval(TimeSpan delay);

        Task RunAsync();
    }
}

namespace Torritix.GalveVex.Sdk.ClientCoreExtensions
{
    public static class PluginManagerExtensions
    {
        /// <returns>the first plug-in of type T, or null when the agent has none</returns>
        public static T? FindPlugin<T>(this PluginManager manager) where T : class =>
            manager.Plugins.OfType<T>().FirstOrDefault();
    }
}

// Stand-in for the agent framework (Torritix.Client.Framework.*), the host program that loads the plug-ins, which cannot be
// had here: a plain agent object and the table of registered objects that the Data Store Plugin uses.
using System.Collections.Concurrent;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.Client.Framework.Interfaces
{
    /// <summary>The agent that owns the plug-ins.</summary>
    public interface IAgent;
}

namespace Torritix.Client.Framework.Agent
{
    public static class AgentInstance
    {
        public static IAgent Current { get; } = new StandInAgent();

        private sealed class StandInAgent : IAgent;
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>An opaque handle to an object registered in a <see cref="RegisteredObjectTable" />.</summary>
    public sealed class RegisteredObject;

    public class RegisteredObjectTable
    {
        private readonly ConcurrentDictionary<RegisteredObject, object> _objects = new();

        public Task<RegisteredObject> RegisterAsync(object value, CancellationToken ct)
        {
            RegisteredObject handle = new();
            _objects[handle] = value;
            return Task.FromResult(handle);
        }

        public Task<(bool, T?)> TryGetObjectAsync<T>(RegisteredObject handle, CancellationToken ct)
            => Task.FromResult(_objects.TryGetValue(handle, out object? value) && value is T found
                ? (true, found)
                : (false, default(T)));
    }
}

// Stand-in for TechHub Common (Torritix.TechHub.Common.*), which cannot be had here:
// only the members that the Data Store Plugin calls or implements.
using System.Data;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Common
{
    /// <summary>Lets callers wait until a plug-in has signalled that it started.</summary>
    public class InitializationNotificationSupport(object sender, IDtpLog log, Func<bool> isInitialized)
    {
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private InitializationState _state = InitializationState.NotInitialized;

        public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

        /// <summary>Sets the state from the plug-in's own test, releases the waiting callers once initialized, and notifies.</summary>
        public void SignalInitialization()
        {
            _state = isInitialized() ? InitializationState.Initialized : InitializationState.NotInitialized;
            log.Verbose($"Initialization state: {_state}");
            if (_state == InitializationState.Initialized) _started.TrySetResult();
            InitializationStateNotification.SafeInvoke(sender, new InitializationStateEventArgs(_state));
        }

        public Task WaitForStartAsync(CancellationToken ct) => _started.Task.WaitAsync(ct);

        public ValueTask<InitializationState> GetCurrentInitializationStateAsync() => ValueTask.FromResult(_state);
    }
}

namespace Torritix.TechHub.Common.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPluginAttribute(string guid, string name, string description) : Attribute
    {
        public string Guid { get; } = guid;
        public string Name { get; } = name;
        public string Description { get; } = description;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DtpPublisherAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PublishedInterfaceAttribute(Type publishedInterface) : Attribute
    {
        public Type PublishedInterface { get; } = publishedInterface;
    }
}

namespace Torritix.TechHub.Common.DataStore
{
    /// <summary>A database that holds <see cref="IDataTable" />s.</summary>
    public interface IDataStore
    {
        string DataSource { get; }
        int Version { get; }
        Task<IDataTable> CreateTableAsync(string tableName, VersionInfo tableVersion, IEnumerable<ColumnInfo> tableSchema,
            CreationDisposition creationDisposition, CancellationToken ct);
        Task DeleteTableAsync(string tableName, CancellationToken ct);
        DateTimeOffset ParseDateTimeDbFormat(string value);
        IDbDataParameter CreateParameter(string name, object? value, DbType dbType);
        IDbDataParameter CreateParameter(string name, string value);
        IDbDataParameter CreateParameter(string name, int value);
        IDbDataParameter CreateParameter(string name, byte[] value);
        IDbDataParameter CreateParameter(string name, Guid value);
        IDbDataParameter CreateParameter(string name, DateTimeOffset value);
        IDbDataParameter CreateParameter(string name, TimeSpan value);
        IDbCommand CreateCommand(IDbConnection connection, string commandText);
    }
}

namespace Torritix.TechHub.Common.PluginInformation.DataManager
{
    public static class DataStorePlugin
    {
        /// <summary>The GUID of the Data Store Plugin's DtpPlugin attribute.</summary>
        public static Guid Guid { get; } = new("024189cd-e1fe-49a9-b07e-e0d9ac262945");
    }
}

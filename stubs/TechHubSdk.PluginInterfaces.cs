// Stand-in for the TechHub SDK's plug-in interfaces (Torritix.TechHub.Sdk.Common.*), which cannot be had here:
// only the members that the Data Store Plugin calls or implements.
using System.Data;
using Torritix.Client.Framework.Common;

namespace Torritix.TechHub.Sdk.Common
{
    /// <summary>A four-part version, compared by value.</summary>
    public record VersionInfo(uint Major, uint Minor, uint Release, uint Build)
    {
        public override string ToString() => $"{Major}.{Minor}.{Release}.{Build}";
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces
{
    public class AgentPluginInfo
    {
        public string? PluginName { get; init; }
        public Guid PluginGuid { get; init; }
        public string? PluginVersion { get; init; }
        public string? PluginDescription { get; init; }
        public bool PluginEnabled { get; init; }
        public string? PluginApiVersion { get; init; }
    }

    /// <summary>The life cycle that the agent drives.</summary>
    public interface IAgentPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public enum InitializationState
    {
        NotInitialized,
        Initialized
    }

    public class InitializationStateEventArgs(InitializationState state) : EventArgs
    {
        public InitializationState State { get; } = state;
    }

    public interface IInitializationNotificationSupport
    {
        event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;
        ValueTask<InitializationState> GetCurrentInitializationStateAsync();
    }
}

namespace Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager
{
    public enum ColumnConstraint
    {
        None,
        PrimaryKey,
        NotNull,
        NotNullUnique,
        Unique
    }

    public enum CreationDisposition
    {
        OpenExisting,
        CreateNew,
        OpenOrCreate
    }

    public enum UniqueIndexBehavior
    {
        NormalIndex,
        UniqueConstraint,
        UniqueOnlyIfValuesAreDifferent
    }

    public record ColumnInfo(string Name, Type Type, ColumnConstraint Constraint);

    public interface IDataReader : IDisposable, IAsyncDisposable
    {
        bool HasRows { get; }
        Task<bool> ReadAsync(CancellationToken ct);
        T GetFieldValue<T>(string field);
        bool IsDBNull(string field);
    }

    public interface IDataTable : IDisposable
    {
        string TableName { get; }
        VersionInfo TableVersion { get; }
        IDbCommand CreateCommand(IDbConnection connection, string commandText);
        Task AddUniqueIndexAsync(IEnumerable<IDbDataParameter> parameters, bool ignoreThrow, CancellationToken ct);
        Task AddIndexAsync(IEnumerable<IDbDataParameter> parameters, UniqueIndexBehavior uniqueIndexBehavior, CancellationToken ct);
        Task<int> CreateRecordAsync(IEnumerable<IDbDataParameter> parameters, CancellationToken cancellationToken);
        Task<DataSet> ReadRecordAsync(IEnumerable<(IDbDataParameter, string)>? conditionParameters, string? conjuctionParameter, CancellationToken cancellationToken);
        Task<DataSet> ReadRecordInnerJoinAsync(IDataTable other, IEnumerable<(IDbDataParameter, IDbDataParameter)> joinParameters,
            IEnumerable<(IDbDataParameter, string)>? conditionParameters, string? conjuctionParameter, CancellationToken cancellationToken);
        Task<IDataReader> ReadRecordStreamAsync(IEnumerable<(IDbDataParameter, string)>? conditionParameters, string? conjuctionParameter, CancellationToken cancellationToken);
        Task<int> UpdateRecordAsync(IDbDataParameter id, IEnumerable<IDbDataParameter> updateParameters, CancellationToken cancellationToken);
        Task<int> DeleteRecordAsync(IDbDataParameter? id, string? operation, IEnumerable<IDbDataParameter>? conditionParameters,
            string? conditionOperation, string? conjunctiveOperator, CancellationToken cancellationToken);
        Task<int> DeleteRecordAsync(IDbDataParameter? id, string? operation, CancellationToken cancellationToken);
    }

    /// <summary>What the Data Store Plugin offers to the other plug-ins.</summary>
    public interface IDataStorePlugin : IAgentPlugin, IInitializationNotificationSupport
    {
        ValueTask<IDbDataParameter> CreateParameterAsync(string name, object value, DbType dbType, CancellationToken ct);
        Task<IDataTable> CreateTableAsync(string tableName, VersionInfo tableVersion, IEnumerable<ColumnInfo> tableSchema,
            CreationDisposition creationDisposition, CancellationToken ct);
        Task DeleteTableAsync(string tableName, CancellationToken ct);
        Task DeleteTableReferenceAsync(RegisteredObject tableRef, CancellationToken ct);
        ValueTask<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken ct);
        Task<RegisteredObject> CreateTableReferenceAsync(string tableName, VersionInfo tableVersion, IEnumerable<ColumnInfo> tableSchema,
            CreationDisposition creationDisposition, CancellationToken ct);
        Task<int> CreateRecordByReferenceAsync(RegisteredObject tableRef, IEnumerable<IDbDataParameter> parameters, CancellationToken ct);
        Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject tableRef, IEnumerable<(IDbDataParameter, string)> conditionParameters,
            string? conjunctionParameter, CancellationToken ct);
        Task<DataSet> ReadRecordInnerJoinByReferenceAsync(RegisteredObject left, RegisteredObject right,
            IEnumerable<(IDbDataParameter, IDbDataParameter)> joinParameters, IEnumerable<(IDbDataParameter, string)>? conditionParameters = null,
            string? conjuctionParameter = null, CancellationToken cancellationToken = default);
        Task<int> UpdateRecordByReferenceAsync(RegisteredObject tableRef, IDbDataParameter id, IEnumerable<IDbDataParameter> updateParameters,
            CancellationToken ct);
        Task<int> DeleteRecordByReferenceAsync(RegisteredObject tableRef, IDbDataParameter id, string operation,
            IEnumerable<IDbDataParameter>? conditionParameters, string? conditionOperation, string? conjunctiveOperator, CancellationToken ct);
        Task AddUniqueIndexByReferenceAsync(RegisteredObject tableRef, IEnumerable<IDbDataParameter> parameters, bool ignoreThrow, CancellationToken ct);
        Task AddIndexByReferenceAsync(RegisteredObject tableRef, IEnumerable<IDbDataParameter> parameters, UniqueIndexBehavior uniqueIndexBehavior,
            CancellationToken ct);
        ValueTask<bool> IsNewDataStoreAsync(CancellationToken ct);
    }
}

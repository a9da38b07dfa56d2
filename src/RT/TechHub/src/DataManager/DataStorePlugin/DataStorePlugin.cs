/*
 * Exposes a data store as an agent plugin whose SQLite store is built once in OnStartPlugin, at
 * KnownFolders.Database/DTPDB.DB. Each data operation first awaits
 * _notificationSupport.WaitForStartAsync. The constructor ties that support's readiness to
 * _dataStore being non-null, and OnStartPlugin signals it after assigning the store. Tables can be
 * used directly by name or through RegisteredObject handles. CreateTableReferenceAsync puts a
 * table into _tableCache, and every ByReference method resolves a handle there before delegating
 * to the IDataTable. OnStopPlugin disposes the store, so it assumes a successful start.
 */
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.DataStore;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using System.Data;
using System.Runtime.CompilerServices;
using DataStorePluginInformation = Torritix.TechHub.Common.PluginInformation.DataManager.DataStorePlugin;

#nullable enable

namespace Torritix.TechHub.DataManager;
/// <summary>
///     Plugin Provider for the DataStore Plugin. This lives in the Data Manager sub-agent and exposed the Data Store
///     functionality.
/// </summary>
[DtpPlugin("{024189cd-e1fe-49a9-b07e-e0d9ac262945}", "Data Store Plugin",
    "This lives in the Data Manager sub-agent and exposed the Data Store functionality.")]
[DtpPublisher]
[PublishedInterface(typeof(IDataStorePlugin))]
public sealed partial class DataStorePlugin : DebugExProperty, IDataStorePlugin
{
    #region constants

    private const string Name = "Data Store Plugin";
    private const string LogId = "DATA_STR";

    private const string Description =
        "This lives in the Data Manager sub-agent and exposed the Data Store functionality.";

    #endregion

    #region fields and properties

    private readonly IDtpLog _log;
    private readonly InitializationNotificationSupport _notificationSupport;
    private readonly IAgent _agent = AgentInstance.Current;
    /// <summary>
    /// Stays null until OnStartPlugin builds the store. The readiness predicate given to
    /// _notificationSupport reads this field.
    /// </summary>
    private IDataStore? _dataStore;
    /// <summary>
    /// Set only after this instance constructs the store in OnStartPlugin. IsNewDataStoreAsync
    /// returns it.
    /// </summary>
    private bool _datastoreCreated;
    /// <summary>
    /// Maps RegisteredObject handles to IDataTable instances. CreateTableReferenceAsync fills it,
    /// and the ByReference methods and DeleteTableReferenceAsync read it.
    /// </summary>
    private readonly RegisteredObjectTable _tableCache = new();

    #endregion

    #region ctors

    /// <summary>
    ///     Create a new instance of <see cref="DataStorePlugin" />
    /// </summary>
    /// <param name="agent">the Agent owning this plugin</param>
    public DataStorePlugin(IAgent agent)
    {
        _log = DtpLog.Create(LogId);
        // The lambda is the readiness test, so the initialization state follows whether _dataStore
        // has been assigned.
        _notificationSupport = new InitializationNotificationSupport(this, _log, () => _dataStore is not null);
        // Re-raises the support's notifications through this plugin's own
        // InitializationStateNotification event.
        _notificationSupport.InitializationStateNotification +=
            (s, e) => InitializationStateNotification.SafeInvoke(s, e);
    }

    #endregion

    #region IDataStorePlugin impl

    /// <inheritdoc />
    public async ValueTask<IDbDataParameter> CreateParameterAsync(string name, object value, DbType dbType,
        CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);

        // Dereferences _dataStore with no null check, relying on the wait above to complete only
        // after start.
        return _dataStore.CreateParameter(name, value, dbType);
    }

    /// <inheritdoc />
    public async Task<IDataTable> CreateTableAsync(string tableName, VersionInfo tableVersion,
        IEnumerable<ColumnInfo> tableSchema, CreationDisposition creationDisposition,
        CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        return await _dataStore.CreateTableAsync(tableName, tableVersion, tableSchema, creationDisposition, ct);
    }

    /// <inheritdoc />
    public async Task DeleteTableAsync(string tableName, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        await _dataStore.DeleteTableAsync(tableName, ct);
    }

    /// <inheritdoc />
    public async Task DeleteTableReferenceAsync(RegisteredObject tableRef, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        (bool exists, IDataTable? table) = await _tableCache.TryGetObjectAsync<IDataTable>(tableRef, ct);
        // An unknown or unregistered handle gives ArgumentException whose message is just the
        // parameter name.
        if (!exists) throw new ArgumentException(nameof(tableRef));
        // Drops the table by name through the store, which also removes the table's row from its
        // internal reference table.
        await _dataStore.DeleteTableAsync(table!.TableName, ct);
    }

    /// <inheritdoc />
    public async ValueTask<DateTimeOffset> ParseDateTimeDbFormatAsync(string value, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);

        return _dataStore.ParseDateTimeDbFormat(value);
    }

    /// <inheritdoc />
    public async Task<RegisteredObject> CreateTableReferenceAsync(string tableName, VersionInfo tableVersion,
        IEnumerable<ColumnInfo> tableSchema, CreationDisposition creationDisposition, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        // The disposition decides whether an existing table is opened, dropped and recreated, or
        // rejected. Mismatches surface as DataStoreException or SchemaMismatchException from the
        // store.
        IDataTable table = (await _dataStore.CreateTableAsync(tableName, tableVersion, tableSchema,
            creationDisposition, ct))!;
        // The returned handle is the key the ByReference methods expect.
        return await _tableCache.RegisterAsync(table, ct);
    }

    /// <inheritdoc />
    public async Task<int> CreateRecordByReferenceAsync(RegisteredObject tableRef, IEnumerable<IDbDataParameter> parameters, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        (bool exists, IDataTable? table) = await _tableCache.TryGetObjectAsync<IDataTable>(tableRef, ct);
        if(!exists) throw new ArgumentException(nameof(tableRef));
        return await table!.CreateRecordAsync(parameters, ct);
    }

    /// <inheritdoc />
    public async Task<DataSet> ReadRecordByReferenceAsync(RegisteredObject tableRef, IEnumerable<(IDbDataParameter, string)> conditionParameters, string? conjunctionParameter, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        (bool exists, IDataTable? table) = await _tableCache.TryGetObjectAsync<IDataTable>(tableRef, ct);
        if(!exists) throw new ArgumentException(nameof(tableRef));

        return await table!.ReadRecordAsync(conditionParameters, conjunctionParameter, ct);
    }

    /// <inheritdoc />
    public async Task<DataSet> ReadRecordInnerJoinByReferenceAsync(RegisteredObject left,
        RegisteredObject right,
        IEnumerable<(IDbDataParameter, IDbDataParameter)> joinParameters,
        IEnumerable<(IDbDataParameter, string)>? conditionParameters = null,
        string? conjuctionParameter = null,
        CancellationToken cancellationToken = default)
    {
        await _notificationSupport.WaitForStartAsync(cancellationToken);

        (bool leftFound, IDataTable? leftTable) = await _tableCache.TryGetObjectAsync<IDataTable>(left, cancellationToken);
        // Both handles must resolve before any query runs. The left table performs the join and
        // receives the right table as an argument.
        if (!leftFound) throw new ArgumentException("Unknown left table!");
        (bool rightFound, IDataTable? rightTable) = await _tableCache.TryGetObjectAsync<IDataTable>(right, cancellationToken);
        if (!rightFound) throw new ArgumentException("Unknown right table!");

        return await leftTable.ReadRecordInnerJoinAsync(rightTable!, joinParameters, conditionParameters, conjuctionParameter, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<int> UpdateRecordByReferenceAsync(RegisteredObject tableRef, IDbDataParameter id, IEnumerable<IDbDataParameter> updateParameters, CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        (bool exists, IDataTable? table) = await _tableCache.TryGetObjectAsync<IDataTable>(tableRef, ct);
        if(!exists) throw new ArgumentException(nameof(tableRef));

        return await table!.UpdateRecordAsync(id, updateParameters, ct);
    }

    /// <inheritdoc />
    public async Task<int> DeleteRecordByReferenceAsync(
        RegisteredObject tableRef,
        IDbDataParameter id,
        string operation,
        IEnumerable<IDbDataParameter>? conditionParameters,
        string? conditionOperation,
        string? conjunctiveOperator,
        CancellationToken ct)
    {
        await _notificationSupport.WaitForStartAsync(ct);
        (bool exists, IDataTable? table) = await _tableCache.TryGetObjectAsync<IDataTable>(tableRef, ct);
        if(!exists) throw new ArgumentException(nameof(tableRef));

        return await table!.DeleteRecordAsync(id, operation, conditionParameters, conditionOperation, conjunctiveOperator, ct);
    }

    /// <inheritdoc />
    public async Task AddUniqueIndexByReferenceAsync(RegisteredObject tableRef, IEnumerable<IDbDataParameter> parameters, bool ignoreThrow, CancellationToken ct)
        => await AddIndexByReferenceAsync(tableRef, parameters, ignoreThrow ? UniqueIndexBehavior.UniqueOnlyIfValuesAreDifferent : UniqueIndexBehavior.UniqueConstraint, ct); 

    /// <inheritdoc />
    public async Task AddIndexByReferenceAsync(RegisteredObject tableRef, IEnumerable<IDbDataParameter> parameters, UniqueIndexBehavior uniqueIndexBehavior, CancellationToken ct)
    {
        // AddUniqueIndexByReferenceAsync also arrives here: ignoreThrow true maps to
        // UniqueOnlyIfValuesAreDifferent, and false maps to UniqueConstraint.
        await _notificationSupport.WaitForStartAsync(ct);
        (bool exists, IDataTable? table) = await _tableCache.TryGetObjectAsync<IDataTable>(tableRef, ct);
        if (!exists) throw new ArgumentException(nameof(tableRef));

        await table!.AddIndexAsync(parameters, uniqueIndexBehavior, ct);
    }
    #endregion

    #region NCache

    /// <inheritdoc />
    public async ValueTask<bool> IsNewDataStoreAsync(CancellationToken ct)
    {
        // Does not wait for start, so before OnStartPlugin has created the store it reports false.
        return await ValueTask.FromResult(_datastoreCreated);
    }

    #endregion

    #region Plugin API

    /// <inheritdoc />
    public AgentPluginInfo GetAgentPluginInfo()
    {
        // Static plugin metadata; the GUID comes from the shared plugin-information type rather
        // than the DtpPlugin attribute string.
        return new AgentPluginInfo
        {
            PluginName = Name,
            PluginGuid = DataStorePluginInformation.Guid,
            PluginVersion = "2.2.2.7456",
            PluginDescription = Description,
            PluginEnabled = true,
            PluginApiVersion = "2.2.2.7456"
        };
    }

    /// <inheritdoc />
    public void OnStartPlugin()
    {
        using TraceExit _ = DebugEx.TraceEntryAndExit();
        try
        {
            // A repeated start keeps the existing store and only signals initialization again.
            if (_dataStore is null)
            {
                // Makes sure the database location is a directory before the store runs its own
                // path and access checks there.
                SafeCreateDataBaseFolderIfNeeded();

                // The store's constructor does all setup synchronously. It removes symlinked
                // paths, checks access rules, runs a quick_check and a reference-table consistency
                // check, and moves an unhealthy file aside as a timestamped .bak before recreating
                // it. It then vacuums past 1 GB and opens the reference table. The 3 becomes the
                // Version in the SQLite connection string.
                _dataStore = new DataStoreProvider()
                    .CreateSQLiteDataStore(Path.Combine(KnownFolders.Database, "DTPDB.DB"), 3, _log);

                _datastoreCreated = true;
            }

            // Signalled only after _dataStore is assigned, so pending waiters see the readiness
            // predicate as true.
            _notificationSupport.SignalInitialization();
        }
        catch (Exception ex)
        {
            const string msg = "Failed to create the Data Store.";
            _log.Error(msg).Debug(ex, msg);
            // Failures from the store, already wrapped as DataStoreException, are rethrown as a
            // dependency failure, and _dataStore stays null.
            throw new UnavailablePluginDependencyException(msg, ex);
        }

        return;

        void SafeCreateDataBaseFolderIfNeeded()
        {
            string path = KnownFolders.Database;
            try
            {
                // Ensure that it is a folder and not a file
                DeleteIfPathIsAFile(path);

                // If deleting a file at the path throws, this line is skipped and the catch only
                // logs. The finally block then retries creation.
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                const string msg = "Failed to create the folder for database.";
                _log.Error(msg).Debug(ex, msg);
            }
            finally
            {
                // Runs in every case. When the directory already exists it has no effect. When the
                // path still cannot become a directory, its exception escapes to OnStartPlugin's
                // catch and fails the start.
                Directory.CreateDirectory(path);
            }
        }

        void DeleteIfPathIsAFile(string path)
        {
            // File.Exists is false for a directory, so an existing database folder is left alone.
            if (!File.Exists(path)) return;

            _log.Debug($"{path} is a file not directory, delete it before creation");
            // With Delete behaviour the helper first resets access rules and takes ownership
            // before deleting. It then retries without that step and rethrows if the second
            // attempt also fails.
            DataStoreFactory.DeleteFileSystemItem(path, DataStoreFactory.FileCheckBehavior.Delete, _log);
        }
    }

    /// <inheritdoc />
    public void OnStopPlugin()
    {
        using TraceExit _ = DebugEx.TraceEntryAndExit();
        ((IDisposable)_dataStore!).Dispose();
    }

    #endregion

    #region IInitializationNotificationSupport impl

    /// <inheritdoc />
    public event EventHandler<InitializationStateEventArgs>? InitializationStateNotification;

    /// <inheritdoc />
    public async ValueTask<InitializationState> GetCurrentInitializationStateAsync()
        => await _notificationSupport.GetCurrentInitializationStateAsync();

    /// <summary>
    /// Adapts the factory to IDataStoreProvider so OnStartPlugin can request an SQLite store by
    /// path, version and log.
    /// </summary>
    private class DataStoreProvider : IDataStoreProvider
    {
        public IDataStore CreateSQLiteDataStore(string dataSource, int version, IDtpLog log)
            => DataStoreFactory.CreateDataStore(DataStoreType.SQLite, dataSource, version, log);
    }

    #endregion

    /// <summary>
    ///     Types of databases to create
    /// </summary>
    public enum DataStoreType
    {
        /// <summary>
        /// Only this value is handled by CreateDataStore; the other members are declared but never
        /// produce a store.
        /// </summary>
        SQLite,
        ODBC,
        OleDb,
        Oracle
    }

    private static partial class DataStoreFactory
    {
        public static IDataStore CreateDataStore(DataStoreType dataStoreType, string dataSource, int version,
            IDtpLog log)
        {
            // SQLite is returned before validation. Any other value goes through
            // EnumValidator.Validate and, if that returns, ends in the DataStoreException below.
            if(dataStoreType == DataStoreType.SQLite) return new SQLiteDataStore(dataSource, version, log);

            EnumValidator.Validate(dataStoreType);

            throw new DataStoreException($"No data store is implemented for {dataStoreType}");
        }

        /// <summary>
        /// DeleteFileSystemItem acts only on Delete. With Ignore it logs a warning and returns
        /// without touching the path, and without throwing.
        /// </summary>
        internal enum FileCheckBehavior
        {
            Ignore = 1,
            Delete = 2
        }
    }
}

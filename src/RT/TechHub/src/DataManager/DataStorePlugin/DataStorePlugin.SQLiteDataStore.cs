using Torritix.TechHub.Common.DataStore;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using static Torritix.TechHub.Sdk.Common.Utilities.Extensions.DateTimeOffsetExtensions;
using static Torritix.TechHub.Sdk.Common.Utilities.Extensions.FileSystemInfoExtension;
using Torritix.TechHub.Sdk.Exceptions;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using static System.Data.SQLite.SQLiteJournalModeEnum;

#nullable enable

namespace Torritix.TechHub.DataManager;

public sealed partial class DataStorePlugin
{
    private static partial class DataStoreFactory
    {
        internal static void DeleteFileSystemItem(string path, FileCheckBehavior behavior, IDtpLog log)
        {
            // insecure path check, recursively delete
            void DeleteFileSystemItemImpl(string itemPath, FileCheckBehavior b, bool takeOwnership)
            {
                // With any behavior other than Delete, both attempts only log a warning and the
                // item stays in place.
                if (b != FileCheckBehavior.Delete)
                {
                    log.Warning($"Access rule check failed but behavior is {b}");
                    return;
                }

                FileAttributes attributes = File.GetAttributes(itemPath);

                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    // folder
                    if (takeOwnership)
                        TakeOwnership(new DirectoryInfo(itemPath));
                    Directory.Delete(itemPath, true);
                    log.Info("Deleted untrusted directory");
                    return;
                }

                // file
                if (takeOwnership)
                    AclHelper.SetAccessRules(new FileInfo(itemPath));

                File.Delete(itemPath);
                log.Info("Deleted untrusted file");
            }

            // helper function to fix the access rules of a folder and of everything it contains
            static void TakeOwnership(DirectoryInfo root)
            {
                // This descends first, so the rules of every subfolder and file are set before
                // those of the folder holding them; the root is handled last.
                foreach (var directory in root.EnumerateDirectories())
                    TakeOwnership(directory);

                foreach (var file in root.EnumerateFiles())
                    AclHelper.SetAccessRules(file);

                AclHelper.SetAccessRules(root);
            }

            // we want to try twice, the first time, assume we failed because we don't
            // have permissions to edit the ACL/delete unowned resource.
            try
            {
                // The first attempt resets the access rules of the item, and for a folder of
                // everything in it, before deleting. If it throws for any reason, the second
                // attempt deletes without touching the rules. Only the second failure is rethrown.
                DeleteFileSystemItemImpl(path, behavior, true);
                return;
            }
            catch (Exception ex)
            {
                const string msg = "Failed to delete untrusted DB path.";
                log.Error(msg).Debug(ex, $"{msg} ({path})");
                log.Error(msg).Debug("Try the following way alternatively.");
            }

            try
            {
                DeleteFileSystemItemImpl(path, behavior, false);
            }
            catch (Exception ex)
            {
                const string msg = "Still failed to delete untrusted DB path.";
                log.Error(msg).Debug(ex, $"{msg} ({path})");
                throw;
            }
        }

        /// <summary>
        ///     A SQLite database capable of storing <see cref="IDataTable" />
        /// </summary>
        /// <remarks>
        ///     The caller is responsible of making sure that the folder of the <see cref="DataSource"/> exists.
        ///     There is no protection against concurrent access at the moment.
        /// </remarks>
        private class SQLiteDataStore : DebugExProperty, IDataStore, IDisposable
        {
            #region constants
            /// <summary>
            /// 1024 × 1024 × 1024 = 1,073,741,824 bytes. At startup the file is vacuumed only when
            /// it is at least this large. The value fits in the int that OptimizeDbAsync takes.
            /// </summary>
            private const int MaximumDatabaseSizeBeforeOptimization = 1024 * 1024 * 1024; // 1GB
            /// <summary>
            /// Because this is a constant Delete, every failed access check in CheckAccessRules
            /// goes on to delete the item.
            /// </summary>
            private const FileCheckBehavior CurrentFileCheckBehavior = FileCheckBehavior.Delete;
            /// <summary>
            /// Name of the table that lists every other table with its version. It never contains
            /// an entry for itself.
            /// </summary>
            private const string RefTableName = "5600d978-2148-4700-a8a3-a6493afb72e7";
            private const string RefTableNameColumn = "TableName";
            private const string RefTableVersionColumn = "TableVersion";
            #endregion

            #region fields and properties
            private readonly IDtpLog _log;
            /// <summary>
            /// The connection string builder to be used for all connections to the database
            /// </summary>
            private readonly SQLiteConnectionStringBuilder _connectionStringBuilder;
            /// <summary>
            /// The connection string to be used for all connections to the database
            /// </summary>
            private readonly string _connectionString;
            private bool _disposedValue;
            /// <summary>
            /// The table referencing all the tables created in the database
            /// </summary>
            private IDataTable? ReferenceTable;
            #endregion

            #region IDataStore impl

            /// <inheritdoc />
            public string DataSource { get; init; }

            /// <inheritdoc />
            public int Version { get; init; }

            #endregion

            #region ctors
            /// <summary>
            ///     Create a new instance of <see cref="SQLiteDataStore" />
            /// </summary>
            /// <param name="dataSource">the path of the database file</param>
            /// <param name="version">the version of the SQLite library to use</param>
            /// <param name="log">the <see cref="IDtpLog" /> interface for logging</param>
            public SQLiteDataStore(string dataSource, int version, IDtpLog log) : base(log)
            {
                _log = log;
                DataSource = dataSource;
                Version = version;
                
                _connectionStringBuilder = new SQLiteConnectionStringBuilder
                {
                    DataSource = DataSource,
                    Version = Version,
                    Pooling = true,
                    JournalMode = Wal
                };
                _connectionString = _connectionStringBuilder.ConnectionString;
                _log.Debug($"Connection String = {_connectionString}");

                try
                {
                    // The constructor blocks on the async setup. Wait reports failures as
                    // AggregateException, which is not a DataStoreException, so the filter below
                    // wraps it with the original failure one level deeper.
                    CreateDatabaseAsync(CancellationToken.None).Wait();
                }
                catch (Exception ex) when (ex is not DataStoreException)
                {
                    throw new DataStoreException(ex);
                }
            }
            #endregion

            #region IDataStore impl

            /// <inheritdoc />
            public async Task<IDataTable> CreateTableAsync(string tableName, VersionInfo tableVersion,
                IEnumerable<ColumnInfo> tableSchema, CreationDisposition creationDisposition, CancellationToken ct)
            {
                // This runs outside the try, so its exception is not wrapped in
                // DataStoreException.
                EnumValidator.Validate(creationDisposition);

                try
                {
                    // Ensure the schema and version match
                    ValidateTableAndSchema(tableName, tableVersion, tableSchema);

                    // Check if the requested table already exists
                    IDataTable? table = await GetExistingTableAsync(tableName, ct);

                    //Check if the requested table exists from the previous database version
                    if (table is not null)
                    {
                        //If we select some tables which exist from an old DB version and try to create/open them, cannot find these tables in the current Reference Table, so we have to remove them firstly based on the condition
                        //If we drop all tables of an old version DB and then create the new version DB, will not run into this case
                        bool isRefTable = tableName == RefTableName;
                        if (isRefTable || (table.TableVersion == tableVersion && await IsSchemaIdenticalAsync(tableName, tableSchema, ct)))
                        {
                            return await OpenTableAsync(tableName, tableVersion, tableSchema, ct);
                        }

                        // This is reached only when the existing table differs in version or
                        // schema. CreateNew on an identical existing table is opened above rather
                        // than rejected.
                        switch (creationDisposition)
                        {
                            // already existing table with a different schema and/or version, we fail
                            case CreationDisposition.OpenExisting or CreationDisposition.CreateNew:
                                throw ExceptionExtension.CreateExceptionAndLog<SchemaMismatchException>("Failure while creating or opening requested table", _log,
                                    $"The Table {tableName} already exists with different schema and/or version (version: {tableVersion}) than specified");

                            // the table already exists -> delete it
                            case CreationDisposition.OpenOrCreate:
                                _log.Info($"Table {tableName} already exists, dropping it, as requested");
                                // This also removes the table's reference entry. Execution then
                                // continues and creates the table anew.
                                await DeleteTableAsync(table.TableName, ct);
                                break;
                        }
                    }

                    // OpenExisting gets here only when the table is absent, because an existing
                    // mismatch has already been rejected.
                    if (creationDisposition is CreationDisposition.OpenExisting)
                        throw ExceptionExtension.CreateExceptionAndLog<DataStoreException>("Cannot open a table that does not exist", _log,
                            $"Table {tableName} with provided schema and version: {tableVersion} does not exist");

                    return await CreateNewTableAsync(tableName, tableVersion, tableSchema, ct);
                }
                catch (Exception ex) when (ex is not DataStoreException)
                {
                    throw new DataStoreException(ex);
                }
            }

            /// <inheritdoc />
            public async Task DeleteTableAsync(string tableName, CancellationToken ct)
            {
                // Empty or whitespace names also raise ArgumentNullException. It is thrown outside
                // the try, so it is not wrapped.
                if (string.IsNullOrWhiteSpace(tableName)) throw new ArgumentNullException(nameof(tableName));

                try
                {
                    IDataTable table = await GetExistingTableAsync(tableName, ct);

                    using SQLiteConnection connection = await GetConnectionAsync(ct);
                    using DbTransaction transaction = await connection.BeginTransactionAsync(ct);

                    try
                    {
                        using SQLiteCommand command =
                            (SQLiteCommand)table.CreateCommand(connection,
                                "Drop Table \"" + table.TableName.Replace("\"", "\"\"") + "\"");
                        await command.ExecuteNonQueryAsync(ct);

                        // As with creation, the drop is committed before its reference entry is
                        // removed. A failure while removing the entry leaves the table dropped,
                        // because a committed transaction has a null Connection and the rollback
                        // is skipped.
                        await transaction.CommitAsync(ct);

                        IDbDataParameter refTableNameParam = CreateParameter(RefTableNameColumn, table.TableName);
                        int deletedRows = await ReferenceTable.DeleteRecordAsync(refTableNameParam, "=", ct);
                        // TableName is the primary key, so exactly one row must be removed; 0
                        // means the table had no entry.
                        if (deletedRows != 1)
                        {
                            const string msg = "Failed to remove the table entry from reference table";
                            _log.Error(msg).Debug(msg + $", table {table.TableName}");
                            throw new DataStoreException(msg);
                        }

                        _log.Info($"Successfully dropped table {tableName}");
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Failed to delete table " + table.TableName).Debug(ex);
                        if (transaction.Connection is not null) // not committed yet
                            await transaction.RollbackAsync(ct);
                        throw;
                    }
                }
                catch (Exception ex) when (ex is not DataStoreException)
                {
                    throw new DataStoreException(ex);
                }
            }

            /// <inheritdoc />
            /// <exception cref="DataStoreException">If the parsing fails</exception>
            public DateTimeOffset ParseDateTimeDbFormat(string value)
            {
                // The value must match exactly: three fractional digits, a space separator and no
                // offset. AssumeUniversal gives the result an offset of zero, matching the UTC
                // text written by CreateParameter.
                if (!DateTimeOffset.TryParseExact(value, "yyyy-MM-dd HH:mm:ss.fff", formatProvider: CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset result))
                    throw new DataStoreException($"Failed to parse {value} as a DateTimeOffset");

                return result;
            }

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, object? value, DbType dbType)
            {
                try
                {
                    // DateTimeOffset values are stored as UTC text in the fixed-width format
                    // yyyy-MM-dd HH:mm:ss.fff, so comparing them as strings orders them in time.
                    // ParseDateTimeDbFormat reads the same format back.
                    if (value is not null && dbType is DbType.DateTimeOffset)
                    {
                        if (value is string dateTimeString)
                        {
                            DateTimeOffset dateTimeOffset = dateTimeString.ParseToUtcTime();
                            value = dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        }
                        else if (value is DateTimeOffset dateTimeOffset)
                        {
                            // Converting removes the offset, so 10:00:00.000 at +02:00 is stored
                            // as 08:00:00.000. "fff" truncates, so sub-millisecond ticks are lost.
                            DateTime d = dateTimeOffset.UtcDateTime;

                            value = d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                        }
                        else
                            throw new ArgumentException(
                                $"Saving as {DbType.DateTimeOffset} requires a valid {(nameof(DateTimeOffset))} or a string already formatted as yyyy-MM-dd HH:mm:ss.fff");
                    }

                    return new DataStoreParameter
                    {
                        ParameterName = name,
                        DbType = dbType,
                        SourceVersion = DataRowVersion.Current,
                        Value = value ??DBNull.Value 
                    };
                }
                catch (Exception ex)
                {
                    throw new DataStoreException($"Cannot create parameter {name} with DB type {dbType} and value {value ?? "null"}", ex);
                }
            }

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, string value)
                => CreateParameter(name, value, DbType.String);

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, int value)
                => CreateParameter(name, value, DbType.Int32);

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, byte[] value)
                => CreateParameter(name, value, DbType.Binary);

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, Guid value)
                => CreateParameter(name, value, DbType.Guid);

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, DateTimeOffset value)
                => CreateParameter(name, value.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), DbType.DateTimeOffset);

            /// <inheritdoc />
            public IDbDataParameter CreateParameter(string name, TimeSpan value)
                => CreateParameter(name, value, DbType.Time); 

            /// <inheritdoc />
            public IDbCommand CreateCommand(IDbConnection connection, string commandText)
            {
                return new SQLiteCommand(commandText, connection as SQLiteConnection);
            }
            #endregion

            #region public methods

            /// <summary>
            ///     Optimize the database (if needed)
            /// </summary>
            /// <param name="sizeThreshold">the size threshold in bytes beyond which optimization will be performed</param>
            /// <param name="ct">the cancellation token</param>
            /// <returns>A <see cref="Task" /> representing the work done</returns>
            public async Task OptimizeDbAsync(int sizeThreshold, CancellationToken ct)
            {
                try
                {
                    if (sizeThreshold < 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(sizeThreshold), "Must be greater or equal to zero");
                    }

                    long sizeBefore = new FileInfo(DataSource).Length;
                    // A threshold of 0 always vacuums, since no file length is negative.
                    if (sizeBefore < sizeThreshold) return;

                    async Task optimize()
                    {
                        // clear all connections from the pool for the optimization to run
                        SQLiteConnection.ClearAllPools();

                        // and this action was proposed as a work-around
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        // we need to retrieve the SQLiteConnection off of the pool (see ClearAllPools above)
                        // and not pooled to avoid more issue later when other tasks
                        SQLiteConnectionStringBuilder builder = new()
                        {
                            DataSource = _connectionStringBuilder.DataSource,
                            Version = _connectionStringBuilder.Version,
                            Pooling = false,
                            JournalMode = _connectionStringBuilder.JournalMode
                        };

                        SQLiteConnection? connection = new(builder.ConnectionString);
                        await connection.OpenAsync(ct);
                        try
                        {
                            await ((SQLiteCommand)CreateCommand(connection, "vacuum")).ExecuteNonQueryAsync();
                        }
                        finally
                        {
                            connection.Dispose();
                        }
                        // Dropping the reference lets the collection below finalize the
                        // connection.
                        connection = null;
                        // All the locks should now be release, and these calls might help prevent crashes
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                    }

                    // If we don't measure the performance, we don't have the last information in the log below
                    // ReSharper disable once AccessToDisposedClosure
                    Performance p = new();
                    await p.MeasureExecution(optimize);

                    long sizeAfter = new FileInfo(DataSource).Length;
                    // Equal sizes return without logging. This also keeps an empty file (0 → 0)
                    // from reaching the division.
                    if(sizeBefore == sizeAfter) return;

                    // For example, 2,000,000 → 1,500,000 bytes gives 100 × 500,000 / 2,000,000 =
                    // 25.0 %.
                    double fPrctReduction = 100.0 * (sizeBefore - sizeAfter) / sizeBefore;
                    _log.Info($"The database was reduced by {fPrctReduction:0.0} % ({sizeBefore:n0} -> {sizeAfter:n0}) " +
                              $"in {p.ExecutionTimeSpan.TotalMilliseconds:N0}ms");
                }
                catch (Exception ex)
                {
                    _log.Error("Error while optimizing the database").Debug(ex);
                    throw;
                }
            }
            #endregion

            #region private methods

            /// <summary>
            ///     Create the database with proper ACLs
            /// </summary>
            /// <remarks>The caller should be responsible for handling exceptions</remarks>
            private async Task CreateDatabaseAsync(CancellationToken ct)
            {
                // ReferenceTable stays null until the last step below. Creating the reference
                // table itself skips UpdateReferenceTableAsync, so ReferenceTable is not needed
                // before then.
                CreateDataDirectory();
                await CreateDataFile(ct);

                await OptimizeDbAsync(MaximumDatabaseSizeBeforeOptimization, ct);

                ReferenceTable = await CreateOrOpenReferenceTableAsync(CancellationToken.None);
            }

            private void CleanupPath()
            {
                // Check for symlinks and remove eagerly
                // First check the folder containing the database, then whether a file took its place
                // If still nothing is found, check whether the database is a symlink
                string? dbFolder = Path.GetDirectoryName(DataSource);
                // Path.GetDirectoryName returns null for a root path and an empty string for a
                // bare file name. Both make the DirectoryInfo constructor throw, so DataSource
                // must contain a directory part.
                if (RemoveIfSymlink(new DirectoryInfo(dbFolder!))) return;
                FileInfo fiDbFolder = new(dbFolder);
                // FileInfo.Exists is true only for a file, so a real folder passes on to the
                // symlink check of the database file. A symlinked folder is removed above and
                // returns early, which leaves CreateDataDirectory to create a real one.
                if (fiDbFolder.Exists)
                {
                    _log.Error("Removing the file \"" + fiDbFolder.FullName + "\".");
                    fiDbFolder.Delete();
                    return;
                }
                RemoveIfSymlink(new FileInfo(DataSource));
            }

            private bool RemoveIfSymlink(FileSystemInfo fi)
            {
                if (fi.IsSymLink())
                {
                    _log.Error($"Removing the {(fi is FileInfo ? "file" : "folder")} \"{fi.FullName}\" reparse point.");
                    fi.Delete();
                    return true;
                }

                return false;
            }

            /// <summary>
            /// The caller owns the returned open connection and must dispose it.
            /// </summary>
            private async Task<SQLiteConnection> GetConnectionAsync(CancellationToken ct)
            {
                SQLiteConnection connection = new(_connectionString);
                await connection.OpenAsync(ct);
                return connection;
            }

            /// <summary>
            /// ToList runs the conversion once. An unsupported type therefore throws before any
            /// column text is built, and ElementAt later indexes a list.
            /// </summary>
            private static IEnumerable<string> ConvertTypesToSQLiteTypes(IEnumerable<Type> types)
                => types.Select(ToSqlType).ToList();

            private static string ToSqlType(Type type)
            {
                // Matching is on Type.Name, so the namespace is ignored and any type not listed
                // throws. That includes UInt64, Decimal, Char and nullable types, whose Name is
                // "Nullable`1". IsSchemaIdenticalAsync compares the declared column type on disk
                // with this text. Changing a mapping therefore makes every existing table with
                // such a column a mismatch, and OpenOrCreate answers that by dropping the table.
                return type.Name switch
                {
                    "SByte" or "Int16" or "Int32" or "Int64" or "Byte" or
                        "UInt16" or "UInt32" or "Boolean" => "INTEGER",             // https://www.sqlite.org/datatype3.html#determination_of_column_affinity "INTEGER affinity" 
                    "Single" or "Double" => "REAL",                                 // https://www.sqlite.org/datatype3.html#determination_of_column_affinity "REAL affinity"
                    "Guid" or "String" or "Version" or "TimeSpan" or "DateTime" 
                        or "DateTimeOffset" => "TEXT",                              // https://www.sqlite.org/datatype3.html#determination_of_column_affinity "TEXT affinity"
                    "Byte[]" => "BLOB",                                             // https://www.sqlite.org/datatype3.html#determination_of_column_affinity "BLOB affinity"
                    _ => throw new DtpException("Unexpected .NET type!")
                };
            }

            /// <summary>
            /// Create a new DB table called <see cref="RefTableName"/> that references all created tables by DTP
            /// </summary>
            /// <param name="ct">the cancellation token</param>
            /// <returns>A <see cref="Task"/> with the TableRef to the new table</returns>
            private async Task<IDataTable> CreateOrOpenReferenceTableAsync(CancellationToken ct)
            {
                VersionInfo vi = new(0, 0, 0, 2);

                // Primary Key needed for creating relation between tables
                ColumnInfo[] schema =
                [
                    new (RefTableNameColumn, typeof(string), ColumnConstraint.PrimaryKey),
                    new (RefTableVersionColumn, typeof(string), ColumnConstraint.NotNull),
                ];

                return await CreateTableAsync(RefTableName, vi, schema, CreationDisposition.OpenOrCreate, ct);
            }

            // Update the ReferenceTable with the new table name
            // ReferenceTable has 2 columns TableNameColumn for the table name like devicesinfo, TableVersionColumn for the table version saved in string "0.0.0.0"
            // when the new table is added into the DB, the version of the table should also be provided
            // Since TableNameColumn is "Primary Key Not Null", so we cannot insert 2 records with same tablename but different version
            // So this function also need to check if the tablename exists in the ReferenceTable already, if yes, delete previous record and insert new record
            private async Task UpdateReferenceTableAsync(string tableName, VersionInfo tableVersion, CancellationToken ct)
            {
                // The reference table must not list itself, because IsDbSchemaHealthy relies on it
                // being the only unreferenced table.
                if (tableName == RefTableName) // to avoid infinite recursion
                    throw new ArgumentException("The reference table cannot be added", nameof(tableName));

                IDbDataParameter refTableNameParam = CreateParameter(RefTableNameColumn, tableName);
                //Delete the record with tableName from the ReferenceTable
                await ReferenceTable.DeleteRecordAsync(refTableNameParam, "=", ct);
                string tableVersionString = $"{tableVersion.Major}.{tableVersion.Minor}.{tableVersion.Release}.{tableVersion.Build}";
                IDbDataParameter[] wholeRecord =
                [
                    CreateParameter(RefTableNameColumn, tableName),
                        CreateParameter(RefTableVersionColumn, tableVersionString),
                ];

                int rows = await ReferenceTable.CreateRecordAsync(wholeRecord, ct);
                if (rows != 1)
                {
                    const string Msg = "Failed to update the reference table";
                    _log.Error(Msg).Trace($"{Msg} for table {tableName}");
                    throw new DataStoreException(Msg);
                }            
            }

            private async Task<IDataTable?> GetExistingTableAsync(string tableName, CancellationToken ct)
            {
                if (!await TableExistsAsync(tableName, ct))
                    return null;

                //Table reference doesn't contain the reference table, from which, are getting the details for opening the table.
                if (tableName.Equals(RefTableName))
                {
                    // The reference table has no entry of its own, so a fixed version is returned
                    // without reading anything.
                    var refTableVersion = new VersionInfo(0, 0, 0, 1);
                    return new DataTable(tableName, refTableVersion, _connectionString, _log);
                }

                try
                {
                    // search the table in the reference table to get its version
                    // if it doesn't find any entry, it is simply not existing
                    // otherwise, return the appropriate table
                    string commandText = $"Select * from '{RefTableName}'";
                    using (SQLiteConnection connection = await GetConnectionAsync(ct))
                    using (SQLiteCommand command = new(commandText, connection))
                    using (DataSet dataSet = new())
                    using (SQLiteDataAdapter dataAdapter = new(command))
                    {
                        dataAdapter.Fill(dataSet, RefTableName);
                        System.Data.DataTable? dataTable = dataSet.Tables[0];
                        // With an empty reference table, no table is known, so null is returned
                        // even if a table of that name exists in the file.
                        if (dataTable?.Rows is null || dataTable.Rows.Count <= 0 || dataTable.Rows[0] is null)
                        {
                            _log.Debug($"{tableName} does not exist");
                            return null;
                        }

                        foreach (DataRow dataRow in dataTable.Rows)
                        {
                            // By default VersionInfo table is initialized with 0.0.0.1
                            VersionInfo version = new(0, 0, 0, 1);
                            // Names are compared ordinally, so case must match the stored entry
                            // exactly.
                            if (dataRow.Field<string>(RefTableNameColumn)!.Equals(tableName)) // table exists
                            {
                                string? versionString = dataRow.Field<string>(RefTableVersionColumn);
                                string[]? versionParts = versionString?.Split(".");
                                if (versionParts == null)
                                {
                                    throw new DataStoreException("Version present in database shouldn't be null");
                                }

                                // A version with fewer than four parts throws
                                // IndexOutOfRangeException, and a non-numeric part throws
                                // FormatException. Both are logged and rethrown below.
                                version = new(UInt32.Parse(versionParts[0]), UInt32.Parse(versionParts[1]),
                                    UInt32.Parse(versionParts[2]), UInt32.Parse(versionParts[3]));

                                _log.Trace($"Table {tableName} already exists with version: {versionString}");
                                return new DataTable(tableName, version, _connectionString, _log);
                            }
                            // Cancellation is checked only between rows that do not match.
                            ct.ThrowIfCancellationRequested();
                        }
                        // at this stage, the table doesn't exist, return undefined object
                        _log.Debug($"{tableName} does not exist in the {RefTableName} reference table.");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to check if {tableName} exists").Debug(ex);
                    throw;
                }
            }

            /// <summary>
            /// Checks whether a table with a particular name exists in the Database
            /// </summary>
            /// <param name="tableName">name of the table</param>
            /// <param name="ct">the cancellation token</param>
            /// <returns>true if table exists else false </returns>
            private async Task<bool> TableExistsAsync(string tableName, CancellationToken ct)
            {
                // explicitly create connection not from the pool for this type of
                // single check operation (otherwise Dispose below might never return).
                SQLiteConnection connection = new(_connectionString);
                try
                {
                    await connection.OpenAsync(ct);
                    return TableExists(tableName, connection);
                }
                finally
                {
                    connection?.Dispose();
                }
            }

            /// <summary>
            /// Check whether a table exists against SQLite schema, considering the Reference Table
            /// </summary>
            /// <param name="tableName">the table name</param>
            /// <param name="connection">an existing <see cref="SQLiteConnection"/></param>
            /// <returns><see langword="true"/> if the table exists</returns>
            private bool TableExists(string tableName, SQLiteConnection connection)
            {
                try
                {
                    // Get the tablename from sqlite_schema for all types of tables, we also need to check the DTP internal references table, there is no index for it
                    using SQLiteCommand command = new SQLiteCommand("Select name from 'sqlite_schema' Where type = 'table' Order by name", connection);
                    using DataSet dataSet = new();
                    using SQLiteDataAdapter dataAdapter = new(command);
                    // A file with no tables at all reports false.
                    if (dataAdapter.Fill(dataSet, "sqlite_schema") < 1)
                        return false;

                    // Adding this to validate that the requested table should exists for all the cases of CreationDisposition (OpenOrcreate, CreateAlways,TruncateExisting ..)
                    foreach (DataRow dr in dataSet.Tables[0].Rows)
                    {
                        string dbTableName = dr.Field<string>("name")!;
                        if(dbTableName.Equals(tableName) || (dbTableName.Equals(RefTableName) && RefTableName.Equals(tableName)))
                            return true;
                    }
                    return false;
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to check if {tableName} exists").Debug(ex);
                    throw;
                }
            }
            #endregion

            #region table helper methods

            /// <summary>
            /// Validate a potential Table + Schema versions
            /// </summary>
            /// <remarks>
            ///     Throws in case of problem
            /// </remarks>
            /// <param name="tableName">the table name</param>
            /// <param name="tableVersion">the table version</param>
            /// <param name="tableSchema">the table schema</param>
            private static void ValidateTableAndSchema(string tableName, VersionInfo tableVersion,
                IEnumerable<ColumnInfo> tableSchema)
            {
                if (tableName is null) throw new ArgumentNullException(nameof(tableName));

                if (string.IsNullOrWhiteSpace(tableName))
                    throw new ArgumentException("Table name cannot be empty or whitespace", nameof(tableName));

                if (tableVersion is null || string.IsNullOrWhiteSpace(tableVersion.ToString()))
                    throw new ArgumentNullException(nameof(tableVersion));

                // A null schema and an empty schema both raise ArgumentNullException.
                if (tableSchema?.Any() != true)
                    throw new ArgumentNullException(nameof(tableSchema));

                tableName = SQLiteHelper.Canonicalize(tableName);

                // Make sure only one Primary Key is specified
                if (tableSchema.Where(p => p.Constraint == ColumnConstraint.PrimaryKey).Count() > 1)
                    throw new InvalidOperationException("A table cannot have more than one primary key.");

                foreach (ColumnInfo column in tableSchema) SQLiteHelper.ValidateColumnType(column.Type);
            }

            /// <summary>
            ///     Check that the schema of a table on-disk is identical to the one requested
            /// </summary>
            /// <param name="tableName"></param>
            /// <param name="tableSchema"></param>
            /// <param name="ct"></param>
            /// <returns></returns>
            private async Task<bool> IsSchemaIdenticalAsync(string tableName, IEnumerable<ColumnInfo> tableSchema,
                CancellationToken ct)
            {
                using SQLiteConnection connection = await GetConnectionAsync(ct);

                try
                {
                    // Query table_info pragma (https://www.sqlite.org/pragma.html#pragma_table_info)
                    // The PRAGMA table_info = SELECT * FROM pragma_table_info with filtering for table name, see https://www.sqlite.org/pragma.html#pragma_table_info:~:text=The%20PRAGMA%20table_info%20is,omits%20all%20PRAGMA%20arguments.

                    using SQLiteCommand command = new SQLiteCommand();
                    command.Connection = connection;

                    command.CommandText = "SELECT * FROM pragma_table_info(@tableName)";

                    command.Parameters.AddWithValue("@tableName", tableName);
                    using DbDataReader reader = await command.ExecuteReaderAsync();

                    int columnCount = 0;

                    // For each column on disk, we need to verify them
                    while (await reader.ReadAsync())
                    {
                        string columnName = reader.GetString("name");

                        // try to find the column name in the requested schema?
                        ColumnInfo? columnRequested = tableSchema.FirstOrDefault(o => o.Name == columnName);

                        // It is no even requested, fail
                        if (columnRequested is null)
                        {
                            _log.Error($"The {tableName} table contains the unknown {columnName} column.");
                            return false;
                        }

                        // Make sure it uses the proper type
                        string sqlType = reader.GetString("type");
                        // The declared type text on disk must equal ToSqlType's output exactly.
                        if (sqlType != ToSqlType(columnRequested.Type))
                        {
                            _log.Error($"Unexpected {sqlType} type for column {columnName} in the {tableName} table.");
                            return false;
                        }

                        // verify pk
                        bool isPk = reader.GetInt32("pk") == 1;
                        if (isPk != (columnRequested.Constraint == ColumnConstraint.PrimaryKey))
                        {
                            _log.Error($"Unexpected {(isPk ? "non PRIMARY KEY" : "PRIMARY KEY")} for column {columnName} in the {tableName} table.");
                            return false;
                        }

                        // Check nullability
                        bool isNotNull = reader.GetInt32("notnull") == 1;

                        // A primary key column reported as nullable is accepted only for a column
                        // named ID (any case) requested as long. The InvalidConstraintException
                        // thrown otherwise is not a SQLiteException, so the catch at the end of
                        // this method logs it and returns false instead of letting it escape.
                        if (isPk && !isNotNull)
                        {
                            // special case of version 3.37.2 of SQLITE where internal column "ID" becomes a primary key not null
                            // https://www.sqlite.org/releaselog/3_37_0.html
                            // fixed in 3.37.2
                            // https://www.sqlite.org/releaselog/3_37_2.html
                            if (columnName.ToUpper() != "ID" || columnRequested.Type != typeof(long)) // avoid dealing with a data reader conversion
                                throw new InvalidConstraintException("Primary Key has to be not null");
                        }

                        // This is checked only for non-key columns. NOT NULL on disk must match a
                        // NotNull or NotNullUnique request, and Unique alone means the column is
                        // nullable.
                        if (!isPk && isNotNull != (columnRequested.Constraint is ColumnConstraint.NotNull or ColumnConstraint.NotNullUnique))
                        {
                            _log.Error($"Unexpected {(isNotNull ? "NOT NULL" : "NULL")} for column {columnName} in the {tableName} table.");
                            return false;
                        }

                        ++columnCount;
                    }

                    // make sure the count is corresponding
                    int requestedColumnCount = tableSchema.Count();
                    // Every column on disk was found in the request, so a lower count means some
                    // requested columns are missing on disk.
                    if (columnCount != requestedColumnCount)
                    {
                        _log.Error($"Incorrect amount of columns in the {tableName} table (existing: {columnCount} expected: {requestedColumnCount}");
                        return false;
                    }

                    IEnumerable<string> uniqueColumns = tableSchema.Where(c => c.Constraint is ColumnConstraint.Unique or ColumnConstraint.NotNullUnique)
                        .Select(c => c.Name);
                    // Unique columns on disk are compared only when some column is requested as
                    // unique, and only in one direction: each unique column on disk must be
                    // requested as unique.
                    if (uniqueColumns.Any())
                    {
                        // check that the unique columns of the database are also requested as unique
                        List<string> uniqueDbColumns = await GetUniqueColumnsAsync(connection, tableName);
                        foreach (string uniqueDbColumn in uniqueDbColumns)
                            if (uniqueColumns.FirstOrDefault(dbColumn => uniqueDbColumn == dbColumn) == null)
                            {
                                _log.Error($"The column {uniqueDbColumn} from the {tableName} table should be UNIQUE.");
                                return false;
                            }
                    }

                    _log.Verbose($"{tableName} schema is correct.");
                    return true;
                }
                catch (Exception ex) when (ex is not SQLiteException)
                {
                    _log.Error(ex);
                    return false;
                }
            }

            /// <summary>
            ///     Return the column names of all unique columns (and not unique indexes) of a given table
            /// </summary>
            /// <param name="connection"></param>
            /// <param name="tableName"></param>
            /// <returns></returns>
            /// <exception cref="DataStoreException"></exception>
            private async Task<List<string>> GetUniqueColumnsAsync(SQLiteConnection connection, string tableName)
            {
                List<string> uniqueColumns = new();

                List<string> uniqueIndexes = await GetUniqueIndexesAsync(connection, tableName);
                foreach (string uniqueIndex in uniqueIndexes)
                {
                    using SQLiteCommand command = new SQLiteCommand();
                    command.Connection = connection;
                    command.CommandText = "SELECT * FROM pragma_index_info(@uniqueIndex)";
                    command.Parameters.AddWithValue("@uniqueIndex", uniqueIndex);
                    using DbDataReader reader = await command.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                        uniqueColumns.Add(reader.GetString("name")); // c.f. https://www.sqlite.org/pragma.html#pragma_table_info:~:text=the%20columns%20of%20the%20index

                }
                return uniqueColumns;
            }

            private static async Task<List<string>> GetUniqueIndexesAsync(SQLiteConnection connection, string tableName)
            {
                using SQLiteCommand command = new SQLiteCommand();
                command.Connection = connection;
                command.CommandText = "SELECT * FROM pragma_index_list(@tableName)";
                command.Parameters.AddWithValue("@tableName", tableName);
                using DbDataReader reader = await command.ExecuteReaderAsync();
                List<string> uniqueIndexes = new();
                // Only indexes with origin "u", created by a UNIQUE column constraint, are kept.
                // Primary key indexes ("pk") and those from CREATE INDEX ("c") are left out.
                while (await reader.ReadAsync())
                    if (reader.GetInt32("unique") == 1 &&
                        reader.GetString("origin") == "u") // c.f. https://www.sqlite.org/pragma.html#pragma_table_info:~:text=U%20indicates%20an%20index%20created%20using%20a%20UNIQUE%20constraint%2C%20meaning%20that%20sqlite_autoindex_VVV%20was%20created%20when%20the%20index%20containing%20this%20origin%20value%20was%20created
                        uniqueIndexes.Add(reader.GetString("name"));
                return uniqueIndexes;
            }

            private static async Task<List<string>> GetIndexAsync(SQLiteConnection connection, string tableName)
            {
                using SQLiteCommand command = new SQLiteCommand();
                command.Connection = connection;
                command.CommandText = "SELECT * FROM pragma_index_list(@tableName)";
                command.Parameters.AddWithValue("@tableName", tableName);
                using DbDataReader reader = await command.ExecuteReaderAsync();
                List<string> index = new();
                while (await reader.ReadAsync())
                    index.Add(reader.GetString("name"));
                return index;
            }

            // NOTE: This function assumes that the table provided doesn't exist, and that the schema and version are valid!
            // DO NOT USE IT WITHOUT PROPER CHECKS
            private async Task<IDataTable> CreateNewTableAsync(string tableName, VersionInfo tableVersion,
                IEnumerable<ColumnInfo> tableSchema, CancellationToken ct)
            {
                IEnumerable<string> columns = FormatColumnData(tableSchema);
                _log.Verbose($"Creating table {tableName}");

                using SQLiteConnection connection = await GetConnectionAsync(ct);
                using DbTransaction transaction = await connection.BeginTransactionAsync(ct);
                try
                {
                    using SQLiteCommand command = new SQLiteCommand(
                        $"CREATE TABLE \"{tableName.Replace("\"", "\"\"")}\" ({string.Join(",", columns)}) STRICT", connection);
                    await command.ExecuteNonQueryAsync(ct);
                    // This commit happens before the reference table is updated on a separate
                    // connection. If that update fails, Connection is already null, so no rollback
                    // happens and the new table stays without a reference entry. The next start
                    // then finds an unreferenced table in IsDbSchemaHealthy.
                    await transaction.CommitAsync(ct);

                    if (tableName != RefTableName)
                        await UpdateReferenceTableAsync(tableName, tableVersion, ct);

                    _log.Verbose($"Table {tableName} created successfully");
                    return new DataTable(tableName, tableVersion, _connectionString, _log);
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to create {tableName}").Debug(ex);
                    if (transaction.Connection is not null) // not committed yet
                        await transaction.RollbackAsync(ct);
                    throw;
                }
            }

            private static IEnumerable<string> FormatColumnData(IEnumerable<ColumnInfo> tableSchema)
            {
                // NULL. The value is a NULL value.
                // INTEGER. The value is a signed integer, stored in 0, 1, 2, 3, 4, 6, or 8 bytes depending on the magnitude of the value.
                // REAL. The value is a floating point value, stored as an 8-byte IEEE floating point number.
                // TEXT. The value is a text string, stored using the database encoding (UTF-8, UTF-16BE or UTF-16LE).
                // BLOB. The value is a blob of data, stored exactly as it was input.
                // A column may have any datatype. This artifact makes it possible for SQLite to avoid the type conversions 
                // that traditional database systems must do when they store data.
                // https://www.sqlite.org/datatype3.html
                // https://www.sqlite.org/stricttables.html
                IEnumerable<string> sqlTypes = ConvertTypesToSQLiteTypes(tableSchema.Select(s => s.Type));
                List<string> columnData = new(tableSchema.Count());
                int index = 0;
                foreach (ColumnInfo? schemaEntry in tableSchema)
                {
                    // Unique has no case of its own and falls to the default, which emits the enum
                    // name "Unique" as the constraint keyword. Any other member name is emitted
                    // verbatim too.
                    string constraint = schemaEntry.Constraint switch
                    {
                        ColumnConstraint.None => string.Empty,
                        ColumnConstraint.PrimaryKey => "Primary Key Not Null",
                        ColumnConstraint.NotNull => "Not Null",
                        ColumnConstraint.NotNullUnique => "Not Null Unique",
                        _ => schemaEntry.Constraint.ToString()
                    };
                    // For a long primary key, the text is the quoted canonical name followed by
                    // INTEGER Primary Key Not Null.
                    string col =
                        $"\"{SQLiteHelper.Canonicalize(schemaEntry.Name)}\" {sqlTypes.ElementAt(index++)} {constraint}";
                    columnData.Add(col);
                }

                return columnData;
            }

            // NOTE: This function assumes that the table provided exist, and that the table name and schema are valid!
            // DO NOT USE IT WITHOUT PROPER CHECKS
            private async Task<IDataTable> OpenTableAsync(string tableName, VersionInfo tableVersion,
                IEnumerable<ColumnInfo> tableSchema, CancellationToken ct)
            {
                // The returned table carries the requested version, not the one read from the
                // reference table; for the reference table the two differ.
                ValidateTableAndSchema(tableName, tableVersion, tableSchema);

                IDataTable? table = await GetExistingTableAsync(tableName, ct);
                if (table is null) throw new InvalidOperationException("Attempting to open a table that doesn't exist");

                return new DataTable(tableName, tableVersion, _connectionString, _log);
            }

            #endregion

            #region DB operations

            private async Task<SQLiteErrorCode> GetDatabaseStatusAsync(CancellationToken ct)
            {
                using SQLiteConnection connection = new(_connectionString);
                using Disposable _ = new(() => SQLiteConnection.ClearAllPools());
                SQLiteErrorCode? status = null;

                try
                {
                    using SQLiteCommand command = new(connection);

                    //"quick_check" pragma does almost all of the work of "integrity_check" pragma but runs much faster.
                    command.CommandText = "pragma quick_check";

                    await connection.OpenAsync(ct);
                    using SQLiteDataReader reader = command.ExecuteReader();

                    while (reader.Read())
                    {
                        string result = reader.GetString(0);

                        if (result.ToUpper() == "OK")
                        {
                            _log.Verbose("Database integrity check succeeded");
                            break;
                        }

                        _log.Error($"Database integrity check failed, status: {result}, resultCode: {connection.ResultCode()}");
                        // quick_check returns a single "ok" row on success and one row per problem
                        // otherwise. Any row that is not "ok" marks the file as corrupt.
                        status = SQLiteErrorCode.Corrupt;
                    }

                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to check database integrity.").Trace(ex);
                    // A SQLiteException's own result code becomes the status. Any other exception
                    // falls through to the connection's last result code.
                    if (ex is SQLiteException sqliteException) return sqliteException.ResultCode;
                }

                return status ?? connection.ResultCode();
            }

            private void SetAccessRules(string path)
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(path);

                    if (attributes.HasFlag(FileAttributes.Directory))
                    {
                        // folder
                        if (!AclHelper.SetAccessRules(new DirectoryInfo(path)))
                            _log.Warning($"Access rules for {path} not set");

                        return;
                    }

                    // file
                    if (!AclHelper.SetAccessRules(new FileInfo(path)))
                        _log.Warning($"Access rules for {path} not set");
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to set access controls!").Debug(ex, path);
                    throw;
                }
            }

            /// <summary>
            /// A failed rule check and an exception during the check both lead to
            /// DeleteFileSystemItem. If that deletion throws inside the catch, the exception
            /// reaches the caller.
            /// </summary>
            private void CheckAccessRules(string path, FileCheckBehavior behavior)
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(path);

                    if (attributes.HasFlag(FileAttributes.Directory))
                    {
                        // folder
                        if(!AclHelper.CheckAccessRules(new DirectoryInfo(path), s => _log.Debug($"{path}:\n{s}")))
                            DeleteFileSystemItem(path, behavior, _log);

                        return;
                    }

                    // file
                    if (!AclHelper.CheckAccessRules(new FileInfo(path), s => _log.Debug($"{path}:\n{s}")))
                        DeleteFileSystemItem(path, behavior, _log);
                }
                catch (Exception ex)
                {
                    _log.Error("Failed to check access controls!").Debug(ex, path);
                    DeleteFileSystemItem(path, behavior, _log);
                }
            }

            private void CreateDataDirectory()
            {
                CleanupPath();

                // check Db folder
                string folder = Path.GetDirectoryName(DataSource)!;
                if (Directory.Exists(folder))
                    CheckAccessRules(folder, CurrentFileCheckBehavior); // will create the folder automatically if failed

                // create the folder if needed
                if (!Directory.Exists(folder))
                {
                    _log.Debug("About to create Database directory");
                    Directory.CreateDirectory(folder);
                    _log.Info("Database directory created");
                }

                // Access rules are applied on every start, to an existing folder as well as a new
                // one.
                SetAccessRules(folder);
            }

            private async Task CreateDataFile(CancellationToken ct)
            {
                if (File.Exists(DataSource))
                    CheckAccessRules(DataSource, CurrentFileCheckBehavior);

                // A missing or freshly emptied file has no reference table and fails the schema
                // check, so it also reaches the create step below.
                bool healthy = await IsDbFileHealthy(ct);

                if (healthy)
                    healthy = await IsDbSchemaHealthy(ct);

                if (healthy)
                    return;

                // Any file that fails either check is moved aside, or deleted if the move fails,
                // before a new empty file is created in its place.
                BackupDatabase();

                _log.Debug("Creating the database file.");

                // This creates an empty file; CreateDatabaseAsync adds the reference table later.
                SQLiteConnection.CreateFile(DataSource);
                _log.Info("Database created");

                SetAccessRules(DataSource);
            }

            private async Task<bool> IsDbFileHealthy(CancellationToken ct)
            {
                SQLiteErrorCode status = await GetDatabaseStatusAsync(ct);

                // Only these two codes mark the file as bad. Any other code, such as a busy or
                // locked database, counts as healthy here and is left to the schema check.
                if (status is SQLiteErrorCode.Corrupt or SQLiteErrorCode.NotADb)
                {
                    _log.Error($"Bad database status ({status})");
                    return false;
                }

                return true;
            }

            private async Task<bool> IsDbSchemaHealthy(CancellationToken ct)
            {
                try
                {
                    using SQLiteConnection connection = await GetConnectionAsync(ct);

                    if (!TableExists(RefTableName, connection))
                    {
                        _log.Error("No Reference Table");
                        return false;
                    }

                    var referencedTableNames = GetRefTableTableNames(connection);  
                    // ExecuteReferenceTableQuery returns null rather than an empty sequence when
                    // the query yields no rows. A reference table with no entries therefore also
                    // makes the file unhealthy.
                    if (referencedTableNames is null)
                    {
                        _log.Error("Empty Reference Table");
                        return false;
                    }

                    var actualTableNames = GetActualTableNames(connection);  
                    if (actualTableNames is null)
                    {
                        _log.Error("The Reference Table is the only table in the DB");
                        return false;
                    }

                    // Exactly one table in the file may be missing from the reference table, and
                    // it must be the reference table itself, which never lists itself. Single
                    // throws when no name or several names remain. The catch below turns that into
                    // an unhealthy result, so any stray table causes the whole file to be backed
                    // up and recreated.
                    string? name = actualTableNames.Except(referencedTableNames).Single();
                    if (string.CompareOrdinal(name, RefTableName) != 0)
                    {
                        _log.Error($"Unexpected {name} table in DB ");
                        return false;
                    }

                    if (referencedTableNames.Except(actualTableNames).Any())
                    {
                        _log.Error("One or more unexpected tables in Reference Table");
                        return false;
                    }

                    return true;
                }
                catch(Exception ex)
                {
                    // Several exceptions can be thrown due to database corruption, we don't try to be too specific
                    _log.Error("Mismatch between reference table content and actual DB content").Debug(ex);
                    return false;
                }

            }

            // Get the values of the TableNameColumn field from the RefTableName table
            private IEnumerable<string?>? GetRefTableTableNames(SQLiteConnection connection)
                => ExecuteReferenceTableQuery(connection, $"Select \"{RefTableNameColumn}\" from \"{RefTableName}\"");

            // Get the values of the name column for all tables except the ones that start with "sqlite_"
            private IEnumerable<string?>? GetActualTableNames(SQLiteConnection connection)
                => ExecuteReferenceTableQuery(
                    connection, $"Select name from 'sqlite_schema' Where type = 'table' And substr(name, 1, 7) <> 'sqlite_'");

            private IEnumerable<string?>? ExecuteReferenceTableQuery(SQLiteConnection connection, string command)
            {
                try
                {
                    using SQLiteCommand cmd = new SQLiteCommand(command, connection);
                    using DataSet dataSet = new();
                    using SQLiteDataAdapter sda = new(cmd);
                    int result = sda.Fill(dataSet);

                    if (result < 1) throw new DtpException("Empty query result");

                    return dataSet.Tables[0].Rows.Cast<DataRow>().Select(row => row.Field<string>(0));
                }
                catch (Exception ex)
                {
                    _log.Error("Cannot retrieve any row from the table").Debug(ex);
                    return null;
                }
            }

            private void BackupDatabase()
            {
                if (!File.Exists(DataSource))
                    return;

                // https://learn.microsoft.com/en-us/dotnet/standard/base-types/custom-date-and-time-format-strings?redirectedfrom=MSDN#utc-z-specifier
                // ISO 8601 UTC time + .bak
                string backupFileName = DataSource + "." + DateTime.UtcNow.ToString("yyyy-MM-dd_HHmmssZ") +".bak";

                try
                {
                    // We need to make sure no connection are open on that database
                    SQLiteConnection.ClearAllPools();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    _log.Debug($"Backing up the database to {backupFileName}");
                    File.Move(DataSource, backupFileName);
                    _log.Info("Database was backed up");
                }
                catch (Exception ex)
                {
                    _log.Error("Cannot backup the database").Debug(ex, backupFileName);
                    // If the move fails, the database is deleted instead. DeleteDataBase only logs
                    // its own failure, so the caller goes on to create the file either way.
                    DeleteDataBase();
                }
            }

            private void DeleteDataBase()
            {
                try
                {
                    _log.Debug("Deleting the database.");
                    File.Delete(DataSource);
                    _log.Info("Database deleted.");
                }
                catch (Exception ex)
                {
                    _log.Error("The database could not be deleted").Debug(ex);
                }
            }


            #endregion

            #region IDisposable impl

            /// <summary>
            /// No connection is kept between calls, so disposal only records the state.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!_disposedValue)
                {
                    _disposedValue = true;
                }
            }

            /// <inheritdoc />
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion
        }
    }
}

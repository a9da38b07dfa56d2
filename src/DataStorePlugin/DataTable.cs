/*
 * Wraps one SQLite table behind IDataTable. Each public operation opens its own connection through
 * GetConnectionAsync, builds SQL text from the table name and the caller's parameters, runs it and
 * disposes the connection. The streaming read is the exception: its nested DataReader owns the
 * connection and command until it is disposed. Inserts bind values through FillParameters, which
 * converts them to types SQLite stores; reads, updates and deletes write condition values into the
 * SQL text through helper formatting. AddIndexAsync records lenient unique indexes in a list that
 * CreateRecordAsync later checks, so matching constraint errors become a zero result. Most
 * failures are logged and rethrown as DataStoreException.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using IDataReader = Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.IDataReader;

namespace Torritix.TechHub.DataManager
{
    internal class DataTable : IDataTable
    {
        /// <summary>
        /// Single text layout for stored timestamps, with millisecond precision. It is used both to
        /// check caller-supplied strings and to format DateTimeOffset values, so every stored time
        /// has the same shape.
        /// </summary>
        private const string DB_EPOCH_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>
        /// Set only by Dispose(bool). The table holds a connection string rather than an open
        /// connection, so disposing releases nothing else.
        /// </summary>
        private bool _disposedValue;
        private readonly IDtpLog Log;
        private readonly string _connectionString;
        /// <summary>
        /// Column lists, in the form "Table.Col1, Table.Col2", of unique indexes created with
        /// UniqueOnlyIfValuesAreDifferent. CreateRecordAsync searches SQLite error messages for
        /// them. The list lives only in memory, so a new DataTable for the same table starts with
        /// it empty.
        /// </summary>
        private List<string> _ignoreConstraints = new List<string>();
        public DataTable(string tableName, VersionInfo tableVersion, string connectionString, IDtpLog log)
        {
            // The name is canonicalized once here and then interpolated into every statement this
            // class builds.
            TableName = SQLiteHelper.Canonicalize(tableName);
            TableVersion = tableVersion;
            Log = log;
            _connectionString = connectionString;
        }

        #region for third-party developers

        /// <summary>
        /// Open failures are logged with the exception at debug level and rethrown unchanged. Most
        /// callers call this inside their own try block, which wraps the error in a
        /// DataStoreException.
        /// </summary>
        private async Task<SQLiteConnection> GetConnectionAsync(CancellationToken ct)
        {
            try
            {
                // Current behavior is to create the connection and open it and then pass it to the callers and the callers 
                // are expected to dispose the connection.
                var connection = new SQLiteConnection(_connectionString);
                await connection.OpenAsync(ct);

                return connection;
            }
            catch (Exception e)
            {
                Log.Error("Error opening database").Debug(e);
                throw;
            }
        }

        public string TableName { get; init; }

        public VersionInfo TableVersion { get; init; }

        /// <summary>
        /// Builds a plain text command bound to the given connection. A connection that is not a
        /// SQLiteConnection leaves Connection null because of the as cast.
        /// </summary>
        public IDbCommand CreateCommand(IDbConnection connection, string commandText)
        {
            return new SQLiteCommand
            {
                CommandText = commandText,
                CommandType = CommandType.Text,
                Connection = connection as SQLiteConnection
            };
        }

        [Obsolete("Please use AddIndexAsync as it covers both normal and Unique indexes.")]
        public async Task AddUniqueIndexAsync(IEnumerable<IDbDataParameter> parameters, bool ignoreThrow, CancellationToken ct)
        {
            // true maps to the lenient unique index whose violations CreateRecordAsync swallows;
            // false maps to a strict unique constraint.
            await AddIndexAsync(parameters, ignoreThrow ? UniqueIndexBehavior.UniqueOnlyIfValuesAreDifferent : UniqueIndexBehavior.UniqueConstraint, ct);
        }
        
        public async Task AddIndexAsync(IEnumerable<IDbDataParameter> parameters, UniqueIndexBehavior uniqueIndexBehavior, CancellationToken ct)
        {
            if (parameters == null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            // A single null element rejects the whole call before any SQL is built.
            if (parameters.FirstOrDefault(p => p == null) != null)
            {
                throw new ArgumentNullException(nameof(parameters));
            }

            string commandString = null;
            // Both unique behaviors emit a UNIQUE index. They differ only in whether the index is
            // then recorded in _ignoreConstraints.
            var uniqueKeywordOrEmpty = uniqueIndexBehavior == UniqueIndexBehavior.NormalIndex ? string.Empty : "UNIQUE ";
            try
            {
                IEnumerable<string> fields = parameters.Select(p => SQLiteHelper.Canonicalize(p.ParameterName));
                // Example: table Users with parameters Name and Email gives the index name
                // Users_Name_Email, assuming canonicalization leaves the names as they are.
                // Repeating the call with the same columns then hits "if not exists" and changes
                // nothing.
                var indexName = string.Join("_", fields.Prepend(TableName));                
                
                using (var connection = await GetConnectionAsync(ct))
                {
                    commandString = $"create {uniqueKeywordOrEmpty}INDEX if not exists {indexName} on {TableName} ({string.Join(",", fields)})";
                    using (var command = (SQLiteCommand)CreateCommand(connection, commandString))
                    {
                        await command.ExecuteNonQueryAsync(ct);

                        if (uniqueIndexBehavior == UniqueIndexBehavior.UniqueOnlyIfValuesAreDifferent)
                        {
                            // Recorded only after the statement succeeds, and appended on every
                            // call, so repeated calls add repeated entries. It uses the raw
                            // parameter names in the shape SQLite puts in its unique-constraint
                            // failure message, for example "Users.Name, Users.Email".
                            _ignoreConstraints.Add(string.Join(", ", parameters.Select(p => TableName + "." + p.ParameterName)));
                        }
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                // The message carries the keyword, so a unique index failure reads "Failed to
                // create the UNIQUE index".
                var msg = $"Failed to create the {uniqueKeywordOrEmpty}index";
                Log.Error(msg)
                    .Debug(e, msg + (commandString != null ? $" while executing command \"{commandString}\"" : ""));
                throw GetDataStoreException(e, msg);
            }
        }

        public async Task<int> CreateRecordAsync(IEnumerable<IDbDataParameter> parameters, CancellationToken cancellationToken)
        {
            string commandString = null;
            try
            {
                using (SQLiteConnection connection = await GetConnectionAsync(cancellationToken))
                {
                    Log?.Debug("Creating new record in table: {TableName}", TableName);
                    // This loop only logs the property names of Object-typed values and leaves the
                    // parameters unchanged. A null Value here throws, and the general catch below
                    // wraps it.
                    foreach (var parameter in parameters)
                    {
                        if (parameter.DbType == DbType.Object)
                        {
                            var t = parameter.Value.GetType();
                            var props = t.GetProperties();
                            foreach (var p in props)
                            {
                                Log?.Debug("Adding referenced property: {p}", p.Name);
                            }
                        }
                        
                        
                        
                    }


                    // parameters is enumerated several times (logging, names, types, values), so
                    // it must yield the same sequence each time. Each name serves as both the
                    // column and its placeholder: Name and Age give insert into "Users" (Name,Age)
                    // values (@Name,@Age).
                    IEnumerable<string> fields = parameters.Select(p => SQLiteHelper.Canonicalize(p.ParameterName));
                    var placeholders = fields.Select(f => "@" + f);

                    commandString = $"insert into \"{TableName}\" ({string.Join(",", fields)}) values ({string.Join(",", placeholders)})";

                    using (var command = (SQLiteCommand)CreateCommand(connection, commandString))
                    {
                        var dbTypes = parameters.Select(p => p.DbType);
                        var values = parameters.Select(p => p.Value);
                        // Values and types are paired with the placeholders by position, so all
                        // three sequences must be in the same order.
                        FillParameters(command, fields, values, dbTypes);

                        // Returns the number of inserted rows, so a successful single insert
                        // yields 1.
                        return await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }
            catch (SQLiteException e)
            {
                // A SQLite error whose message contains "already tracked" is reported as 0 rows
                // inserted instead of an error.
                if (e.Message.Contains("already tracked"))
                {
                    return 0;
                }

                // This is a substring match, so any recorded column list that appears anywhere in
                // the message suppresses the error.
                if (_ignoreConstraints.Any(c => e.Message.Contains(c)))
                {
                    // ignore the exception if the constraint exception is for a unique index with values being different as specified when AddIndex was called.
                    return 0;
                }

                var msg = $"Failed to create a new record in {TableName}";
                Log.Debug(e, msg + (commandString != null ? $" while executing command \"{commandString}\"" : ""));
                Log.Error(msg);
                // For SQLiteException, GetDataStoreException puts the full exception text into the
                // message instead of keeping it as the inner exception.
                throw GetDataStoreException(e, msg);
            }
            catch (Exception e)
            {
                var msg = $"Failed to create a new record in {TableName}";
                Log.Debug(e, msg + (commandString != null ? $" while executing command \"{commandString}\"" : ""));
                Log.Error(msg);
                throw GetDataStoreException(e, msg);
            }
        }

        public async Task<DataSet> ReadRecordAsync(IEnumerable<(IDbDataParameter, string)> conditionParameters, string conjuctionParameter, CancellationToken cancellationToken)
        {
            string sqlCommand = null;
            try
            {
                sqlCommand = $"select * from \"{TableName}\"";                
                // A null condition list reads every row. Conditions are rendered into the SQL text
                // by FormatParametersAndValues rather than bound as command parameters.
                if (conditionParameters != null)
                {
                    sqlCommand += " where " + conditionParameters.FormatParametersAndValues(conjuctionParameter);
                }               

                return await GetDataSetAsync(sqlCommand, cancellationToken);
            }
            catch (Exception e)
            {
                var msg = $"Failed to retrieve the data from database";
                Log.Error(msg).Debug(e, msg + (sqlCommand != null ? $" while executing command \"{sqlCommand}\"" : ""));
                throw GetDataStoreException(e, msg);
            }
        }

        public async Task<DataSet> ReadRecordInnerJoinAsync(IDataTable other, IEnumerable<(IDbDataParameter, IDbDataParameter)> joinParameters, IEnumerable<(IDbDataParameter, string)> conditionParameters, string conjuctionParameter, CancellationToken cancellationToken)
        {
            // Join pairs are required; the where conditions stay optional, as in ReadRecordAsync.
            if (joinParameters == null)
            {
                throw new ArgumentNullException(nameof(joinParameters));    
            }

            string sqlCommand = null;
            try
            {
                sqlCommand = $"select * from \"{TableName}\" inner join \"{other.TableName}\"";                
                // FormatJoinParameters receives both table names along with the column pairs and
                // returns the text that follows "on".
                sqlCommand = sqlCommand + " on " + SQLiteHelper.FormatJoinParameters(TableName, other.TableName, joinParameters);

                if (conditionParameters != null)
                {
                    sqlCommand = sqlCommand + " where " + conditionParameters.FormatParametersAndValues(conjuctionParameter);
                }

                return await GetDataSetAsync(sqlCommand, cancellationToken);
            }
            catch (Exception e)
            {
                var msg = $"Failed to retrieve the data from database";
                Log.Error(msg).Debug(e, msg + (sqlCommand != null ? $" while executing command \"{sqlCommand}\"" : ""));
                throw GetDataStoreException(e, msg);
            }
        }

        /// <summary>
        /// Loads the whole result into memory. The single result table is always named after this
        /// table, even when the query is a join.
        /// </summary>
        private async Task<DataSet> GetDataSetAsync(string sqlCommand, CancellationToken ct)
        {
            using (var connection = await GetConnectionAsync(ct))
            {
                using (var command = (SQLiteCommand)CreateCommand(connection, sqlCommand))
                {
                    DataSet ds = new DataSet();
                    using (var adapter = new SQLiteDataAdapter(command))
                    {
                        adapter.Fill(ds, TableName);
                        return ds;
                    }
                }
            }
        }

        /// <summary>
        /// Binds insert values by position. fields, values and dbTypes are zipped together, so the
        /// shortest sequence decides how many parameters are added. DBNull passes through
        /// unchanged. DateTimeOffset, Guid and Time values are stored as strings. A string for
        /// String, or a non-string for any other type, also passes through. A string for a
        /// non-string type is parsed, and a non-string for String is kept as is.
        /// </summary>
        private void FillParameters(SQLiteCommand command, IEnumerable<string> fields, IEnumerable<object> values, IEnumerable<DbType> dbTypes)
        {
            foreach ((var field, var value, var dbtype) in fields.Zip(values, (f, v) => (f, v)).Zip(dbTypes, (fv, d) => (fv.f, fv.v, d)))
            {
                try
                {
                    var p = command.Parameters.Add(field, dbtype);

                    if (value == DBNull.Value)
                    {
                        p.Value = value;
                        continue;
                    }

                    if (dbtype == DbType.DateTimeOffset)
                    {
                        // A string must already match DB_EPOCH_FORMAT, including milliseconds, and
                        // is then stored unchanged. Anything else throws before the statement
                        // runs.
                        if (value is string text && !IsValid(text))
                        {
                            throw new ArgumentException($"{field} (\"{value}\") does not match the expected format (\"{DB_EPOCH_FORMAT}\")");
                        }

                        // A non-string value must be a DateTimeOffset. It is converted to UTC
                        // first, so 10:00 at offset +02:00 is stored as 08:00 in the epoch layout.
                        p.Value = value is string ? value : ((DateTimeOffset)value).UtcDateTime.ToString(DB_EPOCH_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
                        p.DbType = DbType.String;
                        continue;
                    }

                    // Guid and Time values are stored as their ToString text and rebound as
                    // strings.
                    if (dbtype == DbType.Guid || dbtype == DbType.Time)
                    {
                        p.Value = value is string ? value : value.ToString();
                        p.DbType = DbType.String;
                        continue;
                    }

                    // && binds tighter than ||, so this reads as (String and string) or
                    // (non-String and non-string); both cases keep the value unchanged.
                    if (dbtype == DbType.String && value is string || dbtype != DbType.String && value is not string)
                    {
                        p.Value = value;
                        continue;
                    }

                    // Only a string value bound to a non-string type gets here. Parse uses the
                    // current culture, so for example the decimal separator in a Double string
                    // follows the culture in effect. Types not listed in the switch keep the
                    // original string.
                    var val = value.ToString();
                    p.Value = dbtype switch
                    {
                        DbType.Byte => byte.Parse(val),
                        DbType.SByte => sbyte.Parse(val),
                        DbType.Boolean => bool.Parse(val),
                        DbType.Double => double.Parse(val),
                        DbType.DateTime => DateTime.Parse(val),
                        DbType.Int16 => short.Parse(val),
                        DbType.Int32 => int.Parse(val),
                        DbType.Int64 => long.Parse(val),
                        DbType.Single => float.Parse(val),
                        DbType.Time => TimeSpan.Parse(val),
                        DbType.UInt16 => ushort.Parse(val),
                        DbType.UInt32 => uint.Parse(val),
                        DbType.String => value,
                        _ => value,
                    };
                }
                catch (Exception ex)
                {
                    // The error is logged with the field, value and type, then rethrown.
                    // CreateRecordAsync's catch wraps it in a DataStoreException.
                    Log.Error($"Failed to fill parameter {field}: {ex}").Debug($"Value: {value}, DbType: {dbtype}");
                    throw;
                }
            }

            // Only the layout is checked. The parsed value is discarded, so AssumeUniversal has no
            // effect on the outcome.
            bool IsValid(string dateTimeString)
            {
                return DateTimeOffset.TryParseExact(dateTimeString, DB_EPOCH_FORMAT, null, System.Globalization.DateTimeStyles.AssumeUniversal, out _);
            }
        }

        /// <summary>
        /// Unlike the other methods, failures here are neither logged nor wrapped. The returned
        /// reader owns the connection and command, and the caller must dispose it to close them.
        /// </summary>
        public async Task<IDataReader> ReadRecordStreamAsync(IEnumerable<(IDbDataParameter, string)> conditionParameters, string conjuctionParameter, CancellationToken cancellationToken)
        {
            string sqlCommand = $"select * from \"{TableName}\"";
            if (conditionParameters != null)
            {
                sqlCommand = sqlCommand + " where " + conditionParameters.FormatParametersAndValues(conjuctionParameter);
            }

            SQLiteConnection connection = await GetConnectionAsync(cancellationToken);
            SQLiteCommand command = (SQLiteCommand)CreateCommand(connection, sqlCommand);
            DataReader reader = new DataReader(connection, command);

            try
            {
                return await reader.ExecuteReaderAsync(cancellationToken);
            }
            catch
            {
                // Closes the command and connection when execution fails; Dispose accepts the
                // still-null _reader.
                reader.Dispose();
                throw;
            }
        }

        public async Task<int> UpdateRecordAsync(IDbDataParameter id, IEnumerable<IDbDataParameter> updateParameters, CancellationToken cancellationToken)
        {
            if (updateParameters == null)
            {
                throw new ArgumentNullException(nameof(updateParameters));
            }

            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            string commandString = null;
            try
            {
                // The set clause is rendered as text with "," between assignments; only the id
                // value is bound as a parameter.
                var updateValues = updateParameters.FormatParametersAndValues(",");
                using (var connection = await GetConnectionAsync(cancellationToken))
                {
                    commandString = $"update \"{TableName}\" set {updateValues} where {id.ParameterName} = @id";
                    using (var command = (SQLiteCommand)CreateCommand(connection, commandString))
                    {
                        // The id is bound as its string form, so a numeric id of 5 is sent as "5".
                        command.Parameters.AddWithValue("@id", $"{id.Value}");
                        return await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }
            catch (Exception e)
            {
                var msg = $"Failed to update the data in database.";
                Log.Error(msg).Debug(e, msg + (commandString != null ? $" while executing command \"{commandString}\"" : ""));
                throw GetDataStoreException(e, msg);
            }
        }

        /// <summary>
        /// Builds one of four shapes: the id test joined to the condition list, the condition list
        /// alone, the id test alone, or no where clause at all. The validation and canonicalization
        /// below run before the try block, so their exceptions reach the caller unwrapped. They
        /// also change the caller's parameter objects in place.
        /// </summary>
        public async Task<int> DeleteRecordAsync(IDbDataParameter id, string operation, IEnumerable<IDbDataParameter> conditionParameters, string conditionOperation, string conjunctiveOperator, CancellationToken cancellationToken)
        {
            if (id is not null)
            {
                id.ParameterName = SQLiteHelper.Canonicalize(id.ParameterName);
                id.Value = SQLiteHelper.Canonicalize(id.Value.ToString());
                SQLiteHelper.ValidateLogicalOperator(operation);
            }

            if (conditionParameters is not null)
            {
                if (conditionOperation == null)
                {
                    throw new InvalidOperationException($"Invalid operation provided to evaluate conditional expression");
                }
                
                // Only the exact strings "AND" and "OR" pass; "and" is rejected.
                if (conjunctiveOperator is not "AND" and not "OR")
                {
                    throw new InvalidOperationException($"Invalid conjunctive operator");
                }
                
                foreach (var parameter in conditionParameters)
                {
                    parameter.ParameterName = SQLiteHelper.Canonicalize(parameter.ParameterName);
                    parameter.Value = SQLiteHelper.Canonicalize(parameter.Value.ToString());
                }

                SQLiteHelper.ValidateLogicalOperator(conditionOperation);
                SQLiteHelper.ValidateConjunctionParameter(conjunctiveOperator);
            }
            
            string commandText = null;
            try
            {
                // The condition list is used only when an operation for it was also given.
                if (conditionParameters != null && conditionOperation != null)
                {
                    var conditionClause = conditionParameters.FormatParametersAndValues(conjunctiveOperator, conditionOperation);
                    // Example: id Id, operation "=", value 7 and conjunction AND give: delete from
                    // "T" where Id = '7' AND followed by the condition clause. The id value is
                    // always quoted as text.
                    commandText = id != null && operation != null
                        ? $"delete from \"{TableName}\" where {id.ParameterName} {operation} '{id.Value}' {conjunctiveOperator} {conditionClause}"
                        : $"delete from \"{TableName}\" where {conditionClause}";
                                        
                }
                else if (id != null && operation != null)
                {
                    commandText = $"delete from \"{TableName}\" where {id.ParameterName} {operation} '{id.Value}'";
                }
                else
                {
                    // With neither an id plus operation nor conditions, the statement has no where
                    // clause and removes every row in the table.
                    commandText = $"delete from \"{TableName}\"";
                }
                
                using (var connection = await GetConnectionAsync(cancellationToken))
                {
                    using (var command = (SQLiteCommand)CreateCommand(connection, commandText))
                    {
                        return await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }
            catch (Exception e)
            {
                var msg = $"Failed to delete the data from table {TableName}.";
                Log.Error(msg).Debug(e, msg + (commandText != null ? $" while executing command \"{commandText}\"" : ""));
                throw GetDataStoreException(e, msg);
            }
        }

        public Task<int> DeleteRecordAsync(IDbDataParameter id, string operation, CancellationToken cancellationToken)
        {
            // Passes null conditions, so only the id shape or the delete-all shape can result.
            return DeleteRecordAsync(id, operation, null, null, null, cancellationToken);
        }

        /// <summary>
        /// SQLite errors are flattened into the message text through ex.ToString() instead of being
        /// kept as InnerException; other exceptions are kept as inner.
        /// </summary>
        private DataStoreException GetDataStoreException(Exception ex, string msg)
        {
            if (ex is SQLiteException)
            {
                return new DataStoreException($"{msg}: {ex}");
            }

            return new DataStoreException(msg, ex);
        }

        #region IDisposable Support

        /// <summary>
        /// Only marks the instance disposed; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Streams rows from one command and owns its connection and command. ExecuteReaderAsync
        /// must run first, because HasRows, ReadAsync, GetFieldValue and IsDBNull all use _reader.
        /// </summary>
        class DataReader : IDataReader
        {
            private readonly SQLiteConnection _connection;
            private readonly SQLiteCommand _command;
            private System.Data.Common.DbDataReader _reader;

            public DataReader(SQLiteConnection connection, SQLiteCommand command)
            {
                _connection = connection;
                _command = command;
            }

            public bool HasRows { get { return _reader.HasRows; } }

            public Task<bool> ReadAsync(CancellationToken ct)
            {
                return _reader.ReadAsync(ct);
            }

            public async Task<DataReader> ExecuteReaderAsync(CancellationToken ct)
            {
                _reader = await _command.ExecuteReaderAsync(ct);

                // Returns itself, so the caller receives a reader that is already positioned
                // before the first row.
                return this;
            }

            /// <summary>
            /// Releases the reader, the command and then the connection, in the reverse order of
            /// their creation.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                await _reader.DisposeAsync();
                _command.Dispose();
                _connection.Dispose();
            }

            public void Dispose()
            {
                _reader?.Dispose();
                _command.Dispose();
                _connection.Dispose();
            }

            public T GetFieldValue<T>(string field)
            {
                return _reader.GetFieldValue<T>(field);
            }

            public bool IsDBNull(string field)
            {
                return _reader.IsDBNull(field);
            }
        }
        #endregion
    }
}

/*
 * Starts a Data Store Plugin for each test the way the agent would, on a temporary database folder
 * of its own, and gives the tests short helpers over its interface. The constructor points
 * KnownFolders.Database at that folder before it starts the plug-in. Dispose stops the plug-in,
 * closes SQLite's pooled connections and deletes the folder. Restart does the same stop and clear
 * steps, then starts a new plug-in, and the Store property follows it. The helpers build
 * parameters and conditions, fill a Devices table and read a column back in a fixed order.
 */
using System.Data;
using System.Data.SQLite;
using Torritix.Client.Framework.Agent;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Xunit;

namespace Torritix.TechHub.DataManager.Tests;

// KnownFolders and SQLite's connection pools are process-wide: the tests run one at a time.
[CollectionDefinition(Name, DisableParallelization = true)]
public class DataStoreCollection
{
    /// <summary>
    /// This one name ties the collection definition to the Collection attribute below.
    /// DisableParallelization keeps this collection from running alongside any other.
    /// </summary>
    public const string Name = "DataStore";
}

/// <summary>Each test starts the plug-in as the agent does, on a database folder of its own.</summary>
[Collection(DataStoreCollection.Name)]
public abstract class PluginTestBase : IDisposable
{
    protected static readonly CancellationToken Ct = CancellationToken.None;
    protected static readonly VersionInfo V1 = new(1, 0, 0, 0);

    protected static readonly ColumnInfo[] DeviceSchema =
    [
        new("Id", typeof(int), ColumnConstraint.PrimaryKey),
        new("Name", typeof(string), ColumnConstraint.NotNull),
        new("Seen", typeof(DateTimeOffset), ColumnConstraint.None),
    ];

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder. The "N" format
    /// writes the GUID as 32 hex digits without dashes.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "dtpdb-" + Guid.NewGuid().ToString("N"));
    protected DataStorePlugin Plugin;

    protected PluginTestBase()
    {
        // KnownFolders.Database is static, so it is set here, before Start, for this test's
        // plug-in. The serial collection keeps another test from changing it in between.
        KnownFolders.Database = Folder;
        Plugin = Start();
    }

    /// <summary>
    /// Plugin is read on each use, so after Restart this gives the new plug-in. Callers see only
    /// the interface that other plug-ins get.
    /// </summary>
    protected IDataStorePlugin Store => Plugin;

    protected string DatabaseFile => Path.Combine(Folder, "DTPDB.DB");

    protected static DataStorePlugin Start()
    {
        var plugin = new DataStorePlugin(AgentInstance.Current);
        plugin.OnStartPlugin();
        return plugin;
    }

    /// <summary>Stops the plug-in, lets the files be changed while no connection is open, and starts a new one.</summary>
    protected void Restart(Action whileStopped = null)
    {
        Plugin.OnStopPlugin();
        // This closes the pooled connections that could still hold the database file while
        // whileStopped changes it.
        SQLiteConnection.ClearAllPools();
        whileStopped?.Invoke();
        Plugin = Start();
    }

    /// <summary>
    /// The parameter is made by the plug-in's own CreateParameterAsync, so its conversions apply,
    /// such as a DateTimeOffset turned into UTC text. String is the default type.
    /// </summary>
    protected async Task<IDbDataParameter> Param(string name, object value, DbType dbType = DbType.String)
        => await Store.CreateParameterAsync(name, value, dbType, Ct);

    protected async Task<(IDbDataParameter, string)> Condition(string name, string op, object value, DbType dbType = DbType.String)
        => (await Param(name, value, dbType), op);

    /// <summary>Creates the Devices table with one row a name, their Ids counting from 1.</summary>
    protected async Task<RegisteredObject> CreateDevicesAsync(params string[] names)
    {
        // OpenOrCreate reopens a Devices table that already exists. With names ("alpha", "beta")
        // the loop stores Id 1 alpha and Id 2 beta; with no names the table stays empty.
        RegisteredObject devices = await Store.CreateTableReferenceAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenOrCreate, Ct);
        for (int i = 0; i < names.Length; i++)
        {
            await Store.CreateRecordByReferenceAsync(devices, [await Param("Id", i + 1, DbType.Int32), await Param("Name", names[i])], Ct);
        }
        return devices;
    }

    /// <summary>
    /// The read promises no row order, so the values are sorted ordinally, and capitals come before
    /// lower case: "BETA" sorts before "alpha". A null column becomes an empty string, since DBNull
    /// formats to "".
    /// </summary>
    protected static string[] Column(DataSet dataSet, string column)
        => dataSet.Tables[0].Rows.Cast<DataRow>().Select(row => $"{row[column]}").Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Null conditions and a null conjunction read every row.
    /// </summary>
    protected async Task<string[]> DeviceNamesAsync(RegisteredObject devices)
        => Column(await Store.ReadRecordByReferenceAsync(devices, null, null, Ct), "Name");

    public void Dispose()
    {
        Plugin.OnStopPlugin();
        // As in Restart, the pooled connections are closed first, so the folder and the database
        // file in it can be deleted.
        SQLiteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

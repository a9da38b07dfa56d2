/*
 * Uses xUnit to check how the data store plugin starts and restarts. A fresh start creates the
 * database file and reports itself initialized, and store calls made before start wait for it.
 * Tables and rows survive a restart without adding backup files, and a database that is corrupt,
 * out of step with its own bookkeeping, or kept in a badly placed folder is made anew. Most tests
 * give Restart a step that changes the database file or its folder directly, then check the
 * outcome through the SDK store interfaces.
 */
using System.Data.SQLite;
using Torritix.Client.Framework.Agent;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Xunit;
using PluginInformation = Torritix.TechHub.Common.PluginInformation.DataManager.DataStorePlugin;

namespace Torritix.TechHub.DataManager.Tests;

public class StartTests : PluginTestBase
{
    [Fact]
    public async Task Start_CreatesTheDatabaseAndSignalsInitialized()
    {
        Assert.Equal(InitializationState.Initialized, await Plugin.GetCurrentInitializationStateAsync());
        Assert.Equal(PluginInformation.Guid, Plugin.GetAgentPluginInfo().PluginGuid);
        Assert.True(await Store.IsNewDataStoreAsync(Ct));
        Assert.True(File.Exists(DatabaseFile));
    }

    [Fact]
    public async Task CallsWaitUntilThePluginIsStarted()
    {
        Plugin.OnStopPlugin();
        // The replacement instance is not started, which lets the test watch a store call made
        // before OnStartPlugin.
        Plugin = new DataStorePlugin(AgentInstance.Current);

        Task<IDataTable> waiting = Store.CreateTableAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenOrCreate, Ct);
        // Checked before anything is awaited: the creation task must still be pending while the
        // plugin reports NotInitialized.
        Assert.False(waiting.IsCompleted);
        Assert.Equal(InitializationState.NotInitialized, await Plugin.GetCurrentInitializationStateAsync());

        Plugin.OnStartPlugin();
        Assert.Equal("Devices", (await waiting).TableName);
    }

    [Fact]
    public async Task Restart_KeepsTablesAndRows()
    {
        var devices = await CreateDevicesAsync("alpha", "beta");
        // Counted so the test can show that reopening an intact database creates no extra .bak
        // file.
        int backups = Directory.GetFiles(Folder, "*.bak").Length;

        Restart();

        devices = await Store.CreateTableReferenceAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenExisting, Ct);
        Assert.Equal(["alpha", "beta"], await DeviceNamesAsync(devices));
        Assert.Equal(backups, Directory.GetFiles(Folder, "*.bak").Length);
    }

    [Theory]
    [InlineData("insert into \"5600d978-2148-4700-a8a3-a6493afb72e7\" values ('Ghost', '1.0.0.0')")]
    [InlineData("create table Stray (A TEXT)")]
    [InlineData("pragma writable_schema = on; update sqlite_schema set sql = replace(sql, '\"Seen\" TEXT', '\"Seen\" TEXT Not Null') where name = 'Devices'")]
    public async Task Restart_RemakesADatabaseWhoseReferenceTableDisagreesWithItsTables(string change)
    {
        await CreateDevicesAsync("alpha");

        Restart(() =>
        {
            // Pooling=False means no pooled handle stays open on the file after the using block
            // disposes the connection.
            using var connection = new SQLiteConnection($"Data Source={DatabaseFile};Pooling=False");
            connection.Open();
            new SQLiteCommand(change, connection).ExecuteNonQuery();
        });

        await Assert.ThrowsAsync<DataStoreException>(
            () => Store.CreateTableAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenExisting, Ct));
    }

    [Fact]
    public async Task Restart_MakesACorruptDatabaseAnew()
    {
        // 8192 bytes of the letter x lack the SQLite file header, so the file cannot be opened as
        // a database and has to be replaced.
        byte[] garbage = new byte[8192];
        Array.Fill(garbage, (byte)'x');

        Restart(() => File.WriteAllBytes(DatabaseFile, garbage));

        Assert.Equal(["alpha"], await DeviceNamesAsync(await CreateDevicesAsync("alpha")));
    }

    [Fact]
    public void Start_RemovesAnUntrustedDatabasePath()
    {
        // a folder that others may write to is deleted with what it holds
        string stray = Path.Combine(Folder, "stray");
        Restart(() =>
        {
            File.WriteAllText(stray, "x");
            // 0b111_111_111 is mode 777: read, write and execute for owner, group and others.
            File.SetUnixFileMode(Folder, (UnixFileMode)0b111_111_111);
        });
        Assert.False(File.Exists(stray));
        Assert.True(File.Exists(DatabaseFile));

        // a file where the folder should be is deleted before the folder is made
        Restart(() =>
        {
            Directory.Delete(Folder, true);
            // A regular file now sits at the folder's path, so the folder cannot be created until
            // that file is removed.
            File.WriteAllText(Folder, "x");
        });
        Assert.True(File.Exists(DatabaseFile));
    }
}

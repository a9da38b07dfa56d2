// Example host: plays the agent's part for the Data Store Plugin (construct, start, hand its interface to a caller, stop)
// and no more. The plug-in's log goes to standard error, the stored rows to standard output.
using System.Data;
using Torritix.Client.Framework.Agent;
using Torritix.TechHub.DataManager;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: DataStoreHost <database folder> [text ...]");
    return 1;
}

KnownFolders.Database = Path.GetFullPath(args[0]);
DataStorePlugin plugin = new(AgentInstance.Current);
plugin.OnStartPlugin();
AgentPluginInfo info = plugin.GetAgentPluginInfo();
Console.WriteLine($"{info.PluginName} {info.PluginVersion} {info.PluginGuid:B}: {info.PluginDescription}");

await StoreNotesAsync(plugin, args.Skip(1));

plugin.OnStopPlugin();
return 0;

// A caller of the plug-in's interface, as another plug-in of the agent would be.
static async Task StoreNotesAsync(IDataStorePlugin dataStore, IEnumerable<string> texts)
{
    CancellationToken ct = CancellationToken.None;
    ColumnInfo[] schema =
    [
        new("Id", typeof(Guid), ColumnConstraint.PrimaryKey),
        new("Text", typeof(string), ColumnConstraint.NotNull),
        new("Created", typeof(DateTimeOffset), ColumnConstraint.NotNull),
    ];
    var notes = await dataStore.CreateTableReferenceAsync("Notes", new VersionInfo(1, 0, 0, 0), schema, CreationDisposition.OpenOrCreate, ct);

    foreach (string text in texts)
    {
        IDbDataParameter[] record =
        [
            await dataStore.CreateParameterAsync("Id", Guid.NewGuid(), DbType.Guid, ct),
            await dataStore.CreateParameterAsync("Text", text, DbType.String, ct),
            await dataStore.CreateParameterAsync("Created", DateTimeOffset.Now, DbType.DateTimeOffset, ct),
        ];
        await dataStore.CreateRecordByReferenceAsync(notes, record, ct);
    }

    DataSet rows = await dataStore.ReadRecordByReferenceAsync(notes, null, null, ct);
    foreach (DataRow row in rows.Tables[0].Rows)
        Console.WriteLine($"{row["Created"]} UTC  {row["Text"]}  ({row["Id"]})");
}

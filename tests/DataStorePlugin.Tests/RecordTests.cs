/*
 * Exercises the plug-in's record operations through the interface that other plug-ins use, each
 * test on a fresh database from PluginTestBase. Parameters and date handling come first. Then come
 * creating rows, reading them with conditions, joining, streaming, updating and deleting, and last
 * the indexes and the rejection of bad input. Most tests fill the Devices table, whose Ids count
 * from 1 in name order, and some add an Owners table keyed by a Devices Id. Read results go
 * through Column, which sorts them, so the expected arrays are in ordinal order.
 */
using System.Data;
using System.Data.SQLite;
using Torritix.Client.Framework.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Xunit;
using IDataReader = Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager.IDataReader;

namespace Torritix.TechHub.DataManager.Tests;

public class RecordTests : PluginTestBase
{
    /// <summary>
    /// DeviceId holds a Devices Id, and the join test pairs this column with Devices.Id.
    /// </summary>
    private static readonly ColumnInfo[] OwnerSchema =
    [
        new("DeviceId", typeof(int), ColumnConstraint.PrimaryKey),
        new("Owner", typeof(string), ColumnConstraint.NotNull),
    ];

    [Fact]
    public async Task Parameters_StoreDatesInUtcAndParseThemBack()
    {
        // 03:04:05.678 at +02:00 is 01:04:05.678 UTC.
        var seen = new DateTimeOffset(2026, 1, 2, 3, 4, 5, 678, TimeSpan.FromHours(2));

        // The parameter's Value is UTC text with milliseconds, whether it is given a
        // DateTimeOffset or an ISO text with an offset. Parsing that text back gives an equal
        // DateTimeOffset, because equality compares the instant and not the offset.
        Assert.Equal("2026-01-02 01:04:05.678", (await Param("Seen", seen, DbType.DateTimeOffset)).Value);
        Assert.Equal("2026-01-02 01:04:05.678", (await Param("Seen", "2026-01-02T03:04:05.678+02:00", DbType.DateTimeOffset)).Value);
        Assert.Equal(seen, await Store.ParseDateTimeDbFormatAsync("2026-01-02 01:04:05.678", Ct));

        // An int given as a date fails with DataStoreException, and so does a text in another
        // layout than the stored one.
        await Assert.ThrowsAsync<DataStoreException>(() => Param("Seen", 42, DbType.DateTimeOffset));
        await Assert.ThrowsAsync<DataStoreException>(() => Store.ParseDateTimeDbFormatAsync("02/01/2026", Ct).AsTask());
    }

    [Fact]
    public async Task CreateRecord_StoresEveryColumn()
    {
        var devices = await CreateDevicesAsync();
        var seen = new DateTimeOffset(2026, 1, 2, 3, 4, 5, 678, TimeSpan.Zero);

        // The single quote in "O'Brien" must be stored and read back unchanged.
        int rows = await Store.CreateRecordByReferenceAsync(devices,
            [await Param("Id", 7, DbType.Int32), await Param("Name", "O'Brien"), await Param("Seen", seen, DbType.DateTimeOffset)], Ct);

        Assert.Equal(1, rows);
        DataRow row = (await Store.ReadRecordByReferenceAsync(devices, null, null, Ct)).Tables[0].Rows[0];
        // The Id comes back as a long (7L), not as the int that was passed in.
        Assert.Equal((7L, "O'Brien"), ((long)row["Id"], (string)row["Name"]));
        // Seen is read back as text and parses to the same moment.
        Assert.Equal(seen, await Store.ParseDateTimeDbFormatAsync((string)row["Seen"], Ct));

        // a caller's own parameter may carry the DateTimeOffset itself, with another offset
        await Store.CreateRecordByReferenceAsync(devices, [await Param("Id", 8, DbType.Int32), await Param("Name", "x"),
            new SQLiteParameter("Seen", DbType.DateTimeOffset) { Value = seen.ToOffset(TimeSpan.FromHours(2)) }], Ct);
        // Id 8 picks the row written with the caller's own SQLiteParameter. Its value was given at
        // +02:00, and the test expects the same moment as seen back.
        var stamped = await Store.ReadRecordByReferenceAsync(devices, [await Condition("Id", "=", 8, DbType.Int32)], null, Ct);
        Assert.Equal(seen, await Store.ParseDateTimeDbFormatAsync(Column(stamped, "Seen")[0], Ct));
    }

    [Fact]
    public async Task ReadRecord_KeepsTheRowsThatMeetItsConditions()
    {
        // The Ids are 1 alpha, 2 beta and 3 gamma.
        var devices = await CreateDevicesAsync("alpha", "beta", "gamma");

        var beta = await Store.ReadRecordByReferenceAsync(devices, [await Condition("Name", "=", "beta")], null, Ct);
        var notFirst = await Store.ReadRecordByReferenceAsync(devices, [await Condition("Id", ">", 1, DbType.Int32)], null, Ct);
        var either = await Store.ReadRecordByReferenceAsync(devices,
            [await Condition("Name", "LIKE", "a%"), await Condition("Name", "=", "gamma")], "OR", Ct);
        var both = await Store.ReadRecordByReferenceAsync(devices,
            [await Condition("Name", "LIKE", "%a"), await Condition("Id", "<>", 1, DbType.Int32)], "AND", Ct);

        // Id > 1 leaves beta and gamma. LIKE "a%" keeps only alpha, and OR adds gamma. All three
        // names end in a, so LIKE "%a" keeps all three, and Id <> 1 then drops alpha.
        Assert.Equal(["beta"], Column(beta, "Name"));
        Assert.Equal(["beta", "gamma"], Column(notFirst, "Name"));
        Assert.Equal(["alpha", "gamma"], Column(either, "Name"));
        Assert.Equal(["beta", "gamma"], Column(both, "Name"));
    }

    [Fact]
    public async Task ReadRecordInnerJoin_PairsTheRowsOfTwoTables()
    {
        var devices = await CreateDevicesAsync("alpha", "beta", "gamma");
        // ann owns device 1 (alpha) and bob owns device 3 (gamma); beta has no owner.
        var owners = await CreateOwnersAsync((1, "ann"), (3, "bob"));

        // Devices.Id is paired with Owners.DeviceId, and the inner join drops beta, which has no
        // owner row.
        var joined = await Store.ReadRecordInnerJoinByReferenceAsync(devices, owners,
            [(await Param("Id", 0, DbType.Int32), await Param("DeviceId", 0, DbType.Int32))], cancellationToken: Ct);
        // The condition names its column together with its table, Owners.Owner. bob owns only
        // device 3, which is gamma.
        var bobs = await Store.ReadRecordInnerJoinByReferenceAsync(devices, owners,
            [(await Param("Id", 0, DbType.Int32), await Param("DeviceId", 0, DbType.Int32))], [await Condition("Owners.Owner", "=", "bob")], null, Ct);

        Assert.Equal(["alpha", "gamma"], Column(joined, "Name"));
        Assert.Equal(["gamma"], Column(bobs, "Name"));
    }

    [Fact]
    public async Task ReadRecordStream_ReadsRowByRow()
    {
        await CreateDevicesAsync("alpha", "beta");
        // The stream read is offered on IDataTable and not on the plug-in's interface, so the
        // table made above is opened again as an object with OpenExisting.
        IDataTable devices = await Store.CreateTableAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenExisting, Ct);

        // Id >= 2 matches only beta. The await using disposes the reader at the end of the test.
        await using IDataReader reader = await devices.ReadRecordStreamAsync([await Condition("Id", ">=", 2, DbType.Int32)], null, Ct);

        Assert.True(reader.HasRows);
        Assert.True(await reader.ReadAsync(Ct));
        Assert.Equal("beta", reader.GetFieldValue<string>("Name"));
        // CreateDevicesAsync never sets Seen, a column with no constraint, so Seen is null.
        Assert.True(reader.IsDBNull("Seen"));
        Assert.False(await reader.ReadAsync(Ct));
    }

    [Fact]
    public async Task UpdateRecord_ChangesTheRowWithTheId()
    {
        var devices = await CreateDevicesAsync("alpha", "beta");

        // Seen is given as text in the stored layout, with no offset.
        int rows = await Store.UpdateRecordByReferenceAsync(devices, await Param("Id", 2, DbType.Int32),
            [await Param("Name", "BETA"), await Param("Seen", "2026-01-02 03:04:05.678", DbType.DateTimeOffset)], Ct);

        Assert.Equal(1, rows);
        var updated = await Store.ReadRecordByReferenceAsync(devices, [await Condition("Id", "=", 2, DbType.Int32)], null, Ct);
        Assert.Equal(["BETA"], Column(updated, "Name"));
        // The text with no offset is expected back unchanged.
        Assert.Equal(["2026-01-02 03:04:05.678"], Column(updated, "Seen"));
        // Ordinal order puts "BETA" before "alpha", because 'B' sorts before 'a'. The row for
        // alpha is untouched.
        Assert.Equal(["BETA", "alpha"], await DeviceNamesAsync(devices));
    }

    [Fact]
    public async Task DeleteRecord_RemovesTheRowsThatMeetItsClauses()
    {
        // The Ids run from 1 to 5: alpha, beta, gamma, delta, epsilon.
        var devices = await CreateDevicesAsync("alpha", "beta", "gamma", "delta", "epsilon");

        // Id = 4 removes delta.
        Assert.Equal(1, await Store.DeleteRecordByReferenceAsync(devices, await Param("Id", 4, DbType.Int32), "=", null, null, null, Ct));
        // With no id, the clause Name = "epsilon" alone removes epsilon.
        Assert.Equal(1, await Store.DeleteRecordByReferenceAsync(devices, null, null, [await Param("Name", "epsilon")], "=", "AND", Ct));
        // Id >= 1 AND Name <> "beta" matches alpha and gamma, the only rows left besides beta.
        Assert.Equal(2, await Store.DeleteRecordByReferenceAsync(devices, await Param("Id", 1, DbType.Int32), ">=",
            [await Param("Name", "beta")], "<>", "AND", Ct));

        Assert.Equal(["beta"], await DeviceNamesAsync(devices));
    }

    [Fact]
    public async Task Indexes_RejectOrSkipDuplicates()
    {
        var devices = await CreateDevicesAsync("alpha");
        var owners = await CreateOwnersAsync((1, "ann"));

        // Devices.Name gets a unique constraint. Owners.Owner gets a unique index with ignoreThrow
        // set to true.
        await Store.AddIndexByReferenceAsync(devices, [await Param("Name", "")], UniqueIndexBehavior.UniqueConstraint, Ct);
        await Store.AddUniqueIndexByReferenceAsync(owners, [await Param("Owner", "")], true, Ct);

        // A second alpha in Devices is rejected with DataStoreException. A second ann in Owners is
        // skipped: there is no error, 0 rows are written, and ann is still stored only once.
        await Assert.ThrowsAsync<DataStoreException>(async () => await Store.CreateRecordByReferenceAsync(devices,
            [await Param("Id", 2, DbType.Int32), await Param("Name", "alpha")], Ct));
        Assert.Equal(0, await Store.CreateRecordByReferenceAsync(owners,
            [await Param("DeviceId", 2, DbType.Int32), await Param("Owner", "ann")], Ct));
        Assert.Equal(["ann"], Column(await Store.ReadRecordByReferenceAsync(owners, null, null, Ct), "Owner"));

        // an index on the same column of another table is that table's own
        var spares = await Store.CreateTableReferenceAsync("Spares", V1, DeviceSchema, CreationDisposition.OpenOrCreate, Ct);
        // Spares has its own unique index on Name. alpha is accepted there once, even though
        // Devices already holds alpha, and is refused the second time.
        await Store.AddIndexByReferenceAsync(spares, [await Param("Name", "")], UniqueIndexBehavior.UniqueConstraint, Ct);
        await Store.CreateRecordByReferenceAsync(spares, [await Param("Id", 1, DbType.Int32), await Param("Name", "alpha")], Ct);
        await Assert.ThrowsAsync<DataStoreException>(async () => await Store.CreateRecordByReferenceAsync(spares,
            [await Param("Id", 2, DbType.Int32), await Param("Name", "alpha")], Ct));
    }

    [Fact]
    public async Task Records_RejectUnknownTablesOperatorsAndColumns()
    {
        var devices = await CreateDevicesAsync("alpha");
        var id = await Param("Id", 1, DbType.Int32);

        // A handle that was never registered fails with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Store.ReadRecordByReferenceAsync(new RegisteredObject(), null, null, Ct));
        // An operator outside the allowed set fails with DataStoreException, and the last
        // assertion shows that Devices is still intact.
        await Assert.ThrowsAsync<DataStoreException>(
            async () => await Store.ReadRecordByReferenceAsync(devices, [await Condition("Name", "; drop table Devices; --", "x")], null, Ct));
        // Two conditions need a conjunction, so a null conjunction is refused.
        await Assert.ThrowsAsync<DataStoreException>(
            async () => await Store.ReadRecordByReferenceAsync(devices, [await Condition("Name", "=", "a"), await Condition("Id", "=", 1)], null, Ct));
        // On delete, a bad condition operator gives ArgumentException and an unknown conjunction
        // gives InvalidOperationException, not the DataStoreException that the read path gives.
        await Assert.ThrowsAsync<ArgumentException>(
            async () => await Store.DeleteRecordByReferenceAsync(devices, id, "=", [await Param("Name", "x")], "~", "AND", Ct));
        await Assert.ThrowsAsync<InvalidOperationException>(
            async () => await Store.DeleteRecordByReferenceAsync(devices, id, "=", [await Param("Name", "x")], "=", "XOR", Ct));
        // Colour is not in the schema, so the record is refused and no row is added.
        await Assert.ThrowsAsync<DataStoreException>(
            async () => await Store.CreateRecordByReferenceAsync(devices, [await Param("Id", 2, DbType.Int32), await Param("Colour", "red")], Ct));

        // Only the first row is left after all the failed calls.
        Assert.Equal(["alpha"], await DeviceNamesAsync(devices));
    }

    /// <summary>
    /// Works like CreateDevicesAsync, but each row names its own DeviceId. OpenOrCreate reopens an
    /// Owners table that already exists.
    /// </summary>
    private async Task<RegisteredObject> CreateOwnersAsync(params (int DeviceId, string Owner)[] rows)
    {
        var owners = await Store.CreateTableReferenceAsync("Owners", V1, OwnerSchema, CreationDisposition.OpenOrCreate, Ct);
        foreach (var (deviceId, owner) in rows)
        {
            await Store.CreateRecordByReferenceAsync(owners, [await Param("DeviceId", deviceId, DbType.Int32), await Param("Owner", owner)], Ct);
        }
        return owners;
    }
}

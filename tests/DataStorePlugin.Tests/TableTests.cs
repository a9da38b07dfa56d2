/*
 * Covers creating and deleting tables in the data store. The tests check how each creation
 * disposition handles a missing, matching or mismatched table, which schemas, names and
 * dispositions are refused, and removal both by name and by the reference returned at creation. A
 * second schema reuses the name Devices with different columns to cause mismatches.
 */
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.PluginInterfaces.DataManager;
using Torritix.TechHub.Sdk.Exceptions.DataManager;
using Xunit;

namespace Torritix.TechHub.DataManager.Tests;

public class TableTests : PluginTestBase
{
    /// <summary>
    /// Differs from DeviceSchema, so opening Devices with it is a mismatch, yet with one integer
    /// key and one text column it is a valid schema in its own right.
    /// </summary>
    private static readonly ColumnInfo[] OtherSchema =
    [
        new("Id", typeof(int), ColumnConstraint.PrimaryKey),
        new("Name", typeof(string), ColumnConstraint.None),
    ];

    [Fact]
    public async Task CreateTable_FollowsItsDisposition()
    {
        // With no table yet, OpenExisting throws instead of creating Devices.
        await Assert.ThrowsAsync<DataStoreException>(
            () => Store.CreateTableAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenExisting, Ct));
        var devices = await CreateDevicesAsync("alpha");

        IDataTable opened = await Store.CreateTableAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenExisting, Ct);
        Assert.Equal(V1, opened.TableVersion);
        Assert.Equal(["alpha"], await DeviceNamesAsync(devices));

        await Assert.ThrowsAsync<SchemaMismatchException>(
            () => Store.CreateTableAsync("Devices", V1, OtherSchema, CreationDisposition.OpenExisting, Ct));
        // The same columns under version 2 still mismatch, so the version is compared along with
        // the schema, and CreateNew does not overwrite an existing table.
        await Assert.ThrowsAsync<SchemaMismatchException>(
            () => Store.CreateTableAsync("Devices", new VersionInfo(2, 0, 0, 0), DeviceSchema, CreationDisposition.CreateNew, Ct));

        // OpenOrCreate with a mismatched schema replaces the table: the old row is gone, and a
        // later OpenExisting with OtherSchema succeeds.
        var recreated = await Store.CreateTableReferenceAsync("Devices", V1, OtherSchema, CreationDisposition.OpenOrCreate, Ct);
        Assert.Empty(await DeviceNamesAsync(recreated));
        await Store.CreateTableAsync("Devices", V1, OtherSchema, CreationDisposition.OpenExisting, Ct);
    }

    [Fact]
    public async Task CreateTable_RejectsAnInvalidSchema()
    {
        ColumnInfo[] twoKeys = [new("A", typeof(int), ColumnConstraint.PrimaryKey), new("B", typeof(int), ColumnConstraint.PrimaryKey)];
        ColumnInfo[] decimalColumn = [new("A", typeof(decimal), ColumnConstraint.None)];

        // Two primary keys, a decimal column and a blank name each raise DataStoreException, while
        // the undefined disposition value 7 raises ArgumentOutOfRangeException.
        await Assert.ThrowsAsync<DataStoreException>(() => Store.CreateTableAsync("T", V1, twoKeys, CreationDisposition.OpenOrCreate, Ct));
        await Assert.ThrowsAsync<DataStoreException>(() => Store.CreateTableAsync("T", V1, decimalColumn, CreationDisposition.OpenOrCreate, Ct));
        await Assert.ThrowsAsync<DataStoreException>(() => Store.CreateTableAsync(" ", V1, DeviceSchema, CreationDisposition.OpenOrCreate, Ct));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Store.CreateTableAsync("T", V1, DeviceSchema, (CreationDisposition)7, Ct));
    }

    [Fact]
    public async Task DeleteTable_ByNameAndByReference()
    {
        await CreateDevicesAsync("alpha");
        var owners = await Store.CreateTableReferenceAsync("Owners", V1, OtherSchema, CreationDisposition.OpenOrCreate, Ct);

        await Store.DeleteTableAsync("Devices", Ct);
        await Store.DeleteTableReferenceAsync(owners, Ct);

        await Assert.ThrowsAsync<DataStoreException>(
            () => Store.CreateTableAsync("Devices", V1, DeviceSchema, CreationDisposition.OpenExisting, Ct));
        await Assert.ThrowsAsync<DataStoreException>(
            () => Store.CreateTableAsync("Owners", V1, OtherSchema, CreationDisposition.OpenExisting, Ct));
        // Deleting a table that is already gone throws rather than doing nothing.
        await Assert.ThrowsAsync<DataStoreException>(() => Store.DeleteTableAsync("Devices", Ct));
    }
}

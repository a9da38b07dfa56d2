/*
 * Factory contract that creates a SQLite-backed IDataStore from a data source, version number and
 * logger.
 */
using System.Data.SQLite;
using Torritix.TechHub.Common.DataStore;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.DataManager
{
    public interface IDataStoreProvider
    {
        IDataStore CreateSQLiteDataStore(string dataSource, int version, IDtpLog log);
    }
}

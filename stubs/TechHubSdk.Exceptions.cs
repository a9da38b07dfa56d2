// Stand-in for the TechHub SDK's exceptions (Torritix.TechHub.Sdk.Exceptions.*), which cannot be had here.
namespace Torritix.TechHub.Sdk.Exceptions
{
    public class DtpException : Exception
    {
        public DtpException(string message) : base(message)
        {
        }

        public DtpException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>A plug-in could not provide what other plug-ins depend on.</summary>
    public class UnavailablePluginDependencyException(string message, Exception innerException)
        : DtpException(message, innerException);
}

namespace Torritix.TechHub.Sdk.Exceptions.DataManager
{
    public class DataStoreException : DtpException
    {
        public DataStoreException(string message) : base(message)
        {
        }

        public DataStoreException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public DataStoreException(Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }

    /// <summary>A table exists with another schema or version than the one asked for.</summary>
    public class SchemaMismatchException(string message) : DataStoreException(message);
}

// Stand-in for the TechHub SDK's utilities (Torritix.TechHub.Sdk.Common.Utilities.*), which cannot be had here:
// only the members that the Data Store Plugin calls.
using System.Diagnostics;
using System.Globalization;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    /// <summary>Times one piece of work.</summary>
    public class Performance
    {
        public TimeSpan ExecutionTimeSpan { get; private set; }

        public async Task MeasureExecution(Func<Task> work)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                await work();
            }
            finally
            {
                ExecutionTimeSpan = stopwatch.Elapsed;
            }
        }
    }

    /// <summary>Runs an action when disposed.</summary>
    public class Disposable(Action onDispose) : IDisposable
    {
        public void Dispose() => onDispose();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class EventHandlerExtension
    {
        /// <summary>Calls every handler of the event; one that throws does not stop the others.</summary>
        public static void SafeInvoke<T>(this EventHandler<T>? handler, object? sender, T args)
        {
            if (handler is null) return;
            foreach (EventHandler<T> each in handler.GetInvocationList().Cast<EventHandler<T>>())
            {
                try
                {
                    each(sender, args);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"An event handler failed: {ex}");
                }
            }
        }
    }

    public static class ExceptionExtension
    {
        /// <summary>Logs the message and its details, and returns the exception for the caller to throw.</summary>
        public static T CreateExceptionAndLog<T>(string message, IDtpLog log, string details) where T : Exception
        {
            log.Error(message).Debug(details);
            return (T)Activator.CreateInstance(typeof(T), message)!;
        }
    }

    public static class DateTimeOffsetExtensions
    {
        /// <summary>Parses a date and time (taken as UTC where it names no offset) and returns it in UTC.</summary>
        public static DateTimeOffset ParseToUtcTime(this string value)
            => DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUniversalTime();
    }

    public static class FileSystemInfoExtension
    {
        public static bool IsSymLink(this FileSystemInfo fileSystemInfo) => fileSystemInfo.LinkTarget is not null;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    public static class EnumValidator
    {
        public static void Validate<T>(T value) where T : struct, Enum
        {
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value), value, $"Undefined {typeof(T).Name} value");
        }
    }

    public static class KnownFolders
    {
        /// <summary>The folder of the agent's databases; the host sets it.</summary>
        public static string Database { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TechHub", "Database");
    }

    /// <summary>Owner-only access rules, as Unix file modes.</summary>
    public static class AclHelper
    {
        private const UnixFileMode WrittenByOthers = UnixFileMode.GroupWrite | UnixFileMode.OtherWrite;

        public static bool SetAccessRules(FileInfo file)
        {
            file.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            return true;
        }

        public static bool SetAccessRules(DirectoryInfo directory)
        {
            directory.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            return true;
        }

        /// <summary>Reports the mode; false when the group or others may write to the item.</summary>
        public static bool CheckAccessRules(FileSystemInfo item, Action<string> report)
        {
            UnixFileMode mode = item.UnixFileMode;
            report($"mode {mode}");
            return (mode & WrittenByOthers) == 0;
        }
    }
}

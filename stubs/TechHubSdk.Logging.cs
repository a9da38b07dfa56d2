// Stand-in for the TechHub SDK's logging (Torritix.TechHub.Sdk.Common.Utilities.Logging), which cannot be had here:
// every line goes to standard error as "LEVEL [id] message".
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>A log whose calls return the log, so that they chain.</summary>
    public interface IDtpLog
    {
        IDtpLog Error(string message);
        IDtpLog Error(Exception exception);
        IDtpLog Warning(string message);
        IDtpLog Info(string message);
        /// <summary>Logs the message; each {Name} placeholder takes the next argument, in order.</summary>
        IDtpLog Debug(string messageTemplate, params object?[] args);
        IDtpLog Debug(Exception exception);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Verbose(string message);
        IDtpLog Trace(string message);
        IDtpLog Trace(Exception exception);
    }

    public sealed class DtpLog : IDtpLog
    {
        private readonly string _id;

        private DtpLog(string id) => _id = id;

        public static IDtpLog Create(string id) => new DtpLog(id);

        public IDtpLog Error(string message) => Write("ERROR", message);
        public IDtpLog Error(Exception exception) => Write("ERROR", exception.ToString());
        public IDtpLog Warning(string message) => Write("WARNING", message);
        public IDtpLog Info(string message) => Write("INFO", message);
        public IDtpLog Debug(Exception exception) => Write("DEBUG", exception.ToString());
        public IDtpLog Debug(Exception exception, string message) => Write("DEBUG", $"{message}: {exception}");
        public IDtpLog Verbose(string message) => Write("VERBOSE", message);
        public IDtpLog Trace(string message) => Write("TRACE", message);
        public IDtpLog Trace(Exception exception) => Write("TRACE", exception.ToString());

        public IDtpLog Debug(string messageTemplate, params object?[] args)
        {
            int next = 0;
            string message = args.Length == 0
                ? messageTemplate
                : Regex.Replace(messageTemplate, @"\{[^{}]+\}", m => next < args.Length ? $"{args[next++]}" : m.Value);
            return Write("DEBUG", message);
        }

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"{level} [{_id}] {message}");
            return this;
        }
    }

    /// <summary>Base class that gives its heirs <see cref="DebugEx" />.</summary>
    public class DebugExProperty
    {
        public DebugExProperty() : this(DtpLog.Create(nameof(DebugEx)))
        {
        }

        public DebugExProperty(IDtpLog log) => DebugEx = new DebugEx(log);

        protected DebugEx DebugEx { get; }
    }

    public sealed class DebugEx(IDtpLog log)
    {
        /// <summary>Logs the entry into the calling member now, and its exit when the result is disposed.</summary>
        public TraceExit TraceEntryAndExit([CallerMemberName] string member = "")
        {
            log.Trace($"Entering {member}");
            return new TraceExit(() => log.Trace($"Exiting {member}"));
        }
    }

    public sealed class TraceExit(Action onExit) : Disposable(onExit);
}

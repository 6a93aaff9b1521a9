// Replaces the maker's logging framework (component loggers, trace listeners, the common log header,
// the reactive event publisher, the interop logger adapter) and the product's lifecycle events.
// Stands in for the Windows event log: its records are appended to <install>/Logs/EventLog.log.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Enterprise.Common.Logging;
using Enterprise.Logging.TraceListeners;

namespace Enterprise.Common.Logging
{
    public enum EventSeverity
    {
        Trace,
        Debug,
        Information,
        Warning,
        Error
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EventSeverityAttribute : Attribute
    {
        public EventSeverityAttribute(EventSeverity severity)
        {
            Severity = severity;
        }

        public EventSeverity Severity { get; }
    }

    public interface IComponentLogger
    {
        void Write(EventSeverity severity, string message);
    }

    public interface IComponentLogger<TEvent> : IComponentLogger
    {
        void Write(string message, TEvent eventType);

        void Write(TEvent eventType);
    }

    public static class ComponentLoggerExtensions
    {
        public static void WriteError(this IComponentLogger logger, string message) => logger.Write(EventSeverity.Error, message);

        public static void WriteException(this IComponentLogger logger, Exception exception) => logger.Write(EventSeverity.Error, exception.ToString());
    }

    // Turns each write into a LogMessage for the trace listeners; an event's severity comes from its [EventSeverity].
    public class ComponentLogger<TEvent> : IComponentLogger<TEvent> where TEvent : struct, Enum
    {
        private readonly string _category;
        private readonly ITraceListener[] _traceListeners;

        public ComponentLogger(string category, params ITraceListener[] traceListeners)
        {
            _category = category;
            _traceListeners = traceListeners;
        }

        public void Write(EventSeverity severity, string message)
        {
            var logMessage = new LogMessage(DateTime.Now, severity, _category, message);
            foreach (var traceListener in _traceListeners)
                traceListener.Write(logMessage);
        }

        public void Write(string message, TEvent eventType)
        {
            var attribute = typeof(TEvent).GetField(eventType.ToString())?.GetCustomAttribute<EventSeverityAttribute>();
            Write(attribute?.Severity ?? EventSeverity.Information, message);
        }

        public void Write(TEvent eventType)
        {
            Write(eventType.ToString(), eventType);
        }
    }

    public interface IEventLogLogger
    {
        void Write(string message, EventSeverity severity, string source, int eventId);
    }

    public sealed class EventLogFile : IEventLogLogger
    {
        private readonly string _path;

        public EventLogFile(string path)
        {
            _path = path;
        }

        public void Write(string message, EventSeverity severity, string source, int eventId)
        {
            lock (this)
                File.AppendAllText(_path, $"{DateTime.Now:s} {severity} {source} {eventId}: {message}{Environment.NewLine}");
        }
    }

    public static class LoggingUtils
    {
        public const string InstallationPathPlaceholder = "%InstallationPath%";

        public static string InjectInstallationPathPlaceholder(string path, string installationPath)
        {
            return path.Replace(InstallationPathPlaceholder, installationPath);
        }
    }
}

namespace Enterprise.Logging.TraceListeners
{
    public sealed class LogMessage
    {
        public LogMessage(DateTime timeStamp, EventSeverity severity, string category, string message)
        {
            TimeStamp = timeStamp;
            Severity = severity;
            Category = category;
            Message = message;
        }

        public DateTime TimeStamp { get; }

        public EventSeverity Severity { get; }

        public string Category { get; }

        public string Message { get; }

        public override string ToString() => $"{TimeStamp:yyyy-MM-dd HH:mm:ss.fff} {Severity} {Category}: {Message}";
    }

    public interface ITraceListener
    {
        void Write(LogMessage message);
    }

    public sealed class ConsoleTraceListener : ITraceListener
    {
        public void Write(LogMessage message)
        {
            Console.WriteLine(message);
        }
    }

    // Starts the file anew with the header at its first write, then appends.
    public sealed class FileTraceListener : ITraceListener
    {
        private readonly string _path;
        private readonly Func<string> _getHeader;
        private bool _isStarted;

        public FileTraceListener(string path, Func<string> getHeader)
        {
            _path = path;
            _getHeader = getHeader;
        }

        public void Write(LogMessage message)
        {
            lock (this)
            {
                if (!_isStarted)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.WriteAllText(_path, _getHeader());
                    _isStarted = true;
                }
                File.AppendAllText(_path, message + Environment.NewLine);
            }
        }
    }

    public sealed class SeverityFilteringTraceListener : ITraceListener
    {
        private readonly EventSeverity _minimumSeverity;
        private readonly ITraceListener _traceListener;

        public SeverityFilteringTraceListener(EventSeverity minimumSeverity, ITraceListener traceListener)
        {
            _minimumSeverity = minimumSeverity;
            _traceListener = traceListener;
        }

        public void Write(LogMessage message)
        {
            if (message.Severity >= _minimumSeverity)
                _traceListener.Write(message);
        }
    }
}

namespace Enterprise.Logging
{
    public sealed class CommonLogHeader
    {
        private readonly string _productName;
        private readonly Version _productVersion;

        public CommonLogHeader(string productName, Version productVersion)
        {
            _productName = productName;
            _productVersion = productVersion;
        }

        public override string ToString()
        {
            return $"{_productName} {_productVersion}{Environment.NewLine}" +
                   $"Machine: {Environment.MachineName}; OS: {RuntimeInformation.OSDescription}; Runtime: {RuntimeInformation.FrameworkDescription}{Environment.NewLine}" +
                   $"Process: {Environment.ProcessId}, started {DateTime.Now:s}{Environment.NewLine}";
        }
    }
}

namespace Enterprise.Common.Logging.Reactive
{
    public interface IReactiveEventPublisher<TEvent>
    {
        void Publish(TEvent eventType, object data);
    }

    // Writes each published event with its data to the log.
    public sealed class LoggingReactiveEventPublisher<TEvent> : IReactiveEventPublisher<TEvent>
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };
        private readonly IComponentLogger _logger;

        public LoggingReactiveEventPublisher(IComponentLogger logger)
        {
            _logger = logger;
        }

        public void Publish(TEvent eventType, object data)
        {
            _logger.Write(EventSeverity.Debug, $"{eventType}: {JsonSerializer.Serialize(data, Options)}");
        }
    }
}

namespace Enterprise.Common.Interop.Interfaces
{
    public interface IInteropLogger
    {
        void Write(string message);
    }

    public sealed class InteropLoggerAdapterForComponentLogger : IInteropLogger
    {
        private readonly IComponentLogger _logger;

        public InteropLoggerAdapterForComponentLogger(IComponentLogger logger)
        {
            _logger = logger;
        }

        public void Write(string message)
        {
            _logger.WriteError(message);
        }
    }
}

namespace Common.Logging
{
    public enum WatchdogLifeCycleLoggerEvents
    {
        WatchdogStarted,
        WatchdogStopped
    }
}

// Replaces the maker's Enterprise.Common framework: contracts, string and collection helpers, time,
// the host's name, periodic jobs and daemons, the limited queue, localized strings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;

namespace Enterprise.Common
{
    public class ContractViolationException : Exception
    {
        public ContractViolationException(string message) : base(message)
        {
        }
    }

    public sealed class InvalidEnumValueException : Exception
    {
        public InvalidEnumValueException(Enum value) : base($"{value.GetType().Name}.{value} is not expected here.")
        {
        }
    }

    public static class Guard
    {
        public static T GetNotNull<T>(T value, string message) where T : class
        {
            return value ?? throw new ContractViolationException(message);
        }

        public static void CheckNotNull(object value, Func<Exception> createException)
        {
            if (value == null)
                throw createException();
        }
    }

    public static class Actions
    {
        public static void DoNothing()
        {
        }

        public static void DoNothing<T>(T argument)
        {
        }
    }

    public sealed class ActionOnDisposeCaller : IDisposable
    {
        private readonly Action _action;

        public ActionOnDisposeCaller(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            _action();
        }
    }

    public static class StringExtensions
    {
        public static bool IsNullOrWhiteSpace(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool IsNotBlank(this string value) => !string.IsNullOrWhiteSpace(value);

        public static bool EqualsIgnoreCase(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class NullIsOkAttribute : Attribute
    {
    }

    public interface ICurrentTimeProvider
    {
        DateTime GetCurrentUtcTime();

        DateTime GetCurrentLocalTime();

        TimeZoneInfo LocalTimeZoneInfo { get; }
    }

    public sealed class CurrentTimeProvider : ICurrentTimeProvider
    {
        public DateTime GetCurrentUtcTime() => DateTime.UtcNow;

        public DateTime GetCurrentLocalTime() => DateTime.Now;

        public TimeZoneInfo LocalTimeZoneInfo => TimeZoneInfo.Local;
    }

    public static class HostAndDomainEnvironment
    {
        public static string FullMachineName
        {
            get
            {
                var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                return string.IsNullOrEmpty(domainName) ? Environment.MachineName : Environment.MachineName + "." + domainName;
            }
        }
    }
}

namespace Enterprise.Common.Collections
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
                collection.Add(item);
        }
    }
}

namespace Enterprise.Common.Helpers
{
    // Bases with no issue date, or older than the limit, are expired.
    public sealed class BasesExpirationChecker
    {
        private readonly TimeSpan _limit;
        private readonly ICurrentTimeProvider _currentTimeProvider;

        public BasesExpirationChecker(TimeSpan limit, ICurrentTimeProvider currentTimeProvider)
        {
            _limit = limit;
            _currentTimeProvider = currentTimeProvider;
        }

        public bool AreBasesExpired(DateTime? issueDate)
        {
            return !issueDate.HasValue || _currentTimeProvider.GetCurrentUtcTime() - issueDate.Value > _limit;
        }
    }
}

namespace Enterprise.Common.Threading
{
    public interface ICancelableDelayedJob
    {
        void Cancel();
    }

    public interface IDelayedJobExecuter
    {
        ICancelableDelayedJob StartPeriodicJobNow(TimeSpan period, Action job);

        ICancelableDelayedJob StartPeriodicJob(TimeSpan period, Action job);
    }

    // Runs jobs on timers; an exception of a job is not caught here.
    public sealed class DelayedJobExecuter : IDelayedJobExecuter
    {
        public ICancelableDelayedJob StartPeriodicJobNow(TimeSpan period, Action job) => new PeriodicJob(TimeSpan.Zero, period, job);

        public ICancelableDelayedJob StartPeriodicJob(TimeSpan period, Action job) => new PeriodicJob(period, period, job);

        private sealed class PeriodicJob : ICancelableDelayedJob
        {
            private readonly Timer _timer;

            public PeriodicJob(TimeSpan dueTime, TimeSpan period, Action job)
            {
                _timer = new Timer(_ => job(), null, dueTime, period);
            }

            public void Cancel()
            {
                _timer.Dispose();
            }
        }
    }

    public abstract class Daemon : IDisposable
    {
        private readonly IDelayedJobExecuter _delayedJobExecuter;
        private readonly IComponentLogger _logger;
        private ICancelableDelayedJob _job;

        protected Daemon(IDelayedJobExecuter delayedJobExecuter, IComponentLogger logger)
        {
            _delayedJobExecuter = delayedJobExecuter;
            _logger = logger;
        }

        protected abstract TimeSpan PollPeriod { get; }

        protected abstract void Poll();

        protected void StartJob()
        {
            _job = _delayedJobExecuter.StartPeriodicJobNow(PollPeriod, PollLoggingErrors);
        }

        public void Dispose()
        {
            _job?.Cancel();
        }

        private void PollLoggingErrors()
        {
            try
            {
                Poll();
            }
            catch (Exception exception)
            {
                _logger.WriteException(exception);
            }
        }
    }

    public sealed class Job
    {
        private readonly Action _action;

        public Job(Action action)
        {
            _action = action;
        }

        public void Execute()
        {
            _action();
        }
    }

    // Refuses an item when full and raises Overflown once until it has room again.
    public sealed class LimitedQueue<T>
    {
        private readonly Queue<T> _items = new Queue<T>();
        private readonly int _capacity;
        private bool _isOverflown;

        public LimitedQueue(int capacity)
        {
            _capacity = capacity;
        }

        public event Action Overflown;

        public bool TryEnqueue(T item)
        {
            lock (_items)
            {
                if (_items.Count < _capacity)
                {
                    _items.Enqueue(item);
                    Monitor.Pulse(_items);
                    return true;
                }
                if (_isOverflown)
                    return false;
                _isOverflown = true;
            }
            Overflown?.Invoke();
            return false;
        }

        public T Dequeue()
        {
            lock (_items)
            {
                while (_items.Count == 0)
                    Monitor.Wait(_items);
                _isOverflown = false;
                return _items.Dequeue();
            }
        }
    }
}

namespace Enterprise.Common.Localizing
{
    public interface IResourceProvider
    {
        string GetString(string name);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LocalizedNameAttribute : Attribute
    {
        public LocalizedNameAttribute(string stringName)
        {
            StringName = stringName;
        }

        public string StringName { get; }
    }

    public static class AttributeBasedEnumValueLocalizer<TEnum> where TEnum : struct, Enum
    {
        public static string GetLocalizedValue(TEnum value, IResourceProvider resourceProvider)
        {
            return resourceProvider.GetString(typeof(TEnum).GetField(value.ToString()).GetCustomAttribute<LocalizedNameAttribute>().StringName);
        }
    }

    public static class WatchdogStrings
    {
        public static string GetString_Installer_ServiceName(this IResourceProvider r) => r.Format("Installer_ServiceName");
        public static string GetString_Logging_ErrorEmailMessageSubject(this IResourceProvider r, string machineName) => r.Format("Logging_ErrorEmailMessageSubject", machineName);
        public static string GetString_Mailer_EmailSenderQueueIsOverflown(this IResourceProvider r) => r.Format("Mailer_EmailSenderQueueIsOverflown");
        public static string GetString_Mailer_RecepientAddressIsMissing(this IResourceProvider r) => r.Format("Mailer_RecepientAddressIsMissing");
        public static string GetString_ModuleDiagnostics_AntispamModuleState(this IResourceProvider r, string state) => r.Format("ModuleDiagnostics_AntispamModuleState", state);
        public static string GetString_ModuleDiagnostics_AttachmentFilteringModuleState(this IResourceProvider r, string state) => r.Format("ModuleDiagnostics_AttachmentFilteringModuleState", state);
        public static string GetString_ModuleDiagnostics_MailboxAntivirusModuleState(this IResourceProvider r, string state) => r.Format("ModuleDiagnostics_MailboxAntivirusModuleState", state);
        public static string GetString_ModuleDiagnostics_TransportAntivirusModuleState(this IResourceProvider r, string state) => r.Format("ModuleDiagnostics_TransportAntivirusModuleState", state);
        public static string GetString_ModuleDiagnostics_DatabaseState(this IResourceProvider r, string state) => r.Format("ModuleDiagnostics_DatabaseState", state);
        public static string GetString_ModuleDiagnostics_SqlAvaliable(this IResourceProvider r) => r.Format("ModuleDiagnostics_SqlAvaliable");
        public static string GetString_Scheduling_TaskAborting(this IResourceProvider r, string taskName) => r.Format("Scheduling_TaskAborting", taskName);
        public static string GetString_Scheduling_TaskPending(this IResourceProvider r, string taskName) => r.Format("Scheduling_TaskPending", taskName);
        public static string GetString_Scheduling_TaskStarted(this IResourceProvider r, string taskName) => r.Format("Scheduling_TaskStarted", taskName);
        public static string GetString_Scheduling_TaskStopped(this IResourceProvider r, string taskName) => r.Format("Scheduling_TaskStopped", taskName);
        public static string GetString_Service_Watchdog_EmailSendingTestMessageSubject(this IResourceProvider r) => r.Format("Service_Watchdog_EmailSendingTestMessageSubject");
        public static string GetString_Service_Watchdog_EmailSendingTestMessageBody(this IResourceProvider r) => r.Format("Service_Watchdog_EmailSendingTestMessageBody");
        public static string GetString_Service_Watchdog_ItemSentSuccessfully(this IResourceProvider r, string item) => r.Format("Service_Watchdog_ItemSentSuccessfully", item);
        public static string GetString_Service_Watchdog_ItemIsNotSent(this IResourceProvider r, string error, string item) => r.Format("Service_Watchdog_ItemIsNotSent", error, item);
        public static string GetString_UnhandledExceptionFilterLogMessage(this IResourceProvider r) => r.Format("UnhandledExceptionFilterLogMessage");

        public static string Format(this IResourceProvider resourceProvider, string name, params object[] arguments)
        {
            return string.Format(resourceProvider.GetString(name), arguments);
        }
    }
}

namespace Enterprise.Localization
{
    // Reads the strings file: one "Name=text" a line.
    public sealed class ResourceProvider : IResourceProvider
    {
        private readonly Dictionary<string, string> _strings;

        public ResourceProvider(string stringsFilePath)
        {
            _strings = File.ReadLines(stringsFilePath)
                .Where(line => line.Contains('='))
                .Select(line => line.Split('=', 2))
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim().Replace("\\n", Environment.NewLine));
        }

        public string GetString(string name)
        {
            return _strings.TryGetValue(name, out var text) ? text : throw new KeyNotFoundException("No string " + name);
        }
    }
}

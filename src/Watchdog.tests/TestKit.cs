/*
 * Shared helpers for the Watchdog tests. ManualJobExecuter queues periodic jobs until a test runs
 * them, and RecordingTraceListener keeps every logged message. Static helpers provide localized
 * strings, temporary folders, configuration managers and a polling wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Enterprise.Common.Localizing;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Configuration.Persistence;
using Enterprise.Localization;
using Enterprise.Logging.TraceListeners;
using Xunit;

namespace Watchdog.Tests
{
    // Runs the periodic jobs only when a test says so.
    public sealed class ManualJobExecuter : IDelayedJobExecuter
    {
        /// <summary>
        /// Jobs are kept in registration order; their periods are ignored.
        /// </summary>
        private readonly List<Action> _jobs = new List<Action>();

        public ICancelableDelayedJob StartPeriodicJobNow(TimeSpan period, Action job) => Add(job);

        public ICancelableDelayedJob StartPeriodicJob(TimeSpan period, Action job) => Add(job);

        public void RunAll()
        {
            // Iterates a copy, so a job may cancel itself or add jobs during the run. Jobs added
            // during a run first run on the next RunAll.
            foreach (var job in _jobs.ToList())
                job();
        }

        private ICancelableDelayedJob Add(Action job)
        {
            _jobs.Add(job);
            // Cancel removes the job by delegate identity; List.Remove drops only the first match.
            return new CancelableJob(() => _jobs.Remove(job));
        }

        private sealed class CancelableJob : ICancelableDelayedJob
        {
            private readonly Action _cancel;

            public CancelableJob(Action cancel)
            {
                _cancel = cancel;
            }

            public void Cancel() => _cancel();
        }
    }

    public sealed class RecordingTraceListener : ITraceListener
    {
        private readonly List<LogMessage> _messages = new List<LogMessage>();

        public void Write(LogMessage message)
        {
            // The list is locked so messages can arrive from other threads; Messages returns a
            // copy.
            lock (_messages)
                _messages.Add(message);
        }

        public LogMessage[] Messages
        {
            get
            {
                lock (_messages)
                    return _messages.ToArray();
            }
        }
    }

    public static class TestKit
    {
        public static IResourceProvider Strings { get; } = new ResourceProvider(Path.Combine(AppContext.BaseDirectory, "Strings.txt"));

        /// <summary>
        /// Each call creates a new, uniquely named temporary subdirectory with the given prefix.
        /// </summary>
        public static string NewFolder() => Directory.CreateTempSubdirectory("watchdog-test").FullName;

        public static XmlFileConfigurationManager Configuration(string installFolder)
        {
            // Every call makes a new manager over the same installFolder\Configuration files, with
            // the build output's Configuration folder as the second path.
            return new XmlFileConfigurationManager(Path.Combine(installFolder, "Configuration"),
                Path.Combine(AppContext.BaseDirectory, "Configuration"), new SubsetTypeManager());
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            // Checks every 100 ms until the condition holds or the deadline passes.
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(100);
            // The final check asserts once more, so a success at the last moment still passes.
            Assert.True(condition());
        }
    }
}

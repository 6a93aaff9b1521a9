// Replaces the maker's post-mortem debugging framework: the unhandled exceptions handler and the process
// crash handler. Stands in for the crash dump writer (a dump file with the exception in the folder given),
// the crash statistics sender and the failure event saver (records appended to files in the logs folder).
using System;
using System.IO;
using Enterprise.Common.Interop.Interfaces;
using Enterprise.Common.Ksn;
using Enterprise.Eka.Interfaces.ZufLight;

namespace Enterprise.Common.Interop.PostMortemDebugging
{
    public interface ICrashDumpToProvidedDirectoryCreator
    {
        void CreateDump(string directory, Exception exception);
    }

    public sealed class CrashDumpFileCreator : ICrashDumpToProvidedDirectoryCreator
    {
        public void CreateDump(string directory, Exception exception)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, $"Watchdog_{DateTime.Now:yyyyMMdd_HHmmss}_{Environment.ProcessId}.dmp"), exception.ToString());
        }
    }

    public sealed class ProcessCrashHandler
    {
        private readonly IProcessCrashStatisticsSender _statisticsSender;
        private readonly IProcessFailureEventSaver _failureEventSaver;
        private readonly FailedComponentId _componentId;

        public ProcessCrashHandler(IProcessCrashStatisticsSender statisticsSender, IProcessFailureEventSaver failureEventSaver, FailedComponentId componentId)
        {
            _statisticsSender = statisticsSender;
            _failureEventSaver = failureEventSaver;
            _componentId = componentId;
        }

        public void HandleCrash(Exception exception)
        {
            _statisticsSender.SendCrashStatistics(_componentId, exception);
            _failureEventSaver.SaveFailureEvent(_componentId, exception);
        }
    }

    // Handles the process's unhandled exceptions while it lives: logs, writes a dump, hands the crash on.
    public sealed class CrashDumpCreatingUnhandledExceptionsHandler : IDisposable
    {
        private readonly ICrashDumpToProvidedDirectoryCreator _dumpCreator;
        private readonly IInteropLogger _logger;
        private readonly string _logMessage;
        private readonly Func<string> _getDumpDirectory;
        private readonly ProcessCrashHandler _processCrashHandler;

        public CrashDumpCreatingUnhandledExceptionsHandler(ICrashDumpToProvidedDirectoryCreator dumpCreator, IInteropLogger logger,
            string logMessage, Func<string> getDumpDirectory, ProcessCrashHandler processCrashHandler)
        {
            _dumpCreator = dumpCreator;
            _logger = logger;
            _logMessage = logMessage;
            _getDumpDirectory = getDumpDirectory;
            _processCrashHandler = processCrashHandler;
            AppDomain.CurrentDomain.UnhandledException += HandleUnhandledException;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.UnhandledException -= HandleUnhandledException;
        }

        private void HandleUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            var exception = (Exception)args.ExceptionObject;
            _logger.Write(_logMessage + Environment.NewLine + exception);
            _dumpCreator.CreateDump(_getDumpDirectory(), exception);
            _processCrashHandler.HandleCrash(exception);
        }
    }
}

namespace Enterprise.Common.Ksn
{
    public interface IProcessCrashStatisticsSender
    {
        void SendCrashStatistics(FailedComponentId componentId, Exception exception);
    }
}

namespace Enterprise.Eka.Interfaces.ZufLight
{
    public enum FailedComponentId
    {
        Watchdog
    }

    public interface IProcessFailureEventSaver
    {
        void SaveFailureEvent(FailedComponentId componentId, Exception exception);
    }

    public sealed class CrashRecordFiles : IProcessCrashStatisticsSender, IProcessFailureEventSaver
    {
        private readonly string _logsFolder;

        public CrashRecordFiles(string logsFolder)
        {
            _logsFolder = logsFolder;
        }

        public void SendCrashStatistics(FailedComponentId componentId, Exception exception)
        {
            Append("CrashStatistics.log", $"{componentId} {exception.GetType().FullName}: {exception.Message}");
        }

        public void SaveFailureEvent(FailedComponentId componentId, Exception exception)
        {
            Append("FailureEvents.log", $"{componentId} failed: {exception}");
        }

        private void Append(string fileName, string record)
        {
            Directory.CreateDirectory(_logsFolder);
            File.AppendAllText(Path.Combine(_logsFolder, fileName), $"{DateTime.Now:s} {record}{Environment.NewLine}");
        }
    }
}

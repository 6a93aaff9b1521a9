/*
 * Installs crash dump creation for unhandled exceptions when the debugging settings ask for it,
 * and otherwise installs a handler whose disposal does nothing. The choice is made once at
 * construction, and Dispose disposes whichever handler was chosen. The dump folder comes from
 * LoggerFolderSettings, with the installation path placeholder filled in.
 */
using System;
using Enterprise.Common;
using Enterprise.Common.Interop.Interfaces;
using Enterprise.Common.Interop.PostMortemDebugging;
using Enterprise.Common.Ksn;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Logging;
using Enterprise.Configuration.Subsets.Miscellaneous;
using Enterprise.Eka.Interfaces.ZufLight;

namespace Watchdog.Implementation.PostMortemDebugging
{
    public sealed class ConfigurableCrashDumpCreatingUnhandledExceptionFilter : IDisposable
    {
        private readonly IDisposable _crashDumpCreatingUnhandledExceptionsHandler;
        private ILoggerFolderSettingsSubset _loggerFolderSettings;

        public ConfigurableCrashDumpCreatingUnhandledExceptionFilter(
            ICrashDumpToProvidedDirectoryCreator dumpCreator,
            IConfigurationManager configurationManager,
            IComponentLogger logger,
            IResourceProvider resourceProvider,
            string installPath,
            IProcessCrashStatisticsSender processCrashStatisticsSender,
            IProcessFailureEventSaver failureEventSaver)
        {
            var debuggingSettings = configurationManager.Load<IDebuggingSettings>();
            if (debuggingSettings.CreateCrashDumpOnUnhandledExceptions)
            {
                // The folder lambda reads LoggerFolderSettings each time it is invoked, not now,
                // so the property can be assigned after construction and later assignments are
                // picked up.
                _crashDumpCreatingUnhandledExceptionsHandler =
                    new CrashDumpCreatingUnhandledExceptionsHandler(
                        dumpCreator,
                         new InteropLoggerAdapterForComponentLogger(logger),
                        resourceProvider.GetString_UnhandledExceptionFilterLogMessage(),
                        () =>  LoggingUtils.InjectInstallationPathPlaceholder(LoggerFolderSettings.LogsFolderPath, installPath), 
                        new ProcessCrashHandler(processCrashStatisticsSender, failureEventSaver, FailedComponentId.Watchdog));            
            }
            else
            {
                // Without this placeholder the field would be null and Dispose would throw.
                _crashDumpCreatingUnhandledExceptionsHandler = new ActionOnDisposeCaller(Actions.DoNothing);
            }
        }

        public ILoggerFolderSettingsSubset LoggerFolderSettings
        {
            get { return _loggerFolderSettings; }
            set { _loggerFolderSettings = value; }
        }

        public void Dispose()
        {
            _crashDumpCreatingUnhandledExceptionsHandler.Dispose();
        }
    }
}

/*
 * Writes log entries for the service starting and stopping, each naming the service by its
 * localized installer name and tagged with WatchdogStarted or WatchdogStopped.
 */
using Common.Logging;
using Enterprise.Common.Localizing;
using Enterprise.Common.Logging;

namespace Watchdog.Implementation.Logging
{
    public sealed class WatchdogLifeCycleLogger
    {
        private readonly IComponentLogger<WatchdogLifeCycleLoggerEvents> _logger;
        private readonly IResourceProvider _resourceProvider;


        public WatchdogLifeCycleLogger(
            IComponentLogger<WatchdogLifeCycleLoggerEvents> logger,
            IResourceProvider resourceProvider)
        {
            _logger = logger;
            _resourceProvider = resourceProvider;
        }


        public void OnServiceStarted()
        {
            // The "Start service" and "Stop service" wording itself is not localized; only the
            // service name is.
            _logger.Write(string.Format("Start service {0}", 
                _resourceProvider.GetString_Installer_ServiceName()), WatchdogLifeCycleLoggerEvents.WatchdogStarted);
        }


        public void OnServiceStopped()
        {
            _logger.Write(string.Format("Stop service {0}", 
                _resourceProvider.GetString_Installer_ServiceName()), WatchdogLifeCycleLoggerEvents.WatchdogStopped);
        }
    }
}

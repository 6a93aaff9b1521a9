/*
 * Builds and runs the Watchdog service. The constructor creates the folders, configuration
 * manager, loggers, mail senders, crash dump filter, dashboard environment and scheduler, then
 * calls ApplyConfiguration once. After that it starts the long-running parts and a periodic job
 * that calls ApplyConfiguration again every ConfigurationRefreshPeriod. The fields hold the
 * objects that ApplyConfiguration feeds with subsets loaded from _configuration, and each refresh
 * overwrites the previous values. Dispose cancels the refresh job first, then stops the parts,
 * logs the stop and releases the email listener and the crash dump filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using BusinessRules.Scanning;
using Common.Configuration;
using Common.Configuration.SubsetsInformation;
using Common.Dashboard;
using Common.Emailing;
using Common.Environment;
using Common.Logging;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Antispam.BusinessRules;
using Configuration.SecurityForExchange.Antivirus;
using Configuration.SecurityForExchange.AttachmentFiltering;
using Configuration.SecurityForExchange.ExchangeServer;
using Configuration.SecurityForExchange.Notifications;
using Configuration.SecurityForExchange.Profiles;
using Configuration.SecurityForExchange.Updates;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Helpers;
using Enterprise.Common.Interop.PostMortemDebugging;
using Enterprise.Common.Licensing;
using Enterprise.Common.Logging;
using Enterprise.Common.Logging.Reactive;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Configuration.Persistence;
using Enterprise.Configuration.Storage;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Enterprise.Configuration.Subsets.Licensing;
using Enterprise.Configuration.Subsets.Logging;
using Enterprise.Eka.Interfaces.ZufLight;
using Enterprise.Localization;
using Enterprise.Logging;
using Enterprise.Logging.TraceListeners;
using Enterprise.Scheduling;
using ExchangeWebServicesMailSender;
using Kse.Ksc.Integration.Interfaces;
using Watchdog.Implementation.Configuration;
using Watchdog.Implementation.Dashboard;
using Watchdog.Implementation.Emailing;
using Watchdog.Implementation.Logging;
using Watchdog.Implementation.PostMortemDebugging;
using Watchdog.Implementation.Scheduling;

namespace Watchdog.Implementation.Service
{
    // Creates the Watchdog's parts with their dependencies, hands them their configuration and sets them going.
    public sealed class WatchdogService : IDisposable
    {
        /// <summary>
        /// Key under which the task state logger finds the localized name of the antispam update
        /// task. It is public, so code outside this class can name the same task.
        /// </summary>
        public const string AntispamUpdateTaskId = "AntispamUpdate";
        /// <summary>
        /// Largest number of email jobs the queue between error logging and the asynchronous sender
        /// will hold.
        /// </summary>
        private const int EmailQueueCapacity = 100;
        /// <summary>
        /// Period of the job that calls ApplyConfiguration again. Between runs, the parts keep the
        /// subsets from the last run.
        /// </summary>
        private static readonly TimeSpan ConfigurationRefreshPeriod = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan DashboardPollPeriod = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan InstallationRefreshPeriod = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan ProfilePullingPeriod = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Passed to the BasesExpirationChecker for antispam bases in the dashboard environment.
        /// The antivirus checker below gets 7 days.
        /// </summary>
        private static readonly TimeSpan AntispamBasesExpirationLimit = TimeSpan.FromDays(3);
        private static readonly TimeSpan AntivirusBasesExpirationLimit = TimeSpan.FromDays(7);

        /// <summary>
        /// Read by the constructor and by every ApplyConfiguration run. Other parts also get it
        /// directly and load from it themselves.
        /// </summary>
        private readonly XmlFileConfigurationManager _configuration;
        private readonly ConfigurableCrashDumpCreatingUnhandledExceptionFilter _crashDumpFilter;
        private readonly LogHeader _logHeader;
        private readonly WatchdogLifeCycleLogger _lifeCycleLogger;
        private readonly ExchangeMailSenderFacadeWrapper _exchangeMailSender;
        private readonly WatchdogEmailTraceListener _emailTraceListener;
        private readonly DashboardDataBuilderEnvironment _dashboardEnvironment;
        private readonly AntispamUpdaterScheduleProvider _antispamScheduleProvider;
        /// <summary>
        /// Long-running parts started in the constructor. Dispose disposes them in the order they
        /// were added.
        /// </summary>
        private readonly List<IDisposable> _runningParts = new List<IDisposable>();
        /// <summary>
        /// Cancelled first in Dispose, so that ApplyConfiguration no longer runs while the parts
        /// are being disposed.
        /// </summary>
        private readonly ICancelableDelayedJob _configurationRefreshJob;

        public WatchdogService(string installFolder)
        {
            var logsFolder = Path.Combine(installFolder, "Logs");
            // Created before anything writes there: the log file, the crash records and the event
            // files all live in this folder.
            Directory.CreateDirectory(logsFolder);
            // Machine name, shared by the signature headers, the installation refresher and the
            // profile synchronizer as this server's identity.
            var serverIdentifier = System.Environment.MachineName;
            var subsetTypeManager = new SubsetTypeManager();
            var serializer = new XmlSubsetSerializerProvider(subsetTypeManager);
            // Reads from two folders: one under the install folder and one beside the service
            // binaries, both named Configuration.
            _configuration = new XmlFileConfigurationManager(
                Path.Combine(installFolder, "Configuration"), Path.Combine(AppContext.BaseDirectory, "Configuration"), subsetTypeManager);
            var resourceProvider = new ResourceProvider(Path.Combine(AppContext.BaseDirectory, "Strings.txt"));
            var timeProvider = new CurrentTimeProvider();
            var jobExecuter = new DelayedJobExecuter();
            var exchangeServer = new StandaloneExchangeServer();
            var activeDirectory = new NoActiveDirectory();
            var licensing = new RefusingLicensingService();
            var productVersion = GetType().Assembly.GetName().Version;
            var crashRecords = new CrashRecordFiles(logsFolder);
            _configuration.AddPrototypeStorage(new MailboxClusteringModeSubsetProvider(subsetTypeManager, exchangeServer));

            var componentIds = new[] { "Watchdog", "Emailing", "Dashboard", "Configuration", "Scheduling" };
            _logHeader = new LogHeader(componentIds, licensing, exchangeServer, licensing, activeDirectory,
                new CommonLogHeader(resourceProvider.GetString("Installer_ServiceName"), productVersion));
            licensing.Start();
            var console = new ConsoleTraceListener();
            // The header is passed as a method, not as a string. The text is built when the
            // listener asks for it, so it reflects whatever ApplyConfiguration has set on
            // _logHeader by then.
            var logFile = new FileTraceListener(Path.Combine(logsFolder, "Watchdog.log"), _logHeader.ToString);
            // Writes only to the console and the log file, not to the email listener. Errors
            // raised on the mail path therefore do not produce more mail.
            var emailingLogger = new ComponentLogger<LogEventType>("Emailing", console, logFile);

            var mailFolder = Path.Combine(installFolder, "Mail");
            // Both the wrapper and the sender it creates on demand get the same factory. Each call
            // with a new factory gives an independent sender.
            ExchangeMailSenderFacadeWrapper CreateExchangeMailSender(EwsMessageBuilderFactory factory) =>
                new ExchangeMailSenderFacadeWrapper(emailingLogger, resourceProvider, factory, () => new ExchangeWebServicesEmailSender(factory, mailFolder));
            _exchangeMailSender = CreateExchangeMailSender(new EwsMessageBuilderFactory());
            // Notification mail goes out through the Exchange sender, signed with the key kept in
            // Configuration\SignatureKey under the install folder.
            var signingEmailSender = new SigningEmailSenderWrapper(_exchangeMailSender,
                new SignatureHeadersGenerator(serverIdentifier, LoadSignatureKey(Path.Combine(installFolder, "Configuration", "SignatureKey")), timeProvider),
                new NotificationsSenderAddressProvider(_configuration));
            var emailQueue = new LimitedQueue<Job>(EmailQueueCapacity);
            new EmailingQueueOverflownEventLogger(emailingLogger, resourceProvider, emailQueue);
            // Error mail is queued in emailQueue and sent asynchronously through the signing
            // sender. Once the queue holds EmailQueueCapacity jobs, further mail is not queued
            // there.
            _emailTraceListener = new WatchdogEmailTraceListener(new AsyncEmailSender(signingEmailSender, emailQueue, emailingLogger), emailingLogger, resourceProvider);

            // Every entry goes to the console and the file. Only entries that pass the severity
            // filter set to Error also reach the email listener.
            var traceListeners = new ITraceListener[] { console, logFile, new SeverityFilteringTraceListener(EventSeverity.Error, _emailTraceListener) };
            var watchdogLogger = new ComponentLogger<WatchdogLifeCycleLoggerEvents>("Watchdog", traceListeners);
            var dashboardLogger = new ComponentLogger<DashboardDataProviderEvents>("Dashboard", traceListeners);
            var schedulingLogger = new ComponentLogger<ExecutionState>("Scheduling", traceListeners);

            _crashDumpFilter = new ConfigurableCrashDumpCreatingUnhandledExceptionFilter(new CrashDumpFileCreator(), _configuration, watchdogLogger,
                resourceProvider, installFolder, crashRecords, crashRecords);
            // Set here so the filter has folder settings from construction on. ApplyConfiguration
            // then sets it again on every run.
            _crashDumpFilter.LoggerFolderSettings = _configuration.Load<ILoggerFolderSettingsSubset>();
            _lifeCycleLogger = new WatchdogLifeCycleLogger(watchdogLogger, resourceProvider);

            EmailAddressesTester = new EmailAddressesTester(signingEmailSender, emailingLogger, resourceProvider);
            // Each test gets its own sender from a fresh factory, separate from
            // _exchangeMailSender and the settings ApplyConfiguration pushes into it.
            ExchangeWebServiceTester = new ExchangeWebServiceTester(emailingLogger, resourceProvider, () => CreateExchangeMailSender(new EwsMessageBuilderFactory()));

            // One empty statistics object serves all four statistics arguments of the dashboard
            // environment.
            var statistics = new EmptyStatisticsDatabase();
            _dashboardEnvironment = new DashboardDataBuilderEnvironment(exchangeServer, licensing, statistics, statistics, statistics, statistics,
                timeProvider, _configuration, productVersion, activeDirectory, activeDirectory, false,
                new BasesExpirationChecker(AntispamBasesExpirationLimit, timeProvider), new BasesExpirationChecker(AntivirusBasesExpirationLimit, timeProvider));
            var dashboardDataBuilder = new DashboardDataBuilder(_dashboardEnvironment);

            var taskManager = new UpdaterTaskManager();
            var taskStateLogger = new TaskStateLogger(schedulingLogger, resourceProvider)
            {
                ImportantTasksLocalizedNames = new Dictionary<string, string> { [AntispamUpdateTaskId] = resourceProvider.GetString("Scheduling_AntispamUpdateTaskName") }
            };
            taskManager.TaskStateChanged += taskStateLogger.TaskStateChanged;
            _antispamScheduleProvider = new AntispamUpdaterScheduleProvider(timeProvider);

            // Must come after every field ApplyConfiguration touches has been assigned, or it
            // would hit null. It runs before the daemons below start, so they find the dashboard
            // environment, log header and schedule provider already filled.
            ApplyConfiguration();

            // Also exposed as DashboardDataProvider and disposed with the other running parts.
            var dashboardDataProvider = new DashboardDataProviderDaemon(jobExecuter, dashboardDataBuilder,
                new LoggingReactiveEventPublisher<DashboardDataProviderEvents>(dashboardLogger), _configuration, DashboardPollPeriod, dashboardLogger);
            DashboardDataProvider = dashboardDataProvider;
            var profileFolder = new ServerProfileFolder(Path.Combine(installFolder, "Profile"));
            _runningParts.AddRange(new IDisposable[]
            {
                dashboardDataProvider,
                new ModulesStateMonitoringDaemon(dashboardDataBuilder, new EventLogFile(Path.Combine(logsFolder, "EventLog.log")),
                    new KscEventsFile(Path.Combine(logsFolder, "KscEvents.log")), resourceProvider, jobExecuter, dashboardLogger),
                new ServerProductInstallationSubsetRefresher(exchangeServer, serverIdentifier, _configuration, serializer, jobExecuter, timeProvider, InstallationRefreshPeriod),
                new ProfileSettingsPullingSynchronizer(new SubsetDescriptionProvider(typeof(IEmailSendingSettingsSubset).Assembly), profileFolder,
                    new XmlFileConfigurationManager(Path.Combine(installFolder, "Profile"), null, subsetTypeManager), _configuration, jobExecuter,
                    ProfilePullingPeriod, new ComponentLogger<ProfileSettingsPullingSynchronizerEvents>("Configuration", traceListeners),
                    profileFolder, timeProvider, serverIdentifier, serializer)
                {
                    // The delegate loads the installation subset anew on each call, so it follows
                    // changes made by the installation refresher.
                    ProductInstallationList = new ServerProductInstallationList(() => new[] { _configuration.Load<IServerProductInstallation3>() })
                },
                new ScheduleProviderDrivenScheduler(taskManager, timeProvider, jobExecuter, _antispamScheduleProvider)
            });
            _configurationRefreshJob = jobExecuter.StartPeriodicJob(ConfigurationRefreshPeriod, ApplyConfiguration);

            // Logged only once everything above has been created and started.
            _lifeCycleLogger.OnServiceStarted();
        }

        public IDashboardDataProvider DashboardDataProvider { get; }

        public IEmailAddressesTester EmailAddressesTester { get; }

        public IExchangeWebServiceTester ExchangeWebServiceTester { get; }

        public void Dispose()
        {
            _configurationRefreshJob.Cancel();
            // Parts are disposed after the refresh job stops, so no configuration is pushed into
            // them during shutdown.
            _runningParts.ForEach(part => part.Dispose());
            // Logged before the email listener is disposed, so the stop message can still pass
            // through every listener.
            _lifeCycleLogger.OnServiceStopped();
            _emailTraceListener.Dispose();
            // Disposed last, after every other part that logs or runs has been shut down.
            _crashDumpFilter.Dispose();
        }

        // The key that signs notification mail: random, made once for the installation and kept with its settings.
        private static byte[] LoadSignatureKey(string path)
        {
            // The key is created only when the file is missing. An existing file is returned as it
            // is, whatever its length, so the same key survives restarts.
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // 32 bytes from the cryptographic random generator. The folder is created first
                // because WriteAllBytes does not create folders.
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }

        // Hands each part the subsets it takes, as the configuration holds them now.
        private void ApplyConfiguration()
        {
            // Each run loads the subsets anew. A setting changed in the configuration folders
            // reaches the sender and the listeners at the next run.
            var emailSendingSettings = _configuration.Load<IEmailSendingSettingsSubset>();
            _exchangeMailSender.SetExchangeWebServiceAddress(emailSendingSettings.ExchangeWebServiceAddress);
            _exchangeMailSender.SetLogin(emailSendingSettings.Login);
            _exchangeMailSender.SetPassword(emailSendingSettings.Password);
            _emailTraceListener.EmailSendingSettingsSubset = emailSendingSettings;
            _emailTraceListener.NotificationListSubset = _configuration.Load<INotificationListSubset5>();

            // The crash dump filter and the log header get their subsets here. The log file reads
            // the header through _logHeader.ToString, so its next header shows these values.
            _crashDumpFilter.LoggerFolderSettings = _configuration.Load<ILoggerFolderSettingsSubset>();
            _logHeader.LoggerSettings = _configuration.Load<ILoggerSettingsSubset2>();
            _logHeader.AntivirusUpdateStatusSubset = _configuration.Load<IAntivirusUpdateStatusSubset>();
            _logHeader.AntispamUpdateStatusSubset = _configuration.Load<IAntispamUpdateStatusSubset>();
            _logHeader.BackendDatabaseConfiguration = _configuration.Load<IBackendDatabaseConfiguration2>();

            // These are the subsets the dashboard data builder reads through its environment when
            // the dashboard provider polls.
            _dashboardEnvironment.DeploymentInformation = _configuration.Load<IKseDeploymentInformation>();
            _dashboardEnvironment.MailboxScanningSettings = _configuration.Load<IVsapiScanningSettings2>();
            _dashboardEnvironment.TransportAntivirusSettings = _configuration.Load<ITransportAntivirusGeneralSettings>();
            _dashboardEnvironment.AttachmentFilteringSettings = _configuration.Load<IAttachmentFilteringSettings4>();
            _dashboardEnvironment.AntispamGeneralSettings = _configuration.Load<IAntispamGeneralSettings>();
            _dashboardEnvironment.AntivirusUpdateStatus = _configuration.Load<IAntivirusUpdateStatusSubset>();
            _dashboardEnvironment.AntispamUpdateStatus = _configuration.Load<IAntispamUpdateStatusSubset>();
            _dashboardEnvironment.NotificationSettings = _configuration.Load<INotificationListSubset5>();
            _dashboardEnvironment.ProfilesListSubset = _configuration.Load<IProfilesListSubset>();
            _dashboardEnvironment.ActivationTicketRefreshStatus = _configuration.Load<IActivationTicketRefreshStatusSubset>();

            // The scheduler created in the constructor asks this provider for the antispam update
            // schedule, so a changed task subset takes effect after the next run.
            _antispamScheduleProvider.AntispamUpdaterTaskSubset = _configuration.Load<IAntispamUpdaterTaskSubset>();
        }
    }
}

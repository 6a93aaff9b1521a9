/*
 * Tests three dashboard parts. The builder turns configuration subsets and statistics into brief
 * and full data. One daemon polls and publishes the brief data. A second daemon writes module
 * state changes to an event log file and a KSC events file. Subsets are written as XML into the
 * Configuration subfolder and loaded when CreateBuilder runs, so each test writes first and builds
 * afterwards. The class also serves as the statistics fetcher, counting reads, and as the event
 * publisher, keeping every published object. Periodic work runs only on RunAll.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Dashboard;
using Common.Environment;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Helpers;
using Enterprise.Common.Licensing;
using Enterprise.Common.Logging;
using Enterprise.Common.Logging.Reactive;
using Enterprise.Configuration.Subsets.Integration;
using Kse.Ksc.Integration.Interfaces;
using Watchdog.Implementation.Dashboard;
using Watchdog.Implementation.ReactiveTests;
using Xunit;
using State = Common.Dashboard.ProductComponentState;

namespace Watchdog.Tests
{
    public class DashboardTests : IComponentStatisticsFetcher, IReactiveEventPublisher<DashboardDataProviderEvents>
    {
        /// <summary>
        /// Diagnostics documents for a failing SQL server with an error message and for a working
        /// one. The module monitor reports the message on its own line after the error.
        /// </summary>
        private const string SqlFails = "<SqlServer><ErrorMessage>Timeout</ErrorMessage></SqlServer>";
        private const string SqlWorks = "<SqlServer><IsModuleWorkingCorrectly>true</IsModuleWorkingCorrectly></SqlServer>";
        private readonly string _folder = TestKit.NewFolder();
        private readonly ManualJobExecuter _jobs = new();
        private readonly RecordingTraceListener _log = new();
        private readonly List<object> _published = new();
        private DashboardDataBuilderEnvironment _environment;
        /// <summary>
        /// Counts GetDailyStatistics calls, so a test can tell whether statistics were read at all.
        /// </summary>
        private int _statisticsReads;

        [Theory]
        [InlineData(SqlWorks, State.SwitchedOn, 3)]
        [InlineData(SqlFails, State.FailedBecauseOfError, 0)]
        public void StatisticsCoverSevenDaysAndAreReadOnlyWhileSqlWorks(string diagnostics, State sqlState, int reads)
        {
            // The diagnostics must be written before CreateBuilder, because the builder's
            // environment loads subsets only then.
            Write("IKseDiagnosticsSubset", diagnostics);
            var data = CreateBuilder().BuildFullData();

            Assert.Equal(sqlState, data.DeploymentDetails.SqlServer.State);
            // With SQL working, statistics are read three times; with SQL failing, they are not
            // read at all.
            Assert.Equal(reads, _statisticsReads);
            // Either way the daily list covers today and the six days before: Range(-6, 7) gives
            // offsets -6 through 0.
            Assert.Equal(Enumerable.Range(-6, 7).Select(day => DateTime.Today.AddDays(day)), data.Statistics.Antispam.Daily.Select(day => day.Day));
        }

        [Theory]
        [InlineData("IKseDeploymentInformation", "<IsMailbox>false</IsMailbox>", State.NotSupported)]
        [InlineData("IKseDeploymentInformation", "<IsMailbox>true</IsMailbox>", State.NotInstalled)]
        [InlineData("IVsapiScanningSettings2", "<Enabled>false</Enabled>", State.SwitchedOff)]
        [InlineData("IAntivirusUpdateStatusSubset", "<IsConsistent>true</IsConsistent>", State.FailedBecauseOfError)]
        public void MailboxAntivirusStateFollowsRoleInstallationSettingsAndLicence(string subset, string properties, State expected)
        {
            // Each case changes one subset from its defaults. The last case has consistent
            // antivirus bases, yet the state is FailedBecauseOfError while the licence comes from
            // RefusingLicensingService.
            Write(subset, properties);
            Assert.Equal(expected, CreateBuilder().BuildBriefData().DeploymentDetails.MailboxAntivirus.State);
        }

        [Theory]
        [InlineData(5, false)]
        [InlineData(10, true)]
        public void OnlyInstalledBasesAreListedAndExpireAfterTheirLimit(int daysOld, bool expired)
        {
            // Only antivirus is installed, so exactly one status is listed.
            Write("IKseDeploymentInformation", "<InstalledComponents><Item>Antivirus</Item></InstalledComponents>");
            // The 's' format drops fractions of a second. A second is about 0.0000116 days, which
            // the rounding below removes.
            Write("IAntivirusUpdateStatusSubset", $"<IssueDate>{DateTime.UtcNow.AddDays(-daysOld):s}</IssueDate>");

            var status = Assert.Single(CreateBuilder().BuildBriefData().DatabaseUpdateStatuses);

            Assert.Equal(DatabaseType.Antivirus, status.Type);
            // Five days old is not expired and ten days is, which fits the seven-day checker built
            // in CreateBuilder rather than the three-day one.
            Assert.Equal(expired, status.AreBasesExpired);
            // An expired status reports its age, for example 10 after rounding to three decimals;
            // a status that is not expired reports zero.
            Assert.Equal(expired ? daysOld : 0, Math.Round(status.Age.TotalDays, 3));
        }

        [Fact]
        public void PollsPublishTheServedBriefDataUnlessDisabled()
        {
            var provider = CreateProvider();
            IDashboardDataProviderDaemonTestFacade facade = provider;
            _jobs.RunAll();
            // The first poll publishes exactly the object that ProvideBriefData then returns.
            Assert.Same(Assert.Single(_published), provider.ProvideBriefData());

            facade.Disable();
            // While disabled, a poll publishes nothing.
            _jobs.RunAll();
            Assert.Single(_published);

            facade.ResetState();
            // After ResetState, polling publishes again, which makes two published objects.
            _jobs.RunAll();
            Assert.Equal(2, _published.Count);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void OnlyScomRequestsAreRecorded(bool requestedByScom)
        {
            CreateProvider().ProvideBriefData(requestedByScom);
            // A new configuration manager reads the history back from disk, so the flag must have
            // been saved and not only held in memory.
            Assert.Equal(requestedByScom, TestKit.Configuration(_folder).Load<IIntegrationWithExternalServicesHistorySubset>().IsScomUsed);
        }

        [Fact]
        public void ModuleStateChangesAreReportedUnlessNotInstalled()
        {
            // The monitor is not kept; it runs through the job it registers on _jobs.
            new ModulesStateMonitoringDaemon(CreateBuilder(), new EventLogFile(Path.Combine(_folder, "EventLog.log")),
                new KscEventsFile(Path.Combine(_folder, "KscEvents.log")), TestKit.Strings, _jobs, Logger);
            _environment.DeploymentInformation.InstalledComponents = [];
            _environment.AntispamGeneralSettings.ProtectionEnabled = false;
            // Nothing is installed and antispam protection is off, so the first poll must write no
            // file lines and no logger messages.
            PollAndExpect();
            Assert.Empty(_log.Messages);

            Write("IKseDiagnosticsSubset", SqlFails);
            // A SQL failure gives an error in the event log and a KSC line, each followed by the
            // error message.
            PollAndExpect("Error Database 1010: Database: failed because of an error", "Timeout",
                "KSE_SQL_ERROR: Database: failed because of an error", "Timeout");

            Write("IKseDiagnosticsSubset", SqlWorks);
            // Recovery is reported as information on the next poll after the failure.
            PollAndExpect("Information Database 1010: Database: SQL access restored", "KSE_SQL_ACCESS_RESTORED: Database: SQL access restored");

            _environment.DeploymentInformation.InstalledComponents = ["Antispam"];
            // Antispam is now installed while protection stays off, so its switched-off state is
            // reported as a warning. Before this, it was not installed and was not reported.
            PollAndExpect("Warning AntispamScanner 1009: Anti-Spam: switched off", "KSE_ANTISPAM_SWITCHED_OFF: Anti-Spam: switched off");
        }

        // Stand-ins recording what the dashboard reads and publishes.
        public DatedVerdictStatistics[] GetDailyStatistics(DateTime[] days)
        {
            // Counts the read, then returns what the empty database gives for the same days.
            _statisticsReads++;
            return new EmptyStatisticsDatabase().GetDailyStatistics(days);
        }

        /// <summary>
        /// Only the data is kept; the event type is dropped.
        /// </summary>
        void IReactiveEventPublisher<DashboardDataProviderEvents>.Publish(DashboardDataProviderEvents eventType, object data) => _published.Add(data);

        private DashboardDataBuilder CreateBuilder()
        {
            var time = new CurrentTimeProvider();
            // The environment is kept in a field so a test can change its loaded subsets in place.
            // Subsets written after this call reach only a new builder.
            _environment = new DashboardDataBuilderEnvironment(new StandaloneExchangeServer(), new RefusingLicensingService(), this, this, this,
                new EmptyStatisticsDatabase(), time, TestKit.Configuration(_folder), new Version(), new NoActiveDirectory(), new NoActiveDirectory(),
                false, new BasesExpirationChecker(TimeSpan.FromDays(3), time), new BasesExpirationChecker(TimeSpan.FromDays(7), time));
            // Sets the environment's subsets as the service does.
            foreach (var property in _environment.GetType().GetProperties().Where(property => property.GetSetMethod() != null))
                property.SetValue(_environment, _environment.ConfigurationLoader.Load(property.PropertyType));
            return new DashboardDataBuilder(_environment);
        }

        private IComponentLogger Logger => new ComponentLogger<DashboardDataProviderEvents>("Dashboard", _log);

        private DashboardDataProviderDaemon CreateProvider() =>
            new DashboardDataProviderDaemon(_jobs, CreateBuilder(), this, TestKit.Configuration(_folder), TimeSpan.Zero, Logger);

        private void Write(string subset, string properties)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_folder, "Configuration")).FullName;
            // Each call replaces the whole file, so only the last properties written for a subset
            // remain.
            File.WriteAllText(Path.Combine(folder, subset + ".xml"), $"<{subset}>{properties}</{subset}>");
        }

        // Polls; compares the new event log and KSC lines without their times.
        private void PollAndExpect(params string[] lines)
        {
            _jobs.RunAll();
            // Sorting by name puts EventLog.log before KscEvents.log, so event log lines come
            // first.
            var paths = Directory.GetFiles(_folder, "*.log").Order().ToArray();
            // The pattern removes a leading token that starts with four digits, up to its first
            // space.
            Assert.Equal(lines, paths.SelectMany(File.ReadAllLines).Select(line => Regex.Replace(line, @"^\d{4}-\S+ ", "")));
            // Deleting the files leaves only the next poll's lines for the next call.
            Array.ForEach(paths, File.Delete);
        }
    }
}

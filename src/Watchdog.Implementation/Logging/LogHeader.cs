/*
 * Builds the text header for Watchdog logs, one section per line: the common header, each
 * component's logging detail level, antivirus and antispam update status, licensing status, DAG
 * cluster information, backend database connection settings and the resolved domain controller.
 * Settings subsets are assigned through nullable properties and read on each ToString call, while
 * licensing status is cached from a change event.
 */
using System;
using System.Linq;
using ClusterAwareness.Interfaces;
using Configuration.SecurityForExchange.Updates;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Licensing;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Enterprise.Configuration.Subsets.Logging;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Licensing.LicensingStatus;
using Enterprise.Logging;

namespace Watchdog.Implementation.Logging
{
    public sealed class LogHeader
    {
        /// <summary>
        /// Set only by UpdateLicensingStatus; before the first licensing change event the licensing
        /// line is left empty.
        /// </summary>
        private bool _isLicensingInitialized;
        private Enterprise.Eka.Interfaces.Licensing.LicensingStatusInfo2 _licensingStatusInfo;
        private readonly CommonLogHeader _commonLogHeader;
        private readonly string[] _allComponentIds;
        private readonly IDagClusterWatcher _dagClusterWatcher;
        private readonly ILicensingStatusProvider _licensingProvider;
        private readonly ILdapDcResolver _ldapDcResolver;
        private const string DetailLevelsHeader = "Logging detail levels:";
        private const string AntivirusUpdateStatusHeader = "Antivirus update status: ";
        private const string AntispamUpdateStatusHeader = "Antispam update status: ";
        private const string MaximumLoggingLevel = "maximum";
        private const string NormalLoggingLevel = "normal";
        private const string DatabaseConnectionHeader = "Database connection settings: ";
        private const string DomainControllerHeader = "Provided AD domain controller: ";


        public LogHeader(string[] allComponentIds,
                            ILicensingStatusChangedEventProvider licensingStatusChangedEventProvider,
                            IDagClusterWatcher dagClusterWatcher,
                            ILicensingStatusProvider licensingProvider,
                            ILdapDcResolver ldapDcResolver,
                            CommonLogHeader commonLogHeader)
        {
            _allComponentIds = allComponentIds;
            _dagClusterWatcher = dagClusterWatcher;
            _licensingProvider = licensingProvider;
            _ldapDcResolver = ldapDcResolver;

            // No licensing status is fetched now, only on each change event.
            licensingStatusChangedEventProvider.LicensingStatusChanged += UpdateLicensingStatus;

            _commonLogHeader = commonLogHeader;
        }


        /// <summary>
        /// The nullable subset properties may stay unset; ToString prints empty values for them
        /// rather than failing.
        /// </summary>
        public IAntivirusUpdateStatusSubset AntivirusUpdateStatusSubset { [return: NullIsOk] get; set; }


        public IAntispamUpdateStatusSubset AntispamUpdateStatusSubset { [return: NullIsOk] get; set; }


        public ILoggerSettingsSubset2 LoggerSettings { [return: NullIsOk] get; set; }
        

        public IBackendDatabaseConfiguration2 BackendDatabaseConfiguration { [return: NullIsOk] get; set; }


        public override string ToString()
        {
            // A component is at maximum level when LoggerSettings is unset or lists it. Example:
            // ids A and B with only A listed give "A : maximum" and "B : normal" on separate
            // lines. Aggregate has no seed, so the id array must not be empty.
            var loggingDetailLevelsHeader = _allComponentIds
                .Select(componentId => componentId + " : " +
                                        ((LoggerSettings == null || LoggerSettings.MaximumLoggingEnabledComponents.Contains(componentId)) ? MaximumLoggingLevel : NormalLoggingLevel))
                .Aggregate((first, second) => first + Environment.NewLine + second);

            // Sections are joined with Environment.NewLine and the text ends with one; nothing is
            // inserted between the common header and the detail levels heading.
            return _commonLogHeader
                + DetailLevelsHeader + Environment.NewLine + loggingDetailLevelsHeader
                + Environment.NewLine + AntivirusUpdateStatusHeader + FormatUpdateSubset(AntivirusUpdateStatusSubset)
                + Environment.NewLine + AntispamUpdateStatusHeader + FormatUpdateSubset(AntispamUpdateStatusSubset)
                + Environment.NewLine + (_isLicensingInitialized ? _licensingStatusInfo.ToString() : string.Empty)
                + Environment.NewLine + FormatClusterStatus()
                + Environment.NewLine + DatabaseConnectionHeader + FormatConnectionSettings()
                + Environment.NewLine + DomainControllerHeader + _ldapDcResolver.DcName
                + Environment.NewLine;
        }


        private string FormatConnectionSettings()
        {
            // An unset configuration leaves only the header text on its line.
            if (BackendDatabaseConfiguration == null)
            {
                return string.Empty;
            }

            return string.Format(
                "SqlServerName = {0}; DatabaseName={1}; FailoverPartner = {2}; AdditionalParameters = {3}",
                BackendDatabaseConfiguration.SqlServerName, BackendDatabaseConfiguration.DatabaseName,
                BackendDatabaseConfiguration.FailoverPartner, BackendDatabaseConfiguration.AdditionalConnectionParametes);
        }

        /// <summary>
        /// Pulls the current status from the provider on each change event and marks it available
        /// for ToString.
        /// </summary>
        private void UpdateLicensingStatus()
        {
            _licensingStatusInfo = _licensingProvider.GetLicensingStatusInfo();
            _isLicensingInitialized = true;
        }

        private static string FormatUpdateSubset(IUpdateStatus updateStatus)
        {
            // A null status keeps the labels with empty values: "IssueDate=; ResultCode=;
            // Status=".
            return string.Format("IssueDate={0}; ResultCode={1}; Status={2}",
                updateStatus == null ? string.Empty : updateStatus.IssueDate.ToString(),
                updateStatus == null ? string.Empty : updateStatus.ResultCode.ToString(),
                updateStatus == null ? string.Empty : updateStatus.Status.ToString());
        }


        private string FormatClusterStatus()
        {
            // The DAG line is the prefix followed by the watcher's ClusterInformation as text.
            const string prefix = "DAG: ";
            return prefix + _dagClusterWatcher.ClusterInformation;
        }
    }
}

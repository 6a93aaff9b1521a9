/*
 * Assembles the dashboard snapshots for this server from a DashboardDataBuilderEnvironment of
 * providers and configuration subsets. Both builds gather deployment details, licensing details
 * and per-database update statuses. The full build also adds seven days of verdict statistics and
 * the server's profile name. Every feature state except SQL Server goes through one shared
 * decision chain that checks role support, installation, the on/off setting, health and licensing,
 * in that order. Statistics are fetched only when diagnostics report the SQL Server module as
 * working; otherwise a zero-filled seven-day series of the same shape is returned. Nothing is
 * cached, so every call reads the environment afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;

using Enterprise.Common;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Eka.Interfaces.Licensing;
using Enterprise.Common.Licensing;
using Enterprise.Configuration.Subsets.Licensing;
using Enterprise.Common.Helpers;
using Enterprise.Configuration.Subsets.Notifications;

using Common;
using Common.Dashboard;
using Common.ActiveDirectoryConfigurationStorage;

using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Antivirus;
using Configuration.SecurityForExchange.Diagnostics;
using Configuration.SecurityForExchange.AttachmentFiltering;
using Configuration.SecurityForExchange.DeploymentInformation;
using Configuration.SecurityForExchange.Updates;
using Configuration.SecurityForExchange.Profiles;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Enterprise.Common.ActiveDirectory;

namespace Watchdog.Implementation.Dashboard
{
    public sealed class DashboardDataBuilder
    {
        public DashboardDataBuilder( DashboardDataBuilderEnvironment environment )
        {
            _environment = environment;
        }

        /// <summary>
        /// Full build for on-demand requests. It makes its own licensing status query here, in
        /// addition to the separate queries made inside each feature-state helper.
        /// </summary>
        public DashboardData BuildFullData()
        {
            var deploymentDetails = GetDeploymentDetails();
            // GetSqlServerState produces only SwitchedOn or FailedBecauseOfError, so any SQL
            // diagnostic failure switches the statistics to the empty series instead of querying
            // the fetchers.
            bool sqlServerFunctional = deploymentDetails.SqlServer.State == ProductComponentState.SwitchedOn;

            return new DashboardData(
                deploymentDetails,
                GetLicensingDetails( _environment.BaseLicensingProvider.GetLicensingStatusInfo() ),
                GetDatabaseUpdateStatuses(),
                ( sqlServerFunctional ? GetStatisticsDetails() : GetEmptyStatisticsDetails() ),
                GetProfileName() );
        }

        /// <summary>
        /// Lighter build: the same deployment, licensing and update data as the full build, but no
        /// statistics or profile name.
        /// </summary>
        public DashboardBriefData BuildBriefData()
        {
            return new DashboardBriefData(
                GetDeploymentDetails(),
                GetLicensingDetails( _environment.BaseLicensingProvider.GetLicensingStatusInfo() ),
                GetDatabaseUpdateStatuses() );
        }

        private string GetProfileName()
        {
            // The profile is looked up by the canonical host name, the same name reported in the
            // deployment details.
            return _environment.ProfilesListSubset.GetServerProfileDisplayName( _environment.ExchangeServerEnvironment.CanonicalServerHostName );
        }

        private ProductDeploymentDetails GetDeploymentDetails()
        {
            IExchangeServerEnvironment exchangeServerEnvironment = _environment.ExchangeServerEnvironment;
            // Diagnostics are loaded once and passed to every component-state helper, so all four
            // feature states and the SQL state come from the same snapshot.
            IKseDiagnosticsSubset kseDiagnosticsSubset = _environment.ConfigurationLoader.Load< IKseDiagnosticsSubset >();

            return new ProductDeploymentDetails(
                exchangeServerEnvironment.CanonicalServerHostName,
                exchangeServerEnvironment.DagClusterInformation.Name,
                exchangeServerEnvironment.MailboxConfigurationType,
                GetMailboxAntivirusState( kseDiagnosticsSubset ),
                GetTransportAntivirusState( kseDiagnosticsSubset ),
                GetAttachmentFilteringState( kseDiagnosticsSubset ),
                GetAntispamState( kseDiagnosticsSubset ),
                GetSqlServerState( kseDiagnosticsSubset ),
                _environment.ProductVersion.ToString(),
                IsWatchdogServiceAccountMemberOfKseWatchdogServiceGroup() );
        }

        private bool IsWatchdogServiceAccountMemberOfKseWatchdogServiceGroup()
        {
            // In a stub installation, or when Active Directory cannot be reached, the membership
            // check is skipped and reported as passed rather than marking the account as
            // misconfigured.
            bool runningInStubMode = _environment.IsStubInstallation ||
                !_environment.ActiveDirectoryPartitionResolver.IsActiveDirectoryAvailable;

            return runningInStubMode ||
                   _environment.DomainUserMemberOfUserRoleChecker.IsUserMemberOfRole( GetServiceAccountSid(), UserRole.KseWatchdogService );
        }

        /// <summary>
        /// Returns the SID of the account the process runs as. Guard.GetNotNull stops with an error
        /// if the identity or its SID is null.
        /// </summary>
        private static SecurityIdentifier GetServiceAccountSid()
        {
            var currentUser = Guard.GetNotNull( WindowsIdentity.GetCurrent(), "currentUser" );
            var userSid = Guard.GetNotNull( currentUser.User, "userSid" );

            if ( userSid.IsWellKnown( WellKnownSidType.LocalSystemSid ) )
            {
                // The SID of LOCAL SYSTEM means that our service must run as LOCALSYSTEM, 
                // CAS or CAT Array role is installed together with DAG role.
                var computerAccountName = new NTAccount( IPGlobalProperties.GetIPGlobalProperties().DomainName, Environment.MachineName + "$" );

                // NTAccount.Translate throws IdentityNotMappedException when the name cannot be
                // resolved, and that exception is not caught here.
                return ( SecurityIdentifier ) computerAccountName.Translate( typeof( SecurityIdentifier ) );
            }

            return userSid;
        }

        private ProductComponentStateWithDescription GetMailboxAntivirusState( IKseDiagnosticsSubset kseDiagnosticsSubset )
        {
            // Health requires both consistent antivirus databases and a working antivirus scanner
            // module.
            ProductComponentState state = GetFeatureState(
                "AntivirusEws",
                _environment.DeploymentInformation.IsMailbox,
                _environment.MailboxScanningSettings.Enabled,
                _environment.AntivirusUpdateStatus.IsConsistent && kseDiagnosticsSubset.AntivirusScanner.IsModuleWorkingCorrectly,
                _environment.BaseLicensingProvider.GetLicensingStatusInfo() );

            // The scanner error text is attached whatever state results, including SwitchedOn and
            // NotSupported.
            string errorMessage = kseDiagnosticsSubset.AntivirusScanner.ErrorMessage;

            return new ProductComponentStateWithDescription( state, errorMessage );
        }

        private ProductComponentStateWithDescription GetTransportAntivirusState( IKseDiagnosticsSubset kseDiagnosticsSubset )
        {
            // Transport protection is supported only on Edge or Hub roles. It shares the antivirus
            // scanner diagnostics and the antivirus database consistency with the mailbox check.
            ProductComponentState state = GetFeatureState(
                "AntivirusTransport",
                _environment.DeploymentInformation.IsEdge || _environment.DeploymentInformation.IsHub,
                _environment.TransportAntivirusSettings.ProtectionEnabled,
                _environment.AntivirusUpdateStatus.IsConsistent && kseDiagnosticsSubset.AntivirusScanner.IsModuleWorkingCorrectly,
                _environment.BaseLicensingProvider.GetLicensingStatusInfo() );

            string errorMessage = kseDiagnosticsSubset.AntivirusScanner.ErrorMessage;

            return new ProductComponentStateWithDescription( state, errorMessage );
        }

        private ProductComponentStateWithDescription GetAttachmentFilteringState( IKseDiagnosticsSubset kseDiagnosticsSubset )
        {
            // Uses the same role gate, component id and antivirus database consistency as
            // transport antivirus, but its own enable setting and the attachment filtering module
            // diagnostics.
            ProductComponentState state = GetFeatureState(
                "AntivirusTransport",
                _environment.DeploymentInformation.IsEdge || _environment.DeploymentInformation.IsHub,
                _environment.AttachmentFilteringSettings.IsAttachmentFilteringEnabled,
                _environment.AntivirusUpdateStatus.IsConsistent && kseDiagnosticsSubset.AttachmentFiltering.IsModuleWorkingCorrectly,
                _environment.BaseLicensingProvider.GetLicensingStatusInfo() );

            string errorMessage = kseDiagnosticsSubset.AttachmentFiltering.ErrorMessage;

            return new ProductComponentStateWithDescription( state, errorMessage );
        }

        private ProductComponentStateWithDescription GetAntispamState( IKseDiagnosticsSubset kseDiagnosticsSubset )
        {
            // Antispam health depends on the antispam update status rather than the antivirus one.
            ProductComponentState state = GetFeatureState(
                "Antispam",
                _environment.DeploymentInformation.IsEdge || _environment.DeploymentInformation.IsHub,
                _environment.AntispamGeneralSettings.ProtectionEnabled,
                _environment.AntispamUpdateStatus.IsConsistent && kseDiagnosticsSubset.AntispamScanner.IsModuleWorkingCorrectly,
                _environment.BaseLicensingProvider.GetLicensingStatusInfo() );

            string errorMessage = kseDiagnosticsSubset.AntispamScanner.ErrorMessage;

            return new ProductComponentStateWithDescription( state, errorMessage );
        }

        private static ProductComponentStateWithDescription GetSqlServerState( IKseDiagnosticsSubset kseDiagnosticsSubset )
        {
            // SQL Server has no role, installation, switch or licensing gate. Its state comes from
            // module health alone.
            ProductComponentState state = ( kseDiagnosticsSubset.SqlServer.IsModuleWorkingCorrectly
                                                ? ProductComponentState.SwitchedOn
                                                : ProductComponentState.FailedBecauseOfError );

            string errorMessage = kseDiagnosticsSubset.SqlServer.ErrorMessage;

            return new ProductComponentStateWithDescription( state, errorMessage );
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failing check decides the state. For
        /// example, an Edge server with the component installed and enabled and healthy databases,
        /// but a non-functional license, yields FailedBecauseOfError. The same server with the
        /// feature disabled yields SwitchedOff, whatever its health or license.
        /// </summary>
        private ProductComponentState GetFeatureState( string featureId, bool featureInstallable, bool featureIsTurnedOn, bool isWorkingWithoutErrors, LicensingStatusInfo2 licensingStatusInfo )
        {
            if ( !featureInstallable )
            {
                return ProductComponentState.NotSupported;
            }
            if ( !_environment.DeploymentInformation.IsComponentInstalled( featureId ) )
            {
                return ProductComponentState.NotInstalled;
            }
            if ( !featureIsTurnedOn )
            {
                return ProductComponentState.SwitchedOff;
            }
            // Runtime errors and non-functional licensing produce the same state, so this value
            // alone does not tell them apart.
            if ( !isWorkingWithoutErrors || !licensingStatusInfo.IsFunctional )
            {
                return ProductComponentState.FailedBecauseOfError;
            }

            return ProductComponentState.SwitchedOn;
        }

        private LicensingDetails GetLicensingDetails( LicensingStatusInfo2 licensingStatus )
        {
            // The ticket-expiry warning and the ticket refresh status are filled in only when an
            // activation ticket is installed; otherwise they become false and UnknownStatusCode.
            // The license-expiry warning uses ExpirationDays from the notification settings as its
            // threshold.
            return new LicensingDetails(
                licensingStatus.IsFullyFunctional(),
                licensingStatus.FunctionalityLevel,
                licensingStatus.InvalidityReason,
                LicensingHelper.GetNullableLicenseExpirationDate( licensingStatus ),
                LicensingHelper.WillLicenseExpireSoon( licensingStatus, _environment.NotificationSettings.LicenseNotificationsSettings.ExpirationDays ),
                licensingStatus.ActiveKey.IsActivationTicketInstalled() && LicensingHelper.WillTicketExpireSoon( licensingStatus.ActiveKey.DaysTillExpirationDate ),
                ( uint ) licensingStatus.ActiveKey.LicensesCount,
                licensingStatus.AdditionalKey.IsInstalled ? AdditionalLicenseStatus.Installed : AdditionalLicenseStatus.NotInstalled,
                licensingStatus.ActiveKey.IsActivationTicketInstalled() ? _environment.ActivationTicketRefreshStatus.LastStatusCode : LicenseOperationStatusCode.UnknownStatusCode );
        }

        /// <summary>
        /// Iterator method: the installation checks and status reads run only when the returned
        /// sequence is enumerated, and they run again on each enumeration. Antispam comes before
        /// antivirus. A component that is not installed is simply absent, so the sequence can be
        /// empty.
        /// </summary>
        private IEnumerable< DatabaseUpdateStatus > GetDatabaseUpdateStatuses()
        {
            if ( _environment.DeploymentInformation.IsComponentInstalled( "Antispam" ) )
            {
                yield return GetCommonDatabaseUpdateStatus( DatabaseType.Antispam, _environment.AntispamUpdateStatus, _environment.AntispamBasesExpirationChecker );
            }
            if ( _environment.DeploymentInformation.IsComponentInstalled( "Antivirus" ) )
            {
                yield return GetCommonDatabaseUpdateStatus( DatabaseType.Antivirus, _environment.AntivirusUpdateStatus, _environment.AntivirusBasesExpirationChecker );
            }
        }
        private DatabaseUpdateStatus GetCommonDatabaseUpdateStatus( DatabaseType type, IUpdateStatus lastUpdateStatusInfo, BasesExpirationChecker expirationChecker )
        {
            // The issue date can be null, and the expiration checker receives it as is.
            DateTime? issueTime = lastUpdateStatusInfo.GetIssueDateForUi();
            bool databasesExpired = expirationChecker.AreBasesExpired( issueTime );

            // The age is the current UTC time minus the issue date, but only when the bases are
            // expired and the date is known. For example, expired bases issued ten days ago give
            // ten days, while fresh bases or a missing date give TimeSpan.Zero.
            return new DatabaseUpdateStatus(
                type,
                ResultCodeSuccessful( lastUpdateStatusInfo.ResultCode ),
                lastUpdateStatusInfo.IsConsistent,
                lastUpdateStatusInfo.ResultCode,
                lastUpdateStatusInfo.DateOfLastUpdate,
                lastUpdateStatusInfo.GetIssueDateForUi(),
                ( databasesExpired && issueTime.HasValue )
                    ? _environment.CurrentTimeProvider.GetCurrentUtcTime().Subtract( issueTime.Value )
                    : TimeSpan.Zero,
                databasesExpired );
        }

        /// <summary>
        /// A null code compares unequal to every value, so it counts as unsuccessful. Reboot and
        /// RestartServices count as successful outcomes alongside Success.
        /// </summary>
        private static bool ResultCodeSuccessful( [NullIsOk] UpdateResultCode? resultCode )
        {
            return ( resultCode == UpdateResultCode.Success ||
                     resultCode == UpdateResultCode.Reboot ||
                     resultCode == UpdateResultCode.RestartServices );
        }

        /// <summary>
        /// Each fetcher gets a day list computed separately, from its own call to
        /// ListDaysToGetStatisticsFor.
        /// </summary>
        private StatisticsDetails GetStatisticsDetails()
        {
            return new StatisticsDetails(
                GetComponentStatistics( _environment.MailboxAntivirusStatisticsFetcher ),
                GetComponentStatistics( _environment.TransportAntivirusStatisticsFetcher ),
                new AntispamStatisticsDetails(
                    _environment.ContentReputationStatisticsProvider.GetContentReputationStatistics(),
                    GetComponentStatistics( _environment.AntispamStatisticsFetcher ) ) );
        }

        private StatisticsDetails GetEmptyStatisticsDetails()
        {
            // One array instance fills all three slots, so every series holds the same seven
            // zeroed days.
            DatedVerdictStatistics[] emptyStats = Array.ConvertAll( ListDaysToGetStatisticsFor(), day => new DatedVerdictStatistics( day, new VerdictStatistics() ) );
            return new StatisticsDetails(
                emptyStats,
                emptyStats,
                new AntispamStatisticsDetails( new ContentReputationStatistics(), emptyStats ) );
        }

        private DatedVerdictStatistics[] GetComponentStatistics( IComponentStatisticsFetcher statisticsFetcher )
        {
            return statisticsFetcher.GetDailyStatistics( ListDaysToGetStatisticsFor() );
        }

        private DateTime[] ListDaysToGetStatisticsFor()
        {
            // The days are local-time midnights, oldest first, ending with today. With a depth of
            // 7 and a current time of Friday 15:30, the list runs from the previous Saturday 00:00
            // to Friday 00:00.
            DateTime current = _environment.CurrentTimeProvider.GetCurrentLocalTime();
            var todayBeginning = new DateTime( current.Year, current.Month, current.Day, 0, 0, 0, DateTimeKind.Local );
            DateTime earliestReportingDay = todayBeginning - TimeSpan.FromDays( DailyStatisticsDepth - 1 );

            return Enumerable.Range( 0, DailyStatisticsDepth ).Select( days => earliestReportingDay.AddDays( days ) ).ToArray();
        }

        /// <summary>
        /// Number of days, today included, covered by every statistics series, real or empty.
        /// </summary>
        private const int DailyStatisticsDepth = 7;

        private readonly DashboardDataBuilderEnvironment _environment;
    }
}

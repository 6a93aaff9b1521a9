/*
 * Carries every dependency and configuration value that DashboardDataBuilder reads, so the builder
 * has no other inputs. Services, the product version, the stub flag and both bases expiration
 * checkers are fixed by the constructor. The configuration subsets have public setters, are not
 * set by the constructor and stay null until assigned. The builder reads these properties on each
 * build, so assigning a new subset takes effect on the next build without recreating the builder.
 */
using System;

using Common;
using Common.ActiveDirectoryConfigurationStorage;
using Common.Dashboard;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Antispam.BusinessRules;
using Configuration.SecurityForExchange.Antivirus;
using Configuration.SecurityForExchange.AttachmentFiltering;
using Configuration.SecurityForExchange.Notifications;
using Configuration.SecurityForExchange.Profiles;
using Configuration.SecurityForExchange.Updates;
using Enterprise.Common;
using Enterprise.Common.Helpers;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Licensing;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Common.Licensing;
using Enterprise.Eka.Interfaces.Licensing;
using Enterprise.Common.ActiveDirectory;

namespace Watchdog.Implementation.Dashboard
{
    /// <summary>
    /// DeploymentInformation and the other settable subsets must be assigned before a build runs.
    /// Most are dereferenced by both builds; ProfilesListSubset is read only by the full build.
    /// </summary>
    public sealed class DashboardDataBuilderEnvironment
    {
        public DashboardDataBuilderEnvironment(
            IExchangeServerEnvironment exchangeServerEnvironment,
            ILicensingStatusProvider baseLicensingProvider,
            IComponentStatisticsFetcher mailboxAntivirusStatisticsFetcher,
            IComponentStatisticsFetcher transportAntivirusStatisticsFetcher,
            IComponentStatisticsFetcher antispamStatisticsFetcher,
            IContentReputationStatisticsProvider contentReputationStatisticsProvider,
            ICurrentTimeProvider currentTimeProvider,
            IConfigurationLoader configurationLoader,
            Version productVersion,
            IDomainUserMemberOfUserRoleChecker domainUserMemberOfUserRoleChecker,
            IActiveDirectoryPartitionResolver activeDirectoryPartitionResolver,
            bool isStubInstallation,
            BasesExpirationChecker antispamBasesExpirationChecker,
            BasesExpirationChecker antivirusBasesExpirationChecker
            )
        {
            ExchangeServerEnvironment = exchangeServerEnvironment;
            BaseLicensingProvider = baseLicensingProvider;
            MailboxAntivirusStatisticsFetcher = mailboxAntivirusStatisticsFetcher;
            TransportAntivirusStatisticsFetcher = transportAntivirusStatisticsFetcher;
            AntispamStatisticsFetcher = antispamStatisticsFetcher;
            ContentReputationStatisticsProvider = contentReputationStatisticsProvider;
            CurrentTimeProvider = currentTimeProvider;
            ConfigurationLoader = configurationLoader;
            ProductVersion = productVersion;
            DomainUserMemberOfUserRoleChecker = domainUserMemberOfUserRoleChecker;
            ActiveDirectoryPartitionResolver = activeDirectoryPartitionResolver;
            // When true, the Active Directory group membership check is skipped and reported as
            // passed.
            IsStubInstallation = isStubInstallation;
            AntispamBasesExpirationChecker = antispamBasesExpirationChecker;
            AntivirusBasesExpirationChecker = antivirusBasesExpirationChecker;
        }

        public IExchangeServerEnvironment ExchangeServerEnvironment
        {
            get;
            private set;
        }

        public ILicensingStatusProvider BaseLicensingProvider
        {
            get;
            private set;
        }

        public IComponentStatisticsFetcher MailboxAntivirusStatisticsFetcher
        {
            get;
            private set;
        }

        public IComponentStatisticsFetcher TransportAntivirusStatisticsFetcher
        {
            get;
            private set;
        }

        public IComponentStatisticsFetcher AntispamStatisticsFetcher
        {
            get;
            private set;
        }

        public IContentReputationStatisticsProvider ContentReputationStatisticsProvider
        {
            get;
            private set;
        }

        /// <summary>
        /// Get-only and set once. It supplies local time for the statistics day list and UTC time
        /// for the age of expired bases.
        /// </summary>
        public ICurrentTimeProvider CurrentTimeProvider
        {
            get;
        }

        public IConfigurationLoader ConfigurationLoader
        {
            get;
            private set;
        }

        public Version ProductVersion
        {
            get;
            private set;
        }

        public IDomainUserMemberOfUserRoleChecker DomainUserMemberOfUserRoleChecker
        {
            get;
            private set;
        }

        public IActiveDirectoryPartitionResolver ActiveDirectoryPartitionResolver
        {
            get;
            private set;
        }

        public bool IsStubInstallation
        {
            get;
            private set;
        }

        /// <summary>
        /// Decides role support and which components count as installed, both for the feature
        /// states and for the database update list.
        /// </summary>
        public IKseDeploymentInformation DeploymentInformation
        {
            get;
            set;
        }

        public IVsapiScanningSettings2 MailboxScanningSettings
        {
            get;
            set;
        }

        public ITransportAntivirusGeneralSettings TransportAntivirusSettings
        {
            get;
            set;
        }

        public IAttachmentFilteringSettings4 AttachmentFilteringSettings
        {
            get;
            set;
        }

        public IAntispamGeneralSettings AntispamGeneralSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Its consistency gates health in the mailbox antivirus, transport antivirus and
        /// attachment filtering states. It is also the source of the antivirus database update
        /// status.
        /// </summary>
        public IAntivirusUpdateStatusSubset AntivirusUpdateStatus
        {
            get;
            set;
        }

        public IAntispamUpdateStatusSubset AntispamUpdateStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Only the ExpirationDays value of its license notification settings is used, as the
        /// threshold for the license-expires-soon flag.
        /// </summary>
        public INotificationListSubset5 NotificationSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Maps the canonical host name to a profile display name, in the full build only.
        /// </summary>
        public IProfilesListSubset ProfilesListSubset
        {
            get;
            set;
        }

        /// <summary>
        /// Get-only and set in the constructor. Given the antispam issue date, it decides whether
        /// those bases count as expired.
        /// </summary>
        public BasesExpirationChecker AntispamBasesExpirationChecker
        {
            get;
        }

        public BasesExpirationChecker AntivirusBasesExpirationChecker
        {
            get;
        }

        /// <summary>
        /// Its last status code is reported only when the active key has an activation ticket
        /// installed.
        /// </summary>
        public IActivationTicketRefreshStatusSubset ActivationTicketRefreshStatus
        {
            get;
            set;
        }
    }
}

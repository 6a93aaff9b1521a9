// Replaces the configuration subsets of the maker's framework and of the product, with the members the
// Watchdog reads and writes, and the extension methods computed over them.
using System;
using System.Collections.Generic;
using System.Linq;
using ClusterAwareness.Interfaces;
using Enterprise.Common;
using Enterprise.Configuration.Subsets.DeploymentInformation;
using Enterprise.Configuration.Subsets.Notifications;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Configuration.SubsetTraits;

namespace Enterprise.Configuration.Subsets.Logging
{
    [Subset(IsProfilable = true)]
    public interface ILoggerFolderSettingsSubset
    {
        string LogsFolderPath { get; set; }
    }

    [Subset(IsProfilable = true)]
    public interface ILoggerSettingsSubset2
    {
        string[] MaximumLoggingEnabledComponents { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.Miscellaneous
{
    [Subset(IsProfilable = true)]
    public interface IDebuggingSettings
    {
        bool CreateCrashDumpOnUnhandledExceptions { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.Integration
{
    [Subset]
    public interface IIntegrationWithExternalServicesHistorySubset
    {
        bool IsScomUsed { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.Notifications
{
    public interface IErrorsNotificationsSettings
    {
        bool DoSendToAdministrator { get; set; }

        bool DoSendToAdditionalAddresses { get; set; }

        string AdditionalAddresses { get; set; }
    }

    public interface ILicenseNotificationsSettings
    {
        int ExpirationDays { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.DeploymentInformation
{
    [Subset]
    public interface IBackendDatabaseConfiguration2
    {
        string SqlServerName { get; set; }

        string DatabaseName { get; set; }

        string FailoverPartner { get; set; }

        string AdditionalConnectionParametes { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.Licensing
{
    public enum LicenseOperationStatusCode
    {
        UnknownStatusCode,
        Success,
        Failed
    }

    [Subset]
    public interface IActivationTicketRefreshStatusSubset
    {
        LicenseOperationStatusCode LastStatusCode { get; set; }
    }
}

namespace Enterprise.Configuration.Subsets.Updates
{
    public enum UpdateResultCode
    {
        Success,
        Reboot,
        RestartServices,
        Failed
    }

    public interface IUpdateStatus
    {
        DateTime? IssueDate { get; set; }

        DateTime? DateOfLastUpdate { get; set; }

        UpdateResultCode? ResultCode { get; set; }

        string Status { get; set; }

        bool IsConsistent { get; set; }
    }

    public interface IFrequentScheduleConfiguration
    {
        string TaskId { get; set; }

        bool IsEnabled { get; set; }

        TimeSpan Period { get; set; }
    }

    public static class UpdateStatusExtensions
    {
        public static DateTime? GetIssueDateForUi(this IUpdateStatus updateStatus) => updateStatus.IssueDate;
    }
}

namespace Configuration.SecurityForExchange
{
    [Subset(IsProfilable = true)]
    public interface IEmailSendingSettingsSubset
    {
        string ExchangeWebServiceAddress { get; set; }

        string Login { get; set; }

        string Password { get; set; }

        string AdministratorEmailAddress { get; set; }
    }

    [Subset]
    public interface IKseDeploymentInformation
    {
        bool IsMailbox { get; set; }

        bool IsHub { get; set; }

        bool IsEdge { get; set; }

        string[] InstalledComponents { get; set; }
    }
}

namespace Configuration.SecurityForExchange.DeploymentInformation
{
    public static class DeploymentInformationExtensions
    {
        public static bool IsComponentInstalled(this IKseDeploymentInformation deploymentInformation, string componentId)
        {
            return deploymentInformation.InstalledComponents.Any(component => component.EqualsIgnoreCase(componentId));
        }
    }
}

namespace Configuration.SecurityForExchange.Notifications
{
    [Subset(IsProfilable = true)]
    public interface INotificationListSubset5
    {
        IErrorsNotificationsSettings ErrorsNotificationsSettings { get; set; }

        ILicenseNotificationsSettings LicenseNotificationsSettings { get; set; }
    }
}

namespace Configuration.SecurityForExchange.Antivirus
{
    [Subset(IsProfilable = true)]
    public interface IVsapiScanningSettings2
    {
        bool Enabled { get; set; }
    }

    [Subset(IsProfilable = true)]
    public interface ITransportAntivirusGeneralSettings
    {
        bool ProtectionEnabled { get; set; }
    }

    [Subset]
    public interface IMailboxClusteringModeSubset
    {
        bool IsDagGroupMember { get; set; }
    }
}

namespace Configuration.SecurityForExchange.AttachmentFiltering
{
    [Subset(IsProfilable = true)]
    public interface IAttachmentFilteringSettings4
    {
        bool IsAttachmentFilteringEnabled { get; set; }
    }
}

namespace Configuration.SecurityForExchange.Antispam.BusinessRules
{
    [Subset(IsProfilable = true)]
    public interface IAntispamGeneralSettings
    {
        bool ProtectionEnabled { get; set; }
    }
}

namespace Configuration.SecurityForExchange.Diagnostics
{
    public interface IModuleDiagnostics
    {
        bool IsModuleWorkingCorrectly { get; set; }

        string ErrorMessage { get; set; }
    }

    [Subset]
    public interface IKseDiagnosticsSubset
    {
        IModuleDiagnostics AntivirusScanner { get; set; }

        IModuleDiagnostics AttachmentFiltering { get; set; }

        IModuleDiagnostics AntispamScanner { get; set; }

        IModuleDiagnostics SqlServer { get; set; }
    }
}

namespace Configuration.SecurityForExchange.Updates
{
    [Subset]
    public interface IAntivirusUpdateStatusSubset : IUpdateStatus
    {
    }

    [Subset]
    public interface IAntispamUpdateStatusSubset : IUpdateStatus
    {
    }

    [Subset(IsProfilable = true)]
    public interface IAntispamUpdaterTaskSubset : IFrequentScheduleConfiguration
    {
    }
}

namespace Configuration.SecurityForExchange.Profiles
{
    public interface IServerProfile
    {
        string DisplayName { get; set; }

        string[] ServerNames { get; set; }
    }

    [Subset]
    public interface IProfilesListSubset
    {
        IServerProfile[] Profiles { get; set; }
    }

    public static class ProfilesListExtensions
    {
        public static string GetServerProfileDisplayName(this IProfilesListSubset profilesList, string serverName)
        {
            var profile = profilesList.Profiles.FirstOrDefault(item => item.ServerNames.Any(name => name.EqualsIgnoreCase(serverName)));
            return profile?.DisplayName ?? string.Empty;
        }
    }
}

namespace Configuration.SecurityForExchange.ExchangeServer
{
    [Subset]
    public interface IServerProductInstallation3
    {
        string ServerIdentifier { get; set; }

        string ServerFqdn { get; set; }

        string ExchangeName { get; set; }

        ClusterType ClusterType { get; set; }

        string ClusterName { get; set; }

        string SerializedTimeZoneInfo { get; set; }

        IKseDeploymentInformation DeploymentInformation { get; set; }

        IBackendDatabaseConfiguration2 BackendDatabaseConfiguration { get; set; }
    }

    public interface IServerProductInstallationList3
    {
        IEnumerable<IServerProductInstallation3> Installations { get; }
    }

    // The product installations kept in AD by the product; here, those the given function yields at each look-up.
    public sealed class ServerProductInstallationList : IServerProductInstallationList3
    {
        private readonly Func<IEnumerable<IServerProductInstallation3>> _getInstallations;

        public ServerProductInstallationList(Func<IEnumerable<IServerProductInstallation3>> getInstallations)
        {
            _getInstallations = getInstallations;
        }

        public IEnumerable<IServerProductInstallation3> Installations => _getInstallations();
    }

    public static class ServerProductInstallationListExtensions
    {
        public static IServerProductInstallation3 GetServerByIdentifier(this IServerProductInstallationList3 list, string serverIdentifier)
        {
            return list.Installations.First(installation => installation.ServerIdentifier.EqualsIgnoreCase(serverIdentifier));
        }

        public static IEnumerable<IServerProductInstallation3> GetDagClusterMembers(this IServerProductInstallationList3 list, string clusterName)
        {
            return list.Installations.Where(installation =>
                installation.ClusterType == ClusterType.DataAvailabilityGroup && installation.ClusterName.EqualsIgnoreCase(clusterName));
        }
    }
}

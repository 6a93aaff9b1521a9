// Replaces the product's dashboard data classes and the maker's licensing types and helpers.
// Stands in for the licensing service (always refuses: no key, not functional) and for the statistics
// database (no scanner runs here, so each requested day has no verdicts counted).
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Enterprise.Common.Licensing;
using Enterprise.Common.Localizing;
using Enterprise.Configuration.Subsets.Licensing;
using Enterprise.Configuration.Subsets.Updates;
using Enterprise.Eka.Interfaces.Licensing;
using Enterprise.Licensing.LicensingStatus;

namespace Common.Dashboard
{
    public enum ProductComponentState
    {
        [LocalizedName("ModuleState_NotSupported")]
        NotSupported,
        [LocalizedName("ModuleState_NotInstalled")]
        NotInstalled,
        [LocalizedName("ModuleState_SwitchedOff")]
        SwitchedOff,
        [LocalizedName("ModuleState_FailedBecauseOfError")]
        FailedBecauseOfError,
        [LocalizedName("ModuleState_SwitchedOn")]
        SwitchedOn,
        [LocalizedName("ModuleState_WorksOk")]
        WorksOk
    }

    public enum DatabaseType
    {
        Antispam,
        Antivirus
    }

    public enum AdditionalLicenseStatus
    {
        NotInstalled,
        Installed
    }

    public interface IDashboardDataProvider
    {
        DashboardData ProvideData();

        DashboardBriefData ProvideBriefData(bool requestedByScom = false);
    }

    public sealed class ProductComponentStateWithDescription
    {
        public ProductComponentStateWithDescription(ProductComponentState state, string errorMessage)
        {
            State = state;
            ErrorMessage = errorMessage;
        }

        public ProductComponentState State { get; }

        public string ErrorMessage { get; }
    }

    public sealed class ProductDeploymentDetails
    {
        public ProductDeploymentDetails()
        {
            MailboxAntivirus = TransportAntivirus = AttachmentFiltering = Antispam = SqlServer =
                new ProductComponentStateWithDescription(ProductComponentState.NotSupported, string.Empty);
        }

        public ProductDeploymentDetails(string serverName, string dagName, MailboxConfigurationType mailboxConfigurationType,
            ProductComponentStateWithDescription mailboxAntivirus, ProductComponentStateWithDescription transportAntivirus,
            ProductComponentStateWithDescription attachmentFiltering, ProductComponentStateWithDescription antispam,
            ProductComponentStateWithDescription sqlServer, string productVersion, bool isServiceAccountInWatchdogGroup)
        {
            ServerName = serverName;
            DagName = dagName;
            MailboxConfigurationType = mailboxConfigurationType;
            MailboxAntivirus = mailboxAntivirus;
            TransportAntivirus = transportAntivirus;
            AttachmentFiltering = attachmentFiltering;
            Antispam = antispam;
            SqlServer = sqlServer;
            ProductVersion = productVersion;
            IsServiceAccountInWatchdogGroup = isServiceAccountInWatchdogGroup;
        }

        public string ServerName { get; }

        public string DagName { get; }

        public MailboxConfigurationType MailboxConfigurationType { get; }

        public ProductComponentStateWithDescription MailboxAntivirus { get; }

        public ProductComponentStateWithDescription TransportAntivirus { get; }

        public ProductComponentStateWithDescription AttachmentFiltering { get; }

        public ProductComponentStateWithDescription Antispam { get; }

        public ProductComponentStateWithDescription SqlServer { get; }

        public string ProductVersion { get; }

        public bool IsServiceAccountInWatchdogGroup { get; }
    }

    public sealed class LicensingDetails
    {
        public LicensingDetails(bool isFullyFunctional, FunctionalityLevel functionalityLevel, InvalidityReason invalidityReason,
            DateTime? expirationDate, bool willLicenseExpireSoon, bool willTicketExpireSoon, uint licensesCount,
            AdditionalLicenseStatus additionalLicenseStatus, LicenseOperationStatusCode ticketRefreshStatus)
        {
            IsFullyFunctional = isFullyFunctional;
            FunctionalityLevel = functionalityLevel;
            InvalidityReason = invalidityReason;
            ExpirationDate = expirationDate;
            WillLicenseExpireSoon = willLicenseExpireSoon;
            WillTicketExpireSoon = willTicketExpireSoon;
            LicensesCount = licensesCount;
            AdditionalLicenseStatus = additionalLicenseStatus;
            TicketRefreshStatus = ticketRefreshStatus;
        }

        public bool IsFullyFunctional { get; }

        public FunctionalityLevel FunctionalityLevel { get; }

        public InvalidityReason InvalidityReason { get; }

        public DateTime? ExpirationDate { get; }

        public bool WillLicenseExpireSoon { get; }

        public bool WillTicketExpireSoon { get; }

        public uint LicensesCount { get; }

        public AdditionalLicenseStatus AdditionalLicenseStatus { get; }

        public LicenseOperationStatusCode TicketRefreshStatus { get; }
    }

    public sealed class DatabaseUpdateStatus
    {
        public DatabaseUpdateStatus(DatabaseType type, bool isLastUpdateSuccessful, bool isConsistent, UpdateResultCode? resultCode,
            DateTime? dateOfLastUpdate, DateTime? issueDate, TimeSpan age, bool areBasesExpired)
        {
            Type = type;
            IsLastUpdateSuccessful = isLastUpdateSuccessful;
            IsConsistent = isConsistent;
            ResultCode = resultCode;
            DateOfLastUpdate = dateOfLastUpdate;
            IssueDate = issueDate;
            Age = age;
            AreBasesExpired = areBasesExpired;
        }

        public DatabaseType Type { get; }

        public bool IsLastUpdateSuccessful { get; }

        public bool IsConsistent { get; }

        public UpdateResultCode? ResultCode { get; }

        public DateTime? DateOfLastUpdate { get; }

        public DateTime? IssueDate { get; }

        public TimeSpan Age { get; }

        public bool AreBasesExpired { get; }
    }

    public sealed class VerdictStatistics
    {
    }

    public sealed class ContentReputationStatistics
    {
    }

    public sealed class DatedVerdictStatistics
    {
        public DatedVerdictStatistics(DateTime day, VerdictStatistics statistics)
        {
            Day = day;
            Statistics = statistics;
        }

        public DateTime Day { get; }

        public VerdictStatistics Statistics { get; }
    }

    public sealed class AntispamStatisticsDetails
    {
        public AntispamStatisticsDetails(ContentReputationStatistics contentReputation, DatedVerdictStatistics[] daily)
        {
            ContentReputation = contentReputation;
            Daily = daily;
        }

        public ContentReputationStatistics ContentReputation { get; }

        public DatedVerdictStatistics[] Daily { get; }
    }

    public sealed class StatisticsDetails
    {
        public StatisticsDetails(DatedVerdictStatistics[] mailboxAntivirus, DatedVerdictStatistics[] transportAntivirus, AntispamStatisticsDetails antispam)
        {
            MailboxAntivirus = mailboxAntivirus;
            TransportAntivirus = transportAntivirus;
            Antispam = antispam;
        }

        public DatedVerdictStatistics[] MailboxAntivirus { get; }

        public DatedVerdictStatistics[] TransportAntivirus { get; }

        public AntispamStatisticsDetails Antispam { get; }
    }

    public class DashboardBriefData
    {
        public DashboardBriefData() : this(new ProductDeploymentDetails(), null, new DatabaseUpdateStatus[0])
        {
        }

        public DashboardBriefData(ProductDeploymentDetails deploymentDetails, LicensingDetails licensingDetails, IEnumerable<DatabaseUpdateStatus> databaseUpdateStatuses)
        {
            DeploymentDetails = deploymentDetails;
            LicensingDetails = licensingDetails;
            DatabaseUpdateStatuses = databaseUpdateStatuses.ToArray();
        }

        public ProductDeploymentDetails DeploymentDetails { get; }

        public LicensingDetails LicensingDetails { get; }

        public DatabaseUpdateStatus[] DatabaseUpdateStatuses { get; }
    }

    public sealed class DashboardData : DashboardBriefData
    {
        public DashboardData(ProductDeploymentDetails deploymentDetails, LicensingDetails licensingDetails,
            IEnumerable<DatabaseUpdateStatus> databaseUpdateStatuses, StatisticsDetails statistics, string profileName)
            : base(deploymentDetails, licensingDetails, databaseUpdateStatuses)
        {
            Statistics = statistics;
            ProfileName = profileName;
        }

        public StatisticsDetails Statistics { get; }

        public string ProfileName { get; }
    }

    public interface IComponentStatisticsFetcher
    {
        DatedVerdictStatistics[] GetDailyStatistics(DateTime[] days);
    }

    public interface IContentReputationStatisticsProvider
    {
        ContentReputationStatistics GetContentReputationStatistics();
    }

    public sealed class EmptyStatisticsDatabase : IComponentStatisticsFetcher, IContentReputationStatisticsProvider
    {
        public DatedVerdictStatistics[] GetDailyStatistics(DateTime[] days) => days.Select(day => new DatedVerdictStatistics(day, new VerdictStatistics())).ToArray();

        public ContentReputationStatistics GetContentReputationStatistics() => new ContentReputationStatistics();
    }
}

namespace Enterprise.Eka.Interfaces.Licensing
{
    public enum FunctionalityLevel
    {
        NoFunctionality,
        Limited,
        Full
    }

    public enum InvalidityReason
    {
        None,
        KeyNotInstalled,
        LicensingServiceUnavailable
    }

    public sealed class LicenseKeyInfo
    {
        public bool IsInstalled { get; set; }

        public bool IsActivationTicket { get; set; }

        public int DaysTillExpirationDate { get; set; }

        public int LicensesCount { get; set; }
    }

    public sealed class LicensingStatusInfo2
    {
        public bool IsFunctional { get; set; }

        public FunctionalityLevel FunctionalityLevel { get; set; }

        public InvalidityReason InvalidityReason { get; set; }

        public LicenseKeyInfo ActiveKey { get; set; } = new LicenseKeyInfo();

        public LicenseKeyInfo AdditionalKey { get; set; } = new LicenseKeyInfo();

        public override string ToString()
        {
            return $"Licensing: IsFunctional={IsFunctional}; FunctionalityLevel={FunctionalityLevel}; InvalidityReason={InvalidityReason}; " +
                   $"ActiveKeyInstalled={ActiveKey.IsInstalled}; AdditionalKeyInstalled={AdditionalKey.IsInstalled}";
        }
    }

    public static class LicensingStatusExtensions
    {
        public static bool IsFullyFunctional(this LicensingStatusInfo2 status) => status.IsFunctional && status.FunctionalityLevel == FunctionalityLevel.Full;

        public static bool IsActivationTicketInstalled(this LicenseKeyInfo key) => key.IsInstalled && key.IsActivationTicket;
    }
}

namespace Enterprise.Common.Licensing
{
    public interface ILicensingStatusProvider
    {
        LicensingStatusInfo2 GetLicensingStatusInfo();
    }

    public static class LicensingHelper
    {
        private const int TicketExpirationWarningDays = 7;

        public static DateTime? GetNullableLicenseExpirationDate(LicensingStatusInfo2 status)
        {
            return status.ActiveKey.IsInstalled ? DateTime.Today.AddDays(status.ActiveKey.DaysTillExpirationDate) : (DateTime?)null;
        }

        public static bool WillLicenseExpireSoon(LicensingStatusInfo2 status, int warningDays)
        {
            return status.ActiveKey.IsInstalled && status.ActiveKey.DaysTillExpirationDate <= warningDays;
        }

        public static bool WillTicketExpireSoon(int daysTillExpirationDate) => daysTillExpirationDate <= TicketExpirationWarningDays;
    }

    // The licensing service here always refuses: no key is installed and nothing is functional.
    public sealed class RefusingLicensingService : ILicensingStatusProvider, ILicensingStatusChangedEventProvider
    {
        public event Action LicensingStatusChanged;

        public LicensingStatusInfo2 GetLicensingStatusInfo()
        {
            return new LicensingStatusInfo2
            {
                IsFunctional = false,
                FunctionalityLevel = FunctionalityLevel.NoFunctionality,
                InvalidityReason = InvalidityReason.KeyNotInstalled
            };
        }

        // Reports the status once, as the service starts.
        public void Start()
        {
            LicensingStatusChanged?.Invoke();
        }
    }
}

namespace Enterprise.Licensing.LicensingStatus
{
    public interface ILicensingStatusChangedEventProvider
    {
        event Action LicensingStatusChanged;
    }
}

// Plain stand-ins for the hosts the Watchdog runs among, and their interfaces:
// - Exchange server: this machine, a standalone server (no DAG), named after the machine;
// - Active Directory: none here (unavailable, no domain controller, no group memberships); the server profile
//   it would hold is the folder <install>/Profile/, enabled while it exists, changed when its newest file was;
// - the administration server (KSC): its events are appended to <install>/Logs/KscEvents.log.
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using ClusterAwareness.Interfaces;
using Common.ActiveDirectory.ChangeTracking;
using Common.ActiveDirectoryConfigurationStorage;
using Enterprise.Common;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Ksc.Integration.Interfaces;

namespace Common
{
    public enum MailboxConfigurationType
    {
        Standalone,
        ClusterMember
    }

    public interface IExchangeServerEnvironment
    {
        string CanonicalServerHostName { get; }

        DagClusterInformation DagClusterInformation { get; }

        MailboxConfigurationType MailboxConfigurationType { get; }
    }
}

namespace ClusterAwareness.Interfaces
{
    public enum ClusterType
    {
        None,
        DataAvailabilityGroup
    }

    public sealed class DagClusterInformation
    {
        public DagClusterInformation(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => string.IsNullOrEmpty(Name) ? "standalone server" : Name;
    }

    public sealed class ExchangeClusterStatus
    {
        public ExchangeClusterStatus(ClusterType clusterType, string clusterName)
        {
            ClusterType = clusterType;
            ClusterName = clusterName;
        }

        public ClusterType ClusterType { get; }

        public string ClusterName { get; }
    }

    public interface IExchangeClusterStatusProvider
    {
        ExchangeClusterStatus GetExchangeClusterStatus();
    }

    public interface IDagClusterWatcher
    {
        DagClusterInformation ClusterInformation { get; }
    }
}

namespace Common.Environment
{
    public sealed class StandaloneExchangeServer : IExchangeServerEnvironment, IExchangeClusterStatusProvider, IDagClusterWatcher
    {
        public string CanonicalServerHostName => HostAndDomainEnvironment.FullMachineName;

        public DagClusterInformation DagClusterInformation => ClusterInformation;

        public DagClusterInformation ClusterInformation => new DagClusterInformation(string.Empty);

        public MailboxConfigurationType MailboxConfigurationType => MailboxConfigurationType.Standalone;

        public ExchangeClusterStatus GetExchangeClusterStatus() => new ExchangeClusterStatus(ClusterType.None, string.Empty);
    }
}

namespace Enterprise.Common.ActiveDirectory
{
    public interface ILdapDcResolver
    {
        string DcName { get; }
    }

    public interface IActiveDirectoryPartitionResolver
    {
        bool IsActiveDirectoryAvailable { get; }
    }

    public static class ActiveDirectoryExceptionExtensions
    {
        // LDAP's "no such object": the container was removed while it was read.
        private const int ContainerWasRemovedErrorCode = unchecked((int)0x80072030);

        public static bool ContainsContainerWasRemovedErrorCode(this Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                if (current.HResult == ContainerWasRemovedErrorCode)
                    return true;
            }
            return false;
        }
    }

    public sealed class NoActiveDirectory : ILdapDcResolver, IActiveDirectoryPartitionResolver, IDomainUserMemberOfUserRoleChecker
    {
        public string DcName => "none (no Active Directory)";

        public bool IsActiveDirectoryAvailable => false;

        public bool IsUserMemberOfRole(SecurityIdentifier userSid, UserRole role) => false;
    }
}

namespace Common.ActiveDirectoryConfigurationStorage
{
    public enum UserRole
    {
        KseWatchdogService
    }

    public interface IDomainUserMemberOfUserRoleChecker
    {
        bool IsUserMemberOfRole(SecurityIdentifier userSid, UserRole role);
    }
}

namespace Common.ActiveDirectory.ChangeTracking
{
    public interface IActiveDirectoryChangeTracker
    {
        DateTime GetActiveDirectoryModificationDate();
    }
}

namespace Common.Configuration
{
    public sealed class ServerProfileStatus
    {
        public ServerProfileStatus(bool isProfileEnabled)
        {
            IsProfileEnabled = isProfileEnabled;
        }

        public bool IsProfileEnabled { get; }
    }

    public interface IServerProfileStatusProvider
    {
        ServerProfileStatus GetServerProfileStatus();
    }

    public sealed class ServerProfileFolder : IServerProfileStatusProvider, IActiveDirectoryChangeTracker
    {
        private readonly string _folder;

        public ServerProfileFolder(string folder)
        {
            _folder = folder;
        }

        public ServerProfileStatus GetServerProfileStatus() => new ServerProfileStatus(Directory.Exists(_folder));

        public DateTime GetActiveDirectoryModificationDate()
        {
            return Directory.Exists(_folder)
                ? new DirectoryInfo(_folder).GetFiles().Select(file => file.LastWriteTimeUtc).DefaultIfEmpty(DateTime.MinValue).Max()
                : DateTime.MinValue;
        }
    }
}

namespace Enterprise.Ksc.Integration.Interfaces
{
    public sealed class KscEventSettings
    {
        public KscEventSettings(string eventType)
        {
            EventType = eventType;
        }

        public string EventType { get; }
    }

    public sealed class KscEvent
    {
        public KscEvent(KscEventSettings settings, string description)
        {
            Settings = settings;
            Description = description;
        }

        public KscEventSettings Settings { get; }

        public string Description { get; }
    }

    public static class KscEventSettingsExtensions
    {
        public static KscEvent ToKscEventWithDescription(this KscEventSettings settings, string description) => new KscEvent(settings, description);
    }
}

namespace Kse.Ksc.Integration.Interfaces
{
    public sealed class KscEventSettingsFactory
    {
        public KscEventSettings CreateAntispamSwitchedOffEventSettings() => new KscEventSettings("KSE_ANTISPAM_SWITCHED_OFF");
        public KscEventSettings CreateAntispamSwitchedOnEventSettings() => new KscEventSettings("KSE_ANTISPAM_SWITCHED_ON");
        public KscEventSettings CreateAttachmentFilteringSwitchedOffEventSettings() => new KscEventSettings("KSE_ATTACHMENT_FILTERING_SWITCHED_OFF");
        public KscEventSettings CreateAttachmentFilteringSwitchedOnEventSettings() => new KscEventSettings("KSE_ATTACHMENT_FILTERING_SWITCHED_ON");
        public KscEventSettings CreateAntivirusForMailboxSwitchedOffEventSettings() => new KscEventSettings("KSE_MAILBOX_ANTIVIRUS_SWITCHED_OFF");
        public KscEventSettings CreateAntivirusForMailboxSwitchedOnEventSettings() => new KscEventSettings("KSE_MAILBOX_ANTIVIRUS_SWITCHED_ON");
        public KscEventSettings CreateAntivirusForTransportSwitchedOffEventSettings() => new KscEventSettings("KSE_TRANSPORT_ANTIVIRUS_SWITCHED_OFF");
        public KscEventSettings CreateAntivirusForTransportSwitchedOnEventSettings() => new KscEventSettings("KSE_TRANSPORT_ANTIVIRUS_SWITCHED_ON");
        public KscEventSettings CreateSqlErrorEventSettings() => new KscEventSettings("KSE_SQL_ERROR");
        public KscEventSettings CreateSqlAccessRestoredEventSettings() => new KscEventSettings("KSE_SQL_ACCESS_RESTORED");
        public KscEventSettings CreateComponentErrorEventSettings() => new KscEventSettings("KSE_COMPONENT_ERROR");
    }

    public interface IKseProductSpecificKscEventsNotifier
    {
        KscEventSettingsFactory KscEventSettingsFactory { get; }

        void NotifyEvent(KscEvent kscEvent);
    }

    public sealed class KscEventsFile : IKseProductSpecificKscEventsNotifier
    {
        private readonly string _path;

        public KscEventsFile(string path)
        {
            _path = path;
        }

        public KscEventSettingsFactory KscEventSettingsFactory { get; } = new KscEventSettingsFactory();

        public void NotifyEvent(KscEvent kscEvent)
        {
            lock (this)
                File.AppendAllText(_path, $"{DateTime.Now:s} {kscEvent.Settings.EventType}: {kscEvent.Description}{System.Environment.NewLine}");
        }
    }
}

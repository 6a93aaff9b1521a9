using System;
using System.Collections.Generic;
using System.Linq;
using Common.ActiveDirectory.ChangeTracking;
using Common.Configuration;
using Common.Configuration.SubsetsInformation;
using Configuration.SecurityForExchange.ExchangeServer;
using Enterprise.Common;
using Common.Environment;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Configuration;
using Enterprise.Configuration.Storage;
using Enterprise.Configuration.SubsetTraits;
using Enterprise.Common.Logging;
using Enterprise.Common.Threading;
using Enterprise.Common.XmlSerialization;

namespace Watchdog.Implementation.Configuration
{
    // Use case
    // Name: Profile Configuration Pulling.
    // Actor: System.
    // Briefly: The component runs once per a predefined period and performs synchronization between the subsets storages: it copies 
    // all the subsets with the availability flag set from the profile storage to the user application storage.
    // One weakness: (Use Case design limitation) if configuration subset is not available in the profile storage and present in the application storage,
    // it won't be deleted in the application storage.
    // Description:
    // 1. Component reads subsets from the profile, checks their availability and saves them to the application configuration.
    // Additional:
    // The Class performs synchronization between a profile and a deployment, because a profile is written by SFEStore, which doesn't have any facilities
    // for saving different configurators in real time. This class works
    // with two settings managers. The first one is profileless manager saves and loads all the configurators from the Services.config file.
    // RT: N/A.
    // Time properties: N/A.
    // Frequency: N/A.
    // Test scenarios:
    // 1. Settings are saved without profile. Server is shut down and started again.
    // 2. Exchange Server role is changed from CAS to MBX
    // which virtual directories are created and what instance of Service host are.
    // 3. Settings are saved and profile is enabled after a time span. Server is shut down and started again.
    // 4. Profile is enabled, and server is shut down and started again.
    // 5. Profile is enabled, and server is shut down and started again.
    // Test criterion:
    //  1. Initial settings are loaded.
    //  2. New role, and old settings.
    //  3. Settings are saved with profileless manager, and then are copied to the application folder with an arrival of profile.
    //  4. Settings are copied and used from the application folder.
    //  5. Settings are used from the application folder.

    // Represents the component, which synchronizes profile and profileless storages.
    // Thread safety: Class is thread safe.
    // Exceptions: The class never throws exceptions.
    public sealed class ProfileSettingsPullingSynchronizer : IDisposable
    {
        // Creates an object.
        // Preconditions: N/A.
        // Postconditions: Object is constructed.

        // param subsetDescriptionProvider: Service to provide configuration subset descriptions.
        // param profileStatusProvider: Represents the provider of the server profile state provider interface.
        // param profileStorageFactory: Represents the factory method for creation storages of configuration subsets located in service profile.
        // param profilelessConfigurationManager: Represents the component managing configuration without profiles.
        //  It is, in fact, a settings manager with actual settings, as they are stored in the user's software folder environment.
        // param delayedJobExecuter: Delayed job executer.
        // param pullingPeriod: Configuration synchronization period.
        // param componentLogger: Component logger.
        // param serverIdentity: Identity of server in product installation list.
        // param xmlSubsetSerializerProvider: XML subset serializer provider.
        public ProfileSettingsPullingSynchronizer(ISubsetDescriptionProvider subsetDescriptionProvider, IServerProfileStatusProvider profileStatusProvider, 
            ISubsetStorageFactory profileStorageFactory, IConfigurationManager profilelessConfigurationManager, IDelayedJobExecuter delayedJobExecuter, 
            TimeSpan pullingPeriod, IComponentLogger<ProfileSettingsPullingSynchronizerEvents> componentLogger,
            IActiveDirectoryChangeTracker directoryChangeTracker, ICurrentTimeProvider currentTimeProvider, string serverIdentity, 
            IXmlSubsetSerializerProvider xmlSubsetSerializerProvider)
        {
            _profileStatusProvider = profileStatusProvider;
            _profileStorageFactory = profileStorageFactory;
            _profilelessConfigurationManager = profilelessConfigurationManager;
            _componentLogger = componentLogger;
            _directoryChangeTracker = directoryChangeTracker;
            _currentTimeProvider = currentTimeProvider;
            _serverIdentity = serverIdentity;
            _xmlSubsetSerializerProvider = xmlSubsetSerializerProvider;
            // Computed once here, so the set of synchronized subset types stays fixed for the
            // object's lifetime.
            _profilableSubsetsTypes = GetProfilableSubsetsTypes(subsetDescriptionProvider);
            // Started last because the job callback reads every field assigned above.
            _periodicConfigurationPuller = delayedJobExecuter.StartPeriodicJob(pullingPeriod, PullConfigurationFromProfileIfNeeded);
        }

        // param productInstallationList: Used to check whether the user executes the task on a stand-alone server.
        public IServerProductInstallationList3 ProductInstallationList { get; set; }

        // Releases all used resources.
        public void Dispose()
        {
            // The periodic job is the only resource held; cancelling it stops further pulls.
            _periodicConfigurationPuller.Cancel();
        }


        #region Static members

        // From the given subsets collection, returns subset types, which should be synchronized.

        // param subsetsInformationCollection: Collection of the subsets descriptions, which is provided by the service, which implements the 
        // "SubsetDescriptionService" interface.
        private static Type[] GetProfilableSubsetsTypes(IEnumerable<SubsetDescription> subsetDescriptionProvider)
        {
            // Only profilable, non-obsolete subsets are kept. ToArray materializes the list once,
            // so the descriptor source is not enumerated again on each pull.
            return subsetDescriptionProvider.Where(descriptor => descriptor.IsProfilableSubset() && !descriptor.IsObsoleteSubset()).Select(item => item.Type).ToArray();
        }

        #endregion

        // Copies subsets from profile storage to a deployment.

        // post[subsetExistAsserted]: All subsets from the profile are copied to the deployment.
        // post[timeoutTimeChanged]: All subsets from the
        // profile are copied to the deployment (in effect, settings manager watches the time when the profile configuration was modified, and if the
        // profile configuration is modified, settings manager pulls it into a deployment, otherwise, the configuration in the deployment is up to date).
        private void PullConfigurationFromProfileIfNeeded()
        {
            var isProfileEnabled = _profileStatusProvider.GetServerProfileStatus().IsProfileEnabled;
            // The comparison is strict, so equal times count as not synchronized. With the field
            // starting at DateTime.MinValue, the first enabled run always pulls.
            var isSynchronizedSinceLastModification = _lastSyncronizationDateTime > _directoryChangeTracker.GetActiveDirectoryModificationDate();

            // With short-circuit evaluation, the installation list is only consulted when the
            // profile is enabled and a pull is due.
            if (isProfileEnabled && !isSynchronizedSinceLastModification && IsStandaloneOrDagSynchronizationServer())
            {
                try
                {
                    // Only errors carrying the container-removed code are swallowed. The timestamp
                    // is then not updated, so the next period retries. Any other exception leaves
                    // this method before the event below is written.
                    PullConfigurationFromProfile();
                }
                catch (Exception e) when (e.ContainsContainerWasRemovedErrorCode())
                {
                }
            }
            // Written on every run that gets here, whether or not anything was pulled.
            _componentLogger.Write(ProfileSettingsPullingSynchronizerEvents.ProfileConfigurationWasSynchronized);
        }

        private bool IsStandaloneOrDagSynchronizationServer()
        {
            // Without an installation list, the server is treated as standalone and pulls.
            if (ProductInstallationList == null) return true;
            var currentServer = ProductInstallationList.GetServerByIdentifier(_serverIdentity);
            // Servers outside a DAG always pull.
            if (currentServer.ClusterType != ClusterAwareness.Interfaces.ClusterType.DataAvailabilityGroup) return true;
            // Exactly one DAG member, the first FQDN in sort order, pulls for the group. For
            // members SRV2 and SRV1, only SRV1 pulls. If the member list is empty, First throws
            // InvalidOperationException.
            var sortedDagMembers = ProductInstallationList.GetDagClusterMembers(currentServer.ClusterName).Select(it => it.ServerFqdn)
                .OrderBy(serverFqdn => serverFqdn);
            var isThisDagServerFirstInOrder = sortedDagMembers.First().EqualsIgnoreCase(currentServer.ServerFqdn);
            return isThisDagServerFirstInOrder;
        }

        // Pulls settings from the active directory (from the ones stored by SFEStore in AD) and saves them in the local file to be used by the 
        // service.
        private void PullConfigurationFromProfile()
        {
            // Deferred: each storage is created and loaded while the foreach enumerates it, once
            // per type.
            var profilableSubsets = _profilableSubsetsTypes.Select(subsetType => new {subsetType, subsetLoadResult = _profileStorageFactory.CreateSubsetStorage(subsetType).Load()});
            // Subsets missing from the profile are skipped, and so are subsets whose XML already
            // equals the local copy. This avoids rewriting unchanged settings.
            foreach (var subsetTemplate in
                profilableSubsets.Where(item => item.subsetLoadResult.IsSubsetAvailable && !IsSubsetAlreadySynchronized(item.subsetType, item.subsetLoadResult.Subset)))
            {
                _profilelessConfigurationManager.Save(subsetTemplate.subsetLoadResult.Subset);
            }
            // Set only after every save succeeds. If a save throws, the timestamp stays old and
            // all types are checked again on the next period.
            _lastSyncronizationDateTime = _currentTimeProvider.GetCurrentUtcTime();
        }

        private bool IsSubsetAlreadySynchronized(Type subsetType, object subset)
        {
            // Equality is by serialized XML, ignoring case, so copies that differ only in letter
            // case count as already synchronized.
            return _xmlSubsetSerializerProvider.SerializeSubset(subset).EqualsIgnoreCase(_xmlSubsetSerializerProvider.SerializeSubset(_profilelessConfigurationManager.Load(subsetType)));
        }


        #region Non-static

        private readonly ICancelableDelayedJob _periodicConfigurationPuller;
        private readonly IComponentLogger<ProfileSettingsPullingSynchronizerEvents> _componentLogger;
        private readonly IActiveDirectoryChangeTracker _directoryChangeTracker;
        private readonly ICurrentTimeProvider _currentTimeProvider;
        private readonly string _serverIdentity;
        private readonly IXmlSubsetSerializerProvider _xmlSubsetSerializerProvider;
        private readonly IServerProfileStatusProvider _profileStatusProvider;
        private readonly ISubsetStorageFactory _profileStorageFactory;
        private readonly IConfigurationManager _profilelessConfigurationManager;
        private readonly IEnumerable<Type> _profilableSubsetsTypes;
        /// <summary>
        /// MinValue makes the first pull happen regardless of the directory modification date.
        /// </summary>
        private DateTime _lastSyncronizationDateTime = DateTime.MinValue;

        #endregion
    }

    // Enumerates component's events.
    public enum ProfileSettingsPullingSynchronizerEvents
    {
        // The profile configuration was synchronized.
        [EventSeverity(Enterprise.Common.Logging.EventSeverity.Trace)]
        ProfileConfigurationWasSynchronized = 0
    }
}

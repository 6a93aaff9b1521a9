/*
 * Keeps the stored IServerProductInstallation3 subset current through a periodic job started in
 * the constructor with StartPeriodicJobNow. Each run loads the subset and fills in this server's
 * identifier, FQDN, deployment and backend database configuration, serialized time zone and
 * Exchange cluster status. It saves the result only when the subset serializer finds it different
 * from the stored version. Dispose cancels the job.
 */
using System;
using ClusterAwareness.Interfaces;
using Common.Environment;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.ExchangeServer;
using Enterprise.Common;
using Enterprise.Common.Threading;
using Enterprise.Common.XmlSerialization;
using Enterprise.Configuration;
using Enterprise.Configuration.Storage;
using EfsHostAndDomainEnvironment = Enterprise.Common.HostAndDomainEnvironment;

namespace Watchdog.Implementation.Configuration
{
    // Represents the background job which periodically refreshes the server's product installation subset.
    public sealed class ServerProductInstallationSubsetRefresher : IDisposable
    {
        #region Construction and destruction

        // Constructor.

        // param serverIdentifier: The server's identifier that is used to store server-related data in the server's product installation subset.
        public ServerProductInstallationSubsetRefresher(IExchangeClusterStatusProvider exchangeClusterStatusProvider,
            string serverIdentifier, IConfigurationManager configurationManager, IXmlSubsetSerializerProvider subsetSerializer,
            IDelayedJobExecuter jobExecuter, ICurrentTimeProvider currentTimeProvider, TimeSpan refreshingPeriod)
        {
            _exchangeClusterStatusProvider = exchangeClusterStatusProvider;
            _serverIdentifier = serverIdentifier;
            _configurationManager = configurationManager;
            // The serializer is bound to IServerProductInstallation3 and is used only for the
            // equality check before saving.
            _subsetSerializer = subsetSerializer.CreateSubsetSerializer(typeof (IServerProductInstallation3));
            _currentTimeProvider = currentTimeProvider;
            _periodicJob = jobExecuter.StartPeriodicJobNow(refreshingPeriod, RefreshServerProductInstallationSubset);
        }

        // Releases all used resources.
        public void Dispose()
        {
            _periodicJob.Cancel();
        }

        #endregion

        private void RefreshServerProductInstallationSubset()
        {
            // The first load is kept as the stored version to compare against; only the second
            // load is modified below.
            var serverProductInstallationFromFile = _configurationManager.Load<IServerProductInstallation3>();
            var serverProductInstallation = _configurationManager.Load<IServerProductInstallation3>();
            serverProductInstallation.ServerIdentifier = _serverIdentifier;
            serverProductInstallation.ServerFqdn = EfsHostAndDomainEnvironment.FullMachineName;
            serverProductInstallation.DeploymentInformation = _configurationManager.Load<IKseDeploymentInformation>();
            serverProductInstallation.BackendDatabaseConfiguration = _configurationManager.Load<Enterprise.Configuration.Subsets.DeploymentInformation.IBackendDatabaseConfiguration2>();
            // The local time zone is stored as a serialized string, so a change of local time zone
            // changes the subset and leads to a save.
            serverProductInstallation.SerializedTimeZoneInfo = _currentTimeProvider.LocalTimeZoneInfo.ToSerializedString();

            var clusterStatus = _exchangeClusterStatusProvider.GetExchangeClusterStatus();
            serverProductInstallation.ClusterType = clusterStatus.ClusterType;
            serverProductInstallation.ClusterName = clusterStatus.ClusterName;
            // The Exchange name is the machine's short name from System.Environment, while
            // ServerFqdn above holds the fully qualified name.
            serverProductInstallation.ExchangeName = System.Environment.MachineName;
            // Saving only on a difference avoids rewriting the configuration every period. For
            // example, after a cluster name change the next run finds a difference and saves once,
            // and later runs find the two equal and save nothing.
            if (!_subsetSerializer.AreEqual(serverProductInstallationFromFile, serverProductInstallation))
            {
                _configurationManager.Save(serverProductInstallation);
            }
        }

        #region Dependencies

        private readonly IExchangeClusterStatusProvider _exchangeClusterStatusProvider;
        private readonly string _serverIdentifier;
        private readonly IConfigurationManager _configurationManager;
        private readonly ICurrentTimeProvider _currentTimeProvider;
        private readonly IXmlSerializer _subsetSerializer;
        private readonly ICancelableDelayedJob _periodicJob;
        #endregion
    }
}

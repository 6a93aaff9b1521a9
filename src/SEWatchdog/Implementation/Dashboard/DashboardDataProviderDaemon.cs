/*
 * Serves dashboard data in two ways. Full data is built on demand for every ProvideData call,
 * while brief data is rebuilt on each poll, cached and published as a BriefDataCalculated event.
 * ProvideBriefData only returns the cached snapshot, which is an empty DashboardBriefData until
 * the first poll completes. Disable and ResetState switch polling off and back on without clearing
 * the cache.
 */
using System;

using Enterprise.Common.Logging.Reactive;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Integration;
using Enterprise.Common.Logging;
using Enterprise.Eka.Interfaces.Licensing;

using Common.Dashboard;
using Watchdog.Implementation.ReactiveTests;

namespace Watchdog.Implementation.Dashboard
{
    public class DashboardDataProviderDaemon : Daemon, IDashboardDataProvider, IDashboardDataProviderDaemonTestFacade
    {
        public DashboardDataProviderDaemon(
            IDelayedJobExecuter delayedJobExecuter,
            DashboardDataBuilder dashboardDataBuilder,
            IReactiveEventPublisher< DashboardDataProviderEvents > reactiveEventPublisher,
            IConfigurationManager configurationManager,
            TimeSpan pollPeriod,
            IComponentLogger logger ) : base( delayedJobExecuter, logger )
        {
            _dashboardDataBuilder = dashboardDataBuilder;
            _reactiveEventPublisher = reactiveEventPublisher;
            _configurationManager = configurationManager;
            PollPeriod = pollPeriod;

            // Called last, so the fields and PollPeriod that the started job may read are already
            // assigned.
            StartJob();
        }

        public DashboardData ProvideData()
        {
            return _dashboardDataBuilder.BuildFullData();
        }

        public DashboardBriefData ProvideBriefData( bool requestedByScom = false )
        {
            if ( requestedByScom )
            {
                // A SCOM request is recorded in the integration history configuration before the
                // cached data is returned.
                _configurationManager.Modify< IIntegrationWithExternalServicesHistorySubset >( subset => subset.IsScomUsed = true );
            }

            return _dashboardBriefData;
        }

        public void Disable()
        {
            _isDisabled = true;
        }

        public void ResetState()
        {
            _isDisabled = false;
        }

        protected override TimeSpan PollPeriod
        {
            get;
        }

        protected override void Poll()
        {
            // While disabled, the cache keeps its last value and no event is published.
            if ( _isDisabled )
            {
                return;
            }

            // The cache is replaced before the event is published, so a subscriber that calls
            // ProvideBriefData sees the same data as the event carries.
            _dashboardBriefData = _dashboardDataBuilder.BuildBriefData();

            _reactiveEventPublisher.Publish( DashboardDataProviderEvents.BriefDataCalculated, _dashboardBriefData );
        }

        private readonly DashboardDataBuilder _dashboardDataBuilder;
        private readonly IReactiveEventPublisher< DashboardDataProviderEvents > _reactiveEventPublisher;
        private readonly IConfigurationManager _configurationManager;
        private bool _isDisabled;
        private DashboardBriefData _dashboardBriefData = new DashboardBriefData();
    }
}

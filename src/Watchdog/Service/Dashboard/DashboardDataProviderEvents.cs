namespace Watchdog.Implementation.Dashboard
{
    // Represents the system events associated with the data provider.
    public enum DashboardDataProviderEvents
    {
        // The dashboard brief data is calculated from the product diagnostics information.
        BriefDataCalculated = 0
    }
}

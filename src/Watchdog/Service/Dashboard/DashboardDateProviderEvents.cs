namespace Watchdog.Implementation.Dashboard
{
    // 任務: Represents the system events associated with the data provider.
    public enum DashboardDateProviderEvents
    {
        // 任務: The dashboard brief data is calculated from the product diagnostics information.
        BriefDataCalculated = 0
    }
}

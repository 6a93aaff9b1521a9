namespace Watchdog.Implementation.ReactiveTests
{
    // Lets the product's tests stop the dashboard data polling and resume it.
    public interface IDashboardDataProviderDaemonTestFacade
    {
        /// <summary>
        /// Stops later polls from publishing the brief data.
        /// </summary>
        void Disable();

        /// <summary>
        /// Undoes Disable, so the next poll publishes again.
        /// </summary>
        void ResetState();
    }
}

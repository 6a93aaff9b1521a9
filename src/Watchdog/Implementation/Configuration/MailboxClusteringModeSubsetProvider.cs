/*
 * Supplies the default IMailboxClusteringModeSubset: each GetPrototype call asks the subset type
 * manager for a new subset object, then sets IsDagGroupMember from the mailbox configuration type
 * that the Exchange server environment reports at that moment.
 */
using Common;
using Configuration.SecurityForExchange.Antivirus;
using Enterprise.Common;
using Enterprise.Configuration;
using Enterprise.Configuration.Persistence;
using Enterprise.Configuration.Storage;

namespace Watchdog.Implementation.Configuration
{
    // Represents the default values provider of the IMailboxClusteringModeSubset subset.
    public sealed class MailboxClusteringModeSubsetProvider : ReadonlyPrototypeBasedSubsetStorage<IMailboxClusteringModeSubset>
    {
        // Initializes the subset provider.
        public MailboxClusteringModeSubsetProvider(ISubsetTypeManager subsetTypeManager, IExchangeServerEnvironment serverEnvironment)
        {
            _subsetTypeManager = subsetTypeManager;
            _serverEnvironment = serverEnvironment;
        }

        // Gets a subset with the default values.
        public override IMailboxClusteringModeSubset GetPrototype()
        {
            // Guard.GetNotNull is given the created object and a message naming the call, so a
            // null from CreateObject is reported there rather than at the assignment below.
            var result = Guard.GetNotNull(_subsetTypeManager.CreateObject<IMailboxClusteringModeSubset>(),
                                          "_subsetTypeManager.CreateObject<IMailboxClusteringModeSubset> returned null.");
            // Only ClusterMember yields true; any other MailboxConfigurationType value leaves the
            // default flag false.
            result.IsDagGroupMember = _serverEnvironment.MailboxConfigurationType == MailboxConfigurationType.ClusterMember;
            return result;
        }


        #region Dependencies

        private readonly IExchangeServerEnvironment _serverEnvironment;
        private readonly ISubsetTypeManager _subsetTypeManager; 

        #endregion
    }
}

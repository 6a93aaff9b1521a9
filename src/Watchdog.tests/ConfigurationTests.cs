/*
 * Exercises three configuration pieces against a temporary install folder: the clustering-mode
 * prototype, the pulling of profilable subsets from a profile folder, and the refresher that saves
 * this server's installation. The constructor builds a new folder for each test, so tests share no
 * files. Periodic work is queued on a ManualJobExecuter and runs only when a test calls RunAll, so
 * a test can change files or settings between polls and then check what the next poll did. The
 * class is itself an IExchangeServerEnvironment that reports a cluster member, and one test passes
 * it as the server.
 */
using System;
using System.IO;
using ClusterAwareness.Interfaces;
using Common;
using Common.Configuration;
using Common.Configuration.SubsetsInformation;
using Common.Environment;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Antivirus;
using Configuration.SecurityForExchange.ExchangeServer;
using Enterprise.Common;
using Enterprise.Common.Logging;
using Enterprise.Configuration;
using Enterprise.Configuration.Persistence;
using Enterprise.Configuration.Storage;
using Watchdog.Implementation.Configuration;
using Xunit;

namespace Watchdog.Tests
{
    public sealed class ConfigurationTests : IExchangeServerEnvironment
    {
        /// <summary>
        /// Minimal subset documents. Write names each file after the root element, so these land in
        /// IEmailSendingSettingsSubset.xml and IKseDeploymentInformation.xml.
        /// </summary>
        private const string Login = "<IEmailSendingSettingsSubset><Login>profile</Login></IEmailSendingSettingsSubset>";
        private const string Edge = "<IKseDeploymentInformation><IsEdge>true</IsEdge></IKseDeploymentInformation>";
        private readonly SubsetTypeManager _types = new();
        private readonly ManualJobExecuter _jobs = new();
        private readonly XmlFileConfigurationManager _config;
        private readonly string _configFolder;
        private readonly string _profile;

        public ConfigurationTests()
        {
            // xUnit creates a new instance for each test, so every test gets its own folder.
            var folder = TestKit.NewFolder();
            _config = TestKit.Configuration(folder);
            // The same Configuration subfolder that TestKit.Configuration reads and writes, and
            // the profile folder the puller reads from.
            _configFolder = Path.Combine(folder, "Configuration");
            _profile = Path.Combine(folder, "Profile");
        }

        public string CanonicalServerHostName => null;

        public DagClusterInformation DagClusterInformation => null;

        /// <summary>
        /// The clustering test relies on this value being ClusterMember; the other two members
        /// return null.
        /// </summary>
        public MailboxConfigurationType MailboxConfigurationType => MailboxConfigurationType.ClusterMember;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ClusteringModeWithNoFileFollowsTheServerEnvironment(bool isClusterMember)
        {
            // No IMailboxClusteringModeSubset file exists, so the loaded value comes from the
            // prototype storage built on the server environment: this object for a cluster member,
            // StandaloneExchangeServer otherwise.
            _config.AddPrototypeStorage(new MailboxClusteringModeSubsetProvider(_types, isClusterMember ? this : new StandaloneExchangeServer()));
            Assert.Equal(isClusterMember, _config.Load<IMailboxClusteringModeSubset>().IsDagGroupMember);
        }

        [Fact]
        public void PullingCopiesDifferingProfilableSubsetsOnceTheProfileIsEnabledOrChanged()
        {
            StartPuller();
            // This first poll sees an empty profile folder, so the files written next are changes
            // for the following poll.
            _jobs.RunAll();
            var login = Write(_profile, Login);
            // Three subsets go into the profile, but afterwards only the email settings file is
            // expected in the configuration folder.
            Write(_profile, Edge);
            Write(_profile, "<IDebuggingSettings></IDebuggingSettings>");
            _jobs.RunAll();
            Assert.EndsWith("IEmailSendingSettingsSubset.xml", Assert.Single(Directory.GetFiles(_configFolder)));

            // A local edit survives the next poll while the profile file's write time stays the
            // same.
            _config.Modify<IEmailSendingSettingsSubset>(subset => subset.Login = "local");
            _jobs.RunAll();
            Assert.Equal("local", _config.Load<IEmailSendingSettingsSubset>().Login);

            // Moving the profile file's write time an hour ahead marks it as changed, and the next
            // poll brings back the profile's Login.
            File.SetLastWriteTimeUtc(login, DateTime.UtcNow.AddHours(1));
            _jobs.RunAll();
            Assert.Equal("profile", _config.Load<IEmailSendingSettingsSubset>().Login);
        }

        [Theory]
        [InlineData("a.example", false)]
        [InlineData("z.example", true)]
        public void InADagOnlyTheFirstMemberByFqdnPulls(string otherMember, bool isPulled)
        {
            // This server is m.example. Against a.example it sorts second and pulls nothing;
            // against z.example it sorts first and pulls, and the test sees that as the
            // configuration folder being created.
            Write(_profile, Login);
            StartPuller(otherMember);
            _jobs.RunAll();
            Assert.Equal(isPulled, Directory.Exists(_configFolder));
        }

        [Fact]
        public void RefresherSavesThisServersInstallationOnlyWhenItChanged()
        {
            // The refresher is not kept in a variable; the test drives it through the job it
            // registers on _jobs, with a zero period.
            new ServerProductInstallationSubsetRefresher(new StandaloneExchangeServer(), "this", _config,
                new XmlSubsetSerializerProvider(_types), _jobs, new CurrentTimeProvider(), TimeSpan.Zero);
            _jobs.RunAll();
            var installation = _config.Load<IServerProductInstallation3>();
            Assert.Equal("this", installation.ServerIdentifier);
            Assert.Equal(HostAndDomainEnvironment.FullMachineName, installation.ServerFqdn);

            var path = Path.Combine(_configFolder, "IServerProductInstallation3.xml");
            // The saved file is stamped with the epoch before the next poll. If the write time
            // stays the same, an unchanged installation was not saved again.
            File.SetLastWriteTimeUtc(path, DateTime.UnixEpoch);
            _jobs.RunAll();
            Assert.Equal(DateTime.UnixEpoch, File.GetLastWriteTimeUtc(path));

            // New deployment information in the configuration folder changes the installation, so
            // the next poll saves it with IsEdge set.
            Write(_configFolder, Edge);
            _jobs.RunAll();
            Assert.True(_config.Load<IServerProductInstallation3>().DeploymentInformation.IsEdge);
        }

        private static string Write(string folder, string xml)
        {
            // Splitting "<IKseDeploymentInformation><IsEdge>..." on '<' and '>' gives an empty
            // first item and the root name second, and that name becomes the file name.
            var path = Path.Combine(Directory.CreateDirectory(folder).FullName, xml.Split('<', '>')[1] + ".xml");
            File.WriteAllText(path, xml);
            // A fixed old write time, so a test can make a file look changed later by moving its
            // time forward.
            File.SetLastWriteTimeUtc(path, DateTime.UnixEpoch);
            return path;
        }

        private void StartPuller(string otherMember = null)
        {
            // With no other member the servers are not clustered; otherwise both are in the DAG
            // named "dag", and the puller must choose between them.
            var cluster = otherMember == null ? ClusterType.None : ClusterType.DataAvailabilityGroup;
            IServerProductInstallation3 Installation(string id, string fqdn)
            {
                var server = _types.CreateObject<IServerProductInstallation3>();
                (server.ServerIdentifier, server.ServerFqdn, server.ClusterType, server.ClusterName) = (id, fqdn, cluster, "dag");
                return server;
            }
            var profile = new ServerProfileFolder(_profile);
            // The puller reads the profile through its own XmlFileConfigurationManager and writes
            // into _config. The same ServerProfileFolder fills two parameters.
            new ProfileSettingsPullingSynchronizer(new SubsetDescriptionProvider(typeof(IEmailSendingSettingsSubset).Assembly), profile,
                new XmlFileConfigurationManager(_profile, null, _types), _config, _jobs, TimeSpan.Zero,
                new ComponentLogger<ProfileSettingsPullingSynchronizerEvents>("Configuration", new RecordingTraceListener()),
                profile, new CurrentTimeProvider(), "this", new XmlSubsetSerializerProvider(_types))
            {
                // The list always holds this server and the other member; with no otherMember,
                // that member's FQDN is null.
                ProductInstallationList = new ServerProductInstallationList(() => new[] { Installation("this", "m.example"), Installation("other", otherMember) })
            };
        }
    }
}

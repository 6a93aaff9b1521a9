/*
 * Tests the service as a whole: the Watchdog.log it writes from start to stop, the log header text
 * built from settings and environment, and crash dumps from a real Watchdog process. The first and
 * last tests each use a new install folder. The header test builds a LogHeader directly with
 * RefusingLicensingService, StandaloneExchangeServer and NoActiveDirectory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Common.Environment;
using Enterprise.Common.ActiveDirectory;
using Enterprise.Common.Licensing;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Logging;
using Enterprise.Logging;
using Watchdog.Implementation.Logging;
using Watchdog.Implementation.Service;
using Xunit;

namespace Watchdog.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ServiceLogsHeaderThenStartAndStop()
        {
            var folder = TestKit.NewFolder();
            // Constructing and disposing at once is enough to log a start and a stop.
            new WatchdogService(folder).Dispose();

            var log = File.ReadAllText(Path.Combine(folder, "Logs", "Watchdog.log"));
            Assert.StartsWith("KSE Watchdog", log);
            Assert.Contains("Licensing: IsFunctional=False", log);
            // The header comes first: the domain controller line comes before the start entry,
            // which comes before the stop entry.
            Assert.True(log.IndexOf("Provided AD domain controller:") < log.IndexOf("Start service KSE Watchdog"));
            Assert.True(log.IndexOf("Start service KSE Watchdog") < log.IndexOf("Stop service KSE Watchdog"));
        }

        [Fact]
        public void LogHeaderShowsDetailLevelsAndEmptyLinesWithoutSubsets()
        {
            var licensing = new RefusingLicensingService();
            // The same licensing object fills two parameters, so starting it later changes what
            // the header shows.
            var header = new LogHeader(new[] { "Emailing", "Dashboard" }, licensing, new StandaloneExchangeServer(), licensing,
                new NoActiveDirectory(), new CommonLogHeader("Product", new Version(1, 2)));

            var text = header.ToString();
            // With no logger settings, every component shows maximum. Sections without data still
            // print their labels with empty values.
            Assert.Contains("Emailing : maximum" + Environment.NewLine + "Dashboard : maximum", text);
            Assert.Contains("Antivirus update status: IssueDate=; ResultCode=; Status=", text);
            Assert.Contains("Database connection settings: " + Environment.NewLine, text);
            // Licensing stays out of the header until the licensing service is started.
            Assert.DoesNotContain("Licensing:", text);

            var loggerSettings = new SubsetTypeManager().CreateObject<ILoggerSettingsSubset2>();
            loggerSettings.MaximumLoggingEnabledComponents = new[] { "Dashboard" };
            header.LoggerSettings = loggerSettings;
            licensing.Start();
            text = header.ToString();
            // Once the settings list only Dashboard for maximum logging, Emailing drops to normal.
            Assert.Contains("Emailing : normal" + Environment.NewLine + "Dashboard : maximum", text);
            Assert.Contains("Licensing: IsFunctional=False", text);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UnhandledExceptionLeavesDumpOnlyWhenCrashDumpsAreOn(bool createCrashDumps)
        {
            var folder = TestKit.NewFolder();
            var configurationFolder = Directory.CreateDirectory(Path.Combine(folder, "Configuration")).FullName;
            File.WriteAllText(Path.Combine(configurationFolder, "IDebuggingSettings.xml"),
                $"<IDebuggingSettings><CreateCrashDumpOnUnhandledExceptions>{createCrashDumps}</CreateCrashDumpOnUnhandledExceptions></IDebuggingSettings>");
            // An unclosed XML document; the test relies on this file to make the started process
            // fail with an unhandled exception.
            File.WriteAllText(Path.Combine(configurationFolder, "IEmailSendingSettingsSubset.xml"), "<IEmailSendingSettingsSubset><Login>");

            // Runs the built Watchdog.dll in its own process with the folder as its argument, so
            // the crash ends that process and not the test runner.
            using var service = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Watchdog.dll"), folder })
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Standard error is read to its end before waiting. The 30-second wait fails the test
            // if the process does not exit.
            service.StandardError.ReadToEnd();
            Assert.True(service.WaitForExit(30000));

            var logsFolder = Path.Combine(folder, "Logs");
            // With dumps on, exactly one .dmp file plus the crash statistics and failure events
            // logs are expected; with dumps off, none of them.
            Assert.Equal(createCrashDumps, Directory.GetFiles(logsFolder, "*.dmp").Length == 1);
            Assert.Equal(createCrashDumps, File.Exists(Path.Combine(logsFolder, "CrashStatistics.log")));
            Assert.Equal(createCrashDumps, File.Exists(Path.Combine(logsFolder, "FailureEvents.log")));
        }
    }
}

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Watchdog.Implementation.Service
{
    // Runs the Watchdog service on an install folder (the program's own folder when none is given)
    // until Ctrl+C or SIGTERM.
    public static class Program
    {
        public static void Main(string[] args)
        {
            var installFolder = Path.GetFullPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
            using var stopRequested = new ManualResetEventSlim();
            using var terminationHandler = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stopRequested.Set();
            });
            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                eventArgs.Cancel = true;
                stopRequested.Set();
            };

            using (new WatchdogService(installFolder))
            {
                stopRequested.Wait();
            }
        }
    }
}

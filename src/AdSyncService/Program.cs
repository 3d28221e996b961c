/*
 * Hosts SyncService as a Windows service through Topshelf, running as LocalSystem and wiring host
 * start and stop to its Start and Stop methods. The Topshelf exit code becomes the process exit
 * code.
 */
using System;
using Topshelf;

namespace AdSyncService
{
    class Program
    {
        static void Main(string[] args)
        {
            var exitCode = HostFactory.Run(x =>
            {
                x.Service<SyncService>(s =>
                {
                    s.ConstructUsing(name => new SyncService());
                    s.WhenStarted((tc, hc) => tc.Start(hc));
                    s.WhenStopped(tc => { tc.Stop(); });
                });

                x.RunAsLocalSystem();
                x.SetDescription("dnaFusion Active Directory Sync");
                x.SetDisplayName("dnaFusion Active Directory Sync");
                x.SetServiceName("AdSyncService");
            });

            // The exit code is an enum; converting it through its own type code gives its
            // underlying integer.
            var exitCodeValue = (int)Convert.ChangeType(exitCode, exitCode.GetTypeCode());
            Environment.ExitCode = exitCodeValue;
        }
    }
}

/*
 * Runs the sync as a hosted service. Start sets up SmartInspect logging and routes Trace output to
 * it, then launches a loop that checks the license, reloads the sync configuration and creates the
 * operators. The loop polls every 500 ms and runs a sync whenever one is due. Stop cancels the
 * shared token, which ends the loop, and the loop then disposes the operators. A failed license
 * check or any unexpected loop error stops the host with an abnormal exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using AdSyncService.Configuration;
using AdSyncService.OOFileSpec;
using AdSyncService.Operators;
using Gurock.SmartInspect;
using Gurock.SmartInspect.DebugTrace;
using Topshelf;


namespace AdSyncService
{

    public class SyncService
    {
        private Task _serviceTask;
        /// <summary>
        /// Shared by the loop and Stop; apart from an error or a failed license, cancelling it is
        /// what ends the loop.
        /// </summary>
        private readonly CancellationTokenSource _tokenSrc;
        /// <summary>
        /// Created only after the license passes and the config reloads, and disposed and cleared
        /// by the loop itself when it exits.
        /// </summary>
        private Operators.Operators _op;

        public SyncService()
        {
            _tokenSrc = new CancellationTokenSource();
        }

        public bool Start(HostControl hc)
        {
            SetupSi();
            SetupSiTrace();
            // The async method runs synchronously up to its first await, so the licence check and
            // config reload happen before Start returns. Exceptions from them are logged in the
            // task, which then stops the host.
            _serviceTask = StartAsync(hc);
            return true;
        }

        public void Stop()
        {

            // Cancelling makes the pending delay throw, so the loop ends at its next delay once
            // any running sync returns.
            _tokenSrc.Cancel();
            try
            {
                // Waits at most ten seconds; on timeout it returns anyway and the shutdown message
                // is still logged.
                _serviceTask.Wait((int)TimeSpan.FromSeconds(10).TotalMilliseconds);
                SiAuto.Main.LogMessage("Service shut down.");
            }
            catch (OperationCanceledException)
            {
                SiAuto.Main.LogMessage("Service shut down.");
            }
            catch (Exception ex)
            {
                SiAuto.Main.LogException("Service Shut down error", ex);
            }
        }

        private async Task StartAsync(HostControl hc)
        {
            try
            {
                if (!IsLicenseValid())
                {
                    SiAuto.Main.LogError("ADSync service is not valid");
                    hc.Stop(TopshelfExitCode.AbnormalExit);
                    return;
                }

                SyncConfig.Reload();
                _op = new Operators.Operators();

                while (!_tokenSrc.IsCancellationRequested)
                {
                    if (_op.IsTimeToSync())
                    {
                        _op.BeginSync();
                        _op.SetNextPollTime();
                    }

                    // On cancellation this throws TaskCanceledException, which the
                    // OperationCanceledException handler treats as a normal shutdown.
                    await Task.Delay(500, _tokenSrc.Token);
                }
            }
            catch (OperationCanceledException)
            {
                SiAuto.Main.LogMessage("Service Task was cancelled.");
            }
            catch (Exception ex)
            {
                SiAuto.Main.LogException("Service Task Exception", ex);
                hc.Stop(TopshelfExitCode.AbnormalExit);
            }

            // Reached after both cancellation and a logged error, so the operators are disposed
            // either way.
            if (_op != null)
            {
                _op.Dispose();
                _op = null;
            }
        }

        private static void SetupSi()
        {
            // Interactive runs log to a named pipe that reconnects every second; service runs log
            // to files under the common documents folder.
            if (Environment.UserInteractive)
            {
                SiAuto.Si.AppName = "AD Sync";
                SiAuto.Si.Connections = "pipe(reconnect=true, reconnect.interval=1s)";
                SiAuto.Si.Enabled = true;
            }
            else
            {
                string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Example Vendor\\ADSync");
                if (!Directory.Exists(dataFolder))
                {
                    Directory.CreateDirectory(dataFolder);
                }

                string siconfigfile = Path.Combine(dataFolder, "SmartInspect.sic");
                // A SmartInspect.sic file in the data folder replaces the built-in file connection
                // entirely.
                if (File.Exists(siconfigfile))
                {
                    SiAuto.Si.LoadConnections(siconfigfile);
                }
                else
                {
                    string logfiledir =
                        Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                            "Example Vendor\\ADSync\\Log Files");
                    if (!Directory.Exists(logfiledir))
                    {
                        Directory.CreateDirectory(logfiledir);
                    }

                    string logfile = Path.Combine(logfiledir, "ADSync.sil");

                    SiAuto.Si.AppName = "AD Sync";
                    // Synchronous appending log that rotates daily and keeps at most seven parts,
                    // each capped by maxsize.
                    SiAuto.Si.Connections = 
                        "file(append=\"true\", filename=\"" + logfile + "\", async.enabled=false, maxparts=\"7\", " +
                        "maxsize=\"51200\", rotate=\"daily\")";
                    SiAuto.Si.Level = Level.Verbose;
                    SiAuto.Si.Enabled = true;
                    SiAuto.Main.LogMessage(logfile);
                }
            }
        }
        
        private static void SetupSiTrace()
        {
            // A repeated Start adds no second listener, so Trace messages are not logged twice.
            if (Trace.Listeners.OfType<SmartInspectTraceListener>().Any())
            {
                return;
            }

            Trace.Listeners.Add(new SmartInspectTraceListener(SiAuto.Main));

        }

        /// <summary>
        /// True only when the license file exists and its first ADSync feature child, matched
        /// case-insensitively, resolves to something other than "0". Example: with expires set and
        /// tempValue="1" over inner text "0", the value is "1" and passes until the expiry date,
        /// after which the inner text "0" fails.
        /// </summary>
        private static bool IsLicenseValid()
        {
            bool rval = false;

            string licenseFile = Path.Combine(
                new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Example Vendor", "dnaFusion", "License", "License.dat"
                });

            if (!File.Exists(licenseFile))
            {
                SiAuto.Main.LogMessage("License file not found.");
                return false;
            }

            string cfgData = "";
            OOFile licenseObj = new OOFile(licenseFile);
            using (StreamReader sr = new StreamReader(licenseObj.Data))
            {
                cfgData = sr.ReadToEnd();
            }

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(cfgData);

            // No Features node or no ADSync child leaves the result false.
            var featureNode = doc.SelectSingleNode("//Features");
            if (featureNode != null )
            {
				var nodes = featureNode.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    if (string.Compare(node.Name, "ADSync", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string value = node.InnerText;
                        // An unparseable expires date throws here; the loop's handler logs it and
                        // stops the host.
                        if ((node.Attributes != null) && (node.Attributes["expires"] != null) &&
                            DateTime.Parse(node.Attributes["expires"].Value) >= DateTime.Today)
                        {
                            value = node.Attributes["tempValue"]?.Value ?? "0";
                        }
                        
                        if (value != "0")
                        {
                            rval = true;
                        }
                        break;
                    }
                }
            }
            return rval;
        }
    }
}

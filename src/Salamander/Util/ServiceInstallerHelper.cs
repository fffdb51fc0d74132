/*
 * Helps installers control a Windows service. TryStop reads the service's status and asks a
 * running or starting service to stop. TryStopAndUninstall then deletes the service through sc,
 * and TryStart asks it to start. Exceptions are written to Trace and swallowed, so callers learn
 * only TryStop's boolean.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Salamander.Util
{
    public static class ServiceInstallerHelper
    {
        public static void TryStopAndUninstall(string serviceName)
        {
            try
            {
                // False from TryStop means the status could not be read, which is taken as no such
                // service, so nothing is deleted. A quote inside the name would end the quoted
                // argument below, so such names are skipped.
                if (ServiceInstallerHelper.TryStop(serviceName) == false) return;
                if (serviceName.IndexOf('"') >= 0) return;
            
                using (var process = new Process() {
                    StartInfo = new ProcessStartInfo() {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        FileName = "sc",
                        Arguments = $"delete \"{serviceName}\"",
                        CreateNoWindow = true,
                        UseShellExecute = true
                    }
                })
                {
                    process.Start();
                    // Waits at most one second and ignores the exit code, so deletion is not
                    // confirmed when this returns.
                    process.WaitForExit(1000);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, typeof(ServiceInstallerHelper).ToString());
            }
        }

        /// <summary>
        /// Returns true once the status was read, whether or not a stop was needed or succeeded.
        /// Stop only sends the request and does not wait for the Stopped state.
        /// </summary>
        public static bool TryStop(string serviceName)
        {
            var stopped = false;
            try
            {
                var needStop = false;
                using (var controller = new ServiceController(serviceName))
                {
                    try
                    {
                        needStop = controller.Status == ServiceControllerStatus.Running ||
                                   controller.Status == ServiceControllerStatus.StartPending;
                        stopped = true;
                    }
                    // if we can't open the service then it doesn't exist
                    catch (InvalidOperationException)
                    {
                        stopped = false;
                    }
                    try
                    {
                        // needStop stays false when the status read failed, so CanStop is never
                        // queried then.
                        if (needStop && controller.CanStop)
                        {
                            controller.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(ex,
                            typeof(ServiceInstallerHelper).ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the status read, such as the constructor rejecting the
                // name, and leaves stopped false.
                Trace.WriteLine(ex, typeof(ServiceInstallerHelper).ToString());
            }

            return stopped;
        }

        /// <summary>
        /// Sends a start request without waiting for the Running state. Failures, such as a missing
        /// or already running service, are only traced.
        /// </summary>
        public static void TryStart(string serviceName)
        {
            try
            {
                Trace.WriteLine($"Starting Service \"{serviceName}\"", typeof(ServiceInstallerHelper).ToString());
                using (var controller = new ServiceController(serviceName))
                {
                    controller.Start();
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, typeof(ServiceInstallerHelper).ToString());
            }
        }
    }
}

using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using LicenceCommon;

namespace LicenceServer
{
    /// <summary>
    /// The service: loads the checkouts, answers clients over .NET Remoting at remotingUri, and
    /// every few seconds saves whatever the checkouts and the events log have queued.
    /// </summary>
    public class Service1 : ServiceBase
    {
        // Invariant and to the second: Checkouts writes and parses end_date with it.
        public const string dateTimeFormat = "yyyy-MM-dd HH:mm:ss";
        public const string remotingUri = "LicenceServer";
        const double writeIntervalMs = 5000;

        System.Timers.Timer writeTimer;
        TcpChannel channel;

        public Service1()
        {
            // The name ProjectInstaller installs the service under.
            ServiceName = "MooDLS_16";
        }

        static void Main()
        {
            ServiceBase.Run(new Service1());
        }

        /// <summary>
        /// A failed Initialize is only logged: the service keeps running and its requests answer
        /// NotInitialized.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            LicenceEventLog.verboseLogging = LicenceRegistry.IsLoggingOn();
            LicenceEventLog.AddEvent("Service1.OnStart: service starting");
            if (!Checkouts.Initialize())
            {
                LicenceEventLog.AddEventAndWriteNow("Service1.OnStart: Checkouts failed to initialize, requests will answer NotInitialized");
            }

            int port = LicenceRegistry.GetRemotingPort(true);
            channel = new TcpChannel(port);
            ChannelServices.RegisterChannel(channel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(LicenceRemoting), remotingUri, WellKnownObjectMode.SingleCall);
            LicenceEventLog.AddEvent("Service1.OnStart: listening on port " + port + " at " + remotingUri);

            writeTimer = new System.Timers.Timer(writeIntervalMs);
            writeTimer.Elapsed += delegate
            {
                Checkouts.WriteToFile();
                LicenceEventLog.WriteToFile();
            };
            writeTimer.Start();
        }

        protected override void OnStop()
        {
            writeTimer.Stop();
            ChannelServices.UnregisterChannel(channel);
            LicenceEventLog.AddEvent("Service1.OnStop: service stopping");
            Checkouts.WriteToFile();
            Checkouts.Close();
            LicenceEventLog.WriteToFile();
        }
    }
}

/*
 * Starts the real service once per test class through IClassFixture. The registry holds a free
 * loopback port, one checkout at most, 30 days and the node id "server node". Reset makes
 * OnStart's Initialize fail for lack of a hash, so requests start out answering NotInitialized.
 * Requests go through a TCP remoting proxy. The SingleCall objects run in this process and share
 * the static Checkouts, so tests switch its flag and store between calls. Tests run one at a time,
 * as TestSupport requires.
 */
using System;
using System.Net;
using System.Net.Sockets;
using LicenceCommon;
using Microsoft.Win32;
using Xunit;

namespace LicenceServer.Tests
{
    /// <summary>
    /// The service started as mono-service starts it, on a free loopback port, and a client proxy
    /// to it.
    /// </summary>
    public sealed class StartedService : IDisposable
    {
        class TestService : Service1
        {
            /// <summary>
            /// OnStart and OnStop are protected, so this subclass exposes them.
            /// </summary>
            public void StartService() { OnStart(null); }
            public void StopService() { OnStop(); }
        }

        readonly TestService service = new TestService();
        public readonly LicenceKey Key = new LicenceKey();
        public readonly ILicenceRemoting Client;

        public StartedService()
        {
            // Port 0 asks the system for a free port. The listener is stopped so that the
            // service's TcpChannel can bind to that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            Key.Set(LicenceGlobals.portRegName, port, RegistryValueKind.DWord);
            Key.Set("max_checkouts", 1, RegistryValueKind.DWord);
            Key.Set("max_checkout_days", 30, RegistryValueKind.DWord);
            Key.Set("node_id", "server node");
            // Forgets any earlier load, so the Initialize inside OnStart really runs and fails.
            CheckoutsState.Reset();
            service.StartService();
            // Builds a proxy to the same URI the service registers. The server is first reached on
            // the first call.
            Client = (ILicenceRemoting)Activator.GetObject(typeof(ILicenceRemoting), "tcp://localhost:" + port + "/" + Service1.remotingUri);
        }

        public void Dispose()
        {
            // Stopped before the key is restored, because OnStop writes checkouts and events to
            // the paths held in the key.
            service.StopService();
            Key.Dispose();
        }
    }

    public class LicenceRemotingTests : IClassFixture<StartedService>
    {
        const int version = LicenceGlobals.serverVersion;
        readonly StartedService server;
        readonly ILicenceRemoting client;

        public LicenceRemotingTests(StartedService server)
        {
            this.server = server;
            client = server.Client;
        }

        static void AssertAnswer(ServerReturnCode expected, int answer)
        {
            // Casting to the enum makes a failure show code names instead of numbers.
            Assert.Equal(expected, (ServerReturnCode)answer);
        }

        [Fact]
        public void RequestsAnswerNotInitializedWhileCheckoutsAreNotLoaded()
        {
            // Another test may have forced the flag on, so it is turned off again here.
            Checkouts.InitializationSuccessful = false;
            string licenceData;

            AssertAnswer(ServerReturnCode.NotInitialized, client.RequestCheckout("node", "user", "pc", version, false, out licenceData));
            AssertAnswer(ServerReturnCode.NotInitialized, client.AddCheckout("node", "user", "pc"));
            AssertAnswer(ServerReturnCode.NotInitialized, client.CheckIn("node", "user", "pc", "server node", version));
            AssertAnswer(ServerReturnCode.NotInitialized, client.RequestExtendCheckout("node", "user", "pc", 1, "server node", version, out licenceData));
            AssertAnswer(ServerReturnCode.NotInitialized, client.ExtendCheckout("node", "user", "pc", 1));
            // The two getters answer even without initialization.
            Assert.Equal(30, client.GetMaxCheckoutDays());
            Assert.Equal(version, client.GetServerVersion());

            string events = server.Key.ReadEvents();
            Assert.Contains("Service1.OnStart: service starting", events);
            // The failed Initialize in OnStart is logged with the reason.
            Assert.Contains("Exception in Checkouts.Initialize : Checkouts hash not found", events);
        }

        [Fact]
        public void RequestsBreakingTheRulesAreRefused()
        {
            // An empty store, so loans from other tests do not count against the limit of 1.
            CheckoutsState.OpenBehindTheCheck();
            string licenceData;

            AssertAnswer(ServerReturnCode.ParameterFail, client.RequestCheckout("", "user", "pc", version, false, out licenceData));
            AssertAnswer(ServerReturnCode.InvalidVersion, client.RequestCheckout("node", "user", "pc", version + 1, false, out licenceData));
            AssertAnswer(ServerReturnCode.ClientInVm, client.RequestCheckout("node", "user", "pc", version, true, out licenceData));
            AssertAnswer(ServerReturnCode.ParameterFail, client.AddCheckout("node", "", "pc"));

            AssertAnswer(ServerReturnCode.NoError, client.AddCheckout("node", "user", "pc"));
            AssertAnswer(ServerReturnCode.NodeIdAlready, client.RequestCheckout("node", "user", "pc", version, false, out licenceData));
            // AddCheckout set the expiry to the maximum of 30 days, so 30 × 1440 = 43200 minutes
            // come back.
            Assert.Equal("43200", licenceData);
            // One loan is out and max_checkouts is 1.
            AssertAnswer(ServerReturnCode.MaxCheckouts, client.RequestCheckout("other node", "user", "pc", version, false, out licenceData));
            AssertAnswer(ServerReturnCode.MaxCheckouts, client.AddCheckout("other node", "user", "pc"));

            // The version is checked before the server node id.
            AssertAnswer(ServerReturnCode.InvalidVersion, client.CheckIn("node", "user", "pc", "server node", version - 1));
            AssertAnswer(ServerReturnCode.InvalidServerNodeId, client.CheckIn("node", "user", "pc", "another server", version));
            AssertAnswer(ServerReturnCode.NodeIdNotFound, client.CheckIn("other node", "user", "pc", "server node", version));

            AssertAnswer(ServerReturnCode.InvalidServerNodeId, client.RequestExtendCheckout("node", "user", "pc", 1, "another server", version, out licenceData));
            AssertAnswer(ServerReturnCode.ParameterFail, client.RequestExtendCheckout("node", "user", "pc", 0, "server node", version, out licenceData));
            // 31 is over max_checkout_days of 30.
            AssertAnswer(ServerReturnCode.MaxCheckoutDays, client.RequestExtendCheckout("node", "user", "pc", 31, "server node", version, out licenceData));
            // The client and days pass, but no loan exists for this node.
            AssertAnswer(ServerReturnCode.NodeIdNotFound, client.RequestExtendCheckout("other node", "user", "pc", 1, "server node", version, out licenceData));
            // ExtendCheckout checks the days even though it skips the client checks.
            AssertAnswer(ServerReturnCode.MaxCheckoutDays, client.ExtendCheckout("node", "user", "pc", 31));
        }

        [Fact]
        public void AConfirmedLoanIsCheckedInAndExtended()
        {
            CheckoutsState.OpenBehindTheCheck();

            AssertAnswer(ServerReturnCode.NoError, client.AddCheckout("node", "user", "pc"));
            AssertAnswer(ServerReturnCode.NoError, client.CheckIn("node", "user", "pc", "server node", version));
            Assert.Equal(0, Checkouts.GetNumCurrentCheckouts());

            AssertAnswer(ServerReturnCode.NoError, client.ExtendCheckout("node", "user", "pc", 5));
            TimeSpan left = Checkouts.GetCheckoutExpiry("node", "user") - DateTime.Now.ToUniversalTime();
            // The expiry is now plus 5 days measured a moment before, so slightly under 5 days
            // remain.
            Assert.InRange(left.TotalDays, 4.99, 5);
        }

        [Fact]
        public void ARequestThatPassesEveryRuleIsRefusedAtSigning()
        {
            CheckoutsState.OpenBehindTheCheck();
            string licenceData;

            // Every rule passes, so BuildLicenceData is reached. Signing fails in this setup, as
            // in CheckoutsTests, and Answer turns it into GeneralError with licenceData left as
            // "".
            AssertAnswer(ServerReturnCode.GeneralError, client.RequestCheckout("node", "user", "pc", version, false, out licenceData));
            Assert.Equal("", licenceData);
            // The failed request stored nothing, so this add still fits under the limit.
            AssertAnswer(ServerReturnCode.NoError, client.AddCheckout("node", "user", "pc"));
            // The extend request reaches signing too and fails the same way.
            AssertAnswer(ServerReturnCode.GeneralError, client.RequestExtendCheckout("node", "user", "pc", 2, "server node", version, out licenceData));
            Assert.Contains("Exception in LicenceRemoting.RequestCheckout", server.Key.ReadEvents());
        }
    }
}

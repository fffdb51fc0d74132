/*
 * Serves client licence requests. Each public request method wraps its checks in a delegate and
 * passes it to Answer. Answer refuses with NotInitialized until Checkouts is ready, logs the code,
 * and turns any exception into GeneralError. Checks run in a fixed order, so the first broken rule
 * decides the code. RequestCheckout and RequestExtendCheckout only check and build signed licence
 * data, leaving the store unchanged; AddCheckout, CheckIn and ExtendCheckout change Checkouts.
 * Registry limits are read again on every request, so a changed limit applies at once.
 */
using System;
using System.Xml;
using LicenceCommon;

namespace LicenceServer
{
    /// <summary>
    /// Answers clients' requests over .NET Remoting. Each request is checked against the limits in
    /// the registry and then handed to Checkouts. Every answer but the two getters' is a
    /// ServerReturnCode, NotInitialized until Checkouts has initialized. Times are UTC.
    /// </summary>
    public class LicenceRemoting : MarshalByRefObject, ILicenceRemoting
    {
        public int RequestCheckout(string nodeId, string userName, string computerName, int clientVersion, bool clientIsInVm, out string licenceData)
        {
            // Starts as "" so that a refusal or an exception hands the client "" (the tests assert
            // this after GeneralError). On NodeIdAlready it carries the minutes left instead.
            string data = "";
            // C# forbids using an out parameter inside an anonymous method, so the delegate writes
            // this local and the out parameter is copied from it afterwards.
            int ret = Answer("RequestCheckout", delegate
            {
                // Order matters when several rules are broken. For example, an empty nodeId sent
                // with a wrong version answers ParameterFail, not InvalidVersion.
                if (string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(userName))
                    return ServerReturnCode.ParameterFail;
                if (clientVersion != LicenceGlobals.serverVersion)
                    return ServerReturnCode.InvalidVersion;
                if (clientIsInVm)
                    return ServerReturnCode.ClientInVm;
                // minutes left go back to the client
                if (Checkouts.IsNodeUserAlreadyCheckedOut(nodeId, userName, out data))
                    return ServerReturnCode.NodeIdAlready;
                // The node-and-user check comes first, so a pair that is already out gets
                // NodeIdAlready even at the limit. The >= means that with max_checkouts 1 and one
                // loan out, any other request gets MaxCheckouts. A missing max_checkouts reads as
                // 0, which refuses every request.
                if (Checkouts.GetNumCurrentCheckouts() >= ServerRegistry.GetMaxCheckouts())
                    return ServerReturnCode.MaxCheckouts;

                // Nothing is stored here; the store only changes through AddCheckout. Signing
                // inside BuildLicenceData can throw, which Answer turns into GeneralError.
                data = BuildLicenceData(nodeId, userName, computerName, ServerRegistry.GetMaxCheckoutDays());
                return ServerReturnCode.NoError;
            });
            licenceData = data;
            return ret;
        }

        /// <summary>
        /// Checks only the parameters and the limit: no version, VM or server node id. Checkouts
        /// itself answers NodeIdAlready for a pair already out.
        /// </summary>
        public int AddCheckout(string nodeId, string userName, string computerName)
        {
            return Answer("AddCheckout", delegate
            {
                if (string.IsNullOrEmpty(nodeId) || string.IsNullOrEmpty(userName))
                    return ServerReturnCode.ParameterFail;
                if (Checkouts.GetNumCurrentCheckouts() >= ServerRegistry.GetMaxCheckouts())
                    return ServerReturnCode.MaxCheckouts;

                // The expiry is always now plus max_checkout_days, whatever the client asked for.
                // With 30 that is 30 × 1440 = 43200 minutes, the figure a later RequestCheckout
                // reports back.
                return Checkouts.AddCheckout(nodeId, userName, computerName, DateTime.Now.ToUniversalTime().AddDays(ServerRegistry.GetMaxCheckoutDays()));
            });
        }

        public int CheckIn(string nodeId, string userName, string computerName, string serverNodeId, int clientVersion)
        {
            return Answer("CheckIn", delegate
            {
                // CheckClient tests the version before the server node id. A check-in for an
                // unknown pair passes here and gets NodeIdNotFound from Checkouts.
                ServerReturnCode ret = CheckClient(serverNodeId, clientVersion);
                if (ret != ServerReturnCode.NoError)
                    return ret;

                return Checkouts.CheckIn(nodeId, userName, computerName);
            });
        }

        public int RequestExtendCheckout(string nodeId, string userName, string computerName, int days, string serverNodeId,
            int clientVersion, out string licenceData)
        {
            string data = "";
            int ret = Answer("RequestExtendCheckout", delegate
            {
                ServerReturnCode code = CheckClient(serverNodeId, clientVersion);
                if (code == ServerReturnCode.NoError)
                    code = CheckDays(days);
                if (code != ServerReturnCode.NoError)
                    return code;
                // new DateTime(0) is what GetCheckoutExpiry returns for a node and user it has no
                // entry for.
                if (Checkouts.GetCheckoutExpiry(nodeId, userName) == new DateTime(0))
                    return ServerReturnCode.NodeIdNotFound;

                // Here the end date is now plus the days asked (already limited to 1..max), not
                // the maximum as in RequestCheckout.
                data = BuildLicenceData(nodeId, userName, computerName, days);
                return ServerReturnCode.NoError;
            });
            licenceData = data;
            return ret;
        }

        public int ExtendCheckout(string nodeId, string userName, string computerName, int days)
        {
            return Answer("ExtendCheckout", delegate
            {
                // Checks only the days, not the client. The new expiry counts from now, not from
                // the old expiry: extending by 5 leaves just under 5 days. Checkouts accepts this
                // for a loan already checked in.
                ServerReturnCode ret = CheckDays(days);
                if (ret != ServerReturnCode.NoError)
                    return ret;

                return Checkouts.ExtendCheckout(nodeId, userName, computerName, DateTime.Now.ToUniversalTime().AddDays(days));
            });
        }

        /// <summary>
        /// This and GetServerVersion bypass Answer: they answer even before Checkouts has
        /// initialized and are not logged.
        /// </summary>
        public int GetMaxCheckoutDays()
        {
            return ServerRegistry.GetMaxCheckoutDays();
        }

        public int GetServerVersion()
        {
            return LicenceGlobals.serverVersion;
        }

        /// <summary>
        /// Runs a request once Checkouts has initialized. Anything it throws is logged and answers
        /// GeneralError.
        /// </summary>
        private static int Answer(string request, Func<ServerReturnCode> checkAndRun)
        {
            try
            {
                // Tested inside the try so that a throwing check of the flag also ends as
                // GeneralError.
                if (!Checkouts.InitializationSuccessful)
                    return (int)ServerReturnCode.NotInitialized;

                ServerReturnCode ret = checkAndRun();
                // A debug event, written only when verbose logging is on.
                LicenceEventLog.AddDebugEvent(string.Format("LicenceRemoting.{0} answered {1}", request, ret));
                return (int)ret;
            }
            catch (Exception e)
            {
                // The message is always logged, but the full stack trace only as a debug event.
                LicenceEventLog.AddEvent(string.Format("Exception in LicenceRemoting.{0} : {1}", request, e.Message));
                LicenceEventLog.AddDebugEvent("Details are: " + e.ToString());
                return (int)ServerReturnCode.GeneralError;
            }
        }

        private static ServerReturnCode CheckClient(string serverNodeId, int clientVersion)
        {
            if (clientVersion != LicenceGlobals.serverVersion)
                return ServerReturnCode.InvalidVersion;
            // An ordinal string comparison against node_id, read again from the registry on every
            // call.
            if (serverNodeId != ServerRegistry.GetNodeId())
                return ServerReturnCode.InvalidServerNodeId;
            return ServerReturnCode.NoError;
        }

        private static ServerReturnCode CheckDays(int days)
        {
            // Valid range is 1 to max_checkout_days inclusive. With a maximum of 30, 0 gives
            // ParameterFail and 31 gives MaxCheckoutDays.
            if (days < 1)
                return ServerReturnCode.ParameterFail;
            if (days > ServerRegistry.GetMaxCheckoutDays())
                return ServerReturnCode.MaxCheckoutDays;
            return ServerReturnCode.NoError;
        }

        /// <summary>
        /// One checkout element, with the attributes the checkouts file uses and this server's node
        /// id, signed so that the client can verify it came from here.
        /// </summary>
        private static string BuildLicenceData(string nodeId, string userName, string computerName, int days)
        {
            XmlDocument xdoc = new XmlDocument();
            XmlElement checkout = xdoc.CreateElement("checkout");
            checkout.SetAttribute("node_id", nodeId);
            checkout.SetAttribute("user_name", userName);
            checkout.SetAttribute("computer_name", computerName);
            // Written with the same invariant, to-the-second format Checkouts uses, so both sides
            // parse end_date alike.
            checkout.SetAttribute("end_date", DateTime.Now.ToUniversalTime().AddDays(days).ToString(Service1.dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat));
            checkout.SetAttribute("server_node_id", ServerRegistry.GetNodeId());
            // The receiving side checks this with VerifyRemoteXmlParameter, which answers null
            // when the signature is wrong.
            return LicenceEncryption.BuildRemoteXmlParameter(checkout.OuterXml);
        }
    }
}

/*
 * Declares the calls offered to licence clients, each returning an int, and the ServerReturnCode
 * values. Enum members take the values 0 upward in declaration order, so NoError is 0 and MaxCode,
 * at 13, counts the codes before it. Inserting a member shifts every later number, so anything
 * that stores these as ints would change meaning.
 */
namespace LicenceCommon
{
    public interface ILicenceRemoting
    {
        /// <summary>
        /// Besides its int result, this call hands licence data back through licenceData.
        /// </summary>
        int RequestCheckout(string nodeId, string userName, string computerName, int clientVersion, bool clientIsInVm, out string licenceData);

        int AddCheckout(string nodeId, string userName, string computerName);

        int CheckIn(string nodeId, string userName, string computerName, string serverNodeId, int clientVersion);

        /// <summary>
        /// Returns licence data through licenceData just as RequestCheckout does.
        /// </summary>
        int RequestExtendCheckout(string nodeId, string userName, string computerName, int days, string serverNodeId,
            int clientVersion, out string licenceData);

        int ExtendCheckout(string nodeId, string userName, string computerName, int days);

        int GetMaxCheckoutDays();

        int GetServerVersion();
    }

    [System.Runtime.InteropServices.ComVisible(false)]
    public enum ServerReturnCode
    {
        NoError,

        NodeIdAlready,
        NodeIdNotFound,
        LockTimeout,
        GeneralError,
        ParameterFail,
        MaxCheckouts,
        MaxCheckoutDays,
        UnknownCodeError,
        NotInitialized,
        InvalidServerNodeId,
        InvalidVersion,
        ClientInVm,

        MaxCode
    };
}

/*
 * Keeps the list of licence checkouts in memory and mirrors it to a signed XML file. Each checkout
 * is a node id and user name with a computer name and a UTC expiry. Initialize loads the file
 * once, accepting it only if its hash matches the one stored in the registry and its embedded
 * signature verifies, and then keeps the file open for writing. AddCheckout, CheckIn and
 * ExtendCheckout change the list and set a dirty flag, and WriteToFile later rewrites the file,
 * re-signs it and stores the new hash. Every method that reads or changes the list takes one
 * reader-writer lock with a five-second timeout and turns a timeout into a return value.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.Security.Cryptography;

namespace LicenceServer
{
    public class Checkouts
    {
        /// <summary>
        /// One entry per node id and user name pair. Entries are never removed from the list, only
        /// given an expiry in the past.
        /// </summary>
        private class OneCheckout
        {
            public string nodeId;
            public string computerName;
            public string userName;
            /// <summary>
            /// Compared against the current time converted to UTC, so it is held as a UTC time. A
            /// default value counts as expired.
            /// </summary>
            public DateTime globalExpiry;

            public OneCheckout() { }

            public OneCheckout(string node, string user, string computer, DateTime expiry)
            {
                nodeId = node;
                userName = user;
                computerName = computer;
                globalExpiry = expiry;
            }
        };

        /// <summary>
        /// Guards listCheckouts, checkoutsNeedSaving and the file stream. An acquire that waits
        /// longer than lockTimeout milliseconds throws ApplicationException. Each method catches it
        /// outside its inner try, so the lock is released only when it was actually taken.
        /// </summary>
        static System.Threading.ReaderWriterLock rwl = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// Set only after a successful Initialize. WriteToFile does nothing until then.
        /// </summary>
        public static bool InitializationSuccessful = false;
        static int lockTimeout = 5000;
        /// <summary>
        /// Set by every change to the list and cleared only after a successful save, so a failed
        /// save is retried on the next WriteToFile call.
        /// </summary>
        static bool checkoutsNeedSaving = false;

        /// <summary>
        /// Null until Initialize runs. A non-null list is how Initialize detects a repeat call.
        /// </summary>
        static List<OneCheckout> listCheckouts = null;

        /// <summary>
        /// Opened by Initialize and kept open so WriteToFile can truncate and rewrite it. Close
        /// releases it.
        /// </summary>
        static System.IO.FileStream checkoutsFileStream;

        /// <summary>
        /// Returns true only when the file has loaded, both checks have passed and the stream is
        /// open. Every failure is logged and returns false rather than throwing.
        /// </summary>
        public static bool Initialize()
        {
            LicenceEventLog.AddDebugEvent("Checkouts.Initialize");
            try
            {
                rwl.AcquireWriterLock(lockTimeout);
                try
                {
                    if (listCheckouts != null)
                    {
                        LicenceEventLog.AddEventAndWriteNow("Checkouts.Initialize: Checkouts object already initialized");
                        return false;
                    }
                    // Created before the file is checked, so from here on any later Initialize
                    // call returns false, whatever the outcome of this one.
                    listCheckouts = new List<OneCheckout>();

                    string checkoutPath;
                    string checkoutHash;
                    ServerRegistry.GetCheckoutsValues(out checkoutPath, out checkoutHash);
                    // A missing hash is thrown as an exception so that the catch below logs it and
                    // returns false.
                    if (checkoutHash == null)
                    {
                        LicenceEventLog.AddDebugEvent("Checkouts.Initialize: Checkouts hash not found");
                        LicenceEventLog.AddDebugEvent("Checkouts.Initialize: checkoutPath: " + checkoutPath);

                        throw new Exception("Checkouts hash not found");
                    }
                    XmlDocument xdoc = new XmlDocument();
                    // With no resolver, Load does not fetch external DTDs or entities referenced
                    // by the file.
                    xdoc.XmlResolver = null;

                    int millisecondsTimeout = 500;
                    int attempts = 0;
                    int maxAttempts = 10;
                    // Makes up to maxAttempts loads, sleeping millisecondsTimeout after each
                    // failure and stopping as soon as the document has content. For example, if
                    // the file cannot be opened on the first two attempts and loads on the third,
                    // attempts is 3 and about one second has been spent sleeping. If every attempt
                    // fails, about five seconds pass before giving up.
                    while ( string.IsNullOrEmpty(xdoc.InnerXml) && ++attempts <= maxAttempts )
                    {
                        try
                        {
                            LicenceEventLog.AddDebugEvent(string.Format("Checkouts.Initialize: Attempting to open the checkouts file ({0}/{1})", attempts, maxAttempts));
                            xdoc.Load(checkoutPath);
                        }
                        catch (Exception e)
                        {
                            StringBuilder sb = new StringBuilder();
                            sb.AppendLine("Checkouts.Initialize: Failed to open Xml Document");
                            sb.AppendLine(checkoutPath);
                            sb.AppendLine(e.Message);
                            sb.AppendLine(e.ToString());
                            LicenceEventLog.AddEventAndWriteNow(sb.ToString());

                            // sleep and try again (maxAttempts - 1) times before finally giving up
                            System.Threading.Thread.Sleep(millisecondsTimeout);
                        }
                    }

                    // An empty document after the loop means every attempt failed.
                    if (string.IsNullOrEmpty(xdoc.InnerXml))
                    {
                        LicenceEventLog.AddEventAndWriteNow(string.Format("Checkouts.Initialize: Failed to load the checkouts xml doc after {0} attempts", maxAttempts));
                        return false;
                    }

                    LicenceEventLog.AddDebugEvent(string.Format("Checkouts.Initialize: Loaded checkouts xml doc after {0} attempts", attempts));

                    // The hash covers the whole file as loaded, signature included. It must equal
                    // the value WriteToFile last stored in the registry.
                    string loadedCheckoutsHash = LicenceCommon.LicenceEncryption.GetHashAsHexString(xdoc.OuterXml);
                    if (string.Compare(loadedCheckoutsHash, checkoutHash) != 0)
                    {
                        LicenceEventLog.AddEventAndWriteNow("Checkouts.Initialize: Failed to verify checkouts hash");
                        return false;
                    }
                    XmlNode root = xdoc.DocumentElement;
                    // If there is no signature element, the null reference on the next line is
                    // caught below and Initialize returns false.
                    XmlNode signature = root.SelectSingleNode("signature");
                    String oldSignature = signature.InnerText;
                    // Now remove the signature from it
                    root.RemoveChild(signature);
                    // Verification runs on the document with the signature removed. This matches
                    // WriteToFile, which signs the document before appending the signature
                    // element.
                    bool verifies = LicenceCommon.LicenceEncryption.VerifySignatureForString(xdoc.OuterXml, oldSignature);
                    if (!verifies)
                    {
                        LicenceEventLog.AddEventAndWriteNow("Checkouts.Initialize: Checkouts signature did not verify");
                        return false;
                    }
                    listCheckouts.Clear();
                    XmlNodeList childList = root.SelectNodes("checkout");
                    foreach (XmlNode childNode in childList)
                    {
                        OneCheckout one = new OneCheckout();
                        // Attributes are matched by name, and unknown ones are ignored. A missing
                        // attribute leaves its field null, or for end_date the default date, which
                        // makes the entry count as expired. A malformed end_date throws and fails
                        // the whole load.
                        foreach (XmlAttribute attribute in childNode.Attributes)
                        {
                            if (attribute.Name == "node_id")
                            {
                                one.nodeId = attribute.Value;
                            }
                            else if (attribute.Name == "user_name")
                            {
                                one.userName = attribute.Value;
                            }
                            else if (attribute.Name == "computer_name")
                            {
                                one.computerName = attribute.Value;
                            }
                            else if (attribute.Name == "end_date")
                            {
                                one.globalExpiry = DateTime.ParseExact(attribute.Value, Service1.dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
                            }
                        }
                        listCheckouts.Add(one);
                    }
                    // A stream left from an earlier call is only logged and then replaced by a new
                    // one.
                    if (checkoutsFileStream != null)
                    {
                        LicenceEventLog.AddDebugEvent("Checkouts.Initialize: checkoutsFileStream not null!");
                    }
                    // FileShare.Read keeps other writers out of the file while the service holds
                    // it open, but still lets other processes read it.
                    checkoutsFileStream = new System.IO.FileStream(checkoutPath, System.IO.FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.Read);

                    InitializationSuccessful = true;
                    return true;
                }
                catch (Exception e)
                {
                    LicenceEventLog.AddEventAndWriteNow(string.Format("Exception in Checkouts.Initialize : {0}", e.Message));
                    LicenceEventLog.AddDebugEvent("Details are: " + e.ToString());
                    return false;
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
            catch (ApplicationException e)
            {
                // Reached when AcquireWriterLock is not granted within lockTimeout. The finally
                // above is skipped because its try was never entered.
                LicenceEventLog.AddEventAndWriteNow("Checkouts.Initialize failed to acquire lock ");
                LicenceEventLog.AddDebugEvent("Details are: " + e.ToString());
                // The writer lock request timed out. 
                return false;
            }
        }

        /// <summary>
        /// Closes the stream without taking the lock or clearing the field. A WriteToFile after
        /// this fails on the closed stream and only logs the exception.
        /// </summary>
        public static void Close()
        {
            if (checkoutsFileStream != null)
            {
                LicenceEventLog.AddDebugEvent("checkoutsFileStream not null, will close it @ Checkout.Close");
                try
                {
                    checkoutsFileStream.Close();
                }
                catch (Exception e)
                {
                    LicenceEventLog.AddDebugEvent("Exception caught while attempting to close the checkouts stream");
                    LicenceEventLog.AddDebugEvent(e.Message);
                    LicenceEventLog.AddDebugEvent(e.ToString());
                }
            }
        }

        /// <summary>
        /// Reports whether the pair holds an unexpired checkout and, if so, the minutes left as a
        /// string. Otherwise minutesLeft stays empty.
        /// </summary>
        public static bool IsNodeUserAlreadyCheckedOut(string nodeId, string userName, out string minutesLeft)
        {
            minutesLeft = "";
            try
            {
                rwl.AcquireReaderLock(lockTimeout);
                try
                {
                    bool ret = false;
                    OneCheckout checkout = listCheckouts.Find(delegate (OneCheckout chk)
                    {
                        return (chk.nodeId == nodeId) && (chk.userName == userName);
                    }
                    );
                    if (checkout != null)
                    {
                        if (checkout.globalExpiry > DateTime.Now.ToUniversalTime())
                        {
                            TimeSpan span = checkout.globalExpiry - DateTime.Now.ToUniversalTime();
                            // Convert.ToInt32 rounds to the nearest whole number, with halves
                            // going to the even one. For example, 89.5 minutes left gives 90, and
                            // 90.5 also gives 90.
                            minutesLeft = string.Format("{0}", Convert.ToInt32(span.TotalMinutes));
                            ret = true;
                        }
                    }
                    return ret;
                }
                finally
                {
                    rwl.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                // A lock timeout returns true, reporting the pair as checked out, with minutesLeft
                // still empty.
                LicenceEventLog.AddEvent("Checkouts.RequestCheckout timeout occurred");
                // The reader lock request timed out. 
                return true;
            }
        }

        /// <summary>
        /// Grants a checkout for a node id and user pair until globalEnd. A pair with an unexpired
        /// entry is refused with NodeIdAlready. An expired entry is reused with the new end date
        /// and keeps its stored computer name. Otherwise a new entry is appended. The change stays
        /// in memory until WriteToFile runs.
        /// </summary>
        public static LicenceCommon.ServerReturnCode AddCheckout(string nodeId, string user, string computer, DateTime globalEnd)
        {
            try
            {
                rwl.AcquireWriterLock(lockTimeout);
                try
                {
                    OneCheckout checkout = listCheckouts.Find(delegate (OneCheckout chk)
                    {
                        return (chk.nodeId == nodeId) && (chk.userName == user);
                    }
                    );
                    if (checkout != null)
                    {
                        if (checkout.globalExpiry > DateTime.Now.ToUniversalTime())
                        {
                            LicenceEventLog.AddEvent("Checkouts.Checkout request denied for node id (" + nodeId + "), user " + user + ", on " + computer + " which is already checked out");
                            return LicenceCommon.ServerReturnCode.NodeIdAlready;
                        }
                        else
                        {
                            // The node and user are already in the list, yet the locking check said they should not be,
                            // so this checkout can simply be regarded to say they are still checked out
                            checkout.globalExpiry = globalEnd;
                        }
                    }
                    else
                    {
                        OneCheckout one = new OneCheckout(nodeId, user, computer, globalEnd);
                        listCheckouts.Add(one);
                    }
                    checkoutsNeedSaving = true;
                    LicenceEventLog.AddEvent("Checkouts.Checkout request granted for node id (" + nodeId + "), user " + user + ", computer " + computer + " till " + globalEnd.ToString(Service1.dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat));
                    return LicenceCommon.ServerReturnCode.NoError;
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                LicenceEventLog.AddEvent("Checkouts.AddCheckout timeout occurred");
                // The writer lock request timed out.    
                return LicenceCommon.ServerReturnCode.LockTimeout;
            }
        }

        /// <summary>
        /// Check-in keeps the entry but sets its expiry to now, so it counts as expired from then
        /// on, and a later AddCheckout for the same pair reuses it. The computer name is only
        /// logged, never compared.
        /// </summary>
        public static LicenceCommon.ServerReturnCode CheckIn(string nodeId, string user, string computername)
        {
            try
            {
                rwl.AcquireWriterLock(lockTimeout);
                try
                {
                    OneCheckout checkout = listCheckouts.Find(delegate (OneCheckout chk)
                    {
                        return (chk.nodeId == nodeId) && (chk.userName == user);
                    }
                    );
                    if (checkout == null)
                    {
                        LicenceEventLog.AddEvent("Checkouts.RemoveCheckout node id (" + nodeId + "), user " + user + " not found");
                        return LicenceCommon.ServerReturnCode.NodeIdNotFound;
                    }
                    checkoutsNeedSaving = true;
                    // Uses the same UTC clock that the expiry checks compare against, so the entry
                    // is no longer live straight after this.
                    checkout.globalExpiry = DateTime.Now.ToUniversalTime();
                    LicenceEventLog.AddEvent("Checkouts.RemoveCheckout node id (" + nodeId + "), " + user + " on computer " + computername + " checked back in");
                    return LicenceCommon.ServerReturnCode.NoError;
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
            catch (ApplicationException e)
            {
                LicenceEventLog.AddEvent("Checkouts.RemoveCheckout timeout occurred:" + e.ToString());

                // The writer lock request timed out.    
                return LicenceCommon.ServerReturnCode.LockTimeout;
            }
        }
        /// <summary>
        /// Sets the expiry to newGlobalExpiry whatever it was before, even for an entry that has
        /// already expired, and whether the new time is later or earlier.
        /// </summary>
        public static LicenceCommon.ServerReturnCode ExtendCheckout(string nodeId, string user, string computername, DateTime newGlobalExpiry)
        {
            try
            {
                rwl.AcquireWriterLock(lockTimeout);
                try
                {
                    OneCheckout checkout = listCheckouts.Find(delegate (OneCheckout chk)
                    {
                        return (chk.nodeId == nodeId) && (chk.userName == user);
                    }
                    );
                    if (checkout == null)
                    {
                        LicenceEventLog.AddEvent(string.Format("Checkouts.ExtendCheckout node id ({0}), user {1} not found", nodeId, user));
                        return LicenceCommon.ServerReturnCode.NodeIdNotFound;
                    }
                    checkoutsNeedSaving = true;
                    checkout.globalExpiry = newGlobalExpiry;
                    LicenceEventLog.AddEvent("Checkouts.ExtendCheckout extended for node id (" + nodeId + "), user " + user + " on computer " + computername + " till " + newGlobalExpiry.ToString(Service1.dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat));

                    return LicenceCommon.ServerReturnCode.NoError;
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
            catch (ApplicationException e)
            {
                LicenceEventLog.AddEvent("ExtendCheckout timeout occurred" + e.ToString());

                // The writer lock request timed out.    
                return LicenceCommon.ServerReturnCode.LockTimeout;
            }
        }


        public static void WriteToFile()
        {
            try
            {
                // Checked before taking the lock, so nothing is written until Initialize has
                // succeeded and opened the stream.
                if (!InitializationSuccessful)
                    return;
                rwl.AcquireWriterLock(lockTimeout);
                try
                {
                    try
                    {
                        if (!checkoutsNeedSaving)
                        {
                            // Returning here still releases the lock through the outer finally.
                            return;
                        }
                        string checkoutPath;
                        string checkoutHash;
                        ServerRegistry.GetCheckoutsValues(out checkoutPath, out checkoutHash);

                        XmlDocument xdoc = new XmlDocument();
                        XmlDeclaration xmldecl = xdoc.CreateXmlDeclaration("1.0", null, null);
                        xdoc.AppendChild(xmldecl);

                        XmlElement root = xdoc.CreateElement("checkouts");
                        xdoc.AppendChild(root);
                        // With no checkouts, the root ends up empty, and the file holds only the
                        // declaration, an empty checkouts element and the signature.
                        if (listCheckouts.Count == 0)
                        {
                            XmlElement child = xdoc.CreateElement("dummy");
                            root.AppendChild(child);
                            xdoc.DocumentElement.RemoveChild(child);
                        }
                        else
                        {
                            foreach (OneCheckout one in listCheckouts)
                            {
                                XmlElement child = xdoc.CreateElement("checkout");
                                XmlAttribute nodeIdAttribute = xdoc.CreateAttribute("node_id");
                                nodeIdAttribute.Value = one.nodeId;
                                child.Attributes.Append(nodeIdAttribute);

                                XmlAttribute userAttribute = xdoc.CreateAttribute("user_name");
                                userAttribute.Value = one.userName;
                                child.Attributes.Append(userAttribute);

                                XmlAttribute computerAttribute = xdoc.CreateAttribute("computer_name");
                                computerAttribute.Value = one.computerName;
                                child.Attributes.Append(computerAttribute);

                                XmlAttribute endAttribute = xdoc.CreateAttribute("end_date");
                                // Written with the same format and invariant culture that
                                // Initialize parses with, so the two must change together.
                                endAttribute.Value = one.globalExpiry.ToString(Service1.dateTimeFormat, System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat);
                                child.Attributes.Append(endAttribute);

                                root.AppendChild(child);
                            }
                        }
                        // We need to create a hash of this that we can check against as they cannot update it!

                        // compute the hash on the doc without its signature, then insert that

                        string hashString = LicenceCommon.LicenceEncryption.GetSignatureForString(xdoc.OuterXml);
                        // The signature is computed over the document before this element is
                        // added, and Initialize removes the element again before verifying, so
                        // both sides sign the same text.
                        XmlElement signature = xdoc.CreateElement("signature");
                        signature.InnerText = hashString;
                        root.AppendChild(signature);

                        // The registry hash is taken from this text, which includes the signature.
                        // Initialize compares it with the hash of the file's text as loaded.
                        string savedXml = xdoc.OuterXml;

                        // Truncates and rewinds the stream so the new document replaces the old
                        // one, instead of being appended to it or leaving an old tail after a
                        // shorter document.
                        checkoutsFileStream.SetLength(0);
                        checkoutsFileStream.Seek(0, System.IO.SeekOrigin.Begin);

                        // Write key out to registry

                        ServerRegistry.SetCheckoutsHash(LicenceCommon.LicenceEncryption.GetHashAsHexString(savedXml));

                        // Now write the savedXml to the XmlFile
                        xdoc.Save(checkoutsFileStream);
                        // The stream stays open for the next save, and only Close releases it. The
                        // dirty flag is cleared just after this, so it is cleared only when every
                        // step has succeeded.
                        checkoutsFileStream.Flush();
                        // don't close it, we want to be able to go back again
                        checkoutsNeedSaving = false;
                    }
                    catch (Exception e)
                    {
                        // Any failure leaves checkoutsNeedSaving set, so the next call tries the
                        // whole save again.
                        LicenceEventLog.AddEventAndWriteNow(string.Format("Exception in Checkouts.WriteFile : {0}", e.Message));
                    }
                }
                finally
                {
                    rwl.ReleaseWriterLock();
                }
            }
            catch (ApplicationException)
            {
                LicenceEventLog.AddEvent("Checkouts.WriteFile lock timeout occurred");
            }
        }

        /// <summary>
        /// Counts entries whose expiry is still in the future. Expired and checked-in entries stay
        /// in the list but are not counted. Returns -1 when the lock times out.
        /// </summary>
        public static int GetNumCurrentCheckouts()
        {
            try
            {
                rwl.AcquireReaderLock(lockTimeout);
                try
                {
                    List<OneCheckout> checkouts = listCheckouts.FindAll(delegate (OneCheckout chk)
                    {
                        return chk.globalExpiry > DateTime.Now.ToUniversalTime();
                    }
                    );
                    return checkouts.Count;
                }
                finally
                {
                    rwl.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                LicenceEventLog.AddEvent("Checkouts.AddCheckout timeout occurred");
                // The reader lock request timed out.    
                return -1;
            }
        }
        /// <summary>
        /// Returns the stored expiry for the pair, expired or not. Returns DateTime(0), the minimum
        /// DateTime, when the pair is absent or the lock times out.
        /// </summary>
        public static DateTime GetCheckoutExpiry(string nodeId, string userName)
        {
            DateTime ret = new DateTime(0);

            try
            {
                rwl.AcquireReaderLock(lockTimeout);
                try
                {
                    OneCheckout checkout = listCheckouts.Find(delegate (OneCheckout chk)
                    {
                        return (chk.nodeId == nodeId) && (chk.userName == userName);
                    }
                    );
                    if (checkout != null)
                    {
                        ret = checkout.globalExpiry;
                    }
                    return ret;
                }
                finally
                {
                    rwl.ReleaseReaderLock();
                }
            }
            catch (ApplicationException)
            {
                LicenceEventLog.AddEvent("Checkouts.GetCheckoutExpiry timeout occurred");
                // The reader lock request timed out. 
                return ret;
            }
        }
    }
}

/*
 * Collects conversion errors per model history, instance and object, logs each one as it arrives,
 * and later posts them to a Revit document as failure messages. logError writes the log line and
 * hands the error to addError, which merges duplicates into three parallel dictionaries keyed by
 * the same id triple. reportErrors reads these back in one transaction, and when a diagnostics
 * environment variable is "1" it also shows the detailed list in a task dialog. setOriginalIDs
 * pins ids that override those given to logError until resetOriginalIDs clears them. reportErrors
 * needs the maps to exist and uses the failure definition id, so initializeFailureDefinition must
 * run before it.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using MaterialWrapper;
using WSMDotNetWrapper;
using WSMUtilsDotNetWrapper;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using AXMImporter;

/// <summary>
/// All state is static, so every import in the process shares the same maps until
/// initializeErrorReporting replaces them.
/// </summary>
public class ErrorUtils
{
    /// <summary>
    /// The three maps share keys and line up by index: for one key, entry i of each list belongs to
    /// the same distinct message.
    /// </summary>
    private static Dictionary<Tuple<ulong, ulong, ulong>, ArrayList> s_errorMap;
    private static Dictionary<Tuple<ulong, ulong, ulong>, ArrayList> s_errorMapDetails;
    private static Dictionary<Tuple<ulong, ulong, ulong>, ArrayList> s_errorMapCustomerMsgs;
    private static bool s_errorMapInitialized = false;
    private static ulong s_currentHistoryID = APIWSMConstants.APIINVALID_ID;
    private static ulong s_currentInstanceID = APIWSMConstants.APIINVALID_ID;
    private static ulong s_currentObjectID = APIWSMConstants.APIINVALID_ID;
    /// <summary>
    /// Each flag says whether the matching s_current id replaces the id passed to logError. An id
    /// equal to APIINVALID_ID never sets its flag.
    /// </summary>
    private static bool s_currentHistoryIDinitialized = false;
    private static bool s_currentInstanceIDinitialized = false;
    private static bool s_currentObjectIDinitialized = false;
    private static FailureDefinitionId s_fid_err;
    private static FailureDefinition s_fd_err;

    /// <summary>
    /// Creates empty maps and discards any errors gathered so far. abortOperation calls this, so
    /// after an abort only the abort's own error is left.
    /// </summary>
    public static void initializeErrorReporting()
    {
        s_errorMap = new Dictionary<Tuple<ulong, ulong, ulong>, ArrayList>();
        s_errorMapDetails = new Dictionary<Tuple<ulong, ulong, ulong>, ArrayList>();
        s_errorMapCustomerMsgs = new Dictionary<Tuple<ulong, ulong, ulong>, ArrayList>();
        s_errorMapInitialized = true;
    }
    public static void initializeFailureDefinition()
    {
        // Every posted error uses this one failure definition, with Error severity and the posted
        // string as its text.
        s_fid_err = new FailureDefinitionId(new System.Guid("1EC23546-B908-4AD1-BCA6-E09C141FF7A3"));
        s_fd_err = FailureDefinition.CreateFailureDefinition(s_fid_err, FailureSeverity.Error, "%1!s!");
    }
    /// <summary>
    /// Posts one failure per id triple to doc inside a single transaction, and returns at once if
    /// nothing was recorded. Any exception rolls back the transaction, so no failures are posted,
    /// and the exception is logged.
    /// </summary>
    public static void reportErrors(Document doc, StreamWriter logger)
    {
        if (s_errorMap.Count == 0)
            return;
        using (Transaction transaction = new Transaction(doc))
        {
            try
            {
                transaction.Start("AXM Import Errors");

                string fcdEnvVar = System.Environment.GetEnvironmentVariable("FORMITCONVERTERDIAGNOSTICS"); // will be set to "1" or undefined
                // Only the exact string "1" turns diagnostics on. Any other value, or an unset
                // variable, leaves them off.
                bool fcdSet = ((fcdEnvVar != null) && (0 == string.Compare(fcdEnvVar, "1")));

                string descriptionDetails = fcdSet ? "\nDetails: (faceId, coedgeId, edgeId, loopId)" : "";
                string detailedMessage;
                string dialogTitle = "FormIt Conversion Errors (" + s_errorMap.Count.ToString() + ")";
                TaskDialog taskDialog = new TaskDialog(dialogTitle);
                taskDialog.MainInstruction = "There were " + s_errorMap.Count.ToString() + " error(s) during conversion" + descriptionDetails;
                detailedMessage = "";
                FailureMessage fMsg_Err = new FailureMessage(s_fid_err);
                // iterate through all history/instance/object ID combinations to write out accumulated errors, one error message per id combo
                foreach (Tuple<ulong, ulong, ulong> keyCombo in s_errorMap.Keys)
                {
                    ArrayList vals = s_errorMap[keyCombo];
                    ArrayList details = s_errorMapDetails[keyCombo];
                    ArrayList customerMsgs = s_errorMapCustomerMsgs[keyCombo];
                    // The log text starts with the group and object name, then adds one line per
                    // distinct message with its id details after a colon.
                    string logOneErrorMsg = logID(keyCombo.Item1, keyCombo.Item2, keyCombo.Item3, " ") + ":";

                    string combinedCustomerMsg = "";
                    int index = 0;
                    // index walks the parallel lists in step with vals. Customer messages are
                    // joined one per line with a "* " prefix and empty ones are skipped, so "a",
                    // "", "b" give "* a\n* b".
                    foreach (string val in vals)
                    {
                        string cmsg = customerMsgs[index].ToString();
                        if ((combinedCustomerMsg.Length > 0) && (cmsg.Length > 0))
                            combinedCustomerMsg += "\n";
                        if (cmsg.Length > 0)
                            combinedCustomerMsg += "* " + cmsg;

                        string detail = details[index++].ToString();
                        // A non-empty detail holds one or more id tuples from addError, each led
                        // by a newline, so each tuple lands on its own line after the colon.
                        if (detail.Length > 0)
                            detail = ":" + detail;
                        logOneErrorMsg += "\n" + val + detail;
                    }
                    detailedMessage += logOneErrorMsg;

                    // errID gives the same group and object name text as logID, but split over
                    // separate lines.
                    string customerMsg = errID(keyCombo.Item1, keyCombo.Item2, keyCombo.Item3);
                    dialogTitle += combinedCustomerMsg + "\n" + customerMsg;

                    string failureMsgStr = "";

                    if (!fcdSet) // without diagnostics, the failure lists the customer messages
                    {
                        failureMsgStr = customerMsg;
                        if (combinedCustomerMsg.Length > 0)
                        {
                            failureMsgStr = combinedCustomerMsg + "\n" + customerMsg;
                        }
                    }
                    else // with diagnostics, the failure lists the detailed log messages
                    {
                        failureMsgStr = logOneErrorMsg;
                    }
                    // One FailureMessage is reused for every key, with its string set again before
                    // each PostFailure.
                    MaterialAPI.setFailureMessageString(fMsg_Err, failureMsgStr);
                    doc.PostFailure(fMsg_Err);
                }
                if (fcdSet) // with diagnostics, list errors in the Task Dialog.
                {
                    // The expanded content holds the log text for all keys combined.
                    taskDialog.ExpandedContent = detailedMessage;
                    taskDialog.Show();
                }
                transaction.Commit();
            }
            catch (Exception exc)
            {
                transaction.RollBack();
                Utils.logException(logger, exc, "reportErrors", false);
            }
        }
    }    
    /// <summary>
    /// Merges one error into the maps, creating them on first use. A message already stored under
    /// the same key keeps its first customer message and only gains a new id tuple in its details.
    /// A new message is appended with an empty detail and its customer message.
    /// </summary>
    private static void addError(String message, String customerMessage, ulong historyID, ulong instanceID, ulong objectID, ulong faceID, ulong coedgeID, ulong edgeID, ulong loopID)
    {
        if (!s_errorMapInitialized)
            initializeErrorReporting();
        Tuple<ulong, ulong, ulong> key = Tuple.Create(historyID, instanceID, objectID);
        bool keyExists = s_errorMap.ContainsKey(key);
        ArrayList valArray = keyExists ? s_errorMap[key] : new ArrayList();
        ArrayList valArrayDetails = keyExists ? s_errorMapDetails[key] : new ArrayList();
        ArrayList valArrayCustomerMsgs = keyExists ? s_errorMapCustomerMsgs[key] : new ArrayList();
        String err = "* " + message;
        // Messages are compared with the "* " prefix included, so the same text arriving twice
        // maps to one entry.
        int index = valArray.IndexOf(err);
        string msgDetails = "";
        if (index < 0)
        {
            valArray.Add(err);
            valArrayDetails.Add("");
            valArrayCustomerMsgs.Add(customerMessage);
            index = valArrayDetails.Count - 1;
        }
        else
        {
            msgDetails = valArrayDetails[index].ToString();
            customerMessage = valArrayCustomerMsgs[index].ToString();
        }
        // The lists were taken out before the key was removed, so re-adding the key stores the
        // same list objects again.
        if (keyExists)
        {
            s_errorMap.Remove(key);
        }
        s_errorMap.Add(key, valArray);
        string detail = "";
        if ((faceID != APIWSMConstants.APIINVALID_ID) ||
            (edgeID != APIWSMConstants.APIINVALID_ID) ||
            (coedgeID != APIWSMConstants.APIINVALID_ID) ||
            (loopID != APIWSMConstants.APIINVALID_ID))
        {
            // The tuple fields run face, loop, edge, coedge, and invalid ids are left empty, so
            // face 7 and loop 2 alone give "(7,2,,)".
            detail = "(" + ((faceID == APIWSMConstants.APIINVALID_ID) ? "" : faceID.ToString()) + "," +
                ((loopID == APIWSMConstants.APIINVALID_ID) ? "" : loopID.ToString()) + "," +
                ((edgeID == APIWSMConstants.APIINVALID_ID) ? "" : edgeID.ToString()) + "," +
                ((coedgeID == APIWSMConstants.APIINVALID_ID) ? "" : coedgeID.ToString()) + ")";
        }
        // A tuple already in the details is not added again, so a repeated error at the same ids
        // does not grow the text.
        if ((detail.Length > 0) && (msgDetails.IndexOf(detail) < 0))
        {
            msgDetails += "\n" + detail;
        }
        if (keyExists)
        {
            s_errorMapDetails.Remove(key);
            s_errorMapCustomerMsgs.Remove(key);
        }
        valArrayDetails[index] = msgDetails;
        s_errorMapDetails.Add(key, valArrayDetails);
        valArrayCustomerMsgs[index] = customerMessage;
        s_errorMapCustomerMsgs.Add(key, valArrayCustomerMsgs);
    }
    /// <summary>
    /// Turns off all three overrides, so logError uses the ids it is given again.
    /// </summary>
    public static void resetOriginalIDs()
    {
        s_currentHistoryIDinitialized = false;
        s_currentInstanceIDinitialized = false;
        s_currentObjectIDinitialized = false;
        s_currentHistoryID = APIWSMConstants.APIINVALID_ID;
        s_currentInstanceID = APIWSMConstants.APIINVALID_ID;
        s_currentObjectID = APIWSMConstants.APIINVALID_ID;
    }
    /// <summary>
    /// Every call first clears earlier pins. An id equal to APIINVALID_ID leaves its override off,
    /// so the caller's value is used for that part.
    /// </summary>
    public static void setOriginalIDs(ulong historyID, ulong instanceID, ulong objectID)
    {
        resetOriginalIDs();
        if (objectID != APIWSMConstants.APIINVALID_ID)
        {
            s_currentObjectIDinitialized = true;
            s_currentObjectID = objectID;
        }
        if (historyID != APIWSMConstants.APIINVALID_ID)
        {
            s_currentHistoryIDinitialized = true;
            s_currentHistoryID = historyID;
        }
        if (instanceID != APIWSMConstants.APIINVALID_ID)
        {
            s_currentInstanceIDinitialized = true;
            s_currentInstanceID = instanceID;
        }
    }
    /// <summary>
    /// Returns the group name only for a history referenced by a group, and an empty string
    /// otherwise.
    /// </summary>
    public static string HistoryName(ulong historyID)
    {
        string groupName = "";
        if (Utils.IsWSMHistoryAGroupReferencedHistory(historyID))
        {
            groupName = ErrorUtils.groupName(historyID);
        }
        return groupName;
    }
    static private string logID(ulong historyID) // format is "Group:name"
    {
       return HistoryName(historyID);
    }
    /// <summary>
    /// Returns an empty string only when all three ids are invalid; instanceID takes part in
    /// nothing else. Otherwise it writes "Group=" and the group name, then the object name after
    /// delim if one is found.
    /// </summary>
    static private string logID(ulong historyID, ulong instanceID, ulong objectID, string delim = " ") // format is "Group:name<delim>ObjectName:value"
    {
        if ((historyID == APIWSMConstants.APIINVALID_ID) && (instanceID == APIWSMConstants.APIINVALID_ID) && (objectID == APIWSMConstants.APIINVALID_ID))
            return "";
        string objName = "";
        WSMAPI.APIGetObjectNameReadOnly(historyID, objectID, out objName);
        return "Group=" + logID(historyID) + ((objName.Length == 0) ? "" : (delim + "ObjectName=" + objName));
    }
    static private string errID(ulong historyID, ulong instanceID, ulong objectID) // format is "Group:name<newLine>ObjectName:value"
    {
        return logID(historyID, instanceID, objectID, "\n");
    }
    /// <summary>
    /// Full log prefix: each id follows its label, with invalid ids left blank. The group name here
    /// has no "Group=" label.
    /// </summary>
    static private string logID(ulong historyID, ulong instanceID, ulong objectID, ulong faceID, ulong coedgeID, ulong edgeID, ulong loopID)// all info
    {
        string objName = "<unknown>";
        WSMAPI.APIGetObjectNameReadOnly(historyID, objectID, out objName);
        string id = logID(historyID) +
                    " ObjectName=" + objName +
                    " HistoryId=" + ((historyID == APIWSMConstants.APIINVALID_ID) ? "" : historyID.ToString()) +
                    " InstanceId=" + ((instanceID == APIWSMConstants.APIINVALID_ID) ? "" : instanceID.ToString()) +
                    " ObjectId=" + ((objectID == APIWSMConstants.APIINVALID_ID) ? "" : objectID.ToString()) +
                    " FaceId=" + ((faceID == APIWSMConstants.APIINVALID_ID) ? "" : faceID.ToString()) +
                    " CoedgeId=" + ((coedgeID == APIWSMConstants.APIINVALID_ID) ? "" : coedgeID.ToString()) +
                    " EdgeId=" + ((edgeID == APIWSMConstants.APIINVALID_ID) ? "" : edgeID.ToString()) +
                    " LoopId=" + ((loopID == APIWSMConstants.APIINVALID_ID) ? "" : loopID.ToString());
        return id;
    }
    /// <summary>
    /// Pinned ids from setOriginalIDs replace the given history, instance and object ids, both in
    /// the log line and in the key the error is stored under. Face, coedge, edge and loop ids
    /// always pass through unchanged.
    /// </summary>
    public static void logError(StreamWriter logger, String errorMessage, String customerMessage, ulong historyID, ulong instanceID, ulong objectID, ulong faceID, ulong coedgeID, ulong edgeID, ulong loopID)
    {
        if (s_currentHistoryIDinitialized)
            historyID = s_currentHistoryID;
        if (s_currentInstanceIDinitialized)
            instanceID = s_currentInstanceID;
        if (s_currentObjectIDinitialized)
            objectID = s_currentObjectID;
        Utils.log(logger, "(" + logID(historyID, instanceID, objectID, faceID, coedgeID, edgeID, loopID) + "): " + errorMessage, false);
        addError(errorMessage, customerMessage, historyID, instanceID, objectID, faceID, coedgeID, edgeID, loopID);
        return;
    }
    public static void logError(StreamWriter logger, String errorMessage, String customerMessage, ulong historyID, ulong instanceID, ulong objectID)
    {
        logError(logger, errorMessage, customerMessage, historyID, instanceID, objectID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID);
    }
    /// <summary>
    /// The shorter overloads fill the missing ids with APIINVALID_ID. With nothing pinned, such
    /// errors share the all-invalid key, whose reported name is empty.
    /// </summary>
    public static void logError(StreamWriter logger, String errorMessage, String customerMessage)
    {
        logError(logger, errorMessage, customerMessage, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID);
    }
    public static void logError(StreamWriter logger, String errorMessage, String customerMessage, ulong historyID)
    {
        logError(logger, errorMessage, customerMessage, historyID, APIWSMConstants.APIINVALID_ID, APIWSMConstants.APIINVALID_ID);
    }
    public static string groupName(ulong historyID)
    {
        return WSMUtilsAPI.GetGroupHistoryName(historyID);
    }
    /// <summary>
    /// Clears all earlier errors, records this one, and ends the current operation by throwing. The
    /// exception text joins both messages with "|", so "bad face" and "Could not convert" give "bad
    /// face|Could not convert".
    /// </summary>
    public static void abortOperation(StreamWriter logger, String errorMessage, String customerMessage)
    {
        initializeErrorReporting();
        logError(logger, errorMessage, customerMessage);
        // don't want to ever create an external dialog (cause it'll show up on FormItInstaller) 
        throw new Exception(errorMessage + "|" + customerMessage);
    }
}

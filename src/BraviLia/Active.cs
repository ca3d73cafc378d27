/*
 * Sends messages to the MicroStation message center at info, warning or error priority, optionally
 * logging them, and draws debug lines into the active model. Every method is static and goes
 * through SignsApp.microstation, so that object must be set before any call.
 */
namespace BraviLia
{
    using Bentley.Interop.MicroStationDGN;
    using Bentley.MstnPlatformNET;
    using Bentley.MstnPlatformNET.InteropServices;

    public class Active
    {
        public static void InfoMessage(string message)
        {
            // Passes false, so a plain info message reaches the message center but not the log.
            InfoMessage(message, false);
        }

        public static void InfoMessage(string message, bool addToLogFile)
        {
            SignsApp.microstation.MessageCenter.AddMessage(message, "", MsdMessageCenterPriority.msdMessageCenterPriorityInfo, false);
            if (addToLogFile == true)
            {
                Common.LogUtility.Log(message);
            }
        }

        /// <summary>
        /// A critical problem opens an alert box from the message center and is logged.
        /// </summary>
        public static void CriticalNotificationBox(string message)
        {
            // The final true asks the message center to open its alert box; the info and warning
            // calls pass false.
            SignsApp.microstation.MessageCenter.AddMessage(message, "", MsdMessageCenterPriority.msdMessageCenterPriorityError, true);
            Common.LogUtility.LogError(message);
        }

        public static void AlertMessage(string message)
        {
            SignsApp.microstation.MessageCenter.AddMessage(message, "", MsdMessageCenterPriority.msdMessageCenterPriorityWarning, false);
        }

        public static void PointDebug(int color, int lineweight, Point3d sp)
        {
            // A line from sp to sp has zero length, so it shows only as a dot of the given colour
            // and weight at that point.
            LineElement line = SignsApp.microstation.CreateLineElement2(null, sp, sp);
            line.Color = color;
            line.LineWeight = lineweight;
            SignsApp.microstation.ActiveModelReference.AddElement(line);
            line.Redraw(MsdDrawingMode.msdDrawingModeNormal);
            line.Rewrite();
        }

        public static void PointToPointDebug(int color, int lineweight, Point3d sp, Point3d ep)
        {
            LineElement line = SignsApp.microstation.CreateLineElement2(null, sp, ep);
            line.Color = color;
            line.LineWeight = lineweight;
            SignsApp.microstation.ActiveModelReference.AddElement(line);
            line.Redraw(MsdDrawingMode.msdDrawingModeNormal);
        }

        /// <summary>
        /// msgFrom names the caller; left empty, the text shows "::::[]".
        /// </summary>
        public static void PWErrorMessages(string msgFrom = "")
        {
            string strPWErrorInfo = pwbridge.net.PwBridge.ErrorMessage();
            // The same text goes to the console, the log and the message center; InfoMessage is
            // called without logging, so the text is logged only once.
            System.Console.WriteLine("::::[" + msgFrom + "] pwErrorInfo " + strPWErrorInfo + " []::::");
            Common.LogUtility.Log("::::[" + msgFrom + "] pwErrorInfo " + strPWErrorInfo + " []::::");
            Active.InfoMessage("::::[" + msgFrom + "] pwErrorInfo " + strPWErrorInfo + " []::::");
        }
    }
}

/*
 * Writes diagnostic text to the console, and optionally to a loopback UDP port as ASCII datagrams,
 * after filtering it by a numeric run level and by component. Event text goes to a Windows event
 * log when one is assigned. All state is static and shared across the process: the run level, the
 * event log, the UDP client, its port, and the list of accepted components. Callers can change
 * RunLevel, EventLog, UDPPort and EnableUDPPort at any time, and each LogMessage call reads them
 * as it runs. LogEvent either falls back to LogMessage or adds LogMessage output under the EVENT
 * component.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Security;
using System.Net;
using System.Net.Sockets;
using System.Collections;

namespace ProxyLog
{
    public static class DebugLogging
    {
        #region LoggingComponent Enums

        public enum LoggingComponent
        {
            STARTUP,
            SYSTEM,
            COMMUNICATIONS,
            PROTOCOL,
            PACKET_HANDLING,
            DATA,
            EVENT,
            EVENTHANDLERS
        }
        #endregion

        #region Private Member Variables

        /// <summary>
        /// A message passes only when its own level is at or below this value; the default of 3
        /// equals the level used by the two-argument LogMessage.
        /// </summary>
        private static int intRunLevel = 3;
        private static EventLog objEventLog = null;

        private static UdpClient udpDebugOutput = null;
        private static int intUDPPort = 60000;
        /// <summary>
        /// These are the components whose messages may pass; the static constructor adds all eight,
        /// so by default only the run level filters output.
        /// </summary>
        private static ArrayList alAcceptMessageList = new ArrayList();

        #endregion
        #region Constructor
        static DebugLogging()
        {
            alAcceptMessageList.Add(LoggingComponent.COMMUNICATIONS);
            alAcceptMessageList.Add(LoggingComponent.DATA);
            alAcceptMessageList.Add(LoggingComponent.EVENT);
            alAcceptMessageList.Add(LoggingComponent.EVENTHANDLERS);
            alAcceptMessageList.Add(LoggingComponent.PACKET_HANDLING);
            alAcceptMessageList.Add(LoggingComponent.PROTOCOL);
            alAcceptMessageList.Add(LoggingComponent.STARTUP);
            alAcceptMessageList.Add(LoggingComponent.SYSTEM);
        }
        #endregion
        #region Public Properties

        public static bool EnableUDPPort
        {
            get
            {
                return (udpDebugOutput != null);
            }
            set
            {
                // Enabling when already enabled, or disabling when already disabled, does nothing,
                // so at most one UdpClient exists; disabling closes it and clears the field, so
                // the next enable creates a fresh client.
                if ((value == true)&&(udpDebugOutput == null))
                    udpDebugOutput = new UdpClient();
                else if ((value == false) && (udpDebugOutput != null))
                {
                    udpDebugOutput.Close();
                    udpDebugOutput = null;
                }
            }
        }
        public static int UDPPort
        {
            get
            {
                return intUDPPort;
            }
            set
            {
                intUDPPort = value;
            }
        }
        public static EventLog EventLog
        {
            get
            {
                return objEventLog;
            }
            set
            {
                objEventLog = value;
            }
        }
        public static int RunLevel
        {
            get
            {
                return intRunLevel;
            }
            set
            {
                intRunLevel = value;
            }
        }
        #endregion

        #region Public Methods

        public static void LogMessage(string Message, LoggingComponent component)
        {
            LogMessage(Message, 3, component);
        }
        public static void LogMessage(string Message, int runlevel, LoggingComponent component)
        {
            // Example: with RunLevel 3, a call at level 2 or 3 is written and a call at level 4 is
            // dropped, whatever its component.
            if ((RunLevel >= runlevel) && (alAcceptMessageList.Contains(component)))
            {
                string msg = component.ToString() + " --- " + Message;
                Console.WriteLine(msg);
                if (udpDebugOutput != null)
                {
                    Byte [] output = Encoding.ASCII.GetBytes(msg);
                    udpDebugOutput.Send(output, output.Length, new IPEndPoint(IPAddress.Loopback, intUDPPort));
                }
            }
        }
        public static void LogEvent(string Message)
        {
            // Any exception from the event log or from LogMessage is caught and discarded, so this
            // method does not throw to its caller.
            try
            {
                if (objEventLog != null)
                {
                    objEventLog.WriteEntry(Message);
                }
                else
                {
                    LogMessage(Message, LoggingComponent.EVENT);
                }
            }
            catch (Exception) { }
        }
        public static void LogEvent(string Message, EventLogEntryType type)
        {
            try
            {
                if (objEventLog != null)
                {
                    objEventLog.WriteEntry(Message,type);
                }
                // Unlike the one-argument overload, this writes console and UDP output whether or
                // not an event log is set; if WriteEntry throws, this line is skipped.
                LogMessage(Message, LoggingComponent.EVENT);
            }
            catch (Exception) { }
        }
        #endregion
    }
}

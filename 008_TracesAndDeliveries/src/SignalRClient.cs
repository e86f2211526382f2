/*
 * Sends one action message to a SignalR hub and keeps a plain-text trace log in the user's temp
 * folder. SendAction opens a hub connection tagged with the client id and serializes a
 * SignalRMessage to JSON. It invokes the hub method "toServer" and stops the connection. Every
 * step logs through writeToLogFile and swallows its own errors.
 */
using System;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.AspNet.SignalR.Client.Http;

namespace TracesAndDeliveries
{
    public static class SignalRClient
    {
        /// <summary>
        /// Returns true on every path, including an empty server address and every caught error, so
        /// the result does not indicate delivery.
        /// </summary>
        public static bool SendAction(string lsSignalRServer, string lsClientId, SignalRMessage loMessage)
        {
            writeToLogFile("sending to " + loMessage.ToComputerId);
            writeToLogFile("signalrserver is " + lsSignalRServer);
            writeToLogFile("message: "+loMessage.Action);
            

            // An empty server string skips the connection and only the three log lines are
            // written.
            if (lsSignalRServer != "")
            {
                try
                {
					// The second argument is the query string, so the hub sees the client id as
					// "clientID=...".
					var hubConnection = new HubConnection( lsSignalRServer,"clientID=" +  lsClientId );
                    IHubProxy fentatiaHubProxy = hubConnection.CreateHubProxy("fentatiaHub");

                    // Wait blocks until the start attempt completes; a faulted start is only
                    // logged, and the code still goes on to serialize and invoke.
                    hubConnection.Start().ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            writeToLogFile("There was an error opening the connection:" + task.Exception.GetBaseException());
                        }
                    }).Wait();

                    hubConnection.StateChanged += connectionStateChanged;

                    string messageSerialized = "";
                    try
                    {
                        System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                        System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(memoryStream);
                        // Null properties are omitted, and the converter writes SendDate as a
                        // JavaScript Date constructor instead of an ISO string.
                        Newtonsoft.Json.JsonSerializer jsonSerializer = new Newtonsoft.Json.JsonSerializer { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore };
    
                        jsonSerializer.Converters.Add(new Newtonsoft.Json.Converters.JavaScriptDateTimeConverter());
                        jsonSerializer.Serialize(streamWriter, loMessage);
                        streamWriter.Flush();
                        memoryStream.Position = 0;
                        // If serialization throws, messageSerialized stays empty and that empty
                        // text is still sent below.
                        messageSerialized = new System.IO.StreamReader(memoryStream).ReadToEnd();
                    }
                    catch(Exception ex) 
                    {
                        writeToLogFile(ex.Message); 
                    }

                    
                    // Sends the client id and the JSON text as two separate arguments; the
                    // returned task is not awaited before Stop is called.
                    fentatiaHubProxy.Invoke<string>("toServer", lsClientId, messageSerialized);
                    hubConnection.Stop();
                }
                catch (Exception ex) { writeToLogFile("error: " + ex.Message); }
            }
           
            return true;
        }
        static void connectionStateChanged(StateChange state)
        {
        }

        /// <summary>
        /// Log a Message
        /// </summary>
        public static void writeToLogFile(string logMessage)
        {
            
            string logMessage0 = string.Empty;
            // The log path expands %temp% each call, so it follows the current user's temp folder.
            // The file is created when absent and appended to otherwise. A write failure is
            // ignored and the message is lost.
            string LogFile0 = System.Environment.ExpandEnvironmentVariables("%temp%\\signalrclient.log");
            // DateTime.Now is formatted with the current culture, so the timestamp layout depends
            // on regional settings.
            logMessage0 = string.Format("{0}: {1}", DateTime.Now, logMessage);
            try
            {
                System.IO.StreamWriter streWriter;
                if (!System.IO.File.Exists(LogFile0))
                {
                    streWriter = new System.IO.StreamWriter(LogFile0);
                }
                else
                    streWriter = System.IO.File.AppendText(LogFile0);

                streWriter.WriteLine(logMessage0);
                streWriter.Close();
            }
            catch { }
        }
    }
    /// <summary>
    /// The payload carried by SendAction. Every string defaults to "" and SendDate to the
    /// construction time, so only values set explicitly to null are dropped from the JSON.
    /// </summary>
    public class SignalRMessage
    {
        private string lsFromComputerId="";
        public string FromComputerId { get { return lsFromComputerId; } set { lsFromComputerId = value; } }

        private string lsToComputerId = "";
        public string ToComputerId { get { return lsToComputerId; } set { lsToComputerId = value; } }

        private DateTime ldSendDate = DateTime.Now;
        public DateTime SendDate { get { return ldSendDate; } set { ldSendDate = value; } }

        private string lsAction = "";
        public string Action { get { return lsAction; } set { lsAction = value; } }

        private string lsParameter0 = "";
        public string Parameter0 { get { return lsParameter0; } set { lsParameter0 = value; } }

        private string lsParameter1 = "";
        public string Parameter1 { get { return lsParameter1; } set { lsParameter1 = value; } }

        private string lsParameter2 = "";
        public string Parameter2 { get { return lsParameter2; } set { lsParameter2 = value; } }

        private string lsParameter3 = "";
        public string Parameter3 { get { return lsParameter3; } set { lsParameter3 = value; } }

        private string lsParameter4 = "";
        public string Parameter4 { get { return lsParameter4; } set { lsParameter4 = value; } }


    }
}

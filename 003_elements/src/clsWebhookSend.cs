using WelraNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Text;

namespace elements
{
    // To be used with webhook microservice
    public class clsWebhookSend
    {
        //used to format, send messages externally (outside of webapp)
        public static void SendMessage(string url, string cmd, Object dataObj, string key)
        {
            //format object into message, post json message to webhook
            //add cmd to object and cast back to dynamic
            JObject obj_with_cmd = new JObject();
            // The fields are added in this order, so the JSON always starts with cmd, then key,
            // then data.
            obj_with_cmd.Add("cmd", cmd);
            obj_with_cmd.Add("key", key);
            obj_with_cmd.Add("data", (dynamic)dataObj);
            dynamic message = obj_with_cmd;

            //serialize dynamic type
            string json = message.ToString(Newtonsoft.Json.Formatting.None);

            // The key is masked on a copy, so the real key never reaches the log.
            JObject logObj = (JObject)obj_with_cmd.DeepClone();
            logObj["key"] = "***";
            writeToLogFile("webhookRequest\n   url: " + url + "\n   json: " + logObj.ToString(Newtonsoft.Json.Formatting.None));

            try
            {
                using (var client = new HttpClient())
                {
                    // This blocks the calling thread until the POST completes.
                    var result = client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the caller never learns the send failed.
                writeToLogFile("webhookSend ERROR catch: " + e.ToString());
            }
        }

        public static void writeToLogFile(string logMessage)
        {
            ClueLog.log(logMessage, ClueLogLevel._2_INFO, @"%temp%\webhook.log", "", false);
        }
    }

}

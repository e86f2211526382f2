/*
 * Sends a feedback entry to a remote JSON endpoint in a single POST and returns the number the
 * service assigns to it. SendFeedback builds a nested command object and writes it to the request
 * body. It then reads the whole reply, logs both the request and the reply, and takes
 * data.ticketnumber from the parsed reply. Any failure along the way yields an empty string
 * instead of an exception.
 */
using System;

using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Net.Http;

using System.Net.Http.Headers;
using elements;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Returns "" when the request, the response or the parsing fails, so callers must treat an
        /// empty result as meaning no entry was created.
        /// </summary>
        public static string SendFeedback(string lsClientId, string lsUserId, string lsOwnerLogin, string lsOwnerPhone, string lsReferenceNumber, int liPriority, string lsDescription)
        {
            writeToLogFile("sendfeedback ownerlogin: " + lsOwnerLogin);
            writeToLogFile("sendfeedback description: " + lsDescription);
            dynamic o = new System.Dynamic.ExpandoObject();
            string result = "";

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://tickets.example/fragments2/aspwebforms/shared/interface/jsonbusiness.aspx");

                httpWebRequest.ContentType = "text/json";
                httpWebRequest.Method = "POST";

                dynamic a = new JObject();
                a.cmd = "ticketAddOrModify";

                dynamic b = new JObject();
                b.userid = lsUserId;
                b.ownerlogin = lsOwnerLogin;
                b.language = "english";
                b.clientid = "CLIENT_ID_PLACEHOLDER";
                // A new GUID is made on every call, so repeating a call with the same arguments
                // still sends a different id each time.
                b.ticketid = Guid.NewGuid().ToString();
                b.priority = liPriority;
                b.targettype = "shop";
                b.ownerphone = lsOwnerPhone;
                b.referencenumber = lsReferenceNumber;
                b.app = "restapi";


                b.description = lsDescription;
                // Nesting the fields under data beside cmd gives a body shaped like
                // {"cmd":"ticketAddOrModify","data":{...}}.
                a.data = b;

                string json = a.ToString(Newtonsoft.Json.Formatting.None);
                writeToLogFile("jsonRequest:" + json);

                // Disposing the writer flushes and closes the request stream, which has to happen
                // before GetResponse sends the request.
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(json);
                }

                string text;

                // GetResponse throws on a non-success HTTP status, and the outer empty catch turns
                // that into "".
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    text = streamReader.ReadToEnd().ToString();

                }


                writeToLogFile(text);


                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.Formatting = Newtonsoft.Json.Formatting.Indented;

                try
                {
                    o = JsonConvert.DeserializeObject(text, settings);

                    // If the reply lacks data or ticketnumber, this dynamic access throws; the
                    // error is logged and result stays "".
                    result = o.data.ticketnumber.ToString();
                }
                catch (Exception e)
                {
                    writeToLogFile("getJsonObj error: " + e.Message);
                }

            }
            catch
            {
            }


            return result;
        }

    }
}

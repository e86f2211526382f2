using System;
using System.Collections.Generic;
using System.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace elements
{
    // The members that the other clsMSGraphAPI files use but that none of them held: the token
    // and cache state, the Graph request, the wait for Azure storage and the Intune file encryption.
    public partial class clsMSGraphAPI
    {
        // Base addresses of Microsoft's sign-in and Graph servers. The appSettings keys
        // MSGraphLoginBaseUrl and MSGraphBaseUrl (or a caller setting these fields) point them
        // elsewhere; every Graph address in the code is given with the real base.
        public static string csLoginBaseUrl = ConfigurationManager.AppSettings["MSGraphLoginBaseUrl"] ?? "https://login.microsoftonline.com";
        public static string csGraphBaseUrl = ConfigurationManager.AppSettings["MSGraphBaseUrl"] ?? "https://graph.microsoft.com";

        static string gl_clientIdLibrary = "";
        static string gl_clientSecretLibrary = "";
        static string gl_AccessTokenLibrary = "";
        static string gl_Tenant = "";
        static string csCacheFolder = "";

        // Percent of the running upload, -1 when none runs.
        public static int gi_UploadProgress = -1;

        /// <summary>
        /// Sends one request to Graph with the current access token and returns the JSON answer
        /// (an empty dictionary for an empty answer or an empty address, such as a missing next
        /// page). GET answers are kept in the cache folder unless the type is direct; with cached,
        /// a failed GET returns the kept answer instead.
        /// </summary>
        public static Dictionary<string, dynamic> msgraph_request(string url, string verb, string body, FetchDataType fetchdatatype = FetchDataType.cached)
        {
            if (url == "")
            {
                return new Dictionary<string, dynamic>();
            }
            if (url.StartsWith("https://graph.microsoft.com"))
            {
                url = csGraphBaseUrl + url.Substring("https://graph.microsoft.com".Length);
            }
            string lsCacheFile = "";
            if (verb == "GET" && csCacheFolder != "" && fetchdatatype != FetchDataType.direct)
            {
                using (MD5 md5 = MD5.Create())
                {
                    lsCacheFile = Path.Combine(csCacheFolder, "request_" + BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", ""));
                }
            }
            writeToLogFile("msgraph_request " + verb + " " + url);

            string lsResponse;
            try
            {
                WebClient client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.Headers["Authorization"] = "Bearer " + gl_AccessTokenLibrary;
                client.Headers["Content-type"] = "application/json";
                // Graph answers $search on users and groups only with this header.
                client.Headers["ConsistencyLevel"] = "eventual";
                lsResponse = verb == "GET" ? client.DownloadString(url) : client.UploadString(url, verb, body);
                if (lsCacheFile != "")
                {
                    File.WriteAllText(lsCacheFile, lsResponse);
                }
            }
            catch (WebException ex)
            {
                writeToLogFile("msgraph_request error: " + ex.Message);
                if (ex.Response != null)
                {
                    writeToLogFile(new StreamReader(ex.Response.GetResponseStream()).ReadToEnd());
                }
                if (fetchdatatype != FetchDataType.cached || lsCacheFile == "" || !File.Exists(lsCacheFile))
                {
                    throw;
                }
                writeToLogFile("msgraph_request answers from " + lsCacheFile);
                lsResponse = File.ReadAllText(lsCacheFile);
            }
            return JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(lsResponse) ?? new Dictionary<string, dynamic>();
        }

        /// <summary>
        /// Reads the content file at lsFileUri until its uploadState is lsState and returns it.
        /// Throws when the state ends in "Failed" or is not reached within 10 minutes.
        /// </summary>
        static Dictionary<string, dynamic> azureWait(string lsFileUri, string lsState)
        {
            for (int i = 0; i < 600; i++)
            {
                Dictionary<string, dynamic> loFile = msgraph_request(lsFileUri, "GET", "{}", FetchDataType.direct);
                string lsUploadState = loFile["uploadState"].ToString();
                writeToLogFile("uploadState is " + lsUploadState);
                if (lsUploadState == lsState)
                {
                    return loFile;
                }
                if (lsUploadState.EndsWith("Failed"))
                {
                    throw new Exception("azureWait: " + lsFileUri + " is " + lsUploadState);
                }
                System.Threading.Thread.Sleep(1000);
            }
            throw new TimeoutException("azureWait: " + lsFileUri + " did not reach " + lsState);
        }

        /// <summary>
        /// Encrypts lsSourceFile into lsTargetFile as Intune expects app content: a 32 byte
        /// HMAC-SHA256, the 16 byte IV, then the AES-256-CBC cipher text. The HMAC covers IV and
        /// cipher text. Returns the fileEncryptionInfo fields.
        /// </summary>
        static Dictionary<string, string> encryptFile(string lsSourceFile, string lsTargetFile)
        {
            byte[] loKey;
            byte[] loIV;
            byte[] loMacKey = new byte[32];
            byte[] loMac;
            byte[] loDigest;
            using (Aes loAes = Aes.Create())
            {
                loAes.KeySize = 256;
                loAes.GenerateKey();
                loAes.GenerateIV();
                loKey = loAes.Key;
                loIV = loAes.IV;
                using (FileStream loTarget = File.Create(lsTargetFile))
                {
                    loTarget.Write(new byte[32], 0, 32);
                    loTarget.Write(loIV, 0, loIV.Length);
                    using (CryptoStream loCrypto = new CryptoStream(loTarget, loAes.CreateEncryptor(), CryptoStreamMode.Write))
                    using (FileStream loSource = File.OpenRead(lsSourceFile))
                    {
                        loSource.CopyTo(loCrypto);
                    }
                }
            }
            using (RandomNumberGenerator loRandom = RandomNumberGenerator.Create())
            {
                loRandom.GetBytes(loMacKey);
            }
            using (FileStream loTarget = File.Open(lsTargetFile, FileMode.Open, FileAccess.ReadWrite))
            using (HMACSHA256 loHmac = new HMACSHA256(loMacKey))
            {
                loTarget.Seek(32, SeekOrigin.Begin);
                loMac = loHmac.ComputeHash(loTarget);
                loTarget.Seek(0, SeekOrigin.Begin);
                loTarget.Write(loMac, 0, loMac.Length);
            }
            using (SHA256 loSha = SHA256.Create())
            using (FileStream loSource = File.OpenRead(lsSourceFile))
            {
                loDigest = loSha.ComputeHash(loSource);
            }
            return new Dictionary<string, string>()
            {
                { "encryptionKey", Convert.ToBase64String(loKey) },
                { "macKey", Convert.ToBase64String(loMacKey) },
                { "initializationVector", Convert.ToBase64String(loIV) },
                { "mac", Convert.ToBase64String(loMac) },
                { "profileIdentifier", "ProfileVersion1" },
                { "fileDigest", Convert.ToBase64String(loDigest) },
                { "fileDigestAlgorithm", "SHA256" }
            };
        }

        static string FirstLetterToLowerCase(string lsValue)
        {
            if (string.IsNullOrEmpty(lsValue))
            {
                return lsValue;
            }
            return char.ToLower(lsValue[0]) + lsValue.Substring(1);
        }

        // Writes loObject as indented JSON to the log; the colour is meant for a console and has
        // no use in the log file.
        static void prettyPrintJson(object loObject, string lsColor = "white")
        {
            writeToLogFile(JsonConvert.SerializeObject(loObject, Newtonsoft.Json.Formatting.Indented), true);
        }

        // Reads the access token; its payload is only Base64 and needs no key.
        static JwtSecurityToken decryptToken(string lsToken)
        {
            return new JwtSecurityTokenHandler().ReadJwtToken(lsToken);
        }
    }
}

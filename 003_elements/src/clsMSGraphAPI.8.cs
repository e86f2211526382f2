/*
 * Packages a Win32 installer folder into an encrypted .intunewin with an embedded packaging tool,
 * registers it as a Win32 line-of-business app through Microsoft Graph, and uploads the encrypted
 * payload to Azure Storage in blocks. Metadata comes from the package's deploy.xml and from
 * Detection.xml inside the generated archive, and the app, content version and file IDs returned
 * by Graph build each following request URL. The steps must run in order: create app, create
 * content version, create file, wait for the storage URI, upload blocks, commit the block list,
 * commit the file, then patch the app with the committed version. Smaller helpers patch one app
 * field or delete apps by ID or by a release ID found in their notes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

namespace elements
{
    public partial class clsMSGraphAPI
    {

        /// <summary>
        /// Expects sourceDir to hold package\deploy.xml, package\deliveries_setup.exe and logo.png.
        /// Returns "OK" only if no step threw; a failed block PUT is logged and does not stop the
        /// run.
        /// </summary>
        public static string msgraph_uploadApp(string sourceDir, string displayName, string description, string internalFileName)
        {
            writeToLogFile("uploadApp sourceDir:" + sourceDir);
            #region IntuneWinAppUtil.exe
            /// lets extract the Tool IntuneWinAppUtil.exe from embedded resources
            /// id like to put the .exe directly into the Executing Assembly to avoid looking to much like a malware just writing to the TEMP dir...
            /// ...but this feature is not available, so we use the TEMP dir

            string AssemblyPath = AppDomain.CurrentDomain.BaseDirectory; // the Executing Assembly is the .dll, but we need the location of the ElementsAdminEXE.exe


            // A null internalFileName is not defaulted, only the empty string.
            if (internalFileName == "") internalFileName = "IntunePackage.intunewin"; // default the findal file name of the WIN32 App to "IntunePackage.intunewin"


            // The tool is copied out of the manifest resource to the temp folder, run, and deleted
            // once the process has exited.
            var AssemblyPath2 = System.IO.Path.GetTempPath() + "IntuneWinAppUtil.exe";
            System.IO.Stream strmRead = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(@"intuneUpload.IntuneWinAppUtil.exe");
            FileStream strmWrite = File.Create(AssemblyPath2);
            strmRead.CopyTo(strmWrite);
            strmWrite.Close();
            #endregion



            // get the installer executable (deliveries_setup.exe)

            // get the deploy.xml file from the package folder
            // lazy solution .... just execute IntuneWinAppUtil.exe to build the .intunewin, then read the TEMP-App-Info from within the .intunewin... 
            // ...because some fields required for creating the new App are already in the "Detection.xml" file inside the .intunewin file
            // this will create a .intunewin file from the deliveries_setup.exe
            ProcessStartInfo psi = new ProcessStartInfo(AssemblyPath2);
            psi.WorkingDirectory = AssemblyPath;
            // -c is the content folder, -s the setup file and -o the output folder; because -o is
            // sourceDir, the tool writes deliveries_setup.intunewin there, which is the path
            // opened below.
            psi.Arguments = "-c \"" + sourceDir + @"\package\"+ @""" -s """ + sourceDir + @"\package\deliveries_setup.exe"" -o """ + sourceDir + @"""";

            writeToLogFile("create .intunewin:");
            writeToLogFile("IntuneWinAppUtil.exe " + psi.Arguments );
            // WaitForExit keeps the archive from being opened before the tool has finished writing
            // it.
            Process.Start(psi).WaitForExit();
            File.Delete(AssemblyPath2);

            // open "deliveries_setup.intunewin" as Zip and read the Detection.xml inside the folder IntuneWinPackage/Metadata
            writeToLogFile("open 'deliveries_setup.intunewin' as zip to get 'Detection.xml' and stream to 'IntunePackage.intunewin'"); // get Detection.xml from deliveries_setup.intunewin
            // The outer archive stays open for the rest of the method: it supplies Detection.xml,
            // the encrypted size and the upload stream.
            var DeliveriesIntuneWin = new ZipArchive(File.OpenRead(sourceDir + @"\deliveries_setup.intunewin"), ZipArchiveMode.Read, false);
            XmlDocument Detection = new XmlDocument();
            Detection.Load(DeliveriesIntuneWin.GetEntry(@"IntuneWinPackage/Metadata/Detection.xml").Open());


            // lets read the deploy.xml
            writeToLogFile("read app info from " + sourceDir + @"\package\deploy.xml"); // load deploy.xml
            XmlDocument deployXML = new XmlDocument();
            deployXML.Load(sourceDir + @"\package\deploy.xml");

            // Each lookup throws NullReferenceException if its element is missing, and that
            // happens before any Graph request is sent.
            string manufacturer = deployXML.SelectSingleNode("/deploy/metadata/manufacturer").InnerText;
            string productname = deployXML.SelectSingleNode("/deploy/metadata/productname").InnerText;
            string releaseversion = deployXML.SelectSingleNode("/deploy/metadata/releaseversion").InnerText;
            string productcode = deployXML.SelectSingleNode("/deploy/metadata/productcode").InnerText;

            // read logo
            writeToLogFile("read " + sourceDir + @"\logo.png");
            var logo = System.IO.File.ReadAllBytes(sourceDir + @"\logo.png");
            
            #region create new mobile app
            // Doubled braces become literal JSON braces; the interpolated values go in unescaped,
            // so a double quote in them would end the JSON string. In keyPath the verbatim \\
            // yields two characters, which JSON reads as one backslash before the product code.
            string fileWIN32 = $@"{{
                    ""@odata.type"" : ""#microsoft.graph.win32LobApp"",
                    ""msiInformation"" : null,
                    ""minimumSupportedOperatingSystem"" : {{""v10_1607"":true}},
                    ""fileName"" : ""{internalFileName}"",

                    ""developer"" : """",
                    ""publisher"" : ""{manufacturer}"",
                    ""displayName"" : ""{productname} {releaseversion}"",
                    ""displayVersion"" : ""{releaseversion}"",
	                ""description"" : ""{productname} {releaseversion}"",
                    ""owner"" : """",
                    ""notes"" : """",

                    ""informationUrl"" : null,
                    ""privacyInformationUrl"" : null,
                    ""setupFilePath"" : ""deliveries_setup.exe"",
                    ""installExperience"" : {{""runAsAccount"":""system""}},
                    ""installCommandLine"" : ""deliveries_setup.exe type=i"",
                    ""uninstallCommandLine"" : ""deliveries_setup.exe type=x"",

                    ""runAs32bit"" : false,
                    ""isFeatured"" : false,

                    ""largeIcon"" : {{""type"":""image/png"", ""value"":""{Convert.ToBase64String(logo)}""}},

                    ""detectionRules"" : [
                        {{
                            ""valueName"":"""",
                            ""@odata.type"":""#microsoft.graph.win32LobAppRegistryDetection"",
                            ""keyPath"":""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{productcode}"",
                            ""detectionType"":""exists"",
                            ""operator"":""notConfigured"",
                            ""detectionValue"":"""",
                            ""check32BitOn64System"":""True""
                        }}
                    ],

                    ""returnCodes"" : [
                        {{""returnCode"":0, ""type"":""success""}},
                        {{""returnCode"":1707, ""type"":""success""}},
                        {{""returnCode"":3010, ""type"":""softReboot""}},
                        {{""returnCode"":1641, ""type"":""hardReboot""}},
                        {{""returnCode"":1618, ""type"":""retry""}}
                    ]
                }}";
            // Collapses the template to one line: newlines go and each pair of spaces goes, so an
            // indent of 20 spaces disappears while 21 leaves one space; double spaces inside the
            // interpolated values are shortened too.
            fileWIN32 = fileWIN32.Replace(Environment.NewLine, "").Replace("  ", "");

            writeToLogFile("create new App in Intune");
            writeToLogFile(fileWIN32);
            // The response's "id" is the new app's ID and is part of every later URL.
            var result2 = msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps", "POST", fileWIN32, FetchDataType.cached);

            #endregion

            #region create new contentVersion        
            writeToLogFile("create new contentVersion");
            //
            //docu + sample: https://docs.microsoft.com/de-de/graph/api/intune-apps-mobileappcontent-create?view=graph-rest-beta
            string mobileAppId = result2["id"];
            // An empty JSON body is enough to create the content version; its "id" scopes the file
            // resource.
            var result = msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + mobileAppId + "/microsoft.graph.win32LobApp/contentVersions", "POST", "{}", FetchDataType.cached);
            string contentVersionId = result["id"];
            #endregion            

            #region create new file 
            writeToLogFile("create new file"); //Create a mobileAppContentFile resource for the file associated with the new version using the following API.


            // size is the unencrypted size recorded by the tool, and sizeEncrypted is the stored
            // length of the inner encrypted entry in the outer archive.
            string fileJSON = $@"{{ 
                ""@odata.type"" : ""#microsoft.graph.mobileAppContentFile"",
                ""name"" : ""{internalFileName}"",
                ""size"" : {Detection.SelectSingleNode("/ApplicationInfo/UnencryptedContentSize").InnerText},
                ""sizeEncrypted"" : {DeliveriesIntuneWin.GetEntry(@"IntuneWinPackage/Contents/IntunePackage.intunewin").CompressedLength.ToString()},
                ""isDependency"" : false,
                ""manifest"" : null,
            }}";

            fileJSON = fileJSON.Replace(Environment.NewLine, "").Replace("  ", "");

            // The file URL built from the three IDs is reused for the waits, for renewUpload and
            // for commit.
            result = msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + mobileAppId + "/microsoft.graph.win32LobApp/contentVersions/" + contentVersionId + "/files", "POST", fileJSON, FetchDataType.direct);
            string fileId = result["id"];
            string absoluteFileURLtoUpload = @"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + mobileAppId + "/microsoft.graph.win32LobApp/contentVersions/" + contentVersionId + "/files/" + fileId;

            #region    //Wait for Azure Storage Upload Request To Be Ready
            writeToLogFile("wait for Azure to create file");
            // The storage URI is read only after azureWait returns with
            // "azureStorageUriRequestSuccess"; the URI already carries a query string, which is
            // why block parameters are appended with "&".
            result = azureWait(absoluteFileURLtoUpload, "azureStorageUriRequestSuccess");
            string fileUploadURI = result["azureStorageUri"]; //AzureStorageUri
            #endregion

            #region    //Renew Azure Storage Upload Request upload after timeout
         // https://docs.microsoft.com/de-de/graph/api/intune-apps-mobileappcontentfile-renewupload?view=graph-rest-beta
         // A new SAS URI is provided after successfully calling renewUpload. 
         // Each SAS URI expires 15 minutes after it is created, and the file content must be uploaded to it within that window. 
            #endregion

            #endregion

            #region uploading encrypted .intunewin file
            writeToLogFile("read encryptionInfo from 'Detection.xml' in 'deliveries_setup.intunewin'");
            // Builds {"fileEncryptionInfo":{...}} from every child of EncryptionInfo, lowering the
            // first letter of each name and quoting every value as a string, so
            // <EncryptionKey>abc</EncryptionKey> becomes "encryptionKey":"abc".
            string encInfo = "{\"fileEncryptionInfo\":{";
            foreach (XmlNode subnode in Detection.SelectSingleNode("/ApplicationInfo/EncryptionInfo").ChildNodes) encInfo += "\"" + FirstLetterToLowerCase(subnode.Name) + "\":\"" + subnode.InnerText + "\",";
            // Without children the string ends with "{" and nothing is removed.
            if (encInfo.EndsWith(",")) encInfo = encInfo.Remove(encInfo.Length-1,1); // remove last ","
            // The two braces close the inner object and then the outer one.
            encInfo += "}}";

           
            // The inner entry is the encrypted payload that is uploaded; the reader disposes this
            // stream when the using block ends.
            Stream strmBlobToUpload = DeliveriesIntuneWin.GetEntry(@"IntuneWinPackage/Contents/IntunePackage.intunewin").Open();


            writeToLogFile("finally upload the file!!!");
            var httpClient = new System.Net.Http.HttpClient();
            // Each block ID is appended as a Latest element in upload order, and the final PUT
            // commits them in that order.
            string blockElements = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + "<BlockList>";
            using (var reader = new BinaryReader(strmBlobToUpload))
            {
                int blockSize = 6291456;    // 6MB = 6*1024*1024

                int counter = 0;
                var stopwatch = new Stopwatch();
                stopwatch.Start();
                // ReadBytes returns a shorter array at the end and an empty one after it, so a 15
                // MiB payload goes up as 6, 6 and 3 MiB blocks with counters 0, 1 and 2, and an
                // empty payload commits an empty list.
                byte[] buff = reader.ReadBytes(blockSize);
                while (buff.Length > 0)
                {

                    // The age check runs only before each block, so a block already being sent is
                    // never interrupted; after renewUpload, azureWait for
                    // "azureStorageUriRenewalSuccess" supplies the new URI and the timer restarts.
                    if (stopwatch.ElapsedMilliseconds > 420000)  // renew the upload URL after 7min ( > 7*60*1000)
                    {
                        // request the new upload url
                        writeToLogFile("upload 7min timeout: request new upload url");
                        result = msgraph_request(absoluteFileURLtoUpload + "/renewUpload", "POST", encInfo, FetchDataType.direct);

                        // wait for azure to create new upload url
                        writeToLogFile("wait for Azure to create new upload url");
                        result = azureWait(absoluteFileURLtoUpload, "azureStorageUriRenewalSuccess");
                        fileUploadURI = result["azureStorageUri"]; //AzureStorageUri renewed
                        
                        // restart timer
                        stopwatch.Restart();
                    }

                    // D4 pads the counter to four digits so every ID through block 9999 has the
                    // same length: block 7 becomes "0007" and then "MDAwNw==".
                    string base64ID = Convert.ToBase64String(Encoding.ASCII.GetBytes(counter.ToString("D4")));
                    blockElements += "<Latest>" + base64ID + "</Latest>";
                    // WithoutQuery keeps the URI's query string, which carries its access token,
                    // out of the log.
                    writeToLogFile("PUT " + WithoutQuery(fileUploadURI) + "?comp=block&blockid=" + base64ID);
                    System.Net.Http.ByteArrayContent reqStrmContent = new System.Net.Http.ByteArrayContent(buff);
                    reqStrmContent.Headers.Add("x-ms-blob-type", "BlockBlob");
                    try
                    {
                        // .Result blocks until the PUT completes, so blocks are sent one at a time
                        // and in order.
                        System.Net.Http.HttpResponseMessage response = httpClient.PutAsync(fileUploadURI + "&comp=block&blockid=" + base64ID, reqStrmContent)
                            .Result;
                        response.EnsureSuccessStatusCode();
                        writeToLogFile(response.ToString());
                    }
                    catch (Exception ex)
                    {
                        // The ID was already added to the block list before the PUT, so it stays
                        // listed even when this block failed.
                        writeToLogFile("EXCEPTION: " + ex);
                    }
                    buff = reader.ReadBytes(blockSize);
                    ++counter;
                }
                blockElements += "</BlockList>";
                writeToLogFile("finalize upload");
                writeToLogFile("PUT " + WithoutQuery(fileUploadURI) + "?comp=blocklist");
                writeToLogFile(blockElements);
                System.Net.Http.StringContent content = new System.Net.Http.StringContent(blockElements);
                // EnsureSuccessStatusCode on the commit is not caught, so a rejected block list
                // throws out of the method before the Graph commit.
                System.Net.Http.HttpResponseMessage responseToCommit = httpClient.PutAsync(fileUploadURI + "&comp=blocklist", content)
                    .Result;
                responseToCommit.EnsureSuccessStatusCode();
                writeToLogFile(responseToCommit.ToString());
            }

            writeToLogFile("commit the file");
            // The commit body is the same encryption info that was sent on renewUpload; azureWait
            // for "commitFileSuccess" then runs before the content version is assigned.
            result = msgraph_request(absoluteFileURLtoUpload + "/commit", "POST", encInfo, FetchDataType.direct);

            //Wait for Azure Storage to Commit the File Upload
            writeToLogFile("wait for Azure to commit the file");
            result = azureWait(absoluteFileURLtoUpload, "commitFileSuccess");

            #endregion

            writeToLogFile("commit contentVersion (the file) to App");
            // Setting committedContentVersion on the app is the step that attaches the uploaded
            // file to it.
            fileWIN32 = $@"
                {{
                    ""@odata.type"" : ""#microsoft.graph.win32LobApp"",
                    ""committedContentVersion"" : ""{contentVersionId}""
                }}";
            fileWIN32 = fileWIN32.Replace(Environment.NewLine, "").Replace("  ", ""); // to be careful....

            result = msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + mobileAppId, "PATCH", fileWIN32, FetchDataType.direct);

            return "OK";
        }

        private static string WithoutQuery(string uri)
        {
            if (string.IsNullOrEmpty(uri)) return uri;
            int queryStart = uri.IndexOf('?');
            return queryStart < 0 ? uri : uri.Substring(0, queryStart);
        }

        public string PatchMobileApp(string lsAppId, string lsField, string lsValue)
        {
            writeToLogFile("patchmobileapp");
            string jsonObj = "{\"@odata.type\":\"#microsoft.graph.win32LobApp\",\"" + lsField + "\":\"" + lsValue + "\"}";
            writeToLogFile(jsonObj);
            writeToLogFile("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId); 
            writeToLogFile(msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId, "PATCH", jsonObj, FetchDataType.direct).ToString());

            return "";
        }
        /// <summary>
        /// Deletes every listed app whose notes contain lsReleaseId, ignoring case; the match is a
        /// substring, so "42" also matches notes holding "1420", and no match means no request.
        /// </summary>
        public string DeleteMobileApp(string lsReleaseId)
        {

            var dtApps = getMobileAppList(false);
            foreach(DataRow rw in dtApps.Rows)
            {
                if (rw["notes"].ToString().ToLower().Contains(lsReleaseId.ToLower()))
                {
                    msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + rw["id"]?.ToString(), "DELETE", "", FetchDataType.direct);
                }
            }
            return "";
        }
        public string DeleteMobileAppByAppId(string lsAppId)
        {
            // Sends one DELETE for the given ID and returns "" whatever the response.
            msgraph_request(@"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId, "DELETE", "", FetchDataType.direct);
            return "";
        }
    }
}

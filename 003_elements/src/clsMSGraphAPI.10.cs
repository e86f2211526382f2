/*
 * Publishes installer packages to Intune as new mobile apps through the Microsoft Graph beta API.
 * There are four preparers: macOS .pkg files (two variants), Android .apk files, Windows setup
 * folders packed into .intunewin, and .msix packages. Each preparer reads app metadata from XML or
 * tool output, loads an icon, and builds three JSON payloads: app properties, content-file
 * properties and encryption info. msgraph_uploadFile then runs the shared sequence: create the
 * app, a content version and a file entry; wait for an Azure storage URL; PUT the encrypted bytes
 * as blocks; commit; and finally PATCH the app to point at the committed version. The order
 * matters because each Graph call uses the id returned by the call before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Linq;
using System.IO.Compression;
using System.Diagnostics;
//https://developer.microsoft.com/en-us/graph/graph-explorer
namespace elements
{
    public partial class clsMSGraphAPI
    {
        /// <summary>
        /// Uploads a macOS .pkg, taking bundle id, build and version from mac/Detection.xml, which
        /// is resolved against the process working directory, and the icon from imageFile. The
        /// encrypted copy is written next to the package as "&lt;pkgFile&gt;.enc".
        /// </summary>
        static string msgraph_uploadMac(string pkgFile, string imageFile)
        {
            writeToLogFile("uploadApp macFile:" + pkgFile);
            string fileName = Path.GetFileName(pkgFile);
            long fileInfo = new FileInfo(pkgFile).Length;
            string pkgEncFile = pkgFile + ".enc";
            // The dictionary returned by encryptFile is sent twice: wrapped under
            // fileEncryptionInfo for the renewUpload and commit calls, and implicitly through the
            // size of the .enc file it produced.
            Dictionary<string, string> encryptInfo = encryptFile(pkgFile, pkgEncFile);
            string fileParameters = "{\"fileEncryptionInfo\":" + Newtonsoft.Json.JsonConvert.SerializeObject(encryptInfo) + "}";
            // The encrypted file's length has to be read after encryptFile returns, because the
            // file only exists once that call has written it.
            long fileInfoEncrypted = new FileInfo(pkgEncFile).Length;

            //Parse package info
            writeToLogFile("read app info from Detection.xml");
            XmlDocument p = new XmlDocument();
            p.Load("mac/Detection.xml");
            // Clearing the root's default namespace and reloading from InnerXml leaves the
            // elements namespace-free. That lets the unprefixed XPath below match; without it
            // SelectSingleNode would return null and the attribute reads would throw.
            p.DocumentElement.SetAttribute("xmlns", "");
            p.LoadXml(p.InnerXml);
            XmlNode n = p.SelectSingleNode("/PackageMetadata/MacOSLobApp");

            // GetNamedItem returns null when an attribute is missing, so any absent BundleId,
            // PackageName, BuildNumber or VersionNumber ends in a NullReferenceException here.
            string lsBundleId = n.Attributes.GetNamedItem("BundleId").InnerText;
            string lsFileName = n.Attributes.GetNamedItem("PackageName").InnerText;
            string lsBuildNumber = n.SelectSingleNode("MacOSLobChildApp").Attributes.GetNamedItem("BuildNumber").InnerText;
            string lsVersionNumber = n.SelectSingleNode("MacOSLobChildApp").Attributes.GetNamedItem("VersionNumber").InnerText;

            writeToLogFile("read " + imageFile);
            // The whole image is read into memory and sent base64-encoded as the largeIcon value
            // of the app JSON.
            byte[] image = File.ReadAllBytes(imageFile);
            Dictionary<string, object> lsLogo = new Dictionary<string, object>() {
                { "type", "image / png" },
                { "value", Convert.ToBase64String(image) }
            };

            //Calculate md5 hashes
            int chunkSize = 10485760; //10MB
            byte[] buffer = new byte[chunkSize];
            // MD5 is computed over the unencrypted package in fixed 10 MB pieces, and
            // md5HashChunkSize sends the same size so each hash matches its piece. For example, a
            // 26214400-byte file gives three hashes: two over 10485760 bytes and one over the last
            // 5242880.
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            FileStream pkgstream = File.OpenRead(pkgFile);
            List<string> md5Hashes = new List<string>();
            int input;
            while ((input = pkgstream.Read(buffer, 0, chunkSize)) > 0)
            {
                byte[] hash = md5.ComputeHash(buffer, 0, input);
                md5Hashes.Add(BitConverter.ToString(hash).Replace("-", "")); // to remove "-" between bytes
            }

            //https://docs.microsoft.com/en-us/graph/api/intune-apps-macoslobapp-create
            object[] childApp = new object[] { new Dictionary<string, object>()
                     {
                     { "bundleId", lsBundleId },
                     { "buildNumber", lsBuildNumber },
                     { "versionNumber", lsVersionNumber }
                     }
            };

            // displayName joins bundle id and version with a space, so bundle "com.example.app" at
            // version "2.1" becomes "com.example.app 2.1"; versionNumber itself is sent empty
            // while the version goes in childApps.
            string appParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                         {
                             { "@odata.type", "#microsoft.graph.macOSLobApp" },
                             { "bundleId", lsBundleId },
                             { "buildNumber", lsBuildNumber },

                            { "displayName", lsBundleId+" "+lsVersionNumber },
                            { "description", "" },
                            { "fileName", lsFileName },
                            { "childApps", childApp },
                            { "md5HashChunkSize", chunkSize },
                            { "md5Hash", md5Hashes.ToArray() },
                            { "categories", new int[]{}  },
                            { "ignoreVersionDetection", true },
                            { "installAsManaged", false },
                            { "minimumSupportedOperatingSystem", new Dictionary<string, object>{{ "v10_7", true } } },
                            { "isFeatured", false },
                            { "notes", "" },
                            { "owner", "" },
                            { "informationUrl", "" },
                            { "privacyInformationUrl", "" },
                            { "publisher", "test" },
                            { "roleScopeTagIds",  new int[]{}},
                            { "versionNumber", "" },
                            { "developer","" },
                            { "largeIcon",lsLogo },
                            });

            //https://docs.microsoft.com/en-us/graph/api/intune-mam-mobileappcontentfile-create?view=graph-rest-beta
            string encFileParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                         {
                         { "@odata.type", "#microsoft.graph.mobileAppContentFile"},
                         { "name", fileName },
                         { "size", fileInfo },
                         { "sizeEncrypted", fileInfoEncrypted},
                         { "isDependency", false}, //Bool that indicates if this file is a dependency for another file.
                         { "manifest", null} //File manifest. (optional providing manifest info does not improve installation experience) Base64.
                         });

            // The encrypted file stream is handed to msgraph_uploadFile, whose BinaryReader
            // disposes it when the upload loop ends; the method returns "OK" whenever no exception
            // escapes.
            msgraph_uploadFile(File.OpenRead(pkgEncFile), appParameters, encFileParameters, "microsoft.graph.macOSLobApp", fileParameters);
            return "OK";
        }
        /// <summary>
        /// Uploads an Android .apk, reading package name, version code, version name and label from
        /// "aapt dump badging" output. The icon is the first archive entry under
        /// res/mipmap-xxxhdpi-v4.
        /// </summary>
        static string msgraph_uploadApk(string apkFile)
        {
            writeToLogFile("uploadApk apkFile:" + apkFile);
            string fileName = Path.GetFileName(apkFile);
            long fileInfo = new FileInfo(apkFile).Length;

            //Encrypt file
            string apkEncFile = apkFile + ".enc";
            // Deletes any earlier "<apkFile>.enc" before encryptFile writes a new one; File.Delete
            // does nothing when the file is absent.
            File.Delete(apkEncFile);
            Dictionary<string, string> encryptInfo = encryptFile(apkFile, apkEncFile);
            string fileParameters = "{\"fileEncryptionInfo\":" + Newtonsoft.Json.JsonConvert.SerializeObject(encryptInfo) + "}";
            long fileInfoEncrypted = new FileInfo(apkEncFile).Length;

            // Parse App Metadata: badging
            System.Diagnostics.Process procAAPT2 = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("apk/aapt.exe")
                {
                    Arguments = "dump badging \"" + apkFile + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            );
            // Reads the tool's redirected stdout directly; nothing else is read from the process,
            // so only the lines consumed below ever matter.
            System.IO.StreamReader AAPT_información = procAAPT2.StandardOutput;
            // The first badging line holds the package name and version attributes. The loop then
            // appends only the first later line containing "application:", which supplies the
            // label, and stops reading.
            string apkBADGING = AAPT_información.ReadLine();
            while (!AAPT_información.EndOfStream)
            {
                string sLinea = AAPT_información.ReadLine();
                if (sLinea.IndexOf("application:") != -1)
                {
                    apkBADGING += " " + sLinea;
                    break;
                }
            }
            // Close releases the process handle without waiting for aapt to exit; any output after
            // the application line is left unread.
            procAAPT2.Close();
            Dictionary<string, string> badging = new Dictionary<string, string>();
            // Matches every key='value' pair, e.g. "package: name='com.x' versionCode='7'" gives
            // badging["name"]="com.x" and badging["versionCode"]="7". A key seen twice keeps the
            // later value, and a key absent from both lines makes the lookups below throw
            // KeyNotFoundException.
            Regex kvp = new Regex("([^=\\s]+)='([^']*)'");
            foreach (Match match in kvp.Matches(apkBADGING))
            {
                badging[match.Groups[1].ToString()] = match.Groups[2].ToString();
            }

            //Load Android Logo
            MemoryStream stream = new MemoryStream();
            // Takes the first entry whose path contains res/mipmap-xxxhdpi-v4. If none matches,
            // the stream stays empty and the icon is sent as an empty base64 string.
            ZipArchive archive = new ZipArchive(System.IO.File.OpenRead(apkFile), ZipArchiveMode.Read);
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (entry.FullName.Contains("res/mipmap-xxxhdpi-v4"))
                {
                    entry.Open().CopyTo(stream);
                    break;
                }
            }
            byte[] logo = stream.ToArray();
            // The manifest XML embeds the badging values and the file name, with MinSdkVersion
            // fixed at 17 regardless of the APK.
            string manifest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><AndroidManifestProperties xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Package>" + badging["name"] + "</Package><PackageVersionCode>" + badging["versionCode"] + "</PackageVersionCode><PackageVersionName>" + badging["versionName"] + "</PackageVersionName><ApplicationName>" + fileName + "</ApplicationName><MinSdkVersion>17</MinSdkVersion><AWTVersion></AWTVersion></AndroidManifestProperties>";
            // Encoded as ASCII before base64, so any non-ASCII character in the package fields or
            // file name becomes '?'.
            manifest = Convert.ToBase64String(Encoding.ASCII.GetBytes(manifest));
            Dictionary<string, object> lsLogo = new Dictionary<string, object>() {
                { "type", "image / png" },
                { "value", Convert.ToBase64String(logo) }
            };
            // displayName is label plus versionName, e.g. label "Notes" and versionName "3.2" give
            // "Notes 3.2"; identityVersion repeats versionCode.
            string appParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                     {
                     { "@odata.type", "#microsoft.graph.androidLobApp" },//Must be androidLobApp,androidManagedStoreApp,androidManagedStoreWebApp,androidStoreApp,androidStoreWebApp,managedAndroidLobApp,managedAndroidStoreApp,androidForWorkApp
                     { "identityName", badging["name"] },
                    { "displayName", badging["label"] + " " + badging["versionName"] },
                    { "versionCode", badging["versionCode"] },
                    { "versionName", badging["versionName"] },
                    { "identityVersion",badging["versionCode"]},// aapt dump badging filename.apk | grep version
                    { "description", "" },
                    { "fileName", fileName },
                    { "categories", new int[]{}  },
                    { "notes", "" },
                    { "owner", "" },
                    { "publisher", "test" },
                    { "developer","" },
                    { "informationUrl", "" },
                    { "privacyInformationUrl", "" },
                    { "minimumSupportedOperatingSystem", new Dictionary<string, object>{{ "v4_2", true } } },
                    { "isFeatured", false },
                    { "roleScopeTagIds",  new int[]{}},
                    { "largeIcon",lsLogo }
        });
            string encFileParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                     {
                     { "@odata.type", "#microsoft.graph.mobileAppContentFile"},
                     { "name", fileName },
                     { "size", fileInfo },
                     { "sizeEncrypted", fileInfoEncrypted},
                     { "isDependency", false}, //Bool that indicates if this file is a dependency for another file.
                     { "manifest", manifest} //File manifest. (optional providing manifest info does not improve installation experience) Base64.
                     });

            // Same shared upload sequence as the other preparers, with
            // microsoft.graph.androidLobApp as the type segment in the content-version URLs.
            msgraph_uploadFile(File.OpenRead(apkEncFile), appParameters, encFileParameters, "microsoft.graph.androidLobApp", fileParameters);
            return "OK";
        }
        //Upload to a existing app
        static void msgraph_uploadFile(Stream encFileStream, string appParameters, string fileParameters, string graphPoint, string encryptionInfo)
        {

            // Each step appends to this URL, so by the file step it reads
            // mobileApps/{id}/{graphPoint}/contentVersions/{contentVersionId}/files. graphPoint
            // must be the type name without '#', because it is used both as a path segment and,
            // with '#' added, as @odata.type in the final PATCH.
            string msgraph_url = "https://graph.microsoft.com/beta/deviceAppManagement/mobileApps";
            writeToLogFile("create new App in Intune");
            // Creating the app must come first: the returned "id" is the parent of every later
            // URL, and a response without "id" throws here before anything else is created.
            Dictionary<string, dynamic> requestResult = msgraph_request(msgraph_url, "POST", appParameters, FetchDataType.cached);
            string id = requestResult["id"];

            writeToLogFile("create new contentVersion");
            msgraph_url += "/" + id + "/" + graphPoint + "/contentVersions";
            // An empty JSON body is enough to create the content version; its id is what the final
            // PATCH commits to the app.
            requestResult = msgraph_request(msgraph_url, "POST", "{}", FetchDataType.cached);
            string contentVersionId = requestResult["id"];

            writeToLogFile("create new file");
            msgraph_url += "/" + contentVersionId + "/files";
            // fileParameters here is the mobileAppContentFile JSON (name, sizes, manifest), not
            // the encryption info, which is held back for renewUpload and commit.
            requestResult = msgraph_request(msgraph_url, "POST", fileParameters, FetchDataType.cached);
            string fileId = requestResult["id"];

            writeToLogFile("wait for Azure to create file");
            // This file URL is reused for polling, renewing the upload URL and committing, so it
            // is built once.
            string azureFilepoint = msgraph_url + "/" + fileId;
            // azureWait is called with the file URL and the expected upload state, and its result
            // must carry azureStorageUri, the SAS URL that all block and blocklist PUTs go to.
            requestResult = azureWait(azureFilepoint, "azureStorageUriRequestSuccess");
            string sasUrl = requestResult["azureStorageUri"];

            //Upload blocks
            writeToLogFile("finally upload the file!!!");
            // A plain HttpClient is used for the Azure PUTs, which rely on the SAS query string
            // rather than the Graph request path.
            HttpClient client = new HttpClient();
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>";

            // Disposing the BinaryReader also disposes the stream passed in, so callers must not
            // reuse encFileStream after this method.
            using (BinaryReader encBinary = new BinaryReader(encFileStream))
            {
                int chunkSize = 6291456; //6MB
                int num = 0;
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                // ReadBytes returns fewer than 6291456 bytes on the last piece and an empty array
                // at end of stream, which ends the loop. A 20971520-byte file gives blocks 0000 to
                // 0003, the last holding 2097152 bytes.
                byte[] fileChunk = encBinary.ReadBytes(chunkSize);
                while (fileChunk.Length != 0)
                {
                    // After 420000 ms on one upload URL, which the log calls 7 minutes, a new URL
                    // is requested with the encryption info and polled for. The stopwatch then
                    // restarts, so each URL is used for at most that long measured at chunk
                    // starts.
                    if (stopWatch.ElapsedMilliseconds > 420000)
                    {
                        writeToLogFile("upload 7min timeout: request new upload url");
                        requestResult = msgraph_request(azureFilepoint + "/renewUpload", "POST", encryptionInfo, FetchDataType.cached);

                        writeToLogFile("wait for Azure to create new upload url");
                        requestResult = azureWait(azureFilepoint, "azureStorageUriRenewalSuccess");
                        // Later blocks and the blocklist PUT all go to the renewed URL; blocks
                        // already sent under the old one keep their ids in the list.
                        sasUrl = requestResult["azureStorageUri"];
                        stopWatch.Restart();
                    }

                    // Block ids are the four-digit counter in ASCII, then base64, so every id has
                    // the same length as Azure requires. For example, num 0 gives "MDAwMA==" and
                    // num 12 gives "MDAxMg==". Past 9999 the ids grow to five digits.
                    string block = Convert.ToBase64String(Encoding.ASCII.GetBytes(num.ToString("D4")));
                    // Ids are appended in upload order, and the blocklist commits blocks in that
                    // order, which rebuilds the file sequence.
                    xml += "<Latest>" + block + "</Latest>";

                    // Only the part before '?' is logged, keeping the SAS query string out of the
                    // log file.
                    writeToLogFile("PUT " + (sasUrl ?? "").Split('?')[0] + " comp=block&blockid=" + block);
                    ByteArrayContent byteContent = new ByteArrayContent(fileChunk);
                    // Azure blob PUTs need the x-ms-blob-type header; the block is sent with
                    // comp=block appended to the SAS URL's existing query.
                    byteContent.Headers.Add("x-ms-blob-type", "BlockBlob");
                    try
                    {
                        // .Result blocks until each PUT finishes, so blocks go up one at a time.
                        // An exception, including a non-success status from
                        // EnsureSuccessStatusCode, is logged and the loop moves on to the next
                        // chunk.
                        HttpResponseMessage response = client.PutAsync(sasUrl + "&comp=block&blockid=" + block, byteContent).Result;
                        response.EnsureSuccessStatusCode();
                        writeToLogFile(response.ToString());
                    }
                    catch (Exception e)
                    {
                        writeToLogFile("EXCEPTION: " + e);
                    }

                    fileChunk = encBinary.ReadBytes(chunkSize);
                    num++;
                }

                // Each <Latest> entry tells Azure to use the most recently uploaded version of
                // that block id when it assembles the blob.
                xml += "</BlockList>";
                writeToLogFile("finalize upload");

                //finally submit blocklist
                writeToLogFile("PUT " + (sasUrl ?? "").Split('?')[0] + " comp=blocklist");
                writeToLogFile(xml);

                StringContent blocklistContent = new StringContent(xml);
                // Unlike the block PUTs, a failing blocklist PUT is not caught, so the exception
                // leaves msgraph_uploadFile before any commit is attempted.
                HttpResponseMessage response2 = client.PutAsync(sasUrl + "&comp=blocklist", blocklistContent).Result;
                response2.EnsureSuccessStatusCode();
                writeToLogFile(response2.ToString());
            }

            writeToLogFile("commit the file");
            // The commit POST sends the same fileEncryptionInfo JSON the caller built. Its
            // response is not inspected; completion is judged only by the poll that follows.
            requestResult = msgraph_request(azureFilepoint + "/commit", "POST", encryptionInfo, FetchDataType.cached);

            writeToLogFile("wait for Azure to commit the file");
            // Waits for the commitFileSuccess state; the PATCH below is only meaningful once the
            // file is committed.
            azureWait(azureFilepoint, "commitFileSuccess");

            writeToLogFile("commit contentVersion (the file) to App");
            // '#' is prepended to graphPoint so @odata.type matches the app type, e.g.
            // "#microsoft.graph.win32LobApp".
            string fileContent = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                    {
                    { "@odata.type", "#"+graphPoint},
                    { "committedContentVersion", contentVersionId},
                    });
            // Points the app at the committed content version, which makes the uploaded file the
            // app's content. The response is kept but not used.
            requestResult = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + id, "PATCH", fileContent, FetchDataType.cached);
        }



        /// <summary>
        /// Builds and uploads a Win32 app from sourceDir, which must contain
        /// package\deliveries_setup.exe, package\deploy.xml and logo.png. An empty internalFileName
        /// becomes "IntunePackage.intunewin", while null is passed through unchanged.
        /// </summary>
        static string msgraph_uploadApp(string sourceDir, string internalFileName)
        {
            writeToLogFile("\r\n\r\nuploadApp sourceDir:" + sourceDir);
            string strExeFilePath = System.AppDomain.CurrentDomain.BaseDirectory;
            if (internalFileName == "")
            {
                internalFileName = "IntunePackage.intunewin";
            }

            //Generate intunewin package
            string intuneWinAppUtilPath = Path.GetTempPath() + "IntuneWinAppUtil.exe";
            // Copies the IntuneWinAppUtil.exe embedded in this assembly to the temp folder so it
            // can be started as a process. If the resource is missing, the stream is null and
            // CopyTo throws.
            Stream intuneWinAppUtilStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("intuneUpload.IntuneWinAppUtil.exe");
            FileStream intuneWinAppUtilFileStream = File.Create(intuneWinAppUtilPath);
            intuneWinAppUtilStream.CopyTo(intuneWinAppUtilFileStream);
            intuneWinAppUtilFileStream.Close();
            ProcessStartInfo encrypPackageAppParams = new ProcessStartInfo(intuneWinAppUtilPath);
            encrypPackageAppParams.WorkingDirectory = strExeFilePath;
            // Packs the package folder with deliveries_setup.exe as setup file and writes the
            // output into sourceDir. The zip opened below is expected at
            // sourceDir\deliveries_setup.intunewin.
            encrypPackageAppParams.Arguments = "-c \"" + sourceDir + "\\package\" -s \"" + sourceDir + "\\package\\deliveries_setup.exe\" -o \"" + sourceDir + "\"";
            writeToLogFile("create .intunewin:");
            writeToLogFile("IntuneWinAppUtil.exe " + encrypPackageAppParams.Arguments);


            // WaitForExit is needed before deleting the tool and opening its output; the exit code
            // is not checked, so a failed run surfaces only when the .intunewin cannot be opened.
            Process.Start(encrypPackageAppParams).WaitForExit();
            File.Delete(intuneWinAppUtilPath);

            //Parse package intunewin file
            writeToLogFile("open 'deliveries_setup.intunewin' as zip to get 'Detection.xml' and stream to 'IntunePackage.intunewin'");


            ZipArchive intuneZip = new ZipArchive(File.OpenRead(sourceDir + "\\deliveries_setup.intunewin"), ZipArchiveMode.Read);

            XmlDocument xml = new XmlDocument();
            // Detection.xml inside the .intunewin holds both the unencrypted size and the
            // EncryptionInfo elements used below.
            xml.Load(intuneZip.GetEntry("IntuneWinPackage/Metadata/Detection.xml").Open());


            //Parse app metadata: Publisher and version information
            writeToLogFile("read app info from " + sourceDir + "\\package\\deploy.xml");
            XmlDocument deply_xml = new XmlDocument();
            deply_xml.Load(sourceDir + "\\package\\deploy.xml");
            // The four deploy.xml metadata nodes must all exist; a missing one makes
            // SelectSingleNode return null and InnerText throw.
            string lsCompanyName = deply_xml.SelectSingleNode("/deploy/metadata/manufacturer").InnerText;
            string lsProductName = deply_xml.SelectSingleNode("/deploy/metadata/productname").InnerText;
            string lsProductVersion = deply_xml.SelectSingleNode("/deploy/metadata/releaseversion").InnerText;
            string lsCustomString = deply_xml.SelectSingleNode("/deploy/metadata/productcode").InnerText;


            //Icon for the Mobile app
            writeToLogFile("read " + sourceDir + "\\logo.png");
            // The icon comes only from sourceDir\logo.png; reading it throws if the file is
            // missing.
            byte[] iconBytes = File.ReadAllBytes(sourceDir + "\\logo.png");

            //Define  MS Registry Value Exists to detection Rule
            //https://docs.microsoft.com/en-us/graph/api/resources/win32lobappregistrydetection?view=graph-rest-beta
            object[] detectionRule = new object[] { new Dictionary<string, object>()
                     {
                     { "valueName", "" },
                     { "@odata.type", "#microsoft.graph.win32LobAppRegistryDetection"},
                     { "keyPath", "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"+lsCustomString },
                     { "detectionType", "exists"},//  "exists" | "doesNotExist" | "notConfigured" | "string" | "integer" | "version"
                     { "operator", "notConfigured"},  //  "notConfigured" | "equal" | "notEqual" | "greaterThan" | "greaterThanOrEqual" | "lessThan" | "lessThanOrEqual"
                     { "detectionValue", "" },
                     { "check32BitOn64System", "True" }
                     }
            };

            //Define returncode
            //https://docs.microsoft.com/en-us/graph/api/resources/win32lobapp#properties-1
            object[] returnCodes = new object[] {
                new Dictionary<string, object>()
                {
                { "returnCode", 0},
                { "type", "success"}
                },
                new Dictionary<string, object>()
                {
                { "returnCode", 1707},
                { "type", "success"}
                },
                new Dictionary<string, object>()
                {
                { "returnCode", 3010},
                { "type", "softReboot"}
                },
                new Dictionary<string, object>()
                {
                { "returnCode", 1641},
                { "type", "hardReboot"}
                },
                new Dictionary<string, object>()
                {
                { "returnCode", 1618},
                { "type", "retry"}
                }
            };

            //Build logo as string
            Dictionary<string, object> lsLogo = new Dictionary<string, object>() {
                { "type", "image/png" },
                { "value", Convert.ToBase64String(iconBytes) }
            };
            // productcode feeds the detection rule, which checks for the Uninstall registry key
            // named after it. Return codes 0 and 1707 count as success, 3010 as soft reboot, 1641
            // as hard reboot and 1618 as retry. displayName and description are both product name
            // plus version.
            string appParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                     {
                         { "@odata.type", "#microsoft.graph.win32LobApp" },
                         {"msiInformation", null },
                         {"minimumSupportedOperatingSystem",new Dictionary<string, object>{{ "v10_1607", true } } },
                         {"fileName", internalFileName },
                         {"developer","" },
                         {"publisher", lsCompanyName },
                         {"displayName",lsProductName+" "+lsProductVersion },
                         {"displayVersion", lsProductVersion },
                         {"description",lsProductName+" "+lsProductVersion },
                         {"owner","" },
                         {"notes","" },
                         {"informationUrl", null},
                         {"privacyInformationUrl", null},
                         {"setupFilePath","deliveries_setup.exe" },
                         {"installExperience", new Dictionary<string,object>() {{"runAsAccount","system" } } },
                         {"installCommandLine","deliveries_setup.exe type=i" },
                         {"uninstallCommandLine","deliveries_setup.exe type=x" },
                         {"runAs32bit", false },
                         {"isFeatured", false },
                         {"detectionRules",
                         detectionRule
                         },
                         {"returnCodes", returnCodes},
                         {"largeIcon",
                             lsLogo
                         }
                         });

            //https://docs.microsoft.com/en-us/graph/api/intune-mam-mobileappcontentfile-create?view=graph-rest-beta
            string encFileParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                     {
                     { "@odata.type", "#microsoft.graph.mobileAppContentFile"},
                     { "name", internalFileName },
                     { "size",int.Parse(xml.SelectSingleNode("/ApplicationInfo/UnencryptedContentSize").InnerText)},
                     { "sizeEncrypted", intuneZip.GetEntry("IntuneWinPackage/Contents/IntunePackage.intunewin").CompressedLength},
                     { "isDependency", false}, //Bool that indicates if this file is a dependency for another file.
                     { "manifest", null} //File manifest. (optional providing manifest info does not improve installation experience) Base64.
                     });

            //finally build the fileParameters
            writeToLogFile("read encryptionInfo from 'Detection.xml' in 'deliveries_setup.intunewin'");
            // The encryption JSON is built by hand from Detection.xml instead of encryptFile,
            // because IntuneWinAppUtil has already encrypted the content.
            string encryptInfo = "{\"fileEncryptionInfo\":{";
            foreach (XmlNode node in xml.SelectSingleNode("/ApplicationInfo/EncryptionInfo").ChildNodes)
            {
                // Each child element becomes a string property whose name goes through
                // FirstLetterToLowerCase. Values are inserted without JSON escaping, so a quote or
                // backslash in an InnerText would break the JSON.
                encryptInfo += "\"" + FirstLetterToLowerCase(node.Name) + "\":\"" + node.InnerText + "\",";
            }

            // Removes the comma after the last property; with no child elements nothing is trimmed
            // and the result is {"fileEncryptionInfo":{}}.
            if (encryptInfo.EndsWith(","))
            {
                encryptInfo = encryptInfo.Remove(encryptInfo.Length - 1, 1); //remove last ","
            }
            encryptInfo += "}}";

            // Streams the already-encrypted inner entry straight from the open zip, so no .enc
            // file is written for Win32 apps.
            msgraph_uploadFile(intuneZip.GetEntry("IntuneWinPackage/Contents/IntunePackage.intunewin").Open(), appParameters, encFileParameters, "microsoft.graph.win32LobApp", encryptInfo);
            return "OK";
        }



        /// <summary>
        /// Uploads an .msix as a windowsUniversalAppX, taking identity, publisher and display name
        /// from AppxManifest.xml inside the package. The icon is assets/Store.png unless imageFile
        /// exists.
        /// </summary>
        static string msgraph_uploadMsix(string msixFile, string imageFile)
        {
            writeToLogFile("\r\n\r\nuploadApp msixFile:" + msixFile);
            string msixFilename = Path.GetFileName(msixFile); //without Path
            // The upper-cased name is used only for the base64 manifest sent with the content
            // file; the real file name goes into fileName and name.
            string fileName = msixFilename.ToUpper();

            long fileInfo = new FileInfo(msixFile).Length;
            string msixEncFile = msixFile + ".enc";
            Dictionary<string, string> encryptInfo = encryptFile(msixFile, msixEncFile);
            string fileParameters = "{\"fileEncryptionInfo\":" + Newtonsoft.Json.JsonConvert.SerializeObject(encryptInfo) + "}";
            long fileInfoEncrypted = new FileInfo(msixEncFile).Length;

            //parse msix values
            writeToLogFile("open " + msixFile + " as zip to get 'AppxManifest.xml'");
            ZipArchive msixZip = new ZipArchive(File.OpenRead(msixFile), ZipArchiveMode.Read);
            XmlDocument msixManifestXml = new XmlDocument();
            msixManifestXml.Load(msixZip.GetEntry("AppxManifest.xml").Open());
            // The same namespace-clearing reload as the macOS path, so that /Package/Identity and
            // /Package/Properties resolve without a namespace manager.
            msixManifestXml.DocumentElement.SetAttribute("xmlns", "");
            msixManifestXml.LoadXml(msixManifestXml.InnerXml);

            XmlNode nIdentity = msixManifestXml.SelectSingleNode("/Package/Identity");
            string identityName = nIdentity.Attributes.GetNamedItem("Name").InnerText;
            string identityVersion = nIdentity.Attributes.GetNamedItem("Version").InnerText;
            // The attribute text is copied as-is into applicableArchitectures, so a missing
            // ProcessorArchitecture attribute throws here.
            string applicableArchitectures = nIdentity.Attributes.GetNamedItem("ProcessorArchitecture").InnerText;

            string publisher = msixManifestXml.SelectSingleNode("/Package/Properties/PublisherDisplayName").InnerText;
            string displayName = msixManifestXml.SelectSingleNode("/Package/Properties/DisplayName").InnerText;

            writeToLogFile("read Store.png from msix");
            MemoryStream medStream = new MemoryStream();
            // GetEntry returns null when assets/Store.png is absent, which makes Open throw even
            // if imageFile exists, because this read comes first.
            msixZip.GetEntry("assets/Store.png").Open().CopyTo(medStream);
            byte[] iconBytes = medStream.ToArray();
            // An existing imageFile overrides the icon taken from the package.
            if (File.Exists(imageFile))
            {
                iconBytes = File.ReadAllBytes(imageFile);
            }
            Dictionary<string, object> lsLogo = new Dictionary<string, object>() {
                { "type", "image / png" },
                { "value", Convert.ToBase64String(iconBytes) }
            };

            string appParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                     {
                     { "@odata.type", "#microsoft.graph.windowsUniversalAppX"},//windowsAppX | windowsMobileMSI | windowsUniversalAppX (Store apps, Modern apps)
                    { "displayName", displayName +" "+ identityVersion },
                    { "description", "" },
                    { "publisher", publisher},
                    { "identityName", identityName},
                    { "identityVersion", identityVersion},
                    { "identityPublisherHash", "k9vsgm988q28m"},
                    { "fileName", msixFilename },
                    { "isBundle", false },//Indicates whether the package is a bundle.
                    { "isMsiX", true },
                    { "isFeatured", false },
                    { "informationUrl", "" },
                    { "privacyInformationUrl","" },
                    { "owner", "" },
                    { "developer", "" },
                    { "notes", "" },
                    { "categories", new int[]{}  },
                    { "roleScopeTagIds",  new int[]{}},
                    { "minimumSupportedOperatingSystem", new Dictionary<string, object>{{ "v10_0", true }}},
                    { "applicableArchitectures", applicableArchitectures},
                    { "applicableDeviceTypes", "Desktop"},
                    { "largeIcon",lsLogo }
                });

            // The manifest is the base64 of the upper-cased file name, e.g. "app.msix" becomes the
            // bytes of "APP.MSIX".
            string encodedManifest = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(fileName));
            string encFileParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                     {
                     { "@odata.type", "#microsoft.graph.mobileAppContentFile"},
                     { "name", msixFilename },
                     { "size", fileInfo },
                     { "sizeEncrypted", fileInfoEncrypted},
                     { "isDependency", false}, //Bool that indicates if this file is a dependency for another file.
                     { "manifest", encodedManifest} //File manifest. (optional providing manifest info does not improve installation experience) Base64.
                     });

            // Uploads the .enc file written by encryptFile, using windowsUniversalAppX as the type
            // segment.
            msgraph_uploadFile(File.OpenRead(msixEncFile), appParameters, encFileParameters, "microsoft.graph.windowsUniversalAppX", fileParameters);
            return "OK";
        }
        /// <summary>
        /// Instance variant of the macOS upload in which the caller supplies bundle id, build
        /// number, publisher, display name, icon path, notes and description instead of reading
        /// Detection.xml. The build number doubles as the child app's versionNumber.
        /// </summary>
        public string UploadPKG2(string pkgFile, string bundleId, string buildNumber, string lsManufacturer, string lsDisplayName, string lsLogo, string lsNotes, string lsDescription)
        {
            writeToLogFile("\r\n\r\nuploadApp macFile:" + pkgFile);

            string fileName = Path.GetFileName(pkgFile);
            long fileInfo = new FileInfo(pkgFile).Length;

            string pkgEncFile = pkgFile + ".enc";

            writeToLogFile("encrypting file " + pkgEncFile);
            writeToLogFile("bundle " + bundleId);
            writeToLogFile("version " + buildNumber);

            // The encrypted output is written to "<pkgFile>.enc" and then copied to
            // "<pkgFile>.enc2", overwriting any earlier copy. The upload reads the copy.
            Dictionary<string, string> encryptInfo = encryptFile(pkgFile, pkgEncFile);
            try
            {
                // Any copy failure is swallowed; the later File.OpenRead of the .enc2 path then
                // throws inside the guarded upload call if no copy exists.
                File.Copy(pkgEncFile, pkgEncFile+"2", true);

            }
            catch
            {


            }
            string fileParameters = "{\"fileEncryptionInfo\":" + Newtonsoft.Json.JsonConvert.SerializeObject(encryptInfo) + "}";
            // sizeEncrypted is measured on the .enc file, which matches the .enc2 copy whenever
            // the copy succeeded.
            long fileInfoEncrypted = new FileInfo(pkgEncFile).Length;
            writeToLogFile("fileEncryptionInfo created");

            //Calculate md5 hashes
            int chunkSize = 10485760; //10MB
            byte[] buffer = new byte[chunkSize];
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            FileStream pkgstream = File.OpenRead(pkgFile);
            List<string> md5Hashes = new List<string>();
            int input;
            
            // Same 10 MB MD5 chunking as msgraph_uploadMac, over the unencrypted package.
            while ((input = pkgstream.Read(buffer, 0, chunkSize)) > 0)
            {
                byte[] hash = md5.ComputeHash(buffer, 0, input);
                md5Hashes.Add(BitConverter.ToString(hash).Replace("-", "")); // to remove "-" between bytes
            }

            //https://docs.microsoft.com/en-us/graph/api/intune-apps-macoslobapp-create
            object[] childApp = new object[] { new Dictionary<string, object>()
                     {
                     { "bundleId", bundleId },
                     { "buildNumber", buildNumber },
                     { "versionNumber", buildNumber }
                     }
            };
            // lsLogo is a file path here; its bytes become the largeIcon value, and a missing file
            // throws before any Graph call.
            byte[] image = File.ReadAllBytes(lsLogo);
            Dictionary<string, object> lsLogoFile = new Dictionary<string, object>() {
                { "type", "image/png" },
                { "value", Convert.ToBase64String(image) }
            };
            // Dictionary.ToString prints only the type name, so the log line does not contain the
            // icon data.
            writeToLogFile("logo is " + lsLogoFile.ToString());

            // Unlike msgraph_uploadMac, the display name, description, notes and publisher come
            // from the arguments, and the minimum OS key is v10_14.
            string appParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                         {
                             { "@odata.type", "#microsoft.graph.macOSLobApp" },
                             { "bundleId", bundleId },
                             { "buildNumber", buildNumber },

                            { "displayName", lsDisplayName },
                            { "description", lsDescription },
                            { "fileName", fileName },
                            { "childApps", childApp },
                            { "md5HashChunkSize", chunkSize },
                            { "md5Hash", md5Hashes.ToArray() },
                            { "categories", new int[]{}  },
                            { "ignoreVersionDetection", true },
                            { "installAsManaged", false },
                            { "minimumSupportedOperatingSystem", new Dictionary<string, object>{{ "v10_14", true } } },
                            { "isFeatured", false },
                            { "notes", lsNotes },
                            { "owner", "" },
                            { "informationUrl", "" },
                            { "privacyInformationUrl", "" },
                            { "publisher", lsManufacturer },
                            { "roleScopeTagIds",  new int[]{}},
                            { "versionNumber", "" },
                            { "developer","" },
                            { "largeIcon",lsLogoFile },
                            });
            writeToLogFile("appParameters " + appParameters);

            //https://docs.microsoft.com/en-us/graph/api/intune-mam-mobileappcontentfile-create?view=graph-rest-beta
            string encFileParameters = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, object>()
                         {
                         { "@odata.type", "#microsoft.graph.mobileAppContentFile"},
                         { "name", fileName },
                         { "size", fileInfo },
                         { "sizeEncrypted", fileInfoEncrypted},
                         { "isDependency", false}, //Bool that indicates if this file is a dependency for another file.
                         { "manifest", null} //File manifest. (optional providing manifest info does not improve installation experience) Base64.
                         });
            writeToLogFile("fileparameters " + encFileParameters);
            // Exceptions from opening the copy or from any upload step are logged by message only,
            // and the method still returns "OK".
            try
            {
                msgraph_uploadFile(File.OpenRead(pkgEncFile+"2"), appParameters, encFileParameters, "microsoft.graph.macOSLobApp", fileParameters);
            }
            catch (Exception e)
            {
                writeToLogFile("uploadfile error " + e.Message);
            }
            return "OK";
        }
    }
}

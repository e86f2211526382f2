/*
 * Publishes a packaged Windows installer to Intune through the Microsoft Graph beta API. It reads
 * the .intunewin archive and its Detection.xml metadata, then builds a win32LobApp JSON body with
 * detection rules, an optional requirement rule and an optional generated PowerShell update
 * script, and creates the app. It then creates a content version and a file entry, and waits
 * through azureWait for an Azure Storage upload URI. It uploads the inner encrypted package in
 * fixed-size blocks, commits the block list and the file with the encryption info from
 * Detection.xml, and finally points the app at the committed content version. Each Graph response
 * supplies the ID used in the next URL, so these calls must keep their order; progress goes to the
 * shared gi_UploadProgress field.
 */
namespace elements
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Net.Http.Headers;
    using System.Web.Util;
    using Newtonsoft.Json;
    using System.Xml;

    public partial class clsMSGraphAPI
    {
        /// <summary>
        /// Returns the Intune app ID from the create call, or an empty string when creation fails.
        /// lsIntuneType picks the variant: "required" and "repair" change the display name and the
        /// requirement rule, and any other value gives a plain app. lsBrandingAsDetection is
        /// compared only with "enabled" and "both" to choose the detection rules.
        /// </summary>
        public string UploadMobileApp2(string lsIntuneFile, string lsLogo, string lsManufacturer, string lsProduct, 
            string lsDisplayName, string lsDisplayNameAutoUpdate, string lsDisplayNameRepair,
            string lsReleaseName, string lsDescription, string lsNotes,
            string lsUninstallKey, string lsArchitecture, string lsVersionDetect, string lsVersionDetectPatch, 
            string lsBrandingRootKey, string lsBrandingAsDetection, 
            bool lbIsMSI, string lsIntuneType, string lsshopusebrandingdetectionroot, string lsshopusebrandingdetectionvalue, 
            string lsshopusebrandingdetectionequals, string lsInternalFilename)
        {
            string lsResult;
        
            writeToLogFile("uploadApp sourceDir:" + lsIntuneFile, false);

            writeToLogFile("internalfilename is " + lsInternalFilename, false);

            // An empty internal name falls back to a fixed name, which is sent both as fileName in
            // the app body and as the name of the content file entry.
            if (lsInternalFilename == "")
            {
                lsInternalFilename = "IntunePackage.intunewin";
            }

            writeToLogFile("looking for detection file:" + lsIntuneFile, false);

            writeToLogFile("lsArchitecture:" + lsArchitecture, false);

            writeToLogFile("lsVersionDetectPatch:" + lsVersionDetectPatch, false);

            long liTotalBytes = 0;

            try
            {
                // The size only feeds the progress figures in the upload loop; if it cannot be
                // read it stays 0. A missing file still throws to the caller when the archive is
                // opened below, because that open is outside the try around the Graph calls.
                liTotalBytes = new System.IO.FileInfo(lsIntuneFile).Length;
            }
            catch (Exception)
            {
            }

            writeToLogFile("liTotalBytes:" + liTotalBytes.ToString(), false);

            // The .intunewin file is read as a zip: Metadata/Detection.xml supplies sizes and
            // encryption info, and the Contents entry is the encrypted payload that gets uploaded.
            ZipArchive archive = new ZipArchive(File.OpenRead(lsIntuneFile), ZipArchiveMode.Read);

            // get detection data
            XmlDocument detectionXml = new XmlDocument();
            // GetEntry returns null for a missing entry, so a package without Detection.xml makes
            // Open throw here, before anything is sent.
            detectionXml.Load(archive.GetEntry("IntuneWinPackage/Metadata/Detection.xml").Open());

            // check32BitOn64System is sent as the string "True" or "False". Any architecture other
            // than x64 (case-insensitive) keeps True; x64 gives False unless lsVersionDetectPatch
            // is "forcewow6432", which sets it back to True.
            string lsCheck32 = "True";

            if (lsArchitecture.ToLower() == "x64")
            {
                lsCheck32 = "False";

                if (lsVersionDetectPatch == "forcewow6432")
                {
                    lsCheck32 = "True";
                }
            }


            writeToLogFile("now check32biton64system is " + lsCheck32, false);

            writeToLogFile("looking for logo:" + lsLogo, false);

            // Rule bodies are JSON fragments without braces, which are added when the
            // detectionRules array is assembled. The rule is chosen by overwriting in order:
            // uninstall key exists (default), MSI product code when lbIsMSI, DisplayVersion equal
            // to lsVersionDetect when that is set, and the branding value rule when branding
            // detection is "enabled". Example: lbIsMSI true with lsVersionDetect "1.2" ends with
            // the DisplayVersion rule, because the later assignment wins.
            string lsDetectionRule = @"""valueName"":"""",
                        ""@odata.type"":""#microsoft.graph.win32LobAppRegistryDetection"",
                        ""keyPath"":""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsUninstallKey + @""",
                        ""detectionType"":""exists"",
                        ""operator"":""notConfigured"",
                        ""detectionValue"":"""",
                        ""check32BitOn64System"":""" + lsCheck32 + @"""";



            if (lbIsMSI == true)
            {
                // For MSI packages the uninstall key value is used as the product code.
                lsDetectionRule = @"""@odata.type"":""#microsoft.graph.win32LobAppProductCodeDetection"",
                        ""productVersionOperator"":""notConfigured"",
                        ""productCode"":""" + lsUninstallKey + @"""";
            }
            
            writeToLogFile("versiondetect " + lsVersionDetect, false);

            if (lsVersionDetect != "")
            {
                lsDetectionRule = @"""valueName"":""DisplayVersion"",
                    ""@odata.type"":""#microsoft.graph.win32LobAppRegistryDetection"",
                    ""keyPath"":""HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsUninstallKey + @""",
                    ""detectionType"":""version"",
                    ""operator"":""equal"",
                    ""detectionValue"":""" + lsVersionDetect + @""",
                    ""check32BitOn64System"":""" + lsCheck32 + @"""";
                

                writeToLogFile("detectionrule is " + lsDetectionRule, false);



            }

            // These defaults are used by both the branding detection rule and the generated update
            // script: the value name InstallExit and the expected value "0".
            if (lsshopusebrandingdetectionvalue == "")
            {
                lsshopusebrandingdetectionvalue = "InstallExit";
            }

            writeToLogFile("brandingrootkey: " + lsBrandingRootKey, false);
            writeToLogFile("BrandingAsDetection: " + lsBrandingAsDetection, false);
            writeToLogFile("lsshopusebrandingdetectionequals: " + lsshopusebrandingdetectionequals, false);

            if (lsshopusebrandingdetectionequals == "")
            {
                lsshopusebrandingdetectionequals = "0";
            }


            // Branding key paths are written with the full hive name and JSON-escaped backslashes.
            // For example, HKLM\Software\Vendor\App becomes
            // HKEY_LOCAL_MACHINE\\Software\\Vendor\\App in the JSON text.
            if (lsBrandingRootKey != "" && lsBrandingAsDetection == "enabled")
            {
                lsDetectionRule = @"""valueName"":""" + lsshopusebrandingdetectionvalue + @""",
                    ""@odata.type"":""#microsoft.graph.win32LobAppRegistryDetection"",
                    ""keyPath"":""" + lsBrandingRootKey.Replace(@"HKLM\", @"HKEY_LOCAL_MACHINE\").Replace("\\", "\\\\") + @""",
                    ""detectionType"":""string"",
                    ""operator"":""equal"",
                    ""detectionValue"":""" + lsshopusebrandingdetectionequals + @""",
                    ""check32BitOn64System"":""False""";


                writeToLogFile("detectionrule is " + lsDetectionRule, false);
            }

            string lsDetectionRule1 = "";
            // With "both", the chosen rule stays and a second rule is added that requires the
            // branding key to exist, so detectionRules gets two entries.
            if (lsBrandingRootKey != "" && lsBrandingAsDetection == "both")
            {
                lsDetectionRule1 = @"""valueName"":"""",
                        ""@odata.type"":""#microsoft.graph.win32LobAppRegistryDetection"",
                        ""keyPath"":""" + lsBrandingRootKey.Replace(@"HKLM\", @"HKEY_LOCAL_MACHINE\").Replace("\\", "\\\\") + @""",
                        ""detectionType"":""exists"",
                        ""operator"":""notConfigured"",
                        ""detectionValue"":"""",
                        ""check32BitOn64System"":""False""";


                writeToLogFile("detectionrule1 is " + lsDetectionRule1, false);
            }

            // The logo is read outside the try, so a missing logo aborts before anything is sent
            // to Graph; its bytes go base64-encoded into largeIcon.
            byte[] logobytes = System.IO.File.ReadAllBytes(lsLogo);

            // update script

            lsshopusebrandingdetectionroot = lsshopusebrandingdetectionroot.Replace(@"HKLM\", "");

            // The branding root is split like a file path after "HKLM\" is dropped:
            // Software\Vendor\App gives parent Software\Vendor and leaf App. An exception in
            // either split leaves that part empty.
            string lsdetectionparentkey = "";
            string lsdetectionkeyvalue = "";

            try
            {
                lsdetectionparentkey = Path.GetDirectoryName(lsshopusebrandingdetectionroot);
            }
            catch (Exception)
            {
            }

            try
            {
                lsdetectionkeyvalue = Path.GetFileName(lsshopusebrandingdetectionroot);
            }
            catch (Exception)
            {
            }

            var lsupdate = new StringBuilder();

            // When a branding root or its parent is known, the script prints "1" if the branding
            // value exists and differs from lsReleaseName. It checks the exact key first, then any
            // subkey of the parent whose name contains the leaf; otherwise it prints "0". Every
            // embedded value goes through ToPowerShellLiteral, so quotes in the values cannot end
            // the string.
            if (lsshopusebrandingdetectionroot != "" || lsdetectionparentkey != "")
            {
                lsupdate.AppendLine("# Update script generated by Fentatia Framework");
                lsupdate.AppendLine("");
                lsupdate.AppendLine("$detectionparentkey = " + ToPowerShellLiteral(@"Registry::HKEY_LOCAL_MACHINE\" + lsdetectionparentkey));
                lsupdate.AppendLine("$detectionkeyvalue = " + ToPowerShellLiteral(lsdetectionkeyvalue));

                lsupdate.AppendLine("$detectionkey = " + ToPowerShellLiteral(@"Registry::HKEY_LOCAL_MACHINE\" + lsshopusebrandingdetectionroot));
                lsupdate.AppendLine("$detectionvalue = " + ToPowerShellLiteral(lsReleaseName));
                lsupdate.AppendLine("$detectionname = " + ToPowerShellLiteral(lsshopusebrandingdetectionvalue));
                lsupdate.AppendLine("");
                lsupdate.AppendLine("# first try");
                lsupdate.AppendLine("try {");
                lsupdate.AppendLine("         $finalvalue = \"\"");
                lsupdate.AppendLine("         try");
                lsupdate.AppendLine("         {");
                lsupdate.AppendLine("             $finalvalue = Get-ItemPropertyValue -Path $detectionkey -Name $detectionname  -ErrorAction Ignore");
                lsupdate.AppendLine("         }");
                lsupdate.AppendLine("         catch { }");
                lsupdate.AppendLine("          if ($finalvalue.Length -gt 0)");
                lsupdate.AppendLine("         {");
                lsupdate.AppendLine("             if ($finalvalue -ne $detectionvalue)");
                lsupdate.AppendLine("             {");
                lsupdate.AppendLine("                 Write-Output \"1\"");
                lsupdate.AppendLine("                 Exit 0");
                lsupdate.AppendLine("             }");
                lsupdate.AppendLine("         }");
                lsupdate.AppendLine("}");
                lsupdate.AppendLine("catch { }");
                lsupdate.AppendLine("");
                lsupdate.AppendLine("#second try");
                lsupdate.AppendLine("    try {");
                lsupdate.AppendLine("        $regkey = Get-Item -Path $detectionparentkey  -ErrorAction Ignore");
                lsupdate.AppendLine("        foreach($key in $regkey.GetSubKeyNames())");
                lsupdate.AppendLine("        {");
                lsupdate.AppendLine("             if ($key.Contains($detectionkeyvalue))");
                lsupdate.AppendLine("             {");
                lsupdate.AppendLine("             $subkey = $detectionparentkey + \"\\\" + $key");
                lsupdate.AppendLine("             $finalvalue = \"\"");
                lsupdate.AppendLine("             try");
                lsupdate.AppendLine("             {");
                lsupdate.AppendLine("                 $finalvalue = Get-ItemPropertyValue -Path $subkey -Name $detectionname");
                lsupdate.AppendLine("             }");
                lsupdate.AppendLine("             catch { }");
                lsupdate.AppendLine("             ");
                lsupdate.AppendLine("              if ($finalvalue.Length -gt 0)");
                lsupdate.AppendLine("             {");
                lsupdate.AppendLine("                 if ($finalvalue -ne $detectionvalue)");
                lsupdate.AppendLine("                 {");
                lsupdate.AppendLine("                     Write-Output \"1\"");
                lsupdate.AppendLine("                     Exit 0");
                lsupdate.AppendLine("                 }");
                lsupdate.AppendLine("                 }");
                lsupdate.AppendLine("             }");

                lsupdate.AppendLine("        }");
                lsupdate.AppendLine("    }");
                lsupdate.AppendLine("    catch { }");
                lsupdate.AppendLine("    Write-Output \"0\"");
                lsupdate.AppendLine("    Exit 0");
            }
            else
            {

                // Without a branding root, the script checks the subkey names under the uninstall
                // key in the normal and WOW6432Node views. It prints "1" as soon as one of them
                // contains "DisplayVersion"; when neither view matches, it prints nothing.
                lsupdate.AppendLine("# update");
                lsupdate.AppendLine("$regkey = Get-Item -Path " + ToPowerShellLiteral(@"Registry::HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + lsUninstallKey));
                lsupdate.AppendLine("foreach($key in $regkey.GetSubKeyNames())");
                lsupdate.AppendLine("{");
                lsupdate.AppendLine("    if($key.Contains(\"DisplayVersion\"))");
                lsupdate.AppendLine("    {");
                lsupdate.AppendLine("        Write-Output \"1\"");
                lsupdate.AppendLine("        Exit 0  ");
                lsupdate.AppendLine("    }");
                lsupdate.AppendLine("}");
                lsupdate.AppendLine("$regkey = Get-Item -Path " + ToPowerShellLiteral(@"Registry::HKEY_LOCAL_MACHINE\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + lsUninstallKey));
                lsupdate.AppendLine("foreach($key in $regkey.GetSubKeyNames())");
                lsupdate.AppendLine("{");
                lsupdate.AppendLine("    if($key.Contains(\"DisplayVersion\"))");
                lsupdate.AppendLine("    {");
                lsupdate.AppendLine("        Write-Output \"1\"");
                lsupdate.AppendLine("        Exit 0  ");
                lsupdate.AppendLine("    }");
                lsupdate.AppendLine("}");

            }

            // The script travels in the scriptContent field as base64 of its UTF-8 bytes.
            string lsupdatebase64 = Convert.ToBase64String(System.Text.UTF8Encoding.UTF8.GetBytes(lsupdate.ToString()));


            writeToLogFile("powershellbase64 is " + lsupdatebase64, false);


            string lsrequirement = "";

            if (lsshopusebrandingdetectionroot != "" || lsIntuneType == "required")
            {
                lsrequirement = @"""@odata.type"": ""#microsoft.graph.win32LobAppPowerShellScriptRequirement"",
                    ""operator"": ""equal"",
                    ""detectionValue"": ""1"",
                    ""displayName"": ""AutoUpdate.ps1"",
                    ""enforceSignatureCheck"": false,
                    ""runAs32Bit"": false,
                    ""runAsAccount"": ""system"",
                    ""scriptContent"": """ + lsupdatebase64 + @""",
                    ""detectionType"": ""integer""";
            }



            // Together with the block above, only lsIntuneType "required" keeps the PowerShell
            // requirement, whether or not a branding root is set. That requirement compares the
            // script output as an integer equal to 1, so the app only applies where the script
            // printed "1".
            if (lsIntuneType != "required")
            {
                lsrequirement = "";
            }

            // Repair apps replace any requirement with an existence check on the branding root
            // key, escaped the same way as the detection rules.
            if (lsIntuneType == "repair")
            {
                lsrequirement = @"""@odata.type"": ""#microsoft.graph.win32LobAppRegistryRequirement"",
                    ""check32BitOn64System"": ""False"",
                    ""keyPath"":""" + lsBrandingRootKey.Replace(@"HKLM\", @"HKEY_LOCAL_MACHINE\").Replace("\\", "\\\\") + @""",
                    ""detectionType"":""exists"",
                    ""operator"":""notConfigured"",
                    ""detectionValue"": null,
                    ""detectionType"": ""exists""";
            }      


            // make JSON stringbuilder
            var win32LobApp = new StringBuilder();
            // The body is built by concatenation, so the manufacturer, display name, release name
            // and notes are inserted as-is. The description is left empty here and set after
            // parsing.
            win32LobApp.Append("{");
            win32LobApp.Append("\"@odata.type\" : \"#microsoft.graph.win32LobApp\",");
            win32LobApp.Append("\"msiInformation\" : null,");
            win32LobApp.Append("\"minimumSupportedOperatingSystem\" : {\"v10_1607\":true},");
            win32LobApp.Append("\"fileName\" : \"" + lsInternalFilename + "\",");
            win32LobApp.Append("");
            win32LobApp.Append("\"developer\" : \"\",");
            win32LobApp.Append("\"publisher\" : \"" + lsManufacturer + "\",");

            if (lsIntuneType == "required")
            {
                win32LobApp.Append("\"displayName\" : \"" + lsDisplayNameAutoUpdate + "\",");
            }
            else if (lsIntuneType == "repair")
            {
                win32LobApp.Append("\"displayName\" : \"" + lsDisplayNameRepair + "\",");
            }
            else
            {
                win32LobApp.Append("\"displayName\" : \"" + lsDisplayName + "\",");
            }
            win32LobApp.Append("\"displayVersion\" : \"" + lsReleaseName + "\",");
            win32LobApp.Append("\"description\" : \"\",");
            win32LobApp.Append("\"owner\" : \"\",");
            win32LobApp.Append("\"notes\" : \"" + lsNotes + "\",");
            win32LobApp.Append("\"allowAvailableUninstall\": true,");
            win32LobApp.Append("");
            win32LobApp.Append("\"informationUrl\" : null,");
            win32LobApp.Append("\"privacyInformationUrl\" : null,");
            // Install and uninstall both run deliveries_setup.exe from the package, with type=i
            // and type=x.
            win32LobApp.Append("\"setupFilePath\" : \"deliveries_setup.exe\",");
            win32LobApp.Append("\"installExperience\" : {\"runAsAccount\":\"system\"},");
            win32LobApp.Append("\"installCommandLine\" : \"deliveries_setup.exe type=i\",");
            win32LobApp.Append("\"uninstallCommandLine\" : \"deliveries_setup.exe type=x\",");
            win32LobApp.Append("");
            win32LobApp.Append("\"runAs32bit\" : false,");
            win32LobApp.Append("\"isFeatured\" : false,");
            win32LobApp.Append("");
            win32LobApp.Append("\"largeIcon\" : {\"type\":\"image/png\", \"value\":\"" + Convert.ToBase64String(logobytes) + "\"},");
            win32LobApp.Append("");
            // detectionRules always holds the chosen rule; the branding existence rule follows
            // after a comma only in "both" mode.
            win32LobApp.Append("\"detectionRules\" : [");
            win32LobApp.Append("{");
            win32LobApp.Append(lsDetectionRule);
            win32LobApp.Append("}");
            if (lsDetectionRule1 != "")
            {
                win32LobApp.Append(",{");
                win32LobApp.Append(lsDetectionRule1);
                win32LobApp.Append("}");
            }
            win32LobApp.Append("],");
            win32LobApp.Append("");

            // requirementRules is left out of the body entirely when no requirement was chosen.
            if (lsrequirement != "")
            {
                win32LobApp.Append("\"requirementRules\" : [");

                if (lsrequirement != "")
                {
                    win32LobApp.Append("{");
                    win32LobApp.Append(lsrequirement);
                    win32LobApp.Append("}");
                }

                win32LobApp.Append("],");
                win32LobApp.Append("");
            }

            // The last return code has no trailing comma, which keeps the array valid; keep it
            // that way when adding codes.
            win32LobApp.Append("\"returnCodes\" : [");
            win32LobApp.Append("    {\"returnCode\":0, \"type\":\"success\"},");
            win32LobApp.Append("    {\"returnCode\":1707, \"type\":\"success\"},");
            win32LobApp.Append("    {\"returnCode\":3010, \"type\":\"softReboot\"},");
            win32LobApp.Append("    {\"returnCode\":1641, \"type\":\"hardReboot\"},");
            win32LobApp.Append("    {\"returnCode\":1618, \"type\":\"retry\"}");
            win32LobApp.Append(" ]");

            win32LobApp.Append("}");



            string json = win32LobApp.ToString();
            // Removing newlines and double spaces flattens the indented rule fragments into one
            // line. It also removes any pair of spaces inside inserted values such as names or
            // notes.
            json = json.Replace(Environment.NewLine, "").Replace("  ", "");

            writeToLogFile("create new App in Intune, parameters is " + json, true);

            var settings = new JsonSerializerSettings();
            settings.Formatting = Newtonsoft.Json.Formatting.Indented;

            try
            {
                // Parsing and re-serializing lets Json.NET write lsDescription with proper
                // escaping. If the concatenated text does not parse, the catch only logs, and the
                // unparsed body is posted with an empty description.
                dynamic jsonparsed = JsonConvert.DeserializeObject(json, settings);

                jsonparsed.description = lsDescription;



                json = jsonparsed.ToString(Newtonsoft.Json.Formatting.None);

                writeToLogFile("now properly deserialized", false);

            }
            catch (Exception ee)
            {
                writeToLogFile("not properly deserialized " + ee.Message, false);
            }

            writeToLogFile("create new App in Intune, x parameters is " + json, true);

            writeToLogFile("create new App in Intune", false);
            lsResult = "";

            // CREATE APP
            try
            {
                // Creates the app. The id in the response is the value this method returns and the
                // root of every later URL.
                var jsonobj = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps", "POST", json, FetchDataType.direct);
                writeToLogFile("jsonobj " + jsonobj.ToString(), false);
                lsResult = jsonobj["id"];


                // CREATE PACKAGE FILE ENTRY

                writeToLogFile("create new contentVersion", false);

                // An empty POST creates a new content version, whose id becomes part of the file
                // URLs.
                jsonobj = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsResult + "/microsoft.graph.win32LobApp/contentVersions", "POST", "{}", FetchDataType.direct);

                string lsintunefileid = jsonobj["id"];


                writeToLogFile("create new file", false);

                // size comes from UnencryptedContentSize in Detection.xml, and sizeEncrypted from
                // the stored length of the inner package entry in the zip.
                json = @"{ 
                ""@odata.type"" : ""#microsoft.graph.mobileAppContentFile"",
                ""name"" : """ + lsInternalFilename + @""",
                ""size"" : " + detectionXml.SelectSingleNode("/ApplicationInfo/UnencryptedContentSize").InnerText + @",
                ""sizeEncrypted"" : " + archive.GetEntry("IntuneWinPackage/Contents/IntunePackage.intunewin").CompressedLength.ToString() + @",
                ""isDependency"" : false,
                ""manifest"" : null,
            }";

                json = json.Replace(Environment.NewLine, "").Replace("  ", "");

                jsonobj = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsResult + "/microsoft.graph.win32LobApp/contentVersions/" + lsintunefileid + "/files", "POST", json, FetchDataType.direct);

                string lsfileid = jsonobj["id"];



                // lsbaseuri addresses the content file; the status waits, renewUpload and commit
                // all act on it.
                string lsbaseuri = @"https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsResult + "/microsoft.graph.win32LobApp/contentVersions/" + lsintunefileid + "/files/" + lsfileid;

                writeToLogFile("wait for Azure to create file", false);

                // AZURE WAIT 

                jsonobj = azureWait(lsbaseuri, "azureStorageUriRequestSuccess");

                // azureWait is given the state name to wait for, and its result carries the
                // storage URI. That URI already has a query string, so the block parameters are
                // appended with "&".
                string lssasuri = jsonobj["azureStorageUri"];
            

                // get encryption info

                writeToLogFile("read encryptionInfo from 'Detection.xml' in 'deliveries_setup.intunewin'", false);

                // Each child of EncryptionInfo becomes a string property with its first letter
                // lower-cased: <AbcDef>x</AbcDef> gives "abcDef":"x". The trailing comma is
                // trimmed before the braces are closed.
                string lsfile1json = @"{""fileEncryptionInfo"":{";

                foreach (XmlNode node in detectionXml.SelectSingleNode("/ApplicationInfo/EncryptionInfo").ChildNodes)
                {
                    lsfile1json = lsfile1json + @"""" + FirstLetterToLowerCase(node.Name) + @""":""" + node.InnerText + @""",";
                }

                lsfile1json = lsfile1json.TrimEnd(',');

                lsfile1json += "}}";

                // UPLOAD LOOP

                // IntuneWinPackage/Contents/IntunePackage.intunewin > in die sasuri hochladen, chunke

                Stream reader = archive.GetEntry("IntuneWinPackage/Contents/IntunePackage.intunewin").Open();

                writeToLogFile("finally upload the file!!!", false);

                // upload

                var client = new HttpClient();
                // Block IDs are collected in upload order into a Put Block List body, each listed
                // under <Latest>.
                var blockIDsList = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BlockList>";

                using (var binaryReader = new BinaryReader(reader))
                {
                    // Chunks are 6,291,456 bytes (6 × 1024 × 1024). ReadBytes returns fewer bytes
                    // at the end of the entry and an empty array once it is exhausted, which ends
                    // the loop.
                    int chunkSize = 6291456;
                    int chunkId = 0;
                    var roundTimer = new Stopwatch();
                    roundTimer.Start();

                    var currentChunk = binaryReader.ReadBytes(chunkSize);
                    writeToLogFile("bytes lenght " + currentChunk.Length.ToString(), false);
                    while (currentChunk.Length != 0)
                    {
                        try
                        {
                            // The renewal posts renewUpload with the encryption JSON and waits for
                            // the renewal state. The new URI then replaces lssasuri before the
                            // timer restarts.
                            if (roundTimer.ElapsedMilliseconds > 420000)
                            {
                                // 7 min
                                writeToLogFile("upload 7min timeout: request new upload url", false);

                                // get renewed upload URI and update sas_uri

                                jsonobj = msgraph_request(lsbaseuri + "/renewUpload", "POST", lsfile1json, FetchDataType.cached);

                                writeToLogFile("wait for Azure to create new upload url", false);

                                jsonobj = azureWait(lsbaseuri, "azureStorageUriRenewalSuccess");

                                lssasuri = jsonobj["azureStorageUri"];

                                roundTimer.Restart();

                            }

                            // chunk


                            string base64 = Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(chunkId.ToString("D4")));

                            // A block ID is the chunk number as four digits, base64-encoded so
                            // every ID has the same length: chunk 7 gives "0007", then "MDAwNw==".
                            blockIDsList = blockIDsList + @"<Latest>" + base64 + "</Latest>";

                            // Only the part before '?' is logged, which keeps the signature query
                            // out of the log.
                            writeToLogFile("PUT " + (lssasuri ?? "").Split('?')[0] + "&comp=block&blockid=" + base64, false);

                            double div = 0;
                            // Progress counts whole chunks: a 20,000,000-byte file gives div = 3
                            // by integer division, so chunk 1 logs about 33%. For a file under one
                            // chunk, div is 0 and the division gives NaN or infinity. The Int32
                            // conversion then throws inside its catch, which leaves
                            // gi_UploadProgress unchanged.
                            try { div = Convert.ToDouble(Convert.ToInt64(liTotalBytes / Convert.ToInt64(chunkSize))); }
                            catch { }

                            double percentage = 0;
                            try { percentage = (chunkId / div) * 100; }
                            catch { };

                            writeToLogFile("percent is " + percentage.ToString(), false);
                            try { gi_UploadProgress = Convert.ToInt32(percentage); }
                            catch { }

                            string uploadrate = "?%";
                            // The rate reads like "1/3 33%", using the same whole-chunk total.
                            try { uploadrate = chunkId.ToString() + "/" + Convert.ToInt64(liTotalBytes / Convert.ToInt64(chunkSize)).ToString() + " " + gi_UploadProgress.ToString() + "%"; }
                            catch { }

                            writeToLogFile("***************** uploading " + uploadrate, false);                            

                            var byteAreaContent = new ByteArrayContent(currentChunk);

                            byteAreaContent.Headers.Add("x-ms-blob-type", "BlockBlob");

                            try
                            {

                                // Result blocks until the PUT finishes. A failed block is only
                                // logged, and the loop goes on to the next chunk.
                                client.PutAsync(lssasuri + "&comp=block&blockid=" + base64, byteAreaContent).Result.EnsureSuccessStatusCode();

                            }
                            catch (Exception ee)
                            {
                                writeToLogFile("EXCEPTION UPLOAD: " + ee.ToString(), false);
                            }

                            // next
                            currentChunk = binaryReader.ReadBytes(chunkSize);
                            // The next chunk is read before chunkId is incremented, so the IDs
                            // follow the chunk order starting at 0.
                            chunkId++;
                        }
                        catch (Exception ee)
                        {
                            writeToLogFile("*****************  error " + ee.Message, false);
                        }
                    }

                    blockIDsList = blockIDsList + "</BlockList>";

                    // commit, finalize upload

                    writeToLogFile("finalize upload", false);

                    writeToLogFile("PUT " + (lssasuri ?? "").Split('?')[0] + "&comp=blocklist", false);

                    writeToLogFile(blockIDsList, false);

                    // blockidlist of chunks must be uploaded in right order

                    var request = new StringContent(blockIDsList);

                    // EnsureSuccessStatusCode throws into the outer catch when the block list
                    // commit fails, which skips the Graph commit steps.
                    var responseMSG = client.PutAsync(lssasuri + "&comp=blocklist", request).Result;

                    responseMSG.EnsureSuccessStatusCode();

                    writeToLogFile(responseMSG.ToString(), false);

                    // Sets the shared progress to -1 once the blob has been committed.
                    gi_UploadProgress = -1;
                }


                // COMMIT UPLOADED FILE (in own encryptedformat) 

                writeToLogFile("commit the file", false);

                // The commit posts the encryption JSON built from Detection.xml. The code then
                // waits for commitFileSuccess before changing the app.
                jsonobj = msgraph_request(lsbaseuri + "/commit", "POST", lsfile1json, FetchDataType.direct);

                writeToLogFile("wait for Azure to commit the file", false);

                azureWait(lsbaseuri, "commitFileSuccess");


                // COMMIT THE APP WITH FILEID

                writeToLogFile("commit contentVersion (the file) to App", false);


                // The final PATCH sets committedContentVersion to the content version created
                // earlier, which links the uploaded file to the app.
                json = @"{
                ""@odata.type"" : ""#microsoft.graph.win32LobApp"",
                ""committedContentVersion"" : """ + lsintunefileid + @"""
            }";

                json = json.Replace(Environment.NewLine, "").Replace("  ", "");

                jsonobj = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsResult, "PATCH", json, FetchDataType.direct);

            }
            catch (Exception ex)
            {
                // A failure after the app was created is only logged here, so the returned ID can
                // belong to an app whose content was never committed.
                writeToLogFile("***************** crashed because of " + ex.Message, true);
            }

            return lsResult;
        }

        /// <summary>
        /// Wraps a value in single quotes as a PowerShell literal, doubling any embedded quote:
        /// it's becomes 'it''s', and null becomes ''.
        /// </summary>
        private static string ToPowerShellLiteral(string lsValue)
        {
            return "'" + (lsValue ?? "").Replace("'", "''") + "'";
        }
       
    }
}

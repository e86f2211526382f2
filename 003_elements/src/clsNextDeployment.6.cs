/*
 * Builds an XML application configuration for a setup executable from a table of named parameters
 * and writes it into the deployment folder. The method first collects the values it needs by
 * matching row names. It then normalizes the log path and name values and appends the XML line by
 * line, using fixed defaults wherever a value is empty. Finally it prepares the target folder and
 * removes any old config file. Unless the deployment value contains "msix", it saves the text
 * through XmlDocument and writes the raw text instead if parsing fails.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using ZetaLongPaths;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace elements
{
    public partial class clsNextDeployment
    {

        /// <summary>
        /// Expects a table whose rows have "name" and "value" columns. NextFastPackage.DeployPath
        /// and InternalPath must already be set, because the output file path is their
        /// concatenation plus a backslash and the file name. The method returns nothing, so its
        /// result can only be seen on disk and in the log.
        /// </summary>
        public void ApplyGuidelineParametersToDeliveries(System.Data.DataTable loParameterTable)
        {
            writeToLogFile("ApplyGuidelineParametersToDeliveries", false);
            // Every value starts empty, and the branches below treat an empty string as not
            // supplied, so a missing row and an empty value behave the same.
            string lsShoplog = "";
            string lsShoplogScript = "";
            string lsShoplogExe = "";
            string lsShopLogGeneral = "";
            string lsShopLogScriptSplit = "";
            string lsShopLogExeSplit = "";
            string lsShopActiveSetup = "";
            string lsShopActiveSetupType = "";
            string lsShopDeployment = "";
            // Names are lowercased before matching, so "ShopLog" and "shoplog" both match, but
            // values are not trimmed. If a name appears in several rows, the last row wins because
            // each match overwrites the earlier one. Unknown names are ignored.
            foreach (DataRow laRow in loParameterTable.Rows)
            {
                switch (laRow["name"].ToString().ToLower())
                {
                    case "shoplog":
                        lsShoplog = laRow["value"].ToString();
                        break;
                    case "shoploggeneral":
                        lsShopLogGeneral = laRow["value"].ToString();
                        break;
                    case "shoplogscriptname":
                        lsShoplogScript = laRow["value"].ToString();
                        break;
                    case "shoplogexename":
                        lsShoplogExe = laRow["value"].ToString();
                        break;
                    case "shoplogscriptsplit":
                        lsShopLogScriptSplit = laRow["value"].ToString();
                        break;
                    case "shoplogexesplit":
                        lsShopLogExeSplit = laRow["value"].ToString();
                        break;
                    case "shopactivesetup":
                        lsShopActiveSetup = laRow["value"].ToString();
                        break;
                    case "shopactivesetuptype":
                        lsShopActiveSetupType = laRow["value"].ToString();
                        break;
                    case "shopdeployment":
                        lsShopDeployment = laRow["value"].ToString();
                        break;

                }
            }
            writeToLogFile("lsshoplog2: " + lsShoplog, false);
            // Each of the four log values goes through the same three steps in this order: HTML
            // character conversion, then log name resolution, then naming-variable replacement
            // against the parameter table. The split, active setup and deployment values skip
            // these steps and are used exactly as read.
            clsString loString = new clsString();
            lsShoplog = loString.ConvertFromHTMLCharacters(lsShoplog);
            lsShoplog = NextFastPackage.ResolveLogName(lsShoplog, loParameterTable);
            lsShoplog = NextFastPackage.ReplaceAllNamingVariables(lsShoplog, true, loParameterTable);
            lsShoplogExe = loString.ConvertFromHTMLCharacters(lsShoplogExe);
            lsShoplogExe = NextFastPackage.ResolveLogName(lsShoplogExe, loParameterTable);
            lsShoplogExe = NextFastPackage.ReplaceAllNamingVariables(lsShoplogExe, true, loParameterTable);
            lsShoplogScript = loString.ConvertFromHTMLCharacters(lsShoplogScript);
            lsShoplogScript = NextFastPackage.ResolveLogName(lsShoplogScript, loParameterTable);
            lsShoplogScript = NextFastPackage.ReplaceAllNamingVariables(lsShoplogScript, true, loParameterTable);
            lsShopLogGeneral = loString.ConvertFromHTMLCharacters(lsShopLogGeneral);
            lsShopLogGeneral = NextFastPackage.ResolveLogName(lsShopLogGeneral, loParameterTable);
            lsShopLogGeneral = NextFastPackage.ReplaceAllNamingVariables(lsShopLogGeneral, true, loParameterTable);
            // Only one trailing backslash is removed, because the XML below appends its own. For
            // example, "C:\Logs\" becomes "C:\Logs" and is written as "C:\Logs\". The shoplog
            // value gets no such trimming before a backslash is added to it.
            if (lsShopLogGeneral.EndsWith("\\"))
            {
                lsShopLogGeneral = lsShopLogGeneral.Substring(0, lsShopLogGeneral.Length - 1);
            }
            writeToLogFile("lsshoplog2: [" + lsShoplog + "]", false);
            writeToLogFile("stringbui9lder: ", false);
            // The XML is built as plain text and values are concatenated without escaping. A value
            // containing an unescaped & or < therefore does not form well-formed XML, which sends
            // the save down the raw-write branch further on.
            System.Text.StringBuilder laStringBuilder = new System.Text.StringBuilder();
            try
            {
                laStringBuilder.AppendLine("<?xml version=\"1.0\"?>");
                laStringBuilder.AppendLine("<configuration>");
                laStringBuilder.AppendLine("<configSections>");
                laStringBuilder.AppendLine("    <sectionGroup name=\"applicationSettings\" type=\"System.Configuration.ApplicationSettingsGroup, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" >");
                laStringBuilder.AppendLine("        <section name=\"SetupExe.Properties.Settings\" type=\"System.Configuration.ClientSettingsSection, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\" requirePermission=\"false\" />");
                laStringBuilder.AppendLine("    </sectionGroup>");
                laStringBuilder.AppendLine("</configSections>");
                laStringBuilder.AppendLine("<startup><supportedRuntime version=\"v4.0\" /></startup><applicationSettings>");
                laStringBuilder.AppendLine("        <SetupExe.Properties.Settings>");
                laStringBuilder.AppendLine("            <setting name=\"LogfilePath\" serializeAs=\"String\">");
                // When shoplog is empty, every log path, name and split setting takes its fixed
                // default. Script and exe names and split flags are only honoured when shoplog is
                // set.
                if (lsShoplog != "")
                {
                    // The processed shoplog plus a trailing backslash is the path for both
                    // LogfilePath and ExeLogfilePath.
                    laStringBuilder.AppendLine("                <value>" + lsShoplog +"\\" + "</value>");
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>%SYSTEMROOT%\\debug\\deliveries_setupEXE_tasks\\</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"LogfileName\" serializeAs=\"String\">");
                if (lsShoplog != "")
                {
                    if (lsShoplogScript != "")
                    {
                        laStringBuilder.AppendLine("                <value>" + lsShoplogScript + "</value>");
                    }
                    else
                    {
                        // Bracketed tokens such as [ProductCode] are written literally; this
                        // method does not replace them.
                        laStringBuilder.AppendLine("                <value>[ProductCode]_deploy.log</value>");
                    }
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>[ProductCode].log</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"ExeLogfilePath\" serializeAs=\"String\">");
                if (lsShoplog != "")
                {
                    laStringBuilder.AppendLine("                <value>" + lsShoplog + "\\"  +"</value>");
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>%SYSTEMROOT%\\debug\\MSIPackages\\</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"ExeLogfileName\" serializeAs=\"String\">");
                if (lsShoplog != "")
                {
                    if (lsShoplogExe != "")
                    {
                        laStringBuilder.AppendLine("                <value>" + lsShoplogExe + "</value>");
                    }
                    else
                    {
                        laStringBuilder.AppendLine("                <value>[ProductCode]_application.log</value>");
                    }
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>[ProductCode].log</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"ExeLogFileSplit\" serializeAs=\"String\">");
                if (lsShoplog != "")
                {
                    if (lsShopLogExeSplit != "")
                    {
                        laStringBuilder.AppendLine("                <value>" + lsShopLogExeSplit + "</value>");
                    }
                    else
                    {
                        laStringBuilder.AppendLine("                 <value>false</value>");
                    }
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>false</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"LogfileSplit\" serializeAs=\"String\">");
                if (lsShoplog != "")
                {
                    if (lsShopLogScriptSplit != "")
                    {
                        laStringBuilder.AppendLine("                <value>" + lsShopLogScriptSplit + "</value>");
                    }
                    else
                    {
                        laStringBuilder.AppendLine("                 <value>false</value>");
                    }
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>false</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                // An active setup type of exactly "advanced" (case-sensitive) forces the language
                // to "none" and ignores shopactivesetup. Otherwise an empty value or "vbscript" in
                // any letter case yields "vbscript". Any other value is written as given, so
                // "PowerShell" stays "PowerShell".
                if (lsShopActiveSetupType == "advanced")
                {
                    laStringBuilder.AppendLine("            <setting name=\"ActiveSetupLanguage\" serializeAs=\"String\">");
                    laStringBuilder.AppendLine("                <value>none</value>");
                    laStringBuilder.AppendLine("            </setting>");

                }
                else
                {
                    if (lsShopActiveSetup == "" || lsShopActiveSetup.ToLower() == "vbscript")
                    {
                        laStringBuilder.AppendLine("            <setting name=\"ActiveSetupLanguage\" serializeAs=\"String\">");
                        laStringBuilder.AppendLine("                <value>vbscript</value>");
                        laStringBuilder.AppendLine("            </setting>");
                    }
                    else
                    {
                        laStringBuilder.AppendLine("            <setting name=\"ActiveSetupLanguage\" serializeAs=\"String\">");
                        laStringBuilder.AppendLine("                <value>" + lsShopActiveSetup + "</value>");
                        laStringBuilder.AppendLine("            </setting>");
                    }
                }
                // The exception and general logs share one path: shoploggeneral (already trimmed
                // above) or a shared default. Their file names are fixed templates.
                laStringBuilder.AppendLine("            <setting name=\"ExceptionLogfilePath\" serializeAs=\"String\">");
                if (lsShopLogGeneral != "")
                {
                    laStringBuilder.AppendLine("                <value>" + lsShopLogGeneral + "\\" + "</value>");
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>%SYSTEMROOT%\\debug\\Deliveries_setupEXE\\</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"ExceptionlLogfileName\" serializeAs=\"String\">");
                laStringBuilder.AppendLine("                <value>[Year]_[MM]_APPL_Exceptions.log</value>");
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"GeneralLogfilePath\" serializeAs=\"String\">");
                if (lsShopLogGeneral != "")
                {
                    laStringBuilder.AppendLine("                <value>" + lsShopLogGeneral + "\\" + "</value>");
                }
                else
                {
                    laStringBuilder.AppendLine("                <value>%SYSTEMROOT%\\debug\\Deliveries_setupEXE\\</value>");
                }
                laStringBuilder.AppendLine("            </setting>");
                laStringBuilder.AppendLine("            <setting name=\"GeneralLogfileName\" serializeAs=\"String\">");
                laStringBuilder.AppendLine("                <value>[Year]_[MM]_APPL_Starts.log</value>");
                laStringBuilder.AppendLine("            </setting>");

                laStringBuilder.AppendLine("        </SetupExe.Properties.Settings>");
                laStringBuilder.AppendLine("    </applicationSettings>");
                laStringBuilder.AppendLine("</configuration>");
            }
            catch (Exception ex)
            {
                // Only exceptions raised while appending are caught here; whatever text was built
                // so far is still used below.
                writeToLogFile("ex.message " + ex.Message, false);
            }
            writeToLogFile("saving tox " + NextFastPackage.DeployPath + InternalPath , false);
            // Each filesystem step has its own try with an empty catch, so a failure to create a
            // folder or delete the old file does not stop the next step. The base folder is
            // created before the subfolder inside it.
            try
            {
                ZlpIOHelper.CreateDirectory(NextFastPackage.DeployPath);
            }
            catch { }

            try
            {
                ZlpIOHelper.CreateDirectory(NextFastPackage.DeployPath + InternalPath);
            }
            catch { }
            try
            {
                // The old config is deleted before the msix check, so for msix deployments the
                // folder ends up without this file.
                ZlpIOHelper.DeleteFile(NextFastPackage.DeployPath + InternalPath + "\\" + "Deliveries_Setup.exe.config");
            }
            catch { }
            // Contains is case-sensitive, so only the lowercase substring skips writing. For
            // example, "appx+msix" skips the write, while "MSIX" does not.
            if (lsShopDeployment.Contains("msix") == false)
            {
                try
                {
                    // Loading the text into an XmlDocument checks that it is well-formed, and Save
                    // then writes it with the document's own formatting. A failure during Save is
                    // swallowed here and does not reach the raw-write branch.
                    System.Xml.XmlDocument loDoc = new System.Xml.XmlDocument();
                    loDoc.Load(new System.Xml.XmlTextReader(new System.IO.StringReader(laStringBuilder.ToString())));
                    try
                    {
                        loDoc.Save(NextFastPackage.DeployPath + InternalPath + "\\" + "Deliveries_Setup.exe.config");
                    }
                    catch
                    { }
                }
                catch(Exception ex)
                {
                    // When parsing fails, the built text and the error message are logged, and the
                    // unparsed text is written directly so a file is still produced.
                    writeToLogFile(laStringBuilder.ToString(), false);
                    writeToLogFile("fix: " + ex.Message, false);
                    try
                    {
                        System.IO.File.WriteAllText(NextFastPackage.DeployPath + InternalPath + "\\" + "Deliveries_Setup.exe.config", laStringBuilder.ToString());
                    }
                    catch
                    {
                    }
                }
            }
            // This closing log entry is written whether or not any of the steps above succeeded.
            writeToLogFile("must create " + NextFastPackage.DeployPath + InternalPath, false);
        }
    }
}

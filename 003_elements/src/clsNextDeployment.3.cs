/*
 * Rewrites a package's deployment XML from a table of named guideline parameters, then loads the
 * result back into NextFastPackage.Deploy. The document is serialized once to an indented string,
 * and almost every step edits that string. A step reads one parameter by name from the table,
 * pulls out the text of the install, uninstall or repair section with FindBetween, splices task
 * elements into it by string or regex replacement, and puts the section back. A few steps parse
 * the string into an XmlDocument, change nodes through helper methods and serialize it again.
 * Steps run in a fixed order, and later ones search text that earlier ones produced, so moving a
 * block can change which anchors and guards it finds.
 */
using System;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;
using Deliveries;
using OfficeOpenXml;
using System.Security;
using System.Data.SqlTypes;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Policy;
using ZetaLongPaths;




namespace elements
{
    public partial class clsNextDeployment
    {

        /// <summary>
        /// Expects loParameterTable to have string columns named name, value and custom, because
        /// several loops read them without a guard. Single options are read with
        /// Select("name='...'") and a foreach that keeps the last matching row. A duplicate name
        /// therefore means the later row wins, and a missing name leaves the default of "". With
        /// the DataTable's default CaseSensitive of false, those filters match names in any letter
        /// case. NextFastPackage.Deploy must already hold a loaded document, and its properties
        /// (Product, Version, UninstallKey and others) feed most of the generated registry paths
        /// and values.
        /// </summary>
        public void ApplyGuidelineParametersToXML(DataTable loParameterTable)
        {

            writeToLogFile("starting ApplyGuidelineParametersToXML 0",false);
            writeToLogFile("applyguidelineparameterstoxml deploy is "+NextFastPackage.DeployAsString,false);


            // The indented XmlTextWriter writes attributes in double quotes and empty elements as
            // "<name />". The literal search strings below depend on exactly that form, for
            // example "<enableinstallgui unattended=\"true\" />". Because the writer sits on a
            // StringWriter, the XML declaration names utf-16; near the end that is rewritten to
            // utf-8 before the text is parsed back.
            var sw = new System.IO.StringWriter();
            var xw = new XmlTextWriter(sw);
            xw.Formatting = System.Xml.Formatting.Indented;
            NextFastPackage.Deploy.WriteTo(xw);
            // From here on, every step works on lsDeployXMLContent. NextFastPackage.Deploy is left
            // untouched until the very end, when it is replaced by the parsed result of all edits.
            String lsDeployXMLContent = sw.ToString();

            writeToLogFile("starting ApplyGuidelineParametersToXML 1", false);




            // An empty filter makes Select return every row. Each log line has its own try, so a
            // row with a missing column is skipped here, although the unguarded loops further down
            // read the same columns.
            foreach (DataRow lrGuidelineRow in loParameterTable.Select(""))
            {
                try { writeToLogFile(lrGuidelineRow["name"].ToString() + ": " + lrGuidelineRow["value"].ToString(), false);  } catch { }
            }

            #region setup some parameters

            // Only the value "askuser" has an effect later, where it puts an interactive
            // serviceui.exe step first in the install tasks. The custom-row loop below can also
            // set it.
            String lsShopProcess = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopprocess'"))
            {
                lsShopProcess = lrGuidelineRow["value"].ToString();
            }
            
            #endregion

            #region basic changes


            String lsAfterCustomEvent = "";
            // Rows flagged custom count when custom is "true" in any letter case, while their
            // value must match exactly. A custom value of "askuser" overrides the shopprocess
            // setting. The values "softreboot" and "informreboot" go into lsAfterCustomEvent, and
            // the last matching row wins. A table without a custom column throws here, because
            // nothing guards this loop.
            foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
            {
                if (lrGuidelineRow["custom"].ToString().ToLower() == "true")
                {
                    if (lrGuidelineRow["value"].ToString()=="askuser") { lsShopProcess = "askuser"; }
                    if (lrGuidelineRow["value"].ToString() == "softreboot") { lsAfterCustomEvent = "softreboot"; }
                    if (lrGuidelineRow["value"].ToString() == "informreboot") { lsAfterCustomEvent = "informreboot"; }
                }
            }
            
            
            writeToLogFile("lsdeployxmlc"+lsDeployXMLContent, false);
           
            
            // lsType, lsArchitecture and lsProductCode are taken once from the unmodified text, so
            // later edits to those elements do not change them. Type and architecture are
            // lowercased so that the later comparisons with "silent" and "x64" ignore letter case.
            // The product code keeps its case because it becomes part of registry paths.
            String lsType = "";
            lsType = FindBetween(lsDeployXMLContent, "<type>", "</type>").ToLower();

            String lsArchitecture = "";
            lsArchitecture = FindBetween(lsDeployXMLContent, "<architecture>", "</architecture>").ToLower();

            String lsProductCode = "";
            lsProductCode = FindBetween(lsDeployXMLContent, "<productcode>", "</productcode>");

            // Replaces the whole productversion element only when the package has a version and
            // the text differs. The search is for the exact "<productversion>old</productversion>"
            // text, so an element written any other way is left alone. For example,
            // "<productversion>1.0</productversion>" with Version "1.1" becomes
            // "<productversion>1.1</productversion>". Any exception is swallowed and leaves the
            // text unchanged.
            try
            {
                if (NextFastPackage.Version != "")
                {

                    String lsCurrentMetaVersion = FindBetween(lsDeployXMLContent, "<productversion>", "</productversion>");
                    if (lsCurrentMetaVersion != NextFastPackage.Version)
                    {
                        lsDeployXMLContent = lsDeployXMLContent.Replace("<productversion>" + lsCurrentMetaVersion + "</productversion>", "<productversion>" + NextFastPackage.Version + "</productversion>");
                    }
                }
            }
            catch { }




            // This is an exact, case-sensitive literal swap of one packager value to "shop"; any
            // other packager value stays as it is.
            lsDeployXMLContent = lsDeployXMLContent.Replace("<packager>fentatia</packager>", "<packager>shop</packager>");


            #endregion

            writeToLogFile("internalid: " + NextFastPackage.InternalId, false);
            // Left-pads InternalId with zeros to at least eight characters. For "123" the first 5
            // characters of the zero string are prefixed, giving "00000123". An id of eight or
            // more characters is used unchanged. alsarenid later becomes the PackageID value and
            // the tail of the wrapper registry key name.
            String alsarenid = "00000000";
            alsarenid = NextFastPackage.InternalId;
            if (alsarenid.Length < 8) { alsarenid = "0000000000000000".Substring(0, 8 - alsarenid.Length) + alsarenid; }
            writeToLogFile("alsarenid " + alsarenid, false);




            // For every removeexistingsoftware row with a non-empty value, a
            // removeexistingsoftware element is put in front of the existing install tasks body.
            // The body is swapped with String.Replace over the whole document, so an identical
            // body in another section changes too. If the extracted body is empty, Replace throws
            // ArgumentException. The value goes into the attribute without escaping, so it must
            // already be valid attribute text.
            foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
            {
                
                if (lrGuidelineRow["name"].ToString().ToLower()=="removeexistingsoftware" && lrGuidelineRow["value"].ToString().ToLower()!="")
                {
                    String lsOldInstallPlusUninstallkey = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                    lsOldInstallPlusUninstallkey = FindBetween(lsOldInstallPlusUninstallkey, "<tasks>", "</tasks>");


                    // For example, a tasks body "<msiexec ... />" with the value "App" becomes
                    // '<removeexistingsoftware uninstalltype="displayname" value="App" /><msiexec
                    // ... />', so the removal runs before anything else in the install.
                    String lsNewInstall = "<removeexistingsoftware uninstalltype=\"displayname\" value=\"" + lrGuidelineRow["value"].ToString() + "\" />" + lsOldInstallPlusUninstallkey;
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstallPlusUninstallkey, lsNewInstall);


                }
            }

            // Both ids are MD5-based GUID strings from the same concatenation, differing only in
            // the final "install" or "uninstall" suffix, and both are uppercased. They depend only
            // on product, version, release name and uninstall key, so rebuilding the same package
            // gives the same GUID. That keeps the Active Setup Advanced key paths built near the
            // end stable.
            String guidPackage = clsString.ConvertToMd5HashGUID(NextFastPackage.Product + NextFastPackage.Version + NextFastPackage.ReleaseName + NextFastPackage.UninstallKey + "install").ToUpper();
            String guidPackageUninstall = clsString.ConvertToMd5HashGUID(NextFastPackage.Product + NextFastPackage.Version + NextFastPackage.ReleaseName + NextFastPackage.UninstallKey + "uninstall").ToUpper();
            // The ARP Contact, Comments, HelpLink, HelpTelephone, URLInfoAbout and URLUpdateInfo
            // options are handled only when the original <type> text is "silent" in any case. Each
            // option uses the last matching row, and an empty or missing value skips its block.
            if (lsType == "silent")
            {
                String lsARPLEGACYCCL = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparplegacycontact'"))
                {
                    lsARPLEGACYCCL = lrGuidelineRow["value"].ToString();
                }
                if (lsARPLEGACYCCL != "")
                {
                    // The Contact value is appended at the end of the install tasks, after the
                    // product's own steps, so it is written once the product has set up its
                    // Uninstall entry.
                    String lsOldInstallToModify = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                    // The registry view follows the architecture read from the original XML.
                    // Anything other than "x64" writes under WOW6432Node, and "x64" uses the
                    // native Uninstall key. For product code "{ABC}" on x64, the path becomes
                    // HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\{ABC}.
                    String lsRegPath = "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    if (lsArchitecture == "x64")
                    {
                        lsRegPath = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    }


                    // Regex.Replace with IgnoreCase adds the element before every "</tasks>" in
                    // the install text, so nested tasks blocks would each get a copy. Because the
                    // value is part of the replacement string, a "$" sequence in it is read as a
                    // substitution token rather than literal text.
                    String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstallToModify, "</tasks>", "<addregkey path=\"" + lsRegPath + "\" name=\"Contact\" value=\"" + lsARPLEGACYCCL + "\" type=\"REG_SZ\" /></tasks>", RegexOptions.IgnoreCase);

                    // The section goes back through replacewholedeploysectionwithnewcontent with
                    // the section name. Most later blocks instead call String.Replace with the old
                    // section text as the search key.
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);



                    // In uninstall, the removal goes right after "<tasks>", so it runs before the
                    // existing uninstall steps. Repair gets the same addregkey as install, so a
                    // repair writes the value again.
                    lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>"), "<tasks>", "<tasks><removeregkey path=\"" + lsRegPath + "\" name=\"Contact\" />", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "uninstall", lsNewInstall);


                    lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<addregkey path=\"" + lsRegPath + "\" name=\"Contact\" value=\"" + lsARPLEGACYCCL + "\" type=\"REG_SZ\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);

                }

                // Comments follows the same pattern, with "[remove]" as a sentinel. That sentinel
                // adds a removeregkey to install and repair and leaves uninstall alone. Any other
                // non-empty value is written like Contact: added at the end of install and repair,
                // and removed first thing in uninstall.
                lsARPLEGACYCCL = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparplegacycomments'"))
                {
                    lsARPLEGACYCCL = lrGuidelineRow["value"].ToString();
                }
                if (lsARPLEGACYCCL != "")
                {
                    String lsRegPath = "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    if (lsArchitecture == "x64")
                    {
                        lsRegPath = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    }
                    if (lsARPLEGACYCCL == "[remove]")
                    {
                        // The removal sits at the end of the install tasks, after the product's
                        // own steps. A Comments value the product writes during install is
                        // therefore deleted afterwards.
                        string lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"Comments\" /></tasks>", RegexOptions.IgnoreCase);
                        lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);

                        lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"Comments\" /></tasks>", RegexOptions.IgnoreCase);
                        lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);
                    }
                    else
                    {
                        string lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), "</tasks>", "<addregkey path=\"" + lsRegPath + "\" name=\"Comments\" value=\"" + lsARPLEGACYCCL + "\" type=\"REG_SZ\" /></tasks>", RegexOptions.IgnoreCase);
                        lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);

                        lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>"), "<tasks>", "<tasks><removeregkey path=\"" + lsRegPath + "\" name=\"Comments\" />", RegexOptions.IgnoreCase);
                        lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "uninstall", lsNewInstall);
                        lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<addregkey path=\"" + lsRegPath + "\" name=\"Comments\" value=\"" + lsARPLEGACYCCL + "\" type=\"REG_SZ\" /></tasks>", RegexOptions.IgnoreCase);
                        lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);


                    }

                }
                // For HelpLink, only the "[remove]" sentinel acts, adding a removeregkey to
                // install and repair. Any other value, including a real link, is ignored. The next
                // three blocks follow the same rule.
                lsARPLEGACYCCL = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparplegacyhelplink'"))
                {
                    lsARPLEGACYCCL = lrGuidelineRow["value"].ToString();
                }
                if (lsARPLEGACYCCL == "[remove]")
                {
                    String lsRegPath = "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    if (lsArchitecture == "x64")
                    {
                        lsRegPath = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    }
                    String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"HelpLink\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);

                    lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"HelpLink\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);

                }
                // Same "[remove]"-only handling, for the HelpTelephone value.
                lsARPLEGACYCCL = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparplegacyhelptelephone'"))
                {
                    lsARPLEGACYCCL = lrGuidelineRow["value"].ToString();                    
                }
                if (lsARPLEGACYCCL == "[remove]")
                {
                    String lsRegPath = "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    if (lsArchitecture == "x64")
                    {
                        lsRegPath = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    }
                    String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"HelpTelephone\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);

                    lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"HelpTelephone\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);

                }

                // Same "[remove]"-only handling, for the URLInfoAbout value.
                lsARPLEGACYCCL = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparplegacyurlinfoabout'"))
                {
                    lsARPLEGACYCCL = lrGuidelineRow["value"].ToString();                    
                }
                if (lsARPLEGACYCCL == "[remove]")
                {
                    String lsRegPath = "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    if (lsArchitecture == "x64")
                    {
                        lsRegPath = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    }
                    String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"URLInfoAbout\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);

                    lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"URLInfoAbout\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);

                }
                // Same "[remove]"-only handling, for the URLUpdateInfo value.
                lsARPLEGACYCCL = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparplegacyurlupdateinfo'"))
                {
                    lsARPLEGACYCCL = lrGuidelineRow["value"].ToString();
                }
                if (lsARPLEGACYCCL == "[remove]")
                {
                    String lsRegPath = "HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    if (lsArchitecture == "x64")
                    {
                        lsRegPath = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsProductCode;
                    }
                    String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"URLUpdateInfo\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);

                    lsNewInstall = System.Text.RegularExpressions.Regex.Replace(FindBetween(lsDeployXMLContent, "<repair>", "</repair>"), "</tasks>", "<removeregkey path=\"" + lsRegPath + "\" name=\"URLUpdateInfo\" /></tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);

                }
            }



            // Applies when the document refers to installappv.ps1 and does not yet mention the
            // PowerShell ShellIds key. In that case an addregkey setting ExecutionPolicy to
            // Unrestricted is placed before each element written exactly as '<execute
            // path="powershell">'. String.Replace is exact, so an execute element with other or
            // extra attributes is not matched. The Contains guard stops a second run from adding
            // the key again.
            if (lsDeployXMLContent.Contains("installappv.ps1") && !lsDeployXMLContent.Contains("HKLM\\SOFTWARE\\Microsoft\\PowerShell\\1\\ShellIds\\Microsoft.PowerShell"))
            {
                lsDeployXMLContent = lsDeployXMLContent.Replace("<execute path=\"powershell\">","<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\PowerShell\\1\\ShellIds\\Microsoft.PowerShell\" name=\"ExecutionPolicy\" value=\"Unrestricted\" type=\"REG_SZ\" /><execute path=\"powershell\">");
            }


            // The presence test lowercases the text, so an existing element in any case counts.
            // The insert is a case-insensitive Regex.Replace of "</metadata>", which puts the new
            // element just inside the end of every metadata block.
            if (!lsDeployXMLContent.ToLower().Contains("<releaseversion>") && NextFastPackage.ReleaseName !="")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<releaseversion>" + NextFastPackage.ReleaseName + "</releaseversion></metadata>", RegexOptions.IgnoreCase);
            }

          



            writeToLogFile("applyguidelineparameterstoxml fixing languages ", false);
            // add languages
            if (!lsDeployXMLContent.ToLower().Contains("<languages>"))
            {
                // There is no languages element at all: one is added from the package value, or
                // nothing when that value is empty.
                writeToLogFile("applyguidelineparameterstoxml no <languages> ", false);
                if (NextFastPackage.Languages !="")
                {                    
                    lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<languages>" + NextFastPackage.Languages + "</languages></metadata>", RegexOptions.IgnoreCase);
                }
            }
            else
            {
                writeToLogFile("applyguidelineparameterstoxml found <languages> ", false);
                // An existing element with text is replaced whole by the package value when that
                // value is non-empty. An existing element with no text between its tags is left as
                // it is.
                if (FindBetween(lsDeployXMLContent, "<languages>", "</languages>").Length > 0)
                {
                    writeToLogFile("applyguidelineparameterstoxml no nextfastpackage "+NextFastPackage.Languages, false);
                    if (NextFastPackage.Languages != "")
                    {                        
                        lsDeployXMLContent = lsDeployXMLContent.Replace("<languages>" +FindBetween(lsDeployXMLContent, "<languages>", "</languages>")+ "</languages>" , "<languages>" + NextFastPackage.Languages + "</languages>");
                    }
                }
            }

            // The next five blocks share one rule. A metadata element is added only when no
            // element of that name appears anywhere in the text (checked lowercased) and the
            // package value is non-empty, so existing values are never overwritten. Values are
            // inserted without escaping, so they must already be valid XML text.
            if (!lsDeployXMLContent.ToLower().Contains("<architecture>") && NextFastPackage.ArchitectureAsString !="")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<architecture>" + NextFastPackage.ArchitectureAsString + "</architecture></metadata>", RegexOptions.IgnoreCase);
            }
            
            // The x86 install folder, with the same add-if-missing rule. The package value also
            // drives the Defender and firewall blocks below.
            if (!lsDeployXMLContent.ToLower().Contains("<maininstallfolderx86>") && NextFastPackage.MainInstallFolderx86 !="")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<maininstallfolderx86>" + NextFastPackage.MainInstallFolderx86 + "</maininstallfolderx86></metadata>", RegexOptions.IgnoreCase);
            }
            
            // The x64 install folder, same rule. The package value is also used by the Active
            // Setup ReferenceFile further down.
            if (!lsDeployXMLContent.ToLower().Contains("<maininstallfolderx64>") && NextFastPackage.MainInstallFolderx64 !="")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<maininstallfolderx64>" + NextFastPackage.MainInstallFolderx64 + "</maininstallfolderx64></metadata>", RegexOptions.IgnoreCase);
            }
            
            // The main executable name, same rule. The package value is joined to the install
            // folders for the firewall program path and the ReferenceFile.
            if (!lsDeployXMLContent.ToLower().Contains("<maininstallexe>") && NextFastPackage.MainInstallExe !="")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<maininstallexe>" + NextFastPackage.MainInstallExe + "</maininstallexe></metadata>", RegexOptions.IgnoreCase);
            }
            
            // The original software id, same add-if-missing rule.
            if (!lsDeployXMLContent.ToLower().Contains("<originalsoftwareid>") && NextFastPackage.OriginalSoftwareId !="")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "</metadata>", "<originalsoftwareid>" + NextFastPackage.OriginalSoftwareId + "</originalsoftwareid></metadata>", RegexOptions.IgnoreCase);

            }

            #region guielements
            #region gui element: enableinstallgui
            // shopgui "enabled" inserts enableinstallgui after every "<tasks>" in the whole
            // document, so install, uninstall, repair and any other tasks block all get it. There
            // is no presence check, so a document that already has the element gets another copy.
            // Any other value, including a missing row, removes every copy written in the
            // serializer's exact form.
            string lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopgui'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "enabled")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<tasks>", "<tasks><enableinstallgui unattended=\"true\" />", RegexOptions.IgnoreCase);
            }
            else
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<enableinstallgui unattended=\"true\" />", "", RegexOptions.IgnoreCase);
            }
            #endregion gui element: enableinstallgui
            #endregion guielements

            #region installguielement: allusers

            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopallusers'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI != "")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>ALLUSERS=1</parameter>", "<parameter>ALLUSERS=" + lsGUI + "</parameter>", RegexOptions.IgnoreCase);
            }

            #endregion installguielement: allusers
            #region installguielement: disable shortcuts
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopdisableadvtshortcuts'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "disabled")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>DISABLEADVTSHORTCUTS=1</parameter>", RegexOptions.IgnoreCase);
            }
            #endregion installguielement: disable shortcuts
            #region installguielement: silentparam /qb!-
            // Every "/qb!-" in the document, in any case, becomes "/" plus the option value, so
            // "qn" gives "/qn". The value is a regex replacement string, so a "$" in it is treated
            // as a substitution token.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsilentparam'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI != "")
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "/qb!-", "/" + lsGUI, RegexOptions.IgnoreCase);
            }
            #endregion installguielement: silentparam


            // Adds ARPSYSTEMCOMPONENT=1 only when no ARPSYSTEMCOMPONENT= text exists yet. That
            // guard is a case-sensitive Contains, while the anchor replace ignores case, so a
            // lowercase existing property does not block the insert.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopdisablearp'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "disabled"  && !lsDeployXMLContent.Contains("ARPSYSTEMCOMPONENT="))
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>ARPSYSTEMCOMPONENT=1</parameter>", RegexOptions.IgnoreCase);
            }
            #region installguielement: ARP flags
            // ARPNOMODIFY=1 uses the same guard and anchor pattern; only the exact value
            // "disabled" acts.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparpmodify'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "disabled" && !lsDeployXMLContent.Contains("ARPNOMODIFY="))
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>ARPNOMODIFY=1</parameter>", RegexOptions.IgnoreCase);
            }
            
            // ARPNOREMOVE=1 uses the same guard and anchor pattern as ARPNOMODIFY.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparpremove'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "disabled" && !lsDeployXMLContent.Contains("ARPNOREMOVE="))
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>ARPNOREMOVE=1</parameter>", RegexOptions.IgnoreCase);
            }

            // ARPNOREPAIR=1 uses the same guard and anchor pattern as ARPNOMODIFY.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoparprepair'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "disabled" && !lsDeployXMLContent.Contains("ARPNOREPAIR="))
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>ARPNOREPAIR=1</parameter>", RegexOptions.IgnoreCase);
            }

            #endregion installguielement: ARP flags
            #region installguielement: disableactivesetup
            // "disabled" adds DISABLEACTIVESETUP=1 after the REBOOT anchor and also removes the
            // userinstall block below. Unlike the ARP flags, the parameter has no presence check,
            // so a rerun adds it again.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopactivesetup'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "disabled" )
            {
                lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>DISABLEACTIVESETUP=1</parameter>", RegexOptions.IgnoreCase);
            }

            // Deletes the whole userinstall element, tags included, by rebuilding its exact text
            // from FindBetween. When no block exists, the search text
            // "<userinstall></userinstall>" has no match and nothing changes. The Active Setup
            // Advanced step near the end only acts on a userinstall block, so this removal also
            // turns that step off.
            if (lsGUI == "disabled")
            {
                lsDeployXMLContent = lsDeployXMLContent.Replace("<userinstall>" + FindBetween(lsDeployXMLContent, "<userinstall>", "</userinstall>") + "</userinstall>",  "");
            }


            #endregion installguielement: disableactivesetup
            #region installguielement: rootdrive
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoprootdrive'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            switch(lsGUI)
            {
                case "ignore":
                    // The presence test lowercases the text and the removal ignores case, so
                    // "ROOTDRIVE=c:" is found and removed as well.
                    if (lsDeployXMLContent.ToLower().Contains("<parameter>rootdrive=c:</parameter>"))
                    {
                        lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>ROOTDRIVE=C:</parameter>", "", RegexOptions.IgnoreCase);
                    }
                    break;
                case "":
                    break;
                default:
                    if (lsDeployXMLContent.ToLower().Contains("<parameter>rootdrive=c:</parameter>"))
                    {
                        lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>ROOTDRIVE=C:</parameter>", "<parameter>ROOTDRIVE=" + lsGUI +"</parameter>", RegexOptions.IgnoreCase);
                    }
                    else if (lsDeployXMLContent.Contains("<parameter>REBOOT=ReallySuppress</parameter>"))
                    {
                        // This branch only runs when ROOTDRIVE=C: is absent. Without the REBOOT
                        // anchor the option is dropped. A ROOTDRIVE with a value other than C: is
                        // not recognised as existing, so a second ROOTDRIVE can be added beside
                        // it.
                        lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, "<parameter>REBOOT=ReallySuppress</parameter>", "<parameter>REBOOT=ReallySuppress</parameter><parameter>ROOTDRIVE=" + lsGUI + "</parameter>", RegexOptions.IgnoreCase);
                    }
                    
                    break;
            }
            #endregion installguielement: rootdrive
            #region installguielement: log
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoplog'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            // Runs unless the option is empty or equals the default path
            // %systemroot%\debug\msipackages, compared case-sensitively. ResolveLogName turns the
            // option into the log folder. A result of "false" in any case, or an empty result,
            // skips the replacements, but the content is still logged.
            if (lsGUI != "%systemroot%\\debug\\msipackages" && lsGUI != "" )
            {
                String lslogpath = NextFastPackage.ResolveLogName(lsGUI, loParameterTable);
                if (lslogpath.ToLower() != "false" && lslogpath != "")
                {

                    // The trailing backslash matters because every search string below ends with
                    // one. "D:\Logs" becomes "D:\Logs\", so "%windir%\debug\app.log" turns into
                    // "D:\Logs\app.log" rather than "D:\Logsapp.log".
                    if (!lslogpath.EndsWith("\\"))
                    {
                        lslogpath += "\\";
                    }
                    try
                    {
                        // The four replacements run from the longest prefix to the shortest.
                        // "%windir%\debug\msipackages\" must go before "%windir%\debug\".
                        // Otherwise "%windir%\debug\msipackages\app.log" would become
                        // "<log>msipackages\app.log" instead of "<log>app.log". Each replacement
                        // is case-insensitive through InvariantCultureIgnoreCase, and each failure
                        // is only logged.
                        lsDeployXMLContent = ZlpExtensions.Replace(lsDeployXMLContent, "%systemroot%\\debug\\msipackages\\", lslogpath, StringComparison.InvariantCultureIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("replacing log: error " + ex.Message, false);
                    }
                    try
                    {
                        lsDeployXMLContent = ZlpExtensions.Replace(lsDeployXMLContent, "%windir%\\debug\\msipackages\\", lslogpath, StringComparison.InvariantCultureIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("replacing log: error " + ex.Message, false);
                    }
                    try
                    {
                        lsDeployXMLContent = ZlpExtensions.Replace(lsDeployXMLContent, "%windir%\\debug\\", lslogpath, StringComparison.InvariantCultureIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("replacing log: error " + ex.Message, false);
                    }
                    try
                    {
                        lsDeployXMLContent = ZlpExtensions.Replace(lsDeployXMLContent, "c:\\windows\\debug\\", lslogpath, StringComparison.InvariantCultureIgnoreCase);
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("replacing log: error " + ex.Message, false);
                    }
                }

                writeToLogFile("replacing log: now lsDeployXMLContent is : " + lsDeployXMLContent, false);


            }

            #endregion installguielement: log            
            #region installguielement: logname
            // The log-name option, resolved through ResolveLogName, replaces each occurrence of
            // UninstallKey + ".log". That pattern is a regex built from the key, so "." matches
            // any character and regex metacharacters in the key take effect. A pattern that fails
            // to parse is caught and logged. With an empty UninstallKey, the pattern ".log"
            // matches any single character followed by "log".
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoplogexename'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI.ToLower() != "")
            {
                string lsReplaceWith =lsGUI;
                lsReplaceWith = NextFastPackage.ResolveLogName(lsReplaceWith, loParameterTable);

                writeToLogFile("replacing exelog: ", false);

                writeToLogFile("replacing exelog: from " + NextFastPackage.UninstallKey + ".log to " + lsReplaceWith, false);

                try
                {
                    // The replacement is case-insensitive and hits every match in the whole
                    // document, not only log parameters.
                    lsDeployXMLContent = System.Text.RegularExpressions.Regex.Replace(lsDeployXMLContent, NextFastPackage.UninstallKey + ".log",lsReplaceWith,RegexOptions.IgnoreCase);
                }
                catch (Exception ex)
                {
                    writeToLogFile("replacing exelog: error " + ex.Message, false);
                }
                writeToLogFile("replacing exelog: now lsDeployXMLContent is : " + lsDeployXMLContent, false);
            }
            #endregion installguielement: logname            
            #region installguielement: winowstyle silent
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsilentprocess'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            // Window style is set through a DOM round trip. The text is parsed,
            // replaceInAttributeinAllSubnodes is called for execute and executenowait elements
            // with windowstyle "hidden", and the document is serialized again. The reload drops
            // insignificant whitespace and the writer re-indents, so the text after this point is
            // reformatted. If parsing fails, the error is logged and the text stays as it was.
            if (lsGUI == "enabled")
            {

                writeToLogFile("winowstyle:: ",false);


                try
                {
                    XmlDocument xDoc = new XmlDocument();
                    // XmlResolver is set to null on the reader, so no external resources are
                    // fetched while parsing. The same setting is used for each later reparse.
                    xDoc.Load(new XmlTextReader(new StringReader(lsDeployXMLContent)) { XmlResolver = null });
                    
                    replaceInAttributeinAllSubnodes(ref xDoc, xDoc.DocumentElement, "execute", "windowstyle", "hidden");
                    replaceInAttributeinAllSubnodes(ref xDoc, xDoc.DocumentElement, "executenowait", "windowstyle", "hidden");
                    
                    sw = new System.IO.StringWriter();
                    xw = new XmlTextWriter(sw);
                    xw.Formatting = System.Xml.Formatting.Indented;
                    xDoc.WriteTo(xw);
                    lsDeployXMLContent = sw.ToString();


                }
                catch (Exception ex)
                {
                    writeToLogFile("error: ex " + ex.Message, false);
                }

            }
            #endregion installguielement: winowstyle silent

            #region installguielement: expextederrorcode
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopallowedexitcode'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            writeToLogFile("shopallowedexitcode is [" + lsGUI + "]", false);
            if (lsGUI != "")
            {
                // shopallowedexitcode is a list joined with "|". Unless it already contains "!0",
                // "|!0" is appended, so "3010" becomes "3010|!0" and "1641|!0" stays as it is.
                if (!lsGUI.Contains("!0")) { lsGUI = lsGUI = lsGUI + "|!0"; }
                try
                {
                    XmlDocument xDoc = new XmlDocument();
                   
                    xDoc.Load(new XmlTextReader(new StringReader(lsDeployXMLContent)) { XmlResolver = null });

                    // The list is passed with false to HandleExitCodeOfExecute for msiexec
                    // elements, inside the same parse, edit and serialize round trip as the
                    // window-style step. A parse error logs and leaves the text unchanged.
                    HandleExitCodeOfExecute(ref xDoc, xDoc.DocumentElement, "msiexec", lsGUI, false);

                    sw = new System.IO.StringWriter();
                    xw = new XmlTextWriter(sw);
                    xw.Formatting = System.Xml.Formatting.Indented;
                    xDoc.WriteTo(xw);

                    lsDeployXMLContent = sw.ToString();



                }
                catch (Exception ex)
                {
                    writeToLogFile("error: ex " + ex.Message, false);
                }
            }

            #endregion installguielement: expextederrorcode

            #region installguielement: breakifprocessfail
            // breakifprocessfail "enabled" calls HandleExitCodeOfExecute with "3010" and true for
            // msiexec, then execute, then executenowait elements. All three calls work on one
            // loaded document before a single serialization, so a parse error skips all three.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='breakifprocessfail'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            writeToLogFile("breakifprocessfail is [" + lsGUI + "]",false);
            if (lsGUI == "enabled")
            {
                
                try
                {
                    XmlDocument xDoc = new XmlDocument();

                    xDoc.Load(new XmlTextReader(new StringReader(lsDeployXMLContent)) { XmlResolver = null });

                    HandleExitCodeOfExecute(ref xDoc, xDoc.DocumentElement, "msiexec", "3010", true);
                    HandleExitCodeOfExecute(ref xDoc, xDoc.DocumentElement, "execute", "3010", true);
                    HandleExitCodeOfExecute(ref xDoc, xDoc.DocumentElement, "executenowait", "3010", true);

                    sw = new System.IO.StringWriter();
                    xw = new XmlTextWriter(sw);
                    xw.Formatting = System.Xml.Formatting.Indented;
                    xDoc.WriteTo(xw);

                    lsDeployXMLContent = sw.ToString();



                }
                catch (Exception ex)
                {
                    writeToLogFile("error: ex " + ex.Message, false);
                }
            }
            #endregion installguielement: breakifprocessfail
            #region installguielement: reinstall
            // Logs the row count and every row before reading shopreinstall. These reads are
            // unguarded, so a table missing the name or value column throws here.
            writeToLogFile("now shop reinstall: " + loParameterTable.Rows.Count.ToString(), false);

            foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
            {
                writeToLogFile("now shop : " + lrGuidelineRow["name"].ToString() + "=" + lrGuidelineRow["value"].ToString(), false);
            }
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopreinstall'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            writeToLogFile("now shop reinstall: " + lsGUI, false);
            // shopreinstall "enabled" copies the uninstall tasks body to the front of the install
            // tasks, so an install first runs the uninstall steps. For an uninstall body 'A<abort
            // exitcode="0" />' and an install body "B", the install tasks become "AB".
            if (lsGUI == "enabled")
            {
                String lsOldInstallToModify = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsOldUninstallToModify = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                lsOldUninstallToModify = FindBetween(lsOldUninstallToModify, "<tasks>", "</tasks>");
                // Elements written exactly as '<abort exitcode="0" />' are stripped from the copy,
                // so no abort is carried into the install. The match has no IgnoreCase and is
                // exact, so any other spelling or spacing stays in.
                lsOldUninstallToModify = System.Text.RegularExpressions.Regex.Replace(lsOldUninstallToModify, "<abort exitcode=\"0\" />", "");


                // Regex.Replace on the install text matches every "<tasks>", so a nested tasks
                // block inside install would receive a copy too.
                lsOldInstallToModify = System.Text.RegularExpressions.Regex.Replace(lsOldInstallToModify, "<tasks>", "<tasks>" + lsOldUninstallToModify, RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(FindBetween(lsDeployXMLContent, "<install>", "</install>"), lsOldInstallToModify);
            }
            #endregion installguielement: reinstall

            #region installguielement: prereqs separate EXE
            // shopprereq "separate" deletes everything between the start and end prereq comment
            // markers and keeps the markers themselves. If the extracted text is empty,
            // String.Replace throws ArgumentException, which the empty catch absorbs, leaving the
            // document unchanged.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopprereq'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI == "separate")
            {
                try { lsDeployXMLContent = lsDeployXMLContent.Replace(FindBetween(lsDeployXMLContent, "<!-- start prereqs -->", "<!-- end prereqs -->"), ""); } catch { }
            }
            #endregion installguielement: prereqs separate EXE

            writeToLogFile("done for shopprereq", false);


            #region installguielement: shopmsixdevmode
            // Developer-mode unlock is on by default: any value other than "disabled", including a
            // missing row, enables it. It acts only when the document contains an appinstaller
            // element and no AppModelUnlock text yet.
            String lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopmsixdevmode'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() != "disabled")
            {
                if (lsDeployXMLContent.Contains("<appinstaller ") && !lsDeployXMLContent.Contains("CurrentVersion\\AppModelUnlock"))
                {

                    String lsNewInstallStuff="";
                    lsNewInstallStuff = "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AppModelUnlock\" name=\"AllowDevelopmentWithoutDevLicense\" value=\"1\" type=\"REG_DWORD\" />";

                    if (lsNewInstallStuff != "")
                    {
                        String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                        // The AllowDevelopmentWithoutDevLicense DWORD goes at the very start of
                        // the install tasks, so it is written before the package steps that follow
                        // it run.
                        String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "<tasks>", "<tasks>" + lsNewInstallStuff, RegexOptions.IgnoreCase);

                        lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);
                        
                    }
                }
            }

            #endregion installguielement: shopmsixdevmode

            #region installguielement: shopadditionalfolders
            // shopadditionalfolders is a list joined with "|". Each entry is trimmed, and "%3A" is
            // turned back into ":". So "C%3A\Data | D:\Temp" yields addfolder elements for
            // "C:\Data" and "D:\Temp".
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopadditionalfolders'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() != "" )
            { 
                String lsAddFolders = "";
                foreach (String lsFolderToAdd in lsOption.Split(Convert.ToChar("|")))
                {
                    // An entry is skipped when the document already holds an addfolder with that
                    // path. The check looks only at the document, so a folder listed twice in the
                    // option is added twice. All new elements go together at the start of the
                    // install tasks.
                    if (lsFolderToAdd != "" && !lsDeployXMLContent.Contains("addfolder path=\"" + lsFolderToAdd.Trim().Replace("%3A",":") + "\""))
                    { 
                        lsAddFolders = lsAddFolders + "<addfolder path=\"" + lsFolderToAdd.Trim().Replace("%3A", ":") + "\" />";
                    }
                }
                if (lsAddFolders != "")
                {
                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                    String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "<tasks>", "<tasks>" + lsAddFolders, RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

                }



            }

            #endregion installguielement: shopadditionalfolders

            #region installguielement: shopforceremoval
            // shopforceremoval "enabled" adds, at the end of the uninstall tasks, removal of the
            // UninstallKey entry in both the native and WOW6432Node Uninstall views. It applies
            // only to documents that mention msiexec (any case) and hold no removeregkey under the
            // native Uninstall path yet. Failures are swallowed and leave the document unchanged.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopforceremoval'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() == "enabled" )
            {
                writeToLogFile("found shop removal", false);



                if (lsDeployXMLContent.ToLower().Contains("msiexec") && !lsDeployXMLContent.Contains("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\"))
                {
                    try
                    { 
                        String lsOldUninstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                        String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldUninstall, "</tasks>", "<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" /><removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" /></tasks>", RegexOptions.IgnoreCase);

                        
                        lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldUninstall, lsNewInstall);

                    }
                    catch
                    {

                    }
                }
            }


            #endregion installguielement: shopforceremoval

            #region installguielement: shopsupportshortcuts
            // Any non-empty shopsupportshortcuts value turns this on; the value itself is not
            // used. The productname text is replaced by the product key, and install and repair
            // gain a shortcut named Uninstall_Software.lnk in the detection folder. That shortcut
            // points at Deliveries_Setup.exe on the package share with arguments Type=X. Uninstall
            // removes the detection folder.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsupportshortcuts'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption != "")
            {

                // The product key is built from manufacturer, product and release, with spaces
                // turned into underscores. For example "Acme Corp", "Tool", "1.0" gives
                // "Draravo_Acme_Corp_Tool_1.0_001". It replaces productname and names the
                // detection folder.
                String lsProductKey = "Draravo_" + NextFastPackage.Manufacturer.Replace(" ", "_") + "_" + NextFastPackage.Product.Replace(" ", "_") + "_" + NextFastPackage.ReleaseName.Replace(" ", "_") + "_001";

                // This is a whole-element swap through String.Replace. An element with attributes
                // would not match and would keep its text.
                lsDeployXMLContent = lsDeployXMLContent.Replace("<productname>" + FindBetween(lsDeployXMLContent, "<productname>", "</productname>") + "</productname>", "<productname>" + lsProductKey + "</productname>");

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                // The shortcut target and its working folder both use the product key as the
                // folder name on the share, so the key must stay identical in all three places.
                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<addshortcut path=\"%SystemDrive%\\_HI\\Application_Detection\\" + lsProductKey + "\\Uninstall_Software.lnk\" destination=\"\\\\fileserver.example\\PackageSource\\01_Applications\\" + lsProductKey + "\\Deliveries_Setup.exe\" arguments=\"Type=X\" workdir=\"\\\\fileserver.example\\PackageSource\\01_Applications\\" + lsProductKey + "\" /></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<removefolder path=\"%SystemDrive%\\_HI\\Application_Detection\\" + lsProductKey + "\" /></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<addshortcut path=\"%SystemDrive%\\_HI\\Application_Detection\\" + lsProductKey + "\\Uninstall_Software.lnk\" destination=\"\\\\fileserver.example\\PackageSource\\01_Applications\\" + lsProductKey + "\\Deliveries_Setup.exe\" arguments=\"Type=X\" workdir=\"\\\\fileserver.example\\PackageSource\\01_Applications\\" + lsProductKey + "\" /></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }

            #endregion installguielement: shopsupportshortcuts

            #region installguielement: sccm triggers

            
            // Each of the next six options adds one hidden powershell.exe step to the end of the
            // install, uninstall and repair tasks. The step calls TriggerSchedule on the
            // sms_client class in the root\ccm namespace with one fixed schedule GUID. A block is
            // skipped when the document already contains its GUID wrapped in double quotes. The
            // option value is compared lowercased, except for shopsccmuseragenteval below.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmrefresh'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"{00000000-0000-0000-0000-000000000001}\""))
            {

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000001}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000001}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000001}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }
            // Same three-section step, with the second fixed schedule GUID, for
            // shopsccmsoftwareinventory.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmsoftwareinventory'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"{00000000-0000-0000-0000-000000000002}\""))
            {

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000002}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000002}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000002}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }
            // Same three-section step, with its own schedule GUID, for
            // shopsccmrequestmachinepolicy.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmrequestmachinepolicy'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"{00000000-0000-0000-0000-000000000021}\""))
            {

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000021}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000021}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000021}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }
            // Same three-section step, with its own schedule GUID, for
            // shopsccmevaluatemachinepolicy.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmevaluatemachinepolicy'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"{00000000-0000-0000-0000-000000000022}\""))
            {

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000022}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000022}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000022}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }
            // Same three-section step, with its own schedule GUID, for shopsccmappmanagerpolicy.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmappmanagerpolicy'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"{00000000-0000-0000-0000-000000000121}\""))
            {

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000121}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000121}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000121}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmuseragenteval'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            // This comparison is case-sensitive, so only the exact value "enabled" turns on the
            // shopsccmuseragenteval step. "Enabled" does nothing here, although it works for the
            // other five options.
            if (lsOption == "enabled" && !lsDeployXMLContent.Contains("\"{00000000-0000-0000-0000-000000000108}\""))
            {

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000108}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000108}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>-command \"invoke-wmimethod -Namespace root\\ccm -Class sms_client -Name TriggerSchedule '{00000000-0000-0000-0000-000000000108}'\"</parameter></parameters></execute></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


            }
            #endregion
            #region Defender

            // shopdefenderpathinternal "enabled" adds Defender path exclusions for the main
            // install folders. Add-MpPreference steps go at the end of install and repair, and
            // matching Remove-MpPreference steps go at the end of uninstall. Without any install
            // folder, nothing is added.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopdefenderpathinternal'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }

            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"Add-MpPreference\""))
            {

                string lsShopDefenderX86 = "";
                string lsShopDefenderX64 = "";
                string lsShopDefenderX86R = "";
                string lsShopDefenderX64R = "";

                if (NextFastPackage.MainInstallFolderx86 != "")
                {
                    // The quotes are written as &quot; because the text goes straight into XML
                    // text. When the document is parsed, they come back as literal quotes for
                    // powershell.
                    lsShopDefenderX86 = "-ExecutionPolicy ByPass -Command &quot;Add-MpPreference -ExclusionPath '" + NextFastPackage.MainInstallFolderx86 + "'&quot;";
                    lsShopDefenderX86R = "-ExecutionPolicy ByPass -Command &quot;Remove-MpPreference -ExclusionPath '" + NextFastPackage.MainInstallFolderx86 + "'&quot;";
                }

                // The x64 folder gets its own exclusion only when it differs from the x86 one, so
                // a package with both set to "C:\App" gets one step, not two. When only the x64
                // folder is set, it is used alone.
                if (NextFastPackage.MainInstallFolderx64 != "" && NextFastPackage.MainInstallFolderx86 != NextFastPackage.MainInstallFolderx64)
                {
                    lsShopDefenderX64 = "-ExecutionPolicy ByPass -Command &quot;Add-MpPreference -ExclusionPath '" + NextFastPackage.MainInstallFolderx64 + "'&quot;";
                    lsShopDefenderX64R = "-ExecutionPolicy ByPass -Command &quot;Remove-MpPreference -ExclusionPath '" + NextFastPackage.MainInstallFolderx64 + "'&quot;";
                }

                // lsInstallLine collects the Add-MpPreference steps and lsUninstallLine the
                // matching removals, x86 first. Each step is its own hidden powershell.exe execute
                // element.
                string lsInstallLine = "";
                string lsUninstallLine = "";

                //Add-MpPreference -ExclusionPath 
                if (lsShopDefenderX86 != "")
                {
                    lsInstallLine = lsInstallLine + "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>" + lsShopDefenderX86 + "</parameter></parameters></execute>";
                    lsUninstallLine = lsUninstallLine + "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>" + lsShopDefenderX86R + "</parameter></parameters></execute>";

                }
                if (lsShopDefenderX64 != "")
                {
                    lsInstallLine = lsInstallLine + "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>" + lsShopDefenderX64 + "</parameter></parameters></execute>";
                    lsUninstallLine = lsUninstallLine + "<execute path=\"powershell.exe\" windowstyle=\"hidden\"><parameters><parameter>" + lsShopDefenderX64R + "</parameter></parameters></execute>";

                }
                if (lsInstallLine != "")
                {


                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                    String lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsInstallLine + "</tasks>", RegexOptions.IgnoreCase);

                    // Install is swapped first. Uninstall and repair are each extracted again from
                    // the updated text, so every FindBetween sees the previous edits.
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                    lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                    lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsUninstallLine + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                    lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                    lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsInstallLine + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);




                }
            }
            #endregion
            #region Firewall

            // shopfirewallinternal "enabled" adds inbound allow rules through netsh for the main
            // exe in each install folder, with the same x86/x64 deduplication as the Defender
            // block. Install and repair add the rules. Uninstall gets the same commands with "add
            // rule" changed to "remove rule".
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopfirewallinternal'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }

            if (lsOption.ToLower() == "enabled" && !lsDeployXMLContent.Contains("\"advfirewall\""))
            {

                string lsShopFirewallX86 = "";
                string lsShopFirewallX64 = "";

                if (NextFastPackage.MainInstallFolderx86 != "")
                {
                    // The rule is named from manufacturer, product and version. For Manufacturer
                    // "Acme", Product "Tool", Version "2.1", folder "C:\Tool" and exe "tool.exe",
                    // the parameter reads: advfirewall firewall add rule name="Acme Tool 2.1"
                    // dir=in action=allow program="C:\Tool\tool.exe" enable=yes profile=any.
                    lsShopFirewallX86 = "advfirewall firewall add rule name=\"" + NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + "\" dir=in action=allow program=\"" + NextFastPackage.MainInstallFolderx86 + "\\" + NextFastPackage.MainInstallExe + "\" enable=yes profile=any";
                }
                if (NextFastPackage.MainInstallFolderx64 != "" && NextFastPackage.MainInstallFolderx86 != NextFastPackage.MainInstallFolderx64)
                {
                    lsShopFirewallX64 = "advfirewall firewall add rule name=\"" + NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + "\" dir=in action=allow program=\"" + NextFastPackage.MainInstallFolderx64 + "\\" + NextFastPackage.MainInstallExe + "\" enable=yes profile=any";
                }
                string lsFullFirewall = "";

                if (lsShopFirewallX86 != "")
                {
                    // "&" is escaped to "&amp;" because the command becomes element text. Double
                    // quotes need no escaping in element text and are kept.
                    lsFullFirewall = lsFullFirewall + "<execute path=\"netsh.exe\" windowstyle=\"hidden\"><parameters><parameter>" + lsShopFirewallX86.Replace("&","&amp;") + "</parameter></parameters></execute>";

                }
                if (lsShopFirewallX64 != "")
                {
                    lsFullFirewall = lsFullFirewall + "<execute path=\"netsh.exe\" windowstyle=\"hidden\"><parameters><parameter>" + lsShopFirewallX64.Replace("&", "&amp;") + "</parameter></parameters></execute>";

                }
                if (lsFullFirewall != "")
                {


                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                    String lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsFullFirewall + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                    lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                    // The uninstall text comes from a plain substring swap, so the rule name and
                    // program path stay identical to the install command.
                    lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsFullFirewall.Replace("add rule","remove rule") + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                    lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                    lsNewInstall = lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsFullFirewall + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);




                }
            }
            #endregion

            #region startmenu
            //startmenustructure
            try
            {
                // Any non-blank startmenustructure value relocates shortcuts into a folder under
                // the all-users Start Menu. For "Tools\Office" the path is
                // %ProgramData%\Microsoft\Windows\Start Menu\Tools\Office. Install and repair get
                // moveshortcuts, and uninstall gets removeshortcuts. The block sits in an empty
                // try/catch, so a failure after the install swap leaves install changed and the
                // other sections unchanged.
                lsOption = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='startmenustructure'"))
                {
                    lsOption = lrGuidelineRow["value"].ToString();
                }
                writeToLogFile("looking for startmenustructure",false);

                if (lsOption.ToLower() != "")
                {
                    writeToLogFile("found for startmenustructure", false);
                    String lsStartMenu = lsOption;
                    writeToLogFile("startmenustructure: " + lsStartMenu,false);

                    if (lsStartMenu.Trim() != "")
                    {
                        String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
            
                        writeToLogFile("oldinstall: " + lsOldInstall,false);

                        // The folder value is inserted into the path attribute without escaping,
                        // so it must already be valid attribute text.
                        String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<moveshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\" + lsStartMenu + "\" /></tasks>", RegexOptions.IgnoreCase);

                        writeToLogFile("newinstall: " + lsNewInstall, false);


                        lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

                        lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                        lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<removeshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\" + lsStartMenu + "\" /></tasks>", RegexOptions.IgnoreCase);

                        lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

                        lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                        lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<moveshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\" + lsStartMenu + "\" /></tasks>", RegexOptions.IgnoreCase);

                        lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);



                    }

                }

                
            }
            catch
            {

            }

            #endregion

            #region userserver,scommaintenance,displayaddremove
            writeToLogFile("now serverusermode", false);

            // shopdisplayaddremove "disabled" writes NoRemove, NoModify and NoRepair as DWORD 1,
            // and "hidden" writes SystemComponent as DWORD 1. All of these go on the native
            // Uninstall key for UninstallKey only. They are added at the end of the install tasks
            // alone, with a case-sensitive String.Replace of "</tasks>" instead of the
            // case-insensitive regex used elsewhere.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopdisplayaddremove'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            writeToLogFile("shopdisplayaddremove: " + lsOption, false);

            if (lsOption == "hidden" || lsOption == "disabled")
            {
                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                String lsNewInstall = lsOldInstall;


                String lsNewAddStuff = "";
                if (lsOption == "disabled")
                {
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" name=\"NoRemove\" value=\"1\" type=\"REG_DWORD\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" name=\"NoModify\" value=\"1\" type=\"REG_DWORD\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" name=\"NoRepair\" value=\"1\" type=\"REG_DWORD\" />";
                }
                if (lsOption == "hidden")
                {
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />";
                }
                lsNewInstall = lsNewInstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");

                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

            }

            // shopserverusermode "enabled" brackets both install and uninstall with
            // checkserver/exists blocks. "change.exe user /install" becomes the first task and
            // "change.exe user /execute" the last, so the section's own steps run between the two
            // calls. The change.exe guard stops a second run from adding them again.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopserverusermode'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption == "enabled" && !lsDeployXMLContent.Contains("change.exe"))
            {
                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                writeToLogFile("oldinstall: " + lsOldInstall, false);

                // The first regex prepends at "<tasks>" and the second appends at "</tasks>". Both
                // are case-insensitive and hit every occurrence in the install text.
                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "<tasks>", "<tasks><checkserver><exists><execute path=\"change.exe\" windowstyle=\"hidden\"><parameters><parameter>user /install</parameter></parameters></execute></exists></checkserver>", RegexOptions.IgnoreCase);
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsNewInstall, "</tasks>", "<checkserver><exists><execute path=\"change.exe\" windowstyle=\"hidden\"><parameters><parameter>user /execute</parameter></parameters></execute></exists></checkserver></tasks>", RegexOptions.IgnoreCase);
                writeToLogFile("newinstall: " + lsNewInstall, false);
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall,lsNewInstall);

                // FindBetween runs twice for the same uninstall text: lsOldInstall is the search
                // key, and lsNewInstall is the copy being edited.
                lsNewInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsNewInstall, "<tasks>", "<tasks><checkserver><exists><execute path=\"change.exe\" windowstyle=\"hidden\"><parameters><parameter>user /install</parameter></parameters></execute></exists></checkserver>", RegexOptions.IgnoreCase);
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsNewInstall, "</tasks>", "<checkserver><exists><execute path=\"change.exe\" windowstyle=\"hidden\"><parameters><parameter>user /execute</parameter></parameters></execute></exists></checkserver></tasks>", RegexOptions.IgnoreCase);
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall,lsNewInstall);
            }


            // shopscomrefresh "enabled" wraps install and uninstall the same way with scom.mm.exe:
            // "-s 60" runs first and "-d" runs last. Each call looks under %ProgramFiles% first
            // and only checks %ProgramFiles(x86)% when that file is missing. Everything sits
            // inside a checkserver/exists block.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopscomrefresh'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption == "enabled" && !lsDeployXMLContent.Contains("scom.mm.exe"))
            {
                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                writeToLogFile("oldinstall: " + lsOldInstall, false);
                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "<tasks>", "<tasks><checkserver><exists><checkfile path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-s 60</parameter></parameters></execute></exists><notexists><checkfile path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-s 60</parameter></parameters></execute></exists></checkfile></notexists></checkfile></exists></checkserver>", RegexOptions.IgnoreCase);
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsNewInstall, "</tasks>", "<checkserver><exists><checkfile path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-d</parameter></parameters></execute></exists><notexists><checkfile path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-d</parameter></parameters></execute></exists></checkfile></notexists></checkfile></exists></checkserver></tasks>", RegexOptions.IgnoreCase);

                writeToLogFile("newinstall: " + lsNewInstall, false);              
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

                lsNewInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "<tasks>", "<tasks><checkserver><exists><checkfile path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-s 60</parameter></parameters></execute></exists><notexists><checkfile path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-s 60</parameter></parameters></execute></exists></checkfile></notexists></checkfile></exists></checkserver>", RegexOptions.IgnoreCase);
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsNewInstall, "</tasks>", "<checkserver><exists><checkfile path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-d</parameter></parameters></execute></exists><notexists><checkfile path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><exists><execute path=\"%ProgramFiles(x86)%\\SCOMMaintenance\\scom.mm.exe\"><parameters><parameter>-d</parameter></parameters></execute></exists></checkfile></notexists></checkfile></exists></checkserver></tasks>", RegexOptions.IgnoreCase);
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

            }


            #endregion

            #region msihandling
            // shopmsihandling "enhanced" adds a returnvalues block that maps return value 1602 to
            // an abort with the same code. It goes inside every msiexec element, just before
            // "</msiexec>". The guard looks for "1602" anywhere in the text, so any other
            // occurrence of those digits also prevents the insert.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopmsihandling'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            if (lsOption == "enhanced" && !lsDeployXMLContent.Contains("1602"))
            {

                // The match is exact and case-sensitive, so a self-closing msiexec element, which
                // has no "</msiexec>", gets nothing.
                lsDeployXMLContent = lsDeployXMLContent.Replace("</msiexec>", "<returnvalues><returnvalue value=\"1602\"><!-- Files are in use --><abort exitcode=\"1602\" /></returnvalue></returnvalues></msiexec>");

            }

            #endregion


            // This value is read here and used twice later. In the branding block it decides which
            // branding entries are written, and in the install-review block it decides whether
            // detection results are recorded.
            String lsAlwayswritebranding = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopalwayswritebranding'"))
            {
                lsAlwayswritebranding = lrGuidelineRow["value"].ToString();
            }

            // Resolved with ReplaceAllNamingVariables first and ResolveLogName second. The second
            // computation in the branding region uses the opposite order, so the two variables are
            // not guaranteed to match. This one feeds the marker-based branding block and the
            // install-review block.
            String lsBrandingRootKey = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingrootkey'"))
            {
                writeToLogFile("xxxy " + lrGuidelineRow["value"].ToString(),false);

                lsBrandingRootKey = lrGuidelineRow["value"].ToString();

                lsBrandingRootKey = NextFastPackage.ReplaceAllNamingVariables(lsBrandingRootKey, true, loParameterTable);
                lsBrandingRootKey = NextFastPackage.ResolveLogName(lsBrandingRootKey, loParameterTable);
            }
            // Holds the raw, unresolved value so that the next block can test whether
            // shopbrandingrootkey is set at all.
            String lsBrandingRootKeyxx = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingrootkey'"))
            {
                writeToLogFile("xxxz " + lrGuidelineRow["value"].ToString(), false);


                lsBrandingRootKeyxx = lrGuidelineRow["value"].ToString();
            }

            writeToLogFile("now sscitfixes", false);
            writeToLogFile("dployxmlcontent " + lsDeployXMLContent, false);

            // The site value is also logged later as one of the branding keys.
            String lsSccmSite = "";
            #region belnelia fixes
            try {

                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopsccmsite'"))
                {
                    lsSccmSite = lrGuidelineRow["value"].ToString();
                }



                // Runs only for site "PC1" when no branding root key is configured. It builds a
                // key name from ResolveDownloadName and registers a hidden entry under the
                // WOW6432Node Uninstall path, named with a fixed prefix before that key name. The
                // entry is written whenever the product's UninstallKey is present in either
                // registry view.
                if (lsSccmSite == "PC1" && lsBrandingRootKeyxx == "")
                {
                    String lsInternalRelease = "01";


                    foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
                    {
                        if (lrGuidelineRow["name"].ToString().ToLower().Contains("internalrelease"))
                        {
                            lsInternalRelease = lrGuidelineRow["value"].ToString();
                        }                        
                    }
                    if (lsInternalRelease == "") { lsInternalRelease = "01"; }

                    
                    String lsOriginalDownloadName = "";
                    String lsCommentValue = "";
                    String lsDeploymentType = "";

                    // One pass over all rows. Names are compared lowercased, and the last row wins
                    // for each of the three values.
                    foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
                    {
                        switch (lrGuidelineRow["name"].ToString().ToLower())
                        {
                            case "shopdownloadname":
                                lsOriginalDownloadName = lrGuidelineRow["value"].ToString();
                                break;
                            case "releasecomment":
                                lsCommentValue = lrGuidelineRow["value"].ToString();
                                break;
                            case "shopdeployment":
                                lsDeploymentType = lrGuidelineRow["value"].ToString();
                                break;
                        }
                    }



                    String lsBrandingKeyReplaced = "";
                    // The download name, release comment and deployment type read above, together
                    // with the table, produce the key suffix used in every path and value below.
                    lsBrandingKeyReplaced = NextFastPackage.ResolveDownloadName(lsOriginalDownloadName, "", lsCommentValue, true, lsDeploymentType, loParameterTable);
                    writeToLogFile("now replacing:", false);

                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                    
                    String lsNewInstall = lsOldInstall;
                    writeToLogFile("lsOldInstall:" + lsOldInstall, false);


                    String lsNewAddStuff = "";

                    // Two checkregistry blocks, one per registry view of UninstallKey, each write
                    // the same six values; a product registered in both views gets them twice.
                    // %DateTime% and %CurrentFolder% stay as placeholders in the XML.
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"DisplayName\" value=\"BELNELIA_" + lsBrandingKeyReplaced + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"UninstallString\" value=\"BELNELIA_" + lsBrandingKeyReplaced + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"Publisher\" value=\"BELNELIA\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"InstallDate\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"InstallSource\" value=\"%CurrentFolder%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"DisplayName\" value=\"BELNELIA_" + lsBrandingKeyReplaced + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"UninstallString\" value=\"BELNELIA_" + lsBrandingKeyReplaced + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"Publisher\" value=\"BELNELIA\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />";


                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"InstallDate\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" name=\"InstallSource\" value=\"%CurrentFolder%\" type=\"REG_SZ\" />";


                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    // A case-sensitive String.Replace of every "</tasks>" in the install text puts
                    // the checks at the end of the install.
                    lsNewInstall = lsNewInstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");
                    writeToLogFile("lsNewInstall:" + lsNewInstall, false);

                    

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                    // Uninstall removes the entry once UninstallKey is gone from a view. Each view
                    // is checked separately, so the entry is removed as soon as either view lacks
                    // the key.
                    String lsNewUninstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                    String lsOldUninstall = lsNewUninstall;

                    lsNewAddStuff = "";
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<notexists>";
                    lsNewAddStuff = lsNewAddStuff + "<removeregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" />";
                    lsNewAddStuff = lsNewAddStuff + "</notexists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<notexists>";
                    lsNewAddStuff = lsNewAddStuff + "<removeregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\BELNELIA_" + lsBrandingKeyReplaced + "\" />";
                    lsNewAddStuff = lsNewAddStuff + "</notexists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    lsNewUninstall = lsNewUninstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldUninstall, lsNewUninstall);





                }
                

            }
            catch (Exception ex)
            {
                // The catch only logs. A failure after the install swap therefore leaves install
                // changed and uninstall not.
                writeToLogFile("error: " + ex.Message, false);
            }
            writeToLogFile("done sscitfixes", false);
            #endregion



            #region brirenia fixes
            writeToLogFile("now brirenia fixes", false);
            // When set, lsErrorcode adds exit-code checks to the marker-based branding block
            // below.
            String lsErrorcode = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopdetectionerrorcode'"))
            {
                lsErrorcode = lrGuidelineRow["value"].ToString();
            }
            // These are thirteen slot values: shopbrandingkey0 to shopbrandingkey9 and
            // shopbrandingkeya to shopbrandingkeyc, read into lsBKON1v through lsBKONDv in that
            // order. Each holds "name|value" and is used only by the resolve-branding block.
            String lsBKON1v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey0'"))
            {
                lsBKON1v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON2v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey1'"))
            {
                lsBKON2v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON3v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey2'"))
            {
                lsBKON3v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON4v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey3'"))
            {
                lsBKON4v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON5v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey4'"))
            {
                lsBKON5v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON6v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey5'"))
            {
                lsBKON6v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON7v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey6'"))
            {
                lsBKON7v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON8v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey7'"))
            {
                lsBKON8v = lrGuidelineRow["value"].ToString();
            }
            String lsBKON9v = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey8'"))
            {
                lsBKON9v = lrGuidelineRow["value"].ToString();
            }
            String lsBKONAv = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkey9'"))
            {
                lsBKONAv = lrGuidelineRow["value"].ToString();
            }
            String lsBKONBv = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkeya'"))
            {
                lsBKONBv = lrGuidelineRow["value"].ToString();
            }
            String lsBKONCv = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkeyb'"))
            {
                lsBKONCv = lrGuidelineRow["value"].ToString();
            }
            String lsBKONDv = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingkeyc'"))
            {
                lsBKONDv = lrGuidelineRow["value"].ToString();
            }
            // This branding applies when the resolved root key contains "brirenia" in any letter
            // case. The generic branding step below excludes that case.
            if (lsBrandingRootKey.ToLower().Contains("brirenia"))
            {
                // The try has an empty catch, so any failure inside keeps whatever section swaps
                // have already happened and skips the rest silently.
                try
                {
                    String lsInternalRelease = "01";


                    foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
                    {
                        if (lrGuidelineRow["name"].ToString().ToLower().Contains("internalrelease"))
                        {
                            lsInternalRelease = lrGuidelineRow["value"].ToString();
                        }
                    }


                    String lsOriginalDownloadName = "";
                    String lsCommentValue = "";
                    String lsDeploymentType = "";

                    foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
                    {
                        switch (lrGuidelineRow["name"].ToString().ToLower())
                        {
                            case "shopdownloadname":
                                lsOriginalDownloadName = lrGuidelineRow["value"].ToString();
                                break;
                            case "releasecomment":
                                lsCommentValue = lrGuidelineRow["value"].ToString();
                                break;
                            case "shopdeployment":
                                lsDeploymentType = lrGuidelineRow["value"].ToString();
                                break;
                        }
                    }




                    writeToLogFile("now replacing:", false);

                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                    String lsNewInstall = lsOldInstall;
                    writeToLogFile("lsOldInstall:" + lsOldInstall, false);

                    writeToLogFile("branding key 1: " + lsSccmSite, false);
                    writeToLogFile("branding key 2: " + lsBrandingRootKey, false);


                    // The display name is the last segment of the root key as Path.GetFileName
                    // splits it on backslashes, so "HKLM\SOFTWARE\Vendor\App_1" gives "App_1". If
                    // GetFileName throws, the name stays empty.
                    String  lsProductNamex = "";
                    try { lsProductNamex = Path.GetFileName(lsBrandingRootKey); } catch { } 

                    String lsNewAddStuff = "";
                    // The entries are written only if the product is registered in a view, and
                    // both views are checked independently.
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"DisplayName\" value=\"" + lsProductNamex + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"UninstallString\" value=\"" + lsProductNamex + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"Publisher\" value=\"Brirenia\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallDate\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallSource\" value=\"%CurrentFolder%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"DisplayName\" value=\"" + lsProductNamex + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"UninstallString\" value=\"" + lsProductNamex + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"Publisher\" value=\"Brirenia\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallDate\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallSource\" value=\"%CurrentFolder%\" type=\"REG_SZ\" />";

                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                    // With a detection error code set, install ends with a check on the branding
                    // key itself. If the key is present, the install aborts with 0; if absent, it
                    // aborts with the configured code. For code "1603", an install whose product
                    // key was found in neither view ends with exit 1603.
                    if (lsErrorcode != "")
                    {
                        lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"" + lsBrandingRootKey + "\">";
                        lsNewAddStuff = lsNewAddStuff + "<exists>";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"0\" />";
                        lsNewAddStuff = lsNewAddStuff + "</exists>";
                        lsNewAddStuff = lsNewAddStuff + "<notexists>";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"" + lsErrorcode + "\" />";
                        lsNewAddStuff = lsNewAddStuff + "</notexists>";
                        lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                    }

                    lsNewInstall = lsNewInstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");
                    writeToLogFile("lsNewInstall:" + lsNewInstall, false);
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                    String lsNewUninstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                    String lsOldUninstall = lsNewUninstall;

                    // Uninstall removes the branding key only when the product is gone from both
                    // views, by nesting the WOW6432Node check inside the native notexists branch.
                    lsNewAddStuff = "";
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<notexists>";
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<notexists>";
                    lsNewAddStuff = lsNewAddStuff + "<removeregkey path=\"" + lsBrandingRootKey + "\" />";
                    lsNewAddStuff = lsNewAddStuff + "</notexists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                    lsNewAddStuff = lsNewAddStuff + "</notexists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    // If the branding key still exists after that, the uninstall aborts with the
                    // error code. The key only survives while the product is still registered.
                    if (lsErrorcode != "")
                    {
                        lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"" + lsBrandingRootKey + "\">";
                        lsNewAddStuff = lsNewAddStuff + "<exists>";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"" + lsErrorcode + "\" />";
                        lsNewAddStuff = lsNewAddStuff + "</exists>";
                        lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                    }

                    lsNewUninstall = lsNewUninstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldUninstall, lsNewUninstall);

                }
                catch
                {

                }
            }

            writeToLogFile("done", false);
            #endregion

            #region resolve branding

            writeToLogFile("looking for shopbrandingrootkey", false);

            // Second resolution of the root key, with ResolveLogName first and
            // ReplaceAllNamingVariables second. This is the path the generic branding entries use.
            String lsBrandingRootKey2 = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopbrandingrootkey'"))
            {                    
                lsBrandingRootKey2 = lrGuidelineRow["value"].ToString();
                lsBrandingRootKey2 = NextFastPackage.ResolveLogName(lsBrandingRootKey2, loParameterTable);
                lsBrandingRootKey2 = NextFastPackage.ReplaceAllNamingVariables(lsBrandingRootKey2, true, loParameterTable);
            }
            writeToLogFile("shopbrandingrootkey is " + lsBrandingRootKey2, false);

            // Generic branding runs when three conditions hold. The key is set, it does not
            // contain the marker handled by the block above (in any case), and the document has no
            // addregkey on exactly this path yet, which stops reruns from duplicating it.
            if (lsBrandingRootKey2.ToLower() != "" && !lsBrandingRootKey2.ToLower().Contains("brirenia") && !lsDeployXMLContent.Contains("<addregkey path=\"" + lsBrandingRootKey2 + "\" name="))
            {
                writeToLogFile("shopbrandingrootkey checking for " + lsBrandingRootKey2, false);

                String lsNewAddKeyStuff = "";


                writeToLogFile("lsshopalwayswritebranding checking for " + lsAlwayswritebranding, false);

                // There are three outcomes. With shopalwayswritebranding other than "enabled",
                // slots are written only when slot 0 is set, and nothing is written otherwise.
                // With "enabled" and slot 0 set, the same slots are written. With "enabled" and
                // slot 0 empty, the fixed default entries in the last branch are written instead.
                if (lsAlwayswritebranding != "enabled")
                {
                    if (lsBKON1v != "")
                    {
                        // Each slot is split on "|": part 0 is the value name, and part 1, after
                        // ReplaceAllNamingVariables, is the data. A slot with no "|" throws
                        // IndexOutOfRangeException on part 1, which the catch turns into empty
                        // data. Text after a second "|" is dropped, so "a|b|c" writes b.
                        String lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON1v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        String lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON1v.Split(Convert.ToChar("|"))[1],false,loParameterTable);
                        }
                        catch { }
                        // A leading "#" marks a DWORD and is stripped: "Level|#5" writes Level = 5
                        // as REG_DWORD, while "Owner|IT" writes Owner = IT as REG_SZ. A slot with
                        // an empty name part is skipped.
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            { 
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                        // Slots 1 to c sit inside the slot 0 check, so they are ignored whenever
                        // slot 0 is empty.
                        if (lsBKON2v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON2v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON2v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        // The remaining slots follow the same parse and type rules. Each appends
                        // to lsNewAddKeyStuff in slot order, so the registry writes run 0, 1, 2 up
                        // to a, b, c.
                        if (lsBKON3v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON3v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON3v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKON4v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON4v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON4v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKON5v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON5v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON5v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKON6v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON6v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON6v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKON7v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON7v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON7v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKON8v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON8v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON8v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKON9v != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKON9v.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON9v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKONAv != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKONAv.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONAv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKONBv != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKONBv.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONBv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKONCv != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKONCv.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONCv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                        if (lsBKONDv != "")
                        {
                            lsValueName = "";
                            try
                            {
                                lsValueName = lsBKONDv.Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                            lsValueValue = "";
                            try
                            {
                                lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONDv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                            }
                            catch { }
                            if (lsValueName != "")
                            {
                                if (lsValueValue.StartsWith("#"))
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                                }
                                else
                                {
                                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                                }
                            }
                        }
                    }
                }
                else if (lsBKON1v != "")
                {
                    // This branch is reached only with shopalwayswritebranding "enabled" and slot
                    // 0 set. Its slot handling matches the branch above.
                    String lsValueName = "";
                    try
                    {
                        lsValueName = lsBKON1v.Split(Convert.ToChar("|"))[0];
                    }
                    catch { }
                    String lsValueValue = "";
                    try
                    {
                        lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON1v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                    }
                    catch { }
                    if (lsValueName != "")
                    {
                        if (lsValueValue.StartsWith("#"))
                        {
                            lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                        }
                        else
                        {
                            lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                        }
                    }
                    if (lsBKON2v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON2v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON2v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON3v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON3v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON3v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON4v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON4v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON4v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON5v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON5v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON5v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON6v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON6v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON6v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON7v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON7v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON7v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON8v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON8v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON8v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKON9v != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKON9v.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKON9v.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKONAv != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKONAv.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONAv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKONBv != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKONBv.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONBv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKONCv != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKONCv.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONCv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                    if (lsBKONDv != "")
                    {
                        lsValueName = "";
                        try
                        {
                            lsValueName = lsBKONDv.Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        lsValueValue = "";
                        try
                        {
                            lsValueValue = NextFastPackage.ReplaceAllNamingVariables(lsBKONDv.Split(Convert.ToChar("|"))[1], false, loParameterTable);
                        }
                        catch { }
                        if (lsValueName != "")
                        {
                            if (lsValueValue.StartsWith("#"))
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue.Substring(1) + "\" type=\"REG_DWORD\" />";
                            }
                            else
                            {
                                lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"" + lsValueName + "\" value=\"" + lsValueValue + "\" type=\"REG_SZ\" />";
                            }
                        }
                    }
                }
                else
                {
                    // These are the default entries used when always-write is enabled and slot 0
                    // is empty. DisplayName combines product and version, Publisher is the
                    // manufacturer, DisplayVersion is the release name, and SystemComponent is 1.
                    // The date and folder placeholders are kept. UninstallString is the fixed
                    // command "ping localhost".
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"DisplayName\" value=\"" + NextFastPackage.Product + " " + NextFastPackage.Version + "\" type=\"REG_SZ\" />";
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"UninstallString\" value=\"ping localhost\" type=\"REG_SZ\" />";
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"Publisher\" value=\"" + NextFastPackage.Manufacturer + "\" type=\"REG_SZ\" />";
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"DisplayVersion\" value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />";
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"InstallDate\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                    lsNewAddKeyStuff = lsNewAddKeyStuff + "<addregkey path=\"" + lsBrandingRootKey2 + "\" name=\"InstallSource\" value=\"%CurrentFolder%\"  type=\"REG_SZ\" />";
                }

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                writeToLogFile("now branding key is " + lsNewAddKeyStuff, false);
                // Non-empty entries are wrapped twice, once under a check on each Uninstall view
                // of UninstallKey, so they are written only while the product is registered; if
                // both views hold it, both blocks run. An empty string stays empty, and install
                // and repair are then put back unchanged.
                if (lsNewAddKeyStuff.Length > 0)
                {
                    // For entries E and key K the result is checkregistry(native
                    // Uninstall\K){exists: E} followed by checkregistry(WOW6432Node
                    // Uninstall\K){exists: E}.
                    lsNewAddKeyStuff = "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\"><exists>" + lsNewAddKeyStuff + "</exists></checkregistry><checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\"><exists>" + lsNewAddKeyStuff + "</exists></checkregistry>";
                }
                String lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsNewAddKeyStuff + "</tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "install", lsNewInstall);


                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                // Uninstall always gets the removal of the root key, even when no entries were
                // built.
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "<removeregkey path=\"" + lsBrandingRootKey2 + "\" /></tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "uninstall", lsNewInstall);



                lsOldInstall = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");

                // Repair gets the same wrapped entries as install, so a repair writes the branding
                // again.
                lsNewInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", lsNewAddKeyStuff + "</tasks>", RegexOptions.IgnoreCase);

                lsDeployXMLContent = replacewholedeploysectionwithnewcontent(lsDeployXMLContent, "repair", lsNewInstall);



            }
            #endregion

            #region remove Wrapper on update
            writeToLogFile("shopremovebrandingwhilupdate", false);      
            // shopremovebrandingwhilupdate names a key that is removed as the very first install
            // task. The name is resolved with ReplaceAllNamingVariables and then ResolveLogName.
            lsOption = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopremovebrandingwhilupdate'"))
            {
                lsOption = lrGuidelineRow["value"].ToString();
            }
            writeToLogFile("shopremovebrandingwhilupdate: " + lsOption, false);
            if (lsOption != "")
            {

                // The insert uses a case-sensitive String.Replace of "<tasks>", which also hits
                // any nested "<tasks>" in the install text.
                lsOption = NextFastPackage.ReplaceAllNamingVariables(lsOption, true, loParameterTable);
                lsOption = NextFastPackage.ResolveLogName(lsOption, loParameterTable);


                String lsNewStuff = "";

                
                lsNewStuff = "";
                lsNewStuff = lsNewStuff + "<removeregkey path=\"" + lsOption + "\" />";


                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");


                String lsNewInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                lsNewInstall = lsNewInstall.Replace("<tasks>", "<tasks>" + lsNewStuff);


                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);



            }
            #endregion
            #region remove alsaren wrapper
            // Each row named rebootmessage (any case) with the value "yes" (any case) appends a
            // non-waiting wscript call of rebootmessage.vbs at the end of the install. Two such
            // rows append it twice.
            foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
            {
                if (lrGuidelineRow["name"].ToString().ToLower() == "rebootmessage" && lrGuidelineRow["value"].ToString().ToLower() == "yes")
                {
                    writeToLogFile("now replacing:", false);

                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                    String lsNewInstall = lsOldInstall;
                    writeToLogFile("lsOldInstall:" + lsOldInstall, false);

                    String lsNewAddStuff = "";
                
                    lsNewAddStuff = lsNewAddStuff + "<executenowait path=\"wscript\">";
                    lsNewAddStuff = lsNewAddStuff + "<parameters>";
                    lsNewAddStuff = lsNewAddStuff + "<parameter>rebootmessage.vbs</parameter>";

                    lsNewAddStuff = lsNewAddStuff + "</parameters>";
                    lsNewAddStuff = lsNewAddStuff + "</executenowait>";



                    lsNewInstall = lsNewInstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");
                    writeToLogFile("lsNewInstall:" + lsNewInstall, false);
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);
                }



            }

            // Runs only when the document does not yet contain the wrapper key path and
            // shopdeployment is "sccmadvanced". The wrapper entries are tied to MSI product codes.
            if (!lsDeployXMLContent.Contains("Alsaren\\_PackageInfo\\_Wrapper"))
            {

                lsGUI = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopdeployment'"))
                {
                    lsGUI = lrGuidelineRow["value"].ToString();
                }
                if (lsGUI == "sccmadvanced")
                {
                    // Product codes come from the comment text between "SCCMOriginalProductCodes="
                    // and "-->", trimmed and separated by ";". When that text is empty,
                    // UninstallKey is used instead.
                    string lsUninstallKeysKeys = FindBetween(lsDeployXMLContent, "SCCMOriginalProductCodes=", "-->").Trim();
                    if (lsUninstallKeysKeys != "")
                    {
                        writeToLogFile("uninstallkeys2: " + lsUninstallKeysKeys, false);
                    }
                    else
                    {
                        writeToLogFile("error: no uninstall keys", false);
                    }


                    // lsNewInstall2 keeps the untouched install text as the search key.
                    // lsOldInstall drops every "</tasks>" so that new content can be appended and
                    // one "</tasks>" restored at the end. This relies on the install text ending
                    // with the tasks close tag.
                    String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                    string lsNewInstall2 = lsOldInstall;
                    lsOldInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "", RegexOptions.IgnoreCase);

                    bool lbUninstallkeyfound = false;

                    String lsNewAddStuff = "";
                    // The wrapper key name is fixed text plus the padded id, with the middle
                    // segment chosen by whether ArchitectureAsString contains "64". Id "00000123"
                    // gives "00000000-0000-0000-0086-000000000123", or
                    // "00000000-0000-0000-0064-000000000123" for a 64-bit package.
                    string lsAlsarenIdx = "00000000-0000-0000-0086-0000" + alsarenid;
                    if (NextFastPackage.ArchitectureAsString.Contains("64")) { lsAlsarenIdx = "00000000-0000-0000-0064-0000" + alsarenid; }
                    if (lsUninstallKeysKeys != "")
                    {
                        // Codes are checked as a chain. The first checkmsiinstallation writes the
                        // keys if its code is installed; otherwise its empty notexists branch is
                        // filled with the next code's check, and so on. For "A;B" the result is
                        // check A{exists: keys; notexists: check B{exists: keys; notexists:
                        // empty}}. Entries are trimmed but not filtered, so a trailing ";" adds a
                        // check for an empty package.
                        foreach (string lsUninstallKey in lsUninstallKeysKeys.Split(Convert.ToChar(";")))
                        {
                            lbUninstallkeyfound = true;
                            string lsUninstallKey2 = lsUninstallKey.Trim();

                            // The first block also carries a marker comment after its key writes.
                            // Later blocks differ from it only in their package attribute.
                            if (lsNewAddStuff == "")
                            {
                                lsNewAddStuff = lsNewAddStuff + "<checkmsiinstallation package=\"" + lsUninstallKey2 + "\">";
                                lsNewAddStuff = lsNewAddStuff + "<exists>";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"PackageID\"  value=\"" + alsarenid + "\" type=\"REG_SZ\" /> ";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"Manufacturer\" value=\"" + NextFastPackage.Manufacturer + "\"  type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductName\"  value=\"" + NextFastPackage.Product + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductVersion\"  value=\"" + NextFastPackage.Version + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ApplicationName\"  value=\"" + NextFastPackage.Product + " - " + alsarenid + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductRelease\"  value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallDate\"  value=\"%Date%\" type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallTime\"  value=\"%Time%\" type=\"REG_SZ\" />";
                                lsNewAddStuff = lsNewAddStuff + "<!-- alsaren keys -->";
                                lsNewAddStuff = lsNewAddStuff + "</exists>";
                                lsNewAddStuff = lsNewAddStuff + "<notexists></notexists>";
                                lsNewAddStuff = lsNewAddStuff + "</checkmsiinstallation>";

                            }
                            else
                            {
                                string lsNewAddStuff2 = "";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<checkmsiinstallation package=\"" + lsUninstallKey2 + "\">";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<exists>";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"PackageID\"  value=\"" + alsarenid + "\" type=\"REG_SZ\" /> ";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"Manufacturer\" value=\"" + NextFastPackage.Manufacturer + "\"  type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductName\"  value=\"" + NextFastPackage.Product + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductVersion\"  value=\"" + NextFastPackage.Version + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ApplicationName\"  value=\"" + NextFastPackage.Product + " - " + alsarenid + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductRelease\"  value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallDate\"  value=\"%Date%\" type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallTime\"  value=\"%Time%\" type=\"REG_SZ\" />";
                                lsNewAddStuff2 = lsNewAddStuff2 + "</exists>";
                                lsNewAddStuff2 = lsNewAddStuff2 + "<notexists></notexists>";
                                lsNewAddStuff2 = lsNewAddStuff2 + "</checkmsiinstallation>";
                                // Only one empty "<notexists></notexists>" exists at any time, the
                                // innermost one, because every earlier one has been filled. Each
                                // new code therefore nests one level deeper.
                                lsNewAddStuff = lsNewAddStuff.Replace("<notexists></notexists>", "<notexists>" + lsNewAddStuff2 + "</notexists>");

                            }
                        }
                    }
                    else
                    {
                        if (NextFastPackage.UninstallKey != "")
                        {
                            lsNewAddStuff = lsNewAddStuff + "<checkmsiinstallation package=\"" + NextFastPackage.UninstallKey + "\">";
                            lsNewAddStuff = lsNewAddStuff + "<exists>";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"PackageID\"  value=\"" + alsarenid + "\" type=\"REG_SZ\" /> ";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"Manufacturer\" value=\"" + NextFastPackage.Manufacturer + "\"  type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductName\"  value=\"" + NextFastPackage.Product + "\" type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductVersion\"  value=\"" + NextFastPackage.Version + "\" type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ApplicationName\"  value=\"" + NextFastPackage.Product + " - " + alsarenid + "\" type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductRelease\"  value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallDate\"  value=\"%Date%\" type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallTime\"  value=\"%Time%\" type=\"REG_SZ\" />";
                            lsNewAddStuff = lsNewAddStuff + "</exists>";
                            lsNewAddStuff = lsNewAddStuff + "<notexists></notexists>";
                            lsNewAddStuff = lsNewAddStuff + "</checkmsiinstallation>";
                            lbUninstallkeyfound = true;
                        }
                    }


                    // The last empty notexists branch, reached when no listed code is installed,
                    // removes the wrapper key and aborts with 9999.
                    lsNewAddStuff = lsNewAddStuff.Replace("<notexists></notexists>", "<notexists><removeregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\\\" /><abort exitcode=\"9999\" /></notexists>");
                    lsOldInstall = lsOldInstall + lsNewAddStuff;


                    // With no product codes and no UninstallKey, the keys are written
                    // unconditionally at the end of the install.
                    if (lbUninstallkeyfound == false)
                    {
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"PackageID\"  value=\"" + alsarenid + "\" type=\"REG_SZ\" /> ";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"Manufacturer\" value=\"" + NextFastPackage.Manufacturer + "\"  type=\"REG_SZ\" />";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ApplicationName\"  value=\"" + NextFastPackage.Product + " - " + alsarenid + "\" type=\"REG_SZ\" />";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductName\"  value=\"" + NextFastPackage.Product + "\" type=\"REG_SZ\" />";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductVersion\"  value=\"" + NextFastPackage.Version + "\" type=\"REG_SZ\" />";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"ProductRelease\"  value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallDate\"  value=\"%Date%\" type=\"REG_SZ\" />";
                        lsOldInstall = lsOldInstall + "<addregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\" name=\"InstallTime\"  value=\"%Time%\" type=\"REG_SZ\" />";



                    }
                    // Restores the single "</tasks>" and swaps the whole install text, using the
                    // untouched copy as the search key.
                    lsOldInstall = lsOldInstall + "</tasks>";
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsNewInstall2, lsOldInstall);

                    #region uninstall part

                    // Uninstall gets the wrapper key removal appended to its tasks, again by
                    // stripping and restoring "</tasks>".
                    lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                    lsNewInstall2 = lsOldInstall;
                    lsOldInstall = System.Text.RegularExpressions.Regex.Replace(lsOldInstall, "</tasks>", "", RegexOptions.IgnoreCase);

                    lsOldInstall = lsOldInstall + "<!-- remove Wrapper GUID -->";
                    lsOldInstall = lsOldInstall + "<removeregkey path=\"HKLM\\Software\\Alsaren\\_PackageInfo\\_Wrapper\\PKG_{" + lsAlsarenIdx + "}\\\" />";


                    lsOldInstall = lsOldInstall + "</tasks>";
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsNewInstall2, lsOldInstall);

                    #endregion

                }
            }
            // A reboot is requested by any row whose name contains "neustart" (any case) with the
            // value "ja" or "yes" (any case). The abort that carries it is added further down,
            // after the abort cleanup.
            bool lbRebootNecessary = false;
            foreach (DataRow lrGuidelineRow in loParameterTable.Rows)
            {
                if (lrGuidelineRow["name"].ToString().ToLower().Contains("neustart"))
                {
                    // Either value sets the flag, and no value clears it, so one matching row is
                    // enough even if others say no.
                    if (lrGuidelineRow["value"].ToString().ToLower() == "ja")
                    {
                        lbRebootNecessary = true;
                    }
                    if (lrGuidelineRow["value"].ToString().ToLower() == "yes")
                    {
                        lbRebootNecessary = true;
                    }
                }
            }
            writeToLogFile("is reboot necessary?", false);
            #endregion
            #region alsaren repair



            // Skipped when the document contains the wrapper key path, which the sccmadvanced
            // block above may just have added. shoprepair "enabled" only logs the current repair
            // text.
            if (!lsDeployXMLContent.Contains("Alsaren\\_PackageInfo\\_Wrapper"))
            { 
                lsGUI = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shoprepair'"))
                {
                    lsGUI = lrGuidelineRow["value"].ToString();
                }
                if (lsGUI.ToLower() == "enabled")
                {
                    String lsOldRepair = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");
                    writeToLogFile("repair oldinstall [" + lsOldRepair + "]", false);
                }
                if (lsGUI.ToLower() == "disabled")
                {
                    String lsOldRepair = FindBetween(lsDeployXMLContent, "<repair>", "</repair>");
                    // shoprepair "disabled" replaces the repair section body with tasks that hold
                    // only an abort with exit code 0. The swap is a String.Replace with the repair
                    // body text: an empty body makes it throw ArgumentException, and this call has
                    // no catch.
                    String lsNewRepair = "<tasks><abort exitcode=\"0\" /></tasks>";
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldRepair, lsNewRepair);
                }
            }
            #endregion

                

            // Each row with custom='true' is appended after the root element as an XML comment
            // "name = value", with both parts encoded by clsString.EncodeAsHTML. Comments after
            // the document element are allowed in XML. The Columns check and the catch cover
            // tables without a custom column.
            try
            {
                if (loParameterTable.Columns.Count > 0)
                {
                    foreach (DataRow lrGuidelineRow in loParameterTable.Select("custom='true'"))
                    {                        
                        // For example, a custom row A with value B adds "<!-- A = B -->" after the
                        // closing root tag.
                        lsDeployXMLContent = lsDeployXMLContent + "<!-- " + clsString.EncodeAsHTML(lrGuidelineRow["name"].ToString(),true) + " = " + clsString.EncodeAsHTML(lrGuidelineRow["value"].ToString(),true) + " -->";                        
                        
                    }
                }
            }
            catch { }

            writeToLogFile("now lsdeployxml is " + lsDeployXMLContent, false);



            //so after all the changes we check if we have abort nodes that are not necessary
            lsDeployXMLContent = removeabortnodeswhenunnecessary(lsDeployXMLContent);

            writeToLogFile("removed aborts: "+ lsDeployXMLContent,true);
            #region reboot if necessary
            // Added after removeabortnodeswhenunnecessary has run, so that pass never sees this
            // abort.
            if (lbRebootNecessary)
            {
                writeToLogFile("now adding reboot:", false);

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = lsOldInstall;
                writeToLogFile("lsOldInstall:" + lsOldInstall, false);

                String lsNewAddStuff = "";
                // Exit code 3010, placed at the end of the install tasks so it runs after every
                // other install step.
                lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"3010\" />";

                lsNewInstall = lsNewInstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");
                writeToLogFile("lsNewInstall:" + lsNewInstall, false);
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);
            }
            #endregion



            // shopinstallreview "enabled" appends detection checks on UninstallKey to install and
            // uninstall. With shopalwayswritebranding not enabled, lsNewAddStuff stays empty for
            // install, so only uninstall changes.
            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopinstallreview'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            if (lsGUI=="enabled")
            {
                writeToLogFile("now replacing:", false);

                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");

                String lsNewInstall = lsOldInstall;
                writeToLogFile("lsOldInstall:" + lsOldInstall, false);


                String lsNewAddStuff = "";

                // The "always write" branding path with the BRISANIA prefix records the install
                // result in the branding key: 0 with a success abort when the product is found,
                // otherwise 9999 followed by a continue.
                if (lsAlwayswritebranding=="enabled" && lsBrandingRootKey.Contains("BRISANIA\\"))
                {
                    lsNewAddStuff = lsNewAddStuff + "<!-- alwayswritebranding + installreview -->";
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<!-- " + lsBrandingRootKey + " -->";
                    if (lsBrandingRootKey.Contains("BRISANIA\\"))
                    {
                        lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallExit\" value=\"0\" type=\"REG_SZ\" />";
                        lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallTime\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"0\" />";

                    }
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    if (lsBrandingRootKey.Contains("BRISANIA\\"))
                    {
                        lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallExit\" value=\"0\" type=\"REG_SZ\" />";
                        lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallTime\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"0\" />";

                    }
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                    // These lines are reached only when neither registry check aborted. They
                    // record 9999 with the time and then continue rather than abort.
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallExit\" value=\"9999\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"" + lsBrandingRootKey + "\" name=\"InstallTime\" value=\"%DateTime%\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<continue exitcode=\"9999\" />";


                }
                else
                {
                    // Without the BRISANIA prefix, install ends with 0 when the product is
                    // detected and with 9999 otherwise.
                    if (lsAlwayswritebranding == "enabled")
                    {
                        lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                        lsNewAddStuff = lsNewAddStuff + "<exists>";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"0\" />";
                        lsNewAddStuff = lsNewAddStuff + "</exists>";
                        lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                        lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                        lsNewAddStuff = lsNewAddStuff + "<exists>";
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"0\" />";
                        lsNewAddStuff = lsNewAddStuff + "</exists>";
                        lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                        // If neither view holds the key, the install ends with 9999 here.
                        lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"9999\" />";
                    }

                }

                
                // A case-sensitive replace of every "</tasks>" in the install text. With an empty
                // lsNewAddStuff it changes nothing.
                lsNewInstall = lsNewInstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");
                writeToLogFile("lsNewInstall:" + lsNewInstall, false);
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

                
                // The uninstall check looks at the product after the uninstall steps. If the
                // product is still registered in either view, always-write mode continues with
                // 9999, and the other mode aborts with 9999.
                lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");

                String lsNewUninstall = lsOldInstall;

                lsNewAddStuff = "";


                if (lsAlwayswritebranding == "enabled")
                {
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<continue exitcode=\"9999\" />";
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<continue exitcode=\"9999\" />";
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                }
                else
                {
                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"9999\" />";
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";

                    lsNewAddStuff = lsNewAddStuff + "<checkregistry path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\">";
                    lsNewAddStuff = lsNewAddStuff + "<exists>";
                    lsNewAddStuff = lsNewAddStuff + "<abort exitcode=\"9999\" />";
                    lsNewAddStuff = lsNewAddStuff + "</exists>";
                    lsNewAddStuff = lsNewAddStuff + "</checkregistry>";
                }


                lsNewUninstall = lsNewUninstall.Replace("</tasks>", lsNewAddStuff + "</tasks>");
                
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewUninstall);
            }




            lsGUI = "";
            foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopactivesetuptype'"))
            {
                lsGUI = lrGuidelineRow["value"].ToString();
            }
            // shopactivesetuptype "advanced" acts when a userinstall block exists. It copies
            // userinstall.ps1 to a %ProgramData%\Active Setup Advanced\{guidPackage}_install
            // folder. It then writes Description, Version, Type, Command and ReferenceFile under
            // the matching HKLM\SOFTWARE\Microsoft\Active Setup Advanced key. Uninstall removes
            // that key. When shopactivesetup "disabled" has already removed the userinstall block,
            // this part does nothing.
            if (lsGUI == "advanced")
            {
                if (lsDeployXMLContent.Contains("<userinstall>"))
                {
                    String lsNewAddStuff = "";
                    lsNewAddStuff = lsNewAddStuff + "<copyfile source=\"userinstall.ps1\" destination=\"%ProgramData%\\Active Setup Advanced\\{" + guidPackage + "}_install\\userinstall.ps1\" overwrite=\"true\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Description\" value=\"" + NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + " " + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Version\" value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Type\" value=\"install\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Command\" value=\"%ProgramData%\\Active Setup Advanced\\{" + guidPackage + "}_install\\userinstall.ps1\" type=\"REG_SZ\" />";
                    // ReferenceFile always combines the x64 install folder with the main exe,
                    // whatever the package architecture.
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"ReferenceFile\" value=\"" + NextFastPackage.MainInstallFolderx64 + "\\" + NextFastPackage.MainInstallExe + "\" type=\"REG_SZ\" />";

                    

                    String lsOldContent = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                    String lsNewContent = System.Text.RegularExpressions.Regex.Replace(lsOldContent, "</tasks>", lsNewAddStuff + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldContent, lsNewContent);


                    lsNewAddStuff = "<removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" />";
                    lsOldContent = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                    lsNewContent = System.Text.RegularExpressions.Regex.Replace(lsOldContent, "</tasks>", lsNewAddStuff + "</tasks>", RegexOptions.IgnoreCase);

                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldContent, lsNewContent);



                }
                // When a useruninstall block exists, a second script copy and key set are appended
                // to the install tasks.
                if (lsDeployXMLContent.Contains("<useruninstall>"))
                {
                    String lsNewAddStuff = "";
                    lsNewAddStuff = lsNewAddStuff + "<copyfile source=\"userunuinstall.ps1\" destination=\"%ProgramData%\\Active Setup Advanced\\{" + guidPackage + "}_uninstall\\useruninstall.ps1\" overwrite=\"true\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Description\" value=\"" + NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + " " + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Version\" value=\"" + NextFastPackage.ReleaseName + "\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Type\" value=\"unstall\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"Command\" value=\"%ProgramData%\\Active Setup Advanced\\{" + guidPackage + "}_uninstall\\useruninstall.ps1\" type=\"REG_SZ\" />";
                    lsNewAddStuff = lsNewAddStuff + "<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup Advanced\\{" + guidPackage + "}_install\" name=\"ReferenceFile\" value=\"" + NextFastPackage.MainInstallFolderx64 + "\\" + NextFastPackage.MainInstallExe + "\" type=\"REG_SZ\" />";

                    



                    String lsOldContent = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                    String lsNewContent = System.Text.RegularExpressions.Regex.Replace(lsOldContent, "</tasks>", lsNewAddStuff + "</tasks>", RegexOptions.IgnoreCase);
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldContent, lsNewContent);
                }
            }

            #region serviceuis

            // For askuser, a hidden serviceui.exe call with the parameters -process:explorer.exe
            // and deploygui.exe is placed first in the install tasks. Its return value 20 aborts
            // with exit code 20, and any other value continues. The tasks body is swapped with
            // String.Replace, so an empty body throws ArgumentException, and an identical body
            // elsewhere changes too.
            if (lsShopProcess == "askuser")
            {
                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                lsOldInstall = FindBetween(lsOldInstall, "<tasks>", "</tasks>");
                String lsNewInstall = lsOldInstall;

                lsNewInstall = "<execute path=\"serviceui.exe\" windowstyle=\"hidden\"><parameters><parameter>-process:explorer.exe</parameter><parameter>deploygui.exe</parameter></parameters><returnvalues><returnvalue value=\"20\"><abort exitcode=\"20\" /></returnvalue></returnvalues></execute>" + lsNewInstall;
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);

                String loUninstallAnswer = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopprocesscloseuninstall'"))
                {
                    loUninstallAnswer = lrGuidelineRow["value"].ToString();
                }
                // shopprocesscloseuninstall "enabled" puts the same prompt first in the uninstall
                // tasks.
                if (loUninstallAnswer == "enabled")
                {
                    lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                    lsOldInstall = FindBetween(lsOldInstall, "<tasks>", "</tasks>");
                    lsNewInstall = lsOldInstall;

                    lsNewInstall = "<execute path=\"serviceui.exe\" windowstyle=\"hidden\"><parameters><parameter>-process:explorer.exe</parameter><parameter>deploygui.exe</parameter></parameters><returnvalues><returnvalue value=\"20\"><abort exitcode=\"20\" /></returnvalue></returnvalues></execute>" + lsNewInstall;
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);
                }
            }



            if (lsAfterCustomEvent == "informuser")
            {
                String lsOldInstall = FindBetween(lsDeployXMLContent, "<install>", "</install>");
                lsOldInstall = FindBetween(lsOldInstall, "<tasks>", "</tasks>");
                String lsNewInstall = lsOldInstall;

                lsNewInstall = "<execute path=\"serviceui.exe\" windowstyle=\"hidden\"><parameters><parameter>-process:explorer.exe</parameter><parameter>deploygui.exe</parameter></parameters><returnvalues><returnvalue value=\"20\"><abort exitcode=\"20\" /></returnvalue></returnvalues></execute>" + lsNewInstall;
                lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);


                String loUninstallAnswer = "";
                foreach (DataRow lrGuidelineRow in loParameterTable.Select("name='shopprocesscloseuninstall'"))
                {
                    loUninstallAnswer = lrGuidelineRow["value"].ToString();
                }
                if (loUninstallAnswer == "enabled")
                {
                    lsOldInstall = FindBetween(lsDeployXMLContent, "<uninstall>", "</uninstall>");
                    lsOldInstall = FindBetween(lsOldInstall, "<tasks>", "</tasks>");
                    lsNewInstall = lsOldInstall;
                    lsNewInstall = lsNewInstall + "<execute path=\"serviceui.exe\" windowstyle=\"hidden\"><parameters><parameter>-process:explorer.exe</parameter><parameter>deploygui.exe</parameter></parameters><returnvalues><returnvalue value=\"20\"><abort exitcode=\"20\" /></returnvalue></returnvalues></execute>";
                    lsDeployXMLContent = lsDeployXMLContent.Replace(lsOldInstall, lsNewInstall);
                }


            }

            #endregion


            // A trial parse that only logs a failure. Nothing from it is kept, and the real load
            // below still throws on malformed text.
            try
            { 
            writeToLogFile("loooading mx " + lsDeployXMLContent,true);

            var loXML =new XmlDocument();
            loXML.Load(new XmlTextReader(new StringReader(lsDeployXMLContent)) { XmlResolver = null });
            }
            catch (Exception ex) { writeToLogFile("eror"+ ex.Message,false); }




            // Rewrites every "utf-16" in the text, not only the declaration, so the declared
            // encoding becomes utf-8.
            lsDeployXMLContent = lsDeployXMLContent.Replace("utf-16", "utf-8");

            writeToLogFile("this is: " + lsDeployXMLContent, true);
            
            lsDeployXMLContent= lsDeployXMLContent.Replace("value=\"�te%\"", "value=\"%Date%\"");

            writeToLogFile("now it is: " +lsDeployXMLContent, true);

            // Deploy is replaced by a new empty document before LoadXml runs. A parse error
            // therefore propagates to the caller and leaves Deploy empty, not holding the old
            // document.
            NextFastPackage.Deploy = new XmlDocument();
            NextFastPackage.Deploy.LoadXml(lsDeployXMLContent);


            xw = new XmlTextWriter(new StringWriter());
            xw.Formatting = System.Xml.Formatting.Indented;
            NextFastPackage.Deploy.WriteTo(xw);
            writeToLogFile("finished ApplyGuidelineParametersToXML", false);


        }

    }
}

/*
 * Supporting routines for a package object that keeps its deployment description in the
 * XmlDocument field coDeploy and its option rows in coConfigurationTable. Directory helpers copy
 * folder trees and turn a folder tree into nested Entry XML that uses zero-padded counter short
 * names. ResolveSolutionSection expands %...% placeholders from the release name and the uninstall
 * key. The Publish and Apply methods serialize coDeploy, patch the text, reload it, and then add
 * or remove config children under configuration elements, while BeautifyXML and the metadata
 * accessors read or rebuild the metadata element. A separate builder emits an office suite
 * deployment Configuration document from pipe-separated product and language lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using System.IO.Compression;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Net.Http;
using TracesAndDeliveries;
using ZetaLongPaths;

namespace elements
{
    public partial class clsNextFastPackage
    {
        /// <summary>
        /// Splits the path on backslashes and keeps each part of at most eight characters, counting
        /// any extension. Each longer part becomes a random name, and every part, the last one
        /// included, is followed by a backslash. Example: C:\Applications\app keeps C: and app but
        /// replaces Applications (12 characters), giving something like C:\1a2b3c4d.e5f\app\.
        /// Repeated calls give different names for the same input, and an empty path returns a
        /// single backslash.
        /// </summary>
        public static string GetShortname(string lsPath)
        {
            string lsNew = "";
            foreach (string lsPart in lsPath.Split(new char[] { Convert.ToChar("\\") }))
            {
                string lsShort = lsPart;
                if (lsShort.Length > 8)
                {
                    // Both pieces are taken from the start of a GUID's text form, which begins
                    // with hex digits, so the result is an eight-plus-three name of hex digits
                    // with no hyphen.
                    lsShort = Guid.NewGuid().ToString().Substring(0, 8) + "." + Guid.NewGuid().ToString().Substring(0, 3);
                }
                lsNew = lsNew + lsShort + "\\";
            }
            return lsNew;
        }

        /// <summary>
        /// Copies every file of source into target and then recurses into each subdirectory,
        /// mirroring the tree; a missing source does nothing. Each failure is swallowed at its own
        /// level: a target that cannot be created, a file that cannot be copied, or a subdirectory
        /// whose copy throws is skipped and the rest of the tree still proceeds, so the caller gets
        /// no signal of a partial copy.
        /// </summary>
        public static void CopyDirectoryRecursive(ZlpDirectoryInfo source, ZlpDirectoryInfo target, bool overwrite)
        {
            if (source.Exists)
            {
                if (!target.Exists)
                {
                    try
                    {
                        // If creation fails, the file copies below into the missing target fail
                        // too and are skipped one by one by their own catch.
                        target.Create();
                    }
                    catch
                    {
                    }
                }
                foreach (ZlpFileInfo fi in source.GetFiles())
                {
                    try
                    {
                        string lsFile = ZlpPathHelper.Combine(target.FullName, fi.Name);
                        // overwrite is passed unchanged to each CopyTo call, and on to the
                        // recursive calls below.
                        fi.CopyTo(new ZlpFileInfo(lsFile), overwrite);
                    }
                    catch
                    {
                    }
                }
                foreach (ZlpDirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    try
                    {
                        // The target subdirectory takes the source subdirectory's name, and the
                        // recursive call creates it on entry because it does not exist yet.
                        ZlpDirectoryInfo nextTargetSubDir = new ZlpDirectoryInfo(ZlpPathHelper.Combine(target.FullName, diSourceSubDir.Name));
                        CopyDirectoryRecursive(diSourceSubDir, nextTargetSubDir, overwrite);
                    }
                    catch
                    {
                    }
                }
            }

        }
        /// <summary>
        /// Walks the tree under targetDirectory depth first and appends nested Entry elements to
        /// loFilesystemMetadata, handling subdirectories before files at each level. counter is
        /// shared by directories and files through ref, so each entry draws the next number in
        /// visiting order. deepness rises on every call and falls again only for non-start
        /// directories. The first call is expected to pass the same path as targetDirectory and
        /// startDirectory, so the root gets no element and its children become the top-level
        /// entries.
        /// </summary>
        public void ProcessDirectory(string targetDirectory, string startDirectory, ref long deepness, ref long counter, ref StringBuilder loFilesystemMetadata)
        {
            // The counter is incremented before it is formatted, so the first directory visited
            // uses 1.
            counter += 1;
            deepness += 1;
            writeToLogFile(deepness.ToString() + ": processdirectory " + targetDirectory + " " + startDirectory, false);

            //get total 8 digits

            string lsCounter = "00000000000000000000".Substring(0, 8 - Convert.ToString(counter).Length) + Convert.ToString(counter);


            // The padding above takes as many zeros from the literal as the digits are short of
            // eight: counter 42 gives 000000 plus 42, that is 00000042. A counter of nine or more
            // digits makes the Substring length negative, and it throws. The root test here is
            // case-insensitive, so a start path written in different casing still counts as the
            // root.
            if (targetDirectory.ToLower() != startDirectory.ToLower())
            {
                //for first, it is startdirectory
                if (ZlpPathHelper.GetFileNameWithoutExtension(targetDirectory).Length > 8)
                {
                    // Only directories whose name without extension exceeds eight characters get a
                    // Short attribute. For example, a folder named Applications visited third gets
                    // Short="00000003". The Long value is the full last path segment.
                    loFilesystemMetadata.AppendLine("<Entry Long=\"" + ZlpPathHelper.GetFileNameFromFilePath(targetDirectory) + "\" Short=\"" + lsCounter + "\">");
                }
                else
                {
                    loFilesystemMetadata.AppendLine("<Entry Long=\"" + ZlpPathHelper.GetFileNameFromFilePath(targetDirectory) + "\">");
                }
            }

            // Recursion happens while this directory's Entry is still open, so child entries nest
            // inside it. The same StringBuilder instance receives all appends at every depth.
            foreach (ZlpDirectoryInfo subDirectory in new ZlpDirectoryInfo(targetDirectory).GetDirectories(SearchOption.TopDirectoryOnly))
            {
                ProcessDirectory(subDirectory.FullName, startDirectory, ref deepness, ref counter, ref loFilesystemMetadata);
            }
            foreach (ZlpFileInfo fileInDirectory in new ZlpDirectoryInfo(targetDirectory).GetFiles(SearchOption.TopDirectoryOnly))
            {
                ProcessFile(fileInDirectory.FullName, ref counter, ref loFilesystemMetadata);
            }
            if (targetDirectory.ToLower() != startDirectory.ToLower())
            {
                //for first, it is startdirectory
                loFilesystemMetadata.AppendLine($"</Entry>");
                // This closes the Entry opened above. The root gets no closing tag because it got
                // no opening one, and its deepness increment is never undone, so after the top
                // call deepness is one higher than before.
                deepness -= 1;
            }
        }

        /// <summary>
        /// Appends a self-closing Entry for one file. Unlike directories, every file gets a Short
        /// name: the zero-padded counter, a dot and three lowercase hex characters from a new GUID,
        /// so counter 7 gives something like 00000007.3fa. It shares the directory walk's counter
        /// and its eight-digit padding limit, so numbers stay distinct across the tree as long as
        /// one counter variable is threaded through.
        /// </summary>
        public void ProcessFile(string path, ref long counter, ref StringBuilder loFilesystemMetadata)
        {
            counter += 1;
            string lsCounter = "00000000000000000000".Substring(0, 8 - Convert.ToString(counter).Length) + Convert.ToString(counter);
            loFilesystemMetadata.AppendLine("<Entry Long=\"" + Path.GetFileName(path) + "\" Short=\"" + lsCounter + "." + Guid.NewGuid().ToString().Substring(0, 3).ToLower() + "\" />");
            // Progress goes to the console, not to the log file used by the rest of the class.
            Console.WriteLine("Processed file '{0}'.", path);
        }

        /// <summary>
        /// Expands the placeholders in lsValue. The effective uninstall key is csUninstallkey when
        /// it is non-empty, otherwise UninstallKey. Any %resolveversion...% tokens inside the key
        /// are resolved first, so %replaceproductcode% never brings an unresolved token into the
        /// result. The fixed %replace...% tokens are then substituted with case-sensitive Replace,
        /// and %resolveversion...% tokens still left in the text are resolved the same way.
        /// </summary>
        public string ResolveSolutionSection(string lsValue)
        {
            writeToLogFile("ResolveSolutionSection: uninstallkey0 " + UninstallKey, false);
            writeToLogFile("ResolveSolutionSection: uninstallkey1 " + csUninstallkey, false);
            string lsUninstallKey = UninstallKey;
            if (csUninstallkey != "")
            {
                lsUninstallKey = csUninstallkey;
            }

            //resolveVersion has been added to resolve the uninstallkey 2-stages magic.
            //We need to be sure that the uninstallkey used for registrywatchercommand and nextfastcommand wont contain 'resolveVersion' variable
            //when resolveSolutionSection is called.
            if (lsUninstallKey.Contains("%resolveversion"))
            {
                //from 4.2.1, we can define multiple calls to resolveVersion
                foreach (string val in lsUninstallKey.Split(new string[] { "%resolveversion" }, StringSplitOptions.None))
                {
                    // Splitting on the marker leaves each token's argument at the start of the
                    // piece that follows it. For abc%resolveversion(x)%def the pieces are abc and
                    // (x)%def. The first has no %, so IndexOf returns -1, Substring throws and the
                    // catch skips it. The second yields the argument (x) and the rebuilt token
                    // %resolveversion(x)%, which is replaced everywhere by what
                    // clsString.ResolveVersionDetect returns for it and csReleaseName.
                    var lsResolveVersionPattern = val;
                    try
                    {
                        lsResolveVersionPattern = "resolveversion" + lsResolveVersionPattern.Substring(0, lsResolveVersionPattern.IndexOf("%"));
                        lsResolveVersionPattern = "%" + lsResolveVersionPattern + "%";
                        lsUninstallKey = lsUninstallKey.Replace(lsResolveVersionPattern, clsString.ResolveVersionDetect(lsResolveVersionPattern, csReleaseName));
                    }
                    catch
                    {
                        //only to cath if version couldn't be resolved.
                    }
                }
            }

            string lsReturn = lsValue;
            try
            {
                // If computing the file name throws, the catch leaves %replaceinstallexefile% in
                // the text and the other replacements still run.
                lsReturn = lsReturn.Replace("%replaceinstallexefile%", Path.GetFileName(csUploadedMainFile));
            }
            catch
            {
            }

            // %replacereleasename% and %replaceversion% both take the release name unchanged,
            // while %replaceversionnodot% drops every dot, so 1.2.3 becomes 123. Their order does
            // not matter, because %replaceversion% is not a substring of %replaceversionnodot%:
            // the character after version differs.
            lsReturn = lsReturn.Replace("%replaceproductcode%", lsUninstallKey);
            lsReturn = lsReturn.Replace("%replacereleasename%", csReleaseName);
            lsReturn = lsReturn.Replace("%replaceversion%", csReleaseName);
            lsReturn = lsReturn.Replace("%replaceversionnodot%", csReleaseName.Replace(".", ""));

            // This second pass also resolves tokens that lsValue itself contains or that a
            // substituted value brought in. The marker test is case-sensitive, so a differently
            // cased token is left alone.
            if (lsReturn.Contains("%resolveversion"))
            {
                //from 4.2.1, we can define multiple calls to resolveVersion
                foreach (string val in lsReturn.Split(new string[] { "%resolveversion" }, StringSplitOptions.None))
                {
                    var lsResolveVersionPattern = val;
                    try
                    {
                        lsResolveVersionPattern = "resolveversion" + lsResolveVersionPattern.Substring(0, lsResolveVersionPattern.IndexOf("%"));
                        lsResolveVersionPattern = "%" + lsResolveVersionPattern + "%";
                        writeToLogFile("resolveversionpattern is " + lsResolveVersionPattern, false);
                        lsReturn = lsReturn.Replace(lsResolveVersionPattern, clsString.ResolveVersionDetect(lsResolveVersionPattern, csReleaseName));
                    }
                    catch
                    {
                        //only to cath if version couldn't be resolved.
                    }
                }
            }

            return lsReturn;
        }


        /// <summary>
        /// Builds an office suite deployment Configuration document as text. lsOfficeProducts and
        /// lsOfficeLanguage are pipe-separated lists. An ExcludeApp line is written for each known
        /// application missing from the products, and one language block is reused in the main
        /// product, a ProofingTools product and every optional product that is listed. Caller
        /// values are concatenated into the markup as given, and a new GUID becomes the
        /// Configuration ID, so no two calls return identical text.
        /// </summary>
        public string GetOfficeConfig(string lsOfficeSuite, string lsOfficeArchitecture,
            string lsOfficeUpdateEnabled, string lsOfficeIconsPinIconsToTaskbar,
            string lsOfficeProducts, string lsOfficePrimary, string lsOfficeLanguage)
        {

            StringBuilder lcString = new StringBuilder();

            string lsOfficeSuite2 = "";

            // Maps the suite to a channel. The 2019 volume editions get the perpetual 2019 channel
            // and the 2021 volume editions the perpetual 2021 channel. Any other value, including
            // an empty one, falls back to MonthlyEnterprise.
            switch (lsOfficeSuite)
            {
                case "ProPlus2019Volume":
                case "Standard2019Volume":
                    lsOfficeSuite2 = "PerpetualVL2019";
                    break;
                case "ProPlus2021Volume":
                case "Standard2021Volume":
                    lsOfficeSuite2 = "PerpetualVL2021";
                    break;
                default:
                    lsOfficeSuite2 = "MonthlyEnterprise";
                    break;
            }

            // These two applications are excluded whatever the product list says.
            lcString.AppendLine("      <ExcludeApp ID=\"Groove\" />");
            lcString.AppendLine("      <ExcludeApp ID=\"Lync\" />");
            // Appending a pipe lets the last list item match too. For Word|Excel the tested text
            // is Word|Excel|, so Excel| is found and Excel is kept, while Outlook| is absent and
            // Outlook gets excluded. The test is a plain substring, so any item ending in the same
            // name also counts.
            if ((lsOfficeProducts + "|").Contains("Access|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"Access\" />");
            }
            if ((lsOfficeProducts + "|").Contains("Excel|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"Excel\" />");
            }
            if ((lsOfficeProducts + "|").Contains("Word|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"Word\" />");
            }
            if ((lsOfficeProducts + "|").Contains("PowerPoint|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"PowerPoint\" />");
            }
            if ((lsOfficeProducts + "|").Contains("Publisher|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"Publisher\" />");
            }
            if ((lsOfficeProducts + "|").Contains("Outlook|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"Outlook\" />");
            }
            if ((lsOfficeProducts + "|").Contains("OneDrive|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"OneDrive\" />");
            }
            if ((lsOfficeProducts + "|").Contains("OneNote|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"OneNote\" />");
            }
            if ((lsOfficeProducts + "|").Contains("Teams|") == false)
            {
                lcString.AppendLine("      <ExcludeApp ID=\"Teams\" />");
            }

            // The exclusion block is saved and the builder is reused, so the same lines can be
            // inserted into several Product elements later.
            string lcExclude = lcString.ToString();
            lcString = new StringBuilder();

            // The primary language is always written first, even when it is empty.
            lcString.AppendLine("      <Language ID=\"" + lsOfficePrimary + "\" />");

            foreach (string lsLanguage in lsOfficeLanguage.Split(new char[] { Convert.ToChar("|") }))
            {
                // Other languages are added only if non-empty, shorter than six characters and
                // different from the primary. With primary en-us and list en-us|de-de|MatchOS,
                // only de-de is added: en-us repeats the primary and MatchOS has seven characters.
                // The comparison with the primary is case-sensitive.
                if ((lsLanguage.Length < 6) && (lsLanguage != "") && (lsLanguage != lsOfficePrimary))
                {
                    lcString.AppendLine("      <Language ID=\"" + lsLanguage + "\" />");
                }
            }

            string lcLanguage = lcString.ToString();


            lcString = new StringBuilder();
            // SourcePath is a fixed local cache folder, the same folder used as UpdatePath further
            // down.
            lcString.AppendLine("<Configuration ID=\"" + Guid.NewGuid().ToString() + "\">");
            lcString.AppendLine(" <Add OfficeClientEdition=\"" + lsOfficeArchitecture + "\" Channel=\"" + lsOfficeSuite2 + "\" SourcePath=\"c:\\asdcache\\permanent\\office2019\">");

            // Only the two 2019 volume editions get a product key attribute; the 2021 editions and
            // every other value get a bare Product element.
            switch (lsOfficeSuite)
            {
                case "Standard2019Volume":
                    lcString.AppendLine("    <Product ID=\"" + lsOfficeSuite + "\" PIDKEY=\"6NWWJ-YQWMR-QKGCB-6TMB3-9D9HK\">");
                    break;
                case "ProPlus2019Volume":
                    lcString.AppendLine("    <Product ID=\"" + lsOfficeSuite + "\" PIDKEY=\"NMMKJ-6RK4F-KMJVX-8D9MJ-6MWKP\">");
                    break;
                default:
                    lcString.AppendLine("    <Product ID=\"" + lsOfficeSuite + "\">");
                    break;
            }

            // Inside each Product, language entries come before exclusions.
            lcString.Append(lcLanguage);
            lcString.Append(lcExclude);

            lcString.AppendLine("</Product>");


            //added to remove the language pack
            lcString.AppendLine("<Product ID=\"ProofingTools\">");
            // ProofingTools receives the languages but no exclusions, and it is written whatever
            // the product list holds.
            lcString.Append(lcLanguage);
            lcString.AppendLine("</Product>");


            lcString.AppendLine("");

            // Each optional product uses the same pipe-suffix substring test and gets both the
            // language and exclusion blocks. The 2019 volume variants also carry a fixed key
            // attribute.
            if ((lsOfficeProducts + "|").Contains("ProjectProRetail|"))
            {
                lcString.AppendLine("<Product ID=\"ProjectProRetail\">");
                lcString.Append(lcLanguage);
                lcString.Append(lcExclude);
                lcString.AppendLine("</Product>");
            }
            if ((lsOfficeProducts + "|").Contains("ProjectStd2019Volume|"))
            {
                lcString.AppendLine("<Product ID=\"ProjectStd2019Volume\" PIDKEY=\"C4F7P-NCP8C-6CQPT-MQHV9-JXD2M\">");
                lcString.Append(lcLanguage);
                lcString.Append(lcExclude);
                lcString.AppendLine("</Product>");
            }
            if ((lsOfficeProducts + "|").Contains("ProjectPro2019Volume|"))
            {
                lcString.AppendLine("<Product ID=\"ProjectPro2019Volume\" PIDKEY=\"B4NPR-3FKK7-T2MBV-FRQ4W-PKD2B\">");
                lcString.Append(lcLanguage);
                lcString.Append(lcExclude);
                lcString.AppendLine("</Product>");
            }
            if ((lsOfficeProducts + "|").Contains("VisioProRetail|"))
            {
                lcString.AppendLine("<Product ID=\"VisioProRetail\">");
                lcString.Append(lcLanguage);
                lcString.Append(lcExclude);
                lcString.AppendLine("</Product>");
            }
            if ((lsOfficeProducts + "|").Contains("VisioStd2019Volume|"))
            {
                lcString.AppendLine("<Product ID=\"VisioStd2019Volume\" PIDKEY=\"7TQNQ-K3YQQ-3PFH7-CCPPM-X4VQ2\">");
                lcString.Append(lcLanguage);
                lcString.Append(lcExclude);
                lcString.AppendLine("</Product>");
            }
            if ((lsOfficeProducts + "|").Contains("VisioPro2019Volume|"))
            {
                lcString.AppendLine("<Product ID=\"VisioPro2019Volume\" PIDKEY=\"9BGNQ-K37YR-RQHF2-38RQ3-7VCBB\">");
                lcString.Append(lcLanguage);
                lcString.Append(lcExclude);
                lcString.AppendLine("</Product>");
            }

            lcString.AppendLine(" </Add>");

            // Fixed installer properties follow; only PinIconsToTaskbar takes a caller value,
            // inserted verbatim.
            lcString.AppendLine("  <Property Name=\"SharedComputerLicensing\" Value=\"0\" />");
            lcString.AppendLine("  <Property Name=\"PinIconsToTaskbar\" Value=\"" + lsOfficeIconsPinIconsToTaskbar + "\" />");

            lcString.AppendLine("  <Property Name=\"SCLCacheOverride\" Value=\"0\" />");
            lcString.AppendLine("  <Property Name=\"AUTOACTIVATE\" Value=\"0\" />");
            lcString.AppendLine("  <Property Name=\"FORCEAPPSHUTDOWN\" Value=\"FALSE\" />");
            lcString.AppendLine("  <Property Name=\"DeviceBasedLicensing\" Value=\"0\" />");
            lcString.AppendLine("  <Display Level=\"None\" AcceptEULA=\"TRUE\" />");

            // Only an update flag equal to FALSE in any casing writes an Updates element, which
            // disables updates and points them at the cache folder. Any other value writes no
            // Updates element at all, and a null flag makes ToUpper throw.
            if (lsOfficeUpdateEnabled.ToUpper() == "FALSE")
            {
                lcString.AppendLine("  <Updates Enabled=\"FALSE\" UpdatePath=\"c:\\asdcache\\permanent\\office2019\" />");
            }
            lcString.AppendLine("  <Logging Level=\"Standard\" path=\"%WINDIR%\\debug\\msipackages\\office2019_365.log\" />");

            lcString.AppendLine("  <RemoveMSI />");
            //apply configuration

            lcString.AppendLine("  <AppSettings>");
            // The AppSettings block sets per-user default save formats for three applications with
            // fixed values, the third as an empty string.
            lcString.AppendLine("    <User Key=\"software\\microsoft\\office\\16.0\\excel\\options\" Name=\"defaultformat\" Value=\"51\" Type=\"REG_DWORD\" App=\"excel16\" Id=\"L_SaveExcelfilesas\" />");
            lcString.AppendLine("    <User Key=\"software\\microsoft\\office\\16.0\\powerpoint\\options\" Name=\"defaultformat\" Value=\"27\" Type=\"REG_DWORD\" App=\"ppt16\" Id=\"L_SavePowerPointfilesas\" />");
            lcString.AppendLine("    <User Key=\"software\\microsoft\\office\\16.0\\word\\options\" Name=\"defaultformat\" Value=\"\" Type=\"REG_SZ\" App=\"word16\" Id=\"L_SaveWordfilesas\" />");
            lcString.AppendLine(" </AppSettings>");

            lcString.AppendLine("</Configuration>");

            return lcString.ToString();
        }

        /// <summary>
        /// Merges the rows of loMetaTable into config elements under each configuration child of
        /// coDeploy's root. It serializes coDeploy, ensures the text has a configuration element
        /// and an XML declaration, and hands it to LoadXML. It then records type, name, value and
        /// parameter of every existing config entry in loMetawork and removes the entries whose
        /// type is meta. Finally it appends a config element for each incoming row whose type and
        /// name pair is not among the recorded ones. The recorded pairs include the meta entries
        /// removed in the second pass.
        /// </summary>
        public void PublishMeta(DataTable loMetaTable)
        {
            StringWriter swriter = new StringWriter();
            XmlTextWriter lcWriter = new XmlTextWriter(swriter);
            lcWriter.Formatting = Formatting.Indented;
            coDeploy.WriteTo(lcWriter);
            string tcString = swriter.ToString();

            writeToLogFile("PublishMeta", false);

            // An empty configuration element is inserted just before the closing root tag when
            // none is present, so the loops below have a node to write into. The insertion depends
            // on the root being closed by a literal </deploy> tag.
            if (tcString.Contains("<configuration") == false)
            {
                tcString = tcString.Replace("</deploy>", "<configuration></configuration></deploy>");
            }

            // A declaration is prepended when the writer did not emit one, giving LoadXML a
            // complete document.
            if (tcString.Contains("<?xml version=") == false)
            {
                tcString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + tcString;
            }

            LoadXML(tcString);

            //remove metadata
            DataTable loMetawork = new DataTable();
            loMetawork.Columns.Add("type", typeof(string));
            loMetawork.Columns.Add("name", typeof(string));
            loMetawork.Columns.Add("value", typeof(string));
            loMetawork.Columns.Add("parameter", typeof(string));

            writeToLogFile("removing nodes: ", false);

            try
            {
                // The child count is only logged. A missing document element is caught here, and
                // again by the try around the loop below.
                int lnTotal = coDeploy.DocumentElement.ChildNodes.Count;
                writeToLogFile(lnTotal.ToString(), false);
            }
            catch
            {

            }

            //remove all meta entries

            try
            {
                foreach (XmlNode node in coDeploy.DocumentElement.ChildNodes)
                {
                    if (node.Name == "configuration")
                    {
                        writeToLogFile("PublishMeta found configuration", false);

                        writeToLogFile("PublishMeta node ixs " + node.Name + " - " + node.InnerXml, false);

                        // This split only feeds the log, writing one line per fragment between <
                        // characters.
                        foreach (string lsNodeName in node.InnerXml.Split(new char[] { Convert.ToChar("<") }))
                        {
                            writeToLogFile("xxx" + lsNodeName.ToString(), false);
                        }


                        foreach (XmlElement lcElement in node.SelectNodes("*"))
                        {
                            // Each child must carry a type attribute; a missing one throws here,
                            // out of the whole loop into the outer catch, ending both collection
                            // and removal. Name, value and parameter are optional, and a missing
                            // one leaves that column DBNull.
                            writeToLogFile("yyy " + lcElement.OuterXml + " --- " + lcElement.ToString() + " " + lcElement.Attributes["type"].Value.ToString(), false);

                            DataRow loMetarow = loMetawork.NewRow();
                            loMetarow["type"] = lcElement.Attributes["type"].Value.ToString();
                            try
                            {
                                loMetarow["name"] = lcElement.Attributes["name"].Value.ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                loMetarow["value"] = lcElement.Attributes["value"].Value.ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                loMetarow["parameter"] = lcElement.Attributes["parameter"].Value.ToString();
                            }
                            catch
                            {
                            }

                            loMetawork.Rows.Add(loMetarow);
                        }

                        //on the second run, remove all meta entries
                        foreach (XmlElement lcElement in node.SelectNodes("*"))
                        {
                            // This second pass runs only after collection is complete. RemoveAll
                            // clears the element's attributes and children before it is detached
                            // from the configuration node.
                            try
                            {
                                if (lcElement.Attributes["type"].Value.ToString() == "meta")
                                {
                                    lcElement.RemoveAll();
                                    node.RemoveChild(lcElement);
                                }
                            }
                            catch
                            {
                            }
                        }

                    }
                }
            }
            catch
            {

            }

            writeToLogFile("now publish meta ", false);


            foreach (DataColumn loCol in loMetaTable.Columns)
            {
                writeToLogFile("now publish meta column " + loCol.ColumnName, false);
            }


            // A failure for one incoming row is logged and the remaining rows are still processed.
            foreach (DataRow loMetaRow in loMetaTable.Rows)
            {
                try
                {
                    foreach (XmlNode node in coDeploy.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "configuration")
                        {
                            writeToLogFile("now publish meta configuration ffff", false);

                            // Single quotes are doubled because that is how DataTable.Select
                            // escapes quotes inside string literals, so a name like it's is
                            // matched as it''s. With several configuration nodes, each one gets
                            // its own new element.
                            if (loMetawork.Select("type='" + loMetaRow["type"].ToString().Replace("'", "''") + "' and name='" + loMetaRow["name"].ToString().Replace("'", "''") + "'").Length == 0)
                            {
                                XmlElement lcElement = coDeploy.CreateElement("config");
                                lcElement.SetAttribute("type", loMetaRow["type"].ToString());
                                lcElement.SetAttribute("name", loMetaRow["name"].ToString());
                                lcElement.SetAttribute("value", loMetaRow["value"].ToString());
                                try
                                {
                                    // A table without a parameter column throws ArgumentException
                                    // on the column lookup. It is caught, so the element is still
                                    // appended without that attribute.
                                    lcElement.SetAttribute("parameter", loMetaRow["parameter"].ToString());
                                }
                                catch
                                {

                                }
                                node.AppendChild(lcElement);
                            }
                        }
                    }
                }
                catch (Exception loError)
                {
                    writeToLogFile("error adding node: " + loError.Message, false);

                }
            }
        }


        /// <summary>
        /// Rewrites the softwareparameter and issue config entries under each configuration child
        /// of coDeploy's root from the given tables. After the same serialize, patch and LoadXML
        /// steps as PublishMeta, it removes all softwareparameter entries and appends one per
        /// loSoftwareParameterTable row, with fieldname as name and defaultvalue as value. It then
        /// removes all issue entries and appends one per loIssueTable row. Removal precedes adding
        /// for each type, so calling the method again replaces those entries instead of duplicating
        /// them.
        /// </summary>
        public void PublishParameters(DataTable loSoftwareParameterTable, DataTable loIssueTable, DataTable loPrereqTable)
        {
            StringWriter swriter = new StringWriter();
            XmlTextWriter lcWriter = new XmlTextWriter(swriter);
            lcWriter.Formatting = Formatting.Indented;
            coDeploy.WriteTo(lcWriter);
            string tcString = swriter.ToString();

            writeToLogFile("PublishParameters", false);

            if (tcString.Contains("<configuration") == false)
            {
                tcString = tcString.Replace("</deploy>", "<configuration></configuration></deploy>");
            }

            if (tcString.Contains("<?xml version=") == false)
            {
                tcString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + tcString;
            }

            LoadXML(tcString);

            //remove all software paramter entry
            // <config type="softwareparameter" name="loggingenabled" value="false" />

            writeToLogFile("removing nodes softwareparameter: ", false);


            foreach (XmlNode lcNode in coDeploy.DocumentElement.ChildNodes)
            {
                if (lcNode.Name == "configuration")
                {
                    try
                    {
                        bool lbIsChanged = false;
                        // Removing a child while enumerating ChildNodes can end the pass early.
                        // The pass therefore repeats until one completes without removing
                        // anything, which means no softwareparameter child is left.
                        do
                        {
                            lbIsChanged = false;
                            foreach (XmlNode node in lcNode.ChildNodes)
                            {
                                try
                                {
                                    writeToLogFile("found node " + node.Attributes["type"].Value.ToString() + " = " + node.Attributes["name"].Value.ToString(), false);
                                }
                                catch (Exception loError)
                                {
                                    writeToLogFile("error: ex " + loError.Message, false);
                                }

                                // A child without a type attribute makes this line throw. The
                                // exception escapes to the catch around the do loop, so removal
                                // stops for this configuration node and its remaining children are
                                // kept.
                                if (node.Attributes["type"].Value == "softwareparameter")
                                {
                                    writeToLogFile("removing nodes: " + node.Attributes["name"].Value, false);
                                    try
                                    {
                                        lcNode.RemoveChild(node);
                                        lbIsChanged = true;
                                    }
                                    catch (Exception loError)
                                    {
                                        writeToLogFile("error: " + loError.Message, false);
                                    }
                                    writeToLogFile("still here after nodes", false);
                                }
                            }
                        } while (lbIsChanged);
                    }
                    catch
                    {
                    }
                }
            }



            // This serialization only feeds the log line below.
            StringWriter lswriter = new StringWriter();
            lcWriter = new XmlTextWriter(lswriter);
            lcWriter.Formatting = Formatting.Indented;

            coDeploy.WriteTo(lcWriter);
            writeToLogFile("now xml is " + lswriter.ToString(), false);


            //softwareparameter

            writeToLogFile("softwareparameter has " + loSoftwareParameterTable.Rows.Count.ToString(), false);

            foreach (DataRow loRow in loSoftwareParameterTable.Rows)
            {
                try
                {
                    foreach (XmlNode node in coDeploy.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "configuration")
                        {
                            // A new element is created for each configuration node, because an
                            // XmlElement can belong to only one parent.
                            XmlElement lcElement = coDeploy.CreateElement("config");
                            lcElement.SetAttribute("type", "softwareparameter");
                            lcElement.SetAttribute("name", loRow["fieldname"].ToString());
                            lcElement.SetAttribute("value", loRow["defaultvalue"].ToString());
                            node.AppendChild(lcElement);
                        }
                    }
                }
                catch (Exception loError)
                {
                    writeToLogFile("error adding node: " + loError.Message, false);

                }
            }

            // types: rawissue,rawprerequisite,rawextension,rawcapability,rawshortcut

            writeToLogFile("removing issues: ", false);


            //remove existing issues
            foreach (XmlNode lcNode in coDeploy.DocumentElement.ChildNodes)
            {
                if (lcNode.Name == "configuration")
                {
                    try
                    {
                        bool lbIsChanged = false;
                        do
                        {
                            lbIsChanged = false;
                            // This is the same repeat-until-stable removal, now for type issue; a
                            // child without a type attribute again ends the removal early.
                            foreach (XmlNode node in lcNode.ChildNodes)
                            {
                                try
                                {
                                    writeToLogFile("found node " + node.Attributes["type"].Value.ToString() + " = " + node.Attributes["name"].Value.ToString(), false);
                                }
                                catch (Exception loError)
                                {
                                    writeToLogFile("error: ex " + loError.Message, false);
                                }

                                if (node.Attributes["type"].Value == "issue")
                                {
                                    writeToLogFile("removing nodes: " + node.Attributes["name"].Value, false);
                                    try
                                    {
                                        lcNode.RemoveChild(node);
                                        lbIsChanged = true;
                                    }
                                    catch (Exception loError)
                                    {
                                        writeToLogFile("error: " + loError.Message, false);
                                    }
                                }
                            }
                        } while (lbIsChanged);
                    }
                    catch
                    {
                    }
                }
            }

            //issue
            foreach (DataRow loRow in loIssueTable.Rows)
            {
                try
                {
                    foreach (XmlNode node in coDeploy.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "configuration")
                        {
                            XmlElement lcElement = coDeploy.CreateElement("config");
                            lcElement.SetAttribute("type", "issue");
                            // The issue row's value column serves as both name and value, so an
                            // issue table needs only that column.
                            lcElement.SetAttribute("name", loRow["value"].ToString());
                            lcElement.SetAttribute("value", loRow["value"].ToString());
                            node.AppendChild(lcElement);
                        }
                    }
                }
                catch (Exception loError)
                {
                    writeToLogFile("error adding node: " + loError.Message, false);
                }
            }

        }

        /// <summary>
        /// Substitutes %name% placeholders in the serialized coDeploy text with the value of each
        /// parameter row whose custom column is 'true'. It then reloads coDeploy from the result
        /// and returns the substituted text. Values are decoded with clsString.DecodeFromHTML
        /// first, and rows with an empty value leave their placeholder untouched.
        /// </summary>
        public string ApplyParameterValuesInXML(DataTable loParameterTable)
        {
            StringWriter swriter = new StringWriter();
            XmlTextWriter lcWriter = new XmlTextWriter(swriter);
            lcWriter.Formatting = Formatting.Indented;
            coDeploy.WriteTo(lcWriter);
            string tcString = swriter.ToString();

            writeToLogFile("ApplyParameterValuesInXML", false);

            string tcString1 = "ApplyParameterValuesInXML parametertable ";
            int lnTable = loParameterTable.Rows.Count;
            writeToLogFile(tcString1 + lnTable.ToString(), false);

            tcString1 = "ApplyParameterValuesInXML parametertable custom ";
            // The number of custom rows is logged; the same filter selects the rows processed
            // below.
            lnTable = loParameterTable.Select("custom='true'").Length;
            writeToLogFile(tcString1 + lnTable.ToString(), false);

            if (tcString.Contains("<?xml version=") == false)
            {
                tcString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + tcString;
            }

            LoadXML(tcString);

            foreach (DataRow loParameterRow in loParameterTable.Select("custom='true'"))
            {
                //replace %name% with value

                string tcName = loParameterRow["name"].ToString();
                string tcValue = loParameterRow["value"].ToString();

                tcValue = clsString.DecodeFromHTML(tcValue);

                foreach (DataColumn loCol in loParameterTable.Columns)
                {
                    writeToLogFile(loCol.ColumnName + ":" + loParameterRow[loCol.ColumnName].ToString(), false);
                }
                // A replacement that throws, such as one whose name is not a valid pattern, is
                // skipped, and the loop moves on to the next row.
                try
                {
                    if (tcValue != "")
                    {
                        writeToLogFile("replacing %" + tcName + "% with " + tcValue, false);
                        // The name is used as a regular expression matched without regard to case,
                        // so %Name% and %NAME% are both replaced. The exact-case Replace that
                        // follows then turns any %name% brought in by the inserted value itself
                        // back into the bare name.
                        tcString = System.Text.RegularExpressions.Regex.Replace(tcString, "%" + tcName + "%", tcValue, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                        tcString = tcString.Replace("%" + tcName + "%", tcName);
                    }
                }
                catch
                {
                }
            }
            try
            {
                // If the substituted text is not well-formed XML, the exception is swallowed; the
                // returned string is still the substituted text.
                coDeploy.LoadXml(tcString);
            }
            catch
            {

            }

            StringWriter lswriter = new StringWriter();
            lcWriter = new XmlTextWriter(lswriter);
            lcWriter.Formatting = Formatting.Indented;

            coDeploy.WriteTo(lcWriter);

            return tcString;
        }

        /// <summary>
        /// Rewrites the contents of the metadata element in a fixed order, reloads coDeploy from
        /// the result and returns the indented text with an XML declaration. The seven fields from
        /// productname through type are always written, even when empty, while the seven fields
        /// after them appear only when their current value is non-empty. As a result, empty
        /// optional elements disappear from the document.
        /// </summary>
        public string BeautifyXML()
        {
            // some adjustments is required (as autopublish and Deliveries.FastWrapper.ConvertEngine is outdated)
            // all saved in package-configuration for the moment

            StringWriter swriter = new StringWriter();
            XmlTextWriter lcWriter = new XmlTextWriter(swriter);
            lcWriter.Formatting = Formatting.Indented;

            coDeploy.WriteTo(lcWriter);

            string lcString = swriter.ToString();

            //update metadata
            string tcProductname = GetMetaData("productname");
            // All values are read before the document is touched; a missing element reads as an
            // empty string.
            string tcProductversion = GetMetaData("productversion");
            string tcProductcode = GetMetaData("productcode");

            string tcmanufacturer = GetMetaData("manufacturer");
            string tcpackager = GetMetaData("packager");
            string tccreationdate = GetMetaData("creationdate");
            string tctype = GetMetaData("type");
            string tcreleaseversion = GetMetaData("releaseversion");
            string tcinternalversion = GetMetaData("internalversion");
            string tclanguages = GetMetaData("languages");
            string tcarchitecture = GetMetaData("architecture");

            string tcmaininstallfolderX86 = GetMetaData("maininstallfolderx86");
            string tcmaininstallfolderX64 = GetMetaData("maininstallfolderx64");
            string tcmaininstallexe = GetMetaData("maininstallexe");

            StringBuilder lcStringBuilder = new StringBuilder();

            // Only the fourteen names written here survive the rebuild. Any other metadata child,
            // such as originalsoftwareid set by SetMetaData, is dropped.
            lcStringBuilder.AppendLine("<productname>" + tcProductname + "</productname>");
            lcStringBuilder.AppendLine("<productversion>" + tcProductversion + "</productversion>");
            lcStringBuilder.AppendLine("<productcode>" + tcProductcode + "</productcode>");
            lcStringBuilder.AppendLine("<manufacturer>" + tcmanufacturer + "</manufacturer>");
            lcStringBuilder.AppendLine("<packager>" + tcpackager + "</packager>");
            lcStringBuilder.AppendLine("<creationdate>" + tccreationdate + "</creationdate>");
            lcStringBuilder.AppendLine("<type>" + tctype + "</type>");

            if (tcreleaseversion != "")
            {
                lcStringBuilder.AppendLine("<releaseversion>" + tcreleaseversion + "</releaseversion>");
            }
            if (tcinternalversion != "")
            {
                lcStringBuilder.AppendLine("<internalversion>" + tcinternalversion + "</internalversion>");
            }
            if (tclanguages != "")
            {
                lcStringBuilder.AppendLine("<languages>" + tclanguages + "</languages>");
            }
            if (tcarchitecture != "")
            {
                lcStringBuilder.AppendLine("<architecture>" + tcarchitecture + "</architecture>");
            }
            if (tcmaininstallfolderX86 != "")
            {
                lcStringBuilder.AppendLine("<maininstallfolderx86>" + tcmaininstallfolderX86 + "</maininstallfolderx86>");
            }
            if (tcmaininstallfolderX64 != "")
            {
                lcStringBuilder.AppendLine("<maininstallfolderx64>" + tcmaininstallfolderX64 + "</maininstallfolderx64>");
            }
            if (tcmaininstallexe != "")
            {
                lcStringBuilder.AppendLine("<maininstallexe>" + tcmaininstallexe + "</maininstallexe>");
            }


            clsString loString = new clsString();
            // Everything between the metadata tags, as returned by clsString.FindBetween, is
            // replaced. String.Replace substitutes every occurrence of that text in the document.
            string lsFind = loString.FindBetween(lcString, "<metadata>", "</metadata>");

            lcString = lcString.Replace(lsFind, lcStringBuilder.ToString());
            writeToLogFile("now xml is ", false);
            writeToLogFile(lcString, false);

            // coDeploy is replaced with a fresh document before parsing, so a parse failure leaves
            // it empty. An empty document writes an empty string, the check below then adds no
            // declaration, and the method returns an empty string.
            coDeploy = new XmlDocument();
            try
            {
                coDeploy.LoadXml(lcString);
            }
            catch (Exception loError)
            {
                writeToLogFile("loading failed: " + loError.Message, false);
            }

            StringWriter lswriter = new StringWriter();
            lcWriter = new XmlTextWriter(lswriter);
            lcWriter.Formatting = Formatting.Indented;

            coDeploy.WriteTo(lcWriter);

            lcString = lswriter.ToString();
            if ((lcString.Contains("<?xml version=") == false) && (lcString != ""))
            {
                lcString = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + lcString;
            }

            writeToLogFile("Preparing Common Package Language Script", false);

            return lcString;
        }


        /// <summary>
        /// Writes lsValue into every child of each metadata element whose name equals the enum
        /// value's name. An empty lsValue never overwrites anything and counts as not found. When
        /// nothing matched, the element is created only for the eight names listed below and only
        /// if the trimmed value has more than one character, storing the untrimmed value. Any
        /// exception, including a missing document element, is swallowed.
        /// </summary>
        public void SetMetaData(MetaDataType lsName, string lsValue)
        {
            try
            {
                foreach (XmlNode lcNode in coDeploy.DocumentElement.ChildNodes)
                {
                    if (lcNode.Name == "metadata")
                    {
                        bool lbFound = false;

                        foreach (XmlNode node in lcNode.ChildNodes)
                        {
                            if ((node.Name == lsName.ToString()) && (lsValue != ""))
                            {
                                node.InnerText = lsValue;
                                lbFound = true;
                            }
                        }

                        if (lbFound == false)
                        {
                            //missing element if here for backward compatibility
                            switch (lsName.ToString())
                            {
                                case "releaseversion":
                                case "maininstallexe":
                                case "internalversion":
                                case "languages":
                                case "maininstallfolderx86":
                                case "maininstallfolderx64":
                                case "originalsoftwareid":
                                case "architecture":
                                    if (lsValue.Trim() != "")
                                    {
                                        try
                                        {
                                            if (lsValue.Trim().Length > 1)
                                            {
                                                writeToLogFile("setting metadata " + lsName.ToString() + "=[" + lsValue + "]", false);
                                                XmlElement lcElement = coDeploy.CreateElement(lsName.ToString());
                                                lcElement.InnerText = lsValue;

                                                lcNode.AppendChild(lcElement);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the text of the metadata child with this exact, case-sensitive name. With
        /// several matches the last one wins, and a missing element or document returns an empty
        /// string after any exception is logged.
        /// </summary>
        public string GetMetaData(string lsName)
        {
            string lsReturn = "";
            writeToLogFile("getmetadata [" + lsName + "]", false);


            try
            {
                foreach (XmlNode lcNode in coDeploy.DocumentElement.ChildNodes)
                {
                    if (lcNode.Name == "metadata")
                    {
                        foreach (XmlNode node in lcNode.ChildNodes)
                        {
                            if (node.Name == lsName)
                            {
                                lsReturn = node.InnerText;
                            }
                        }
                    }
                }
            }
            catch (Exception loError)
            {
                writeToLogFile("error: ex " + loError.Message, false);

            }

            writeToLogFile("getmetadata return [" + lsReturn + "]", false);

            return lsReturn;
        }

        /// <summary>
        /// Reports true when any rawshortcut row in coConfigurationTable has the value true in any
        /// casing, or when the serialized coDeploy contains the literal text &lt;userinstall&gt;.
        /// That text test matches only an opening tag written without attributes, so a self-closing
        /// &lt;userinstall /&gt; does not count.
        /// </summary>
        public bool HasUserPart()
        {
            //shortcut required?
            bool lbUserOnly = false;

            foreach (DataRow loConfigurationRow in coConfigurationTable.Select("type='rawshortcut'"))
            {
                if (loConfigurationRow["value"].ToString().ToLower() == "true")
                {
                    lbUserOnly = true;
                }
            }

            //check screen names

            if (ConvertObjectToString().Contains("<userinstall>"))
            {
                lbUserOnly = true;
            }

            return lbUserOnly;
        }

        /// <summary>
        /// Serializes coDeploy indented without adding a declaration, the same way the Publish
        /// methods begin.
        /// </summary>
        private string ConvertObjectToString()
        {
            StringWriter swriter1 = new StringWriter();
            XmlTextWriter lcWriter1 = new XmlTextWriter(swriter1);
            lcWriter1.Formatting = Formatting.Indented;
            coDeploy.WriteTo(lcWriter1);
            return swriter1.ToString();
        }

        /// <summary>
        /// Copies the name of every rawcapability row of coConfigurationTable into a one-column
        /// table. Duplicates are kept, and no matching rows gives an empty table.
        /// </summary>
        public DataTable GetCapabilitiesFromConfiguration()
        {
            writeToLogFile("get capabilities", false);
            DataTable loCapabilities = new DataTable();
            loCapabilities.Columns.Add("capability", typeof(string));
            writeToLogFile("configuraitontable has: " + coConfigurationTable.Rows.Count.ToString(), false);

            foreach (DataRow row in coConfigurationTable.Select("type='rawcapability'"))
            {
                DataRow loRow = loCapabilities.NewRow();
                loRow["capability"] = row["name"].ToString();
                loCapabilities.Rows.Add(loRow);
            }
            return loCapabilities;
        }


        /// <summary>
        /// Builds one row per rawextension configuration row, taking the extension from name, the
        /// ProgID from value and the id from parameter.
        /// </summary>
        public DataTable GetExtensionsFromConfiguration()
        {
            writeToLogFile("get extensions", false);
            DataTable loExtensions = new DataTable();
            loExtensions.Columns.Add("extension", typeof(string));
            loExtensions.Columns.Add("progid", typeof(string));
            loExtensions.Columns.Add("id", typeof(string));

            writeToLogFile("configuraitontable has: " + coConfigurationTable.Rows.Count.ToString(), false);

            foreach (DataRow row in coConfigurationTable.Select("type='rawextension'"))
            {
                DataRow loRow = loExtensions.NewRow();
                loRow["extension"] = row["name"].ToString();
                loRow["progid"] = row["value"].ToString();
                loRow["id"] = "";
                // The id stays empty when the configuration table has no parameter column, because
                // that lookup throws and is caught. A DBNull parameter also converts to an empty
                // string.
                try
                {
                    loRow["id"] = row["parameter"].ToString();
                }
                catch
                {
                }
                loExtensions.Rows.Add(loRow);

            }
            return loExtensions;
        }


    }
}

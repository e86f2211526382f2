/*
 * Builds a list of downloadable items for one client and renders that list as an HTML table.
 * sharedGetDataDownloads reads two client settings from the database and the labels from menu.xml.
 * It then fills a five-column DataTable whose rows depend on the requested type: "export", "exe"
 * or "exportcsv". sharedGetHTMLDownloads takes that table, usually the result of the first method,
 * and writes one striped table row per item, with a translated download button linking to each
 * row's URL. Both methods read menu.xml from the same map path, so each loads its own translation
 * table without sharing state.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a table with the columns shelper_download, shelper_url, shelper_version,
        /// shelper_description and shelper_image. The rows depend on lsType, and any other value of
        /// lsType yields the columns with no rows. The database connection is opened only to read
        /// two settings and is closed before returning.
        /// </summary>
        public static DataTable sharedGetDataDownloads(string lsClientId, string lsMultiClientId, string lsType, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            #region get data
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // Sets a long timeout of 1800 seconds. Dirty reads are enabled for this session and
            // switched back to READ COMMITTED in the close region, so the two commands must stay
            // paired.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loContentTranslations = new DataTable();
            DataTable loContent = new DataTable();
            // menu.xml is expected to hold the menu content as its first table and the
            // translations as its second. Any read error is swallowed and leaves both tables
            // empty. Tables[1] is copied first, so a file with only one table also leaves
            // loContent empty.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loContentTranslations = loDataSet.Tables[1].Copy();
                    loContent = loDataSet.Tables[0].Copy();
                }
                catch
                {
                }
            }
            // Doubles single quotes so the client id fits inside the quoted SQL literals below. A
            // null id is treated as an empty string here, although later lines call
            // lsClientId.ToLower() and would throw on null.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsRemoteTools = "";
            // If several rows match, each overwrites the previous one, so the last row returned
            // wins. If no row matches, the value stays empty.
            foreach (DataRow pDataRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + lsClientIdSql + "' AND [sName]='remotetools'", true).Rows)
            {
                lsRemoteTools = pDataRow["sValue"].ToString();
            }
            string lsDelriveriesServerFragments = "";
            foreach (DataRow pDataRow in loDB.GetDataTable("SELECT * FROM [cus_pe_General] WHERE  [client_id]='" + lsClientIdSql + "' AND [sName]='deliveriesserver'", true).Rows)
            {
                lsDelriveriesServerFragments = pDataRow["sValue"].ToString();
            }
            // Derives the remote-desktop server address from the deliveries server setting.
            // Lowercasing first lets both Replace calls match regardless of how the stored value
            // is cased. For example, a value whose host is "srv" and whose path ends in
            // "/fragments2" becomes the same scheme with host "remote-srv" and no path. An empty
            // setting gives an empty result.
            string lsDelriveriesServerFragmentsRemote = lsDelriveriesServerFragments.ToLower();
            lsDelriveriesServerFragmentsRemote = lsDelriveriesServerFragmentsRemote.Replace("https://", "https://remote-");
            // Replace removes every occurrence of "/fragments2", not only a trailing one.
            lsDelriveriesServerFragmentsRemote = lsDelriveriesServerFragmentsRemote.Replace("/fragments2", "");
            #endregion
            #region prepare
            // Every column is a string. Columns left unset stay DBNull, which the HTML method
            // renders as empty text through ToString().
            DataTable loDT1 = new DataTable();
            loDT1.Columns.Add("shelper_download", typeof(string));
            loDT1.Columns.Add("shelper_url", typeof(string));
            loDT1.Columns.Add("shelper_version", typeof(string));
            loDT1.Columns.Add("shelper_description", typeof(string));
            loDT1.Columns.Add("shelper_image", typeof(string));
            switch (lsType)
            {
                case "export":
                    #region export
                    DataRow loDT1_ExportHardware = loDT1.NewRow();
                    loDT1_ExportHardware["shelper_download"] = "Hardware Report";
                    // Only the hardware report passes multiclient_id. The other export URLs carry
                    // just client id, language and report type.
                    loDT1_ExportHardware["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&multiclient_id=" + lsMultiClientId + "&language=" + lsLanguage + "&type=hardware";
                    loDT1_ExportHardware["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportHardware);
                    DataRow loDT1_ExportSoftware1 = loDT1.NewRow();
                    loDT1_ExportSoftware1["shelper_download"] = "Software Combined";
                    loDT1_ExportSoftware1["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=softwarecombined";
                    loDT1_ExportSoftware1["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportSoftware1);
                    DataRow loDT1_ExportSoftware2 = loDT1.NewRow();
                    loDT1_ExportSoftware2["shelper_download"] = "Software Detailled";
                    loDT1_ExportSoftware2["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=softwaredetailled";
                    loDT1_ExportSoftware2["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportSoftware2);
                    DataRow loDT1_ExportSoftware3 = loDT1.NewRow();
                    loDT1_ExportSoftware3["shelper_download"] = "Software Detailled Raw";
                    loDT1_ExportSoftware3["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=softwaredetailledraw";
                    loDT1_ExportSoftware3["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportSoftware3);
                    DataRow loDT1_ExportUser = loDT1.NewRow();
                    // Labels for these rows come from the menu content table via GetMenuItem, so
                    // they follow lsLanguage. The fixed English labels above do not.
                    loDT1_ExportUser["shelper_download"] = clsString.GetMenuItem("profile", ref loContent, "title", lsLanguage);
                    loDT1_ExportUser["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=soe";
                    loDT1_ExportUser["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportUser);
                    DataRow loDT1_ExportLicense = loDT1.NewRow();
                    loDT1_ExportLicense["shelper_download"] = clsString.GetMenuItem("license", ref loContent, "title", lsLanguage);
                    loDT1_ExportLicense["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=licenseoverview";
                    loDT1_ExportLicense["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportLicense);
                    DataRow loDT1_ExportLibrary = loDT1.NewRow();
                    loDT1_ExportLibrary["shelper_download"] = "Library";
                    loDT1_ExportLibrary["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=library";
                    loDT1_ExportLibrary["shelper_image"] = "file_xls.svg";
                    loDT1.Rows.Add(loDT1_ExportLibrary);
                    // The client id is lowercased before comparing with this literal, so the match
                    // ignores case. This one client gets the packagelistheat report under the same
                    // "request" label that every other client gets for packagelist.
                    if (lsClientId.ToLower() == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab") // shared with specific clients
                    {
                        DataRow loDT1_ExportIntunePolicyList = loDT1.NewRow();
                        loDT1_ExportIntunePolicyList["shelper_download"] = clsString.GetMenuItem("request", ref loContent, "title", lsLanguage);
                        loDT1_ExportIntunePolicyList["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=packagelistheat";
                        loDT1_ExportIntunePolicyList["shelper_image"] = "file_xls.svg";
                        loDT1.Rows.Add(loDT1_ExportIntunePolicyList);
                    }
                    else
                    {
                        DataRow loDT1_ExportPackageList = loDT1.NewRow();
                        loDT1_ExportPackageList["shelper_download"] = clsString.GetMenuItem("request", ref loContent, "title", lsLanguage);
                        loDT1_ExportPackageList["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=packagelist";
                        loDT1_ExportPackageList["shelper_image"] = "file_xls.svg";
                        loDT1.Rows.Add(loDT1_ExportPackageList);
                    }
                    break;
                    #endregion
                case "exe":
                    #region exe
                    // The exe rows are created with only a name. The loop below fills URL,
                    // description and version by matching the lowercased name, so any renamed row
                    // must also change its case label there. Otherwise it keeps empty fields.
                    // Insertion order is the display order.
                    DataRow row1 = loDT1.NewRow();
                    row1["shelper_download"] = "Deliveries Agent";
                    loDT1.Rows.Add(row1);
                    DataRow row2 = loDT1.NewRow();
                    row2["shelper_download"] = "Deliveries Agent Core (MacOS)";
                    loDT1.Rows.Add(row2);
                    DataRow row3 = loDT1.NewRow();
                    row3["shelper_download"] = "Deliveries Agent Core (Linux)";
                    loDT1.Rows.Add(row3);
                    // The two remote desktop rows appear only when the remotetools setting
                    // contains this exact lowercase substring. Contains is case-sensitive here.
                    if (lsRemoteTools.Contains("remotely"))
                    {
                        DataRow row4 = loDT1.NewRow();
                        row4["shelper_download"] = "Remote Desktop Setup (Windows)";
                        loDT1.Rows.Add(row4);
                        DataRow row5 = loDT1.NewRow();
                        row5["shelper_download"] = "Remote Desktop Quickconnect (Windows x64)";
                        loDT1.Rows.Add(row5);
                    }
                    DataRow row6 = loDT1.NewRow();
                    row6["shelper_download"] = "Deliveries Fastwrapper";
                    loDT1.Rows.Add(row6);
                    DataRow row7 = loDT1.NewRow();
                    row7["shelper_download"] = "Bootable Media Wizard";
                    loDT1.Rows.Add(row7);
                    DataRow row8 = loDT1.NewRow();
                    row8["shelper_download"] = "Documentation Wizard";
                    loDT1.Rows.Add(row8);
                    DataRow row9 = loDT1.NewRow();
                    row9["shelper_download"] = "Deliveries Broker Service";
                    loDT1.Rows.Add(row9);

                    foreach (DataRow r in loDT1.Rows)
                    {
                        // Lowercasing makes the case labels independent of how the row names are
                        // capitalised above.
                        string lsName = (r["shelper_download"].ToString().ToLower());
                        switch (lsName)
                        {
                            case "deliveries agent":
                                // Windows agent rows point at the application's own agentdownload
                                // endpoint. The agenttype parameter selects the package.
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=script";
                                r["shelper_description"] = clsString.TranslateItem("deliveriesagent", "settings.downloads", lsLanguage, ref loContentTranslations);
                                break;
                            case "deliveries agent core (macos)":
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=deliveriesmacos";
                                // The description is a ready-to-run curl command that saves the
                                // package as deliveries.tar. It uses the deliveries server setting
                                // rather than lsApplicationPath, so it shows the address
                                // configured for the client.
                                r["shelper_description"] = "curl \"" + lsDelriveriesServerFragments + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=deliveriesmacos\" -o \"deliveries.tar\"";
                                break;
                            case "deliveries agent core (linux)":
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=deliverieslinux";
                                r["shelper_description"] = "curl \"" + lsDelriveriesServerFragments + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=deliverieslinux\" -o \"deliveries.tar\"";
                                break;
                            case "remote desktop setup (windows)":
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=remote";
                                // Both remote desktop rows show the derived remote server address
                                // as their description.
                                r["shelper_description"] = lsDelriveriesServerFragmentsRemote;
                                break;
                            case "remote desktop quickconnect (windows x64)":
                                r["shelper_url"] = lsApplicationPath + "/remotely/wwwroot/Downloads/Win-x64/Remotely_Desktop.exe";
                                r["shelper_description"] = lsDelriveriesServerFragmentsRemote;
                                break;
                            case "deliveries fastwrapper":
                                r["shelper_url"] = "https://www.fentatia.ch/intunerobot.exe";
                                r["shelper_description"] = clsString.TranslateItem("deliveriesfastwrapper", "settings.downloads", lsLanguage, ref loContentTranslations);
                                break;
                            case "bootable media wizard":
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=wizard";
                                r["shelper_description"] = clsString.TranslateItem("bootablemediawizard", "settings.downloads", lsLanguage, ref loContentTranslations);
                                // "1.0.0" is the fallback version. It remains if the archive lacks
                                // the executable or its version cannot be read.
                                r["shelper_version"] = "1.0.0";
                                writeToLogFile(@"looking for " + lsMapPath + @"\Content\files\Deliveries_BootableMediaWizard.zip", ClueLogLevel._2_INFO);
                                string tempPath = Environment.ExpandEnvironmentVariables("%TEMP%");
                                // A new GUID-named folder under %TEMP% keeps concurrent requests
                                // from extracting into the same place.
                                string destinationDir = tempPath + @"\" + Guid.NewGuid().ToString();
                                // The zip is opened without a try block. If it is missing,
                                // OpenRead throws and the whole method call fails.
                                using (ZipArchive archx = System.IO.Compression.ZipFile.OpenRead(lsMapPath + @"\Content\files\Deliveries_BootableMediaWizard.zip"))
                                {
                                    foreach (ZipArchiveEntry entry in archx.Entries)
                                    {
                                        // Takes the first entry whose path ends with the
                                        // executable name, at any folder depth. It is extracted
                                        // flat into the temp folder, overwriting any file already
                                        // there.
                                        if (entry.FullName.EndsWith("DeliveriesBootableMediaWizard.exe", StringComparison.OrdinalIgnoreCase))
                                        {
                                            writeToLogFile(@"extract to " + destinationDir, ClueLogLevel._2_INFO);
                                            // The folder is created only when a matching entry
                                            // exists. When none exists, the existence check below
                                            // is false and the delete further down throws into its
                                            // empty catch.
                                            Directory.CreateDirectory(destinationDir);
                                            entry.ExtractToFile(destinationDir + @"\DeliveriesBootableMediaWizard.exe", true);
                                            break;
                                        }
                                    }
                                }
                                if (File.Exists(destinationDir + @"\DeliveriesBootableMediaWizard.exe"))
                                {
                                    try
                                    {
                                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(destinationDir + @"\DeliveriesBootableMediaWizard.exe");
                                        // FileVersion is null for a file without a version
                                        // resource. ToString then throws and the catch keeps the
                                        // "1.0.0" fallback.
                                        r["shelper_version"] = myFileVersionInfo.FileVersion.ToString();
                                    }
                                    catch
                                    {
                                    }
                                }
                                try
                                {
                                    // Removes the extracted copy recursively. It was needed only
                                    // to read its version, and any failure to delete is ignored.
                                    Directory.Delete(destinationDir, true);
                                }
                                catch
                                {
                                }
                                break;
                            case "documentation wizard":
                                r["shelper_url"] = "https://www.fentatia.ch/docuwizard.exe";
                                r["shelper_description"] = clsString.TranslateItem("docuwizarddownload", "global", lsLanguage, ref loContentTranslations);
                                r["shelper_version"] = "1.0.0";
                                // Unlike the bootable media wizard, this executable is read in
                                // place for its version, with no extraction step.
                                writeToLogFile(@"looking for " + lsMapPath + @"\Content\files\documentationwizard.exe", ClueLogLevel._2_INFO);
                                string lsDocuFile = lsMapPath + @"\Content\files\documentationwizard.exe";
                                if (File.Exists(lsDocuFile))
                                {
                                    try
                                    {
                                        FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(lsDocuFile);
                                        r["shelper_version"] = myFileVersionInfo.FileVersion.ToString();
                                    }
                                    catch
                                    {

                                    }

                                }
                                break;
                            case "deliveries broker service":
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=deliveriesserverbrokerservice";
                                r["shelper_description"] = clsString.TranslateItem("deliveriesbrokerservice", "settings.downloads", lsLanguage, ref loContentTranslations);
                                break;
                            case "setup":
                                r["shelper_url"] = lsApplicationPath + "/shared/interface/agentdownload?clientid=" + lsClientId + "&agenttype=setup";
                                break;
                        }
                        // Runs after the name switch for every row, including any name with no
                        // matching case, so all exe rows get the executable icon.
                        r["shelper_image"] = "file_exe.svg";
                    }
                    break;
                #endregion
                case "exportcsv":
                    #region exportcsv
                    // The CSV exports use the same downloadxls endpoint as the Excel exports. Only
                    // the type parameter and the text-file icon differ.
                    DataRow loDT1_ExportAssets = loDT1.NewRow();
                    loDT1_ExportAssets["shelper_download"] = clsString.GetMenuItem("computerassets", ref loContent, "title", lsLanguage);
                    loDT1_ExportAssets["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=computerassets";
                    loDT1_ExportAssets["shelper_image"] = "file_txt.svg";
                    loDT1.Rows.Add(loDT1_ExportAssets);
                    DataRow loDT1_ExportLogins = loDT1.NewRow();
                    loDT1_ExportLogins["shelper_download"] = clsString.GetMenuItem("loginassets", ref loContent, "title", lsLanguage);
                    loDT1_ExportLogins["shelper_url"] = lsApplicationPath + "/shared/interface/downloadxls?client_id=" + lsClientId + "&language=" + lsLanguage + "&type=loginassets";
                    loDT1_ExportLogins["shelper_image"] = "file_txt.svg";
                    loDT1.Rows.Add(loDT1_ExportLogins);
                    break;
                    #endregion
            }
            #endregion
            #region close
            // Restores the session's default isolation level before disconnecting, matching the
            // READ UNCOMMITTED set at the start.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDT1;
            #endregion
        }
        /// <summary>
        /// Renders the rows of loDataTable as an HTML table. Cell values are read with ToString(),
        /// so DBNull fields appear empty. lsType only decides the column layout. Only the
        /// translations table is loaded from menu.xml, for the button caption.
        /// </summary>
        public static string sharedGetHTMLDownloads(DataTable loDataTable, string lsType, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            #region read content
            StringBuilder loReturn = new StringBuilder();
            DataTable loContentTranslations = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loContentTranslations = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            #endregion
            // The color flips before each row is written. Starting from the grey value makes the
            // first row white, then rows alternate grey and white.
            string lsColor = "#eeeeee";
            loReturn.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            foreach (DataRow loDR in loDataTable.Rows)
            {
                #region prepare color
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }
                #endregion
                loReturn.AppendLine("<tr style=\"background-color: " + lsColor + ";\">");
                loReturn.AppendLine("<td style=\"width: 36px; vertical-align: top;\"><img src='" + lsApplicationPath + "/content/images/" + loDR["shelper_image"].ToString() + "' style='width: 22px; height: 22px; padding: 5px;' /></td>");
                string lsWidth = "width: 30%;";
                // Contains matches both "export" and "exportcsv". Export lists get a wide name
                // column and no description or version columns. The exe list splits the width 30%
                // name, 50% description, then version. The icon and button cells keep fixed widths
                // in both layouts.
                if (lsType.Contains("export"))
                {
                    lsWidth = "width: 80%;";
                }
                loReturn.AppendLine("<td style=\"" + lsWidth + " vertical-align: top;\">" + loDR["shelper_download"].ToString() + "</td>");
                if (!lsType.Contains("export"))
                {
                    // The two line breaks after the description add vertical space below each
                    // entry. This matters for multi-line items such as the curl commands.
                    loReturn.AppendLine("<td style=\"width: 50%; vertical-align: top;\">" + loDR["shelper_description"].ToString() + "<br />&nbsp;<br /></td>");
                    // The mobilehide class is used to hide the version column on small screens. A
                    // trailing &nbsp; keeps the cell from collapsing when the version is empty.
                    loReturn.AppendLine("<td class='mobilehide' style='vertical-align: top;'>" + loDR["shelper_version"].ToString() + "&nbsp;</td>");
                }
                // The button caption is the "download" entry of the global section, translated
                // into lsLanguage. It links to the row's shelper_url, which is empty for any row
                // whose URL was never set.
                loReturn.AppendLine("<td style=\"width: 190px; vertical-align: top; text-align: right;\"><a href='" + loDR["shelper_url"].ToString() + "'><div class='divButtonLong'>" + clsString.TranslateItem("download", "global", lsLanguage, ref loContentTranslations) + "</div></a></td>");
                loReturn.AppendLine("</tr>");
            }
            loReturn.AppendLine("</table>");
            return loReturn.ToString();
        }
    }
}

/*
 * Builds the solution editor's lists of package capabilities and known installation issues,
 * renders each list as an HTML checkbox grid, and checks a software release against CVE data. Each
 * data builder reads one family's meta rows from sol_Family_Meta and returns a fixed list of
 * entries in a five-column string table (type, title, description, name, value). An entry's value
 * is "true" when some meta row's value equals the entry's name, and the matching HTML renderer
 * turns each entry into a grid row with a checkbox and an info button. IsAffectedByCVE scans
 * recent CVE rows for one software id and returns a semicolon-terminated list of CVE ids, leaving
 * out any a linked family marks "ignore". GetWorstCVERating and GetHighestCVEVersion take such a
 * list and pick the highest impact score or the highest affected version among the CVE rows whose
 * id appears in it.
 */
using System;
using System.Data;

using System.IO;
using System.Text;
using WelraNex;
using System.Web;
using System.Windows.Forms;

using System.Text.RegularExpressions;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one row per fixed capability: twelve "general" entries followed by three
        /// "restricted" ones, always in this order. Every entry starts as "false" and becomes
        /// "true" when the family has a meta row whose Name starts with "capability" and whose
        /// value equals the entry's name. The table depends on the database only through those
        /// flags, so the titles and descriptions never change between families.
        /// </summary>
        public static DataTable solutionGetDataCapabilities(string lsClientId, string lsFamilyId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // https://docs.microsoft.com/en-us/uwp/schemas/appxpackage/appxmanifestschema/element-capabilities
            // https://docs.microsoft.com/en-us/uwp/schemas/appxpackage/appxmanifestschema/element-device
            // https://docs.microsoft.com/en-us/uwp/schemas/appxpackage/uapmanifestschema/element-capabilities
            // https://docs.microsoft.com/en-us/windows/uwp/packaging/app-capability-declarations
            // https://docs.microsoft.com/en-us/uwp/schemas/appxpackage/appxmanifestschema/element-prerequisites
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The connection string and timeout are set on the clsDB object before Connected is
            // switched on. Connected is switched off again after all rows are built.
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // Single quotes in the family id are doubled so the id stays inside the SQL literal,
            // and a null id is queried as an empty string. The capability is identified by the
            // Value column of the meta row; Name only has to start with "capability".
            DataTable loData = loDB.GetDataTable("SELECT * FROM [sol_Family_Meta] WHERE [FamilyId]='" + (lsFamilyId ?? "").Replace("'", "''") + "' AND [Name] LIKE 'capability%' ", true);
            // Columns added by name only are string columns, so value holds the text "true" or
            // "false", and the renderer later compares it as text.
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("type");
            loDataTable.Columns.Add("title");
            loDataTable.Columns.Add("description");
            loDataTable.Columns.Add("name");
            loDataTable.Columns.Add("value");
            // newRow is reused: each block below creates a fresh row, fills all five columns, runs
            // the match check and adds the row before the next NewRow call.
            DataRow newRow;

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Music";
            // Descriptions are stored as HTML markup, including anchor tags with single-quoted
            // attributes. The renderer strips those quotes before it embeds the text in an onclick
            // handler.
            newRow["description"] = "The <strong>musicLibrary</strong> capability provides programmatic access to the user's Music library, allowing the app to enumerate and access all files in the library without user interaction. This capability is typically used in jukebox apps that make use of the entire Music library.<br><br>The <a href='/en-us/uwp/api/Windows.Storage.Pickers.FileOpenPicker' data-linktype='absolute-path'><strong>file picker</strong></a> provides a robust UI mechanism that lets users open files for use with an app. Declare the <strong>musicLibrary</strong> capability only when the scenarios for your app require programmatic access and can't be realized by using the <strong>file picker</strong>.<br><br> The <strong>musicLibrary</strong> capability must include the <strong>uap</strong> namespace when you declare it in your app's package manifest as shown below. <br>";
            newRow["name"] = "musicLibrary";
            // Default flag. The Select below reads the name back from this row, so the name must
            // already be assigned. The loop sets "true" once for each matching meta row, so one
            // match or several give the same result and no match leaves "false".
            newRow["value"] = "false";
            DataRow[] laUserSharedFiles;
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            // The rows are appended in the order of these blocks, and the grid shows them in that
            // same order.
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Pictures";
            newRow["description"] = "The <strong>picturesLibrary</strong> capability provides programmatic access to the user's Pictures library, allowing the app to enumerate and access all files in the library without user interaction. This capability is typically used in photo apps that make use of the entire Pictures library.<br><br>The <a href='/en-us/uwp/api/Windows.Storage.Pickers.FileOpenPicker' data-linktype='absolute-path'><strong>file picker</strong></a> provides a robust UI mechanism that lets users open files for use with an app. Declare the <strong>picturesLibrary</strong> capability only when the scenarios for your app require programmatic access and can't be realized them by using the <strong>file picker</strong>.<br><br>The <strong>picturesLibrary</strong> capability must include the <strong>uap</strong> namespace when you declare it in your app's package manifest as shown below.<br>";
            newRow["name"] = "picturesLibrary";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Videos";
            newRow["description"] = "The <strong>videosLibrary</strong> capability provides programmatic access to the user's Videos, allowing the app to enumerate and access all files in the library without user interaction. This capability is typically used in movie-playback apps that make use of the entire Videos library.<br><br>The <a href='/en-us/uwp/api/Windows.Storage.Pickers.FileOpenPicker' data-linktype='absolute-path'><strong>file picker</strong></a> provides a robust UI mechanism that lets users open files for use with an app. Declare the <strong>videosLibrary</strong> capability only when the scenarios for your app require programmatic access and can't be realized by using the <strong>file picker</strong>.<br><br>The <strong>videosLibrary</strong> capability must include the <strong>uap</strong> namespace when you declare it in your app's package manifest as shown below.<br><br>";
            newRow["name"] = "videosLibrary";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Removable Storage";
            newRow["description"] = "The <strong>removableStorage</strong> capability provides programmatic access to files on removable storage, like USB keys and external hard drives, filtered to the file-type associations declared in the package manifest. For example, if a document-reader app declares a .doc file-type association, it can open .doc files on the removable storage device, but not other types of files. Be careful when you declare this capability, because users may include a variety of info in their removable storage devices, and will expect your app to provide a valid justification for programmatic access to the removable storage for all files of the declared type.<br><br>Users will expect your app to handle any file associations that you declare. So don't declare file associations that your app cannot handle responsibly. The <a href='/en-us/uwp/api/Windows.Storage.Pickers.FileOpenPicker' data-linktype='absolute-path'><strong>file picker</strong></a> provides a robust UI mechanism that lets users open files for use with an app.<br><br>Declare the <strong>removableStorage</strong> capability only when the scenarios for your app require programmatic access and can't be realized by using the <a href='/en-us/uwp/api/Windows.Storage.Pickers.FileOpenPicker' data-linktype='absolute-path'><strong>file picker</strong></a>.<br><br>The <strong>removableStorage</strong> capability must include the <strong>uap</strong> namespace when you declare it in your app's package manifest as shown below.<br><br>";
            newRow["name"] = "removableStorage";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Internet Client";
            newRow["description"] = "The internetClient capability indicates that apps can receive incoming data from the Internet. Cannot act as a server. No local network access. ";
            newRow["name"] = "internetClient ";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Internet Server";
            newRow["description"] = "The internetClientServer capability indicates that apps can receive incoming data from the Internet. Can act as a server. No local network access. <br />Most apps that have a web service component will use internetClient.Apps that enable peer-to-peer(P2P) scenarios where the app needs to listen for incoming network connections should use internetClientServer.The internetClientServer capability includes the access that the internetClient capability provides, so you don't need to specify internetClient when you specify internetClientServer.";
            newRow["name"] = "internetClientServer ";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Homes and work networks";
            newRow["description"] = "The privateNetworkClientServer capability provides inbound and outbound access to home and work networks through the firewall. This capability is typically used for games that communicate across the local area network (LAN), and for apps that share data across a variety of local devices. If your app specifies musicLibrary, picturesLibrary, or videosLibrary, you don't need to use this capability to access the corresponding library in a Home Group. On Windows, this capability does not provide access to the Internet.";
            newRow["name"] = "privateNetworkClientServer ";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Appointments";
            newRow["description"] = "The appointments capability provides access to the user's appointment store. This capability allows read access to appointments obtained from the synced network accounts and to other apps that write to the appointment store. With this capability, your app can create new calendars and write appointments to calendars that it creates.";
            newRow["name"] = "appointments";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Contacts";
            newRow["description"] = "The contacts capability provides access to the aggregated view of the contacts from various contacts stores. This capability gives the app limited access (network permitting rules apply) to contacts that were synced from various networks and the local contact store.";
            newRow["name"] = "contacts";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Phone Call";
            newRow["description"] = "The <strong>phoneCall</strong> capability allows apps to access all of the phone lines on the device and perform the following functions.<br />The <strong>phoneCall</strong> capability must include the <strong>uap</strong> namespace when you declare it in your app's package manifest as shown below.<br><br>The <b>phoneCallHistoryPublic</b> capability allows apps to read cellular and some VoIP call history information on the device. This capability also allows the app to write VoIP call history entries. This capability is required to access all members of the <a href='/en-us/uwp/api/Windows.ApplicationModel.Calls.PhoneCallHistoryStore' data-linktype='absolute-path'><b>PhoneCallHistoryStore</b></a> class.";
            newRow["name"] = "phoneCall";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Local System Services";
            newRow["description"] = "The <strong>localSystemServices</strong> restricted capability allows applications that are created by Microsoft partners and enterprises to install one or more Local System services along with the app (that is, your application can declare the StartAccount for the services to be LocalSystem). This scenario also requires the <strong>packagesServices</strong> capability. <br><br>We don't recommend that you declare this capability in applications that you submit to the Microsoft Store. In most cases, the use of this capability won't be approved.";
            newRow["name"] = "localSystemServices";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = "Packaged Services";
            newRow["description"] = "The <strong>packagedServices</strong> restricted capability allows applications that are created by Microsoft partners and enterprises to declare the <a href='/en-us/uwp/schemas/appxpackage/uapmanifestschema/element-desktop6-extension' data-linktype='absolute-path'>windows.service</a> extension in its package manifest so that it can install one or more services along with the app. These services can be configured to run under the Local Service, Network Service or Local System accounts. Local Service and Network Service services only require the <strong>packagedServices</strong> capability. Local System services require both the <strong>packagedServices</strong> and <strong>localSystemServices</strong> capabilities.<br><br>We don't recommend that you declare this capability in applications that you submit to the Microsoft Store. In most cases, the use of this capability won't be approved.";
            newRow["name"] = "packagedServices";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);
            
            newRow = loDataTable.NewRow();
            // From here on, entries carry type "restricted" instead of "general". The renderers in
            // this file do not read the type column.
            newRow["type"] = "restricted";
            newRow["title"] = "Full Trust Permission Level";
            newRow["description"] = "The <strong>runFullTrust</strong> restricted capability allows apps to run at the full trust permission level on the user's machine. This capability is required to use the <a href='/en-us/uwp/api/windows.applicationmodel.fulltrustprocesslauncher' data-linktype='absolute-path'>FullTrustProcessLauncher</a> API.<br><br>This capability is also required for any desktop application that is delivered as an appx or <a href='/en-us/windows/msix/desktop/source-code-overview' data-linktype='absolute-path'>msix package</a>), and it will automatically appear in your manifest when packaging these apps using the Desktop App Converter (DAC) or Visual Studio.";
            newRow["name"] = "runFullTrust";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "restricted";
            newRow["title"] = "Elevation";
            newRow["description"] = "The <strong>allowElevation</strong> restricted capability allows apps that are created by Microsoft partners and enterprises to preserve existing desktop functionality that requires auto-elevation on launch or during an app's lifetime.<br><br>We don't recommend that you declare this capability in applications that you submit to the Microsoft Store. In most cases, the use of this capability won't be approved. It will only be approved for line-of-business apps deployed by enterprises to their private store via the Microsoft Store for Business.";
            newRow["name"] = "allowElevation";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "restricted";
            newRow["title"] = "Unvirtualized Resources";
            newRow["description"] = "The unvirtualizedResources restricted capability enables your application to declare the RegistryWriteVirtualization and FileSystemWriteVirtualization elements in its package manifest to disable virtualization for the registry and file system. These declarations prevent the system from virtualizing any writes to HKEY_CURRENT_USER or to the users AppData folder, respectively. This is useful in scenarios where your application expects other applications to read or write the same registry or file system entries as your application.<br />This capability is designed for certain types of desktop PC games that are published by Microsoft and our partners.Its also needed for apps packaged with external location (see Grant package identity by packaging with external location). It is not intended to be used for other scenarios, because it could compromise the systems ability to uninstall cleanly..";
            newRow["name"] = "unvirtualizedResources";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            // The meta rows have already been reduced to flags, so loData is not needed after the
            // connection is switched off.
            loDB.Connected = false;
            loDB = null;

            return loDataTable;
        }

        /// <summary>
        /// Turns a capability table, in the shape returned by solutionGetDataCapabilities, into one
        /// HTML table string with one row per data row: a checkbox, the name, the title and an info
        /// button that opens the description in a tooltip dialog. The checkbox's name and id are
        /// both "cap" followed by the capability name, and every checkbox calls
        /// solutioncapabilitychange on change.
        /// </summary>
        public static string solutionGetHTMLCapabilities(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loWebTable = new DataTable();
            DataTable loMenuTable = new DataTable();
            // menu.xml is read into two tables only when the file exists. A read failure is caught
            // and ignored, so either table can stay empty.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loWebTable = loDataSet.Tables[0].Copy();
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder lsHTML = new StringBuilder();

            // The colour is toggled before each row is written. Starting at white therefore makes
            // the first row grey (#eeeeee), the second white, the third grey, and so on.
            string lsBGColor = "#ffffff";

            lsHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow dtRow in loDataTable.Rows)
            {
                if (lsBGColor == "#eeeeee")
                {
                    lsBGColor = "#ffffff";
                }
                else
                {
                    lsBGColor = "#eeeeee";
                }
                lsHTML.AppendLine("<tr style='background-color: " + lsBGColor + "; height: 36px;'>");
                string lsChecked = "";
                // The comparison is ordinal and case-sensitive, so a value such as "True" or "1"
                // leaves the box unchecked.
                if (dtRow["value"].ToString().ToString() == "true") { lsChecked = " checked "; }
                // For example, the row named musicLibrary yields name and id "capmusicLibrary".
                lsHTML.AppendLine("<td style='width: 36px;'><input type='checkbox' " + lsChecked + " name='cap" + dtRow["name"].ToString() + "' id='cap" + dtRow["name"].ToString() + "' onchange='solutioncapabilitychange(event)'  /></td>");
                lsHTML.AppendLine("<td>" + dtRow["name"].ToString() + "</td>");
                lsHTML.AppendLine("<td>" + dtRow["title"].ToString() + "</td>");
                // The onclick attribute is delimited by single quotes, so every apostrophe is
                // removed from the description first; otherwise "user's" or href='...' inside the
                // text would end the attribute early. Tooltip and language form a JSON object
                // inside a double-quoted JavaScript string, with the JSON quotes written as \"
                // escapes.
                lsHTML.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + dtRow["description"].ToString().Replace("'", "") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("</tr>");
            }

            lsHTML.AppendLine("</table>");
            

            return lsHTML.ToString();
        }

        /// <summary>
        /// Returns one row per fixed installation issue, nine in all and all of type "general", in
        /// the same five-column shape as the capability table. Titles and descriptions come from
        /// translation lookups in lsLanguage rather than fixed text. A row's value is "true" when
        /// one of the loaded meta rows has a value equal to the issue name.
        /// </summary>
        public static DataTable solutionGetDataIssues(string lsClientId, string lsFamilyId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loWebTable = new DataTable();
            DataTable loMenuTable = new DataTable();
            // Every TranslateItem call below takes loWebTable by ref. When menu.xml is missing or
            // cannot be read, the table stays empty.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loWebTable = loDataSet.Tables[0].Copy();
                    loWebTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // This is the same connection setup as in solutionGetDataCapabilities, and it is
            // switched off again before the table is returned.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            DataTable loData = new DataTable();
            // A non-empty family id loads that family's meta rows whose Name starts with "issue".
            // A null id is not equal to "", so it also takes this branch and is queried as an
            // empty string.
            if (lsFamilyId != "")
            {
                loData = loDB.GetDataTable("SELECT * FROM [sol_Family_Meta] WHERE [FamilyId]='" + (lsFamilyId ?? "").Replace("'", "''") + "' AND [Name] LIKE 'issue%' ", true);
            }
            else
            {
                // An empty family id loads only the single meta row with this fixed id, so every
                // flag then depends on that one row's value.
                loData = loDB.GetDataTable("select * from sol_family_meta where id='b91c8440-50a1-47dc-bde1-c120b74108e1'", true);
            }

            // Uses the same column names as the capability table, so solutionGetHTMLIssues reads
            // it the same way.
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("type");
            loDataTable.Columns.Add("title");
            loDataTable.Columns.Add("description");
            loDataTable.Columns.Add("name");
            loDataTable.Columns.Add("value");
            DataRow newRow;

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            // Each issue uses translation keys built from a prefix ("title", "tooltip" or
            // "impact"), then "issue", then the issue name, all looked up in the "global" section.
            // For example, requiresInternet uses titleissuerequiresInternet.
            newRow["title"] = clsString.TranslateItem("titleissuerequiresInternet", "global", lsLanguage,ref loWebTable);
            // The description is the tooltip text, then an entity-encoded line break with a
            // non-breaking space, then another encoded break, then the impact text. Because the
            // renderer places the text inside an HTML attribute, the browser decodes &lt;br /&gt;
            // back to a <br /> tag before the script sees it.
            newRow["description"] = clsString.TranslateItem("tooltipissuerequiresInternet", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissuerequiresInternet", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "requiresInternet";
            newRow["value"] = "false";
            DataRow[] laUserSharedFiles;
            // Same match rule as for capabilities: any meta row whose value equals the issue name
            // sets the flag to "true".
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissuenoUninstall", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissuenoUninstall", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissuenoUninstall", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "noUninstall";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissuerebootRequired", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissuerebootRequired", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissuerebootRequired", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "rebootRequired";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissueelevatedAccountRequired", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissueelevatedAccountRequired", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissueelevatedAccountRequired", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "elevatedAccountRequired";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissuereloginAfterInstallation", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissuereloginAfterInstallation", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissuereloginAfterInstallation", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "reloginAfterInstallation";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissuereloginAfterUninstallation", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissuereloginAfterUninstallation", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissuereloginAfterUninstallation", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "reloginAfterUninstallation";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissueautopdateNotDisabled", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissueautopdateNotDisabled", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissuereloginAfterUninstallation", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "autopdateNotDisabled";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissueneedsSourceForUninstall", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissueneedsSourceForUninstall", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissueneedsSourceForUninstall", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "needsSourceForUninstall";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            newRow = loDataTable.NewRow();
            newRow["type"] = "general";
            newRow["title"] = clsString.TranslateItem("titleissueneedsManualRegistration", "global", lsLanguage, ref loWebTable);
            newRow["description"] = clsString.TranslateItem("tooltipissueneedsManualRegistration", "global", lsLanguage, ref loWebTable) + "&lt;br /&gt;&nbsp;" +
                "&lt;br /&gt;" + clsString.TranslateItem("impactissueneedsSourceForUninstall", "global", lsLanguage, ref loWebTable);
            newRow["name"] = "needsManualRegistration";
            newRow["value"] = "false";
            laUserSharedFiles = loData.Select("value='" + newRow["name"].ToString() + "'");
            foreach (DataRow dtRow in laUserSharedFiles)
            {
                newRow["value"] = "true";
            }
            loDataTable.Rows.Add(newRow);

            // The flags are already set, so the connection is switched off and the table of
            // strings is returned on its own.
            loDB.Connected = false;
            loDB = null;

            return loDataTable;
        }


        /// <summary>
        /// Renders an issue table in the same grid layout as the capability renderer, with
        /// alternating grey and white rows. Each checkbox gets the id "iss" followed by the issue
        /// name and calls solutionissuechange on change.
        /// </summary>
        public static string solutionGetHTMLIssues(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loWebTable = new DataTable();
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loWebTable = loDataSet.Tables[0].Copy();
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder lsHTML = new StringBuilder();

            string lsBGColor = "#ffffff";

            lsHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow dtRow in loDataTable.Rows)
            {
                if (lsBGColor == "#eeeeee")
                {
                    lsBGColor = "#ffffff";
                }
                else
                {
                    lsBGColor = "#eeeeee";
                }
                lsHTML.AppendLine("<tr style='background-color: " + lsBGColor + "; height: 36px;'>");
                string lsChecked = "";
                // Only the exact text "true" produces a checked box, as in the capability grid.
                if (dtRow["value"].ToString().ToString() == "true") { lsChecked = " checked "; }
                lsHTML.AppendLine("<td style='width: 36px;'><input type='checkbox' " + lsChecked + " name='cap" + dtRow["name"].ToString() + "' id='iss" + dtRow["name"].ToString() + "' onchange='solutionissuechange(event)'  /></td>");
                lsHTML.AppendLine("<td>" + dtRow["name"].ToString() + "</td>");
                lsHTML.AppendLine("<td>" + dtRow["title"].ToString() + "</td>");
                // Apostrophes are removed first, for the same single-quoted attribute reason as in
                // the capability grid. The text then passes through
                // clsString.RemoveUglyJsonCharacters before it is placed as the JSON tooltip
                // value.
                lsHTML.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + clsString.RemoveUglyJsonCharacters(dtRow["description"].ToString().Replace("'", "")) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("</tr>");
            }

            lsHTML.AppendLine("</table>");


            return lsHTML.ToString();
        }

        /// <summary>
        /// Finds the CVE row with the highest numeric impact among those whose id occurs in lsCVEs.
        /// It returns that impact text, or that row's CVE id when getIDnotRating is true. With no
        /// match the result is "0.0" for a rating and "" for an id, and an empty lsCVEs returns one
        /// of these without reading loCVETable.
        /// </summary>
        public static string GetWorstCVERating(string lsCVEs, DataTable loCVETable, bool getIDnotRating)
        {
            string lsWorstRating = "0.0";
            string lsCVEId = "";
            int lnCounter = 0;
            if (lsCVEs != "")
            {
                // Only rows published after January 1 of the year five years before the current
                // one are read, newest first; for a current year Y the cutoff is January 1 of Y-5.
                foreach (DataRow dtRow in loCVETable.Select("publisheddate>'" + DateTime.Now.AddYears(-5).Year.ToString() + "-01-01'", "publisheddate desc"))
                {
                    // Membership is a substring test on the whole lsCVEs string, so any text that
                    // contains the ids works, including the ";"-terminated list built by
                    // IsAffectedByCVE.
                    if (lsCVEs.Contains(dtRow["cve"].ToString()))
                    {
                        try
                        {
                            if (Convert.ToDouble(dtRow["impact"].ToString()) > Convert.ToDouble(lsWorstRating))
                            {
                                lsWorstRating = dtRow["impact"].ToString();
                                lsCVEId = dtRow["cve"].ToString();
                            }
                        }
                        catch { }
                    }
                    // The counter rises for every scanned row, matched or not, so the loop stops
                    // after the 101st row, and older rows are never compared.
                    lnCounter++;
                    if (lnCounter > 100)
                    {
                        break;
                    }
                }
            }
            // The rating and the id are tracked together, so the id returned always belongs to the
            // row whose impact was kept.
            string lsReturn = lsWorstRating;
            if (getIDnotRating) { lsReturn = lsCVEId; }
            return lsReturn; 
        }

        /// <summary>
        /// Returns the largest maxversioncalc among the CVE rows whose id occurs in lsCVEs,
        /// compared as System.Version values, or "" when nothing matches or lsCVEs is empty. It
        /// scans every row of loCVETable, with no date window and no row limit, and writes the
        /// input list and the result to the log.
        /// </summary>
        public static string GetHighestCVEVersion(string lsCVEs, DataTable loCVETable)
        {
            string lsWorstVersion = "";
            writeToLogFile("GetHighestCVEVersion: " + lsCVEs, ClueLogLevel._2_INFO);
            if (lsCVEs != "")
            {
                foreach (DataRow dtRow in loCVETable.Rows)
                {
                    if (lsCVEs.Contains(dtRow["cve"].ToString()))
                    {
                        try
                        {
                            // The current best is re-parsed at each match. While it is still "",
                            // parsing throws and the baseline for the comparison stays 0.0.0.0.
                            Version laVersion = new Version("0.0.0.0");
                            try
                            {
                                laVersion = new Version(lsWorstVersion);
                            }
                            catch { }
                            // A maxversioncalc that is not a valid version throws, and the row is
                            // skipped. Version compares component by component, so "3.0" replaces
                            // "2.4.1". A value with fewer components sorts below one with an
                            // explicit trailing zero, so "1.2" is less than "1.2.0".
                            if (new Version(dtRow["maxversioncalc"].ToString()) > laVersion)
                            {
                                lsWorstVersion = dtRow["maxversioncalc"].ToString();
                            }
                        }
                        catch { }
                    }
                }
            }
            writeToLogFile("GetHighestCVEVersion return: " + lsWorstVersion, ClueLogLevel._2_INFO);
            return lsWorstVersion;
        }
        
        /// <summary>
        /// Returns the ids of recent CVEs that affect release lsReleasename of software
        /// lsSoftwareId, each followed by ";" (for example "CVE-A;CVE-B;"), or "" if none do. A CVE
        /// counts when its exclusive upper bound maxversionexcludecalc is above the release version
        /// and no family linked to the software has a meta row named "cvefix" plus the CVE id with
        /// value "ignore". An exception outside the per-row handlers is swallowed, and the ids
        /// collected so far are returned.
        /// </summary>
        public static string IsAffectedByCVE(string lsReleasename, string lsSoftwareId, bool lbAllow000LocalVersion, DataTable loCVETable, DataTable loFamilyTable, DataTable loFamilyMetaTable)
        {
            string lsCVEs = "";

            Version newVersion = new Version("0.0.0.0");
            Version oldVersion = new Version("0.0.0.0");
            int lnCounter = 0;
            try
            {
                try
                {
                    newVersion = new Version(lsReleasename);
                }
                catch { }
                if ((newVersion.ToString() != "0.0.0.0") | lbAllow000LocalVersion)
                {
                    // Uses the same five-year window and newest-first order as GetWorstCVERating,
                    // limited to rows whose softwareid equals lsSoftwareId.
                    foreach (DataRow dtRow in loCVETable.Select("softwareid='" + lsSoftwareId + "' and publisheddate>'" + DateTime.Now.AddYears(-5).Year + "-01-01'", "publisheddate desc"))
                    {
                        try
                        {
                            oldVersion = new Version(dtRow["maxversionexcludecalc"].ToString());
                        }
                        catch { }
                        try
                        {
                            // The bound is exclusive. Example: for release 1.4.2, a bound of 1.5
                            // reports the CVE because 1.5 > 1.4.2, while a bound of exactly 1.4.2
                            // does not.
                            if (oldVersion > newVersion)
                            {
                                bool lbShow = true;
                                try
                                {
                                    // Allow force ignore
                                    foreach (DataRow dtFamiliy in loFamilyTable.Select("localsoftwareid='" + lsSoftwareId + "'"))
                                    {
                                        // Looks for an override meta row on each family whose
                                        // localsoftwareid is this software. Only a value of
                                        // exactly "ignore" hides the CVE, and once one family
                                        // hides it the outer loop stops, since later families
                                        // cannot bring it back.
                                        foreach (DataRow dtMeta in loFamilyMetaTable.Select("familyid='"+dtFamiliy["id"].ToString()+"' and name='cvefix"+dtRow["cve"].ToString()+"'"))
                                        {
                                            if (dtMeta["value"].ToString()== "ignore")
                                            {
                                                lbShow = false;
                                            }
                                        }
                                        if (!lbShow) { break; }
                                    }
                                }
                                catch { }
                                // If the override lookup throws, lbShow keeps its current value,
                                // so the CVE is still listed unless an earlier family had already
                                // hidden it.
                                if (lbShow)
                                {
                                    lsCVEs += dtRow["cve"].ToString() + ";";
                                }
                            }
                        }
                        catch { }
                        // Every scanned row counts toward the limit, affected or not, so at most
                        // 101 rows are examined.
                        lnCounter++;
                        if (lnCounter > 100)
                        {
                            break;
                        }
                    }
                }
            }
            catch { }
            // The list keeps the scan order, newest CVE first, and always ends with ";" when it is
            // not empty.
            return lsCVEs;
        }

    }
}

/*
 * Turns a winget catalogue stored as XML into a deployable package. ReadAllMetaDataFromOnline
 * finds the newest manifest for the identifier in UploadParameter1 and uses GetBestVersion to
 * choose one installer for the architecture in UploadParameter2. It then downloads that installer
 * into UploadedPath, extracting nested archives, works out the installer type, product code and
 * silent switches, and puts the switches into FastWrapperParameterTable. CreateDeployXML reads
 * that table and the inherited properties ReadAllMetaDataFromOnline filled in (MSStoreType,
 * UninstallKey, Manufacturer, Product, ReleaseName, PublicExeTable) and builds the install,
 * uninstall and repair tasks into Deploy. SaveToFile recreates FinalPath and, for msi or wix
 * types, writes the setup.mst transform that the install task picks up when present. Most errors
 * are caught and logged, which leaves fields empty instead of stopping the run.
 */
using System;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Lifetime;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace elements
{
    /// <summary>
    /// Winget-specific package type; every step exchanges data with the others only through
    /// properties inherited from clsNextFastPackage.
    /// </summary>
    public class clsNextFastPackageWinget : clsNextFastPackage
    {
        /// <summary>
        /// Chooses one installer row from loTempTable and returns its URL, product code, nested
        /// installer type and architecture through the ref parameters. The table must have the
        /// installerurl, ProductCode, InstallerLocale, NestedInstallerType, Scope and Architecture
        /// columns. The caller must pass lsInstallerURL as "", because every later stage runs only
        /// while it is still "". The stages run in order: preferred architecture, then preferred
        /// architecture with machine scope, then x64 or non-arm64 when no preference was given,
        /// then a wix nested installer, then any row.
        /// </summary>
        public static void GetBestVersion(DataTable loTempTable,string lsPreferedArchitecture,
            ref string lsInstallerURL,ref string lsUninstallKey,ref string lsNestedInstallerType,ref ArchitectureType loArchitecture)
        {
            // Cleared first because only the two last-resort stages at the end set it. A non-empty
            // value makes the caller extract the download as an archive.
            lsNestedInstallerType = "";
            // Logs every row and column before choosing, so the log shows which candidates a
            // decision was made from.
            clsNextFastPackage.writeToLogFile("getbestversion preferedarchitecture [" + lsPreferedArchitecture + "]");

            foreach(DataRow loRow in loTempTable.Rows)
            {
                clsNextFastPackage.writeToLogFile("getbestversion *****");
                foreach (DataColumn loColumn in loTempTable.Columns)
                {
                    clsNextFastPackage.writeToLogFile("getbestversion " + loColumn.ColumnName + "=" + loRow[loColumn.ColumnName].ToString());
                }
            }
            // Wraps the preferred-architecture stage so that an exception (for example, a Select
            // filter that does not parse) does not stop the later fallback stages from running.
            try
            {
                // Runs only when a preference was given. The preferred string maps as follows:
                // "x86" and "arm64" map to their own enum values, and any other string, such as
                // "x64" or "neutral", maps to ArchitectureType.x64.
                if(lsPreferedArchitecture != "")
                {
                    DataRow[] loResultRows = loTempTable.Select("architecture='" + lsPreferedArchitecture + "'");
                    // A single row for the architecture is taken without any other checks,
                    // whatever its file type or locale.
                    if(loResultRows.Length == 1){
                        lsInstallerURL= loResultRows[0]["installerurl"].ToString();
                        lsUninstallKey = loResultRows[0]["ProductCode"].ToString();
                        switch (lsPreferedArchitecture)
                        {
                            case "x86":
                                loArchitecture = ArchitectureType.x86;
                                break;

                            case "arm64":
                                loArchitecture = ArchitectureType.arm64;
                                break;

                            default:
                                loArchitecture = ArchitectureType.x64;
                                break;
                        }
                    }
                    else
                    {
                        // Reached with zero rows (the loop does nothing) or with two or more.
                        // Among several rows, only an .msi whose locale is en-us or empty
                        // qualifies. There is no break, so the last qualifying row in table order
                        // wins.
                        foreach (DataRow Row in  loResultRows)
                        {
                            if (Row["installerurl"].ToString().ToLower().EndsWith(".msi"))
                            {
                                if(Row["InstallerLocale"].ToString().ToLower() == "en-us" || Row["InstallerLocale"].ToString().ToLower() == "")
                                {
                                    lsInstallerURL= Row["installerurl"].ToString();
                                    lsUninstallKey = Row["ProductCode"].ToString();
                                    switch (lsPreferedArchitecture)
                                    {
                                        case "x86":
                                            loArchitecture = ArchitectureType.x86;
                                            break;

                                        case "arm64":
                                            loArchitecture = ArchitectureType.arm64;
                                            break;

                                        default:
                                            loArchitecture = ArchitectureType.x64;
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {

            }


            // Second stage, reached only when a preference exists and the first stage picked
            // nothing, for example when there were several rows but none was an en-us .msi. It
            // narrows the choice to machine-scope rows first.
            if(lsInstallerURL == "" && lsPreferedArchitecture != "")
            {
                DataRow[] loResultRows = loTempTable.Select("architecture='" + lsPreferedArchitecture + "' and scope='machine'");
                // Exactly one machine-scope row for the architecture is taken directly. Zero or
                // several leave the URL empty for the check that follows.
                if (loResultRows.Length == 1)
                {
                    lsInstallerURL = loResultRows[0]["installerurl"].ToString();
                    lsUninstallKey = loResultRows[0]["ProductCode"].ToString();
                    switch (lsPreferedArchitecture)
                    {
                        case "x86":
                            loArchitecture = ArchitectureType.x86;
                            break;

                        case "arm64":
                            loArchitecture = ArchitectureType.arm64;
                            break;

                        default:
                            loArchitecture = ArchitectureType.x64;
                            break;
                    }
                }
                // With no machine-scope pick, it falls back to the architecture alone. This check
                // only succeeds if exactly one row exists, which the first stage would already
                // have taken, unless that stage threw.
                if(lsInstallerURL == "")
                {
                    DataRow[] loArchitectureRows = loTempTable.Select("architecture='" + lsPreferedArchitecture + "'");
                    if (loArchitectureRows.Length == 1)
                    {
                        lsInstallerURL = loArchitectureRows[0]["installerurl"].ToString();
                        lsUninstallKey = loArchitectureRows[0]["ProductCode"].ToString();
                        switch (lsPreferedArchitecture)
                        {
                            case "x86":
                                loArchitecture = ArchitectureType.x86;
                                break;

                            case "arm64":
                                loArchitecture = ArchitectureType.arm64;
                                break;

                            default:
                                loArchitecture = ArchitectureType.x64;
                                break;
                        }
                    }
                }
                else
                {
                    foreach (DataRow Row in loResultRows)
                    {
                        if (Row["InstallerLocale"].ToString().ToLower() == "en-us" || Row["InstallerLocale"].ToString().ToLower() == "")
                        {
                            lsInstallerURL = Row["installerurl"].ToString();
                            lsUninstallKey = Row["ProductCode"].ToString();
                            switch (lsPreferedArchitecture)
                            {
                                case "x86":
                                    loArchitecture = ArchitectureType.x86;
                                    break;

                                case "arm64":
                                    loArchitecture = ArchitectureType.arm64;
                                    break;

                                default:
                                    loArchitecture = ArchitectureType.x64;
                                    break;
                            }
                        }
                    }
                }
            }

            // Third stage, used when no architecture was requested. A single x64 row wins. For
            // example, with rows x64 and arm64, the x64 URL is returned and the architecture is
            // x64.
            if (lsInstallerURL == "" && lsPreferedArchitecture == "")
            {
                DataRow[] loResultRows = loTempTable.Select("architecture='x64'");
                if (loResultRows.Length == 1)
                {
                    lsInstallerURL = loResultRows[0]["installerurl"].ToString();
                    lsUninstallKey = loResultRows[0]["ProductCode"].ToString();
                    loArchitecture = ArchitectureType.x64;
                }
                //no x64, try x86 or arm64
                if(lsInstallerURL == "")
                {
                    // Otherwise it considers every row whose architecture is not arm64. That
                    // includes x86 rows and, when there are several, the x64 rows as well. A
                    // single match is taken and its own architecture column decides the enum.
                    loResultRows = loTempTable.Select("architecture<>'arm64'");
                    if (loResultRows.Length == 1)
                    {
                        lsInstallerURL = loResultRows[0]["installerurl"].ToString();
                        lsUninstallKey = loResultRows[0]["ProductCode"].ToString();
                        switch(loResultRows[0]["architecture"].ToString())
                        {
                            case "x86":
                                loArchitecture = ArchitectureType.x86;
                                break;

                            case "arm64":
                                loArchitecture = ArchitectureType.arm64;
                                break;

                            default:
                                loArchitecture = ArchitectureType.x64;
                                break;
                        }

                    }
                    else
                    {
                        //if more than 1 options have been found
                        foreach (DataRow Row in loResultRows)
                        {
                            if (Row["installerurl"].ToString().ToLower().EndsWith(".msi"))
                            {
                                lsInstallerURL = Row["installerurl"].ToString();
                                lsUninstallKey = Row["ProductCode"].ToString();
                                switch (Row["architecture"].ToString())
                                {
                                    case "x86":
                                        loArchitecture = ArchitectureType.x86;
                                        break;

                                    case "arm64":
                                        loArchitecture = ArchitectureType.arm64;
                                        break;

                                    default:
                                        loArchitecture = ArchitectureType.x64;
                                        break;
                                }   
                            }
                        }
                    }
                }
            }
            // Repeats the single-row x64 and non-arm64 checks under the same condition, reached
            // only while the URL is still empty and no architecture was requested.
            if (lsInstallerURL == "" && lsPreferedArchitecture == "")
            {
                DataRow[] loResultRows = loTempTable.Select("architecture='x64'");
                if (loResultRows.Length == 1)
                {
                    lsInstallerURL = loResultRows[0]["installerurl"].ToString();
                    lsUninstallKey = loResultRows[0]["ProductCode"].ToString();
                    loArchitecture = ArchitectureType.x64;
                }
                //no x64, try x86 or arm64
                if (lsInstallerURL == "")
                {
                    loResultRows = loTempTable.Select("architecture<>'arm64'");
                    if (loResultRows.Length == 1)
                    {
                        lsInstallerURL = loResultRows[0]["installerurl"].ToString();
                        lsUninstallKey = loResultRows[0]["ProductCode"].ToString();
                        switch (loResultRows[0]["architecture"].ToString())
                        {
                            case "x86":
                                loArchitecture = ArchitectureType.x86;
                                break;

                            case "arm64":
                                loArchitecture = ArchitectureType.arm64;
                                break;

                            default:
                                loArchitecture = ArchitectureType.x64;
                                break;
                        }

                    }
                }
            }

            //fix for paintnet
            if(lsInstallerURL == "")
            {
                clsNextFastPackage.writeToLogFile("fix for paintnet, temprows has " + loTempTable.Rows.Count.ToString());
                foreach (DataRow Row in loTempTable.Rows)
                {
                    foreach (DataColumn Column in loTempTable.Columns)
                    {
                        clsNextFastPackage.writeToLogFile(" " + Column.ColumnName + "=" + Row[Column.ColumnName].ToString());
                    }
                }
                {
                    DataRow[] loResultRows = loTempTable.Select("architecture='x64'");
                    //if more than 1 options have been found
                    foreach (DataRow Row in loResultRows)
                    {
                        // Among x64 rows, a NestedInstallerType containing "wix"
                        // (case-insensitive) is chosen, and that nested type is returned too, so
                        // the caller will extract the download. Without a break, the last such row
                        // wins.
                        if (Row["NestedInstallerType"].ToString().ToLower().Contains("wix"))
                        {
                            clsNextFastPackage.writeToLogFile("found ");
                            lsInstallerURL = Row["installerurl"].ToString();
                            lsUninstallKey = Row["ProductCode"].ToString();
                            loArchitecture = ArchitectureType.x64;
                            lsNestedInstallerType = Row["NestedInstallerType"].ToString();
                        }
                    }
                    if(lsInstallerURL == "")
                    {
                        clsNextFastPackage.writeToLogFile("still nothing, taking anything!!!");
                        // Select("") returns every row, so the last row in the table is taken
                        // unconditionally. Only "x86" maps to x86. arm64 and every other value
                        // become x64 in this stage.
                        foreach (DataRow Row in loTempTable.Select(""))
                        {
                            clsNextFastPackage.writeToLogFile("found ");
                            lsInstallerURL = Row["installerurl"].ToString();
                            lsUninstallKey = Row["ProductCode"].ToString();
                            if(Row["architecture"].ToString() == "x86")
                            {
                                loArchitecture = ArchitectureType.x86;
                            }
                            else
                            {
                                loArchitecture = ArchitectureType.x64;
                            }
                            lsNestedInstallerType = Row["NestedInstallerType"].ToString();
                        }
                    }
                }
            }


            // Logs the final choice. If every stage failed, the URL is "" and the architecture is
            // whatever the caller passed in.
            clsNextFastPackage.writeToLogFile("getbestversion returning url " + lsInstallerURL);
            clsNextFastPackage.writeToLogFile("getbestversion returning arc " + loArchitecture.ToString());
            clsNextFastPackage.writeToLogFile("getbestversion returning pdc " + lsUninstallKey);
        }

        /// <summary>
        /// Main metadata pass. It reads the winget XML, finds the newest manifest for the package,
        /// picks and downloads an installer, detects its type and product code, builds the silent
        /// switch string, and stores it in FastWrapperParameterTable for CreateDeployXML.
        /// </summary>
        public override void ReadAllMetaDataFromOnline()
        {
            // These ServicePointManager settings are process-wide, so they also apply to every
            // later HTTP connection in the process, not only the requests below.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            clsNextFastPackage.writeToLogFile("winget readallmetadatafromonline ");

            // UploadParameter1 holds the winget package identifier that is matched against
            // packageidentifier in the manifest table. UploadParameter2 is used further down as
            // the requested architecture.
            string lsProductX = UploadParameter1;
            clsNextFastPackage.writeToLogFile("winget readallmetadatafromonline product x is " + lsProductX);

            String lsImageURL = "";
            String lsInstallerURL = "";
            String lsInstallType = "";
            String lsSilentInstallFromFile = "";
            String silentinstallfromfile = "";
            // Working list of downloads. "valid" decides whether a row is downloaded.
            // "versionzeroed" is a string used for descending sort order, so versions compare as
            // text. "packageformat" later becomes MSStoreType. "type" distinguishes the installer
            // row ("legacy"), the logo row ("logo") and "file" rows used by the filters.
            DataTable loPackages = new DataTable();
            loPackages.Columns.Add("type", typeof(string));
            loPackages.Columns.Add("filename", typeof(string));
            loPackages.Columns.Add("size", typeof(long));
            loPackages.Columns.Add("architecture", typeof(string));
            loPackages.Columns.Add("version", typeof(string));
            loPackages.Columns.Add("versionzeroed", typeof(string));
            loPackages.Columns.Add("packagename", typeof(string));
            loPackages.Columns.Add("packageformat", typeof(string));
            loPackages.Columns.Add("url", typeof(string));
            loPackages.Columns.Add("valid", typeof(bool));
            loPackages.Columns.Add("relativepath", typeof(string));
            DataSet loDS = new DataSet();
            // A missing or unreadable XML file is ignored, so loDS has no tables. No manifest then
            // matches, and the method continues with empty values instead of throwing.
            try {
                loDS.ReadXml(WinGetXMLPath);
            }catch
            {
                
            }
      

            Boolean lbProductCodeFound = false;
            string productcodex = "";
            string productversion = "0.0.0.0";
            string lsNestedInstallerType = "";
            foreach (DataTable Table in loDS.Tables)
            {
                if(Table.TableName== "manifest")
                {
                    foreach (DataRow Row in Table.Select("packageidentifier='"+lsProductX+"'"))
                    {
                        clsNextFastPackage.writeToLogFile("found packageidentifierx: " + lsProductX);
                        String lsActualReleaseName = Row["packageversion"].ToString();
                        clsNextFastPackage.writeToLogFile("actualreleasename unrated " + lsActualReleaseName);
                        if(lsActualReleaseName.Split(Convert.ToChar(".")).Length == 5)
                        {
                            try
                            {
                                lsActualReleaseName = 
                                    lsActualReleaseName.Split(Convert.ToChar("."))[0] + "." +
                                    lsActualReleaseName.Split(Convert.ToChar("."))[1] + "." +
                                    lsActualReleaseName.Split(Convert.ToChar("."))[2] + "." +
                                    lsActualReleaseName.Split(Convert.ToChar("."))[3];
                            }
                            catch { }
                        }

                        Boolean lbLatestRelease = false;
                        // Both sides go through clsString.GetCalculatedVersion before parsing. If
                        // the Version constructor throws, lbLatestRelease stays false and the row
                        // is skipped entirely.
                        try
                        {
                            var actual = new Version(clsString.GetCalculatedVersion(lsActualReleaseName));
                            var latest = new Version(clsString.GetCalculatedVersion(productversion));
                            clsNextFastPackage.writeToLogFile("lsActualReleaseName " + actual.ToString());
                            clsNextFastPackage.writeToLogFile("lsLatestReleaseName " + latest.ToString());
                            if (actual.CompareTo(latest) > 0)
                            {
                                lbLatestRelease = true;
                                productversion = clsString.GetCalculatedVersion(lsActualReleaseName);
                            }
                        }
                        catch { }
                        // Only a newer manifest overwrites the package metadata. The fields are
                        // read one at a time in separate try blocks because DataSet.ReadXml only
                        // creates columns for elements present in the file, and indexing a missing
                        // column throws.
                        if (lbLatestRelease == true)
                        {
                            clsNextFastPackage.writeToLogFile("latest release is " + Row["id"].ToString() + " " + productversion);
                            try
                            {
                                Product = clsString.FlattenProduct(Row["packagename"].ToString());
                            }
                            catch { }
                            try
                            {
                                Manufacturer = clsString.FlattenManufacturer(Row["Publisher"].ToString());
                            }
                            catch { }
                            try
                            {
                                ReleaseName = Row["packageversion"].ToString();
                            }
                            catch { }
                            try
                            {
                                DescriptionEN = Row["Description"].ToString();
                            }
                            catch { }
                            // When Description is empty, or its column was missing,
                            // ShortDescription is used instead.
                            if(DescriptionEN == "")
                            {
                                DescriptionEN = Row["ShortDescription"].ToString();
                            }
                            // Cleared so that GetBestVersion, which only acts while the URL is "",
                            // starts fresh for this newer manifest instead of keeping an older
                            // manifest's pick.
                            lsInstallerURL = "";
                            // Column names match what GetBestVersion reads. DataTable resolves
                            // column names without regard to case when there is no exact match,
                            // which is why "installerurl" finds "InstallerUrl".
                            DataTable loTempTable = new DataTable();
                            loTempTable.Columns.Add("InstallerUrl", typeof(string));
                            loTempTable.Columns.Add("Architecture", typeof(string));
                            loTempTable.Columns.Add("ProductCode", typeof(string));
                            loTempTable.Columns.Add("InstallerLocale", typeof(string));
                            loTempTable.Columns.Add("NestedInstallerType", typeof(string));
                            loTempTable.Columns.Add("Scope", typeof(string));
                            try
                            {
                                foreach (DataTable TablexXML in loDS.Tables)
                                {
                                    clsNextFastPackage.writeToLogFile("looking for installer table");
                                    if (TablexXML.TableName == "installer")
                                    {
                                        clsNextFastPackage.writeToLogFile("found installer table " + TablexXML.Rows.Count.ToString());
                                        clsNextFastPackage.writeToLogFile("parent is " + Row["id"].ToString());
                                        foreach (DataRow RowxXML in TablexXML.Rows)
                                        {
                                            // Installer rows belong to a manifest when their
                                            // parent column equals the manifest's id. Each
                                            // optional column is copied in its own try block so
                                            // that a column missing from the XML leaves that cell
                                            // DBNull.
                                            if (RowxXML["parent"].ToString() == Row["id"].ToString())
                                            {
                                                clsNextFastPackage.writeToLogFile("found installer row " + RowxXML["id"].ToString());
                                                DataRow loRow = loTempTable.NewRow();
                                                loRow["installerurl"] = RowxXML["installerurl"].ToString();
                                                try
                                                {
                                                    loRow["Architecture"] = RowxXML["Architecture"].ToString();
                                                }
                                                catch { }

                                                try
                                                {
                                                    loRow["ProductCode"] = RowxXML["ProductCode"].ToString();
                                                }
                                                catch { }
                                                try
                                                {
                                                    loRow["InstallerLocale"] = RowxXML["InstallerLocale"].ToString();
                                                }
                                                catch { }
                                                try
                                                {
                                                    loRow["NestedInstallerType"] = RowxXML["NestedInstallerType"].ToString();
                                                }
                                                catch { }
                                                try
                                                {
                                                    loRow["Scope"] = RowxXML["Scope"].ToString();
                                                }
                                                catch { }
                                                loTempTable.Rows.Add(loRow);
                                            }
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }

                            clsNextFastPackage.writeToLogFile("requested architecture is " + UploadParameter2);
                            // Structured installer rows take priority. The architecture starts at
                            // x86 and stays x86 if GetBestVersion picks nothing, because it is
                            // passed by ref and only assigned on a match.
                            if(loTempTable.Rows.Count >0)
                            {
                                clsNextFastPackage.writeToLogFile("temptable is " + loTempTable.Rows.Count.ToString());
                                ArchitectureType loArchitectureType = ArchitectureType.x86;
                                GetBestVersion(loTempTable, UploadParameter2, ref lsInstallerURL, ref productcodex, ref lsNestedInstallerType, ref loArchitectureType);
                                Architecture = loArchitectureType;
                            }
                            else
                            {
                                // Used when the manifest has no installer rows. It reads flat URL
                                // columns straight from the manifest row: installerurlx86 if x86
                                // was requested, then installerurlx64, installerurlx86,
                                // installerurl and installerurlneutral. Each is tried only while
                                // the URL is still "". A missing column throws inside its try and
                                // skips that candidate.
                                clsNextFastPackage.writeToLogFile("switching to classic download");
                                if (UploadParameter2 == "x86")
                                {
                                    try
                                    {
                                        lsInstallerURL = Row["installerurlx86"].ToString();
                                        Architecture = ArchitectureType.x86;
                                    }
                                    catch
                                    {
                                    }
                                }
                                clsNextFastPackage.writeToLogFile("found x86 architecture: " + lsInstallerURL);
                                if (lsInstallerURL == "")
                                {
                                    try
                                    {
                                        lsInstallerURL = Row["installerurlx64"].ToString();
                                        Architecture = ArchitectureType.x64;
                                    }
                                    catch { }
                                }
                                if (lsInstallerURL == "")
                                {
                                    try
                                    {
                                        lsInstallerURL = Row["installerurlx86"].ToString();
                                        Architecture = ArchitectureType.x86;
                                    }
                                    catch { }
                                }
                                if (lsInstallerURL == "")
                                {
                                    try
                                    {
                                        lsInstallerURL = Row["installerurl"].ToString();
                                        Architecture = ArchitectureType.x86;
                                    }
                                    catch { }
                                }
                                if (lsInstallerURL == "")
                                {
                                    try
                                    {
                                        lsInstallerURL = Row["installerurlneutral"].ToString();
                                        Architecture = ArchitectureType.x86;
                                    }
                                    catch { }
                                }
                            }

                            // The installer type is taken from the first non-empty column of
                            // installertypex64, installertypex86 and installertype. The value
                            // becomes this row's packageformat and, through that, MSStoreType.
                            lsInstallType = "";
                            try
                            {
                                lsInstallType = Row["installertypex64"].ToString();
                            }catch { }
                            if(lsInstallType == "")
                            {
                                try
                                {
                                    lsInstallType = Row["installertypex86"].ToString();
                                }
                                catch { }
                            }

                            if (lsInstallType == "")
                            {
                                try
                                {
                                    lsInstallType = Row["installertype"].ToString();
                                }
                                catch { }
                            }

                            // The winget switches are found in the same order (x64, x86, generic).
                            // They only count as present when the result is non-empty.
                            silentinstallfromfile = "";
                            try
                            {
                                silentinstallfromfile = Row["installerswitchesx64"].ToString();
                            }
                            catch { }
                            if (silentinstallfromfile == "")
                            {
                                try
                                {
                                    silentinstallfromfile = Row["installerswitchesx86"].ToString();
                                }catch { }
                            }
                            if (silentinstallfromfile == "")
                            {
                                try
                                {
                                    silentinstallfromfile = Row["installerswitches"].ToString();
                                }
                                catch { }
                            }

                            String installids = "";
                            try{
                                installids = Row["installerids"].ToString();
                            }catch { }

                            // Manifest-level product codes fill in only when GetBestVersion
                            // returned none. x64 is tried before x86.
                            if(productcodex == "")
                            {
                                try
                                {
                                    productcodex = Row["productcodex64"].ToString();
                                }
                                catch { }
                                if (productcodex == "")
                                {
                                    productcodex = Row["productcodex86"].ToString();
                                }
                            }

                        }
                    }
                }
            }

            // Captures the manifest version now, because the filter loops below overwrite
            // ReleaseName. It is restored after the switches are built.
            String lsLatestReleaseName = ReleaseName;
            clsNextFastPackage.writeToLogFile("xreleasename is " + ReleaseName);
            clsNextFastPackage.writeToLogFile("now installer url is " + lsInstallerURL);

            if(silentinstallfromfile != "")
            {
                String lsParameter = "";
                String lsSilentParameter = "";
                if (lsParameter != "")
                {
                    lsSilentInstallFromFile = lsParameter;
                }
                if (lsSilentParameter != "")
                {
                    lsSilentInstallFromFile = lsSilentInstallFromFile + " " + lsSilentParameter;
                }
            }

            clsNextFastPackage.writeToLogFile("installertype  " + lsInstallType);

            clsNextFastPackage.writeToLogFile("found uninstallkey " + UninstallKey);
            // Derives a sibling "image" folder for the logo by removing the last path segment of
            // UploadedPath. For example, "C:\work\pkg\files" keeps "C:\work\pkg\" and gets
            // "\image" appended.
            String lsPortableDir = UploadedPath.Substring(0,UploadedPath.Length - Path.GetFileName(UploadedPath).Length) + "\\image";
            try
            {
                // Both folders are created before any download. An error (for example, a path that
                // cannot be created) is ignored, and the later download then fails and is logged.
                System.IO.Directory.CreateDirectory(UploadedPath);
            }
            catch { }
            try
            {
                System.IO.Directory.CreateDirectory(lsPortableDir);
            }
            catch { }

            clsNextFastPackage.writeToLogFile("found packages");
            clsNextFastPackage.writeToLogFile("imageurl is " + lsImageURL);
            clsNextFastPackage.writeToLogFile("installerurl is " + lsInstallerURL);
            clsNextFastPackage.writeToLogFile("installertype is " + lsInstallType);
            clsNextFastPackage.writeToLogFile("releasename is " + ReleaseName);
            clsNextFastPackage.writeToLogFile("architecture is " + ArchitectureAsString);
            // Exactly one installer row is added, so later code can refer to it as
            // loPackages.Rows[0]. The GUID is a placeholder filename used only if Path.GetFileName
            // on the URL throws. A URL ending in /tool/setup.msi yields "setup.msi".
            if (lsInstallerURL != "")
            {
                DataRow newRow = loPackages.NewRow();
                newRow["type"] = "legacy";
                newRow["filename"] = System.Guid.NewGuid().ToString();
                try{ newRow["filename"] =Path.GetFileName(lsInstallerURL);}catch { }
                newRow["size"] = 0;
                newRow["architecture"] = Architecture;
                newRow["version"] = ReleaseName;
                newRow["versionzeroed"] = "1.0.0.0";
                // A fresh GUID as packagename means this row never matches another row in the
                // packagename-based duplicate filters.
                newRow["packagename"] = System.Guid.NewGuid().ToString();
                newRow["packageformat"] = lsInstallType;
                newRow["url"] = lsInstallerURL;
                newRow["relativepath"] = MainInstallExe;
                newRow["valid"] = true;
                loPackages.Rows.Add(newRow);
                try
                {
                    string fromHeaderLookup = "";
                    long size = 0;
                    clsNextFastPackage.writeToLogFile("looking for filename");
                    // A HEAD request reads the server's suggested filename and length without
                    // downloading the body. The call blocks synchronously with a 30-second
                    // timeout, and any exception drops to the catch, leaving the URL-derived
                    // filename and a size of 0.
                    var request = new HttpRequestMessage(HttpMethod.Head,lsInstallerURL);
                    HttpClient httpClient = new HttpClient();
                    httpClient.Timeout = new TimeSpan(0, 0, 30);
                    clsNextFastPackage.writeToLogFile("starting request to " + lsInstallerURL);
                    var response = httpClient.SendAsync(request).GetAwaiter().GetResult();
                    // An absent Content-Disposition or Content-Length throws a
                    // NullReferenceException or InvalidOperationException inside these try blocks,
                    // leaving "" or 0.
                    try { fromHeaderLookup = response.Content.Headers.ContentDisposition.FileName;} catch { }
                    try { size = response.Content.Headers.ContentLength.Value;}catch { }

                    // Removes invalid path characters and any directory part so that the header
                    // name cannot point outside UploadedPath. For example, "files/setup.exe"
                    // becomes "setup.exe", and "." or ".." are rejected as empty.
                    fromHeaderLookup = string.Concat(fromHeaderLookup.Split(System.IO.Path.GetInvalidPathChars()));
                    fromHeaderLookup = System.IO.Path.GetFileName(fromHeaderLookup);
                    if (fromHeaderLookup == "." || fromHeaderLookup == "..")
                    {
                        fromHeaderLookup = "";
                    }
                    clsNextFastPackage.writeToLogFile("now filename is [" + fromHeaderLookup + "]");
                    if (fromHeaderLookup != "")
                    {
                        clsNextFastPackage.writeToLogFile("filename  is " + fromHeaderLookup);
                        clsNextFastPackage.writeToLogFile("extension is " + Path.GetExtension(fromHeaderLookup));
                        if(Path.GetExtension(fromHeaderLookup) == "")
                        {
                            loPackages.Rows[0]["filename"] = fromHeaderLookup;
                        }
                        else
                        {
                            loPackages.Rows[0]["filename"] = fromHeaderLookup;
                        }
                    }
                    //no file name found based on request
                    if (fromHeaderLookup == "")
                    {
                        //determine file name based on url end
                        if (lsInstallerURL.ToLower().EndsWith(".msi"))
                        {
                            try { fromHeaderLookup = lsInstallerURL.Split(Convert.ToChar("/"))[lsInstallerURL.Split(Convert.ToChar("/")).Length - 1]; } catch { }
                            loPackages.Rows[0]["filename"] = fromHeaderLookup;
                        }
                        else if(lsInstallerURL.ToLower().EndsWith(".exe"))
                        {
                            try { fromHeaderLookup = lsInstallerURL.Split(Convert.ToChar("/"))[lsInstallerURL.Split(Convert.ToChar("/")).Length - 1];} catch { }
                            loPackages.Rows[0]["filename"] = fromHeaderLookup;
                        }
                        // Only reached if the filename is still empty. The fallback then depends
                        // on the installer type: zip gets "setup.zip" unless the URL ends in .msi,
                        // burn gets "setup.exe" unless the URL ends in .exe, and any other type
                        // gets the .exe segment or "setup.exe".
                        if(loPackages.Rows[0]["filename"].ToString() == "")
                        {
                            //zip without .msi ending
                            if (lsInstallType == "zip")
                            {
                                if (lsInstallerURL.ToLower().EndsWith(".msi"))
                                {
                                    try { fromHeaderLookup = lsInstallerURL.Split(Convert.ToChar("/"))[lsInstallerURL.Split(Convert.ToChar("/")).Length - 1]; } catch { }
                                    loPackages.Rows[0]["filename"] = fromHeaderLookup;
                                }else
                                {
                                    fromHeaderLookup = "setup.zip";
                                    loPackages.Rows[0]["filename"] = fromHeaderLookup;
                                }
                                
                            }
                            else if (lsInstallType == "burn")
                            {
                                if (lsInstallerURL.ToLower().EndsWith(".exe"))
                                {
                                    try { fromHeaderLookup = lsInstallerURL.Split(Convert.ToChar("/"))[lsInstallerURL.Split(Convert.ToChar("/")).Length - 1]; } catch { }
                                    loPackages.Rows[0]["filename"] = fromHeaderLookup;
                                }
                                else
                                {
                                    fromHeaderLookup = "setup.exe";
                                    loPackages.Rows[0]["filename"] = fromHeaderLookup;
                                }
                               
                            }
                            else
                            {   //be tolarant, get a file name at least
                                if (lsInstallerURL.ToLower().EndsWith(".exe"))
                                {
                                    loPackages.Rows[0]["filename"] = lsInstallerURL.Split(Convert.ToChar("/"))[lsInstallerURL.Split(Convert.ToChar("/")).Length - 1];
                                }
                                else
                                {
                                    loPackages.Rows[0]["filename"] = "setup.exe";
                                }
                            }
                        }
                    }
                    // An .msix URL must keep its real name so that CreateDeployXML later sees
                    // ".msix" in UploadedMainFile and emits an appinstaller task instead of an exe
                    // task.
                    if(loPackages.Rows[0]["filename"].ToString() == "setup.exe" && lsInstallerURL.ToLower().EndsWith(".msix"))
                    {
                        String[] loParts = lsInstallerURL.Split(Convert.ToChar("/"));
                        loPackages.Rows[0]["filename"] = loParts[loParts.Length-1];
                    }
                    loPackages.Rows[0]["size"] = size;
                }
                catch (Exception ex)
                {
                    clsNextFastPackage.writeToLogFile("error with request: " + ex.Message);
                    
                }
            }
            // Adds a logo row when an image URL is known. Without a Content-Disposition name, the
            // logo is stored as _solution.png in the image folder and ImageLogoPath points there.
            if (lsImageURL != "")
            {
                clsNextFastPackage.writeToLogFile("now getting imageurl " + lsImageURL);
                string fromHeaderLookup = "";
                long size = 0;
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, lsImageURL);
                    var response = new HttpClient().SendAsync(request).GetAwaiter().GetResult();
                    fromHeaderLookup = response.Content.Headers.ContentDisposition.FileName;
                    size = response.Content.Headers.ContentLength.Value;
                    clsNextFastPackage.writeToLogFile("size is " + size.ToString());
                }
                catch { }
                if(fromHeaderLookup == "")
                {
                    fromHeaderLookup = "_solution.png";
                    ImageLogoPath = lsPortableDir + "\\_solution.png";
                }
                DataRow newRow = loPackages.NewRow();
                    newRow["type"] = "logo";
                    newRow["filename"] = fromHeaderLookup;
                    newRow["size"] = size;
                    newRow["version"] = "";
                    newRow["versionzeroed"] = "";
                    newRow["packagename"] = "";
                    newRow["url"] = lsImageURL;
                    newRow["valid"] = true;
                    loPackages.Rows.Add(newRow);


                //removing .emsixbundle files, if available
                clsNextFastPackage.writeToLogFile("remove emsixbundle if possible");
                try
                {
                    // When a bundle exists in both plain and e-prefixed form, the e-prefixed rows
                    // of type 'file' are marked invalid, so only the plain bundle is downloaded.
                    // The same rule follows for appxbundle, and for appx against eappxbundle.
                    if ((loPackages.Select("type='file' and filename like '%.emsixbundle'").Length) != 0 &&  (loPackages.Select("type='file' and filename like '%.msixbundle'").Length) != 0)
                    {
                        foreach (DataRow Row in loPackages.Select("type='file' and valid=true and filename like '%.emsixbundle'"))
                        { 
                                Row["valid"] = false;
                        }
                    }
                }catch { }
                clsNextFastPackage.writeToLogFile("remove eappxbundle if possible");
                try
                {
                    if ((loPackages.Select("type='file' and filename like '%.eappxbundle'").Length) != 0 && (loPackages.Select("type='file' and filename like '%.appxbundle'").Length) != 0)
                    {
                        foreach (DataRow Row in loPackages.Select("type='file' and valid=true and filename like '%.eappxbundle'"))
                        {
                            Row["valid"] = false;
                        }
                    }
                }catch { }
                clsNextFastPackage.writeToLogFile("remove eappxbundle if possible");
                try
                {
                    if ((loPackages.Select("type='file' and filename like '%.eappxbundle'").Length) != 0 && (loPackages.Select("type='file' and filename like '%.appx'").Length) != 0)
                    {
                        foreach (DataRow Row in loPackages.Select("type='file' and valid=true and filename like '%.eappxbundle'"))
                        {
                            Row["valid"] = false;
                        }
                    }
                }
                catch { }

                //for interpreter, remove x64 if x86 is wanted
                if (UploadParameter2 != "x86")
                {
                    clsNextFastPackage.writeToLogFile("remove x86 if possible");
                    try
                    {
                        foreach (DataRow RowX64 in loPackages.Select("type='file' and architecture='x64' and valid=true and filename like '%.appx'"))
                        {
                            foreach (DataRow Row in loPackages.Select("type='file' and architecture='x86' and packagename='" + RowX64["packagename"].ToString() + "' and valid=true and filename like '%.appx'"))
                            {
                                clsNextFastPackage.writeToLogFile("remove x86 now " + Row["filename"].ToString());
                                Row["valid"] = false;
                            }
                        }
                    }catch { }
                }
                if (UploadParameter2 == "x86")
                {
                    clsNextFastPackage.writeToLogFile("remove x64 if possible");
                    try
                    {
                        foreach (DataRow RowX64 in loPackages.Select("type='file' and architecture='x86' and valid=true and filename like '%.appx'"))
                        {
                            foreach (DataRow Row in loPackages.Select("type='file' and architecture='x64' and packagename='" + RowX64["packagename"].ToString() + "' and valid=true and filename like '%.appx'"))
                            {
                                clsNextFastPackage.writeToLogFile("remove x64 now " + Row["filename"].ToString());
                                Row["valid"] = false;
                            }
                        }
                    }catch { }
                }

                //remove non latest release entries, for interpreter
                try
                {
                    // Walks valid file rows by versionzeroed descending, as text. ReleaseName and
                    // UploadedMainFile take each row's values in turn, so the last row in that
                    // array sets them. Any other valid row with the same packagename and
                    // architecture but a different version is marked invalid.
                    foreach (DataRow RowR in loPackages.Select("type='file' and valid=true","versionzeroed desc"))
                    {
                        clsNextFastPackage.writeToLogFile("main version is " + RowR["versionzeroed"].ToString());
                        ReleaseName = RowR["version"].ToString();
                        UploadedMainFile = RowR["filename"].ToString();
                        if (loPackages.Select("packagename='" + RowR["packagename"].ToString() + "' and type='file' and architecture='" + RowR["architecture"].ToString() + "' and valid=true").Length >1)
                        {
                            clsNextFastPackage.writeToLogFile("found double entries");
                            //find duplicates, so not proper filenames that are no longer valid, due to version change
                            foreach (DataRow Row in loPackages.Select("packagename='" + RowR["packagename"].ToString() + "' and type='file' and architecture='" + RowR["architecture"].ToString() + "' and valid=true and version<>'" + RowR["version"].ToString() + "'"))
                            {
                                clsNextFastPackage.writeToLogFile("removing " + Row["filename"].ToString());
                                Row["valid"] = false;
                            }
                        }
                    }
                }
                catch { }
                clsNextFastPackage.writeToLogFile("remove double entries");
                //remove non latest release entries, for advisor
                try
                {
                    foreach (DataRow RowR in loPackages.Select("type='file' and valid=true", "versionzeroed desc"))
                    {
                        clsNextFastPackage.writeToLogFile("main version is " + RowR["versionzeroed"].ToString());
                        ReleaseName = RowR["version"].ToString();
                        UploadedMainFile = RowR["filename"].ToString();
                        if (loPackages.Select("packagename='" + RowR["packagename"].ToString() + "' and architecture='" + RowR["architecture"].ToString() + "' and type='file' and valid=true").Length >1)
                        {
                            clsNextFastPackage.writeToLogFile("found double entries for ");
                            //find duplicates, so not proper filenames that are no longer valid, due to version change
                            foreach (DataRow Row in loPackages.Select("packagename='" + RowR["packagename"].ToString() + "' and architecture='" + RowR["architecture"].ToString() + "' type='file' and valid=true and version<>'" + RowR["version"].ToString() + "'"))
                            {
                                clsNextFastPackage.writeToLogFile("removing double entry " + Row["filename"].ToString()+", because of "+RowR["filename"].ToString());
                                Row["valid"] = false;
                            }
                        }
                    }
                }
                catch { }
            }

           
            clsNextFastPackage.writeToLogFile("filetable has " + loPackages.Rows.Count);
            clsNextFastPackage.writeToLogFile("files valid " + loPackages.Select("valid=true").Length);


            //fix invalid filenames
            clsNextFastPackage.writeToLogFile("fixing filenames");
            // Filenames that still carry a query string are replaced. For example, "app.msi?sig=1"
            // becomes "setup.msi" and "download?id=5" becomes "setup.exe". Any "?" anywhere
            // triggers the replacement.
            foreach (DataRow RowR in loPackages.Rows)
            {
                if(RowR["filename"].ToString().Contains("?"))
                {
                    if(RowR["filename"].ToString().ToLower().Contains(".msi"))
                    {
                        RowR["filename"] = "setup.msi";
                    }else
                    {
                        RowR["filename"] = "setup.exe";
                    }
                }
            }    
            // Valid is compared as text, so any value other than "false", including DBNull, counts
            // as valid. Logo rows go to the image folder and all other rows go to UploadedPath.
            foreach (DataRow Row in loPackages.Rows)
            {
                if(Row["valid"].ToString().ToLower() != "false")
                {
                    clsNextFastPackage.writeToLogFile("url:" + Row["url"].ToString());
                    string lsFilename = this.UploadedPath + "\\" + Row["filename"].ToString();
                    if (Row["type"].ToString() == "logo")
                    {
                        lsFilename = lsPortableDir + "\\" + Row["filename"].ToString();
                    }

                    try
                    {
                        // An existing file is not downloaded again, and the extraction step is
                        // skipped with it. A rerun over the same folder therefore keeps earlier
                        // downloads.
                        if(System.IO.File.Exists(lsFilename) == false)
                        {
                            clsNextFastPackage.writeToLogFile("starting robustdownload");
                            clsDownload.robustDownload(Row["url"].ToString(), lsFilename);
                            clsNextFastPackage.writeToLogFile("finish robustdownload");
                            // A nested installer type means the download is an archive. It is
                            // extracted with the tool at sevenzPath into the same folder (x, -o,
                            // and -y to overwrite without prompting), and the archive is then
                            // deleted, leaving only its contents.
                            if (lsNestedInstallerType != "")
                            {
                                clsNextFastPackage.writeToLogFile("must extract " + lsFilename);
                                clsNextFastPackage.writeToLogFile("7z is " + sevenzPath);
                                try
                                {
                                    var process = new System.Diagnostics.Process();
                                    process.StartInfo.FileName = sevenzPath;
                                    process.StartInfo.Arguments = "x \"" + lsFilename + "\" -o\"" + System.IO.Path.GetDirectoryName(lsFilename) + "\" -y";
                                    process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                                    process.StartInfo.RedirectStandardOutput = true;
                                    process.StartInfo.UseShellExecute = false;
                                    process.StartInfo.CreateNoWindow = true;
                                    process.Start();
                                    // Reading stdout until EndOfStream keeps the redirected pipe
                                    // drained, so the tool cannot block on a full buffer. Lines
                                    // containing a backslash are treated as extracted paths and
                                    // logged.
                                    while (!process.StandardOutput.EndOfStream)
                                    {
                                        try
                                        {
                                            string temp = process.StandardOutput.ReadLine();
                                            if (temp.Contains("\\"))
                                            {
                                                clsNextFastPackage.writeToLogFile("Extracting " + System.IO.Path.GetFileName(temp.Trim()));
                                                clsNextFastPackage.writeToLogFile("FileName " + sevenzPath);
                                                clsNextFastPackage.writeToLogFile("args " + process.StartInfo.Arguments);
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                                // Deletion is attempted whether or not extraction succeeded,
                                // because the extraction errors were already swallowed.
                                try
                                {
                                    System.IO.File.Delete(lsFilename);
                                }
                                catch { }
                            }

                        }

                    }
                    catch (Exception ex)
                    {
                        clsNextFastPackage.writeToLogFile("error download: " + ex.Message);    
                    }
                }
                else
                {
                    clsNextFastPackage.writeToLogFile("Skipping (" +Row["filename"].ToString()+ ")");
                }
            }

            // Dumps the full package table (header row, then one line per row) to the log for
            // diagnosis.
            clsNextFastPackage.writeToLogFile("winget start *****************************");
            string lsCol = "";
            foreach (DataColumn Column in loPackages.Columns)
            {
                lsCol = lsCol + Column.ColumnName + "  -  ";
            }
            clsNextFastPackage.writeToLogFile(lsCol);
            foreach (DataRow Row in loPackages.Rows)
            {
                lsCol = "";
                foreach (DataColumn Column in loPackages.Columns)
                {
                    lsCol = lsCol + Row[Column.ColumnName].ToString() + "  -  ";
                }
                clsNextFastPackage.writeToLogFile(lsCol);
            }
            clsNextFastPackage.writeToLogFile("winget end   *****************************");

            clsNextFastPackage.writeToLogFile("getting msstoretype 0 [" + MSStoreType + "]");
            // MSStoreType comes from the packageformat of the first valid file or legacy row in
            // descending versionzeroed order. If that gives "", any valid row is tried, and the
            // value drives every type switch below and in CreateDeployXML.
            foreach(DataRow loR in loPackages.Select("(type='file' or type='legacy') and valid=true", "versionzeroed desc"))
            {
                MSStoreType = loR["packageformat"].ToString();
                break;
            }
            clsNextFastPackage.writeToLogFile("getting msstoretype 1 [" + MSStoreType + "]");
            //fallback
            if (MSStoreType == "")
            {
                foreach (DataRow loR in loPackages.Select("valid=true", "versionzeroed desc"))
                {
                    MSStoreType = loR["packageformat"].ToString();
                    break;
                }
            }
            clsNextFastPackage.writeToLogFile("getting msstoretype 2 [" + MSStoreType + "]");

            
            clsNextFastPackage.writeToLogFile("getting msstoretype 2x [" + this.UploadedPath + "]");
            // UploadedMainFile becomes the last path returned by Directory.GetFiles for
            // UploadedPath. After extraction, this can be an extracted file instead of the
            // downloaded one.
            try
            {
                foreach (string s in System.IO.Directory.GetFiles(this.UploadedPath))
                {
                    UploadedMainFile = s;
                }
            }
            catch { }
            clsNextFastPackage.writeToLogFile("architecturea is " + this.ArchitectureAsString);
            // For msi and wix types, the downloaded file is opened as an MSI database. The
            // ProductCode property becomes UninstallKey, and lbProductCodeFound stops the manifest
            // code from replacing it later.
            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                clsNextFastPackage.writeToLogFile("this is msi");
                clsNextFastPackage.writeToLogFile("this is msi " + this.FamilyId);
                clsNextFastPackage.writeToLogFile("this is msi " + this.PublicFamilyId);
            clsNextFastPackage.writeToLogFile("uploadedmainfile is " + UploadedMainFile);
            clsNextFastPackageInstaller loPackageInstaller = new clsNextFastPackageInstaller();
                loPackageInstaller.UploadedMainFile = UploadedMainFile;
                loPackageInstaller.MSIFileName = UploadedMainFile;
                DataTable loProperyTable = loPackageInstaller.LoadMSITable("Property");
                DataTable loComponentTable = loPackageInstaller.LoadMSITable("Component");
                DataTable loRegistrytTable = loPackageInstaller.LoadMSITable("Registry");
                DataTable loProgidtTable = loPackageInstaller.LoadMSITable("ProgId");
                DataTable loClasstTable = loPackageInstaller.LoadMSITable("Class");
                DataTable loShortcutTable = loPackageInstaller.LoadMSITable("Shortcut");
                DataTable loDirectorytTable = loPackageInstaller.LoadMSITable("Directory");
                DataTable loFiletTable = loPackageInstaller.LoadMSITable("File");
                DataTable loFeatureTable = loPackageInstaller.LoadMSITable("Feature");
                DataTable loCustomActiony = loPackageInstaller.LoadMSITable("CustomAction");
                DataTable loLaunchConditiont = loPackageInstaller.LoadMSITable("LaunchCondition");
                DataTable loSummaryt = loPackageInstaller.LoadMSITable("Summary");
                

                foreach (DataRow loRowi in loProperyTable.Select("[Property]='ProductCode'")) {
                    UninstallKey = loRowi["Value"].ToString();
                    lbProductCodeFound = true;
                }
                try
                {
                    // PublicExeTable supplies the executables that CreateDeployXML kills before
                    // install, uninstall and repair. If this throws, the table keeps its previous
                    // value.
                    PublicExeTable = loPackageInstaller.GetPublicExe(loFiletTable, loComponentTable, loDirectorytTable, loProperyTable, loCustomActiony, loFeatureTable, Architecture.ToString());
                }catch { }
            }
            else
            {
                // Any other type reads its metadata from the executable itself through the
                // inherited GetMetaInforFromExe.
                GetMetaInforFromExe(UploadedMainFile);
            }



            clsNextFastPackage.writeToLogFile("silentinstallfromymal is " + lsSilentInstallFromFile);
            // Builds the silent switch string. If the winget switches already contain a silent
            // marker ("quiet" for burn, "SILENT" or "/S" for other types), they are used as they
            // are. Otherwise OriginalSilent, or a default marker, is put in front of them. Note
            // that "/S" also matches switches such as "/SP-".
            String lsInstallSwitch = "";
            if(lsSilentInstallFromFile != "")
            {
                lsInstallSwitch = lsSilentInstallFromFile;
                clsNextFastPackage.writeToLogFile("original silent is " + OriginalSilent);
                if (OriginalSilent != "")
                {
                    if (MSStoreType == "burn")
                    {
                        if(!lsInstallSwitch.ToLower().Contains("quiet"))
                        {
                            lsInstallSwitch = OriginalSilent + " " + lsSilentInstallFromFile;
                        }
                    }
                    else
                    {
                        if(!lsInstallSwitch.ToUpper().Contains("SILENT") && !lsInstallSwitch.ToUpper().Contains("/S")   )
                        {
                            lsInstallSwitch = OriginalSilent + " " + lsSilentInstallFromFile;
                        }
                    }
                }
                else
                {
                    if (MSStoreType == "burn")
                    {
                        if (!lsInstallSwitch.ToLower().Contains("quiet"))
                        {
                            lsInstallSwitch = "/quiet " + lsInstallSwitch;
                        }
                    }
                    else
                    {
                        if (!lsInstallSwitch.ToUpper().Contains("SILENT") && !lsInstallSwitch.ToUpper().Contains("/S"))
                        {
                            lsInstallSwitch = "/S " + lsInstallSwitch;
                        }
                    }
                }
            }else if(OriginalSilent != "")
            {
                lsInstallSwitch = OriginalSilent;
            }
            else
            {
                if (MSStoreType == "burn")
                {
                    lsInstallSwitch = "/quiet ";
                }
                else
                {
                    lsInstallSwitch = "/S /NORESTART ";
                }
            }
            //remove duplicats
            try
            {
                
                // Removes repeated tokens while keeping their first-seen order. For example, "/S
                // /S /NORESTART " splits into "/S", "/S", "/NORESTART" and "", and becomes "/S
                // /NORESTART " before the double-space collapse and trim.
                string[] arrDistinct;
                arrDistinct = (from item in lsInstallSwitch.Split(' ')
                               select item).Distinct().ToArray();
                lsInstallSwitch = string.Join(" ", arrDistinct);
            }catch { }
            lsInstallSwitch = lsInstallSwitch.Replace("  ", " ");
            lsInstallSwitch = lsInstallSwitch.Trim();

            clsNextFastPackage.writeToLogFile("uploadedmainfile is " + UploadedMainFile);
            clsNextFastPackage.writeToLogFile("realreleasename is " + lsLatestReleaseName);
            // Restores the manifest version captured before the filter loops, unless that version
            // was empty.
            if(lsLatestReleaseName != "")
            {
                ReleaseName = lsLatestReleaseName;
            }

            clsNextFastPackage.writeToLogFile("releasename is " + ReleaseName);

            //one file update
            if(ReleaseName =="1.0.0.0")
            {
                ReleaseName = clsString.GetVersionFromFilename(UploadedMainFile);
            }
            clsNextFastPackage.writeToLogFile("release is " + ReleaseName);


            clsNextFastPackage.writeToLogFile("getting msstoretype 3 [" + MSStoreType + "]");
            clsNextFastPackage.writeToLogFile("check uninstallkey " + UninstallKey + " -> " + productcodex);
            // The manifest or installer product code is used only when the MSI database did not
            // supply one.
            if(lbProductCodeFound == false && productcodex != "")
            {
                UninstallKey = productcodex;
            }
            // CreateDeployXML reads FastWrapperParameterTable by type. Here it gets one
            // silentinstallparameters row, holding the switches in parameter0, and only when the
            // string is non-empty.
            DataTable loParamterTable = new DataTable();
            loParamterTable.Columns.Add("type", typeof(string));
            loParamterTable.Columns.Add("name", typeof(string));
            loParamterTable.Columns.Add("parameter0", typeof(string));
            loParamterTable.Columns.Add("parameter1", typeof(string));

            if (lsInstallSwitch != "")
            {
                DataRow loRowParameter = loParamterTable.NewRow();
                loRowParameter["type"] = "silentinstallparameters";
                loRowParameter["name"] = "silentinstallparameters";
                loRowParameter["parameter0"] = lsInstallSwitch;
                loParamterTable.Rows.Add(loRowParameter);
            }

            FastWrapperParameterTable = loParamterTable;

        }

        /// <summary>
        /// Builds the deploy XML from the state left by ReadAllMetaDataFromOnline and any
        /// wizfastmeta rows. Install, uninstall, repair and per-user tasks are collected in
        /// separate builders by installer type and scope, then wrapped in a deploy document with
        /// metadata and descriptions, and finally parsed into Deploy.
        /// </summary>
        public override void CreateDeployXML()
        {
            clsNextFastPackage.writeToLogFile("creating deploy.xml for msstore");
            clsNextFastPackage.writeToLogFile("originalsilent " + OriginalSilent);
            clsNextFastPackage.writeToLogFile("architecture " + ArchitectureAsString);

            String lsSilentInstallX64 = "";

            // Of all the parameter types listed in this switch, only silentinstallparameters feeds
            // later code: lsSilentInstallX64 becomes the parameter for exe installers.
            foreach (DataRow loR in FastWrapperParameterTable.Rows)
            {
                switch (loR["type"].ToString())
                {
                    case "wixsetup":
                        break;
                    case "portablex64":
                        break;
                    case "portablex86":
                        break;
                    case "burnsetup":
                        break;
                    case "nsissetup":
                        break;
                    case "msisetup":
                        break;
                    case "clickonceapp":
                        break;
                    case "silentinstallparameters":
                        lsSilentInstallX64 = loR["parameter0"].ToString();
                        break;
                    case "silentuninstallparameters":
                        String lsSilentUninstallx64 = loR["parameter0"].ToString();
                        break;
                    case "uninstallkey":
                        String lsUninstallKey = loR["parameter0"].ToString();
                        break;
                    case "portableinstallx64":
                        break;
                    case "portableinstallx86":
                        break;
                    case "silentuninstallfilex64":
                        loR["parameter0"].ToString().Replace("/", "\\");
                        break;
                    case "silentuninstallfilex86":
                        loR["parameter0"].ToString().Replace("/", "\\");
                        break;
                    case "uploadparameter0":
                        loR["parameter0"].ToString();
                        break;
                    case "uploadparameter1":
                        loR["parameter0"].ToString();
                        break;
                    case "uploadparameter2":
                        loR["parameter0"].ToString();
                        break;
                    case "uploadparameter3":
                        loR["parameter0"].ToString();
                        break;
                }
            }
            clsNextFastPackage.writeToLogFile("done parametertable " + FastWrapperParameterTable.Rows.Count.ToString());

            String productx = UploadParameter1;
            String releaseName = "";
            foreach (DataColumn loR in FastWrapperParameterTable.Columns)
            {
                clsNextFastPackage.writeToLogFile("col " + loR.ColumnName);
            }

            String wingetProduct = "";
            String wingetManufacturer = "";
            String wingetProductCode = "";
            String wingetScope = "";
            String wingetVersion = "";
            String wingetInstallCommand = "";


            // wizfastmeta rows can override winget identity, scope, version and release name.
            // wingetinstallertype also replaces MSStoreType, so it changes which install branch is
            // taken below.
            foreach (DataRow loR in FastWrapperParameterTable.Select("type='wizfastmeta'", "[name] asc"))
            {
                switch (loR["name"].ToString())
                {
                    case "wingetproduct":
                        wingetProduct = loR["parameter0"].ToString();
                        break;
                    case "wingetproductcode":
                        wingetProductCode = loR["parameter0"].ToString();
                        break;
                    case "wingetmanufacturer":
                        wingetManufacturer = loR["parameter0"].ToString();
                        break;
                    case "wingetinstallcommand":
                        wingetInstallCommand = loR["parameter0"].ToString();
                        break;
                    case "wingetinstallertype":
                        MSStoreType = loR["parameter0"].ToString();
                        break;
                    case "wingetversion":
                        wingetVersion = loR["parameter0"].ToString();
                        break;
                    case "releasename":
                        releaseName = loR["parameter0"].ToString();
                        break;
                    case "wingetscope":
                        wingetScope = loR["parameter0"].ToString();
                        break;
                }
            }
            clsNextFastPackage.writeToLogFile("wizfastmeta done");

            if (releaseName != "")
            {
                clsNextFastPackage.writeToLogFile("wingetreleasename: " + releaseName);
                ReleaseName = releaseName;
            }
            
            clsNextFastPackage.writeToLogFile("fakekeys?");
            // Generates a random uninstall key when no display name is set, the key is empty or
            // ForceUninstallKey is set, and the type is not msi or wix. The format is an
            // upper-case GUID in braces, such as "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}".
            Boolean lbFakeKeys = false;
            if(MSStoreDisplayname == "")
            {
                if(UninstallKey == "" || ForceUninstallKey != "")
                {
                    if(MSStoreType!="msi" && MSStoreType!="wix")
                    {
                        lbFakeKeys = true;
                    }
                }
            }

            if(lbFakeKeys)
            {
                UninstallKey = "{"+Guid.NewGuid().ToString().ToUpper()+"}";
            }
            
            StringBuilder builderInstall = new StringBuilder();
            StringBuilder builderUninstall = new StringBuilder();
            StringBuilder builderRepair = new StringBuilder();
            StringBuilder builderUserInstall = new StringBuilder();
            StringBuilder builderUserUninstall = new StringBuilder();

            // The target folder for zip and portable content is
            // %ProgramFiles%\Manufacturer\Product. For those types, the last .exe found in
            // UploadedPath becomes the main executable reported in the metadata.
            String lsMainFolder = "%ProgramFiles%\\" + (Manufacturer) + "\\" + (Product);
            string lsMainExecutable = "";
            if (MSStoreType == "zip" || MSStoreType == "portable")
            {
                try
                {
                    foreach (string s in System.IO.Directory.GetFiles(UploadedPath,"*.exe"))
                    {
                        lsMainExecutable = Path.GetFileName(s);
                    }
                }
                catch { }
            }
            // The test uses Contains, so .msixbundle and .appxbundle names match as well, and they
            // install through an appinstaller task.
            if (UploadedMainFile.ToString().ToLower().Contains(".msix")|| UploadedMainFile.ToString().ToLower().Contains(".appx"))
            {
                builderInstall.AppendLine("<appinstaller action=\"install\" filename=\"" + Path.GetFileName(UploadedMainFile) + "\" />");
            }

            if (UploadedMainFile.ToString().ToLower().EndsWith(".exe"))
            {
                if (MSStoreType == "nullsoft" || MSStoreType == "inno" || MSStoreType == "exe" || MSStoreType == "burn")
                {
                    // For a user-scope exe, the machine step only copies the installer to a
                    // versioned folder under %ProgramFiles%. The per-user section then runs it
                    // from there with the winget install command instead of the silent switches.
                    if (wingetScope == "user")
                    {
                        builderInstall.AppendLine("<copyfile source=\"" + Path.GetFileName(UploadedMainFile) + "\" destination=\"%ProgramFiles%\\" + (Manufacturer) + "\\" + (Product) + "\\" + clsString.GetCalculatedVersion(wingetVersion) + "\\" + Path.GetFileName(UploadedMainFile) + "\" overwrite=\"true\" />");
                        builderUserInstall.AppendLine("<execute path=\"%ProgramFiles%\\" + (Manufacturer) + "\\" + (Product) + "\\" + clsString.GetCalculatedVersion(wingetVersion) + "\\" + Path.GetFileName(UploadedMainFile) + "\" >");
                        builderUserInstall.AppendLine("<parameters>");
                        builderUserInstall.AppendLine("<parameter>" + wingetInstallCommand + "</parameter>");
                        builderUserInstall.AppendLine("</parameters>");
                        builderUserInstall.AppendLine("</execute>");
                    } else
                    {
                        // A machine-scope exe runs with the silent switches. Desktop shortcuts it
                        // creates in %Public%\Desktop during install are then removed.
                        builderInstall.AppendLine("<execute path=\"" + Path.GetFileName(UploadedMainFile) + "\">");
                        builderInstall.AppendLine("<parameters>");
                        builderInstall.AppendLine("<parameter>" + lsSilentInstallX64 + "</parameter>");
                        builderInstall.AppendLine("</parameters>");
                        builderInstall.AppendLine("</execute>");
                        builderInstall.AppendLine("<removeshortcuts path=\"%Public%\\Desktop\" mode=\"createdduringinstall\" />");
                    }
                }

                // This block sits inside the .exe branch, so zip or portable content is only
                // copied when the main file name ends in .exe. Top-level files and folders are
                // copied, and every top-level .exe gets a Start Menu shortcut.
                if(MSStoreType == "zip" || MSStoreType == "portable")
                {
                    builderInstall.AppendLine("<addfolder path=\""+ lsMainFolder + "\" />");
                    foreach(string s in System.IO.Directory.GetFiles(UploadedPath, "*.*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        builderInstall.AppendLine("<copyfile source=\"" + System.IO.Path.GetFileName(s) + "\" destination=\"" + lsMainFolder + "\\" + System.IO.Path.GetFileName(s) + "\" overwrite=\"true\" />");
                    }
                    foreach(string s in System.IO.Directory.GetDirectories(UploadedPath, "*", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        builderInstall.AppendLine("<copyfolder source=\"" + System.IO.Path.GetFileName(s) + "\" destination=\"" + lsMainFolder + "\\" + System.IO.Path.GetFileName(s) + "\" overwrite=\"true\" />");
                    }
                    foreach (string s in System.IO.Directory.GetFiles(UploadedPath, "*.exe", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        builderInstall.AppendLine("<addshortcut path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\"+System.IO.Path.GetFileNameWithoutExtension(s) +".lnk\" destination=\"" + lsMainFolder + "\\" + System.IO.Path.GetFileName(s) + "\" />");
                    }
                }
            }
            else if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                // The MSI install runs only if the product code is not installed. It first kills
                // running public executables, then installs with basic UI, verbose logging and
                // all-users install, with reboots and Restart Manager shutdowns suppressed.
                builderInstall.AppendLine("        <checkmsiinstallation package=\"" + UninstallKey.ToUpper() + "\">");
                builderInstall.AppendLine("        <notexists>");
                foreach (DataRow loX in PublicExeTable.Rows)
                {
                    string lsExeName = System.IO.Path.GetFileNameWithoutExtension(loX["path"].ToString());
                    builderInstall.AppendLine("        <checkprocess name=\"" + lsExeName + "\" loop=\"false\">");
                    builderInstall.AppendLine("           <killprocess name=\"" + lsExeName + "\" />");
                    builderInstall.AppendLine("        </checkprocess>");
                }
                builderInstall.AppendLine("   <msiexec>");
                builderInstall.AppendLine("       <parameters>");
                builderInstall.AppendLine("           <parameter>/i</parameter>");
                builderInstall.AppendLine("           <parameter>\"" + Path.GetFileName(UploadedMainFile)+"\"</parameter>");
                builderInstall.AppendLine("           <parameter>/qb!-</parameter>");
                // The transform is added only if SaveToFile has already written setup.mst into
                // FinalZipPath when this runs.
                if(File.Exists(this.FinalZipPath + "\\setup.mst"))
                {
                    builderInstall.AppendLine("           <parameter>TRANSFORMS=\"setup.mst\"</parameter>");
                }
                // The log is named after the upper-cased product code. For example, a key "{ab12}"
                // logs to %systemroot%\debug\msipackages\{AB12}.log.
                builderInstall.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey.ToUpper() + ".log\"</parameter>");
                builderInstall.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
                builderInstall.AppendLine("           <parameter>ALLUSERS=1</parameter>");
                builderInstall.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
                builderInstall.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
                builderInstall.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
                builderInstall.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                builderInstall.AppendLine("       </parameters>");
                builderInstall.AppendLine("   </msiexec>");
                builderInstall.AppendLine("        </notexists>");
                builderInstall.AppendLine("        </checkmsiinstallation>");
            }

            // Without a winget product code, an uninstall registry entry is written under
            // UninstallKey. For machine scope, the entry is written only when winget reports the
            // "Manufacturer|Product" pair as installed. SystemComponent=1 keeps the entry out of
            // the Windows installed-programs list.
            if(wingetProductCode == "")
            {
                //winget
                if (wingetScope != "user")
                {
                    builderInstall.AppendLine("<checkexistingsoftware uninstalltype=\"winget\" value=\"" + wingetManufacturer + "|" + wingetProduct + "\">");
                    builderInstall.AppendLine("<exists>");
                }
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + "\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                if (wingetScope != "user")
                {
                    builderInstall.AppendLine("</exists>");
                    builderInstall.AppendLine("</checkexistingsoftware>");
                }

            }else if(lbFakeKeys)
            {
                //winget
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + "\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"GeneratedUninstallKeys\" value=\"%GeneratedUninstallKeys%\" type=\"REG_SZ\" />");
                builderInstall.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            }

            if (UploadedMainFile.ToString().ToLower().Contains(".msix") || UploadedMainFile.ToString().ToLower().Contains(".appx"))
            {
                builderUninstall.AppendLine("<appinstaller action=\"uninstall\" name=\"" + UninstallKey +"\" />");
            }
            //Winget
            if (UploadedMainFile.ToString().ToLower().EndsWith(".exe") && wingetProductCode!="")
            {
                if (MSStoreType == "nullsoft" || MSStoreType == "inno" || MSStoreType == "exe" || MSStoreType == "burn")
                {
                    if (wingetScope == "user")
                    {
                        builderUninstall.AppendLine("<removefolder path=\"%ProgramFiles%\\" + (Manufacturer) + "\\" + (Product) + "\\" + clsString.GetCalculatedVersion(wingetVersion) + "\" />");
                        builderUserUninstall.AppendLine("<removeexistingsoftware uninstalltype=\"winget\" value=\"" + wingetManufacturer + "|" + wingetProduct + "\" />");

                    }
                    else
                    {
                        if (MSStoreDisplayname != "")
                        {
                            builderUninstall.AppendLine("<removeexistingsoftware uninstalltype=\"displayname\" value=\"" + MSStoreDisplayname + "\" />");
                        }
                        else
                        {
                            if (UninstallKey != "" && ForceUninstallKey == "")
                            {
                                builderUninstall.AppendLine("<removeexistingsoftware uninstalltype=\"productcode\" value=\"" + UninstallKey + "\" />");
                            }
                            else
                            {
                                builderUninstall.AppendLine("<continue exitcode=\"0\" />"); //do nothing
                            }
                        }
                    }
                }
            }

            // Zip or portable removal first kills processes running from the main folder, then
            // removes its Start Menu shortcuts and the folder. The Manufacturer parent folder is
            // removed only if it has no content left.
            if(MSStoreType == "zip" || MSStoreType == "portable")
            {
                builderUninstall.AppendLine("<killprocessbypath path=\"" + lsMainFolder + "\" />");
                foreach (string s in System.IO.Directory.GetFiles(UploadedPath, "*.exe", System.IO.SearchOption.TopDirectoryOnly))
                {
                    builderUninstall.AppendLine("<removeshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\" filename=\"" + System.IO.Path.GetFileNameWithoutExtension(s)+ ".lnk\" />");
                }
                builderUninstall.AppendLine("<removefolder path=\"" + lsMainFolder + "\" />");
                builderUninstall.AppendLine("<checkfolder path=\"" + System.IO.Path.GetDirectoryName(lsMainFolder) + "\" contentrequired=\"true\">");
                builderUninstall.AppendLine("<notexists>");
                builderUninstall.AppendLine("<removefolder path=\"" + System.IO.Path.GetDirectoryName(lsMainFolder) + "\" />");
                builderUninstall.AppendLine("</notexists>");
                builderUninstall.AppendLine("</checkfolder>");
            }
            else if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                // The MSI uninstall runs msiexec /x on the upper-cased product code only if it is
                // installed, after killing the public executables. It uses the same logging and
                // restart settings as the install.
                builderUninstall.AppendLine("<checkmsiinstallation package=\"" + UninstallKey.ToUpper() + "\">");
                builderUninstall.AppendLine("   <exists>");
                foreach (DataRow loX in PublicExeTable.Rows)
                {
                    string lsExeName = System.IO.Path.GetFileNameWithoutExtension(loX["path"].ToString());
                    builderUninstall.AppendLine("        <checkprocess name=\"" + lsExeName + "\" loop=\"false\">");
                    builderUninstall.AppendLine("           <killprocess name=\"" + lsExeName + "\" />");
                    builderUninstall.AppendLine("        </checkprocess>");
                }
                builderUninstall.AppendLine("       <msiexec>");
                builderUninstall.AppendLine("           <parameters>");
                builderUninstall.AppendLine("               <parameter>/x</parameter>");
                builderUninstall.AppendLine("               <parameter>" + UninstallKey.ToUpper() + "</parameter>");
                builderUninstall.AppendLine("               <parameter>/qb!-</parameter>");
                builderUninstall.AppendLine("               <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey.ToUpper() + ".log\"</parameter>");
                builderUninstall.AppendLine("               <parameter>REBOOT=ReallySuppress</parameter>");
                builderUninstall.AppendLine("               <parameter>ROOTDRIVE=C:</parameter>");
                builderUninstall.AppendLine("               <parameter>MSIRMSHUTDOWN=2</parameter>");
                builderUninstall.AppendLine("               <parameter>MSIDISABLERMRESTART=1</parameter>");
                builderUninstall.AppendLine("               <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                builderUninstall.AppendLine("               </parameters>");
                builderUninstall.AppendLine("       </msiexec>");
                builderUninstall.AppendLine("   </exists>");
                builderUninstall.AppendLine("</checkmsiinstallation>");
            }

            //winget
            if (wingetProductCode == "")
            {
                builderUninstall.AppendLine("<removeexistingsoftware uninstalltype=\"winget\" value=\"" + wingetManufacturer + "|" + wingetProduct + "\" />");
                builderUninstall.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            }
            else if(lbFakeKeys)
            {
                builderUninstall.AppendLine("<removeexistingsoftware uninstalltype=\"productcode\" value=\"" + UninstallKey + "\" />");
                builderUninstall.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            }


            //repair
            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                builderRepair.AppendLine("<checkmsiinstallation package=\"" + UninstallKey.ToUpper() + "\">");
                builderRepair.AppendLine("   <exists>");
                foreach (DataRow loX in PublicExeTable.Rows)
                {
                    string lsExeName = System.IO.Path.GetFileNameWithoutExtension(loX["path"].ToString());
                    builderRepair.AppendLine("        <checkprocess name=\"" + lsExeName + "\" loop=\"false\">");
                    builderRepair.AppendLine("           <killprocess name=\"" + lsExeName + "\" />");
                    builderRepair.AppendLine("        </checkprocess>");
                }
                builderRepair.AppendLine("       <msiexec>");
                builderRepair.AppendLine("           <parameters>");
                builderRepair.AppendLine("               <parameter>/fvomus</parameter>");
                builderRepair.AppendLine("               <parameter>" + UninstallKey.ToUpper() + "</parameter>");
                builderRepair.AppendLine("               <parameter>/qb!-</parameter>");
                builderRepair.AppendLine("               <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey.ToUpper() + ".log\"</parameter>");
                builderRepair.AppendLine("               <parameter>REBOOT=ReallySuppress</parameter>");
                builderRepair.AppendLine("               <parameter>ROOTDRIVE=C:</parameter>");
                builderRepair.AppendLine("               <parameter>MSIRMSHUTDOWN=2</parameter>");
                builderRepair.AppendLine("               <parameter>MSIDISABLERMRESTART=1</parameter>");
                builderRepair.AppendLine("               <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                builderRepair.AppendLine("               </parameters>");
                builderRepair.AppendLine("       </msiexec>");
                builderRepair.AppendLine("   </exists>");
                builderRepair.AppendLine("</checkmsiinstallation>");
            }else
            {
                builderRepair.Append(builderUninstall);
                builderRepair.Append(builderInstall);
            }

            // Assembles the document. The product code is upper-cased only for msi and wix. The
            // creation date uses yyyy-MM-dd. zip and portable report the computed main folder for
            // both architectures, while other types report the inherited MainInstallFolder and
            // MainInstallExe values when they are non-empty.
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            builder.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            builder.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            builder.AppendLine("<metadata>");
            builder.AppendLine(" <productname>" + Product + "</productname>");
            builder.AppendLine(" <productversion>" + Version + "</productversion>");
            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                builder.AppendLine(" <productcode>" + UninstallKey.ToUpper() + "</productcode>");
            }
            else
            {
                builder.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            }
            builder.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            builder.AppendLine(" <packager>fentatia</packager>");
            builder.AppendLine(" <creationdate>" + System.DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            builder.AppendLine(" <type>winget</type>");
            builder.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            if(Languages != "")
            {
                builder.AppendLine("    <languages>" + Languages + "</languages>");
            }
            builder.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");
            if (MSStoreType == "zip" || MSStoreType == "portable")
            {
                if (lsMainFolder != "")
                {
                    builder.AppendLine("    <maininstallfolderx86>" + lsMainFolder + "</maininstallfolderx86>");
                    builder.AppendLine("    <maininstallfolderx64>" + lsMainFolder + "</maininstallfolderx64>");
                    if (lsMainExecutable != "")
                    {
                        builder.AppendLine("    <maininstallexe>" + lsMainExecutable + "</maininstallexe>");
                    }
                }
            }else
            {
                if (MainInstallFolderx86 != "")
                {
                    builder.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
                }
                if (MainInstallFolderx64 != "")
                {
                    builder.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
                }
                if (MainInstallExe != "")
                {
                    builder.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
                }
            }

            builder.AppendLine("</metadata>");
            builder.AppendLine("  <install>");
            builder.AppendLine("    <tasks>");
            // Records the upload parameters, type, main file and scope as XML comments inside the
            // install tasks, where they have no effect on the tasks themselves.
            builder.AppendLine("<!-- UploadParameter0 " + UploadParameter0+ " -->");
            builder.AppendLine("<!-- UploadParameter1 " + UploadParameter1+ " -->");
            builder.AppendLine("<!-- UploadParameter2 " + UploadParameter2+ " -->");
            builder.AppendLine("<!-- UploadParameter3 " + UploadParameter3+ " -->");
            builder.AppendLine("<!-- UploadParameter4 " + UploadParameter4+ " -->");
            builder.AppendLine("<!-- MSStoreType " + MSStoreType + " -->");
            builder.AppendLine("<!-- mainfile " + Path.GetFileName(UploadedMainFile) + " -->");
            builder.AppendLine("<!-- scope " + wingetScope + " -->");
            builder.Append(builderInstall.ToString());
            builder.AppendLine("    </tasks>");
            builder.AppendLine("  </install>");
            builder.AppendLine("  <uninstall>");
            builder.AppendLine("    <tasks>");
            builder.Append(builderUninstall.ToString());
            builder.AppendLine("    </tasks>");
            builder.AppendLine("  </uninstall>");
            builder.AppendLine("<repair>");
            builder.AppendLine("<tasks>");
            builder.Append(builderRepair.ToString());
            builder.AppendLine("</tasks>");
            builder.AppendLine("</repair>");
            
            
            // The user install and user uninstall sections are written only when their builders
            // hold something, which only happens for user-scope exe installers.
            if(builderUserInstall.ToString() != "")
            {
                builder.AppendLine("<userinstall>");
                builder.AppendLine("<tasks>");
                builder.Append(builderUserInstall.ToString());
                builder.AppendLine("</tasks>");
                builder.AppendLine("</userinstall>");
            }
            if (builderUserUninstall.ToString() != "")
            {
                builder.AppendLine("<useruninstall>");
                builder.AppendLine("<tasks>");
                builder.Append(builderUserUninstall.ToString());
                builder.AppendLine("</tasks>");
                builder.AppendLine("</useruninstall>");
            }

            //metadata
            Boolean lbConfigNeeded = false;
            // A configuration section appears only if at least one language description is
            // non-empty. Each description is passed through clsString.EncodeAsHTML before being
            // placed in an attribute value.
            if (DescriptionDE != "" || DescriptionEN != "" || DescriptionFR != "" || DescriptionIT != "" || DescriptionES != "")
            {
                lbConfigNeeded = true;
            }
            if (lbConfigNeeded == true)
            {
                builder.AppendLine("<configuration>");
                if (DescriptionEN != "")
                {
                    builder.AppendLine("<config type=\"meta\" name=\"descriptionen\" value=\"" + clsString.EncodeAsHTML(DescriptionEN, true) + "\" />");
                }
                if (DescriptionDE != "")
                {
                    builder.AppendLine("<config type=\"meta\" name=\"descriptionde\" value=\"" + clsString.EncodeAsHTML(DescriptionDE, true) + "\" />");
                }
                if (DescriptionFR != "")
                {
                    builder.AppendLine("<config type=\"meta\" name=\"descriptionfr\" value=\"" + clsString.EncodeAsHTML(DescriptionFR, true) + "\" />");
                }
                if (DescriptionIT != "")
                {
                    builder.AppendLine("<config type=\"meta\" name=\"descriptionit\" value=\"" + clsString.EncodeAsHTML(DescriptionIT, true) + "\" />");
                }
                if (DescriptionES != "")
                {
                    builder.AppendLine("<config type=\"meta\" name=\"descriptiones\" value=\"" + clsString.EncodeAsHTML(DescriptionES, true) + "\" />");
                }
                builder.AppendLine("<!-- xxx -->");
                builder.AppendLine("</configuration>");
            }
            builder.AppendLine("</deploy>");
            clsNextFastPackage.writeToLogFile("install ");
            builder.Append(builderInstall.ToString());
            clsNextFastPackage.writeToLogFile("uninstall ");
            builder.Append(builderUninstall.ToString());
            clsNextFastPackage.writeToLogFile(builder.ToString());
            // Deploy is replaced by a new document before parsing. If LoadXml throws, Deploy stays
            // an empty XmlDocument and only the error message is logged.
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(builder.ToString());
            }
            catch(Exception ex) {
                clsNextFastPackage.writeToLogFile("error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears and recreates FinalPath, then, for msi or wix types only, re-reads the MSI and
        /// writes setup.mst into FinalZipPath through clsNextFastPackageInstaller. Other types get
        /// no transform. The method returns true on every path.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParamterTable)
        {
            try
            {
                // FinalPath is deleted recursively so that no file from an earlier run remains.
                // Errors, including the folder not existing, are ignored.
                System.IO.Directory.Delete(this.FinalPath,true);
            }catch { }
            try
            {
                System.IO.Directory.CreateDirectory(this.FinalPath);
            }catch { }

            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                clsNextFastPackage.writeToLogFile("this is msi");
                clsNextFastPackage.writeToLogFile("uploadedmainfile is " + UploadedMainFile);
                clsNextFastPackageInstaller loPackageInstaller = new clsNextFastPackageInstaller();
                loPackageInstaller.UploadedMainFile = UploadedMainFile;
                loPackageInstaller.MSIFileName = UploadedMainFile;
                DataTable loProperyTable = loPackageInstaller.LoadMSITable("Property");
                DataTable loComponentTable = loPackageInstaller.LoadMSITable("Component");
                DataTable loRegistrytTable = loPackageInstaller.LoadMSITable("Registry");
                DataTable loProgidtTable = loPackageInstaller.LoadMSITable("ProgId");
                DataTable loClasstTable = loPackageInstaller.LoadMSITable("Class");
                DataTable loShortcutTable = loPackageInstaller.LoadMSITable("Shortcut");
                DataTable loDirectorytTable = loPackageInstaller.LoadMSITable("Directory");
                DataTable loFiletTable = loPackageInstaller.LoadMSITable("File");
                DataTable loFeatureTable = loPackageInstaller.LoadMSITable("Feature");
                DataTable loCustomActiony = loPackageInstaller.LoadMSITable("CustomAction");
                DataTable loLaunchConditiont = loPackageInstaller.LoadMSITable("LaunchCondition");
                DataTable loSummaryt = loPackageInstaller.LoadMSITable("Summary");


                // UninstallKey and PublicExeTable are read again from the MSI so that they match
                // the file actually being transformed.
                foreach (DataRow loRowi in loProperyTable.Select("[Property]='ProductCode'"))
                {
                    UninstallKey = loRowi["Value"].ToString();
                }
                try
                {
                    PublicExeTable = loPackageInstaller.GetPublicExe(loFiletTable, loComponentTable, loDirectorytTable, loProperyTable, loCustomActiony, loFeatureTable, this.Architecture.ToString());
                }
                catch { }

                // Each "msistep" row holds one SQL statement in parameter0 for the transform. All
                // of them are named "99". The first removes every launch condition, and the next
                // removes desktop shortcuts.
                DataRow loRow = loPackageInstaller.FastWrapperParameterTable.NewRow();
                loRow["type"] = "msistep";
                loRow["name"] = "99";
                loRow["parameter0"] = "DELETE FROM `LaunchCondition`";
                loRow["parameter1"] = "";
                loPackageInstaller.FastWrapperParameterTable.Rows.Add(loRow);

                {
                    DataRow loRow02 = loPackageInstaller.FastWrapperParameterTable.NewRow();
                    loRow02["type"] = "msistep";
                    loRow02["name"] = "99";
                    loRow02["parameter0"] = "DELETE FROM `Shortcut` WHERE `Directory_`='DesktopFolder'";
                    loRow02["parameter1"] = "";
                    loPackageInstaller.FastWrapperParameterTable.Rows.Add(loRow02);

                    // Shortcuts whose Target contains "msiexec" are removed one by one, matched on
                    // the Name value copied from each shortcut row.
                    foreach (DataRow loShortcutRow in loShortcutTable.Select("Target like '%msiexec%'"))
                    {

                        DataRow loRow03 = loPackageInstaller.FastWrapperParameterTable.NewRow();
                        loRow03["type"] = "msistep";
                        loRow03["name"] = "99";
                        loRow03["parameter0"] = "DELETE FROM `Shortcut` WHERE `Name`='" + loShortcutRow["name"].ToString() + "'";
                        loRow03["parameter1"] = "";
                        loPackageInstaller.FastWrapperParameterTable.Rows.Add(loRow03);
                    }


                    clsNextFastPackage.writeToLogFile("finalzippath is " + this.FinalZipPath);
                    loPackageInstaller.FinalZipPath = this.FinalZipPath;
                    // The transform is named setup.mst, which is the file CreateDeployXML checks
                    // for in FinalZipPath before it adds TRANSFORMS to the install task.
                    loPackageInstaller.SaveToFile(this.FinalZipPath + "\\setup.mst", loParamterTable);
                }
            }
                return true;
        }
    }
}

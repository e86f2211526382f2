/*
 * Builds a deployable package from one store catalogue entry, chosen by UploadParameter1.
 * ReadAllMetaDataFromOnline picks the highest-versioned non-arm64 entry from the XML catalogue at
 * MSStoreXPXMLPath and copies its metadata onto inherited properties. It then downloads the
 * installer into UploadedPath, unpacks any .zip files there and inspects the main file to settle
 * the product code and silent-install switches. CreateDeployXML reads those properties, can
 * replace MSStoreType from the manifest at WinGetXMLPath, and assembles install, uninstall and
 * repair task lists into the Deploy document. SaveToFile empties FinalPath and, for msi or wix
 * packages, writes a setup.mst transform into FinalZipPath. All state passes through inherited
 * properties, so CreateDeployXML relies on ReadAllMetaDataFromOnline having filled
 * FastWrapperParameterTable, MSStoreType and UploadedMainFile first.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security.Cryptography;
using System.Dynamic;
using System.Net;
using System.Text;


using System.Data.Odbc;
using TracesAndDeliveries;
using System.Net.Http;
using Newtonsoft.Json;


namespace elements
{
    /// <summary>
    /// Store-sourced package type. It declares no fields of its own, so every value it reads or
    /// writes is an inherited property of clsNextFastPackage.
    /// </summary>
    public class clsNextFastPackageMSStoreXP : clsNextFastPackage
    {
        /// <summary>
        /// Fills the inherited package properties in stages. It picks the catalogue row with the
        /// highest version, records its installer URL in FilesTable, downloads every valid
        /// FilesTable row, extracts zips and reads metadata from the resulting main file. Last, it
        /// stores the derived silent switches in FastWrapperParameterTable. Most steps swallow
        /// their own exceptions, so a failed stage leaves its properties at their previous values
        /// and the method carries on.
        /// </summary>
        public override void ReadAllMetaDataFromOnline()
        {
            // These ServicePointManager settings are process-wide, so they also govern every later
            // connection in the same process that goes through ServicePointManager, not just the
            // requests made here.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            clsNextFastPackage.writeToLogFile("readallmetadatafromonline msstorexp ", false);
            // UploadParameter1 holds the package identifier. It is pasted between single quotes
            // into the DataTable.Select filter text below.
            string product = UploadParameter1;
            clsNextFastPackage.writeToLogFile("readallmetadatafromonline product is " + product, false);

            string imageUrl = "";
            string installerUrl = "";
            string installertype = "";
            string silentinstallfromyaml = "";
            string silentinstallfrommanifest = "";

            // One row per candidate file. Later steps set "valid" to false instead of deleting
            // rows, so the log dump near the end still shows the discarded entries next to the
            // kept ones.
            DataTable FilesTable = new DataTable();
            FilesTable.Columns.Add("type", typeof(string));
            FilesTable.Columns.Add("filename", typeof(string));
            FilesTable.Columns.Add("size", typeof(long));
            FilesTable.Columns.Add("architecture", typeof(string));
            FilesTable.Columns.Add("version", typeof(string));
            FilesTable.Columns.Add("versionzeroed", typeof(string));
            FilesTable.Columns.Add("packagename", typeof(string));
            FilesTable.Columns.Add("packageformat", typeof(string));
            FilesTable.Columns.Add("url", typeof(string));
            FilesTable.Columns.Add("valid", typeof(bool));
            FilesTable.Columns.Add("relativepath", typeof(string));

            clsNextFastPackage.writeToLogFile("msstorexpxmlpath is " + MSStoreXPXMLPath, false);
            DataSet WinGetDataset = new DataSet();
            try
            {
                // A missing or unreadable catalogue leaves the DataSet with no tables. The match
                // count is then 0, the loops below do nothing, and Product, Manufacturer and
                // ReleaseName keep whatever values they had before.
                WinGetDataset.ReadXml(MSStoreXPXMLPath);
            }
            catch
            {
            }
            clsNextFastPackage.writeToLogFile("msstorexpxmlpath is " + WinGetDataset.Tables.Count.ToString(), false);

            // Starts at the lowest version, so the first parseable version above zero wins the
            // first comparison.
            string lsLatestReleaseName = "0.0.0.0";

            int lnMatchCount = 0;
            if (WinGetDataset.Tables.Count > 0)
            {
                // This count is only logged. The actual selection happens in the loop below, which
                // limits itself to the table named msstore.
                lnMatchCount = WinGetDataset.Tables[0].Select("packageidentifier='" + product + "'").Length;
            }
            clsNextFastPackage.writeToLogFile("msstore looking for " + product + " = " + lnMatchCount.ToString(), false);

            foreach (DataTable dt in WinGetDataset.Tables)
            {
                // DataSet.ReadXml names inferred tables after their XML elements, so only rows
                // from msstore elements are considered.
                if (dt.TableName == "msstore")
                {
                    foreach (DataRow dr in dt.Select("packageidentifier='" + product + "'"))
                    {
                        string archi = "";
                        try
                        {
                            // If the installer_architecture column is absent the indexer throws,
                            // archi stays empty, and the row counts as non-arm64.
                            archi = dr["installer_architecture"].ToString();
                        }
                        catch
                        {
                        }

                        // ignore arm64
                        if (archi != "arm64")
                        {
                            clsNextFastPackage.writeToLogFile("inside packageidentifier " + product, false);
                            string lsReleaseName = dr["version"].ToString();

                            bool lbIsNewerVersion = false;
                            try
                            {
                                // Version compares each part as a number. So "1.10.0" beats
                                // "1.2.0", although a plain string comparison would rank it lower.
                                // A one-part value such as "5" or a non-numeric one makes the
                                // constructor throw; the catch then leaves lbIsNewerVersion false
                                // and the row is ignored.
                                Version loVersion = new Version(lsReleaseName);
                                Version loVersionHighest = new Version(lsLatestReleaseName);
                                if (loVersion.CompareTo(loVersionHighest) > 0)
                                {
                                    lbIsNewerVersion = true;
                                    // The running maximum is stored in the form
                                    // clsString.GetCalculatedVersion returns, and the next row is
                                    // compared against that form.
                                    lsLatestReleaseName = clsString.GetCalculatedVersion(lsReleaseName);
                                }
                            }
                            catch
                            {
                            }

                            // Only a row that raises the maximum copies its data. Each newer row
                            // overwrites the properties in place, so a column missing from the
                            // newer row leaves the value taken from an earlier row.
                            if (lbIsNewerVersion)
                            {
                                try
                                {
                                    Product = clsString.FlattenProduct(dr["packagename"].ToString());
                                }
                                catch
                                {
                                }
                                try
                                {
                                    Manufacturer = clsString.FlattenManufacturer(dr["Publisher"].ToString());
                                }
                                catch
                                {
                                }
                                try
                                {
                                    ReleaseName = dr["version"].ToString();
                                }
                                catch
                                {
                                }

                                try
                                {
                                    DescriptionEN = dr["Description"].ToString();
                                }
                                catch
                                {
                                }

                                // Falls back to the shorter text when Description is missing or
                                // empty. The ShortDescription read sits outside any try, so its
                                // exception, if any, is not caught here.
                                if (DescriptionEN == "")
                                {
                                    DescriptionEN = dr["ShortDescription"].ToString();
                                }

                                // Cleared before each read so a newer row with no installer_url
                                // column does not inherit an older row's URL. installertype and
                                // silentinstallfrommanifest are cleared for the same reason.
                                installerUrl = "";
                                try
                                {
                                    ArchitectureAsString = dr["installer_architecture"].ToString();
                                }
                                catch
                                {
                                }

                                try
                                {
                                    installerUrl = dr["installer_url"].ToString();
                                }
                                catch
                                {
                                }

                                installertype = "";
                                try
                                {
                                    installertype = dr["installer_type"].ToString();
                                }
                                catch
                                {
                                }

                                silentinstallfrommanifest = "";
                                try
                                {
                                    silentinstallfrommanifest = dr["installer_silent"].ToString();
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            clsNextFastPackage.writeToLogFile("lsLatestReleaseName " + lsLatestReleaseName, false);

            if (silentinstallfrommanifest != "")
            {
                string silent = "";
                string parameters = "";
                if (silent != "")
                {
                    silentinstallfromyaml = silent;
                }

                if (parameters != "")
                {
                    silentinstallfromyaml = silentinstallfromyaml + " " + parameters;
                }
            }

            clsNextFastPackage.writeToLogFile("installertype  " + installertype, false);
            clsNextFastPackage.writeToLogFile("found uninstallkey " + UninstallKey, false);

            // Removes the last segment of UploadedPath and appends an image folder. For
            // "C:\work\pkg\files", GetFileName gives "files", the substring is "C:\work\pkg\", and
            // the logo folder sits beside the upload folder. If UploadedPath ends in a backslash,
            // GetFileName returns "" and the image folder lands inside it.
            string packagespath = UploadedPath.Substring(0, UploadedPath.Length - Path.GetFileName(UploadedPath).Length) + "\\image";

            try
            {
                // CreateDirectory does nothing when the folder already exists. If creation fails,
                // the error is swallowed here and surfaces later as logged download errors.
                Directory.CreateDirectory(UploadedPath);
            }
            catch
            {
            }

            try
            {
                Directory.CreateDirectory(packagespath);
            }
            catch
            {
            }

            clsNextFastPackage.writeToLogFile("found packages", false);

            clsNextFastPackage.writeToLogFile("imageurl is " + imageUrl, false);
            clsNextFastPackage.writeToLogFile("installerurl is " + installerUrl, false);
            clsNextFastPackage.writeToLogFile("installertype is " + installertype, false);
            clsNextFastPackage.writeToLogFile("releasename is " + ReleaseName, false);

            // A row is added only when the chosen catalogue entry supplied an installer URL.
            // Without one, FilesTable stays empty of installers and the download loop fetches
            // nothing.
            if (installerUrl != "")
            {
                // FilesTable was empty until now, so this "legacy" row is Rows[0]. Later code
                // refers to it by that index.
                DataRow dr = FilesTable.NewRow();
                dr["type"] = "legacy";
                // The GUID stays as the file name only if Path.GetFileName throws on the URL on
                // the next lines.
                dr["filename"] = Guid.NewGuid().ToString();
                try
                {
                    dr["filename"] = Path.GetFileName(installerUrl);
                }
                catch
                {
                }
                // Size is 0 until the HEAD response below supplies a Content-Length.
                dr["size"] = 0;

                // Stores the inherited Architecture value, not the ArchitectureAsString read from
                // the catalogue.
                dr["architecture"] = Architecture;

                dr["version"] = ReleaseName;
                dr["versionzeroed"] = "1.0.0.0";
                dr["packagename"] = Guid.NewGuid().ToString();

                dr["packageformat"] = installertype;
                dr["url"] = installerUrl;

                // relativepath comes from the inherited MainInstallExe, not from the URL.
                dr["relativepath"] = MainInstallExe;

                dr["valid"] = true;


                FilesTable.Rows.Add(dr);

                try
                {
                    string filename = "";
                    long filesize = 0;

                    clsNextFastPackage.writeToLogFile("looking for filename", false);

                    // A HEAD request returns only headers. That is enough to learn the server's
                    // file name and size without fetching the body.
                    var request = new HttpRequestMessage(HttpMethod.Head, installerUrl);

                    System.Net.Http.HttpClient httpclient = new System.Net.Http.HttpClient();
                    // After 30 seconds the send throws. The catch further down logs it, and the
                    // row keeps the URL-derived file name and size 0.
                    httpclient.Timeout = new TimeSpan(0, 0, 30);

                    clsNextFastPackage.writeToLogFile("starting request to " + installerUrl, false);

                    // Blocks until the response arrives. GetAwaiter().GetResult() rethrows the
                    // original exception instead of an AggregateException, so the catch below logs
                    // a readable message.
                    var response = httpclient.SendAsync(request).GetAwaiter().GetResult();

                    try
                    {
                        // ContentDisposition is null when the header is absent. The resulting
                        // exception is swallowed and filename stays "".
                        filename = response.Content.Headers.ContentDisposition.FileName;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // ContentLength is null without a Content-Length header, and .Value then
                        // throws. filesize stays 0.
                        filesize = response.Content.Headers.ContentLength.Value;
                    }
                    catch
                    {
                    }

                    // Drops every character listed by Path.GetInvalidPathChars, then keeps only
                    // the last path segment, so a header name carrying folders is reduced to its
                    // file name. "." and ".." survive GetFileName, so they are turned into ""
                    // here.
                    filename = string.Concat(filename.Split(Path.GetInvalidPathChars()));
                    filename = Path.GetFileName(filename);
                    if (filename == "." || filename == "..")
                    {
                        filename = "";
                    }
                    clsNextFastPackage.writeToLogFile("now filename is [" + filename + "]", false);
                    if (filename != "")
                    {
                        clsNextFastPackage.writeToLogFile("filename  is " + filename, false);

                        clsNextFastPackage.writeToLogFile("extension is " + Path.GetExtension(filename), false);
                        if (Path.GetExtension(filename) == "")
                        {
                            FilesTable.Rows[0]["filename"] = filename;
                        }
                        else
                        {
                            FilesTable.Rows[0]["filename"] = filename;
                        }
                    }
                    // With no usable header name, the name is chosen from the installer type and
                    // the URL. For msi or wix, a URL ending in ".msi" (any case) gives its last
                    // "/" segment, e.g. ".../dl/Tool.MSI" gives "Tool.MSI"; any other URL gives
                    // "setup.msi". Other types follow the same rule with ".exe" and "setup.exe".
                    if (filename == "")
                    {
                        if ((installertype == "msi") || (installertype == "wix"))
                        {
                            if (installerUrl.ToLower().EndsWith(".msi") == true)
                            {
                                FilesTable.Rows[0]["filename"] = Path.GetFileName(installerUrl.Split(Convert.ToChar("/"))[installerUrl.Split(Convert.ToChar("/")).Length - 1]);
                            }
                            else
                            {
                                FilesTable.Rows[0]["filename"] = "setup.msi";
                            }

                        }
                        else
                        {
                            if (installerUrl.ToLower().EndsWith(".exe") == true)
                            {
                                FilesTable.Rows[0]["filename"] = Path.GetFileName(installerUrl.Split(Convert.ToChar("/"))[installerUrl.Split(Convert.ToChar("/")).Length - 1]);
                            }
                            else
                            {
                                FilesTable.Rows[0]["filename"] = "setup.exe";
                            }
                        }
                    }
                    // Runs whether or not a Content-Length arrived, so the size is either the
                    // header value or 0.
                    FilesTable.Rows[0]["size"] = filesize;
                }
                catch (Exception ex)
                {
                    clsNextFastPackage.writeToLogFile("error with request: " + ex.Message, false);
                }

            }

            // Only when an image URL is known, a "logo" row is added. Its file is saved under
            // packagespath, not UploadedPath.
            if (imageUrl != "")
            {
                clsNextFastPackage.writeToLogFile("now getting imageurl " + imageUrl, false);

                string filename = "";
                long filesize = 0;

                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Head, imageUrl);
                    var response = new HttpClient().SendAsync(request).GetAwaiter().GetResult();
                    filename = response.Content.Headers.ContentDisposition.FileName;
                    filesize = response.Content.Headers.ContentLength.Value;

                    clsNextFastPackage.writeToLogFile("size is " + filesize.ToString(), false);
                }
                catch
                {
                }

                // The ?? covers a header that carries a Content-Disposition without a filename
                // parameter. The same invalid-character and "."/".." cleanup as for the installer
                // applies.
                filename = Path.GetFileName(string.Concat((filename ?? "").Split(Path.GetInvalidPathChars())));
                if (filename == "." || filename == "..")
                {
                    filename = "";
                }

                // Without a server-supplied name, the logo is saved as _solution.png.
                // ImageLogoPath is pointed at that file in the image folder.
                if (filename == "")
                {
                    filename = "_solution.png";

                    ImageLogoPath = packagespath + "\\_solution.png";
                }

                DataRow dr = FilesTable.NewRow();
                dr["type"] = "logo";
                dr["filename"] = filename;
                dr["size"] = filesize;

                dr["version"] = "";
                dr["versionzeroed"] = "";
                dr["packagename"] = ""; 

                dr["url"] = imageUrl;
                dr["valid"] = true;
                FilesTable.Rows.Add(dr);

                // Each pruning pass below changes only rows of type 'file'. It marks them invalid
                // and never deletes them.
                clsNextFastPackage.writeToLogFile("remove emsixbundle if possible", false);
                try
                {
                    // Hides the ".emsixbundle" rows only when at least one ".msixbundle" row
                    // exists. Without one, the .emsixbundle rows stay valid.
                    if ((FilesTable.Select("type='file' and filename like '%.emsixbundle'").Length > 0) && (FilesTable.Select("type='file' and filename like '%.msixbundle'").Length > 0))
                    {
                        foreach (DataRow dr1 in FilesTable.Select("type='file' and valid=true and filename like '%.emsixbundle'"))
                        {
                            dr1["valid"] = false;
                        }
                    }
                }
                catch
                {
                }

                clsNextFastPackage.writeToLogFile("remove eappxbundle if possible", false);
                try
                {
                    // Same rule for ".eappxbundle" rows: they are hidden when a ".appxbundle" row
                    // exists.
                    if ((FilesTable.Select("type='file' and filename like '%.eappxbundle'").Length > 0) && (FilesTable.Select("type='file' and filename like '%.appxbundle'").Length > 0))
                    {
                        foreach (DataRow dr1 in FilesTable.Select("type='file' and valid=true and filename like '%.eappxbundle'"))
                        {
                            dr1["valid"] = false;
                        }
                    }
                }
                catch
                {
                }

                clsNextFastPackage.writeToLogFile("remove eappxbundle if possible", false);
                try
                {
                    // A third check hides ".eappxbundle" rows when a plain ".appx" row exists.
                    if ((FilesTable.Select("type='file' and filename like '%.eappxbundle'").Length > 0) && (FilesTable.Select("type='file' and filename like '%.appx'").Length > 0))
                    {
                        foreach (DataRow dr1 in FilesTable.Select("type='file' and valid=true and filename like '%.eappxbundle'"))
                        {
                            dr1["valid"] = false;
                        }
                    }
                }
                catch
                {
                }

                clsNextFastPackage.writeToLogFile("remove x86 if possible", false);
                try
                {
                    // For each valid x64 .appx row, any valid x86 .appx row with the same
                    // packagename is marked invalid. For package "P" with both builds, only the
                    // x64 file stays downloadable. An x86 build with no x64 partner is kept.
                    foreach (DataRow dr1 in FilesTable.Select("type='file' and architecture='x64' and valid=true and filename like '%.appx'"))
                    {
                        foreach (DataRow dr2 in FilesTable.Select("type='file' and architecture='x86' and packagename='" + dr1["packagename"].ToString() + "' and valid=true and filename like '%.appx'"))
                        {
                            {
                                clsNextFastPackage.writeToLogFile("remove x86 now " + dr2["filename"].ToString(), false);

                                dr2["valid"] = false;
                            }
                        }
                    }
                }
                catch
                {
                }


                try
                {
                    // Rows are visited in descending text order of versionzeroed, and the Select
                    // result is fixed before the loop starts. ReleaseName and UploadedMainFile are
                    // overwritten on every pass, so after the loop they hold the values of the
                    // last row visited.
                    foreach (DataRow dr1 in FilesTable.Select("type='file' and valid=true", "versionzeroed desc"))
                    {
                        clsNextFastPackage.writeToLogFile("main version is " + dr1["versionzeroed"].ToString(), false);
                        ReleaseName = dr1["version"].ToString();

                        {
                            UploadedMainFile = dr1["filename"].ToString();
                        }

                        // When one packagename and architecture has several valid rows, every row
                        // of that pair whose version differs from the current row's version is
                        // marked invalid.
                        if (FilesTable.Select("packagename='" + dr1["packagename"].ToString() + "' and type='file' and architecture='" + dr1["architecture"].ToString() + "' and valid=true").Length > 1)
                        {
                            clsNextFastPackage.writeToLogFile("found double entries", false);

                            foreach (DataRow dr2 in FilesTable.Select("packagename='" + dr1["packagename"].ToString() + "' and type='file' and architecture='" + dr1["architecture"].ToString() + "' and valid=true and version<>'" + dr1["version"].ToString() + "'"))
                            {
                                clsNextFastPackage.writeToLogFile("removing " + dr2["filename"].ToString(), false);
                                dr2["valid"] = false;
                            }
                        }
                    }
                }
                catch
                {
                }

                clsNextFastPackage.writeToLogFile("remove double entries", false);
                try
                {
                    foreach (DataRow dr1 in FilesTable.Select("type='file' and valid=true", "versionzeroed desc"))
                    {
                        clsNextFastPackage.writeToLogFile("main version is " + dr1["versionzeroed"].ToString(), false);
                        ReleaseName = dr1["version"].ToString();

                        {
                            UploadedMainFile = dr1["filename"].ToString();
                        }

                        if (FilesTable.Select("packagename='" + dr1["packagename"].ToString() + "' and architecture='" + dr1["architecture"].ToString() + "' and type='file' and valid=true").Length > 1)
                        {
                            clsNextFastPackage.writeToLogFile("found double entries for ", false);

                            foreach (DataRow dr2 in FilesTable.Select("packagename='" + dr1["packagename"].ToString() + "' and architecture='" + dr1["architecture"].ToString() + "' type='file' and valid=true and version<>'" + dr1["version"].ToString() + "'"))
                            {
                                clsNextFastPackage.writeToLogFile("removing double entry " + dr2["filename"].ToString() + ", because of " + dr1["filename"].ToString(), false);
                                dr2["valid"] = false;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            string s = "filetable has " + FilesTable.Rows.Count;
            clsNextFastPackage.writeToLogFile(s, false);

            // Logs the total row count and the number of rows still flagged valid, before
            // downloading starts.
            s = "files valid " + FilesTable.Select("valid=true").Length;
            clsNextFastPackage.writeToLogFile(s, false);

            foreach (DataRow drFile in FilesTable.Rows)
            {
                // valid is compared as text, so only a literal false skips the row. A row whose
                // valid cell was never set would still be downloaded.
                if (drFile["valid"].ToString().ToLower() != "false")
                {
                    clsNextFastPackage.writeToLogFile("url:" + drFile["url"].ToString(), false);

                    // Installer rows are saved directly under UploadedPath, using the file name
                    // worked out above.
                    string lsPath = UploadedPath + "\\" + drFile["filename"].ToString(); ;

                    if (drFile["type"].ToString() == "logo")
                    {
                        lsPath = packagespath + "\\" + drFile["filename"].ToString();
                    }

                    try
                    {
                        // A file that already exists is not downloaded again. Repeated runs reuse
                        // earlier downloads with the same name.
                        if (System.IO.File.Exists(lsPath) == false)
                        {
                            WebClient client = new WebClient();
                            // Sends the current Windows identity when the server asks for
                            // authentication.
                            client.UseDefaultCredentials = true;
                            clsNextFastPackage.writeToLogFile("downloading to " + lsPath, false);
                            // The size shown is the HEAD value, or 0 when the server gave none.
                            clsNextFastPackage.writeToLogFile("Downloading (" + drFile["filename"].ToString() + " " + clsString.GetSizeAsString(System.Convert.ToInt64(drFile["size"])) + ")", false);
                            client.DownloadFile(drFile["url"].ToString(), lsPath);
                            client.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed download is logged and the loop moves on to the next row. Later
                        // steps then work with whatever files are actually in UploadedPath.
                        clsNextFastPackage.writeToLogFile("error download: " + ex.Message, false);
                    }
                }
                else
                {
                    clsNextFastPackage.writeToLogFile("Skipping (" + drFile["filename"].ToString() + ")", false);
                }
            }



            // Dumps FilesTable to the log: a header line of column names, then one line per row,
            // with "  -  " between cells.
            clsNextFastPackage.writeToLogFile("msstorerecords start *****************************", false);
            string logline = "";
            foreach (DataColumn dc in FilesTable.Columns)
            {
                logline = logline + dc.ColumnName + "  -  ";
            }
            clsNextFastPackage.writeToLogFile(logline, false);
            foreach (DataRow dr in FilesTable.Rows)
            {
                logline = "";
                foreach (DataColumn dc in FilesTable.Columns)
                {
                    logline = logline + dr[dc.ColumnName].ToString() + "  -  ";
                }
                clsNextFastPackage.writeToLogFile(logline, false);
            }
            clsNextFastPackage.writeToLogFile("msstorerecords end   *****************************", false);

            clsNextFastPackage.writeToLogFile("getting msstoretype 0 [" + MSStoreType + "]", false);
            // Takes packageformat from the first valid file or legacy row in descending
            // versionzeroed order; the break stops after one row. With no such row, MSStoreType
            // keeps its earlier value.
            foreach (DataRow dr in FilesTable.Select("(type='file' or type='legacy') and valid=true", "versionzeroed desc"))
            {
                {
                    MSStoreType = dr["packageformat"].ToString();
                    break;
                }
            }
            clsNextFastPackage.writeToLogFile("getting msstoretype 1 [" + MSStoreType + "]", false);
            // Fallback over all valid rows, logo rows included. A logo row has no packageformat
            // and yields "".
            if (MSStoreType == "")
            {
                foreach (DataRow dr in FilesTable.Select("valid=true", "versionzeroed desc"))
                {
                    {
                        MSStoreType = dr["packageformat"].ToString();
                        break;
                    }
                }
            }

            clsNextFastPackage.writeToLogFile("getting msstoretype 2 [" + MSStoreType + "]", false);

            clsNextFastPackage.writeToLogFile("getting msstoretype 2x [" + UploadedPath + "]", false);
            try
            {
                // Each .zip directly in UploadedPath is unpacked into UploadedPath by the program
                // at sevenzPath, with the arguments "x", "-o<folder>" and "-y". The zip is deleted
                // afterwards.
                foreach (string f in Directory.GetFiles(UploadedPath))
                {
                    if (f.ToLower().EndsWith(".zip"))
                    {
                        clsNextFastPackage.writeToLogFile("Extracting " + Path.GetFileName(f), false);

                        Process extractor = new Process();
                        extractor.StartInfo.FileName = sevenzPath;
                        extractor.StartInfo.Arguments = "x \"" + f + "\" -o\"" + UploadedPath + "\" -y";
                        extractor.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        extractor.StartInfo.RedirectStandardOutput = true;
                        // Redirecting standard output requires UseShellExecute to be false.
                        extractor.StartInfo.UseShellExecute = false;
                        extractor.StartInfo.CreateNoWindow = true;
                        extractor.Start();

                        // Reading until EndOfStream blocks until the extractor closes its output.
                        // The zip is therefore not deleted while it is still being read.
                        while (!extractor.StandardOutput.EndOfStream)
                        {
                            try
                            {
                                string line = extractor.StandardOutput.ReadLine();
                                // Only output lines containing a backslash are logged, and only
                                // their last path segment.
                                if (line.Contains("\\"))
                                {
                                    clsNextFastPackage.writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                                }
                            }
                            catch
                            {
                            }
                        }

                        try
                        {
                            // Removing the archive keeps it out of the main-file pick below and
                            // stops a rerun from extracting it again.
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }
                }

            }
            catch
            {

            }

            try
            {
                // UploadedMainFile ends as whichever full path Directory.GetFiles lists last. With
                // a single downloaded installer, that is the installer itself. If the folder is
                // empty or missing, the earlier value stays.
                foreach (string f in Directory.GetFiles(UploadedPath))
                {
                    UploadedMainFile = f;
                }
            }
            catch
            {
            }

            // For msi and wix, the product code and public executables are read from the MSI
            // database of UploadedMainFile.
            if ((MSStoreType == "msi") || (MSStoreType == "wix"))
            {
                clsNextFastPackage.writeToLogFile("this is msi", false);
                clsNextFastPackage.writeToLogFile("uploadedmainfile is " + UploadedMainFile, false);
                clsNextFastPackageInstaller loInstaller = new clsNextFastPackageInstaller();
                loInstaller.UploadedMainFile = UploadedMainFile;
                loInstaller.MSIFileName = UploadedMainFile;


                DataTable propertyTable = loInstaller.LoadMSITable("Property");
                DataTable componentTable = loInstaller.LoadMSITable("Component");
                DataTable registryTable = loInstaller.LoadMSITable("Registry");
                DataTable progIdTable = loInstaller.LoadMSITable("ProgId");
                DataTable classTable = loInstaller.LoadMSITable("Class");
                DataTable shortcutTable = loInstaller.LoadMSITable("Shortcut");
                DataTable directoryTable = loInstaller.LoadMSITable("Directory");
                DataTable fileTable = loInstaller.LoadMSITable("File");
                DataTable featureTable = loInstaller.LoadMSITable("Feature");
                DataTable customActionTable = loInstaller.LoadMSITable("CustomAction");
                DataTable launchConditionTable = loInstaller.LoadMSITable("LaunchCondition");
                DataTable summaryTable = loInstaller.LoadMSITable("Summary");

                // If several ProductCode rows exist, the last wins. With none, UninstallKey keeps
                // its previous value.
                foreach (DataRow dr3 in propertyTable.Select("[Property]='ProductCode'"))
                {
                    UninstallKey = dr3["Value"].ToString();
                }

                try
                {
                    // If GetPublicExe throws, PublicExeTable keeps its previous value.
                    // CreateDeployXML iterates it for the msi and wix task lists.
                    PublicExeTable = loInstaller.GetPublicExe(fileTable, componentTable, directoryTable, propertyTable, customActionTable, featureTable, Architecture.ToString());
                }
                catch
                {
                }
            }
            else
            {
                // Non-MSI main files are passed to the inherited GetMetaInforFromExe instead of
                // the MSI path.
                GetMetaInforFromExe(UploadedMainFile);
            }
            clsNextFastPackage.writeToLogFile("silentinstallfromymal is " + silentinstallfromyaml, false);
            string silentinstall = "";
            // Builds the final silent switch string. Catalogue switches are the base. If they lack
            // a recognised silent switch, OriginalSilent is put in front, or a default for the
            // installer type when OriginalSilent is empty.
            if (silentinstallfromyaml != "")
            {
                silentinstall = silentinstallfromyaml;

                clsNextFastPackage.writeToLogFile("original silent is " + OriginalSilent, false);

                if (OriginalSilent != "")
                {
                    if (MSStoreType == "burn")
                    {
                        // For burn, the check is a case-insensitive search for "quiet", so
                        // "/quiet" and "-quiet" both count as already silent.
                        if (silentinstall.ToLower().Contains("quiet") == false)
                        {
                            silentinstall = OriginalSilent + " " + silentinstallfromyaml;
                        }
                    }
                    else
                    {
                        // For other types, the text is uppercased before searching. So "/s",
                        // "/silent" and even "/sp-" contain "/S" or "SILENT" and count as already
                        // silent.
                        if (silentinstall.ToUpper().Contains("SILENT") == false && silentinstall.ToUpper().Contains("/S") == false)
                        {
                            silentinstall = OriginalSilent + " " + silentinstallfromyaml;
                        }
                    }
                }
                else
                {
                    if (MSStoreType == "burn")
                    {
                        if (silentinstall.ToLower().Contains("quiet") == false)
                        {
                            silentinstall = "/quiet " + silentinstall;
                        }
                    }
                    else
                    {
                        if (silentinstall.ToUpper().Contains("SILENT") == false && silentinstall.ToUpper().Contains("/S") == false)
                        {
                            silentinstall = "/S " + silentinstall;
                        }
                    }
                }
            }
            else
            {
                // Without catalogue switches, OriginalSilent is used as it stands. If that is
                // empty too, a fixed default is chosen: "/quiet " for burn, "/S /NORESTART "
                // otherwise.
                if (OriginalSilent != "")
                {
                    silentinstall = OriginalSilent;
                }
                else
                {
                    if (MSStoreType == "burn")
                    {
                        silentinstall = "/quiet ";
                    }
                    else
                    {
                        silentinstall = "/S /NORESTART ";
                    }
                }
            }

            try
            {
                // Distinct keeps the first occurrence of each token in order. "/S /NORESTART "
                // splits into "/S", "/NORESTART" and "", and joins back unchanged. "/S /S /x"
                // becomes "/S /x".
                string[] ar = silentinstall.Split(' ').Distinct().ToArray();
                silentinstall = String.Join(" ", ar);
            }
            catch
            {
            }

            // The Replace call removes double spaces and Trim removes spaces at either end, so "/S
            // /NORESTART " ends as "/S /NORESTART".
            silentinstall = silentinstall.Replace("  ", " ");
            silentinstall = silentinstall.Trim();

            clsNextFastPackage.writeToLogFile("uploadedmainfile is " + UploadedMainFile, false);
            if (ReleaseName == "1.0.0.0")
            {
                ReleaseName = UploadedMainFile;
                ReleaseName = clsString.GetVersionFromFilename(ReleaseName);
            }
            clsNextFastPackage.writeToLogFile("release is " + ReleaseName, false);

            clsNextFastPackage.writeToLogFile("getting msstoretype 3 [" + MSStoreType + "]", false);

            // Replaces FastWrapperParameterTable with a new table. It holds one
            // silentinstallparameters row, or none when the switch string is empty.
            // CreateDeployXML reads it back.
            DataTable FastWrapperParameterTable1 = new DataTable();
            FastWrapperParameterTable1.Columns.Add("type", typeof(string));
            FastWrapperParameterTable1.Columns.Add("name", typeof(string));
            FastWrapperParameterTable1.Columns.Add("parameter0", typeof(string));
            FastWrapperParameterTable1.Columns.Add("parameter1", typeof(string));
            if (silentinstall != "")
            {
                DataRow drFastWrapperParameterTable = FastWrapperParameterTable1.NewRow();
                {
                    drFastWrapperParameterTable["type"] = "silentinstallparameters";
                    drFastWrapperParameterTable["name"] = "silentinstallparameters";
                    drFastWrapperParameterTable["parameter0"] = silentinstall;
                    FastWrapperParameterTable1.Rows.Add(drFastWrapperParameterTable);
                }
            }

            FastWrapperParameterTable = FastWrapperParameterTable1;
        }
        /// <summary>
        /// Assembles the deploy document from properties set earlier, chiefly
        /// FastWrapperParameterTable, MSStoreType, UploadedMainFile, UninstallKey and
        /// PublicExeTable. The install, uninstall and repair task lists are built separately and
        /// concatenated into Deploy. It assumes FastWrapperParameterTable has already been filled.
        /// </summary>
        public override void CreateDeployXML()
        {
            clsNextFastPackage.writeToLogFile("creating deploy.xml for msstore", false);
            clsNextFastPackage.writeToLogFile("originalsilent " + OriginalSilent, false);

            string lsSettingssilentinstallparameter = "";
            // Only the silentinstallparameters row is used. The other listed types are matched and
            // ignored. If several such rows exist, the last one wins.
            foreach (DataRow dr in FastWrapperParameterTable.Rows)
            {
                switch (dr["type"].ToString())
                {
                    case "silentinstallparameters":
                        {
                            lsSettingssilentinstallparameter = dr["parameter0"].ToString();

                            break;
                        }

                    case "silentuninstallparameters":
                        {
                            break;
                        }

                    case "silentuninstallfilex86":
                        {
                            break;
                        }

                    case "silentuninstallfilex64":
                        {
                            break;
                        }

                    case "uninstallkey":
                        {
                            break;
                        }

                    case "uploadparameter0":
                        {
                            break;
                        }

                    case "uploadparameter1":
                        {
                            break;
                        }

                    case "uploadparameter2":
                        {
                            break;
                        }
                }
            }


            DataSet loManifestDataset = new DataSet();
            try
            {
                // A missing or unreadable manifest yields no tables, and MSStoreType keeps the
                // value from ReadAllMetaDataFromOnline.
                loManifestDataset.ReadXml(WinGetXMLPath);
            }
            catch
            {
            }
            string lsPackageIdentifier = UploadParameter1;
            foreach (DataTable dt in loManifestDataset.Tables)
            {
                if (dt.TableName == "manifest")
                {
                    foreach (DataRow dr in dt.Select("packageidentifier='" + lsPackageIdentifier + "'"))
                    {
                        try
                        {
                            // A matching manifest row replaces MSStoreType with its x64 installer
                            // type. If that is empty, the x86 column is tried, then the plain
                            // column. When a column is absent the indexer throws before
                            // assignment, so MSStoreType keeps its prior value.
                            MSStoreType = clsString.FlattenProduct(dr["installertypex64"].ToString());
                        }
                        catch
                        {
                        }
                        if (MSStoreType == "")
                        {
                            try
                            {
                                MSStoreType = clsString.FlattenProduct(dr["installertypex86"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        if (MSStoreType == "")
                        {
                            try
                            {
                                MSStoreType = clsString.FlattenProduct(dr["installertype"].ToString());
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            bool blnSystemComponent = false;

            // A generated uninstall entry is used only for non-MSI packages that have no display
            // name and either no uninstall key or a forced one.
            if (MSStoreDisplayname ==  "" && (UninstallKey == "" || ForceUninstallKey != "") && MSStoreType != "msi" && MSStoreType != "wix")
            {
                blnSystemComponent = true;
                // A fresh uppercase GUID in braces replaces UninstallKey, including any existing
                // key when ForceUninstallKey is set. Each call produces a different key.
                UninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            }

            StringBuilder lsInstallTasks = new StringBuilder();
            StringBuilder lsUninstallXml = new StringBuilder();
            StringBuilder lsRepairXml = new StringBuilder();
            // Portable files are copied into "%ProgramFiles%\Vendor\App" when Manufacturer is
            // "Vendor" and Product is "App".
            string defaultsoftwarefolder = "%ProgramFiles%\\" + Manufacturer + "\\" + Product;
            string lsPortableMainExe = "";
            if (MSStoreType == "zip" || MSStoreType == "portable")
            {
                try
                {
                    // The last top-level .exe that Directory.GetFiles lists becomes the main
                    // executable named in the metadata.
                    foreach (string f in Directory.GetFiles(UploadedPath, "*.exe"))
                    {
                        lsPortableMainExe = Path.GetFileName(f);
                    }
                }
                catch
                {
                }
            }
            // Uses Contains, so ".msixbundle" and ".appxbundle" names also get the
            // package-installer task.
            if (UploadedMainFile.ToString().ToLower().Contains(".msix") || UploadedMainFile.ToString().ToLower().Contains(".appx"))
            {
                lsInstallTasks.AppendLine("<appinstaller action=\"install\" filename=\"" + Path.GetFileName(UploadedMainFile) + "\" />");
            }

            if (UploadedMainFile.ToString().ToLower().EndsWith(".exe"))
            {
                // Installer executables are run with the silent switches from
                // FastWrapperParameterTable. Afterwards, shortcuts they created on the public
                // desktop are removed.
                if (MSStoreType == "nullsoft" || (MSStoreType == "inno" || (MSStoreType == "exe" || MSStoreType == "burn")))
                {
                    lsInstallTasks.AppendLine("<execute path=\"" + Path.GetFileName(UploadedMainFile) + "\">");
                    lsInstallTasks.AppendLine("<parameters>");
                    lsInstallTasks.AppendLine("<parameter>" + lsSettingssilentinstallparameter + "</parameter>");
                    lsInstallTasks.AppendLine("</parameters>");

                    lsInstallTasks.AppendLine("</execute>");

                    lsInstallTasks.AppendLine("<removeshortcuts path=\"%Public%\\Desktop\" mode=\"createdduringinstall\" />");
                }

                // For zip and portable packages: create the target folder, copy every top-level
                // file and folder into it, and add a Start Menu shortcut for each top-level .exe.
                // This branch is reached only when UploadedMainFile ends in ".exe".
                if (MSStoreType == "zip" || MSStoreType == "portable")
                {
                    lsInstallTasks.AppendLine("<addfolder path=\"%ProgramFiles%\\" + Manufacturer + "\\" + Product + "\" />");
                    foreach (string f in Directory.GetFiles(UploadedPath, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        lsInstallTasks.AppendLine("<copyfile source=\"" + Path.GetFileName(f) + "\" destination=\"" + defaultsoftwarefolder + "\\" + Path.GetFileName(f) + "\" overwrite=\"true\" />");
                    }
                    foreach (string f in Directory.GetDirectories(UploadedPath, "*", SearchOption.TopDirectoryOnly))
                    {
                        lsInstallTasks.AppendLine("<copyfolder source=\"" + Path.GetFileName(f) + "\" destination=\"" + defaultsoftwarefolder + "\\" + Path.GetFileName(f) + "\" overwrite=\"true\" />");
                    }
                    foreach (string f in Directory.GetFiles(UploadedPath, "*.exe", SearchOption.TopDirectoryOnly))
                    {
                        lsInstallTasks.AppendLine("<addshortcut path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + Path.GetFileNameWithoutExtension(f) + ".lnk\" destination=\"" + defaultsoftwarefolder + "\\" + Path.GetFileName(f) + "\" />");
                    }
                }
            }
            else if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                // The msiexec call runs only when no product with this code is installed, so an
                // existing installation is left as it is.
                lsInstallTasks.AppendLine("        <checkmsiinstallation package=\"" + UninstallKey.ToUpper() + "\">");
                lsInstallTasks.AppendLine("        <notexists>");
                // Before installing, a running process is ended for each public executable. The
                // name checked is the file name of its "path" column without the extension.
                foreach (object f in PublicExeTable.Rows)
                {
                    string s3a = Path.GetFileNameWithoutExtension(((DataRow)f)["path"].ToString());

                    lsInstallTasks.AppendLine("        <checkprocess name=\"" + s3a + "\" loop=\"false\">");
                    lsInstallTasks.AppendLine("           <killprocess name=\"" + s3a + "\" />");
                    lsInstallTasks.AppendLine("        </checkprocess>");
                }

                lsInstallTasks.AppendLine("   <msiexec>");
                lsInstallTasks.AppendLine("       <parameters>");
                lsInstallTasks.AppendLine("           <parameter>/i</parameter>");
                lsInstallTasks.AppendLine("           <parameter>\"" + Path.GetFileName(UploadedMainFile) + "\"</parameter>");
                // msiexec basic UI with the "!" and "-" modifiers, which hide the cancel button
                // and the final dialog.
                lsInstallTasks.AppendLine("           <parameter>/qb!-</parameter>");

                // The TRANSFORMS argument is written only if setup.mst already exists in
                // FinalZipPath when this runs. SaveToFile is what writes that file.
                if (File.Exists(FinalZipPath + "\\setup.mst"))
                {
                    lsInstallTasks.AppendLine("           <parameter>TRANSFORMS=\"setup.mst\"</parameter>");
                }

                // Verbose log under %systemroot%\debug\msipackages, named after the uppercase
                // product code.
                lsInstallTasks.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey.ToUpper() + ".log\"</parameter>");
                // Suppresses reboots and sets Restart Manager behaviour through the standard MSI
                // public properties that follow.
                lsInstallTasks.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
                lsInstallTasks.AppendLine("           <parameter>ALLUSERS=1</parameter>");
                lsInstallTasks.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
                lsInstallTasks.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
                lsInstallTasks.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
                lsInstallTasks.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                lsInstallTasks.AppendLine("       </parameters>");
                lsInstallTasks.AppendLine("   </msiexec>");
                lsInstallTasks.AppendLine("        </notexists>");
                lsInstallTasks.AppendLine("        </checkmsiinstallation>");
            }



            // For a generated key, an Uninstall registry entry is written with display name,
            // version and publisher. SystemComponent=1 keeps Windows from listing the entry among
            // installed programs.
            if (blnSystemComponent == true)
            {
                lsInstallTasks.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + "\" type=\"REG_SZ\" />");
                lsInstallTasks.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                lsInstallTasks.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                lsInstallTasks.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"GeneratedUninstallKeys\" value=\"%GeneratedUninstallKeys%\" type=\"REG_SZ\" />");
                lsInstallTasks.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            }




            //uninstall

            if (UploadedMainFile.ToString().ToLower().Contains(".msix") || UploadedMainFile.ToString().ToLower().Contains(".appx"))
            {
                // Store packages are removed by UninstallKey, passed as the package name.
                lsUninstallXml.AppendLine("<appinstaller action=\"uninstall\" name=\"" + UninstallKey + "\" />");
            }

            if (UploadedMainFile.ToString().ToLower().EndsWith(".exe"))
            {
                if (MSStoreType == "nullsoft" || (MSStoreType == "inno" || (MSStoreType == "exe" || MSStoreType == "burn")))
                {
                    // The uninstall method for installer executables is chosen in this order: by
                    // display name when MSStoreDisplayname is set, otherwise by product code
                    // unless the key is forced, otherwise a task that exits with code 0 and
                    // removes nothing.
                    if (MSStoreDisplayname != "")
                    {
                        lsUninstallXml.AppendLine("<removeexistingsoftware uninstalltype=\"displayname\" value=\"" + MSStoreDisplayname + "\" />");
                    }
                    else
                    {
                        if (UninstallKey != "" && ForceUninstallKey == "")
                        {
                            lsUninstallXml.AppendLine("<removeexistingsoftware uninstalltype=\"productcode\" value=\"" + UninstallKey + "\" />");
                        }
                        else
                        {
                            lsUninstallXml.AppendLine("<continue exitcode=\"0\" />");
                        }
                    }
                }

                if (MSStoreType == "zip" || MSStoreType == "portable")
                {
                    // Portable uninstall mirrors the install. It stops processes running from the
                    // install folder, removes the Start Menu shortcuts and deletes the folder.
                    lsUninstallXml.AppendLine("<killprocessbypath path=\"" + defaultsoftwarefolder + "\" />");
                    foreach (string f in Directory.GetFiles(UploadedPath, "*.exe", SearchOption.TopDirectoryOnly))
                    {
                        lsUninstallXml.AppendLine("<removeshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\" filename=\"" + Path.GetFileNameWithoutExtension(f) + ".lnk\" />");
                    }
                    lsUninstallXml.AppendLine("<removefolder path=\"" + defaultsoftwarefolder + "\" />");
                    // Then it removes the manufacturer folder if nothing else is left in it.
                    // Path.GetDirectoryName("%ProgramFiles%\Vendor\App") gives
                    // "%ProgramFiles%\Vendor".
                    lsUninstallXml.AppendLine("<checkfolder path=\"" + Path.GetDirectoryName(defaultsoftwarefolder) + "\" contentrequired=\"true\">");
                    lsUninstallXml.AppendLine("<notexists>");
                    lsUninstallXml.AppendLine("<removefolder path=\"" + Path.GetDirectoryName(defaultsoftwarefolder) + "\" />");
                    lsUninstallXml.AppendLine("</notexists>");
                    lsUninstallXml.AppendLine("</checkfolder>");
                }
            }
            else if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                // MSI uninstall runs only when the product code is installed. It ends the public
                // executables first, then calls msiexec /x with the same logging and reboot
                // properties as the install.
                lsUninstallXml.AppendLine("<checkmsiinstallation package=\"" + UninstallKey.ToUpper() + "\">");
                lsUninstallXml.AppendLine("   <exists>");
                foreach (object f in PublicExeTable.Rows)
                {
                    string s3a = Path.GetFileNameWithoutExtension(((DataRow)f)["path"].ToString());

                    
                    lsUninstallXml.AppendLine("        <checkprocess name=\"" + s3a + "\" loop=\"false\">");
                    lsUninstallXml.AppendLine("           <killprocess name=\"" + s3a + "\" />");
                    lsUninstallXml.AppendLine("        </checkprocess>");
                }
                lsUninstallXml.AppendLine("       <msiexec>");
                lsUninstallXml.AppendLine("           <parameters>");
                lsUninstallXml.AppendLine("               <parameter>/x</parameter>");
                lsUninstallXml.AppendLine("               <parameter>" + UninstallKey.ToUpper() + "</parameter>");
                lsUninstallXml.AppendLine("               <parameter>/qb!-</parameter>");
                lsUninstallXml.AppendLine("               <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey.ToUpper() + ".log\"</parameter>");
                lsUninstallXml.AppendLine("               <parameter>REBOOT=ReallySuppress</parameter>");
                lsUninstallXml.AppendLine("               <parameter>ROOTDRIVE=C:</parameter>");
                lsUninstallXml.AppendLine("               <parameter>MSIRMSHUTDOWN=2</parameter>");
                lsUninstallXml.AppendLine("               <parameter>MSIDISABLERMRESTART=1</parameter>");
                lsUninstallXml.AppendLine("               <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                lsUninstallXml.AppendLine("               </parameters>");
                lsUninstallXml.AppendLine("       </msiexec>");
                lsUninstallXml.AppendLine("   </exists>");
                lsUninstallXml.AppendLine("</checkmsiinstallation>");
            }


            // move regkey to uninstall
            if (blnSystemComponent == true)
            {
                // Removes the generated uninstall entry written during install, by product code
                // and then as a registry key.
                lsUninstallXml.AppendLine("<removeexistingsoftware uninstalltype=\"productcode\" value=\"" + UninstallKey + "\" />");
                lsUninstallXml.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            }


            // MSI repair uses /fvomus. It reinstalls files and recaches the package from source,
            // and rewrites machine and user registry entries and shortcuts. It runs only when the
            // product is installed.
            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                lsRepairXml.AppendLine("<checkmsiinstallation package=\"" + UninstallKey.ToUpper() + "\">");
                lsRepairXml.AppendLine("   <exists>");
                foreach (object f in PublicExeTable.Rows)
                {
                    string s3a = Path.GetFileNameWithoutExtension(((DataRow)f)["path"].ToString());

                    lsRepairXml.AppendLine("        <checkprocess name=\"" + s3a + "\" loop=\"false\">");
                    lsRepairXml.AppendLine("           <killprocess name=\"" + s3a + "\" />");
                    lsRepairXml.AppendLine("        </checkprocess>");
                }
                lsRepairXml.AppendLine("       <msiexec>");
                lsRepairXml.AppendLine("           <parameters>");
                lsRepairXml.AppendLine("               <parameter>/fvomus</parameter>");
                lsRepairXml.AppendLine("               <parameter>" + UninstallKey.ToUpper() + "</parameter>");
                lsRepairXml.AppendLine("               <parameter>/qb!-</parameter>");
                lsRepairXml.AppendLine("               <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey.ToUpper() + ".log\"</parameter>");
                lsRepairXml.AppendLine("               <parameter>REBOOT=ReallySuppress</parameter>");
                lsRepairXml.AppendLine("               <parameter>ROOTDRIVE=C:</parameter>");
                lsRepairXml.AppendLine("               <parameter>MSIRMSHUTDOWN=2</parameter>");
                lsRepairXml.AppendLine("               <parameter>MSIDISABLERMRESTART=1</parameter>");
                lsRepairXml.AppendLine("               <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                lsRepairXml.AppendLine("               </parameters>");
                lsRepairXml.AppendLine("       </msiexec>");
                lsRepairXml.AppendLine("   </exists>");
                lsRepairXml.AppendLine("</checkmsiinstallation>");
            }
            else
            {
                // Every other type repairs by running the full uninstall tasks and then the full
                // install tasks, in that order.
                lsRepairXml.Append(lsUninstallXml);
                lsRepairXml.Append(lsInstallTasks);
            }



            StringBuilder loDeployXml = new StringBuilder();
            loDeployXml.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            loDeployXml.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            loDeployXml.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            loDeployXml.AppendLine("<metadata>");
            loDeployXml.AppendLine(" <productname>" + Product + "</productname>");
            // productversion takes the inherited Version property, while releaseversion below
            // takes ReleaseName.
            loDeployXml.AppendLine(" <productversion>" + Version + "</productversion>");
            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                // The product code is uppercased for MSI packages so it matches the
                // checkmsiinstallation tasks, which use the uppercase form.
                loDeployXml.AppendLine(" <productcode>" + UninstallKey.ToUpper() + "</productcode>");
            }
            else
            {
                loDeployXml.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            }
            loDeployXml.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            loDeployXml.AppendLine(" <packager>fentatia</packager>");
            // The creation date is the local date at build time, in yyyy-MM-dd form.
            loDeployXml.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            loDeployXml.AppendLine(" <type>msstore</type>");
            loDeployXml.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            if (Languages != "")
            {
                loDeployXml.AppendLine("    <languages>" + Languages + "</languages>");
            }
            loDeployXml.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");


            // Portable packages report the computed install folder and main exe. The others report
            // MainInstallFolderx86, MainInstallFolderx64 and MainInstallExe, each only when it is
            // not empty.
            if (MSStoreType == "zip" || MSStoreType == "portable")
            {
                if (defaultsoftwarefolder != "")
                {
                    loDeployXml.AppendLine("    <maininstallfolderx86>" + defaultsoftwarefolder + "</maininstallfolderx86>");
                    loDeployXml.AppendLine("    <maininstallfolderx64>" + defaultsoftwarefolder + "</maininstallfolderx64>");

                    if (lsPortableMainExe != "")
                    {
                        loDeployXml.AppendLine("    <maininstallexe>" + lsPortableMainExe + "</maininstallexe>");
                    }
                }
            }
            else
            {
                if (MainInstallFolderx86 != "")
                {
                    loDeployXml.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
                }

                if (MainInstallFolderx64 != "")
                {
                    loDeployXml.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
                }

                if (MainInstallExe != "")
                {
                    loDeployXml.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
                }
            }

            loDeployXml.AppendLine("</metadata>");

            loDeployXml.AppendLine("  <install>");
            loDeployXml.AppendLine("    <tasks>");

            // These XML comments record the package identifier, installer type and main file name
            // in the generated tasks.
            loDeployXml.AppendLine("<!-- UploadParameter1 " + UploadParameter1 + " -->");
            loDeployXml.AppendLine("<!-- MSStoreType " + MSStoreType + " -->");
            loDeployXml.AppendLine("<!-- packageformat " + Path.GetFileName(UploadedMainFile) + " -->");

            loDeployXml.Append(lsInstallTasks.ToString());

            loDeployXml.AppendLine("    </tasks>");
            loDeployXml.AppendLine("  </install>");

            loDeployXml.AppendLine("  <uninstall>");
            loDeployXml.AppendLine("    <tasks>");

            loDeployXml.Append(lsUninstallXml.ToString());

            loDeployXml.AppendLine("    </tasks>");
            loDeployXml.AppendLine("  </uninstall>");

            loDeployXml.AppendLine("<repair>");
            loDeployXml.AppendLine("<tasks>");

            loDeployXml.Append(lsRepairXml.ToString());

            loDeployXml.AppendLine("</tasks>");
            loDeployXml.AppendLine("</repair>");

            // A configuration block is written only if at least one description language has text.
            // Descriptions pass through clsString.EncodeAsHTML, while the other values are
            // inserted into the XML as they are.
            bool lblsDescription = false;
            if (DescriptionDE != "" || DescriptionEN != "" || DescriptionFR != "" || DescriptionIT != "" || DescriptionES != "")
            {
                lblsDescription = true;
            }
            if (lblsDescription)
            {
                loDeployXml.AppendLine("<configuration>");

                if (DescriptionEN != "")
                {
                    loDeployXml.AppendLine("<config type=\"meta\" name=\"descriptionen\" value=\"" + clsString.EncodeAsHTML(DescriptionEN, true) + "\" />");
                }

                if (DescriptionDE != "")
                {
                    loDeployXml.AppendLine("<config type=\"meta\" name=\"descriptionde\" value=\"" + clsString.EncodeAsHTML(DescriptionDE, true) + "\" />");
                }

                if (DescriptionFR != "")
                {
                    loDeployXml.AppendLine("<config type=\"meta\" name=\"descriptionfr\" value=\"" + clsString.EncodeAsHTML(DescriptionFR, true) + "\" />");
                }

                if (DescriptionIT != "")
                {
                    loDeployXml.AppendLine("<config type=\"meta\" name=\"descriptionit\" value=\"" + clsString.EncodeAsHTML(DescriptionIT, true) + "\" />");
                }

                if (DescriptionES != "")
                {
                    loDeployXml.AppendLine("<config type=\"meta\" name=\"descriptiones\" value=\"" + clsString.EncodeAsHTML(DescriptionES, true) + "\" />");
                }

                loDeployXml.AppendLine("</configuration>");
            }

            loDeployXml.AppendLine("</deploy>");
            clsNextFastPackage.writeToLogFile(loDeployXml.ToString(), false);
            try
            {
                // Deploy is replaced before parsing. If LoadXml throws, Deploy is left as an empty
                // document and only the error message is logged.
                Deploy = new XmlDocument();
                Deploy.LoadXml(loDeployXml.ToString());
            }
            catch (Exception ex)
            {
                clsNextFastPackage.writeToLogFile("error: " + ex.Message, false);
            }
        }


        /// <summary>
        /// Empties FinalPath. For msi or wix packages, it re-reads the MSI database of
        /// UploadedMainFile and queues MSI edit steps. It then asks clsNextFastPackageInstaller to
        /// write them as setup.mst in FinalZipPath, the file CreateDeployXML checks for when adding
        /// the TRANSFORMS argument.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParamterTable)
        {
            try
            {
                // The recursive delete removes everything previously under FinalPath. A delete
                // failure is swallowed and the folder is recreated or kept.
                Directory.Delete(FinalPath, true);
            }
            catch
            {
            }
            {
                try
                {
                    Directory.CreateDirectory(FinalPath);
                }
                catch
                {
                }
            }

            if (MSStoreType == "msi" || MSStoreType == "wix")
            {
                clsNextFastPackage.writeToLogFile("this is msi", false);
                clsNextFastPackage.writeToLogFile("uploadedmainfile is " + UploadedMainFile, false);
                clsNextFastPackageInstaller loInstaller = new clsNextFastPackageInstaller();
                loInstaller.UploadedMainFile = UploadedMainFile;
                loInstaller.MSIFileName = UploadedMainFile;


                DataTable propertyTable = loInstaller.LoadMSITable("Property");
                DataTable componentTable = loInstaller.LoadMSITable("Component");
                DataTable registryTable = loInstaller.LoadMSITable("Registry");
                DataTable progIdTable = loInstaller.LoadMSITable("ProgId");
                DataTable classTable = loInstaller.LoadMSITable("Class");
                DataTable shortcutTable = loInstaller.LoadMSITable("Shortcut");
                DataTable directoryTable = loInstaller.LoadMSITable("Directory");
                DataTable fileTable = loInstaller.LoadMSITable("File");
                DataTable featureTable = loInstaller.LoadMSITable("Feature");
                DataTable customActionTable = loInstaller.LoadMSITable("CustomAction");
                DataTable launchConditionTable = loInstaller.LoadMSITable("LaunchCondition");
                DataTable summaryTable = loInstaller.LoadMSITable("Summary");

                // UninstallKey and PublicExeTable are refreshed from the MSI read at save time,
                // with the same last-row-wins and keep-on-failure rules as in
                // ReadAllMetaDataFromOnline.
                foreach (DataRow dr3 in propertyTable.Select("[Property]='ProductCode'"))
                {
                    UninstallKey = dr3["Value"].ToString();
                }

                try
                {
                    PublicExeTable = loInstaller.GetPublicExe(fileTable, componentTable, directoryTable, propertyTable, customActionTable, featureTable, Architecture.ToString());
                }
                catch
                {
                }

                {
                    {
                        // Each msistep row carries an MSI SQL statement in parameter0. This one
                        // deletes every launch condition, so install-time condition checks are
                        // dropped from the transform.
                        DataRow drFastWrapperParameterTable = loInstaller.FastWrapperParameterTable.NewRow();
                        drFastWrapperParameterTable["type"] = "msistep";
                        drFastWrapperParameterTable["name"] = "99";
                        drFastWrapperParameterTable["parameter0"] = "DELETE FROM `LaunchCondition`";
                        drFastWrapperParameterTable["parameter1"] = "";
                        loInstaller.FastWrapperParameterTable.Rows.Add(drFastWrapperParameterTable);
                    }

                    {
                        // Deletes shortcuts placed in DesktopFolder.
                        DataRow drFastWrapperParameterTable = loInstaller.FastWrapperParameterTable.NewRow();
                        drFastWrapperParameterTable["type"] = "msistep";
                        drFastWrapperParameterTable["name"] = "99";
                        drFastWrapperParameterTable["parameter0"] = "DELETE FROM `Shortcut` WHERE `Directory_`='DesktopFolder'";
                        drFastWrapperParameterTable["parameter1"] = "";
                        loInstaller.FastWrapperParameterTable.Rows.Add(drFastWrapperParameterTable);
                    }

                    // Also deletes each shortcut whose Target mentions msiexec, matched by its
                    // name.
                    foreach (DataRow item in shortcutTable.Select("Target like '%msiexec%'"))
                    {
                        DataRow drFastWrapperParameterTable = loInstaller.FastWrapperParameterTable.NewRow();
                        drFastWrapperParameterTable["type"] = "msistep";
                        drFastWrapperParameterTable["name"] = "99";
                        drFastWrapperParameterTable["parameter0"] = "DELETE FROM `Shortcut` WHERE `Name`='" + item["name"].ToString() + "'";
                        drFastWrapperParameterTable["parameter1"] = "";
                        loInstaller.FastWrapperParameterTable.Rows.Add(drFastWrapperParameterTable);
                    }

                    
                    clsNextFastPackage.writeToLogFile("finalzippath is " + FinalZipPath, false);
                    loInstaller.FinalZipPath = FinalZipPath;
                    // Writes the transform under the fixed name setup.mst, which the install tasks
                    // in CreateDeployXML reference.
                    loInstaller.SaveToFile(FinalZipPath + "\\setup.mst", loParamterTable);
                }
            }

            // Returns true whenever execution reaches this point. Failures in the folder steps are
            // swallowed earlier.
            return true;
        }
    }
}

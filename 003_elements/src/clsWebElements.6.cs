/*
 * Collects the image files in one client's fastwrapper folder and renders them as a thumbnail
 * picker, and separately gathers and renders download links for a software family.
 * fastWrapperGetDataImages scans the image folder into a DataTable with dimensions, a source label
 * and an order rank. fastWrapperGetHTMLImages sorts that table by the order and resolutionsize
 * columns and lays it out eight cells per row. fastWrapperGetHTMLFamilyDescription gathers typed
 * URLs from Microsoft Store, winget and family or meta tables into one table, drops duplicates,
 * and returns them as an HTML link table, passing manufacturer and product back through ref
 * parameters.
 */
using WelraNex;
using Newtonsoft.Json;
using OffregLib;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Remoting.Contexts;
using System.Web;
using System.Web.UI;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Net.NetworkInformation;
namespace elements
{
    public partial class clsWebElements
    {
        #region FastWrapper Functions

        /// <summary>
        /// Builds one row per usable image in the client's fastwrapper image folder under the
        /// server map path. If the folder is missing, the result is an empty table with the full
        /// column set. Rows are filled in three passes: scan and decode, then source overrides with
        /// resolution, then order ranking.
        /// </summary>
        public static DataTable fastWrapperGetDataImages(string lsClientId, string lsFastWrapperId, string lsServerMapPath)
        {
            writeToLogFile("fastwrappergetdataimages", ClueLogLevel._2_INFO);

            // The resolutionsize column stays unset during the scan and is filled in the second
            // pass from width times height.
            DataTable loDT = new DataTable();
            loDT.Columns.Add("filename", typeof(string));
            loDT.Columns.Add("width", typeof(long));
            loDT.Columns.Add("height", typeof(long));
            loDT.Columns.Add("order", typeof(int));
            loDT.Columns.Add("type", typeof(string));
            loDT.Columns.Add("filesize", typeof(string));
            loDT.Columns.Add("resolutionsize", typeof(long));
            loDT.Columns.Add("source", typeof(string));

            writeToLogFile("fastwrappergetdataimages " + lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\image", ClueLogLevel._2_INFO);


            if (Directory.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\image"))
            {
                foreach (string lsFile in Directory.GetFiles(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\image", "*.*"))
                {
                    // GetExtension includes the dot, so a length over 2 needs at least two
                    // characters after it; files with no extension or a one-letter one such as
                    // ".c" are skipped.
                    if (Path.GetExtension(lsFile).Length > 2)
                    {
                        // SVGs are not decoded. The 9000x9000 placeholder sorts them as the
                        // largest images, and order 500 puts them ahead of the raster default of
                        // 1000.
                        if (lsFile.ToLower().EndsWith(".svg"))
                        {
                            DataRow loNewRow = loDT.NewRow();
                            loNewRow["filename"] = lsFile;
                            loNewRow["width"] = 9000;
                            loNewRow["height"] = 9000;
                            loNewRow["order"] = 500;
                            loNewRow["type"] = "svg";
                            loNewRow["source"] = "internet";

                            // Preset to 0 so a failing FileInfo call leaves a value; on success
                            // the byte count is stored as a string.
                            loNewRow["filesize"] = 0;
                            try
                            {
                                loNewRow["filesize"] = new FileInfo(lsFile).Length.ToString(); ;
                            }
                            catch { }

                            loDT.Rows.Add(loNewRow);

                        }
                        else
                        {
                            int iWidth = 0;
                            int iHeight = 0;

                            // Any decode or open failure leaves iWidth at 0, and the check below
                            // then drops the file, so unreadable or non-image files never reach
                            // the table.
                            try
                            {
                                using (Stream loNewStream = File.Open(lsFile, FileMode.Open))
                                {
                                    Bitmap picture = new Bitmap(Image.FromStream(loNewStream));
                                    iWidth = picture.Width;
                                    iHeight = picture.Height;
                                }
                            }
                            catch { }

                            // Names containing "deliveries_setup" in any case are left out even
                            // when they decode.
                            if (iWidth > 0 && !lsFile.ToLower().Contains("deliveries_setup"))
                            {
                                DataRow loNewRow = loDT.NewRow();
                                loNewRow["filename"] = lsFile;
                                loNewRow["width"] = iWidth;
                                loNewRow["height"] = iHeight;
                                loNewRow["order"] = 1000;
                                // Extension without its dot and with its case kept, so "x.PNG"
                                // gives "PNG" and ".ICO" gives "ICO", which does not match the
                                // lowercase "ico" test below.
                                loNewRow["type"] = Path.GetExtension(lsFile).Replace(".", "");
                                loNewRow["source"] = "internet";
                                if (loNewRow["type"].ToString() == "ico")
                                {
                                    loNewRow["source"] = "package";
                                }
                                // This test is case-sensitive and needs a backslash before
                                // "extracted_", so it matches the start of a folder or file name
                                // in the path.
                                if (lsFile.Contains("\\extracted_"))
                                {
                                    loNewRow["source"] = "package";
                                }

                                loNewRow["filesize"] = 0;
                                try
                                {
                                    loNewRow["filesize"] = new FileInfo(lsFile).Length.ToString(); ;
                                }
                                catch { }
                                loDT.Rows.Add(loNewRow);
                            }
                        }
                    }
                }
            }
            // Later tests overwrite earlier ones, so a path matching both "\ai_" and "\_solution"
            // ends up with source "root". Resolution example: 256x256 gives 65536, and an SVG
            // gives 81,000,000.
            foreach (DataRow loRow in loDT.Rows)
            {
                if (loRow["filename"].ToString().Contains("\\ai_"))
                {
                    loRow["source"] = "ai";
                }
                if (loRow["filename"].ToString().Contains("\\_solution"))
                {
                    loRow["source"] = "root";
                }

                loRow["resolutionsize"] = 0;
                try
                {
                    loRow["resolutionsize"] = (Convert.ToInt64(loRow["width"]) * Convert.ToInt64(loRow["height"]));
                }
                catch { }
            }

            // Assigns the sort rank, where lower values come first in fastWrapperGetHTMLImages.
            // Each test can overwrite the one before it, so the last match wins. Trace:
            // "\ai_x_logo.png" at 64 px high gets 10, then 20 from "_logo", and ends at 20. A
            // 16x16 .ico gets 50, then 1200 from the height rule.
            foreach (DataRow loRow in loDT.Rows)
            {
                if (loRow["source"].ToString() == "ai")
                {
                    loRow["order"] = 10;
                }
                if (loRow["filename"].ToString().ToLower().Contains("_solution"))
                {
                    loRow["order"] = 15;
                }


                if (loRow["filename"].ToString().ToLower().Contains("_logo"))
                {
                    loRow["order"] = 20;
                }

                if (loRow["filename"].ToString().ToLower().Contains("_logo"))
                {
                    loRow["order"] = 20;
                }

                if (loRow["filename"].ToString().ToLower().Contains("_msstore"))
                {
                    loRow["order"] = 20;
                }

                // This test reads the source as it stands at this point, so a "\macos_" file
                // handled just below is ranked 40, not 50, even though its source becomes
                // "package".
                if (loRow["source"].ToString() == "package")
                {
                    loRow["order"] = 50;
                }

                if (loRow["filename"].ToString().Contains("\\macos_"))
                {
                    loRow["source"] = "package";
                    loRow["order"] = 40;
                }

                try
                {
                    // Runs last, so any image 32 px high or smaller goes to the end whatever rank
                    // it had. SVGs carry height 9000 and are never affected.
                    if (Convert.ToInt32(loRow["height"]) <= 32)
                    {
                        loRow["order"] = 1200;
                    }
                }
                catch { }

            }
            writeToLogFile("fastwrappergetdataimages exit " + loDT.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return loDT;
        }

        /// <summary>
        /// Lays out a table of 60 px thumbnails sorted by order ascending, then by resolutionsize
        /// descending, eight cells per row. An AI button cell follows the images, and transparent
        /// spacer cells fill the row when everything fits on one line.
        /// </summary>
        public static string fastWrapperGetHTMLImages(DataTable loImageTable, string lsSelectedFile, string lsClientId, string lsFastWrapperId, string lsServerMapPath)
        {
            // iCol is the position within the current row, iRow counts closed rows, and iRes
            // counts every cell written, including the AI button.
            int iRow = 0;
            int iCol = 0;
            int iRes = 0;

            string lsHTML = "";
            lsHTML += "<table style='width: 100%'>";

            if (loImageTable.Rows.Count > 0)
            {
                // The empty filter selects all rows, and the sort string follows the ranks
                // assigned by fastWrapperGetDataImages.
                foreach (DataRow loImageRow in loImageTable.Select("","order asc, resolutionsize desc"))
                {
                    if (iCol == 0)
                    {
                        lsHTML += "<tr>";
                    }

                    String lssel = " border: 3px solid rgb(205,249,204);";
                    // The match is a case-insensitive substring test, so "logo.png" also
                    // highlights "app_logo.png". An empty lsSelectedFile matches every row.
                    if (loImageRow["filename"].ToString().ToLower().Contains(lsSelectedFile.ToLower()))
                    {
                        lssel = " border: 3px solid rgb(4,149,0);";
                    }

                    // SVG rows show "(vector)" in place of the 9000x9000 placeholder dimensions.
                    string lsWidthXHeight = loImageRow["width"].ToString() + "x" + loImageRow["height"].ToString();
                    if (loImageRow["type"].ToString() == "svg")
                    {
                        lsWidthXHeight = "(vector)";
                    }

                    // Each attribute value is HTML-encoded. The src is a web path that mirrors the
                    // disk folder, and value holds only the bare file name.
                    lsHTML += "<td class='iconimage'><img class='theiconimage' title='" + HttpUtility.HtmlEncode(lsWidthXHeight) + "' onclick='iconimageclick(event)' " +
                        "iconimagedimensions='" + HttpUtility.HtmlEncode(lsWidthXHeight) + "' " +
                        "iconimagetype='" + HttpUtility.HtmlEncode(loImageRow["type"].ToString()) + "' " +
                        "iconimageorder='" + HttpUtility.HtmlEncode(loImageRow["order"].ToString()) + "' " +
                        "iconimagefilesize='" + HttpUtility.HtmlEncode(loImageRow["filesize"].ToString()) + "' " +
                        "iconimagesource='" + HttpUtility.HtmlEncode(loImageRow["source"].ToString()) + "'  " +
                        "value='" + HttpUtility.HtmlEncode(Path.GetFileName(loImageRow["filename"].ToString())) + "' src='/fragments2/FentatiaData/clients/" + HttpUtility.HtmlEncode(lsClientId) + "/fastwrapper/" + HttpUtility.HtmlEncode(lsFastWrapperId) + "/image/" + HttpUtility.HtmlEncode(Path.GetFileName(loImageRow["filename"].ToString())) + "'   " +
                        "style='width: 60px; height: 60px; padding: 8px; " + lssel + "' ></td>";
                    iCol++;
                    // After the eighth cell the row is closed and iCol starts again at 0.
                    if (iCol > 7)
                    {
                        lsHTML += "</tr>";
                        iCol = 0;
                        iRow++;
                    }
                    iRes++;
                }
            }

            // The AI button cell is appended after all images, even when the table is empty, and
            // counts as a normal cell in the wrapping logic.
            lsHTML += "<td class='iconimage'><div class='divButton' style='width: 60px; padding: 4px; margin-left: 12px;' onclick='generateaiimage(event)'>AI</div></td>";
            iCol++;
            if (iCol > 7)
            {
                lsHTML += "</tr>";
                iCol = 0;
                iRow++;
            }
            iRes++;



            // Padding applies only when no row was closed. Trace: 3 images plus AI gives iRes 4,
            // so spacers are added for i = 4 to 7. With 7 images, the AI cell closes the row, iRow
            // becomes 1, and no spacers are added.
            if (iRes < 8 && iRow == 0)
            {
                for (int i = iRes; i < 8; i++)
                {
                    lsHTML += "<td class='iconimage'><img src='/fragments2/content/images/transparent.png' style='width: 60px; height: 60px; padding: 10px;' /></td>";
                }


            }

            lsHTML += "</table>";

            return lsHTML;
        }


        /// <summary>
        /// Gathers (type, url) pairs for one family from Microsoft Store data, winget data and the
        /// family and meta tables, and returns an HTML list of unique links. lsManufacturer and
        /// lsProduct are overwritten only when a store or winget row is found.
        /// </summary>
        public static string fastWrapperGetHTMLFamilyDescription(DataTable loFamilyTable, DataTable loFamilyMetaTable, DataTable loPublicVersionTable, string lsFamilyId, string lsReplaceReleaseName, ref string lsManufacturer, ref string lsProduct, ref string lsVersion, string lsTargetType, string lsMapPath)
        {

            string lsHTML = "";
            writeToLogFile("fastWrapperGetHTMLFamilyDescription " + lsFamilyId, ClueLogLevel._2_INFO);
            writeToLogFile("fastWrapperGetHTMLFamilyDescription " + lsTargetType, ClueLogLevel._2_INFO);
            writeToLogFile("fastWrapperGetHTMLFamilyDescription fam " + loFamilyTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            writeToLogFile("fastWrapperGetHTMLFamilyDescription meta " + loFamilyMetaTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Holds every candidate link. Empty and repeated URLs are removed only at the end.
            DataTable loDT = new DataTable();
            loDT.Columns.Add("type", typeof(string));
            loDT.Columns.Add("url", typeof(string));

            writeToLogFile("replacereleasename = " + lsReplaceReleaseName, ClueLogLevel._2_INFO);

            // An empty release name is filled from the public version table's build column. If
            // several rows match, the last one wins. The value replaces %replacereleasename% in
            // download URLs further down.
            if (lsReplaceReleaseName == "")
            {
                foreach (DataRow loPublicVersionRow in loPublicVersionTable.Select("familyid='" + lsFamilyId + "'"))
                {
                    lsReplaceReleaseName = loPublicVersionRow["build"].ToString();
                }
            }

            writeToLogFile("now replacereleasename = " + lsReplaceReleaseName, ClueLogLevel._2_INFO);

            foreach (DataRow loFamilyRow in loFamilyTable.Rows)
            {

                // This logs every column of every row in the family table, not only the row for
                // lsFamilyId.
                foreach (DataColumn loColumn in loFamilyTable.Columns)
                {
                    writeToLogFile("fastwrappergethtmlfamilydescription fam: " + loColumn.ColumnName + "=" + loFamilyRow[loColumn.ColumnName].ToString(), ClueLogLevel._2_INFO);

                }
            }

            string lswinget = "";
            // A "winget." family id yields the package identifier, e.g. "winget.Foo.Bar" gives
            // "Foo.Bar". A meta row named wingeturl then replaces it, with the last row winning.
            // This lookup has no familyid filter.
            if (lsFamilyId.StartsWith("winget."))
            {
                lswinget = lsFamilyId.Substring("winget.".Length);

            }

            writeToLogFile("familymetatable is " + loFamilyMetaTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            foreach (DataRow loMetaRow in loFamilyMetaTable.Select("name='wingeturl'"))
            {
                lswinget = loMetaRow["value"].ToString();
            }

            string lsmsstore = "";
            // Same prefix stripping for Microsoft Store ids, e.g. "msstore.ABC" gives "ABC".
            if (lsFamilyId.StartsWith("msstore."))
            {
                lsmsstore = lsFamilyId.Substring("msstore.".Length);
            }

            writeToLogFile("fastWrapperGetHTMLFamilyDescription: winget is lswinget " + lswinget, ClueLogLevel._2_INFO);

            DataTable loWingetTable = new DataTable();
            DataTable loMSStoreTable = new DataTable();
            if (lsmsstore != "")
            {
                // Only the first row matching the package identifier is used, because of the break
                // below. Manufacturer and product are taken from it as stored, without flattening.
                DataRow[] loMSStoreRows = solutionGetDataMSStoreFile(lsMapPath, ref loFamilyMetaTable).Select("packageidentifier='" + lsmsstore + "'");

                for (int i = 0;i < loMSStoreRows.Length;i++)
                {
                    DataRow loMSRow = loMSStoreRows[i];
                    lsHTML += "Download for " + loMSRow["packageidentifier"].ToString() + "<br />";
                    lsHTML += "<table style='width: 100%'>";
                    // The try blocks absorb a missing column, so a row without publisher or
                    // packagename still produces its table.
                    try
                    {
                        if (loMSRow["publisher"].ToString() != "")
                        {
                            lsHTML += "<tr><td>Manufacturer</td><td>" + loMSRow["publisher"].ToString() + "</td><tr>";
                        }
                    }
                    catch { }
                    try
                    {
                        if (loMSRow["packagename"].ToString() != "")
                        {
                            lsHTML += "<tr><td>Product</td><td>" + loMSRow["packagename"].ToString() + "</td><tr>";
                        }
                    }
                    catch { }
                    try
                    {
                        if (loMSRow["packageformat"].ToString() != "")
                        {
                            lsHTML += "<tr><td>Format</td><td>" + loMSRow["packageformat"].ToString() + "</td><tr>";
                        }
                    }
                    catch { }
                    lsHTML += "</table>";

                    lsManufacturer = loMSRow["publisher"].ToString();
                    lsProduct = loMSRow["packagename"].ToString();

                    DataRow loNextRow = loDT.NewRow();
                    loNextRow["type"] = "msstore";
                    loNextRow["url"] = "https://apps.microsoft.com/detail/" + lsmsstore;
                    loDT.Rows.Add(loNextRow);

                    break;
                }
            }

            // Only the highest version is used. Rows are sorted by calculatedversion descending,
            // and the loop breaks after the first row, even when it throws.
            if (lswinget != "")
            {
                loWingetTable = solutionGetDataWingetFile(lsMapPath, ref loFamilyMetaTable, false);

                writeToLogFile("looking for " + lswinget, ClueLogLevel._2_INFO);
                writeToLogFile("wingettable has " + loWingetTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                try
                {
                    DataRow[] loWingetRows = loWingetTable.Select("packageidentifier='" + lswinget + "'",
                        "calculatedversion desc");

                    for (int i = 0; i < loWingetRows.Length; i++)
                    {

                        DataRow loMSRow = loWingetRows[i];

                        try
                        {
                            writeToLogFile("found " + loMSRow["packageidentifier"].ToString(), ClueLogLevel._2_INFO);

                            try
                            {
                                if (loMSRow["installerurlx86"].ToString() != "")
                                {
                                    DataRow loNextRow = loDT.NewRow();
                                    loNextRow["type"] = "x86";
                                    loNextRow["url"] = loMSRow["installerurlx86"].ToString();
                                    loDT.Rows.Add(loNextRow);
                                }
                            }
                            catch { };

                            try
                            {
                                if (loMSRow["installerurlx64"].ToString() != "")
                                {
                                    DataRow loNextRow = loDT.NewRow();
                                    loNextRow["type"] = "x64";
                                    loNextRow["url"] = loMSRow["installerurlx64"].ToString();
                                    loDT.Rows.Add(loNextRow);
                                }
                            }
                            catch { };

                            // Unlike the store branch, these values pass through the clsString
                            // flattening helpers before going back to the caller.
                            lsManufacturer = clsString.FlattenManufacturer(loMSRow["publisher"].ToString());
                            lsProduct = clsString.FlattenProduct(loMSRow["packagename"].ToString());

                            try
                            {
                                DataSet loWingetXML = new DataSet();
                                // Reads content\winget.xml and adds each installer whose parent
                                // equals the chosen row's id and whose URL is not already listed,
                                // labelled by its Architecture value. A failure here is only
                                // logged, and the x86 and x64 rows added above remain.
                                loWingetXML.ReadXml(lsMapPath + "\\content\\winget.xml");

                                writeToLogFile("installer table has " + loWingetXML.Tables["installer"].Rows.Count.ToString(), ClueLogLevel._2_INFO);

                                foreach (DataRow loInstallerRow in loWingetXML.Tables["installer"].Rows)
                                {
                                    if (loInstallerRow["parent"].ToString() == loMSRow["id"].ToString() &&
                                        loDT.Select("url='" + loInstallerRow["installerurl"].ToString() + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loDT.NewRow();
                                        loNewRow["type"] = loInstallerRow["Architecture"].ToString();
                                        loNewRow["url"] = loInstallerRow["InstallerUrl"].ToString();
                                        loDT.Rows.Add(loNewRow);



                                    }

                                }
                            }
                            catch (Exception exxxx)
                            {
                                writeToLogFile("error " + exxxx.Message, ClueLogLevel._2_INFO);
                            }

                            break;

                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: ex " + ex.Message, ClueLogLevel._2_INFO);
                            break;
                        }
                    }
                }
                catch (Exception err)
                {
                    writeToLogFile("errororororor " + err.Message, ClueLogLevel._2_INFO);
                }


            }
            // Runs for every family that is not a winget id, including "msstore." ids, so those
            // get links from both sources.
            if (!lsFamilyId.StartsWith("winget."))
            {
                string lswingeturl = "";

                // Unlike the earlier wingeturl lookup, this one is limited to lsFamilyId. The last
                // matching row wins.
                foreach (DataRow loMetaRow in loFamilyMetaTable.Select("familyid='" + lsFamilyId + "' and [name]='wingeturl'"))
                {
                    lswingeturl = loMetaRow["value"].ToString();

                }


                foreach (DataRow loFamilyRow in loFamilyTable.Select("id='" + lsFamilyId + "'"))
                {
                    // The manual link falls back to filehippourl; the try covers tables without
                    // that column.
                    string lsManualUrl = loFamilyRow["DownloadURL"].ToString();
                    if (lsManualUrl == "")
                    {
                        try
                        {
                            lsManualUrl = loFamilyRow["filehippourl"].ToString();
                        }
                        catch { }
                    }

                    // The placeholder is replaced by the release name, e.g.
                    // "app-%replacereleasename%.exe" with build "1.2" gives "app-1.2.exe".
                    string lsx86Url = loFamilyRow["directdownloadurl"].ToString().Replace("%replacereleasename%", lsReplaceReleaseName);
                    string lsx64Url = loFamilyRow["directdownloadurlx64"].ToString().Replace("%replacereleasename%", lsReplaceReleaseName);
                    string lsx86virtualUrl = "";
                    string lsx64virtualUrl = "";

                    // These virtual URLs and the macOS URL below come from meta rows with no
                    // familyid filter. The last row of each name wins.
                    foreach (DataRow loMetaRow in loFamilyMetaTable.Select("name='virtualdirectdownloadurl'"))
                    {
                        lsx86virtualUrl = loMetaRow["value"].ToString().Replace("%replacereleasename%", lsReplaceReleaseName);

                    }
                    foreach (DataRow loMetaRow in loFamilyMetaTable.Select("name='virtualdirectdownloadurlx64'"))
                    {
                        lsx64virtualUrl = loMetaRow["value"].ToString().Replace("%replacereleasename%", lsReplaceReleaseName);

                    }


                    string lsMacOS = "";

                    try
                    {
                        foreach (DataRow loMetaRow in loFamilyMetaTable.Select("name='macosdirectdownloadurl'"))
                        {
                            lsMacOS = loMetaRow["value"].ToString();
                        }
                    }
                    catch { }


                    lsHTML += "<table style='width: 100%'>";

                    if (lsManualUrl != "")
                    {
                        DataRow loNewRow = loDT.NewRow();
                        loNewRow["type"] = "manual";
                        loNewRow["url"] = lsManualUrl;
                        loDT.Rows.Add(loNewRow);
                    }

                    // For targets other than macos an x86 row is added even when its URL is empty.
                    // Empty URLs are dropped during the uniqueness pass below.
                    if (lsTargetType != "macos")
                    {

                        DataRow loNewRow = loDT.NewRow();
                        loNewRow["type"] = "x86";
                        loNewRow["url"] = lsx86Url;
                        loDT.Rows.Add(loNewRow);

                        if (lsx64Url != "")
                        {
                            loNewRow = loDT.NewRow();
                            loNewRow["type"] = "x64";
                            loNewRow["url"] = lsx64Url;
                            loDT.Rows.Add(loNewRow);
                        }
                    }
                    // Virtual-package URLs are offered only for msix and appv targets.
                    if (lsTargetType == "msix" || lsTargetType == "appv")
                    {
                        if (lsx86virtualUrl != "")
                        {
                            DataRow loNewRow = loDT.NewRow();
                            loNewRow["type"] = "x86 virt";
                            loNewRow["url"] = lsx86virtualUrl;
                            loDT.Rows.Add(loNewRow);
                        }

                        if (lsx64virtualUrl != "")
                        {
                            DataRow loNewRow = loDT.NewRow();
                            loNewRow["type"] = "x64 virt";
                            loNewRow["url"] = lsx64virtualUrl;
                            loDT.Rows.Add(loNewRow);
                        }
                    }

                    if (lsTargetType == "macos" && lsMacOS != "")
                    {
                        DataRow loNewRow = loDT.NewRow();
                        loNewRow["type"] = "macos";
                        loNewRow["url"] = lsMacOS;
                        loDT.Rows.Add(loNewRow);
                    }


                    writeToLogFile("wingeturl is " + lswingeturl, ClueLogLevel._2_INFO);

                    // At most one URL is added from this lookup: the first matching winget row is
                    // used, and x64 is preferred, then x86, then a generic installerurl labelled
                    // "?".
                    if (lswingeturl != "")
                    {
                        try
                        {
                            string lsinstallerurl = "";
                            loWingetTable = solutionGetDataWingetFile(lsMapPath, ref loFamilyMetaTable, false);

                            writeToLogFile("wingeturltable " + loWingetTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                            foreach (DataRow loWingetRow in loWingetTable.Select("packageidentifier='" + lswingeturl + "'"))
                            {
                                writeToLogFile("found packageidentifier: " + lswingeturl, ClueLogLevel._2_INFO);

                                try
                                {
                                    lsinstallerurl = loWingetRow["installerurlx64"].ToString();
                                    if (lsinstallerurl != "")
                                    {

                                        DataRow loNewRow = loDT.NewRow();
                                        loNewRow["type"] = "x64";
                                        loNewRow["url"] = loWingetRow["installerurlx64"].ToString();
                                        loDT.Rows.Add(loNewRow);
                                    }
                                }
                                catch { }

                                if (lsinstallerurl == "")
                                {
                                    try
                                    {
                                        lsinstallerurl = loWingetRow["installerurlx86"].ToString();
                                        if (lsinstallerurl != "")
                                        {

                                            DataRow loNewRow = loDT.NewRow();
                                            loNewRow["type"] = "x86";
                                            loNewRow["url"] = loWingetRow["installerurlx86"].ToString();
                                            loDT.Rows.Add(loNewRow);
                                        }
                                    }
                                    catch { }
                                }

                                if (lsinstallerurl == "")
                                {
                                    try
                                    {
                                        lsinstallerurl = loWingetRow["installerurl"].ToString();
                                        if (lsinstallerurl != "")
                                        {

                                            DataRow loNewRow = loDT.NewRow();
                                            loNewRow["type"] = "?";
                                            loNewRow["url"] = loWingetRow["installerurl"].ToString();
                                            loDT.Rows.Add(loNewRow);
                                        }
                                    }
                                    catch { }
                                }




                                writeToLogFile("lsinstallerurl is [" + lsinstallerurl + "]", ClueLogLevel._2_INFO);

                                break;
                            }

                        }
                        catch { }


                    }


                    if (loFamilyRow["GetSourceDescription"].ToString() != "")
                    {
                        // &lt;, &gt; and &sol; are turned back into characters, so stored markup
                        // renders as real HTML.
                        lsHTML += "<tr><td>Description<br />" + loFamilyRow["GetSourceDescription"].ToString().Replace("&lt;", "<").Replace("&gt;", ">").Replace("&sol;", "/") + " </td><tr>";
                    }
                    if (lsTargetType == "msix" || lsTargetType == "appv")
                    {

                        string lsvirtualdescription = "";
                        foreach (DataRow loMetaRow in loFamilyMetaTable.Select("name='virtualsourcedescription'"))
                        {
                            lsvirtualdescription = loMetaRow["value"].ToString();

                        }

                        if (lsvirtualdescription != "")
                        {
                            lsHTML += "<tr><td>" + lsvirtualdescription.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&sol;", "/") + " </td><tr>";
                        }

                        string lsvirtualIssue = "";
                        foreach (DataRow loMetaRow in loFamilyMetaTable.Select("name='issuevirtual'"))
                        {
                            lsvirtualIssue = loMetaRow["value"].ToString();

                        }

                        if (lsvirtualIssue != "")
                        {
                            lsHTML += "<tr><td>" + lsvirtualIssue.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&sol;", "/") + " </td><tr>";
                        }

                    }


                    lsHTML += "</table>";


                }

            }

            // Output is rebuilt from scratch here, so of everything gathered above only the links
            // in loDT reach the caller.
            lsHTML = "";
            // Clone copies only the schema. The first row with a given URL keeps its type label,
            // and later rows with the same URL are skipped; e.g. an x64 link found in both winget
            // and the family row is listed once.
            DataTable loUniqueDT = loDT.Clone();
            foreach (DataRow loDTRow in loDT.Rows)
            {
                if (loUniqueDT.Select("url='" + loDTRow["url"].ToString() + "'").Length == 0)
                {
                    if (loDTRow["url"].ToString() != "")
                    {
                        DataRow loNewRow = loUniqueDT.NewRow();
                        foreach (DataColumn loColumn in loUniqueDT.Columns)
                        {
                            loNewRow[loColumn.ColumnName] = loDTRow[loColumn.ColumnName];
                        }
                        loUniqueDT.Rows.Add(loNewRow);
                    }
                }
            }



            lsHTML += HttpUtility.HtmlEncode(lsFamilyId) + "<br />";
            lsHTML += "<table style='width: 100%; padding: 10px;'>";
            // The sort is by the type label alone, so links appear grouped by label in
            // alphabetical order.
            foreach (DataRow loNewRow in loUniqueDT.Select("","type asc"))
            {
                lsHTML += "<tr style='height: 36px;'><td style='width: 10%; vertical-align: top;'>" + HttpUtility.HtmlEncode(loNewRow["type"].ToString()) + "</td><td  style='width: 90%; vertical-align: top;'><div style='max-width: 600px; word-wrap: break-word;'><a href='" + HttpUtility.HtmlEncode(loNewRow["url"].ToString()) + "' target='_new'>" + HttpUtility.HtmlEncode(loNewRow["url"].ToString()) + "</a></div></td></tr>";
            }
            lsHTML += "</table>";

            // For store families a busy indicator is appended below the links.
            if (lsmsstore != "")
            {
                lsHTML += "<div style='width: 90%; padding-left: 8px;' id='uploadbusydiv'><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /> Downloading files</div>";
            }


            // The complete HTML is written to the log before it is returned.
            writeToLogFile("returning " + lsHTML, ClueLogLevel._2_INFO);
            return lsHTML;
        }

        #endregion
    }
}

/*
 * Builds a software report table for one guideline. It first reads the guideline's shop deployment
 * setting, then runs two queries against the inventory tables and turns each result row into a row
 * of one fixed 20-column DataTable. The first pass yields one row per known software, filtered by
 * the requested package type, and its search tags use mode simple. The second pass yields one row
 * per release of a known software, added without that filter, and its tags use mode full. Both
 * passes share one clsDB connection, which is set to READ UNCOMMITTED at the start and reset to
 * READ COMMITTED before closing, and both derive type, count, image URL and the hidden search tag
 * the same way.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using WelraNex;

namespace elements {
    public partial class clsWebElements {
        /// <summary>
        /// lsGuidelineId selects the rows, lsPackageType filters only the first pass, and
        /// lsClientId and lsMapPath are used only to build and check image paths; the returned
        /// table holds first-pass rows followed by second-pass rows.
        /// </summary>
        public static DataTable reportSoftwareGetDataTopInstalledX(string lsClientId, string lsGuidelineId, string lsPackageType, string lsConnectionString, string lsApplicationPath, string lsMapPath) {
            writeToLogFile("reportSoftwareGetDataTopInstalledX clientid    " + lsClientId, ClueLogLevel._2_INFO);
            writeToLogFile("reportSoftwareGetDataTopInstalledX guidelineid " + lsGuidelineId, ClueLogLevel._2_INFO);

            // Doubling single quotes keeps a quote inside the id from ending the SQL literal it is
            // pasted into; a null id becomes "" and so matches GuidelineId=''.
            string lsGuidelineIdSql = (lsGuidelineId ?? "").Replace("'", "''");

            clsDB lDB = new clsDB("");
            lDB.ConnectionString = lsConnectionString;
            lDB.TimeOut = 1800;
            // The connection must be open before the isolation command, because that command
            // applies to this session and every query below runs on it.
            lDB.Connected = true;
            // READ UNCOMMITTED lets the long correlated queries read without waiting on locks, at
            // the cost of possibly seeing uncommitted rows; it is reset to READ COMMITTED at the
            // end.
            lDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsShopDeployment = "";
            // Each matching meta row overwrites the value, so the last row returned wins; with no
            // matching row the value stays "" and every first-pass row gets an empty deployment.
            foreach (DataRow lr in lDB.GetDataTable("select * from obk_GuidelineMeta where GuidelineId='" + lsGuidelineIdSql + "' and name='shopdeployment' ", true).Rows) {
                lsShopDeployment = lr["value"].ToString();
            }

            // Only count, totaldevicesavailable and totaldevicesdead are Int32; every other column
            // is a string, and any cell not assigned below stays DBNull.
            DataTable lTable = new DataTable();
            lTable.Columns.Add("manufacturer", typeof(String));
            lTable.Columns.Add("product", typeof(String));
            lTable.Columns.Add("releasename", typeof(String));
            lTable.Columns.Add("managedrawid", typeof(String));
            lTable.Columns.Add("packagetype", typeof(String));
            lTable.Columns.Add("category", typeof(String));
            lTable.Columns.Add("type", typeof(String));
            lTable.Columns.Add("count", typeof(Int32));
            lTable.Columns.Add("knownsoftwareid", typeof(String));
            lTable.Columns.Add("originalfamilyid", typeof(String));
            lTable.Columns.Add("localsoftwareid", typeof(String));
            lTable.Columns.Add("productcode", typeof(String));
            lTable.Columns.Add("imgurl", typeof(string));
            lTable.Columns.Add("ManagedDateTime", typeof(string));
            lTable.Columns.Add("originallatestreleasename", typeof(string));
            lTable.Columns.Add("cveid", typeof(string));
            lTable.Columns.Add("shelper_searchtag", typeof(string));
            lTable.Columns.Add("totaldevicesavailable", typeof(Int32));
            lTable.Columns.Add("totaldevicesdead", typeof(Int32));
            lTable.Columns.Add("deployment", typeof(string));


            string lsSql = "";
            lsSql = "";
            lsSql += "select *, ";
            // Returns any relation hash, across all releases of this software, that also appears
            // in inv_SoftwareRaw; with no order, top(1) takes whichever row comes first, and the
            // code later checks only whether the result is empty.
            lsSql += "(select top(1) inv_knownsoftwarereleaserelation.[RelationHashMD5] from inv_knownsoftwarereleaserelation join inv_SoftwareRaw on inv_SoftwareRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [SoftwareHashMD5],  ";
            // Same lookup against inv_ManagedRaw; a non-empty result is what makes a row "managed"
            // or "merged" below.
            lsSql += "(select top(1) inv_knownsoftwarereleaserelation.[RelationHashMD5] from inv_knownsoftwarereleaserelation join inv_ManagedRaw on inv_ManagedRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5  join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [ManagedHashMD5],  ";
            // Counts inv_SoftwareRawRelation rows reached through every release of this software,
            // so one raw entry with three relation rows adds 3.
            lsSql += "(select count(*) from inv_knownsoftwarereleaserelation join inv_SoftwareRaw on inv_SoftwareRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid  join inv_SoftwareRawRelation on inv_SoftwareRawRelation.SoftwareRawId=inv_SoftwareRaw.Id where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [SoftwareCount],  ";
            // Managed counterpart of SoftwareCount; the two are added together into the count
            // column.
            lsSql += "(select count(*) from inv_knownsoftwarereleaserelation join inv_ManagedRaw on inv_ManagedRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid  join inv_ManagedRawRelation on inv_ManagedRawRelation.ManagedRawId=inv_ManagedRaw.Id where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [ManagedCount],  ";
            // The rawid of any managed raw entry for this software; a non-empty value later
            // selects a cached graph image if that file exists.
            lsSql += "(select top(1) [rawid] from inv_knownsoftwarereleaserelation join inv_ManagedRaw on inv_ManagedRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [managedrawid],  ";
            // Takes the greatest LastModifiedDateTime value, by the column's own ordering, and
            // only from relation rows whose GuidelineId equals the software's guideline.
            lsSql += "(select top(1) inv_managedrawmeta.Value from inv_managedrawmeta join inv_managedraw on inv_ManagedRawMeta.managedrawid=inv_managedraw.id join inv_knownsoftwarereleaserelation on inv_KnownSoftwareReleaseRelation.RelationHashMD5=inv_ManagedRaw.HashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_KnownSoftwareReleaseRelation.KnownSoftwareReleaseId  where inv_KnownSoftwareRelease.KnownSoftwareId=inv_KnownSoftware.id and inv_KnownSoftwareReleaseRelation.GuidelineId=inv_KnownSoftware.GuidelineId and inv_ManagedRawMeta.Name='LastModifiedDateTime' order by [value] desc ) ManagedDateTime,  ";

            // Each meta lookup gives NULL when the software has no meta row of that name, which
            // ToString later turns into "".
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='packagetype' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [packagetype],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='localsoftwareid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [localsoftwareid],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='localreleaseid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [localreleaseid],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='originalfamilyid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originalfamilyid],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='productcode' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [productcode],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='category' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [category],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='cveid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [cveid],  ";
            // In this pass the device totals come from software-level meta; the second query reads
            // them from release-level meta instead.
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='totaldevicesavailable' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [totaldevicesavailable],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='totaldevicesdead' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [totaldevicesdead],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='originallatestreleasename' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originallatestreleasename], ";
            // Picks the greatest release name in the column's sort order, or NULL when the
            // software has no releases.
            lsSql += "(select top(1) [releasename] from inv_KnownSoftwareRelease Where inv_knownsoftwarerelease.knownsoftwareid=inv_knownsoftware.id order by [releasename] desc) [ReleaseName] ";
            // One result row per inv_KnownSoftware row of the guideline, so software with no
            // releases still appears here.
            lsSql += "from inv_KnownSoftware where GuidelineId='" + lsGuidelineIdSql + "' ";

            writeToLogFileX(lsSql, ClueLogLevel._2_INFO);

            // The query runs once here only to log its row count, and the loop below runs it
            // again.
            writeToLogFileX(lDB.GetDataTable(lsSql, true).Rows.Count.ToString(), ClueLogLevel._2_INFO);
            foreach (DataRow lrMain in lDB.GetDataTable(lsSql, true).Rows) {
                Boolean lbAdd = false;
                // For "ios", "android" or "macos", only rows of exactly that package type pass.
                // Any other value, including null or "", keeps rows whose type is none of the
                // three, including empty ones. For example, lsPackageType "windows" keeps
                // "msstore" and "" rows but drops "ios" rows.
                if (lsPackageType == "ios") {
                    if (lrMain["packagetype"].ToString() == "ios") {
                        lbAdd = true;
                    }
                }
                else if (lsPackageType == "android") {
                    if (lrMain["packagetype"].ToString() == "android") {
                        lbAdd = true;
                    }
                }
                else if (lsPackageType == "macos") {
                    if (lrMain["packagetype"].ToString() == "macos") {
                        lbAdd = true;
                    }
                }
                else {
                    if ((lrMain["packagetype"].ToString() != "ios") && (lrMain["packagetype"].ToString() != "macos") && (lrMain["packagetype"].ToString() != "android")) {
                        lbAdd = true;
                    }
                }


                if (lbAdd) {
                    // Any exception while building a row, such as a value the typed column cannot
                    // take, is logged and drops only that row; the loop then goes on.
                    try {
                        DataRow lr = lTable.NewRow();

                        lr["knownsoftwareid"] = lrMain["id"].ToString();
                        lr["manufacturer"] = lrMain["manufacturer"].ToString();
                        lr["product"] = lrMain["product"].ToString();
                        lr["releasename"] = lrMain["releasename"].ToString();
                        lr["packagetype"] = lrMain["packagetype"].ToString();
                        lr["category"] = lrMain["category"].ToString();
                        lr["cveid"] = lrMain["cveid"].ToString();
                        lr["originallatestreleasename"] = lrMain["originallatestreleasename"].ToString();
                        // ManagedDateTime is stored as "" rather than DBNull when no timestamp was
                        // found.
                        lr["ManagedDateTime"] = "";
                        if (lrMain["ManagedDateTime"].ToString() != "") {
                            lr["ManagedDateTime"] = lrMain["ManagedDateTime"].ToString();
                        }

                        // The empty-to-"silent" default comes after the filter, so such rows can
                        // only pass when lsPackageType is not one of the three mobile or mac
                        // values.
                        if (lr["packagetype"].ToString() == "") {
                            lr["packagetype"] = "silent";
                        }

                        // A row is "detected" unless a managed hash exists. With one it is
                        // "managed", and "merged" only when both hashes exist. A software hash
                        // alone leaves it "detected".
                        lr["type"] = "detected";
                        if (lrMain["ManagedHashMD5"].ToString() != "") {
                            lr["type"] = "managed";
                            if (lrMain["SoftwareHashMD5"].ToString() != "") {
                                lr["type"] = "merged";
                            }
                        }
                        // Each term is added only if it converts, so a NULL count reaches ToString
                        // as "" and is skipped. For example, SoftwareCount 3 and ManagedCount 4
                        // give 7.
                        long llCount = 0;
                        try { llCount += Convert.ToInt64(lrMain["SoftwareCount"].ToString()); }
                        catch { }
                        try { llCount += Convert.ToInt64(lrMain["ManagedCount"].ToString()); }
                        catch { }
                        // The long sum is written into the Int32 column; a total that does not fit
                        // raises an error there, which the surrounding catch logs.
                        lr["count"] = llCount;

                        lr["originalfamilyid"] = lrMain["originalfamilyid"].ToString();
                        lr["productcode"] = lrMain["productcode"].ToString();

                        // The image is chosen by override order, and the last match wins:
                        // transparent default, then the package icon for localreleaseid, then the
                        // svg for originalfamilyid, then a cached graph png.
                        lr["imgurl"] = "https://portal.example/fragments2/content/images/transparent.png";
                        if (lrMain["localreleaseid"].ToString() != "") {
                            lr["imgurl"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + lrMain["localreleaseid"].ToString() + "_256.png";
                        }
                        if (lr["originalfamilyid"].ToString() != "") {
                            lr["imgurl"] = "https://portal.example/fragments2/FentatiaData/clients/e2ef5b9c-2757-4399-94b3-9042134c3284/solution/" + lrMain["originalfamilyid"].ToString() + ".svg";
                        }

                        lr["managedrawid"] = lrMain["managedrawid"].ToString();
                        // The graph image is used only if the png actually exists on disk under
                        // lsMapPath. The returned URL is a site-relative path, not that disk path.
                        if ((lrMain["managedrawid"].ToString() != "") && (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\graphcache\\" + lrMain["managedrawid"].ToString() + ".png"))) {
                            lr["imgurl"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/graphcache/" + lrMain["managedrawid"].ToString() + ".png";
                        }

                        // Every first-pass row carries the same guideline-level deployment value
                        // read at the start.
                        lr["deployment"] = lsShopDeployment;

                        // Builds the cumulative amount tag, so 7 gives "all 5" and 12 gives "all 5
                        // 10", and a row matches every threshold it reaches.
                        String lsAmount = "all";
                        if (llCount >= 5) { lsAmount += " 5"; }
                        if (llCount >= 10) { lsAmount += " 10"; }

                        String lsType = lr["type"].ToString();
                        // "merged" is written as "detected managed" so the tag carries both type
                        // words.
                        if (lsType == "merged") { lsType = "detected managed"; }

                        String lsPackageTypex = lr["packagetype"].ToString();
                        // "silent" and "msstore" get " windows" appended, for example "silent
                        // windows".
                        if ((lsPackageTypex == "silent") || (lsPackageTypex == "msstore")) { lsPackageTypex += " windows"; }

                        // If a total is missing or not numeric, the conversion throws and is
                        // ignored, so the cell stays DBNull instead of dropping the row.
                        try { lr["totaldevicesavailable"] = Convert.ToInt32(lrMain["totaldevicesavailable"].ToString()); } catch { }
                        try { lr["totaldevicesdead"] = Convert.ToInt32(lrMain["totaldevicesdead"].ToString()); } catch { }

                        // Builds the filter by plain concatenation of manufacturer, product,
                        // release, type, package type, category from the query row and the amount.
                        // Most dropdown values start with "all", and this pass uses mode "simple".
                        String lsJsonFilter = "{ \"MainContent_txtSearchList\":\"" + lr["manufacturer"].ToString() + " " + lr["product"].ToString() + " " + lr["releasename"].ToString() + "\", \"MainContent_ddlSoftware\":\"all \", \"MainContent_ddlType\":\"all " + lsType + "\", \"MainContent_ddlPackageType\":\"all " + lsPackageTypex + "\", \"MainContent_ddlCVE\":\"all\", \"MainContent_ddlCategory\":\"all " + lrMain["category"].ToString() + "\", \"MainContent_ddlAmount\":\"" + lsAmount + "\", \"MainContent_ddlMode\":\"simple\"}";
                        // Every backslash becomes a space, so names with backslashes do not put
                        // escape sequences into the JSON text.
                        lsJsonFilter = lsJsonFilter.Replace("\\", " ");
                        // The filter is HTML-encoded and placed in a hidden div, so its quotes and
                        // angle brackets stay as text inside the cell's markup.
                        lr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">" + WebUtility.HtmlEncode(lsJsonFilter) + "</div>";
                        lTable.Rows.Add(lr);
                    }
                    catch (Exception e) {
                        writeToLogFile("error " + e.Message, ClueLogLevel._2_INFO);
                    }
                }
            }



            // The second query returns one row per known software release of the guideline; the
            // shared connection and its isolation level are reused.
            lsSql = "";
            lsSql += "select *, ";
            // The release id is also exposed under a separate alias, because select * over the
            // join returns the columns of both tables.
            lsSql += "[inv_knownsoftwarerelease].[id] [knownsoftwarereleaseid], ";
            // Unlike the first query, these hash lookups are limited to the current release
            // through the inv_KnownSoftwareRelease.id condition.
            lsSql += "(select top(1) inv_knownsoftwarereleaserelation.[RelationHashMD5] from inv_knownsoftwarereleaserelation join inv_SoftwareRaw on inv_SoftwareRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 where inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid and inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [SoftwareHashMD5], ";
            lsSql += "(select top(1) inv_knownsoftwarereleaserelation.[RelationHashMD5] from inv_knownsoftwarereleaserelation join inv_ManagedRaw on inv_ManagedRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5  where inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid and inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [ManagedHashMD5], ";
            // The counts are still filtered only by knownsoftwareid, so every release row of one
            // software gets the same software-wide count.
            lsSql += "(select count(*) from inv_knownsoftwarereleaserelation join inv_SoftwareRaw on inv_SoftwareRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid  join inv_SoftwareRawRelation on inv_SoftwareRawRelation.SoftwareRawId=inv_SoftwareRaw.Id where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [SoftwareCount],  ";
            lsSql += "(select count(*) from inv_knownsoftwarereleaserelation join inv_ManagedRaw on inv_ManagedRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid  join inv_ManagedRawRelation on inv_ManagedRawRelation.ManagedRawId=inv_ManagedRaw.Id where inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [ManagedCount],  ";
            lsSql += "(select top(1) [rawid] from inv_knownsoftwarereleaserelation join inv_ManagedRaw on inv_ManagedRaw.HashMD5=inv_KnownSoftwarereleaseRelation.RelationHashMD5 where inv_KnownSoftwareRelease.id=inv_knownsoftwarereleaserelation.knownsoftwarereleaseid and inv_knownsoftwarerelease.knownsoftwareid=inv_KnownSoftware.id ) [managedrawid],    ";
            // Limited to the current release, but without an order by, so any matching timestamp
            // may be returned rather than the latest.
            lsSql += "(select top(1) inv_managedrawmeta.Value from inv_managedrawmeta join inv_managedraw on inv_ManagedRawMeta.managedrawid=inv_managedraw.id join inv_knownsoftwarereleaserelation on inv_KnownSoftwareReleaseRelation.RelationHashMD5=inv_ManagedRaw.HashMD5 where inv_KnownSoftwareRelease.id=inv_KnownSoftwareReleaseRelation.KnownSoftwareReleaseId  and inv_KnownSoftwareRelease.KnownSoftwareId=inv_KnownSoftware.id and inv_KnownSoftwareReleaseRelation.GuidelineId=inv_KnownSoftware.GuidelineId and inv_ManagedRawMeta.Name='LastModifiedDateTime' ) ManagedDateTime,  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='packagetype' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [packagetype],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='localsoftwareid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [localsoftwareid],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='localreleaseid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [localreleaseid],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='originalfamilyid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originalfamilyid],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='productcode' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [productcode],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='category' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [category],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareMeta where inv_KnownSoftwareMeta.Name='cveid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [cveid],  ";
            // Device totals and originallatestreleasename are read from release-level meta, keyed
            // on the current release id.
            lsSql += "(select top(1) [value] from inv_KnownSoftwareReleaseMeta where inv_KnownSoftwareReleaseMeta.Name='totaldevicesavailable' and inv_KnownSoftwareReleaseMeta.KnownSoftwareReleaseId=inv_KnownSoftwareRelease.id) [totaldevicesavailable],    ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareReleaseMeta where inv_KnownSoftwareReleaseMeta.Name='totaldevicesdead' and inv_KnownSoftwareReleaseMeta.KnownSoftwareReleaseId=inv_KnownSoftwareRelease.id) [totaldevicesdead],  ";
            lsSql += "(select top(1) [value] from inv_KnownSoftwareReleaseMeta where inv_KnownSoftwareReleaseMeta.Name='originallatestreleasename' and inv_KnownSoftwareReleaseMeta.KnownSoftwareReleaseId=inv_KnownSoftwareRelease.id) [originallatestreleasename]  ";
            lsSql += "from inv_KnownSoftware ";
            // The inner join leaves out software with no releases, so those appear only among the
            // first-pass rows.
            lsSql += "join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.KnownSoftwareId=inv_KnownSoftware.id ";
            lsSql += "where GuidelineId='" + lsGuidelineIdSql + "' ";

            writeToLogFileX("second " + lsSql, ClueLogLevel._2_INFO);
            writeToLogFileX("second " + lDB.GetDataTable(lsSql, true).Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // This loop applies no package-type check, so release rows are added whatever
            // lsPackageType is.
            foreach (DataRow lrMain in lDB.GetDataTable(lsSql, true).Rows) {
                try {
                    DataRow lr = lTable.NewRow();

                    lr["knownsoftwareid"] = lrMain["id"].ToString();
                    lr["manufacturer"] = lrMain["manufacturer"].ToString();
                    lr["product"] = lrMain["product"].ToString();
                    // releasename here is the joined release row's own name, not the greatest name
                    // chosen in the first query.
                    lr["releasename"] = lrMain["releasename"].ToString();
                    lr["packagetype"] = lrMain["packagetype"].ToString();
                    lr["category"] = lrMain["category"].ToString();
                    lr["cveid"] = lrMain["cveid"].ToString();
                    lr["originallatestreleasename"] = lrMain["originallatestreleasename"].ToString();
                    lr["ManagedDateTime"] = "";
                    if (lrMain["ManagedDateTime"].ToString() != "") {
                        lr["ManagedDateTime"] = lrMain["ManagedDateTime"].ToString();
                    }

                    if (lr["packagetype"].ToString() == "") {
                        lr["packagetype"] = "silent";
                    }

                    // Type, count, image and tag rules match the first pass, but they now use the
                    // per-release hashes and managedrawid.
                    lr["type"] = "detected";
                    if (lrMain["ManagedHashMD5"].ToString() != "") {
                        lr["type"] = "managed";
                        if (lrMain["SoftwareHashMD5"].ToString() != "") {
                            lr["type"] = "merged";
                        }
                    }
                    long llCount = 0;
                    try { llCount += Convert.ToInt64(lrMain["SoftwareCount"].ToString()); }
                    catch { }
                    try { llCount += Convert.ToInt64(lrMain["ManagedCount"].ToString()); }
                    catch { }
                    lr["count"] = llCount;

                    lr["originalfamilyid"] = lrMain["originalfamilyid"].ToString();
                    lr["productcode"] = lrMain["productcode"].ToString();

                    lr["imgurl"] = "https://portal.example/fragments2/content/images/transparent.png";
                    if (lrMain["localreleaseid"].ToString() != "") {
                        lr["imgurl"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + lrMain["localreleaseid"].ToString() + "_256.png";
                    }
                    if (lr["originalfamilyid"].ToString() != "") {
                        lr["imgurl"] = "https://portal.example/fragments2/FentatiaData/clients/e2ef5b9c-2757-4399-94b3-9042134c3284/solution/" + lrMain["originalfamilyid"].ToString() + ".svg";
                    }

                    lr["managedrawid"] = lrMain["managedrawid"].ToString();
                    if ((lrMain["managedrawid"].ToString() != "") && (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\graphcache\\" + lrMain["managedrawid"].ToString() + ".png"))) {
                        lr["imgurl"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/graphcache/" + lrMain["managedrawid"].ToString() + ".png";
                    }

                    String lsAmount = "all";
                    if (llCount >= 5) { lsAmount += " 5"; }
                    if (llCount >= 10) { lsAmount += " 10"; }

                    String lsType = lr["type"].ToString();
                    if (lsType == "merged") { lsType = "detected managed"; }

                    String lsPackageTypex = lr["packagetype"].ToString();
                    if ((lsPackageTypex == "silent") || (lsPackageTypex == "msstore")) { lsPackageTypex += " windows"; }

                    try { lr["totaldevicesavailable"] = Convert.ToInt32(lrMain["totaldevicesavailable"].ToString()); } catch { }
                    try { lr["totaldevicesdead"] = Convert.ToInt32(lrMain["totaldevicesdead"].ToString()); } catch { }

                    // Same filter layout as the first pass, with mode "full" so the two kinds of
                    // row can be told apart.
                    String lsJsonFilter = "{ \"MainContent_txtSearchList\":\"" + lr["manufacturer"].ToString() + " " + lr["product"].ToString() + " " + lr["releasename"].ToString() + "\", \"MainContent_ddlSoftware\":\"all \", \"MainContent_ddlType\":\"all " + lsType + "\", \"MainContent_ddlPackageType\":\"all " + lsPackageTypex + "\", \"MainContent_ddlCVE\":\"all\", \"MainContent_ddlCategory\":\"all " + lrMain["category"].ToString() + "\", \"MainContent_ddlAmount\":\"" + lsAmount + "\", \"MainContent_ddlMode\":\"full\"}";
                    lsJsonFilter = lsJsonFilter.Replace("\\", " ");
                    lr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">" + WebUtility.HtmlEncode(lsJsonFilter) + "</div>";
                    lTable.Rows.Add(lr);
                }
                catch (Exception e) {
                    writeToLogFile("erroralt " + e.Message, ClueLogLevel._2_INFO);
                }
            }

            // The session goes back to READ COMMITTED before disconnecting, so later work on this
            // connection does not inherit dirty reads.
            lDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lDB.Connected = false;
            lDB = null;

            // The logged count is the sum of rows added by both passes, which may include several
            // rows for one software.
            writeToLogFileX("returning " + lTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return (lTable);
        }
    }
}

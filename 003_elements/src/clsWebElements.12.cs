/*
 * Works out what must change for one profile's software groups by comparing a desired layout,
 * passed in as a DataTable, with the pe_SoftwareGroupRelation and pe_SoftwareGroupContent rows
 * stored for that profile. profileGetDataVerify runs a fixed sequence of passes, each re-reading
 * the database and appending rows to one in-memory action table. Later passes check that table to
 * avoid duplicates, and a final cleanup pass uses the "deleted" column to drop per-entry actions
 * that a whole-group action already covers. The remaining methods are independent read-only
 * queries that return software groups, their profile relations or a group's contents. Every method
 * opens its own clsDB connection, reads at READ UNCOMMITTED and sets READ COMMITTED again before
 * disconnecting.
 */
using System;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.Net.Mail;

namespace elements
{
    public partial class clsWebElements
    {


        /// <summary>
        /// Returns one action row per difference, with columns action, softwaregroupid, tableid,
        /// deployid, platform, architecture, os and deleted. Each loTempTable row must have a
        /// "softwaregroupid" column and a "deployids" string. That string is a comma-separated list
        /// of entries shaped "id|platform|os|architecture". A "softwaregroupcontent_id" column is
        /// read when present. Nothing is written to the database here; callers apply the returned
        /// actions.
        /// </summary>
        public static System.Data.DataTable profileGetDataVerify(System.Data.DataTable loTempTable, string lsProfileId, string lsConnectionString)
        {

            writeToLogFile("profileGetDataVerify",WelraNex.ClueLogLevel._2_INFO);
            // Doubles single quotes so the id can sit inside the quoted SQL literals built below.
            // A null id is treated as an empty string.
            lsProfileId = (lsProfileId ?? "").Replace("'", "''");
            elements.clsDB loWebSQL = new elements.clsDB("");
            loWebSQL.ConnectionString = lsConnectionString;
            loWebSQL.Connected = true;
            // Lets the reads below run without waiting on other sessions' locks, at the cost of
            // possibly seeing uncommitted rows. The level is set back to READ COMMITTED just
            // before the connection is dropped at the end.
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            // Collects every action. "deleted" is only a working mark for the cleanup at the end
            // and is false in every returned row.
            System.Data.DataTable loReturn = new DataTable();
            loReturn.Columns.Add("action", typeof(string));
            loReturn.Columns.Add("softwaregroupid", typeof(string));
            loReturn.Columns.Add("tableid", typeof(string));
            loReturn.Columns.Add("deployid", typeof(string));
            loReturn.Columns.Add("platform", typeof(string));
            loReturn.Columns.Add("architecture", typeof(string));
            loReturn.Columns.Add("os", typeof(string));
            loReturn.Columns.Add("deleted", typeof(bool));


            /* 1. delete if entry is missing */
            foreach (DataRow dr in loWebSQL.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true).Rows)
            {
                // Step 1: a stored content row stays only if some desired row of the same group
                // (compared case-insensitively) lists its deploy_id. Otherwise it is queued as
                // "todelete".
                Boolean lbDeleteEntry = true;
                foreach (DataRow dr2 in loTempTable.Rows)
                {
                    if (dr2["softwaregroupid"].ToString().ToLower() == dr["softwaregroup_id"].ToString().ToLower())
                    {
                        writeToLogFile("comparing for delete: [" + dr2["deployids"].ToString().ToLower() + "] Contains [" + dr["deploy_id"].ToString().ToLower() + "]", WelraNex.ClueLogLevel._2_INFO);
                        // This is a substring test on the raw list, not a per-entry match. A
                        // deploy_id of "ab" would count as present in a list holding "xaby|...".
                        // An empty deploy_id is contained in any list of its group.
                        if (dr2["deployids"].ToString().ToLower().Contains(dr["deploy_id"].ToString().ToLower()))
                        {
                            lbDeleteEntry = false;
                            break;
                        }
                    }
                }

                if (lbDeleteEntry == true)
                {
                    writeToLogFile("must delete",WelraNex.ClueLogLevel._2_INFO);

                    Boolean lbAdd = true;
                    // Skips the row when the same group and deploy_id is already queued as
                    // "todelete", so a stored pair that appears twice yields one action.
                    foreach (DataRow dr2 in loReturn.Select("softwaregroupid='" + dr["softwaregroup_id"].ToString() + "' and deployid='" + dr["deploy_id"].ToString() + "' AND action='todelete'"))
                    {
                        lbAdd = false;
                    }

                    if (lbAdd == true)
                    {
                        DataRow ldr = loReturn.NewRow();
                        ldr["action"] = "todelete";
                        ldr["softwaregroupid"] = dr["softwaregroup_id"].ToString();
                        ldr["deployid"] = dr["deploy_id"].ToString();
                        ldr["platform"] = "";
                        ldr["os"] = "";
                        ldr["architecture"] = "";
                        ldr["deleted"] = false;
                        loReturn.Rows.Add(ldr);
                    }
                }

            }

            /* 2. add entry, if its missing*/
            writeToLogFile("added software start",WelraNex.ClueLogLevel._2_INFO);
            // Step 2 reloads the same join into ldbtmp so that existence checks below run in
            // memory against one snapshot.
            DataTable ldbtmp = loWebSQL.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true);
            writeToLogFile("pe_SoftwareGroupContent " + ldbtmp.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (DataRow dr2 in loTempTable.Rows)
            {
                try
                {
                    // Each comma-separated entry is split on '|'. Part 0 is the id, and parts 1 to
                    // 3 are platform, os and architecture, in that order.
                    foreach (string ls in dr2["deployids"].ToString().Split(Convert.ToChar(",")))
                    {

                        /* search only deployids */
                        string lsDeployId = "";
                        lsDeployId = ls.Split(Convert.ToChar("|"))[0];

                        // Only ids of exactly 36 characters are treated as deploy ids here. Every
                        // other non-empty id is handled as a task by step 2a.
                        if (lsDeployId.Length == 36)
                        {

                            Boolean lbAdd = true;
                            // A desired deploy id that the group does not yet contain becomes a
                            // "toadd" row. Unlike step 1, this does not check loReturn, so an id
                            // listed twice for a group gives two rows.
                            DataRow[] ldrTmp = ldbtmp.Select("softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "' AND deploy_id='" + lsDeployId + "'");
                            if (ldrTmp.Length > 0)
                            {
                                lbAdd = false;
                            }

                            if (lbAdd == true)
                            {
                                DataRow ldr = loReturn.NewRow();
                                ldr["action"] = "toadd";
                                // Leaves tableid empty when loTempTable has no
                                // "softwaregroupcontent_id" column.
                                try
                                {
                                    ldr["tableid"] = dr2["softwaregroupcontent_id"].ToString();
                                }
                                catch
                                {

                                }
                                ldr["softwaregroupid"] = dr2["softwaregroupid"].ToString();

                                ldr["deployid"] = lsDeployId;

                                // An entry with fewer than four parts throws here before the row
                                // is added. The catch below logs the error, and the remaining
                                // entries of this desired row are skipped.
                                ldr["platform"] = ls.Split(Convert.ToChar("|")) [1];
                                ldr["os"] = ls.Split(Convert.ToChar("|"))[2];
                                ldr["architecture"] = ls.Split(Convert.ToChar("|"))[3];
                                ldr["deleted"] = false;

                                loReturn.Rows.Add(ldr);
                            }

                        }
                    }
                }
                catch (Exception _ex)
                {
                    // The failure covers one desired row only; processing continues with the next
                    // one.
                    writeToLogFile(_ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }

            }
            writeToLogFile("added action start",WelraNex.ClueLogLevel._2_INFO);
            
            /* 2a. add entry, if its missing*/
            DataTable ldbActions = loWebSQL.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true);
            writeToLogFile("pe_SoftwareGroupContent " + ldbActions.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // Step 2a handles non-empty ids that are not 36 characters long. These are matched
            // against the stored rows' sObjectType rather than deploy_id, and they are compared by
            // how many times they occur.
            foreach (DataRow dr2 in loTempTable.Rows)
            {
                try
                {
                    foreach (string ls in dr2["deployids"].ToString().Split(Convert.ToChar(",")))
                    {

                        /* search only deployids */
                        string lsDeployId = "";
                        writeToLogFile("this is deployid: " + ls, WelraNex.ClueLogLevel._2_INFO);
                        lsDeployId = ls.Split(Convert.ToChar("|"))[0];
                        
                        // Empty ids, such as those from an empty deployids string, are ignored.
                        if (lsDeployId.Length != 36 && lsDeployId.Length > 0)
                        {

                            Boolean lbAdd = true;
                            Boolean lbDelete = false;
                            writeToLogFile("looking for actions: " + lsDeployId, WelraNex.ClueLogLevel._2_INFO);
                            // Counts how many entries of this desired row carry the same id, so
                            // repeated task entries are compared by number.
                            int liCountPierIds = 0;
                            foreach (string liTmp in dr2["deployids"].ToString().Split(Convert.ToChar(",")))
                            {
                                writeToLogFile("comparing " + liTmp.Split(Convert.ToChar("|"))[0] + " to " + lsDeployId, WelraNex.ClueLogLevel._2_INFO);
                                if (liTmp.Split(Convert.ToChar("|"))[0] == lsDeployId)
                                {
                                    liCountPierIds = liCountPierIds + 1;
                                }
                            }

                            writeToLogFile("comparing " + liCountPierIds.ToString() + " to " + ldbActions.Select("softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "' AND sObjectType='" + lsDeployId + "'").Length.ToString(), WelraNex.ClueLogLevel._2_INFO);
                            try
                            {
                                // With the id listed twice in deployids: if one stored row has
                                // that sObjectType, then 1 < 2 and lbAdd stays true. If two are
                                // stored, then 2 >= 2 and nothing is added. If three are stored,
                                // then lbAdd becomes false and the next check sets lbDelete.
                                if (ldbActions.Select("softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "' AND sObjectType='" + lsDeployId + "'").Length >= liCountPierIds)
                                {
                                    writeToLogFile("setting added to false because of issue 1", WelraNex.ClueLogLevel._2_INFO);
                                    lbAdd = false;
                                }
                            }
                            catch (Exception _ex)
                            {
                                writeToLogFile("issue 1: " + _ex.Message, WelraNex.ClueLogLevel._2_INFO);
                            }
                            try
                            {
                                // A strictly larger stored count means surplus task rows, so a
                                // "tasktodelete" is queued.
                                if (ldbActions.Select("softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "' AND sObjectType='" + lsDeployId + "'").Length > liCountPierIds)
                                {
                                    writeToLogFile("dbtable has " + ldbActions.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    try
                                    {
                                        writeToLogFile("deleted because softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "' AND sObjectType='" + lsDeployId + "' is null", WelraNex.ClueLogLevel._2_INFO);
                                    }
                                    catch
                                    {

                                    }
                                    lbDelete = true;
                                }
                            }
                            catch(Exception _ex)
                            {
                                writeToLogFile("issue 2: " + _ex.Message, WelraNex.ClueLogLevel._2_INFO);
                            }

                            writeToLogFile("added is: " + lbAdd.ToString(), WelraNex.ClueLogLevel._2_INFO);
                            // Only one "tasktoadd" per group and id is kept, even when several
                            // occurrences are missing. Every occurrence in the list reaches this
                            // check, so the dedupe is needed.
                            if (lbAdd == true && loReturn.Select("action='tasktoadd' and softwaregroupid='" + dr2["softwaregroupid"].ToString() + "' and deployid='" + lsDeployId + "'").Length == 0)
                            {
                                DataRow ldr = loReturn.NewRow();
                                ldr["action"] = "tasktoadd";
                                ldr["softwaregroupid"] = dr2["softwaregroupid"].ToString();
                                ldr["deployid"] = lsDeployId;
                                // Each part is optional for task entries. A missing platform, os
                                // or architecture leaves that column null instead of failing.
                                try
                                {
                                    ldr["platform"] = ls.Split(Convert.ToChar("|"))[1];
                                }
                                catch
                                {

                                }
                                try
                                {
                                    ldr["os"] = ls.Split(Convert.ToChar("|"))[2];
                                }
                                catch
                                {

                                }
                                try
                                {
                                    ldr["architecture"] = ls.Split(Convert.ToChar("|"))[3];
                                }
                                catch
                                {

                                }
                                ldr["deleted"] = false;

                                loReturn.Rows.Add(ldr);
                            }



                            // As with "tasktoadd", only one "tasktodelete" per group and id is
                            // queued.
                            if (lbDelete == true && loReturn.Select("action='tasktodelete' and softwaregroupid='" + dr2["softwaregroupid"].ToString() + "' and deployid='" + lsDeployId + "'").Length == 0)
                            {
                                writeToLogFile("delete because of you know...", WelraNex.ClueLogLevel._2_INFO);
                                DataRow ldr = loReturn.NewRow();
                                ldr["action"] = "tasktodelete";
                                ldr["softwaregroupid"] = dr2["softwaregroupid"].ToString();
                                ldr["deployid"] = lsDeployId;
                                // These parts are read without individual guards. An entry with
                                // fewer than four parts ends this desired row through the outer
                                // catch.
                                ldr["platform"] = ls.Split(Convert.ToChar("|"))[1];
                                ldr["os"] = ls.Split(Convert.ToChar("|"))[2];
                                ldr["architecture"] = ls.Split(Convert.ToChar("|"))[3];
                                ldr["deleted"] = false;
                                loReturn.Rows.Add(ldr);
                            }

                        }
                    }
                }
                catch (Exception _ex)
                {
                    writeToLogFile(_ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }

            }
            /* 3. delete task entry, if it is no longer available */
            foreach (DataRow dr in loWebSQL.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true).Rows)
            {
                // Step 3: a stored row whose sObjectType no desired row of its group mentions
                // becomes a "tasktodelete". Rows of type "package" and rows starting with
                // "scheduled" are left to the other passes.
                Boolean lbDeleteEntry = true;
                writeToLogFile("check looking if must delete task [" + dr["sObjectType"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);
                foreach (DataRow dr2 in loTempTable.Rows)
                {
                    
                    // This uses the same case-insensitive substring test as step 1, so an empty
                    // sObjectType always counts as present when its group is in loTempTable.
                    if (dr2["softwaregroupid"].ToString().ToLower() == dr["softwaregroup_id"].ToString().ToLower() && dr2["deployids"].ToString().ToLower().Contains(dr["sObjectType"].ToString().ToLower()))
                    {

                        lbDeleteEntry = false;
                        break;
                    }
                }
                if (lbDeleteEntry == true && (dr["sObjectType"].ToString() != "package" && !dr["sObjectType"].ToString().StartsWith("scheduled")))
                {
                    writeToLogFile("will delete task [" + dr["sObjectType"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);
                    Boolean lbAdd = true;
                    // This skips only when step 1 already queued a "todelete" for the same group
                    // and deploy_id. Existing "tasktodelete" rows from step 2a are not checked.
                    foreach (DataRow dr2 in loReturn.Select("softwaregroupid='" + dr["softwaregroup_id"].ToString() + "' and deployid='" + dr["deploy_id"].ToString() + "' AND action='todelete'"))
                    {
                        lbAdd = false;
                    }

                    if (lbAdd == true)
                    {
                        DataRow ldr = loReturn.NewRow();
                        ldr["action"] = "tasktodelete";
                        try
                        {
                            ldr["tableid"] = dr["softwaregroupcontent_id"].ToString();
                        }
                        catch (Exception lEx)
                        {
                            writeToLogFile("tableid is not working: " + lEx.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        ldr["softwaregroupid"] = dr["softwaregroup_id"].ToString();
                        // Here deployid carries the task's sObjectType rather than the stored
                        // deploy_id, and platform, os and architecture stay null.
                        ldr["deployid"] = dr["sObjectType"].ToString();
                        ldr["deleted"] = false;
                        loReturn.Rows.Add(ldr);
                    }
                }

            }

            /* 3. add entry, if some parts was changed */
            foreach (DataRow dr in loWebSQL.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true).Rows)
            {
                // Next pass, labelled step 3 again: for content that exists on both sides, a
                // "condition" row is queued whenever the stored platform, os or architecture
                // differs from the desired entry.
                foreach (DataRow dr2 in loTempTable.Rows)
                {

                    // The substring test narrows the candidate rows. The exact match below then
                    // picks the entry itself.
                    if (dr2["softwaregroupid"].ToString().ToLower() == dr["softwaregroup_id"].ToString().ToLower() && dr2["deployids"].ToString().ToLower().Contains(dr["deploy_id"].ToString().ToLower()))

                    {
                        foreach (string ls in dr2["deployids"].ToString().Split(Convert.ToChar(",")))
                        {

                            // Unlike the filter above, this comparison is exact and
                            // case-sensitive.
                            if (ls.Split(Convert.ToChar("|"))[0] == dr["deploy_id"].ToString())
                            {
                                writeToLogFile("condition: check if " + ls.Split(Convert.ToChar("|"))[0] + " is the same like " + dr["deploy_id"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("same same...", WelraNex.ClueLogLevel._2_INFO);


                                // Prefixes are stripped and '#' becomes ','. For example,
                                // "id|platform_a#b|os_c|architecture_d" gives platform "a,b", os
                                // "c" and architecture "d". These are then compared with
                                // sPlatform, sOS and sArchitecture. This pass has no try, so an
                                // entry with fewer than four parts throws out of the method.
                                string lsArchitecture = ls.Split(Convert.ToChar("|"))[3].Replace("architecture_", "").Replace("#", ",");
                                string lsPlatform = ls.Split(Convert.ToChar("|"))[1].Replace("platform_", "").Replace("#", ",");
                                string lsOs = ls.Split(Convert.ToChar("|"))[2].Replace("os_", "").Replace("#", ",");

                                writeToLogFile("compare archtiecturre [" + lsArchitecture + "]=[" + dr["sArchitecture"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("compare platform [" + lsPlatform + "]=[" + dr["sPlatform"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("compare archtiecturre [" + lsOs + "]=[" + dr["sOS"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);


                                // Any single mismatch queues one row carrying all three desired
                                // values. No dedupe is done against loReturn.
                                if (lsArchitecture != dr["sArchitecture"].ToString() || lsOs != dr["sOS"].ToString() || lsPlatform != dr["sPlatform"].ToString())
                                {
                                    writeToLogFile("found diff", WelraNex.ClueLogLevel._2_INFO);
                                    DataRow ldr = loReturn.NewRow();
                                    ldr["action"] = "condition";
                                    ldr["softwaregroupid"] = dr2["softwaregroupid"].ToString();
                                    ldr["deployid"] = ls.Split(Convert.ToChar("|"))[0];
                                    ldr["platform"] = lsPlatform;
                                    ldr["os"] = lsOs;
                                    ldr["architecture"] = lsArchitecture;
                                    ldr["deleted"] = false;
                                    loReturn.Rows.Add(ldr);

                                }


                            }
                        }

                    }

                }

            }


            /* 4. add entry, if some parts was changed */
            DataTable ldb = loWebSQL.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true);

            // Step 4: every 36-character deploy id not yet stored for its group also gets a
            // "condition" row. A new entry therefore produces both a "toadd" from step 2 and a
            // "condition" from this pass.
            foreach (DataRow dr2 in loTempTable.Rows)
            {

                foreach (string ls in dr2["deployids"].ToString().Split(Convert.ToChar(",")))
                {
                    /* search only deployids */
                    string lsDeployId = "";
                    lsDeployId = ls.Split(Convert.ToChar("|"))[0];
                    if (lsDeployId.Length == 36)
                    {
                        // This checks the stored content only, not loReturn. An id listed twice
                        // yields two "condition" rows.
                        DataRow[] ldr = ldb.Select("softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "' and deploy_id='" + lsDeployId + "'");
                        if (ldr.Length == 0)
                        {
                            /* 4.1. add entry, if it dont exists */
                            writeToLogFile("condition: adding for new " + lsDeployId, WelraNex.ClueLogLevel._2_INFO);


                            // Uses the same parsing as the previous pass. It has no try either, so
                            // a short entry throws out of the method.
                            string lsArchitecture = ls.Split(Convert.ToChar("|"))[3].Replace("architecture_", "").Replace("#", ",");
                            string lsPlatform = ls.Split(Convert.ToChar("|"))[1].Replace("platform_", "").Replace("#", ",");
                            string lsOs = ls.Split(Convert.ToChar("|"))[2].Replace("os_", "").Replace("#", ",");

                            writeToLogFile("adding diff diff", WelraNex.ClueLogLevel._2_INFO);
                            DataRow ldrX = loReturn.NewRow();
                            ldrX["action"] = "condition";
                            ldrX["softwaregroupid"] = dr2["softwaregroupid"].ToString();
                            ldrX["deployid"] = lsDeployId;
                            ldrX["platform"] = lsPlatform;
                            ldrX["os"] = lsOs;
                            ldrX["architecture"] = lsArchitecture;
                            ldrX["deleted"] = false;
                            loReturn.Rows.Add(ldrX);

                        }
                    }
                }
            }

            /* 5. clean up software groups. delete, if no longer available*/

            foreach (DataRow dr in loWebSQL.GetDataTable("select * from pe_SoftwareGroupRelation where pe_SoftwareGroupRelation.profile_id='" + lsProfileId + "'", true).Rows)
            {
                // Step 5: a profile relation whose group is absent from loTempTable (compared
                // case-insensitively) becomes one "listtodelete" with an empty deployid.
                Boolean lbDeleteEntry = true;
                foreach (DataRow dr2 in loTempTable.Rows)
                {
                    if (dr2["softwaregroupid"].ToString().ToLower() == dr["softwaregroup_id"].ToString().ToLower())
                    {
                        lbDeleteEntry = false;
                        break;
                    }
                }

                if (lbDeleteEntry == true)
                {
                    // Prevents a second "listtodelete" when the relation table holds the group
                    // more than once.
                    if (loReturn.Select("softwaregroupid='" + dr["softwaregroup_id"].ToString() + "' AND action='listtodelete'").Length == 0)
                    {
                        DataRow ldr = loReturn.NewRow();
                        ldr["action"] = "listtodelete";
                        ldr["softwaregroupid"] = dr["softwaregroup_id"].ToString();
                        ldr["deployid"] = "";
                        ldr["deleted"] = false;
                        loReturn.Rows.Add(ldr);
                    }
                }

            }


            /* 6. add list entry, if its missing */
            DataTable lds = loWebSQL.GetDataTable("select * from pe_SoftwareGroupRelation WHERE profile_id='" + lsProfileId + "'", true);
            // Step 6 logs the relation count for the profile before checking which desired groups
            // are not yet related to it.
            writeToLogFile("pe_SoftwareGroupContent " + lds.Rows.Count.ToString(),WelraNex.ClueLogLevel._2_INFO);


            foreach (DataRow dr2 in loTempTable.Rows)
            {
                try
                {
                    Boolean lbAdd = true;



                    // A desired group with no relation row for this profile becomes "listtoadd".
                    // The Select here is case-insensitive because a new DataTable's CaseSensitive
                    // defaults to false, unlike the ToLower comparisons used in step 5.
                    if (lds.Select("softwaregroup_id='" + dr2["softwaregroupid"].ToString() + "'").Length > 0)
                    {
                        lbAdd = false;

                    }
                    if (lbAdd == true)

                    {
                        DataRow ldr = loReturn.NewRow();
                        ldr["action"] = "listtoadd";
                        ldr["softwaregroupid"] = dr2["softwaregroupid"].ToString();
                        ldr["deployid"] = "";
                        ldr["deleted"] = false;
                        loReturn.Rows.Add(ldr);
                        // The reload reads the database again, which still lacks the queued group.
                        // So a group listed twice in loTempTable gets one "listtoadd" per listing.
                        lds = loWebSQL.GetDataTable("select * from pe_SoftwareGroupRelation WHERE profile_id='" + lsProfileId + "'", true);

                    }
                }
                catch (Exception _ex)
                {
                    writeToLogFile(_ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }
            }



            /* Actions:
             * 
             * todelete = delete an entry
             * toadd/tasktoadd = add
             * listtodelete = remove a whole softwaregrouprelation
             * listtoadd = add a whole softwaregrouprelation
             * 
             * */
            writeToLogFile("remove double",WelraNex.ClueLogLevel._2_INFO);
            // Queues a "removedouble" action for each deploy id stored more than once in a group
            // the profile uses. Any failure here is swallowed, and rows added before it stay in
            // loReturn.
            try
            {
                
                foreach (DataRow tmpDr in loWebSQL.GetDataTable("select * from pe_SoftwareGroupRelation where profile_id='" + lsProfileId + "'", true).Rows)
                {

                    // The correlated count keeps content rows whose deploy_id occurs more than
                    // once in the same group. The group by then returns each such deploy_id once,
                    // and the group id is quote-doubled like the profile id.
                    foreach (DataRow tmpDr2 in loWebSQL.GetDataTable("select deploy_id from pe_SoftwareGroupContent where  (select count(*) from pe_SoftwareGroupContent sub where sub.deploy_id=pe_SoftwareGroupContent.deploy_id and sub.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id) > 1 and softwaregroup_id='" + tmpDr["softwaregroup_id"].ToString().Replace("'", "''") + "' group by deploy_id", true).Rows)
                    {
                        // Duplicated empty deploy ids are not reported.
                        if (tmpDr2["deploy_id"].ToString() != "")
                        {
                            DataRow ldr = loReturn.NewRow();
                            ldr["action"] = "removedouble";
                            ldr["softwaregroupid"] = tmpDr["softwaregroup_id"].ToString();
                            ldr["deployid"] = tmpDr2["deploy_id"].ToString();
                            ldr["deleted"] = false;
                            loReturn.Rows.Add(ldr);
                        }
                    }

                }

            
            }
            catch
            {

            }


            // Clears all marks so that only the two cleanup loops below decide which rows are
            // dropped.
            foreach (DataRow dr in loReturn.Rows)
            {
                dr["deleted"] = false;
            }

            /* Actions:
             * 
             * todelete = delete an entry
             * toadd/tasktoadd = add
             * listtodelete = remove a whole softwaregrouprelation
             * listtoadd = add a whole softwaregrouprelation
             * 
             * */
            /* clean up*/
            foreach (DataRow dr in loReturn.Select("[action]='listtodelete'"))
            {
                writeToLogFile("listtodelete: " + dr["softwaregroupid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                // Per-entry and task deletions are dropped when their whole group is being removed
                // from the profile. Only the "listtodelete" row remains for that group.
                foreach (DataRow dr2 in loReturn.Select("([action]='todelete' or [action]='tasktodelete') and [softwaregroupid]='" + dr["softwaregroupid"].ToString() + "'"))
                {
                    dr2["deleted"] = true;
                }
            }

            foreach (DataRow dr in loReturn.Select("[action]='listtoadd'"))
            {
                writeToLogFile("listtoadd: " + dr["softwaregroupid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                // Likewise, per-entry and task additions are dropped when the whole group is being
                // added. "condition" and "removedouble" rows are never marked and always survive.
                foreach (DataRow dr2 in loReturn.Select("([action]='toadd' OR [action]='tasktoadd') and [softwaregroupid]='" + dr["softwaregroupid"].ToString() + "'"))
                {
                    dr2["deleted"] = true;
                }
            }

            // Clone copies the column schema without rows. Only unmarked rows are then copied
            // across column by column, which keeps the action order.
            DataTable lbdtReturn = loReturn.Clone();
            foreach (DataRow dr in loReturn.Select("[deleted]=false"))
            {
                DataRow ldr = lbdtReturn.NewRow();
                foreach (DataColumn dc in lbdtReturn.Columns)
                {
                    ldr[dc.ColumnName] = dr[dc.ColumnName];
                }
                lbdtReturn.Rows.Add(ldr);
            }
            // Restores the default isolation level on this connection before disconnecting.
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loWebSQL.Connected = false;
            loWebSQL = null;
            writeToLogFile("profilegetdataverify: " + lbdtReturn.Rows.Count.ToString(),WelraNex.ClueLogLevel._2_INFO);
            return lbdtReturn;

        }

        /// <summary>
        /// Returns every pe_softwaregroup row of one client, ordered by sTitle, or an empty table
        /// when the client has none.
        /// </summary>
        public static System.Data.DataTable profileGetDataSoftwareGroups(string lsClientId, string lsConnectionString)
        {

            elements.clsDB loWebSQL = new elements.clsDB("");
            loWebSQL.ConnectionString = lsConnectionString;
            // Gives this read a longer timeout than the clsDB default. The unit is whatever clsDB
            // uses.
            loWebSQL.TimeOut = 1800;
            loWebSQL.Connected = true;
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            System.Data.DataTable loReturn;
            /* 1. get all software groups */
            string lsSQL = "";
            lsSQL = lsSQL + "select * from pe_softwaregroup ";
            // The client id is quote-doubled and null becomes empty, as in profileGetDataVerify.
            lsSQL = lsSQL + "where pe_softwaregroup.client_id='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            lsSQL = lsSQL + "order by pe_softwaregroup.sTitle asc ";


            // Reading happens between setting READ UNCOMMITTED and restoring READ COMMITTED, so
            // the reset always follows the query.
            loReturn = loWebSQL.GetDataTable(lsSQL, true);
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loWebSQL.Connected = false;
            return loReturn;
        }

        /// <summary>
        /// Returns one row per group-to-profile relation for the client's groups, with the group,
        /// relation and profile columns side by side.
        /// </summary>
        public static System.Data.DataTable profileGetDataSoftwareGroupRelations(string lsClientId, string lsConnectionString)
        {

            elements.clsDB loWebSQL = new elements.clsDB("");
            loWebSQL.ConnectionString = lsConnectionString;
            loWebSQL.TimeOut = 1800;
            loWebSQL.Connected = true;
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            System.Data.DataTable loReturn;
            /* 1. get all software groups */
            string lsSQL = "";
            lsSQL = lsSQL + "select * from pe_softwaregroup ";
            // These are inner joins, so a group with no relation, or a relation pointing to a
            // missing profile, does not appear.
            lsSQL = lsSQL + "join pe_softwaregrouprelation on pe_softwaregrouprelation.softwaregroup_id=pe_softwaregroup.softwaregroup_id ";
            lsSQL = lsSQL + "join pe_profile on pe_profile.profile_id=pe_softwaregrouprelation.profile_id ";
            lsSQL = lsSQL + "where pe_softwaregroup.client_id='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            lsSQL = lsSQL + "order by pe_softwaregroup.sTitle asc ";

            loReturn = loWebSQL.GetDataTable(lsSQL, true);
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loWebSQL.Connected = false;
            return loReturn;
        }

        /// <summary>
        /// Takes a client id rather than a profile id and lists every group of that client. Groups
        /// that are related to profiles repeat once per relation.
        /// </summary>
        public static System.Data.DataTable profileGetDataSoftwareListForProfile(string lsClientId, string lsConnectionString)
        {

            elements.clsDB loWebSQL = new elements.clsDB("");
            loWebSQL.ConnectionString = lsConnectionString;
            loWebSQL.TimeOut = 1800;
            loWebSQL.Connected = true;
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            System.Data.DataTable loReturn;

            string lsSQL = "";
            lsSQL = lsSQL + "select * from pe_softwaregroup ";
            // Outer joins keep groups with no relation, and their relation and profile columns
            // come back null.
            lsSQL = lsSQL + "left outer join pe_softwaregrouprelation on pe_softwaregroup.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id  ";
            lsSQL = lsSQL + "left outer join pe_profile on pe_profile.profile_id=pe_SoftwareGroupRelation.profile_id  ";
            lsSQL = lsSQL + "where pe_softwaregroup.client_id='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            // In SQL Server, nulls sort first in ascending order, so unrelated groups come before
            // the ordered relations.
            lsSQL = lsSQL + "order by pe_SoftwareGroupRelation.iOrder asc ";
            // Logs the full statement, including the client id.
            writeToLogFile(lsSQL,WelraNex.ClueLogLevel._2_INFO);
            loReturn = loWebSQL.GetDataTable(lsSQL, true);
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loWebSQL.Connected = false;
            return loReturn;
        }

        /// <summary>
        /// Returns the contents of one software group in content order, enriched with deploy,
        /// release, package, software, manufacturer and productive-package data where those rows
        /// exist.
        /// </summary>
        public static System.Data.DataTable profileGetDataSoftwareList(string lsSoftwareGroupId, string lsConnectionString)
        {

            elements.clsDB loWebSQL = new elements.clsDB("");
            loWebSQL.ConnectionString = lsConnectionString;
            loWebSQL.TimeOut = 1800;
            loWebSQL.Connected = true;
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            System.Data.DataTable loReturn;

            string lsSQL = "";
            // Adds the content's iOrder again under the name iGroupOrder, next to the columns
            // brought in by select *.
            lsSQL = lsSQL + "select *, pe_SoftwareGroupContent.[iOrder] [iGroupOrder] from pe_softwaregroup ";
            lsSQL = lsSQL + "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id ";
            // Outer joins keep content rows whose deploy_id has no matching pe_DeployXML row, such
            // as task entries. Their enrichment columns are null.
            lsSQL = lsSQL + "left outer join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
            lsSQL = lsSQL + "left outer join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsSQL = lsSQL + "left outer join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsSQL = lsSQL + "left outer join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsSQL = lsSQL + "left outer join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
			lsSQL = lsSQL + "left outer join pe_ProductivePackage on pe_ProductivePackage.Id=pe_Release.ReleaseID ";
            // The group id is quote-doubled, and null becomes an empty string.
            lsSQL = lsSQL + "where pe_softwaregroup.softwaregroup_id='" + (lsSoftwareGroupId ?? "").Replace("'", "''") + "' ";
            lsSQL = lsSQL + "order by pe_SoftwareGroupContent.iOrder asc ";

            // The result is returned as loaded. The connection is disconnected after the isolation
            // level is restored.
            loReturn = loWebSQL.GetDataTable(lsSQL, true);
            loWebSQL.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loWebSQL.Connected = false;
            return loReturn;
        }



    }
}

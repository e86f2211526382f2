/*
 * Cleans up and reconciles the known-software inventory of one guideline, working directly on SQL
 * tables through a single clsDB connection. It first merges duplicate releases and removes
 * releases that no relation points at. It then replays journal entries whose HashReference matches
 * a relation hash, rewriting product, manufacturer or originalsoftwareid meta, or moving a
 * relation to another software. When an originalsoftwareid entry was replayed, family ids are
 * added from an XML file under the map path. Two final passes copy originalsoftwareid and then
 * originalfamilyid meta from one software row to the next row with the same manufacturer and
 * product.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// lsGuidelineId is put into SQL and filter text with its single quotes doubled; lsMapPath
        /// is the folder that holds content\familyinfoslim.xml.
        /// </summary>
        public static void inventoryApplyJournal(String lsClientId, String lsGuidelineId, String lsConnectionString, String lsMapPath)
        {
            // The helper is built with an empty argument, then given the connection string and a
            // timeout of 1800, and is opened by setting Connected; every later command goes
            // through this one connection.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            writeToLogFile("inventoryApplyJournal", WelraNex.ClueLogLevel._2_INFO);

            // Under READ UNCOMMITTED the reads below take no shared locks and may see uncommitted
            // data; the level holds for the session until it is set back at the end.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // These values remember the previous row, so the loop can tell whether the current
            // release repeats it; the kept id is the release that duplicates are merged into.
            string lsPreviousKnownSoftwareReleaseId = "";
            string lsPreviousReleaseName = "";
            string lsPreviousKnownSoftwareId = "";
            // Selects this guideline's releases whose software id and release name occur more than
            // once in inv_KnownSoftwareRelease. A duplicate is only recognised when it comes
            // directly after a row with the same pair.
            foreach (DataRow loRow in loDB.GetDataTable("select main.* from inv_knownsoftwarerelease main join inv_knownsoftware on inv_knownsoftware.id=main.knownsoftwareid where (select count(*) from inv_KnownSoftwareRelease sub where sub.knownsoftwareid=main.knownsoftwareid and main.ReleaseName=sub.ReleaseName)>1 and guidelineid='" + lsGuidelineId.Replace("'", "''") + "'", true).Rows)
            {
                // Example: rows A, B, C with the same software and name "1.0": A fails the test
                // and its id is kept; B and C match, so their relations move to A and they are
                // deleted, while the kept id stays A.
                if (loRow["releasename"].ToString() == lsPreviousReleaseName && lsPreviousKnownSoftwareId == loRow["knownsoftwareid"].ToString())
                {
                    // Relations are repointed before the delete so none is left holding the id of
                    // a release that no longer exists.
                    string lsReleaseCommand = "UPDATE [inv_knownsoftwarereleaserelation] set [KnownSoftwareReleaseId]='" + lsPreviousKnownSoftwareReleaseId + "' where [KnownSoftwareReleaseId]='" + loRow["id"].ToString() + "'";
                    writeToLogFile(lsReleaseCommand, WelraNex.ClueLogLevel._2_INFO);

                    loDB.ExecuteCommand(lsReleaseCommand);

                    lsReleaseCommand = "DELETE FROM [inv_knownsoftwarerelease] where [id]='" + loRow["id"].ToString() + "'";
                    writeToLogFile(lsReleaseCommand, WelraNex.ClueLogLevel._2_INFO);

                    loDB.ExecuteCommand(lsReleaseCommand);
                }
                else
                {
                    // Only a row that starts a new pair changes the kept id, so later duplicates
                    // keep merging into the first one.
                    lsPreviousKnownSoftwareReleaseId = loRow["id"].ToString();
                }

                // Name and software id are remembered for every row, merged or not.
                lsPreviousReleaseName = loRow["releasename"].ToString(); ;
                lsPreviousKnownSoftwareId = loRow["knownsoftwareid"].ToString();
            }

            // Removes every release, in any guideline, that no relation points at, including
            // releases emptied by the merge above; this statement has no guideline filter.
            loDB.ExecuteCommand("delete from inv_KnownSoftwareRelease where(select top(1) [id] from inv_KnownSoftwareReleaseRelation where inv_KnownSoftwareReleaseRelation.KnownSoftwareReleaseId=inv_KnownSoftwareRelease.id) IS null");

            // Set only by the originalsoftwareid branch; it decides whether the family lookup from
            // the XML file runs later.
            bool fix = false;

            // Both tables are read once, before any journal entry is applied, so the loop works on
            // this snapshot and does not see changes made by earlier entries.
            DataTable dtSoftwareRelease = loDB.GetDataTable("select * from inv_knownsoftwarereleaserelation join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_KnownSoftwareReleaseRelation.KnownSoftwareReleaseId join inv_knownsoftware on inv_knownsoftware.id=inv_knownsoftwarerelease.knownsoftwareid where inv_knownsoftware.guidelineid='" + lsGuidelineId.Replace("'", "''") + "'", true);
            DataTable dtJournal = loDB.GetDataTable("select * from inv_journal where guidelineid='" + lsGuidelineId.Replace("'", "''") + "'", true);
            foreach (DataRow loRow in dtSoftwareRelease.Rows)
            {
                // DataTable.Select filters the journal in memory; quotes in the hash are doubled
                // because the filter expression uses quoted string literals. One relation can
                // match several journal rows, and each of them is applied.
                foreach (DataRow loJournalRow in dtJournal.Select("HashReference='" + loRow["relationhashmd5"].ToString().Replace("'", "''") + "'"))
                {
                    // Logs every column of the matched journal row before its action runs.
                    foreach (DataColumn col in dtJournal.Columns)
                    {
                        writeToLogFile("col " + col.ColumnName + "=" + loJournalRow[col.ColumnName], WelraNex.ClueLogLevel._2_INFO);
                    }
                    writeToLogFile("journalrow action is " + loJournalRow["action"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                    // The action text picks the change; matching is exact and case-sensitive, so
                    // any other value falls to the default branch and is only logged.
                    switch (loJournalRow["action"].ToString())
                    {
                        case "originalsoftwareid":
                            writeToLogFile("action is x " + loJournalRow["action"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found originalsoftwareid fix hashref " + loJournalRow["HashReference"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found originalsoftwareid fix Parameter0 " + loJournalRow["Parameter0"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found originalsoftwareid ", WelraNex.ClueLogLevel._2_INFO);
                            // The software's old originalsoftwareid meta is deleted first, so
                            // after the insert it holds a single entry whose value is Parameter0.
                            loDB.ExecuteCommand("DELETE FROM [inv_KnownSoftwareMeta] where [knownsoftwareid]='" + loRow["knownsoftwareid"].ToString() + "' and [name]='originalsoftwareid' ");
                            writeToLogFile("INSERT INTO [inv_KnownSoftwareMeta] ([id], [knownsoftwareid], [name], [value]) VALUES ('" + Guid.NewGuid() + "','" + loRow["knownsoftwareid"].ToString() + "','originalsoftwareid', '" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "')", WelraNex.ClueLogLevel._2_INFO);
                            // The logged statement and the executed one each call Guid.NewGuid, so
                            // the id written to the log differs from the id stored.
                            loDB.ExecuteCommand("INSERT INTO [inv_KnownSoftwareMeta] ([id], [knownsoftwareid], [name], [value]) VALUES ('" + Guid.NewGuid() + "','" + loRow["knownsoftwareid"].ToString() + "','originalsoftwareid', '" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "')");

                            fix = true;
                            break;
                        case "product":
                            writeToLogFile("action is x " + loJournalRow["action"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found product fix hashref " + loJournalRow["HashReference"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found product fix Parameter0 " + loJournalRow["Parameter0"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found product ", WelraNex.ClueLogLevel._2_INFO);
                            // A failed update is logged and swallowed, so the remaining journal
                            // rows are still applied.
                            try
                            {
                                writeToLogFile("UPDATE [inv_KnownSoftware] set [product]='" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "' where id='" + loRow["knownsoftwareid"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                                loDB.ExecuteCommand("UPDATE [inv_KnownSoftware] set [product]='" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "' where id='" + loRow["knownsoftwareid"].ToString() + "'");
                            }
                            catch (Exception Ex)
                            {
                                writeToLogFile("error " + Ex.Message, WelraNex.ClueLogLevel._2_INFO);
                            }
                            break;
                        // Same as the product branch but sets the manufacturer column, without the
                        // preceding log lines.
                        case "manufacturer":
                            try
                            {
                                writeToLogFile("UPDATE [inv_KnownSoftware] set [manufacturer]='" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "' where id='" + loRow["knownsoftwareid"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                                loDB.ExecuteCommand("UPDATE [inv_KnownSoftware] set [manufacturer]='" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "' where id='" + loRow["knownsoftwareid"].ToString() + "'");
                            }
                            catch (Exception Ex)
                            {
                                writeToLogFile("error " + Ex.Message, WelraNex.ClueLogLevel._2_INFO);
                            }
                            break;
                        // The software owning the relation whose hash is Parameter0 becomes the
                        // target; the relation whose hash is HashReference is the one looked at
                        // for moving.
                        case "managed":
                            writeToLogFile("action is x " + loJournalRow["action"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found managed fix knownsoftwareid " + loRow["knownsoftwareid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found managed fix hashref " + loJournalRow["HashReference"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found managed fix Parameter0 " + loJournalRow["Parameter0"].ToString(), WelraNex.ClueLogLevel._2_INFO);


                            string lsMustKnownSoftwareId = "";
                            // If several rows share the hash, the last one wins; if none, the
                            // target id stays empty.
                            foreach (DataRow Row in loDB.GetDataTable("select * from inv_KnownSoftwareReleaseRelation join inv_knownsoftwarerelease on inv_knownsoftwarerelease.id=inv_knownsoftwarereleaserelation.KnownSoftwareReleaseId where RelationHashMD5='" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "'",true).Rows)
                            {
                                lsMustKnownSoftwareId = Row["knownsoftwareid"].ToString();
                            }

                            string lsCurrentKnownSoftwareId = "";
                            string lsCurrentRelationId = "";
                            // The current software id and the id read from this result both come
                            // from the last matching row.
                            foreach (DataRow Row in loDB.GetDataTable("select * from inv_KnownSoftwareReleaseRelation join inv_knownsoftwarerelease on inv_knownsoftwarerelease.id=inv_knownsoftwarereleaserelation.KnownSoftwareReleaseId where RelationHashMD5='" + loJournalRow["HashReference"].ToString().Replace("'", "''") + "'",true).Rows)
                            {
                                lsCurrentKnownSoftwareId = Row["knownsoftwareid"].ToString();
                                lsCurrentRelationId = Row["id"].ToString();
                            }
                            // Nothing changes when both lookups give the same software id,
                            // including when both find nothing. If only one lookup finds a row,
                            // the ids differ and the statements below run with an empty id on one
                            // side.
                            if (lsMustKnownSoftwareId != lsCurrentKnownSoftwareId)
                            {

                                writeToLogFile("found managed fix lsMustKnownSoftwareId " + lsMustKnownSoftwareId, WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("found managed fix lsCurrentKnownSoftwareId " + lsCurrentKnownSoftwareId, WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("found managed fix lsCurrentRelationId " + lsCurrentRelationId, WelraNex.ClueLogLevel._2_INFO);
                                // Meta rows move to the target software before the release record
                                // is repointed and the delete against inv_knownsoftware is issued.
                                loDB.ExecuteCommand("update inv_knownsoftwaremeta set knownsoftwareid='" + lsMustKnownSoftwareId + "' where knownsoftwareid='" + lsCurrentKnownSoftwareId + "'");
                                writeToLogFile("update inv_KnownSoftwareRelease set knownsoftwareid='" + lsMustKnownSoftwareId + "' where id='" + lsCurrentRelationId + "'", WelraNex.ClueLogLevel._2_INFO);
                                loDB.ExecuteCommand("update inv_KnownSoftwareRelease set knownsoftwareid='" + lsMustKnownSoftwareId + "' where id='" + lsCurrentRelationId + "'");

                                loDB.ExecuteCommand("delete from inv_knownsoftware where knownsoftwareid='" + lsCurrentKnownSoftwareId + "'");
                            }
                            break;
                        // Same steps as the managed branch, but both hashes are looked up in
                        // inv_KnownSoftwareRelation alone, without the release join, and that
                        // table's row is the one repointed.
                        case "detected":
                            writeToLogFile("action is x " + loJournalRow["action"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found detected fix knownsoftwareid " + loRow["knownsoftwareid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found detected fix hashref " + loJournalRow["HashReference"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("found detected fix Parameter0 " + loJournalRow["Parameter0"].ToString(), WelraNex.ClueLogLevel._2_INFO);


                            string lsMustKnownSoftwareId2 = "";
                            foreach (DataRow Row in loDB.GetDataTable("select * from inv_KnownSoftwareRelation where RelationHashMD5='" + loJournalRow["Parameter0"].ToString().Replace("'", "''") + "'", true).Rows)
                            {
                                lsMustKnownSoftwareId2 = Row["knownsoftwareid"].ToString();
                            }

                            string lsCurrentKnownSoftwareId2 = "";
                            string lsCurrentRelationId2 = "";
                            foreach (DataRow Row in loDB.GetDataTable("select * from inv_KnownSoftwareRelation where RelationHashMD5='" + loJournalRow["HashReference"].ToString().Replace("'", "''") + "'", true).Rows)
                            {
                                lsCurrentKnownSoftwareId2 = Row["knownsoftwareid"].ToString();
                                lsCurrentRelationId2 = Row["id"].ToString();
                            }
                            if (lsMustKnownSoftwareId2 != lsCurrentKnownSoftwareId2)
                            {

                                writeToLogFile("found detected fix lsMustKnownSoftwareId " + lsMustKnownSoftwareId2, WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("found detected fix lsCurrentKnownSoftwareId " + lsCurrentKnownSoftwareId2, WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("found detected fix lsCurrentRelationId " + lsCurrentRelationId2, WelraNex.ClueLogLevel._2_INFO);
                                loDB.ExecuteCommand("update inv_knownsoftwaremeta set knownsoftwareid='" + lsMustKnownSoftwareId2 + "' where knownsoftwareid='" + lsCurrentKnownSoftwareId2 + "'");
                                writeToLogFile("update inv_knownsoftwarerelation set knownsoftwareid='" + lsMustKnownSoftwareId2 + "' where id='" + lsCurrentRelationId2 + "'", WelraNex.ClueLogLevel._2_INFO);
                                loDB.ExecuteCommand("update inv_knownsoftwarerelation set knownsoftwareid='" + lsMustKnownSoftwareId2 + "' where id='" + lsCurrentRelationId2 + "'");

                                loDB.ExecuteCommand("delete from inv_knownsoftware where knownsoftwareid='" + lsCurrentKnownSoftwareId2 + "'");
                            }
                            break;
                        default:
                            writeToLogFile("action is " + loJournalRow["action"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            break;
                    }
                }
            }

            // The family step runs only when at least one originalsoftwareid entry was applied in
            // this call.
            if (fix == true)
            {
                try
                {
                    DataSet loDS = new DataSet();
                    // The XML is read into a DataSet and only its first table is used; a missing
                    // or unreadable file throws, and the empty catch below skips the whole step.
                    loDS.ReadXml(lsMapPath + "\\content\\familyinfoslim.xml");


                    // Picks originalsoftwareid meta of software that has no originalfamilyid yet;
                    // the query has no guideline filter, so it covers software of every guideline.
                    foreach (DataRow loRow in loDB.GetDataTable("select * from inv_KnownSoftwareMeta main where name='originalsoftwareid' and (select top(1) [id] from inv_KnownSoftwareMeta sub where sub.knownsoftwareid=main.knownsoftwareid and sub.name='originalfamilyid') is null", true).Rows)
                    {
                        // Each table row whose softwareid equals the meta value adds one
                        // originalfamilyid entry holding that row's id, so several matching rows
                        // add several entries.
                        foreach (DataRow loFamilyInfoRow in loDS.Tables[0].Select("softwareid='" + loRow["value"].ToString().Replace("'", "''") + "'"))
                        {
                            writeToLogFile("INSERT INTO [inv_KnownSoftwareMeta] ([id], [knownsoftwareid], [name], [value]) VALUES ('" + Guid.NewGuid() + "','" + loRow["knownsoftwareid"].ToString().Replace("'", "''") + "','originalfamilyid', '" + loFamilyInfoRow["id"].ToString().Replace("'", "''") + "')", WelraNex.ClueLogLevel._2_INFO);
                            loDB.ExecuteCommand("INSERT INTO [inv_KnownSoftwareMeta] ([id], [knownsoftwareid], [name], [value]) VALUES ('" + Guid.NewGuid() + "','" + loRow["knownsoftwareid"].ToString().Replace("'", "''") + "','originalfamilyid', '" + loFamilyInfoRow["id"].ToString().Replace("'", "''") + "')");
                        }
                    }
                }
                catch { }
            }

            // Lists this guideline's software with one originalsoftwareid and one originalfamilyid
            // meta value as columns. Sorting originalsoftwareid descending puts rows without a
            // value after rows with one in the same manufacturer and product, since SQL Server
            // sorts NULL lowest.
            string lsCommand = "";
            lsCommand += "select [id], Manufacturer, Product, ";
            lsCommand += "(select top(1) [value] from inv_KnownSoftwareMeta where [name]='originalsoftwareid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originalsoftwareid], ";
            lsCommand += "(select top(1) [value] from inv_KnownSoftwareMeta where [name]='originalfamilyid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originalfamilyid] ";
            lsCommand += "from inv_KnownSoftware ";
            lsCommand += "where GuidelineId='" + lsGuidelineId.Replace("'", "''") + "' ";
            lsCommand += "order by Manufacturer asc, product asc, [originalsoftwareid] desc ";

            // A NULL meta value reads as an empty string through ToString, so empty and missing
            // values are treated alike.
            string lsManufacturer = "";
            string lsProduct = "";
            string lsPreviousOriginalsoftwareid = "";
            foreach (DataRow loDataRow in loDB.GetDataTable(lsCommand, true).Rows)
            {
                // A row is filled only when it has the previous row's manufacturer and product and
                // no originalsoftwareid of its own. Example: (M, P, "42") then (M, P, NULL): the
                // second row gets "42"; a following (M, Q, NULL) is left alone because the product
                // differs.
                if (lsManufacturer == loDataRow["manufacturer"].ToString() && lsProduct == loDataRow["product"].ToString() && loDataRow["originalsoftwareid"].ToString() == "")
                {
                    // Any leftover originalsoftwareid meta is removed first, and the copy is
                    // skipped when the previous row had no value either.
                    loDB.ExecuteCommand("delete from inv_knownsoftwaremeta where knownsoftwareid='" + loDataRow["id"].ToString() + "' and name='originalsoftwareid'");
                    if (lsPreviousOriginalsoftwareid != "")
                    {
                        loDB.ExecuteCommand("insert into inv_knownsoftwaremeta (id, knownsoftwareid, name, value) VALUES ('" + Guid.NewGuid() + "','" + loDataRow["id"].ToString().Replace("'", "''") + "','originalsoftwareid','" + lsPreviousOriginalsoftwareid.Replace("'", "''") + "')");
                    }
                }

                lsManufacturer = loDataRow["manufacturer"].ToString();
                lsProduct = loDataRow["product"].ToString();
                // The remembered value comes from the query result, not from rows inserted during
                // this loop.
                lsPreviousOriginalsoftwareid = loDataRow["originalsoftwareid"].ToString();
            }

            // The same query is built and run again, so this pass sees the originalsoftwareid
            // values written by the pass above.
            lsCommand = "";
            lsCommand += "select [id], Manufacturer, Product, ";
            lsCommand += "(select top(1) [value] from inv_KnownSoftwareMeta where [name]='originalsoftwareid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originalsoftwareid], ";
            lsCommand += "(select top(1) [value] from inv_KnownSoftwareMeta where [name]='originalfamilyid' and inv_KnownSoftwareMeta.KnownSoftwareId=inv_KnownSoftware.id) [originalfamilyid] ";
            lsCommand += "from inv_KnownSoftware ";
            lsCommand += "where GuidelineId='" + lsGuidelineId.Replace("'", "''") + "' ";
            lsCommand += "order by Manufacturer asc, product asc, [originalsoftwareid] desc ";

            lsManufacturer = "";
            lsProduct = "";
            string lsPreviousOriginalfamilyid = "";
            foreach (DataRow loDataRow in loDB.GetDataTable(lsCommand, true).Rows)
            {
                // The test is the same as in the first pass, on originalsoftwareid; only
                // originalfamilyid meta is deleted and copied here.
                if (lsManufacturer == loDataRow["manufacturer"].ToString() && lsProduct == loDataRow["product"].ToString() && loDataRow["originalsoftwareid"].ToString() == "")
                {
                    loDB.ExecuteCommand("delete from inv_knownsoftwaremeta where knownsoftwareid='" + loDataRow["id"].ToString() + "' and name='originalfamilyid'");
                    if (lsPreviousOriginalfamilyid != "")
                    {
                        loDB.ExecuteCommand("insert into inv_knownsoftwaremeta (id, knownsoftwareid, name, value) VALUES ('" + Guid.NewGuid() + "','" + loDataRow["id"].ToString().Replace("'", "''") + "','originalfamilyid','" + lsPreviousOriginalfamilyid.Replace("'", "''") + "')");
                    }
                }

                lsManufacturer = loDataRow["manufacturer"].ToString();
                lsProduct = loDataRow["product"].ToString();
                // Unlike the first pass, the value remembered is the previous row's
                // originalfamilyid.
                lsPreviousOriginalfamilyid = loDataRow["originalfamilyid"].ToString();
            }

            // Returns the session to SQL Server's default isolation level before the connection is
            // closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            // Closing goes through the Connected property, the same switch that opened the
            // connection.
            loDB.Connected = false;
            loDB = null;
        }
    }
}

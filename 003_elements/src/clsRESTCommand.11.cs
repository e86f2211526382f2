/*
 * Queues deployment, import, order and patch-list work by writing rows into the database, through
 * a shared clsDB passed by reference into each method. Every SQL statement is built as a string,
 * and each caller-supplied value inside quotes goes through SqlEscape first. The install and
 * repair methods look up the computer's client, replace any open task for the same deployment, and
 * then raise a jobrequest flag for that computer. CreateManualSoftware builds a manufacturer,
 * software, package, release and deploy chain, ImportSoftware queues server actions, the order
 * methods add or remove rows in obk_SyncOrders, and PatchListModify edits patch-group membership.
 * Most paths end with a SysLog entry at level 5.
 */
using System;
using System.Data;
using System.Linq;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, for example
        /// a'b becomes a''b; null passes through as null rather than throwing.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the new task id, or an empty string when the computer id is empty or matches no
        /// trc_Computer row; in that case nothing is written.
        /// </summary>
        public static string RepairSoftware(ref clsDB lcDB,string lsComputerId, string lsDeployId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsTaskId = "";
            // If several rows matched, the last row's clientid would win; an empty result leaves
            // lsClientId empty, which blocks all later steps.
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM trc_Computer where Id='" + SqlEscape(lsComputerId) + "'", true).Rows)
            {
                lsClientId = dr["clientid"].ToString();
            }
            // Both checks are needed: an empty computer id is rejected even before the client
            // lookup could matter, and an unknown computer yields no client.
            if (lsComputerId != "" && lsClientId != "")
            {
                //DATE AUFRÄUMEN
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskInstallUninstallRepair] WHERE [ComputerId]='" + SqlEscape(lsComputerId) + "' AND [DeployId]='" + SqlEscape(lsDeployId) + "' AND [FinishDate] IS NULL");

                // NEUEN AUFTRAG ABLEGEN
                lsTaskId = System.Guid.NewGuid().ToString();
                // The fixed Type GUID is the only value in the inserted row that differs from
                // InstallSoftware; CreatedDate is local time formatted as yyyy-MM-ddTHH:mm:ss.
                lcDB.ExecuteCommand("insert into [pe_TaskInstallUninstallRepair] ([Id],[ComputerId], [Type], [DeployId], [CreatedDate]) VALUES ('" + lsTaskId + "', '" + SqlEscape(lsComputerId) + "', 'D04FF56D-0736-45D2-B039-CB154AA7EA8F', '" + SqlEscape(lsDeployId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                // AUFTRAGSREQUEST SETZEN
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + SqlEscape(lsComputerId) + "' AND [name]='jobrequest'");
                // Queries one row only to obtain the table's column layout; NewRow creates an
                // empty row with that schema, and no existing data is copied into it.
                DataRow dr = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                dr["Id"] = System.Guid.NewGuid().ToString();
                dr["ComputerId"] = lsComputerId;
                dr["name"] = "jobrequest";
                dr["value"] = "true";
                dr["TimeWritten"] = DateTime.Now;
                // The row is handed to ModifyRow together with the table name so it is written to
                // trc_ComputerMeta.
                lcDB.ModifyRow(dr, "trc_ComputerMeta");

                // Logged under the deployment category with the computer id as the subject.
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deployment, "repairsoftware", lsComputerId, "Repairing software " + lsDeployId + " to " + lsComputerId, lsMapPath);
            }
            return lsTaskId;
        }
        /// <summary>
        /// Same flow as RepairSoftware, differing only in the Type GUID of the task row and in the
        /// log text; returns an empty string when the computer or its client is unknown.
        /// </summary>
        public static string InstallSoftware(ref clsDB lcDB, string lsComputerId, string lsDeployId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsTaskId = "";
            // The client id read here scopes the SysLog entry and gates every write below.
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM trc_Computer where Id='" + SqlEscape(lsComputerId) + "'", true).Rows)
            {
                lsClientId = dr["clientid"].ToString();
            }
            if (lsComputerId != "" && lsClientId != "")
            {
                //DATE AUFRÄUMEN
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskInstallUninstallRepair] WHERE [ComputerId]='" + SqlEscape(lsComputerId) + "' AND [DeployId]='" + SqlEscape(lsDeployId) + "' AND [FinishDate] IS NULL");

                // NEUEN AUFTRAG ABLEGEN
                lsTaskId = System.Guid.NewGuid().ToString();
                lcDB.ExecuteCommand("insert into [pe_TaskInstallUninstallRepair] ([Id],[ComputerId], [Type], [DeployId], [CreatedDate]) VALUES ('" + lsTaskId + "', '" + SqlEscape(lsComputerId) + "', '4B7EFAC2-8A0A-439E-B3DF-13F671C63236', '" + SqlEscape(lsDeployId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                // AUFTRAGSREQUEST SETZEN
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + SqlEscape(lsComputerId) + "' AND [name]='jobrequest'");
                // Same schema-only read as in RepairSoftware; the new row is filled and then
                // written through ModifyRow.
                DataRow dr = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                dr["Id"] = System.Guid.NewGuid().ToString();
                dr["ComputerId"] = lsComputerId;
                dr["name"] = "jobrequest";
                dr["value"] = "true";
                dr["TimeWritten"] = DateTime.Now;
                lcDB.ModifyRow(dr, "trc_ComputerMeta");

                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deployment, "installsoftware", lsComputerId, "Installing software " + lsDeployId + " to " + lsComputerId, lsMapPath);
            }
            return lsTaskId;
        }
        /// <summary>
        /// Returns the id of a freshly created deploy row. Manufacturer and software rows are
        /// reused when they already exist, but each call creates a new package, release and deploy
        /// chain.
        /// </summary>
        public static string CreateManualSoftware(ref clsDB lcDB, string lsClientId,string lsManufacturer, string lsProduct, string lsVersion, string lsReleasename, string lsLanguages, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsDeployId = "";
            string lsManufacturerId = "";
            // schauen ob hersteller exisitert
            foreach (DataRow drManufacturer in lcDB.GetDataTable("select * from pe_manufacturer where manufacturertitle='"+SqlEscape(lsManufacturer)+"'", true).Rows)
            {
                // Manufacturers are matched by title only, not by client, so all clients share one
                // manufacturer row per title.
                lsManufacturerId = drManufacturer["manufacturerid"].ToString();
            }
            // An empty id after the lookup means no match, so a new manufacturer row is created
            // with deleted set to 0.
            if(lsManufacturerId == "")
            {
                lsManufacturerId = System.Guid.NewGuid().ToString();
                lcDB.ExecuteCommand("INSERT INTO [pe_Manufacturer] ([manufacturerid], [manufacturertitle], [deleted]) VALUES ('" + lsManufacturerId + "', '" + SqlEscape(lsManufacturer) + "', '0')");
            }
            // software raussuchen
            string lsSoftwareId = "";
            // Software is matched on product, version and client together; the same product and
            // version for another client creates a separate row.
            foreach (DataRow drSoftware in lcDB.GetDataTable("select * from pe_software where product='" + SqlEscape(lsProduct) + "' and [version]='" + SqlEscape(lsVersion) + "' and [client_id]='" + SqlEscape(lsClientId) + "'", true).Rows)
            {
                lsSoftwareId = drSoftware["softwareid"].ToString();
            }
            if (lsSoftwareId == "")
            {
                lsSoftwareId = System.Guid.NewGuid().ToString();
                // Each insert in this method is written to the log file first and then executed,
                // so the log shows the exact statement even if execution fails.
                writeToLogFile("INSERT INTO [pe_Software] ([SoftwareID], [ManufacturerID], [Product], [Version], [SoftwareTypeID], [client_id], [OriginalSoftwareID]) VALUES ('" + lsSoftwareId + "', '" + SqlEscape(lsManufacturerId) + "', '" + SqlEscape(lsProduct) + "', '" + SqlEscape(lsVersion) + "', 'c4e66fd0-9f84-438d-b949-77ce05db9f3f', '"+SqlEscape(lsClientId)+"', NULL)",false);
                lcDB.ExecuteCommand("INSERT INTO [pe_Software] ([SoftwareID], [ManufacturerID], [Product], [Version], [SoftwareTypeID], [client_id], [OriginalSoftwareID]) VALUES ('" + lsSoftwareId + "', '" + SqlEscape(lsManufacturerId) + "', '" + SqlEscape(lsProduct) + "', '" + SqlEscape(lsVersion) + "', 'c4e66fd0-9f84-438d-b949-77ce05db9f3f', '" + SqlEscape(lsClientId) + "', NULL)");
            }
            // All three ids are new on every call; the package points to the software, the release
            // to the package, and the deploy to the release, so the inserts must run in this
            // order.
            string lsPackageId= System.Guid.NewGuid().ToString();
            string lsReleaseId = System.Guid.NewGuid().ToString();
            lsDeployId = System.Guid.NewGuid().ToString();
            string PackageTypeID = "074F1E15-EB41-4994-8F78-70E7E0578A2B";
            // The architecture id is lowercased before insertion; the package type id is inserted
            // in the case shown.
            string ArchitectureID = "CB0CDBC3-C691-4374-B221-729C90461821".ToLower()+"";
            // paket
            writeToLogFile("INSERT INTO [pe_Package] ([PackageID], [SoftwareID], [PackageTypeID], [ArchitectureID], [PackageComment], [Deleted], [OriginalPackageID]) VALUES ('" + lsPackageId + "', '" + SqlEscape(lsSoftwareId) + "', '" + PackageTypeID + "', '" + ArchitectureID + "', '', '0', NULL)",false);
            lcDB.ExecuteCommand("INSERT INTO [pe_Package] ([PackageID], [SoftwareID], [PackageTypeID], [ArchitectureID], [PackageComment], [Deleted], [OriginalPackageID]) VALUES ('" + lsPackageId + "', '" + SqlEscape(lsSoftwareId) + "', '" + PackageTypeID + "', '" + ArchitectureID + "', '', '0', NULL)");

            // release
            writeToLogFile("INSERT INTO [pe_Release] ([ReleaseID], [PackageID], [ReleaseVersion], [ReleaseName], [ReleaseComment], [ReleaseOwner], [Deleted], [ProductCode], [UninstallKey], [OriginalReleaseID]) VALUES ('" + lsReleaseId + "', '" + lsPackageId + "', '', '', '', '0', '0', NULL, '', NULL)", false);
            lcDB.ExecuteCommand("INSERT INTO [pe_Release] ([ReleaseID], [PackageID], [ReleaseVersion], [ReleaseName], [ReleaseComment], [ReleaseOwner], [Deleted], [ProductCode], [UninstallKey], [OriginalReleaseID]) VALUES ('" + lsReleaseId + "', '" + lsPackageId + "', '', '', '', '0', '0', NULL, '', NULL)");

            // deploy
            writeToLogFile("INSERT INTO [pe_DeployXML] ([DeployID], [ReleaseID], [sDeployXML], [sDeployComment], [Deleted], [OriginalDeployID]) VALUES ('" + lsDeployId + "', '" + lsReleaseId + "', 'deploy.xml', '', '0', NULL)", false);
            lcDB.ExecuteCommand("INSERT INTO [pe_DeployXML] ([DeployID], [ReleaseID], [sDeployXML], [sDeployComment], [Deleted], [OriginalDeployID]) VALUES ('" + lsDeployId + "', '" + lsReleaseId + "', 'deploy.xml', '', '0', NULL)");
            // The caller receives the deploy id, which InstallSoftware and RepairSoftware take as
            // lsDeployId.
            return lsDeployId;
        }

        /// <summary>
        /// Each of the three non-empty source ids queues its own server action, so one call can
        /// queue up to three actions; the returned value is a new GUID on every call and is not
        /// stored anywhere.
        /// </summary>
        public static string ImportSoftware(ref clsDB lcDB, string lsClientId, string lsTargetServer, string lsDeployId, string lsMSStoreId, string lsWinget, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            // Only an empty string skips a branch; the comparison does not test for null.
            if (lsDeployId != "")
            {
                writeToLogFile("file is remote", false);

                // DEALTE ACTION IN DER WARTESCHLANGE
                lcDB.ExecuteCommand("DELETE FROM [pe_serveraction] WHERE [client_id]='" + SqlEscape(lsClientId) + "' AND [sAction]='importpackagefromproductive' and [sParameter] like '" + SqlEscape(lsDeployId) + "%'");

                // LEGE ACTION IN WARTSECHLANGE AN
                lcDB.ExecuteCommand("INSERT INTO [pe_serveraction] ([serveraction_id], [client_id], [sAction], [sParameter], [dDateTime]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + SqlEscape(lsClientId) + "', 'importpackagefromproductive', '" + SqlEscape(lsDeployId) + "00000000-0000-0000-0000-000000000000" + SqlEscape(lsTargetServer) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.library, "importsoftware", "", "Importing software " + lsDeployId + " to " + lsClientId, lsMapPath);
            }
            if (lsMSStoreId != "")
            {
                writeToLogFile("file is remote", false);

                // DEALTE ACTION IN DER WARTESCHLANGE
                lcDB.ExecuteCommand("DELETE FROM [pe_serveraction] WHERE [client_id]='" + SqlEscape(lsClientId) + "' AND [sAction]='importpackagefrommsstore' and [sParameter] like '" + SqlEscape(lsMSStoreId) + "%'");

                // LEGE ACTION IN WARTSECHLANGE AN
                lcDB.ExecuteCommand("INSERT INTO [pe_serveraction] ([serveraction_id], [client_id], [sAction], [sParameter], [dDateTime]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + SqlEscape(lsClientId) + "', 'importpackagefrommsstore', '" + SqlEscape(lsMSStoreId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.library, "importsoftware", "", "Importing software " + lsDeployId + " to " + lsClientId, lsMapPath);
            }

            if (lsWinget != "")
            {
                writeToLogFile("file is remote", false);

                // DEALTE ACTION IN DER WARTESCHLANGE
                lcDB.ExecuteCommand("DELETE FROM [pe_serveraction] WHERE [client_id]='" + SqlEscape(lsClientId) + "' AND [sAction]='importpackagefromwinget' and [sParameter] like '" + SqlEscape(lsWinget) + "%'");

                // LEGE ACTION IN WARTSECHLANGE AN
                lcDB.ExecuteCommand("INSERT INTO [pe_serveraction] ([serveraction_id], [client_id], [sAction], [sParameter], [dDateTime]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + SqlEscape(lsClientId) + "', 'importpackagefromwinget', '" + SqlEscape(lsWinget) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.library, "importsoftware", "", "Importing software " + lsDeployId + " to " + lsClientId, lsMapPath);
            }

            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns the new order id, or an empty string when a matching order already exists; an
        /// empty client id also returns a generated id even though no row is written.
        /// </summary>
        public static string OrderAdd(ref clsDB lcDB, string lsClientId, string lsManufacturer, string lsProduct, string lsVersion, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsOrderId = System.Guid.NewGuid().ToString();
            writeToLogFile("add order for " + lsClientId,false);
            // auftrag anlegen wenn nicht schon vorhanden
            Boolean bAlreadyInList = false;
            if (lsClientId != "")
            {
                // Statuses are sorted by iOrder so that Rows[0] below is the lowest-ordered
                // status; the table must contain at least one row for the insert to succeed.
                DataTable dt_orderstatus = lcDB.GetDataTable("select * from obk_CodeOrderStatus order by iOrder ASC",true);
                foreach (DataRow dr in lcDB.GetDataTable("select * from obk_SyncOrders where client_id='" + SqlEscape(lsClientId) + "'", true).Rows)
                {
                    // A duplicate needs manufacturer, product and version to match exactly; an
                    // empty version never counts as a duplicate, so orders without a version can
                    // be added repeatedly.
                    if (dr["sManufacturer"].ToString() == lsManufacturer && dr["sProductName"].ToString() == lsProduct && lsVersion != "" && dr["sVersion"].ToString() == lsVersion)
                    {
                        bAlreadyInList = true;
                    }
                }

                if (!bAlreadyInList)
                {
                    // neuer auftrag wird angelegt..
                    lcDB.ExecuteCommand("INSERT INTO [obk_SyncOrders] ([order_id], [client_id], [sManufacturer], [sProductName], [sVersion], [orderstatus_id], [iDeleted]) VALUES ('" +lsOrderId+"', '" +SqlEscape(lsClientId)+"', '"+SqlEscape(lsManufacturer)+"', '"+SqlEscape(lsProduct)+"', '"+SqlEscape(lsVersion)+"', '"+SqlEscape(dt_orderstatus.Rows[0]["orderstatus_id"].ToString())+ "','0')");

                    // hier wird der neue log für die erstellung des neuen auftrages angelegt
                    try
                    {
                        // The log insert is wrapped in try with an empty catch, so a failure here
                        // does not undo the order row already inserted above.
                        DataRow drLog = lcDB.GetDataTable("SELECT TOP(1) * FROM [obk_Log]", true).NewRow();
                        drLog["log_id"] = System.Guid.NewGuid().ToString();
                        drLog["order_id"] = lsOrderId;
                        drLog["user_id"] = lsUserId;
                        drLog["dDate"] = DateTime.Now;
                        string logtext = "statuschange:[orderstatus5]:[orderstatus5]";
                        drLog["sText"] = logtext;
                        lcDB.ModifyRow(drLog, "obk_Log");
                    }
                    catch { }

                    SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "adding order", "", "Adding Order " + lsOrderId + " for " + lsManufacturer + " " + lsProduct + " " + lsVersion, lsMapPath);
                }
            }

            // Clearing the id tells the caller that no new order was created.
            if (bAlreadyInList == true)
                lsOrderId = "";

            return lsOrderId;
        }



        /// <summary>
        /// Returns the given order id whether or not anything was removed; nothing happens when the
        /// id is empty or matches no order.
        /// </summary>
        public static string OrderRemove(ref clsDB lcDB, string lsOrderId, string lsMapPath, string lsUserId, string lsIPAddress)
        {
            string lsClientId = "";
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM obk_SyncOrders where order_id='" + SqlEscape(lsOrderId) + "'", true).Rows)
            {
                lsClientId = dr["client_id"].ToString();
            }
            if (lsClientId != "" && lsOrderId != "")
            {
                // Log and custom-field rows are deleted before the order itself, so none of them
                // is left referring to a removed order.
                lcDB.ExecuteCommand("DELETE FROM [obk_Log] WHERE [order_id]='" + SqlEscape(lsOrderId) + "'");
                lcDB.ExecuteCommand("DELETE FROM [obk_CustomFieldContent] WHERE [order_id]='" + SqlEscape(lsOrderId) + "'");
                lcDB.ExecuteCommand("DELETE FROM [obk_SyncOrders] WHERE [order_id]='" + SqlEscape(lsOrderId) + "'");
                try
                {
                    // Each of the three per-order folders under the client's data path is deleted
                    // recursively in its own try, so a missing folder does not stop the others or
                    // the SysLog call.
                    System.IO.Directory.Delete(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\instruction\" + lsOrderId + @"", true);
                }
                catch { }

                try
                {
                    System.IO.Directory.Delete(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"", true);
                }
                catch { }

                try
                {
                    System.IO.Directory.Delete(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\final\" + lsOrderId + @"", true);
                }
                catch { }
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "removing order", "", "Removing Order " + lsOrderId, lsMapPath);
            }
            return lsOrderId;
        }

        /// <summary>
        /// The title lookup below fills two local strings that no later step reads, and only the
        /// last returned row would count.
        /// </summary>
        public static void PatchListModify(ref clsDB lcDB, string lsClientId, string lsPatchGroupId, string lsUpdateId, string lsAction, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            writeToLogFile("patchlistmodify: " + lsAction,false);
            string lsPatchname = "";
            string lsPatchgrouptitle = "";
            foreach (DataRow dr in lcDB.GetDataTable("select *, (select top(1) [title] from trc_wu_UpdatePatchGroup where id='" + SqlEscape(lsPatchGroupId) + "') [patchgrouptitle] from trc_wu_Update where id='" + SqlEscape(lsUpdateId) + "'", true).Rows)
            {
                lsPatchname = dr["title"].ToString();
                lsPatchgrouptitle = dr["patchgrouptitle"].ToString();
            }
            // An action other than remove, add or lock matches no case and changes nothing.
            switch (lsAction)
            {
                case "remove":
                    lcDB.ExecuteCommand("DELETE FROM trc_wu_UpdatePatchGroupContent where UpdateId='" + SqlEscape(lsUpdateId) + "' AND [patchgroupid]='" + SqlEscape(lsPatchGroupId) + "'");
                    break;
                case "add":
                    // Deleting any existing entry first keeps one row per update and patch group,
                    // so switching between add and lock replaces the previous state.
                    lcDB.ExecuteCommand("DELETE FROM trc_wu_UpdatePatchGroupContent where UpdateId='" + SqlEscape(lsUpdateId) + "' AND [patchgroupid]='" + SqlEscape(lsPatchGroupId) + "'");
                    // Action 1 is stored for add and Action 2 for lock.
                    lcDB.ExecuteCommand("INSERT INTO trc_wu_UpdatePatchGroupContent ([id], [PatchGroupId], [UpdateId], [Action]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + SqlEscape(lsPatchGroupId) + "','" + SqlEscape(lsUpdateId) + "','1')");
                    break;
                case "lock":
                    // zuvor irgendeinen vorhandenen lock oder add löschen
                    lcDB.ExecuteCommand("DELETE FROM trc_wu_UpdatePatchGroupContent where UpdateId='" + SqlEscape(lsUpdateId) + "' AND [patchgroupid]='" + SqlEscape(lsPatchGroupId) + "'");
                    lcDB.ExecuteCommand("INSERT INTO trc_wu_UpdatePatchGroupContent ([id], [PatchGroupId], [UpdateId], [Action]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + SqlEscape(lsPatchGroupId) + "','" + SqlEscape(lsUpdateId) + "','2')");
                    break;
            }
        }

    }
}

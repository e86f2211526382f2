/*
 * Static REST handlers that create, modify and delete tickets, profiles, software lists,
 * list-to-profile links and whole clients by building SQL text and running it through the clsDB
 * instance passed by reference. Each handler first reads existing rows with GetDataTable. From
 * what it finds, it decides whether to insert, update, delete or return "error", then runs its
 * statements with ExecuteCommand. Caller-supplied strings are escaped with EscapeSqlLiteral. Most
 * handlers end by writing an audit entry with SysLog, passing the caller's user id, IP address and
 * map path through unchanged. Deletions remove child tables before their parents, because the
 * WHERE clauses find the rows that belong to a client or list through those parent tables.
 */
using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Web;
using System.Web.UI;
using System.IO;
using Newtonsoft.Json;
#pragma warning disable CS1591 //Ta bort k√§llkodsvarningar om saknad "kommentar f√∂r xml comment"

namespace elements
{
    /// <summary>
    /// The public commands for REST (or simple XmlHttpRequest in legacy versions of IE)
    /// </summary>
    public partial class clsRESTCommand
    {


        #region REST (simple HttpAPI) for tickets
        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI. 
        /// A new guid must be sent for ticket targetvalues.
        /// </summary>
        public static string TicketAddOrModify(ref clsDB lcDB, String lsClientId, String lsTicketId, String lsUserId, String lsIPAddress,
            String lsCategoryType, String lsTargetType, String lsTargetValue, String lsAssigneeId, string lsOwnerLogin, string lsOwnerPhone, String lsReferenceNumber,
            String lsProjectId, String lsProfileId, String lsTestId, String lsComputerId, string lsScheduledDate, string lsScheduledTime,
            String lsDescription, Int32 liPriority, Int32 liStatus, String lsMapPath)
        {
            // The existence check runs before an empty id is replaced, so it chooses between the
            // insert path and the modify path using the id exactly as the caller sent it. Any
            // matching row sets lbIsNew to false.
            Boolean lbIsNew = true;
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM [tic_ticket] WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'").Rows)
            {
                lbIsNew = false;
            }
            // An empty id gets a fresh Guid here. That Guid is the id every later statement uses,
            // and it is also the value returned, so the caller learns which ticket was created.
            if (lsTicketId == "")
            {
                lsTicketId = Guid.NewGuid().ToString();
            }

            if (lbIsNew)
            {
                writeToLogFile("this is a new ticket for clientid " + lsClientId);
                // Ticket numbers count per client. The TOP(1) query sorted descending returns the
                // client's highest number and the loop adds one, so a client whose highest ticket
                // is 41 gets 42. A client with no tickets keeps the starting value 1.
                Int64 liTicketNumber = 1;
                foreach (DataRow dr in lcDB.GetDataTable("SELECT TOP(1) * FROM [tic_ticket] where [clientid]='" + EscapeSqlLiteral(lsClientId) + "' ORDER BY [ticketnumber] DESC").Rows)
                {
                    liTicketNumber = System.Convert.ToInt64(dr["ticketnumber"]) + 1;
                }
                // These defaults apply only to new tickets. An empty target type becomes
                // "library", and a status of zero or below becomes 10, so the status update
                // further down writes 10 rather than 0.
                if (lsTargetType == "")
                {
                    lsTargetType = "library";
                }
                if (liStatus <= 0)
                {
                    liStatus = 10;
                }
                // The exact statement is written to the log file before it runs, so the log shows
                // the values inserted. The insert sets only the key fields. Description, owner,
                // assignee and the other columns are filled by the UPDATE statements after this
                // branch, which run for new and existing tickets alike.
                writeToLogFile("insert into tic_ticket ([id], [clientid], [ticketnumber], [categorytype], [targettype], [priority], [status]) VALUES ('" + EscapeSqlLiteral(lsTicketId) + "','" + EscapeSqlLiteral(lsClientId) + "','" + liTicketNumber.ToString() + "','" + EscapeSqlLiteral(lsCategoryType) + "','" + EscapeSqlLiteral(lsTargetType) + "', '" + liPriority.ToString() + "', '" + liStatus.ToString() + "')");
                lcDB.ExecuteCommand("insert into tic_ticket ([id], [clientid], [ticketnumber], [categorytype], [targettype], [priority], [status]) VALUES ('" + EscapeSqlLiteral(lsTicketId) + "','" + EscapeSqlLiteral(lsClientId) + "','" + liTicketNumber.ToString() + "','" + EscapeSqlLiteral(lsCategoryType) + "','" + EscapeSqlLiteral(lsTargetType) + "', '" + liPriority.ToString() + "', '" + liStatus.ToString() + "')");
                // The one-row query serves only to get the table's column layout: NewRow returns
                // an empty row with the tic_Log schema, which is filled here and saved through
                // ModifyRow. The ticket description becomes a "comment" entry with svalue -1, and
                // this entry is created only for new tickets.
                DataRow drLog = lcDB.GetDataTable("SELECT TOP(1) * FROM [tic_Log]").NewRow();
                drLog["id"] = Guid.NewGuid().ToString();
                drLog["ticketid"] = lsTicketId;
                drLog["stype"] = "comment";
                drLog["svalue"] = -1;
                drLog["sComment"] = lsDescription;
                drLog["dDateTime"] = DateTime.Now;
                // An empty user id is stored as a Guid built from a fixed string, so the userid
                // column never receives an empty string.
                if (lsUserId == "")
                {
                    drLog["userid"] = new Guid("00000000-0000-0000-0000-000000000000");
                }
                else
                {
                    drLog["userid"] = lsUserId;
                }
                lcDB.ModifyRow(drLog, "tic_Log");
                // log action
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.client, "Adding ticket " + liTicketNumber.ToString(), lsClientId, "", lsMapPath);
            }
            else
            {
                // log action
                Int64 liTicketNumber = 1;
                // Existing tickets keep their number; it is read here only to put it into the
                // audit message. If no row is found, the message uses the starting value 1.
                foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM [tic_ticket] where [id]='" + EscapeSqlLiteral(lsTicketId) + "'").Rows)
                {
                    liTicketNumber = System.Convert.ToInt64(dr["ticketnumber"]);
                }
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.client, "Modifying ticket " + liTicketNumber.ToString(), lsClientId, "", lsMapPath);
            }

            // From here each field gets its own UPDATE keyed on the ticket id. An empty target
            // value or category type leaves the stored value as it is. Description and owner login
            // are always overwritten, even with empty strings.
            if (lsTargetValue != "")
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [targetvalue]='" + EscapeSqlLiteral(lsTargetValue) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            if (lsCategoryType != "")
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [categorytype]='" + EscapeSqlLiteral(lsCategoryType) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [description]='" + EscapeSqlLiteral(lsDescription) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            // A negative status or priority leaves the stored value unchanged; zero and above are
            // written. For example, status -1 on an existing ticket keeps its current status,
            // while status 0 sets it to 0. On a new ticket the status is already above zero here.
            if (liStatus >= 0)
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [status]='" + liStatus.ToString() + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            if (liPriority >= 0)
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [priority]='" + liPriority.ToString() + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            // Assignee, project and phone are set to NULL when the argument is empty, so a caller
            // modifying a ticket has to resend these values to keep them.
            if (lsAssigneeId != "")
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [assigneeid]='" + EscapeSqlLiteral(lsAssigneeId) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            else
            {
                // Sets null
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [assigneeid]=NULL WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [ownerlogin]='" + EscapeSqlLiteral(lsOwnerLogin) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            if (lsProjectId != "")
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [projectid]='" + EscapeSqlLiteral(lsProjectId) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            else
            {
                // Sets null
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [projectid]=NULL WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            if (lsOwnerPhone != "")
            {
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [phone]='" + EscapeSqlLiteral(lsOwnerPhone) + "' WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }
            else
            {
                // Sets null
                lcDB.ExecuteCommand("UPDATE [tic_ticket] SET [phone]=NULL WHERE [id]='" + EscapeSqlLiteral(lsTicketId) + "'");
            }





            // Store OS meta information
            lcDB.ExecuteCommand("DELETE FROM [tic_TicketMeta] WHERE [sName]='profileid' AND [ticketid]='" + EscapeSqlLiteral(lsTicketId) + "'");
            // Each meta value is a name/value row in tic_TicketMeta. The DELETE just above removes
            // the previous row with that name before the optional insert. As a result, this method
            // leaves at most one row per name, and an empty argument clears the value.
            if (lsProfileId != "")
            {
                // Each meta row gets its own generated Guid as id; only the name and value differ
                // between the blocks.
                lcDB.ExecuteCommand("INSERT INTO [tic_TicketMeta] ([id], [TicketId], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsTicketId) + "','profileid','" + EscapeSqlLiteral(lsProfileId) + "')");
            }

            // Store reference number meta information
            lcDB.ExecuteCommand("DELETE FROM [tic_TicketMeta] WHERE [sName]='referencenumber' AND [ticketid]='" + EscapeSqlLiteral(lsTicketId) + "'");
            if (lsReferenceNumber != "")
            {
                lcDB.ExecuteCommand("INSERT INTO [tic_TicketMeta] ([id], [TicketId], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsTicketId) + "','referencenumber','" + EscapeSqlLiteral(lsReferenceNumber) + "')");
            }

            // Store test meta information
            lcDB.ExecuteCommand("DELETE FROM [tic_TicketMeta] WHERE [sName]='uattestid' AND [ticketid]='" + EscapeSqlLiteral(lsTicketId) + "'");
            if (lsTestId != "")
            {
                lcDB.ExecuteCommand("INSERT INTO [tic_TicketMeta] ([id], [TicketId], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsTicketId) + "','uattestid','" + EscapeSqlLiteral(lsTestId) + "')");
            }

            // Store test computer meta information
            lcDB.ExecuteCommand("DELETE FROM [tic_TicketMeta] WHERE [sName]='computerid' AND [ticketid]='" + EscapeSqlLiteral(lsTicketId) + "'");
            if (lsComputerId != "")
            {
                lcDB.ExecuteCommand("INSERT INTO [tic_TicketMeta] ([id], [TicketId], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsTicketId) + "','computerid','" + EscapeSqlLiteral(lsComputerId) + "')");
            }

            // Store scheduled date meta information
            lcDB.ExecuteCommand("DELETE FROM [tic_TicketMeta] WHERE [sName]='scheduleddate' AND [ticketid]='" + EscapeSqlLiteral(lsTicketId) + "'");
            // Scheduled date and time are stored as the strings received, without parsing, under
            // two separate names.
            if (lsScheduledDate != "")
            {
                lcDB.ExecuteCommand("INSERT INTO [tic_TicketMeta] ([id], [TicketId], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsTicketId) + "','scheduleddate','" + EscapeSqlLiteral(lsScheduledDate) + "')");
            }
            // Store scheduled time meta information
            lcDB.ExecuteCommand("DELETE FROM [tic_TicketMeta] WHERE [sName]='scheduledtime' AND [ticketid]='" + EscapeSqlLiteral(lsTicketId) + "'");
            if (lsScheduledTime != "")
            {
                lcDB.ExecuteCommand("INSERT INTO [tic_TicketMeta] ([id], [TicketId], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsTicketId) + "','scheduledtime','" + EscapeSqlLiteral(lsScheduledTime) + "')");
            }
            // Returns either the id the caller sent or the Guid generated above; this method has
            // no error return value.
            return lsTicketId;
        }
        #endregion




        #region REST (simple HttpAPI) for profiles

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI.
        /// </summary>
        public static string ProfileAdd(ref clsDB lcDB, String lsClientId, String lsProfileName, String lsProfileDescription, String lsCopyFrom,
            String lsOSBaseId, String lsUserId, String lsIPAddress, String lsMapPath)
        {
            // The profile is looked up by title within the client. If several rows match, the last
            // one read supplies the id.
            string lsProfileId = "";
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_Profile where profiletitle='" + EscapeSqlLiteral(lsProfileName) + "' and client_id='" + EscapeSqlLiteral(lsClientId) + "'").Rows)
            {
                lsProfileId = dr["profile_id"].ToString();
            }

            // Create profile
            if (lsProfileId == "")
            {
                // A new profile gets a generated Guid. It is concatenated into the statements
                // below without escaping, since it is created here and not taken from the caller.
                lsProfileId = Guid.NewGuid().ToString();
                lcDB.ExecuteCommand("INSERT INTO [pe_Profile] ([profile_id], [profiletitle], [client_id], [profiledescription]) VALUES ('" + lsProfileId + "','" + EscapeSqlLiteral(lsProfileName) + "','" + EscapeSqlLiteral(lsClientId) + "','" + EscapeSqlLiteral(lsProfileDescription) + "')");
            }
            else
            {
                // An existing title still gets its description updated. The method then returns
                // "error" and skips the OS base assignment and the audit entry.
                lcDB.ExecuteCommand("UPDATE [pe_Profile] SET [profiledescription]='" + EscapeSqlLiteral(lsProfileDescription) + "' WHERE [profile_id]='" + EscapeSqlLiteral(lsProfileId) + "'");
                return "error";
            }

            // Every new profile first receives this fixed osbase_id. The next statement replaces
            // it only when the caller passed a non-empty OS base id.
            lcDB.ExecuteCommand("UPDATE [pe_Profile] SET [osbase_id]='E582C236-52A2-4122-BFF1-05AF930B502C' WHERE [profile_id]='" + lsProfileId + "'");

            if (lsOSBaseId != "")
            {
                lcDB.ExecuteCommand("UPDATE [pe_Profile] SET [osbase_id]='" + EscapeSqlLiteral(lsOSBaseId) + "' WHERE [profile_id]='" + lsProfileId + "'");
            }

            // Log action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.profile, "Adding profile", lsProfileId, lsProfileName, lsMapPath);

            // Callers tell success from failure by comparing the result with "error"; on success
            // they receive the new profile id.
            return lsProfileId;
        }
        #endregion


        #region REST (simple HttpAPI) for profiles

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI.
        /// </summary>
        public static string ProfileRemove(ref clsDB lcDB, string lsProfileId, String lsUserId, String lsIPAddress, string lsMapPath)
        {
            // The client id is read before the delete because the audit entry, written after the
            // row is gone, still needs it. For an unknown profile it stays empty, and the audit
            // entry is written with an empty client id.
            string lsClientId = "";
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_Profile where profile_id='" + EscapeSqlLiteral(lsProfileId) + "'").Rows)
            {
                lsClientId = dr["client_id"].ToString();
            }
            // Only an empty profile id is rejected, returning "error" with no audit entry. A
            // non-empty id that matches no row still runs the DELETE, which removes nothing, and
            // the id is returned.
            if (lsProfileId != "")
            {
                lcDB.ExecuteCommand("DELETE FROM [pe_Profile] WHERE profile_id='" + EscapeSqlLiteral(lsProfileId) + "'");
            }
            else
            {
                return "error";
            }

            // log action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.profile, "Removing profile", lsProfileId, "", lsMapPath);
            return lsProfileId;
        }
        #endregion


        #region REST (simple HttpAPI) for software lists

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI.
        /// </summary>
        public static string SoftwareListAdd(ref clsDB lcDB, String lsClientId, String lsSoftwareListName, String lsDescription, String lsCopyFrom,
    String lsUserId, String lsIPAddress, string lsMapPath)
        {
            // Check software list title already exists
            string lsSoftwareListId = "";
            // Titles are unique per client. If a list with this sTitle already exists for the
            // client, the method returns "error" without writing or logging anything.
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_SoftwareGroup where sTitle='" + EscapeSqlLiteral(lsSoftwareListName) + "' and client_id='" + EscapeSqlLiteral(lsClientId) + "'").Rows)
            {
                lsSoftwareListId = dr["softwaregroup_id"].ToString();
            }

            // Create software list
            if (lsSoftwareListId == "")
            {
                // The generated id is both the new list's key and the object id in the audit
                // entry, and it is returned to the caller.
                lsSoftwareListId = Guid.NewGuid().ToString();
                lcDB.ExecuteCommand("INSERT INTO [pe_SoftwareGroup] ([softwaregroup_id], [sTitle], [client_id], [sDescription]) VALUES ('" + lsSoftwareListId + "','" + EscapeSqlLiteral(lsSoftwareListName) + "','" + EscapeSqlLiteral(lsClientId) + "','" + EscapeSqlLiteral(lsDescription) + "')");
            }
            else
            {
                return "error";
            }

            // Log action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.softwarelist, "Adding list", lsSoftwareListId, lsSoftwareListName, lsMapPath);

            return lsSoftwareListId;
        }
        #endregion


        #region REST (simple HttpAPI) for software lists

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI.
        /// </summary>
        public static string SoftwareListRemove(ref clsDB lcDB, string lsSoftwareListId, String lsUserId, String lsIPAddress, string lsMapPath)
        {
            // As in ProfileRemove, the client id is read before anything is deleted, so the audit
            // entry can name the client afterwards.
            string lsClientId = "";
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_softwaregroup where softwaregroup_id='" + EscapeSqlLiteral(lsSoftwareListId) + "'").Rows)
            {
                lsClientId = dr["client_id"].ToString();
            }

            if (lsSoftwareListId != "")
            {
                // Profile relations and list contents are removed before the list row, so no
                // relation or content row is left pointing at a removed list id.
                lcDB.ExecuteCommand("DELETE FROM [pe_SoftwareGroupRelation] WHERE [softwaregroup_id]='" + EscapeSqlLiteral(lsSoftwareListId) + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_SoftwareGroupContent] WHERE [softwaregroup_id]='" + EscapeSqlLiteral(lsSoftwareListId) + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_softwaregroup] WHERE [softwaregroup_id]='" + EscapeSqlLiteral(lsSoftwareListId) + "'");
            }
            else
            {
                return "error";
            }

            // log action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.softwarelist, "Removing list", lsSoftwareListId, "", lsMapPath);
            // Returns the id that was passed in. An id matching no list still returns it, after
            // three deletes that remove nothing.
            return lsSoftwareListId;
        }
        #endregion


        #region REST (simple HttpAPI) for software lists

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI. 
        /// </summary>
        public static string SoftwareListLink(ref clsDB lcDB, string lsSoftwareListId, string lsProfileId, String lsUserId, String lsIPAddress, string lsMapPath)
        {
            // No need to check existence of list and profile - will never be added any ways.
            lcDB.ExecuteCommand("DELETE FROM [pe_SoftwareGroupRelation] WHERE [softwaregroup_id]='" + EscapeSqlLiteral(lsSoftwareListId) + "' AND [profile_id]='" + EscapeSqlLiteral(lsProfileId) + "'");
            // The DELETE before this clears any existing relation for this list/profile pair, so
            // repeated calls leave one row, with iOrder reset to 0. No audit entry is written, and
            // the result is always an empty string.
            lcDB.ExecuteCommand("INSERT INTO [pe_SoftwareGroupRelation] ([table_id], [softwaregroup_id], [profile_id], [iOrder]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsSoftwareListId) + "','" + EscapeSqlLiteral(lsProfileId) + "', '0')");
            return "";
        }
        #endregion



        #region REST (simple HttpAPI) for software lists

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI. 
        /// </summary>
        public static string SoftwareListUnlink(ref clsDB lcDB, string lsSoftwareListId, string lsProfileId, String lsUserId, String lsIPAddress, string lsMapPath)
        {
            // Both the list and the profile must exist. The client id used for the audit entry
            // comes from the profile row, not from the list.
            bool profileFound = false;
            bool found = false;
            string lsClientId = "";
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_SoftwareGroup where softwaregroup_id='" + EscapeSqlLiteral(lsSoftwareListId) + "'").Rows)
            {
                found = true;
            }
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_profile where profile_id='" + EscapeSqlLiteral(lsProfileId) + "'").Rows)
            {
                profileFound = true;
                lsClientId = dr["client_id"].ToString();
            }

            // If either row is missing, the method returns "error" with nothing deleted or logged.
            // On success it returns an empty string rather than an id.
            if (profileFound && found)
            {
                lcDB.ExecuteCommand("DELETE FROM [pe_SoftwareGroupRelation] WHERE [softwaregroup_id]='" + EscapeSqlLiteral(lsSoftwareListId) + "' AND [profile_id]='" + EscapeSqlLiteral(lsProfileId) + "'");
            }
            else
            {
                return "error";
            }

            // The audit detail field carries the profile id, so the entry records both sides of
            // the removed relation.
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.softwarelist, "Removing relation", lsSoftwareListId, "profileid " + lsProfileId, lsMapPath);

            return "";
        }
        #endregion

        #region REST (simple HttpAPI) for clients

        /// <summary>
        /// REST API 
        /// Must be client handing all calls from source = WebAPI.
        /// </summary>
        public static bool ClientRemove(ref clsDB lcDB, string lsClientId, String lsMapPath, String lsUserId, String lsIPAddress)
        {
            // found becomes true only when a cus_Clients row exists. The two count checks below
            // can turn it back off.
            bool found = false;
            string lsSqlClientId = EscapeSqlLiteral(lsClientId);
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM cus_Clients where client_id='" + lsSqlClientId + "'").Rows)
            {
                found = true;
            }
            // A client with more than 30 computers, or more than 30 software rows, is not deleted.
            // For example, 31 rows in trc_Computer set found to false, so no database rows are
            // removed and the method returns false, while exactly 30 still passes. count(*) always
            // returns one row, so Rows[0][0] exists even for a client with no computers.
            if (System.Convert.ToInt32(lcDB.GetDataTable("SELECT count(*) FROM trc_Computer where clientid='" + lsSqlClientId + "'").Rows[0][0]) > 30)
            {
                found = false;
            }
            if (System.Convert.ToInt32(lcDB.GetDataTable("SELECT count(*) FROM pe_Software where client_id='" + lsSqlClientId + "'").Rows[0][0]) > 30)
            {
                found = false;
            }
            if (found)
            {
                // Running program and service rows are matched through their parent
                // cus_trc_RunningProgramOrService row with this client id. They must be deleted
                // while those parents still exist; otherwise the subquery finds nothing and the
                // rows stay. Each statement is first written to the log file and then run.
                writeToLogFile("delete from cus_trc_RunningProgram WHERE (SELECT TOP(1) id FROM  cus_trc_RunningProgramOrService where clientid='" + lsSqlClientId + "' and cus_trc_RunningProgramOrService.Id=cus_trc_RunningProgram.RunningProgramOrServiceId) IS NOT NULL ");
                lcDB.ExecuteCommand("delete from cus_trc_RunningProgram WHERE (SELECT TOP(1) id FROM  cus_trc_RunningProgramOrService where clientid='" + lsSqlClientId + "' and cus_trc_RunningProgramOrService.Id=cus_trc_RunningProgram.RunningProgramOrServiceId) IS NOT NULL ");
                writeToLogFile("delete from cus_trc_RunningService WHERE (SELECT TOP(1) id FROM  cus_trc_RunningProgramOrService where clientid='" + lsSqlClientId + "' and cus_trc_RunningProgramOrService.Id=cus_trc_RunningService.RunningProgramOrServiceId) IS NOT NULL ");
                lcDB.ExecuteCommand("delete from cus_trc_RunningService WHERE (SELECT TOP(1) id FROM  cus_trc_RunningProgramOrService where clientid='" + lsSqlClientId + "' and cus_trc_RunningProgramOrService.Id=cus_trc_RunningService.RunningProgramOrServiceId) IS NOT NULL ");
                writeToLogFile("delete from cus_trc_RunningProgramOrService where ClientId='" + lsSqlClientId + "' ");
                lcDB.ExecuteCommand("delete from cus_trc_RunningProgramOrService where ClientId='" + lsSqlClientId + "' ");
                // Infomation from computers
                writeToLogFile("delete from trc_Error where (select top(1) [Id] from trc_Computer where trc_Computer.ClientId='" + lsSqlClientId + "' AND trc_Computer.Id=trc_Error.ComputerId) IS NOT NULL ");
                // The error, file import and job history rows have no client column. They are
                // matched through trc_Computer, which is why trc_Computer is deleted only after
                // every per-computer table.
                lcDB.ExecuteCommand("delete from trc_Error where (select top(1) [Id] from trc_Computer where trc_Computer.ClientId='" + lsSqlClientId + "' AND trc_Computer.Id=trc_Error.ComputerId) IS NOT NULL ");
                writeToLogFile("delete from trc_FileImport where (select top(1) [Id] from trc_Computer where trc_Computer.ClientId='" + lsSqlClientId + "' AND trc_Computer.Id=trc_FileImport.ComputerId) IS NOT NULL ");
                lcDB.ExecuteCommand("delete from trc_FileImport where (select top(1) [Id] from trc_Computer where trc_Computer.ClientId='" + lsSqlClientId + "' AND trc_Computer.Id=trc_FileImport.ComputerId) IS NOT NULL ");
                writeToLogFile("delete from trc_JobHistory where (select top(1) [Id] from trc_Computer where trc_Computer.ClientId='" + lsSqlClientId + "' AND trc_Computer.Id=trc_JobHistory.ComputerId) IS NOT NULL ");
                lcDB.ExecuteCommand("delete from trc_JobHistory where (select top(1) [Id] from trc_Computer where trc_Computer.ClientId='" + lsSqlClientId + "' AND trc_Computer.Id=trc_JobHistory.ComputerId) IS NOT NULL ");
                // Deploy infomation for packages
                writeToLogFile("delete from pe_HistoryFinish where (select top(1) pe_history.id from pe_History join pe_Deploy on pe_deploy.id=pe_History.DeployId join pe_ProductivePackage on pe_ProductivePackage.Id=pe_deploy.PackageId where pe_ProductivePackage.ClientId='" + lsSqlClientId + "' and pe_History.Id=pe_HistoryFinish.HistoryId) is not null");
                // The deploy chain is removed bottom-up: finish rows through history, history
                // through deploy, assignments through deploy, and then deploy through package.
                // Each subquery joins through rows that are deleted after it.
                lcDB.ExecuteCommand("delete from pe_HistoryFinish where (select top(1) pe_history.id from pe_History join pe_Deploy on pe_deploy.id=pe_History.DeployId join pe_ProductivePackage on pe_ProductivePackage.Id=pe_deploy.PackageId where pe_ProductivePackage.ClientId='" + lsSqlClientId + "' and pe_History.Id=pe_HistoryFinish.HistoryId) is not null");
                writeToLogFile("delete from pe_History where (select top(1) pe_deploy.Id from pe_Deploy join pe_ProductivePackage on pe_ProductivePackage.Id=pe_deploy.PackageId where pe_ProductivePackage.ClientId='" + lsSqlClientId + "' and pe_deploy.Id=pe_History.DeployId) is not null");
                lcDB.ExecuteCommand("delete from pe_History where (select top(1) pe_deploy.Id from pe_Deploy join pe_ProductivePackage on pe_ProductivePackage.Id=pe_deploy.PackageId where pe_ProductivePackage.ClientId='" + lsSqlClientId + "' and pe_deploy.Id=pe_History.DeployId) is not null");
                writeToLogFile("delete from pe_Assignment where (select top(1) pe_Deploy.Id from pe_Deploy join pe_ProductivePackage on pe_ProductivePackage.Id=pe_deploy.PackageId where pe_ProductivePackage.ClientId='" + lsSqlClientId + "' and pe_Deploy.Id=pe_Assignment.DeployId) is not null");
                lcDB.ExecuteCommand("delete from pe_Assignment where (select top(1) pe_Deploy.Id from pe_Deploy join pe_ProductivePackage on pe_ProductivePackage.Id=pe_deploy.PackageId where pe_ProductivePackage.ClientId='" + lsSqlClientId + "' and pe_Deploy.Id=pe_Assignment.DeployId) is not null");
                writeToLogFile("delete from pe_Deploy where (select top(1) [Id] from pe_productivepackage where clientid='" + lsSqlClientId + "' and pe_ProductivePackage.Id=pe_deploy.PackageId) is not null ");
                lcDB.ExecuteCommand("delete from pe_Deploy where (select top(1) [Id] from pe_productivepackage where clientid='" + lsSqlClientId + "' and pe_ProductivePackage.Id=pe_deploy.PackageId) is not null ");
                // Packages
                writeToLogFile("delete from pe_ComputerPackagePart where (select top(1) pe_ProductivePackagePart.Id from pe_ProductivePackagePart join pe_ProductivePackage on pe_ProductivePackage.Id=pe_ProductivePackagePart.PackageId where ClientId='" + lsSqlClientId + "' and pe_ComputerPackagePart.PackagePartId=pe_ProductivePackagePart.Id) is not null");
                // For the same reason, computer package parts tied to this client's package parts
                // are removed first, then the parts, and then the packages themselves.
                lcDB.ExecuteCommand("delete from pe_ComputerPackagePart where (select top(1) pe_ProductivePackagePart.Id from pe_ProductivePackagePart join pe_ProductivePackage on pe_ProductivePackage.Id=pe_ProductivePackagePart.PackageId where ClientId='" + lsSqlClientId + "' and pe_ComputerPackagePart.PackagePartId=pe_ProductivePackagePart.Id) is not null");
                writeToLogFile("delete from pe_ProductivePackagePart where (select top(1) pe_productivepackage.[Id] from pe_productivepackage where clientid='" + lsSqlClientId + "' and pe_ProductivePackage.Id=pe_ProductivePackagePart.PackageId) is not null");
                lcDB.ExecuteCommand("delete from pe_ProductivePackagePart where (select top(1) pe_productivepackage.[Id] from pe_productivepackage where clientid='" + lsSqlClientId + "' and pe_ProductivePackage.Id=pe_ProductivePackagePart.PackageId) is not null");
                writeToLogFile("delete from pe_ProductivePackage where ClientId='" + lsSqlClientId + "'");
                lcDB.ExecuteCommand("delete from pe_ProductivePackage where ClientId='" + lsSqlClientId + "'");
                // Updates
                writeToLogFile("delete from trc_wu_CustomerUpdates where CustomerID='" + lsSqlClientId + "'");
                // The two update tables are keyed on CustomerID directly, so they do not depend on
                // any other table still holding rows.
                lcDB.ExecuteCommand("delete from trc_wu_CustomerUpdates where CustomerID='" + lsSqlClientId + "'");
                // Updates
                writeToLogFile("delete from trc_wu_UpdateInfoCustomer where CustomerID='" + lsSqlClientId + "'");
                lcDB.ExecuteCommand("delete from trc_wu_UpdateInfoCustomer where CustomerID='" + lsSqlClientId + "'");
                // Remove raw files from clients computers
                writeToLogFile("delete from trc_rawHarddisk where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawHarddisk.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawHarddisk where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawHarddisk.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                writeToLogFile("delete from trc_rawDriver where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawDriver.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawDriver where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawDriver.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                // Raw event log rows are deleted 100 at a time, and the count query decides
                // whether to loop again, so each DELETE touches a bounded number of rows. The
                // do-while always runs one DELETE, even when the client has no such rows.
                do
                {
                    writeToLogFile("delete top(100) from trc_rawEventLog where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawEventLog.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                    lcDB.ExecuteCommand("delete top(100) from trc_rawEventLog where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawEventLog.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                } while (lcDB.GetDataTable("select count(*) from trc_rawEventLog where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawEventLog.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL").Rows[0][0].ToString() != "0");
                writeToLogFile("delete from trc_rawEventLogLastEventTime where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawEventLogLastEventTime.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawEventLogLastEventTime where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawEventLogLastEventTime.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                writeToLogFile("delete from trc_rawUserOrGroup where (select top(1) trc_rawLocalGroup.Id from trc_rawLocalGroup join trc_computer on trc_computer.Id=trc_rawLocalGroup.ComputerId where trc_rawLocalGroup.Id=trc_rawUserOrGroup.LocalGroupId and trc_Computer.ClientId='" + lsSqlClientId + "') IS NOT NULL");
                // Membership rows are found through local groups and local users, so they are
                // deleted before trc_rawLocalGroup and trc_rawLocalUser. Those two following
                // deletes are run without being written to the log file.
                lcDB.ExecuteCommand("delete from trc_rawUserOrGroup where (select top(1) trc_rawLocalGroup.Id from trc_rawLocalGroup join trc_computer on trc_computer.Id=trc_rawLocalGroup.ComputerId where trc_rawLocalGroup.Id=trc_rawUserOrGroup.LocalGroupId and trc_Computer.ClientId='" + lsSqlClientId + "') IS NOT NULL");
                writeToLogFile("delete from trc_rawUserOrGroup where (select top(1) trc_rawLocalUser.Id from trc_rawLocalUser join trc_computer on trc_computer.Id=trc_rawLocalUser.ComputerId where trc_rawLocalUser.Id=trc_rawUserOrGroup.LocalUserId and trc_Computer.ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawUserOrGroup where (select top(1) trc_rawLocalUser.Id from trc_rawLocalUser join trc_computer on trc_computer.Id=trc_rawLocalUser.ComputerId where trc_rawLocalUser.Id=trc_rawUserOrGroup.LocalUserId and trc_Computer.ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawLocalGroup where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawLocalGroup.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawLocalUser where  (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawLocalUser.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                // Registry rows use the same delete-then-count loop, with batches of 3000.
                do
                {
                    writeToLogFile("delete top(3000) from trc_rawRegistry where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawRegistry.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                    lcDB.ExecuteCommand("delete top(3000) from trc_rawRegistry where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawRegistry.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                } while (lcDB.GetDataTable("select count(*) from trc_rawRegistry where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawRegistry.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL").Rows[0][0].ToString() != "0");
                writeToLogFile("delete from trc_rawSoftware where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawSoftware.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                lcDB.ExecuteCommand("delete from trc_rawSoftware where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=trc_rawSoftware.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                // Delete computers
                writeToLogFile("delete from pe_ComputerPackagePart where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=pe_ComputerPackagePart.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                // Package parts linked to this client's computers are removed here as well, in
                // addition to those linked to its packages above. They go before trc_Computer, the
                // table every per-computer subquery relies on.
                lcDB.ExecuteCommand("delete from pe_ComputerPackagePart where (select top(1) trc_computer.Id from trc_Computer where trc_computer.Id=pe_ComputerPackagePart.ComputerId and ClientId='" + lsSqlClientId + "') IS NOT NULL");
                writeToLogFile("delete from trc_Computer where ClientId='" + lsSqlClientId + "'");
                // Computers are deleted only after all tables that find their rows through
                // trc_Computer. The client row and its code signing rows follow directly and are
                // not written to the log file.
                lcDB.ExecuteCommand("delete from trc_Computer where ClientId='" + lsSqlClientId + "'");
                // Delete client reference
                lcDB.ExecuteCommand("delete from cus_clients where client_id='" + lsSqlClientId + "'");
                // Code signing
                lcDB.ExecuteCommand("DELETE FROM [ele_CodeDB] WHERE [client_id]='" + lsSqlClientId + "'");
            }
            // Need to cleanup files that might have been uploaded
            if (lsClientId != "" && lsMapPath != "")
            {
                // The folder cleanup depends only on a non-empty client id and map path, not on
                // found, so it also runs when the database rows were kept.
                try
                {
                    // GetFullPath resolves segments such as "..". The folder is deleted only if
                    // the resolved client path is longer than the clients folder and starts with
                    // it, compared without regard to case. A client id that resolves to the
                    // clients folder itself, or to a location outside it, deletes nothing.
                    string lsClientsFolder = Path.GetFullPath(lsMapPath + "\\FentatiaData\\clients\\");
                    string lsClientFolder = Path.GetFullPath(lsClientsFolder + lsClientId);
                    if (lsClientFolder.Length > lsClientsFolder.Length
                        && lsClientFolder.StartsWith(lsClientsFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        // The recursive delete removes the client folder with all its files and
                        // subfolders in one call.
                        Directory.Delete(lsClientFolder, true);
                    }
                }
                catch
                {
                    // OK , ignore any move failures,
                }
            }

            // log action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.client, "Removing client", lsClientId, "", lsMapPath);
            // Returns true only when the client row existed and both counts were 30 or less. The
            // audit entry above is written in every case, including when nothing was deleted.
            return found;
        }
        #endregion
    }
}
#pragma warning restore CS1591 //Ta bort k√§llkodsvarningar om saknad "kommentar f√∂r xml comment"

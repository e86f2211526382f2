using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Serialization;
using WelraNex;

namespace elements
{
    public class clsFileAction
    {
        // type of the file action
        public enum ActionType { Delete, Copy, Publish, RefreshIssues, Upload, SilentInstall};

        // status of the file action
        public enum ActionStatus { Todo, Running };

        // column names
        private const string DB_COL_TABLEID = "table_id";
        private const string DB_COL_PACKAGEID = "package_id";
        private const string DB_COL_ACTION = "sAction";
        private const string DB_COL_STATUS = "sStatus";
        private const string DB_COL_PRIO = "iPrio";
        private const string DB_COL_CREATIONDATE = "dCreationDate";
        private const string DB_COL_LASTMODIFIEDDATE = "dLastModifiedDate";
        private const string DB_COL_REASON = "sReason";

        // action types
        private const string DB_ACTION_DELETE = "delete";
        private const string DB_ACTION_COPY = "copy";
        private const string DB_ACTION_PUBLISH = "publish";
        private const string DB_ACTION_CHECKSUM = "checksum";
        private const string DB_ACTION_REFRESHISSUES = "refreshissues";
        private const string DB_ACTION_UPLOAD = "upload";
        private const string DB_ACTION_SILENTINSTALL = "silentinstall";

        // status types
        private const string DB_STATUS_TODO = "todo";
        private const string DB_STATUS_RUNNING = "running";

        // local variables containing the column values
        private Guid tableId;
        private Guid packageId;
        private ActionType type;
        private ActionStatus status;
        private int priority;
        private DateTime createdDate;
        private DateTime modifiedDate;

        //properties
        //  tableId
        public Guid TableId
        {
            get
            {
                return tableId;
            }
            set
            {
                tableId = value;
            }
        }
        // packageId
        public Guid PackageId
        {
            get
            {
                return packageId;
            }
            set
            {
                packageId = value;
            }
        }

        // Action Type
        public ActionType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        // Action Status
        public ActionStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                this.status = value;
            }
        }

        // Action Prio
        public int Priority
        {
            get
            {
                return priority;
            }
            set
            {
                priority = value;
            }
        }

        // created date
        public DateTime CreatedDate
        {
            get
            {
                return this.createdDate;
            }
            set
            {
                createdDate = value;
            }
        }

        // modified date
        public DateTime ModifiedDate
        {
            get
            {
                return this.modifiedDate;
            }
            set
            {
                modifiedDate = value;
            }
        }

        // static functions to handle database
        //  create
        public static void Create(string a_connectionString, Guid a_packageID, clsFileAction.ActionType a_actionType, int a_priority, string a_reason)
        {
            SqlCommand cmd = new SqlCommand();

            cmd.CommandText = "INSERT INTO [ele_SyncElements_Action]\r\n" +
                           "           ([table_id]\r\n" +
                           "           ,[package_id]\r\n" +
                           "           ,[sAction]\r\n" +
                           "           ,[sStatus]\r\n" +
                           "           ,[iPrio]\r\n" +
                           "           ,[dCreationDate]\r\n" +
                           "           ,[dLastModifiedDate]\r\n" +
                           "           ,[sReason])\r\n" +
                           "     VALUES\r\n" +
                           "           (@table_id\r\n" +
                           "           ,@package_id\r\n" +
                           "           ,@sAction\r\n" +
                           "           ,@sStatus\r\n" +
                           "           ,@iPrio\r\n" +
                           "           ,GETDATE()\r\n" +
                           "           ,GETDATE()\r\n" +
                           "           ,@sReason)";

            //  add parameters
            //   the parameter handling
            SqlParameter par1 = new SqlParameter(DB_COL_TABLEID, SqlDbType.UniqueIdentifier);
            par1.Value = Guid.NewGuid();
            cmd.Parameters.Add(par1);

            SqlParameter par2 = new SqlParameter(DB_COL_PACKAGEID, SqlDbType.UniqueIdentifier);
            par2.Value = a_packageID;
            cmd.Parameters.Add(par2);

            SqlParameter par3 = new SqlParameter(DB_COL_ACTION, SqlDbType.NVarChar, 50);
            // Translates the enum to its stored string before any connection is opened, so an
            // undefined value such as (ActionType)99 throws ApplicationException with nothing
            // written.
            switch (a_actionType)
            {
                case clsFileAction.ActionType.Delete:
                    par3.Value = DB_ACTION_DELETE;
                    break;

                case clsFileAction.ActionType.Copy:
                    par3.Value = DB_ACTION_COPY;
                    break;

                case clsFileAction.ActionType.Publish:
                    par3.Value = DB_ACTION_PUBLISH;
                    break;

                case clsFileAction.ActionType.RefreshIssues:
                    par3.Value = DB_ACTION_REFRESHISSUES;
                    break;

                case clsFileAction.ActionType.Upload:
                    par3.Value = DB_ACTION_UPLOAD;
                    break;

                case clsFileAction.ActionType.SilentInstall:
                    par3.Value = DB_ACTION_SILENTINSTALL;
                    break;

                default:
                    throw new ApplicationException("illegal action type");
            }
            
            cmd.Parameters.Add(par3);

            SqlParameter par4 = new SqlParameter(DB_COL_STATUS, SqlDbType.NVarChar, 50);
            par4.Value = DB_STATUS_TODO;
            cmd.Parameters.Add(par4);

            SqlParameter par5 = new SqlParameter(DB_COL_PRIO, SqlDbType.Int);
            par5.Value = a_priority;
            cmd.Parameters.Add(par5);

            SqlParameter par6 = new SqlParameter(DB_COL_REASON, SqlDbType.NVarChar, 255);
            par6.Value = a_reason;
            cmd.Parameters.Add(par6);

            // Connection and query errors in this block are not caught and reach the caller; the
            // using block closes the connection either way.
            using (SqlConnection con = new SqlConnection(a_connectionString))
            {
                con.Open();

                cmd.Connection = con;

                // check if task already exists
                DataTable tasks = new DataTable();
                SqlDataAdapter adap = new SqlDataAdapter("SELECT * FROM [ele_SyncElements_Action] WHERE [package_id]=@package_id AND [sAction]=@sAction AND [sStatus]<>'done'", con);
                adap.SelectCommand.Parameters.AddWithValue("@package_id", par2.Value);
                adap.SelectCommand.Parameters.AddWithValue("@sAction", par3.Value);
                adap.Fill(tasks);

                // Zero matches lead to an insert; otherwise the existing open row is updated
                // instead of adding a second one.
                if(tasks.Rows.Count == 0)
                {
                    // add task if not already exists
                    cmd.ExecuteNonQuery();
                }
                else
                {
                    // otherwise update that
                    SqlCommand cmd_upd = new SqlCommand();
                    cmd_upd.Connection = con;
                    // Overwrites the priority in either direction, e.g. an open row at iPrio 5
                    // re-created with priority 2 ends at 2. Clearing sComputerName lets any
                    // computer pick the row up again. sStatus and sReason keep their old values,
                    // and a_reason is not written on this path.
                    cmd_upd.CommandText = "UPDATE [ele_SyncElements_Action] SET [iPrio]=@iPrio" 
                                                                            + ", [sComputerName]=NULL"
                                                                            + " WHERE [table_id]=@table_id"
                                                                            + " AND [sStatus]<>'done'" ;
                    cmd_upd.Parameters.AddWithValue("@iPrio", a_priority);
                    // Only the first open match returned gets the new priority; any further open
                    // rows for the same package and action keep theirs.
                    cmd_upd.Parameters.AddWithValue("@table_id", tasks.Rows[0][DB_COL_TABLEID]);
                    cmd_upd.ExecuteNonQuery();

                    // A delete request supersedes other work on the package: every other open
                    // action of the same package, such as a pending copy, is marked 'done'.
                    if (par3.Value.ToString() == DB_ACTION_DELETE.ToString())
                    {
                        // remove all not done delete actions of this package
                        cmd_upd.CommandText = "UPDATE [ele_SyncElements_Action] SET [sStatus]='" + "done" + "'"
                                                                                + " WHERE [package_id]=@package_id"
                                                                                + " AND [sAction]<>@sAction"
                                                                                + " AND [sStatus]<>'done'";
                        // cmd_upd still carries its earlier @iPrio and @table_id parameters; the
                        // new statement simply does not reference them.
                        cmd_upd.Parameters.AddWithValue("@package_id", par2.Value);
                        cmd_upd.Parameters.AddWithValue("@sAction", par3.Value);
                        
                        // Failures of this cleanup are swallowed, and the priority update above
                        // has already run and stays in effect.
                        try
                        {
                            cmd_upd.ExecuteNonQuery();
                        }
                        catch { }

                    }

                    cmd_upd.Dispose();

                }

                
                
                con.Close();


            }
}
        // reschedule tasks that are obviously too old
        public static void RescheduleStupidTasks(string a_connectionString)
        {
            // DATEDIFF counts minutes since dStart, which GetHighestPrioTask sets on reservation.
            // A task started 301 minutes ago is reset, one at exactly 300 is not, and a NULL
            // dStart never matches. sComputerName is left unchanged, so the reset task stays bound
            // to the same computer.
            string query = "update ele_SyncElements_Action set sStatus='todo', dLastModifiedDate=GETDATE() where sStatus='running' and DATEDIFF(mi,dStart,GETDATE())>300";

            using (SqlConnection con = new SqlConnection(a_connectionString))
            {
                // Any failure is swallowed, so callers get no signal when nothing was reset.
                try
                {
                    con.Open();
                    SqlCommand command = con.CreateCommand();
                    command.Connection = con;
                    command.CommandText = query;
                    command.ExecuteNonQuery();
                    con.Close();
                }
                catch
                { }
            }
        }
        // read and reserve the task with the highest prio
        private static object getHighestPrioLock = new object();
        /// <summary>
        /// The static lock serializes callers within this process only; other processes and
        /// computers query the same rows on their own. Returns null when no usable row exists or
        /// when the database work fails, because the outer catch swallows the error.
        /// </summary>
        public static clsFileAction GetHighestPrioTask(string a_connectionString, bool timespanvalid)
        {
            lock (getHighestPrioLock)
            {
                // take the task with the highest prio, mind todo-state and userfilter (only if userfilter is set)
                DataTable elementsActionTable = new DataTable();
                String query = "";
                // dParentScan is the dScan of the first dependency whose child is this action's
                // package, or NULL when there is none. Only the 'mst' check below uses it.
                query += "SELECT [ele_SyncElements_Action].*, [ele_SyncElements].[sType], (SELECT TOP(1) dScan from ele_Dependency join ele_SyncElements on ele_Dependency.package_id=ele_SyncElements.sIdentifier where ele_Dependency.packagechild_id=ele_SyncElements_Action.package_id) [dParentScan] ";
                query += "FROM [ele_SyncElements_Action] ";
                query += "JOIN [ele_SyncElements] ON [ele_SyncElements_Action].[package_id]=[ele_SyncElements].[sIdentifier] ";
                query += "WHERE ([sStatus] ='todo') AND ([sComputerName]='' OR [sComputerName] IS NULL OR [sComputerName]=@sComputerName) ";
                // The highest priority wins. Ties go to the alphabetically first action string,
                // then to the row modified longest ago; for example, at equal iPrio a 'copy' row
                // comes before a 'delete' row.
                query += "ORDER BY [iPrio] DESC, [sAction] ASC, [dLastModifiedDate] ASC ";

                bool usable = false;
                DataRow selectedRow = null;

                using (SqlConnection con = new SqlConnection(a_connectionString))
                {
                    try
                    {
                        con.Open();

                        // reserve the task and set the status henceforth to running
                        SqlCommand cmd = con.CreateCommand();
                        SqlTransaction trans;

                        // Start a local transaction.
                        trans = con.BeginTransaction("HighesPrioTrans");

                        // Must assign both transaction object and connection
                        // to Command object for a pending local transaction
                        cmd.Connection = con;
                        cmd.Transaction = trans;

                        try
                        {
                            cmd.CommandText = query;
                            // The computer name comes from %COMPUTERNAME%. The same expression is
                            // written on reservation, so both must stay alike for a computer to
                            // find rows already assigned to it.
                            cmd.Parameters.AddWithValue("@sComputerName", Environment.ExpandEnvironmentVariables("%COMPUTERNAME%"));
                            using (SqlDataAdapter db_reader = new SqlDataAdapter())
                            {
                                db_reader.SelectCommand = cmd;
                                db_reader.Fill(elementsActionTable);
                            }

                            if (elementsActionTable.Rows.Count > 0)
                            {
                                foreach (DataRow row in elementsActionTable.Rows)
                                {
                                    // Without a valid time span, only rows with iPrio 1 or above
                                    // qualify; a row at 0 is skipped and the next row in order is
                                    // tried.
                                    if (timespanvalid || (int)row[DB_COL_PRIO] >= 1)
                                    {
                                        usable = true;

                                        // An 'mst' row waits until its parent has a scan date: a
                                        // DBNull dParentScan converts to an empty string and marks
                                        // the row unusable.
                                        if (row["sType"].ToString() == "mst")
                                        {
                                            // check dependency of msts
                                            if (row["dParentScan"].ToString() == "")
                                            {
                                                usable = false;
                                            }
                                        }

                                        if (usable)
                                        {
                                            // Reserves the row inside the same transaction. It
                                            // sets status 'running', lets the server set dStart
                                            // and dLastModifiedDate, and sets sComputerName to
                                            // this computer; RescheduleStupidTasks later measures
                                            // elapsed time from dStart.
                                            SqlCommand cmd_upd = new SqlCommand()
                                            {
                                                Connection = con,
                                                Transaction = trans,
                                                CommandText =
                                                "UPDATE [ele_SyncElements_Action]\r\n" +
                                               "       SET [sStatus] = @sStatus\r\n" +
                                               "          ,[dLastModifiedDate] = GETDATE(), [dStart] = GETDATE(), [sComputerName]=@sComputerName \r\n" +
                                               "     WHERE [table_id] = @table_id"
                                            };

                                            // the parameter handling
                                            SqlParameter par1 = new SqlParameter(DB_COL_STATUS, SqlDbType.NVarChar, 50);
                                            par1.Value = DB_STATUS_RUNNING;
                                            cmd_upd.Parameters.Add(par1);

                                            SqlParameter par2 = new SqlParameter(DB_COL_TABLEID, SqlDbType.UniqueIdentifier);
                                            par2.Value = row[DB_COL_TABLEID];
                                            cmd_upd.Parameters.Add(par2);

                                            cmd_upd.Parameters.AddWithValue("@sComputerName", Environment.ExpandEnvironmentVariables("%COMPUTERNAME%"));

                                            cmd_upd.ExecuteNonQuery();

                                            // Only the first usable row in sort order is reserved;
                                            // the loop stops here.
                                            selectedRow = row;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Commits even when no row was usable, which then only ends the read.
                            trans.Commit();
                        }
                        catch (Exception e)
                        {
                            // Logs the error, rolls back and rethrows. A failed rollback is logged
                            // as well and rethrown, and either exception ends up in the outer
                            // catch below.
                            ClueLog.log("error during transaction, try to rollback " + e.Message, ClueLogLevel._4_ERROR);

                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception ex)
                            {
                                ClueLog.log("could not rollback the transaction " + ex.Message, ClueLogLevel._4_ERROR);
                                throw;
                            }

                            throw;
                        }
                        con.Close();
                    }
                    catch
                    {
                        // no pending requests exit silent
                    }
                    if (usable && selectedRow != null)
                    {
                        DataRow row = selectedRow;
                        clsFileAction fileAction = new clsFileAction();
                        fileAction.TableId = (Guid)row[DB_COL_TABLEID];
                        fileAction.PackageId = (Guid)row[DB_COL_PACKAGEID];

                        // Mapping runs outside the try, so an ApplicationException for an unknown
                        // sAction or sStatus reaches the caller; the lock is released as the
                        // exception leaves the lock block.
                        string strAction = (string)row[DB_COL_ACTION];
                        switch (strAction)
                        {
                            case DB_ACTION_COPY:
                                fileAction.Type = ActionType.Copy;
                                break;
                            case DB_ACTION_DELETE:
                                fileAction.Type = ActionType.Delete;
                                break;
                            case DB_ACTION_PUBLISH:
                                fileAction.type = ActionType.Publish;
                                break;
                            case DB_ACTION_REFRESHISSUES:
                                fileAction.type = ActionType.RefreshIssues;
                                break;
                            case DB_ACTION_UPLOAD:
                                fileAction.type = ActionType.Upload;
                                break;
                            case DB_ACTION_SILENTINSTALL:
                                fileAction.type = ActionType.SilentInstall;
                                break;

                            default:
                                throw new ApplicationException("illegal action type");
                        }

                        switch((string)row[DB_COL_STATUS])
                        {
                            case DB_STATUS_RUNNING:
                                fileAction.Status = ActionStatus.Running;
                                break;
                            case DB_STATUS_TODO:
                                fileAction.Status = ActionStatus.Todo;
                                break;
                            default:
                                throw new ApplicationException("illegal status type");
                        }

                        // The direct casts assume non-NULL iPrio and date columns; a DBNull value
                        // would throw InvalidCastException.
                        fileAction.Priority = (int)row[DB_COL_PRIO];
                        fileAction.CreatedDate = (DateTime)row[DB_COL_CREATIONDATE];
                        fileAction.ModifiedDate = (DateTime)row[DB_COL_LASTMODIFIEDDATE];

                        return fileAction;
                    }

                    // Reached when no row qualified or the database work failed.
                    return null;
                }
            }
        }

        // set the fileaction to todo, so it could be read by others
        public static void SetFileActionToTodoByTableId(string a_connectionString, Guid a_tableId)
        {
            // update the database, set the state back to todo
            string query = "UPDATE [ele_SyncElements_Action]\r\n" +
                           "   SET [sStatus] = @sStatus\r\n" +
                           "      ,[dLastModifiedDate] = GETDATE()\r\n" +
                           " WHERE [table_id] = @table_id";

            // Only the status and dLastModifiedDate change. sComputerName still names the
            // reserving computer, so only that computer can take the task again until Create
            // clears the name. The fresh timestamp also moves the task behind older rows of equal
            // priority and action.
            using (SqlConnection con = new SqlConnection(a_connectionString))
            {
                // Errors are swallowed, and an unknown table_id simply updates nothing, so neither
                // case is reported.
                try
                {
                    con.Open();

                    SqlCommand cmd = new SqlCommand(query, con);

                    // the parameter handling
                    SqlParameter par1 = new SqlParameter(DB_COL_STATUS, SqlDbType.NVarChar, 50);
                    par1.Value = DB_STATUS_TODO;
                    cmd.Parameters.Add(par1);

                    SqlParameter par2 = new SqlParameter(DB_COL_TABLEID, SqlDbType.UniqueIdentifier);
                    par2.Value = a_tableId;
                    cmd.Parameters.Add(par2);

                    cmd.ExecuteNonQuery();

                    con.Close();
                }
                catch
                {
                    // no pending requests exit silent
                }
            }
        }

        // delete the fileaction row by the id of the table entry
        public static void DeleteFileActionByTableId(string a_connectionString, Guid a_tableId)
        {
            // update the database, mark the task as done
            string query = "UPDATE [ele_SyncElements_Action] SET [sStatus]='done', [dEnd]=@dEnd WHERE [table_id]=@table_id";

            // The row is kept and marked 'done' rather than removed. Create's duplicate check and
            // GetHighestPrioTask both skip 'done' rows, so a later Create for the same package and
            // action inserts a new row.
            using (SqlConnection con = new SqlConnection(a_connectionString))
            {
             


                try
                {
                    // Any failure is swallowed, leaving the row in its previous state without
                    // notice.
                    con.Open();

                    // update the database, mark the task as done
                    SqlCommand cmd = new SqlCommand(query, con);

                    // the parameter handling
                    SqlParameter par1 = new SqlParameter(DB_COL_TABLEID, SqlDbType.UniqueIdentifier);
                    par1.Value = a_tableId;
                    cmd.Parameters.Add(par1);

                    SqlParameter par2 = new SqlParameter("@dEnd", SqlDbType.DateTime);
                    // dEnd uses this process's local clock through DateTime.Now, whereas dStart
                    // and the other dates come from the server's GETDATE().
                    par2.Value = DateTime.Now;
                    cmd.Parameters.Add(par2);

                    cmd.ExecuteNonQuery();

                    con.Close();
                }
                catch
                {
                    // no pending requests exit silent
                }
            }
        }
    }
}

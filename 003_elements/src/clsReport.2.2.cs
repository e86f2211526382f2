/*
 * Produces one combined inventory table of computers for one or more clients given as a
 * semicolon-separated list. For each client it reads a per-client threshold for how long a host
 * may be silent, queries that client's non-deleted computers, and excludes iPhone, iPad and
 * docking entries. It fills display columns through clsString helpers. Rows whose online status
 * text contains "dead", and rows whose computer id and description are already present, are
 * dropped. All clients share one open connection, and the result schema is cloned from the first
 * client's table.
 */
using System;
using System.Data;
using System.Linq;

namespace elements
{
    public partial class clsReport
    {
        public System.Data.DataTable GetTracesPCByClient(string lsConnectionString, string lsApplicationPath, string lsMapPath, string lsMultiClientId)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;


            String sSQL = "";

            clsString str = new clsString();
            DataTable dtReturn = new DataTable();

            // Each segment becomes one client id. An empty segment, for example from a trailing
            // ";", runs the queries with an empty id.
            foreach(String leClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                // The default is 90 when the client has no "hostdeaddays" setting or its value
                // does not parse as an integer. If several settings parse, the last one wins.
                Int32 deaddays = 90;
                foreach (DataRow leClusterConfigRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [sName]='hostdeaddays' AND [client_id]='" + leClientId.Replace("'", "''") + "'", true).Rows)
                {
                    try
                    {
                        deaddays = Convert.ToInt32(leClusterConfigRow["sValue"].ToString());
                    }
                    catch
                    {
                    }
                }

                // The friendly name and login come from one linked login record per computer.
                // Description is a second alias of PCModel and serves as half of the dedup key
                // below.
                sSQL = "select [trc_Computer].[Id] [ComputerId], [cus_Clients].sName, [PCManufacturer] [Manufacturer], [PCModel], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], [PCModel] [Description], [LastLoggedInUser], [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sLogin], ";

                // The donotdisturb and tokenerror meta values are passed as strings to
                // GetImageForOnline. They are null when the computer has no such meta row.
                sSQL += "(select top(1) value from trc_ComputerMeta where trc_ComputerMeta.computerid=trc_Computer.id and [name]='donotdisturb') [donotdisturb], ";
                sSQL += "(select top(1) value from trc_ComputerMeta where trc_ComputerMeta.computerid=trc_Computer.id and [name]='tokenerror') [tokenerror], ";


                // hasTouch is the id of one matching driver, or null when there is none.
                // isWorkStation is a count of matching WMI rows. Both are passed as text to
                // GetImageForPC.
                sSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                sSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";

                sSQL += "from trc_Computer ";
                sSQL += "join cus_Clients on cus_Clients.client_id=trc_Computer.clientid ";
                sSQL += "where [clientid]='" + leClientId.Replace("'", "''") + "'  ";
                sSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                // Computers with a null operating system are always kept. Otherwise the model must
                // not start with iphone or ipad, and the operating system must not match
                // 'docking'.
                sSQL += "AND (([operatingsystem] is null) or (";
                sSQL += "NOT ([PCModel] LIKE 'iphone%' OR [PCModel] LIKE 'ipad%') ";
                sSQL += "AND ([OperatingSystem] IS NULL OR [OperatingSystem] not like 'docking' ) ))";


                DataTable dtReturnClientId = loDB.GetDataTable(sSQL, true);
                // Logs the row count together with the full SQL text for each client.
                WelraNex.ClueLog.log("GetTracesPCByClient: " + dtReturnClientId.Rows.Count + " " + sSQL, WelraNex.ClueLogLevel._2_INFO, "", "", false);


                dtReturnClientId.Columns.Add("shelper_manufacturer", typeof(String));
                dtReturnClientId.Columns.Add("shelper_product", typeof(String));
                dtReturnClientId.Columns.Add("shelper_image", typeof(String));
                dtReturnClientId.Columns.Add("shelper_login", typeof(String));
                dtReturnClientId.Columns.Add("shelper_loginnoimage", typeof(String));
                dtReturnClientId.Columns.Add("simage_online", typeof(String));
                foreach (DataRow leReturnRow in dtReturnClientId.Rows)
                {
                    // The manufacturer is blanked, so the sort below effectively orders by
                    // product, which is the client's name.
                    leReturnRow["shelper_manufacturer"] = "";
                    leReturnRow["shelper_product"] = leReturnRow["sName"].ToString();

                    // The image file name is chosen by clsString from battery, maker, model, OS,
                    // touch and workstation values and is prefixed with the application's image
                    // folder.
                    leReturnRow["shelper_image"]=lsApplicationPath + "/Content/images/" + str.GetImageForPC(leReturnRow["hasbattery"].ToString(), leReturnRow["Manufacturer"].ToString(), leReturnRow["PCModel"].ToString(), leReturnRow["OperatingSystem"].ToString(), leReturnRow["hastouch"].ToString(), leReturnRow["isworkstation"].ToString());
                    // The final argument true or false selects the variant stored in shelper_login
                    // or in shelper_loginnoimage. Only the second call is guarded against
                    // exceptions.
                    leReturnRow["shelper_login"]=str.GetPCOwner(leReturnRow["LastLoggedInUser"].ToString(), leReturnRow["sLogin"].ToString(), leReturnRow["sFriendlyName"].ToString(), lsMapPath, true);
                    try
                    {
                        leReturnRow["shelper_loginnoimage"] = str.GetPCOwner(leReturnRow["LastLoggedInUser"].ToString(), leReturnRow["sLogin"].ToString(), leReturnRow["sFriendlyName"].ToString(), lsMapPath, false);
                    }
                    catch
                    {
                    }
                    try
                    {
                        // A null lastpingdate makes the cast throw, leaving simage_online as
                        // DBNull. That reads as "", which does not contain "dead", so such rows
                        // are kept.
                        leReturnRow["simage_online"] = str.GetImageForOnline(((DateTime)leReturnRow["lastpingdate"]), 10, deaddays, false, leReturnRow["donotdisturb"].ToString(),leReturnRow["tokenerror"].ToString());
                    }
                    catch
                    {
                    }

                }

                // dtReturn starts with no columns. The first client's table supplies the schema,
                // and later clients match it because they run the same query.
                if (dtReturn.Columns.Count == 0)
                {
                    dtReturn = dtReturnClientId.Clone();
                }
                foreach (DataRow leRow in dtReturnClientId.Select("", "shelper_manufacturer ASC, shelper_product ASC"))
                {
                    String id="";
                    try
                    {
                        id = leRow["computerid"].ToString();
                    }
                    catch
                    {
                    }
                    String description="";
                    try
                    {
                        description = leRow["description"].ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The dedup key spans all clients processed so far. For example, a second
                        // row with the same computer id and model is skipped. Any exception in the
                        // filter or the copy skips only that row.
                        if (dtReturn.Select("computerid='" + id + "' AND [description]='" + description + "'").Length == 0 && !leRow["simage_online"].ToString().ToLower().Contains("dead"))
                        {

                            DataRow leReturnRow = dtReturn.NewRow();
                            foreach (DataColumn leCol in dtReturnClientId.Columns)
                            {
                                leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                            }
                            dtReturn.Rows.Add(leReturnRow);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Releases the helper and closes the connection once every client has been processed.
            str = null;
            loDB.Connected = false;
            loDB = null;

            // Logs the final row and column counts.
            WelraNex.ClueLog.log("GetTracesPCByClient returning " + dtReturn.Rows.Count + " [" + dtReturn.Columns.Count + " cols]", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            return dtReturn;
        }
    }
}

/*
 * Builds Excel workbooks in memory that list installed software per computer for one or more
 * clients and returns each workbook as a byte array. Each export first reads everything it needs
 * from the database into DataTables, closes the connection, and then fills a single "Content"
 * sheet by matching rows in memory with DataTable.Select. Registry rows supply the computer and
 * program name, the computer table supplies login details, and clsString.GetPCOwner turns those
 * into the Owner column. Lookup failures are swallowed, so a row is still written with empty cells
 * instead of stopping the export.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;

using WelraNex;
namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Reads the raw "displayname" and "publisher" registry values of every computer of the
        /// given clients and writes one sheet row per value found under an uninstall key. Columns
        /// are PC, Client, Manufacturer (publisher), Product (display name) and Owner.
        /// </summary>
        public byte[] ExportTracesSoftwareDetailledRaw(string lsConnectionString, string lsMultiClientId)
        {
            // Placeholder only; it is replaced by the stream contents once the package is saved.
            byte[] getExportTracesSoftwareDetailledRaw = new byte[1];
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            string lsWhereClients = "";
            // The client ids arrive as one string separated by semicolons, so "A;;B" splits into
            // "A", "" and "B".
            string[] pclients = lsMultiClientId.Split(System.Convert.ToChar(";"));
            foreach (string client in pclients)
            {
                // Empty pieces from doubled or trailing semicolons are skipped, so they add no
                // empty-id condition to the filter.
                if (client != "")
			    {
				    // Quotes are doubled before the id goes into the SQL literal, so "O'N" becomes
				    // [clientid]='O''N' OR.
				    lsWhereClients += "[clientid]='" + client.Replace("'", "''") + "' OR ";
                }
            }
            if(lsWhereClients.EndsWith(" OR "))
			{
				// Cutting the last three characters drops the trailing "OR" and keeps its leading
				// space, so "[clientid]='A' OR " becomes "[clientid]='A' ", which still closes
				// correctly inside the parentheses.
				lsWhereClients = lsWhereClients.Substring(0, lsWhereClients.Length - 3);
			}
            clsString laClsString = new clsString();
            DataTable loTblRegistry = loDB.GetDataTable("select trc_rawRegistry.*, trc_Computer.ClientId, trc_Computer.Name [computername], trc_Computer.LastLoggedInUser from trc_rawRegistry join trc_Computer on trc_computer.Id=trc_rawRegistry.ComputerId where trc_rawRegistry.Name='displayname' and (" + lsWhereClients + ")", true);
            // Uses the same client filter as the display-name query, so each display name's
            // publisher can be found later by its KeyPath.
            DataTable loTblRegistryPublisher = loDB.GetDataTable("select trc_rawRegistry.*, trc_Computer.ClientId, trc_Computer.Name [computername], trc_Computer.LastLoggedInUser from trc_rawRegistry join trc_Computer on trc_computer.Id=trc_rawRegistry.ComputerId where trc_rawRegistry.Name='publisher' and (" + lsWhereClients + ")", true);
            
            string lsSQL = "";
            // Each TOP(1) subquery returns a single MAC address, login, friendly name and client
            // name per computer even when several related rows exist.
            lsSQL += "SELECT [Id], [Name], [PCManufacturer], [PCModel], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], [MemoryBytes], [LastLoggedInUser], [LastPingDate], ";
            lsSQL += "(SELECT TOP(1) [macaddress] FROM [pe_nic] WHERE [pe_nic].[host_id]=[trc_Computer].[Id]) [macaddress], ";
            lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
            lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname], ";
            lsSQL += "(SELECT TOP(1) [sName] FROM [cus_clients] WHERE [cus_clients].[client_id]=[trc_computer].[clientid]) [sClientName] ";
            lsSQL += "FROM [trc_Computer] ";
            // Computers whose Deleted flag is NULL or 0 are kept; all others are left out of the
            // lookup table.
            lsSQL += "WHERE (" + lsWhereClients + ") AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";

            DataTable loTblComputer = loDB.GetDataTable(lsSQL, true);
            // All three tables are now in memory, so the connection is closed before the slower
            // workbook building starts.
            loDB.Connected = false;
            loDB = null;
           
            System.IO.MemoryStream loMemoryStream = new System.IO.MemoryStream();
            // The package is bound to the memory stream, and Save later writes the finished
            // workbook into it.
            OfficeOpenXml.ExcelPackage loExcelPackage = new OfficeOpenXml.ExcelPackage(loMemoryStream);
            OfficeOpenXml.ExcelWorksheet loExcelWorkSheet = loExcelPackage.Workbook.Worksheets.Add("Content");
            loExcelWorkSheet.View.ShowGridLines = false;
            loExcelWorkSheet.Cells[1, 1].Value = "PC";
            loExcelWorkSheet.Cells[1, 2].Value = "Client";
            loExcelWorkSheet.Cells[1, 3].Value = "Manufacturer";
            loExcelWorkSheet.Cells[1, 4].Value = "Product";
            loExcelWorkSheet.Cells[1, 5].Value = "Owner";
            // Row 1 holds the headers, so data starts at row 2.
            int liRow = 2;

            foreach (DataRow loRow in loTblRegistry.Rows)
            {
                // Only registry entries whose key path contains "uninstall" are exported; ToLower
                // makes the match ignore case.
                if (loRow["KeyPath"].ToString().ToLower().Contains("uninstall"))
                {
                    string Publisher = "";
                    try
                    {
                        // Looks up the publisher value stored under the same key path; if several
                        // match, the last one wins, and if none match the Manufacturer cell stays
                        // empty.
                        foreach (DataRow r in loTblRegistryPublisher.Select("KeyPath='" + loRow["KeyPath"].ToString() + "'"))
                        {
                            Publisher = r["Value"].ToString();
                        }
                    }
                    catch { }
                    loExcelWorkSheet.Cells[liRow, 1].Value = loRow["ComputerName"].ToString();
                    loExcelWorkSheet.Cells[liRow, 2].Value = loRow["sClientName"].ToString();
                    loExcelWorkSheet.Cells[liRow, 3].Value = Publisher;
                    loExcelWorkSheet.Cells[liRow, 4].Value = loRow["Value"].ToString();
                    string SLoginID = "";
                    string sFriendlyName = "";
                    try
                    {
                        // Finds the computer by id to get its login and friendly name; a failed or
                        // empty lookup leaves both strings empty.
                        foreach (DataRow r in loTblComputer.Select("id='" + loRow["computerid"].ToString() + "'"))
                        {
                            SLoginID = r["sLogin"].ToString();
                            sFriendlyName = r["sFriendlyName"].ToString();
                        }
                    }
                    catch
                    { }
                    try
                    {
                        // The last logged-in user comes from the registry row's join with
                        // trc_Computer, and the login fields come from the computer lookup; if
                        // GetPCOwner throws, the Owner cell stays empty.
                        loExcelWorkSheet.Cells[liRow, 5].Value = laClsString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), SLoginID, sFriendlyName, "", false);
                    }
                    catch
                    { }
                    // Advances only for uninstall entries, so skipped registry rows leave no gaps
                    // in the sheet.
                    liRow = liRow + 1;
                }
                
            }
            loExcelPackage.Save();
            // ToArray returns the whole buffer no matter where the stream's position is after
            // Save.
            getExportTracesSoftwareDetailledRaw = loMemoryStream.ToArray();
            laClsString = null;
            loMemoryStream.Dispose();
            return getExportTracesSoftwareDetailledRaw;
        }

        /// <summary>
        /// Builds a sheet with one row per managed and per unmanaged software record of the given
        /// clients, with columns PC, Client, Type, Manufacturer, Product and Owner. The software
        /// rows come from the two GetTracesNG helper calls, and the computer table supplies names
        /// and login details.
        /// </summary>
        public byte[] ExportTracesNGSoftwareDetailled(string lsConnectionString, string lsMultiClientId)
		{
			byte[] getExportTracesNGSoftwareDetailled = new byte[1];
			DataTable loTblManaged = new DataTable();
			DataTable loTblUnmanaged = new DataTable();
			clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Builds the same semicolon-separated client filter as the raw export, for example
            // "A;B" becomes "[clientid]='A' OR [clientid]='B' ".
            string lsWhereClients = "";
			string[] pclients = lsMultiClientId.Split(System.Convert.ToChar(";"));
			foreach(string client in pclients)
			{
				if (client != "") 
				{
					lsWhereClients += "[clientid]='" + client.Replace("'", "''") + "' OR ";
 				}
			}
			if(lsWhereClients.EndsWith(" OR "))
			{
				lsWhereClients = lsWhereClients.Substring(0, lsWhereClients.Length - 3);
			}

			//get Computers
			string lsSQL = "";
			lsSQL += "SELECT [Id], [Name], [PCManufacturer], [PCModel], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], [MemoryBytes], [LastLoggedInUser], [LastPingDate], ";
			lsSQL += "(SELECT TOP(1) [macaddress] FROM [pe_nic] WHERE [pe_nic].[host_id]=[trc_Computer].[Id]) [macaddress], ";
			lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
			lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname], ";
			lsSQL += "(SELECT TOP(1) [sName] FROM [cus_clients] WHERE [cus_clients].[client_id]=[trc_computer].[clientid]) [sClientName] ";
			lsSQL += "FROM [trc_Computer] ";
			lsSQL += "WHERE (" + lsWhereClients + ") AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";

			DataTable loTblComputer = loDB.GetDataTable(lsSQL, true);

			// Only the computer table is read through this connection; the helper calls below
			// receive the connection string on their own.
			loDB.Connected = false;
			loDB = null;
			clsString laClsString = new clsString();

			System.IO.MemoryStream loMemoryStream = new System.IO.MemoryStream();
            OfficeOpenXml.ExcelPackage loExcelPackage = new OfficeOpenXml.ExcelPackage(loMemoryStream);
			OfficeOpenXml.ExcelWorksheet loExcelWorkSheet = loExcelPackage.Workbook.Worksheets.Add("Content");
			loExcelWorkSheet.View.ShowGridLines = false;
			loExcelWorkSheet.Cells[1, 1].Value = "PC";
			loExcelWorkSheet.Cells[1, 2].Value = "Client";
			loExcelWorkSheet.Cells[1, 3].Value = "Type";
			loExcelWorkSheet.Cells[1, 4].Value = "Manufacturer";
			loExcelWorkSheet.Cells[1, 5].Value = "Product";
			loExcelWorkSheet.Cells[1, 6].Value = "Owner";
			int liRow = 2;

			// Both tables are passed by ref, and this loop then reads loTblManaged with the
			// columns Type, ManufacturerTitle, Product and Version.
			GetTracesNGManagedTableDetailled(lsConnectionString, "", lsMultiClientId, ref loTblUnmanaged, ref loTblManaged);
			foreach (DataRow loRow in loTblManaged.Rows)
			{
				try 
				{
                    // Type, manufacturer and product are written before the computer lookup; if
                    // anything later throws out to the outer catch, liRow is not advanced, so the
                    // next record overwrites this partial row.
                    loExcelWorkSheet.Cells[liRow, 3].Value = loRow["Type"].ToString();
					loExcelWorkSheet.Cells[liRow, 4].Value = loRow["ManufacturerTitle"].ToString();
					// Product and version are joined with one space, so a missing version leaves a
					// trailing space.
					loExcelWorkSheet.Cells[liRow, 5].Value = loRow["Product"] + " " + loRow["Version"];

					string SLoginID = "";
					string sFriendlyName = "";
					try
					{
						// PC name and client name are only filled when a computer row matches, so
						// software on deleted or unknown computers keeps those cells empty.
						foreach (DataRow r in loTblComputer.Select("id='" + loRow["computerid"].ToString() + "'"))
						{
							loExcelWorkSheet.Cells[liRow, 1].Value = r["Name"].ToString();
							loExcelWorkSheet.Cells[liRow, 2].Value = r["sClientName"].ToString();
							SLoginID = r["sLogin"].ToString();
							sFriendlyName = r["sFriendlyName"].ToString();
						}
					}
					catch{}
					try 
					{
						loExcelWorkSheet.Cells[liRow, 6].Value = laClsString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), SLoginID, sFriendlyName, "", false);
					}
					catch
					{}
					// Increments only after a record was fully handled.
					liRow += 1;
				}
				catch{}
			}

            // The second helper call reuses the same two tables, and the loop below again reads
            // loTblManaged, now with the columns Manufacturer, Product, DisplayVersion and
            // LastLoggedInUser.
            GetTracesNGUnmanagedTableDetailled(lsConnectionString, "", lsMultiClientId, ref loTblUnmanaged, ref loTblManaged);
            // Logs how many rows the unmanaged pass will write.
            ClueLog.log("GetTracesNGUnmanagedTableDetailled " + loTblManaged.Rows.Count.ToString(), ClueLogLevel._2_INFO, "", "", false);
            foreach (DataRow loRow in loTblManaged.Rows)
            {
                try
                {
                    // Every row of this pass is labelled with the fixed type "Unmanaged".
                    loExcelWorkSheet.Cells[liRow, 3].Value = "Unmanaged";
                    loExcelWorkSheet.Cells[liRow, 4].Value = loRow["Manufacturer"].ToString();
                    loExcelWorkSheet.Cells[liRow, 5].Value = loRow["Product"] + " " + loRow["DisplayVersion"];

                    string SLoginID = "";
                    string sFriendlyName = "";
                    try
                    {
                        // Unlike the managed pass, this lookup fills only the PC name, so the
                        // Client column stays empty for unmanaged rows.
                        foreach (DataRow r in loTblComputer.Select("id='" + loRow["computerid"].ToString() + "'"))
                        {
                            loExcelWorkSheet.Cells[liRow, 1].Value = r["Name"].ToString();
                            SLoginID = r["sLogin"].ToString();
                            sFriendlyName = r["sFriendlyName"].ToString();
                        }
                    }
                    catch { }
                    try
                    {
                        loExcelWorkSheet.Cells[liRow, 6].Value = laClsString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), SLoginID, sFriendlyName, "", false);
                    }
                    catch
                    { }
                    // liRow carries on from the managed pass, so unmanaged rows follow them
                    // directly on the same sheet.
                    liRow += 1;
                }
                catch { }
            }
            
			loExcelPackage.Save();
			getExportTracesNGSoftwareDetailled = loMemoryStream.ToArray();
			loMemoryStream.Dispose();

			return getExportTracesNGSoftwareDetailled;
		}

        /// <summary>
        /// Exports, for one client, the computers that have each software listed in loExportTable.
        /// Each export row supplies Type, Value, Manufacturer and Product, and Type decides how
        /// Value is matched against that client's registry display names.
        /// </summary>
        public byte[] ExportTracesSoftwareDetailled2(string lsConnectionString, string lsClientId, DataTable loExportTable)
        {
            byte[] getExportTracesSoftwareDetailled2 = new byte[1];

            clsString laClsString = new clsString();
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // A null client id is treated as empty, and quotes are doubled before the id goes into
            // the literal.
            DataTable loTblRegistry = loDB.GetDataTable("select trc_rawRegistry.*, trc_Computer.ClientId, trc_Computer.Name [computername], trc_Computer.LastLoggedInUser from trc_rawRegistry join trc_Computer on trc_computer.Id=trc_rawRegistry.ComputerId where trc_rawRegistry.Name='displayname' and ClientId='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            // Packages and releases are read for every client; the match stays per client because
            // it runs against this client's registry rows only.
            DataTable loTblManaged = loDB.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid]", true);
            // ARP texts are also read unfiltered and are used below as LIKE patterns for "Manual"
            // entries.
            DataTable loTblArp = loDB.GetDataTable("SELECT * FROM [pe_Package] JOIN [pe_ARP] ON [pe_ARP].[packageid]=[pe_Package].[packageid]", true);
            string lsSQL = "";
            lsSQL += "SELECT [Id], [Name], [PCManufacturer], [PCModel], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], [MemoryBytes], [LastLoggedInUser], [LastPingDate], ";
            lsSQL += "(SELECT TOP(1) [macaddress] FROM [pe_nic] WHERE [pe_nic].[host_id]=[trc_Computer].[Id]) [macaddress], ";
            lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
            lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname] ";
            lsSQL += "FROM [trc_Computer] ";
            lsSQL += "WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";

            DataTable loTblComputer = loDB.GetDataTable(lsSQL, true);

            // Every table is loaded, so the connection is closed before the workbook is built.
            loDB.Connected = false;
            System.IO.MemoryStream loMemoryStream = new System.IO.MemoryStream();
            OfficeOpenXml.ExcelPackage loExcelPackage = new OfficeOpenXml.ExcelPackage(loMemoryStream);
            OfficeOpenXml.ExcelWorksheet loExcelWorkSheet = loExcelPackage.Workbook.Worksheets.Add("Content");
            loExcelWorkSheet.View.ShowGridLines = false;
            loExcelWorkSheet.Cells[1, 1].Value = "PC";
            loExcelWorkSheet.Cells[1, 2].Value = "Type";
            loExcelWorkSheet.Cells[1, 3].Value = "Manufacturer";
            loExcelWorkSheet.Cells[1, 4].Value = "Product";
            loExcelWorkSheet.Cells[1, 5].Value = "Owner";
            int liRow = 2;

            // One export row can produce zero or many sheet rows, one per matching computer entry.
            foreach (DataRow loRow in loExportTable.Rows)
            {
                try
                {
                    DataRow[] loRows;
                    // Types other than "Managed", "Manual" and "Unmanaged" match no case and add
                    // no rows.
                    switch (loRow["Type"].ToString())
                    {
                        case "Managed":
                            // For "Managed", Value is a SoftwareID, and each matching release
                            // provides an uninstall key name to look for in the registry.
                            loRows = loTblManaged.Select("SoftwareID='" + loRow["Value"].ToString() + "'");
                            for (int j = 0; j < loRows.Length; j++)
                            {
                                DataRow loRow2 = loRows[j];
                                // The key is searched under both the Wow6432Node uninstall path
                                // and the plain uninstall path, so 32-bit and 64-bit registrations
                                // are both found.
                                foreach (DataRow loRow3 in loTblRegistry.Select("KeyPath='HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + loRow2["uninstallkey"] + "' OR KeyPath='HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + loRow2["uninstallkey"] + "'"))
                                {
                                    loExcelWorkSheet.Cells[liRow, 1].Value = loRow3["ComputerName"].ToString();
                                    loExcelWorkSheet.Cells[liRow, 2].Value = loRow["Type"].ToString();
                                    // Manufacturer and Product come from the export row, not from
                                    // the registry, so every computer row for one software shows
                                    // the same text.
                                    loExcelWorkSheet.Cells[liRow, 3].Value = loRow["Manufacturer"].ToString();
                                    loExcelWorkSheet.Cells[liRow, 4].Value = loRow["Product"].ToString();
                                    string SLoginID = "";
                                    string sFriendlyName = "";
                                    try
                                    {
                                        foreach (DataRow r in loTblComputer.Select("id='" + loRow3["computerid"].ToString() + "'"))
                                        {
                                            SLoginID = r["sLogin"].ToString();
                                            sFriendlyName = r["sFriendlyName"].ToString();
                                        }
                                    }
                                    catch
                                    {}
                                    try
                                    {
                                        loExcelWorkSheet.Cells[liRow, 5].Value = laClsString.GetPCOwner(loRow3["LastLoggedInUser"].ToString(), SLoginID, sFriendlyName, "", false);
                                    }
                                    catch
                                    { }
                                    liRow += 1;
                                }


                            }
                            break;
                        case "Manual":
                            string sWhere = "";
                            // For "Manual", Value is a SoftwareID whose ARP entries hold patterns
                            // for the display name.
                            loRows = loTblArp.Select("Softwareid='" + loRow["Value"].ToString() + "'");
                            for (int j = 0; j < loRows.Length; j++)
                            {
                                DataRow loRow2 = loRows[j];
                                // ARPText goes into a LIKE, so wildcards in it match several
                                // display names; the patterns are joined with OR.
                                sWhere += "[Value] LIKE '" + loRow2["ARPText"] + "' OR ";
                            }
                            // With no ARP entries the filter stays empty and the step is skipped,
                            // since Select with an empty filter would return every registry row.
                            if (sWhere != "")
                            {
                                if (sWhere.EndsWith(" OR "))
                                {
                                    // Drops the final "OR", for example "[Value] LIKE 'X%' OR "
                                    // becomes "[Value] LIKE 'X%' ".
                                    sWhere = sWhere.Substring(0, sWhere.Length - 3);
                                }
                                loRows = loTblRegistry.Select(sWhere);
                                for (int j = 0; j < loRows.Length; j++)
                                {
                                    DataRow loRow2 = loRows[j];
                                    loExcelWorkSheet.Cells[liRow, 1].Value = loRow2["ComputerName"].ToString();
                                    loExcelWorkSheet.Cells[liRow, 2].Value = loRow["Type"].ToString();
                                    loExcelWorkSheet.Cells[liRow, 3].Value = loRow["Manufacturer"].ToString();
                                    loExcelWorkSheet.Cells[liRow, 4].Value = loRow["Product"].ToString();
                                    string SLoginID = "";
                                    string sFriendlyName = "";
                                    try
                                    {
                                        foreach (DataRow r in loTblComputer.Select("id='" + loRow2["computerid"].ToString() + "'"))
                                        {
                                            SLoginID = r["sLogin"].ToString();
                                            sFriendlyName = r["sFriendlyName"].ToString();
                                        }
                                    }
                                    catch
                                    { }
                                    try
                                    {
                                        loExcelWorkSheet.Cells[liRow, 5].Value = laClsString.GetPCOwner(loRow2["LastLoggedInUser"].ToString(), SLoginID, sFriendlyName, "", false);
                                    }
                                    catch
                                    { }
                                    liRow += 1;
                                }

                            }
                            break;

                        case "Unmanaged":
                            // For "Unmanaged", Value is the uninstall key name itself and is
                            // matched directly under both uninstall paths.
                            DataRow[] maRows = loTblRegistry.Select("KeyPath='HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + loRow["Value"].ToString() + "' OR KeyPath='HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + loRow["Value"].ToString() + "'");
                            for (int j = 0; j < maRows.Length; j++)
                            {
                                DataRow loRow2 = maRows[j];
                                loExcelWorkSheet.Cells[liRow, 1].Value = loRow2["ComputerName"].ToString();
                                loExcelWorkSheet.Cells[liRow, 2].Value = loRow["Type"].ToString();
                                loExcelWorkSheet.Cells[liRow, 3].Value = loRow["Manufacturer"].ToString();
                                loExcelWorkSheet.Cells[liRow, 4].Value = loRow["Product"].ToString();
                                string SLoginID = "";
                                string sFriendlyName = "";
                                try
                                {
                                    foreach (DataRow r in loTblComputer.Select("id='" + loRow2["computerid"].ToString() + "'"))
                                    {
                                        SLoginID = r["sLogin"].ToString();
                                        sFriendlyName = r["sFriendlyName"].ToString();
                                    }
                                }
                                catch
                                { }
                                try
                                {
                                    loExcelWorkSheet.Cells[liRow, 5].Value = laClsString.GetPCOwner(loRow2["LastLoggedInUser"].ToString(), SLoginID, sFriendlyName, "", false);
                                }
                                catch
                                { }
                                liRow += 1;
                            } //for
                            break;
                    }// switch
                } // try Main
                catch { }
            }
            // Saving writes the workbook into the memory stream, whose bytes are then copied out
            // and returned.
            loExcelPackage.Save();
            getExportTracesSoftwareDetailled2 = loMemoryStream.ToArray();
            laClsString = null;
            loMemoryStream.Dispose();
            return getExportTracesSoftwareDetailled2;
        }
    }// clsReport
} //namespace Elements

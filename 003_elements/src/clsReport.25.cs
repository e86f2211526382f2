/*
 * Builds software inventory tables for reports from a SQL Server database through clsDB. Each
 * public method opens its own connection, sets the session to READ UNCOMMITTED for its reads, and
 * disconnects at the end. One method copies uninstall-registry DisplayName entries for a client
 * into caller-named tables, indexing and pruning them step by step, and then merges entries that
 * share an uninstall key and display name. The other methods turn a semicolon-separated list of
 * client ids into an OR filter of quoted literals. They return a software table and a manufacturer
 * table through ref parameters: for catalogued software, for one package type with per-computer
 * counts and image paths, and for installed entries that have no software id.
 */
using System;
using System.Data;
using WelraNex;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Get a modified table because the query in the database is awful and slow         
        /// </summary>
        /// <param name="lsConnectionString"></param>
        /// <param name="lsClientId"></param>
        /// <param name="lsGroupSQL"></param>
        /// <param name="lsTempProducts"></param>
        /// <param name="lsTempProductsFull"></param>
        public void GetTracesARPTableFromRegistry(string lsConnectionString, string lsClientId,  string lsGroupSQL, string lsTempProducts, string lsTempProductsFull)
        {
            // Every statement below runs on this one session. The isolation level and the local
            // temp table created here belong to it until Connected is set false at the end.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The TimeOut of 1800 applies to every command on this connection, including the
            // inserts below that read all of trc_rawRegistry.
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // From here on the session reads without waiting on other transactions' locks, so it
            // can see uncommitted rows. It is set back to READ COMMITTED before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The # prefix makes this a local temp table of this session. The dash-free GUID text
            // keeps the name unique for each call.
            string lsTempTrcReg = "#tmpmytemp" + System.Guid.NewGuid().ToString().Replace("-", "");
            // Null becomes empty and each single quote is doubled so the id can sit inside a '...'
            // literal; for example a'b becomes a''b.
            string lsClientIdSQL = (lsClientId ?? "").Replace("'", "''");

            string lsSQL = "";

            lsSQL = "";
            // The caller names this staging table and it is not dropped here. ClientId, Deleted
            // and UninstallKey are filled by later updates.
            lsSQL = lsSQL + "CREATE TABLE [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL = lsSQL + "[KeyPath] VARCHAR(255), ";
            lsSQL = lsSQL + "[Value] VARCHAR(255), ";
            lsSQL = lsSQL + "[ComputerId] [uniqueidentifier] NULL, ";
            lsSQL = lsSQL + "[ClientId] [uniqueidentifier] NULL, ";
            lsSQL = lsSQL + "[Deleted] [int] NULL, ";
            lsSQL = lsSQL + "[UninstallKey] VARCHAR(255) NULL) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "INSERT INTO [" + lsTempProductsFull + "] ([table_id], [KeyPath], [Value], [ComputerId], [ClientId], [Deleted]) ";
            // Copies every DisplayName entry whose value does not start with '@' and gives each a
            // fresh NEWID key. ClientId starts as NULL and Deleted as 0 until the updates below
            // fill them from trc_Computer.
            lsSQL = lsSQL + "SELECT NEWID() [Table_id], [KeyPath], [Value], [ComputerId], NULL [ClientId], 0 [Deleted] FROM [trc_rawRegistry] ";
            lsSQL = lsSQL + "WHERE [trc_rawRegistry].[Name]='DisplayName' ";
            lsSQL = lsSQL + " AND [Value] NOT LIKE '@%'";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Each index is created just before the update or delete that looks up or filters on
            // that column, so those statements can use it.
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_ComputerId ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "ComputerId ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Correlated lookup of each row's computer. A computer id with no trc_Computer row
            // leaves ClientId NULL.
            lsSQL = lsSQL + "UPDATE [" + lsTempProductsFull + "] SET [ClientId]=(SELECT TOP(1) [ClientId] FROM [trc_Computer] WHERE [Id]=[" + lsTempProductsFull + "].[ComputerId]) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_ClientId ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "ClientId ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Keeps only the requested client. A row whose ClientId is NULL compares as unknown
            // under <>, so this statement does not remove it.
            lsSQL = lsSQL + "DELETE FROM [" + lsTempProductsFull + "] WHERE [ClientId]<>'" + lsClientIdSQL + "'";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // The same correlated lookup, this time for the computer's Deleted flag. It runs after
            // the client filter, so only the remaining rows are updated.
            lsSQL = lsSQL + "UPDATE [" + lsTempProductsFull + "] SET [Deleted]=(SELECT TOP(1) [Deleted] FROM [trc_Computer] WHERE [Id]=[" + lsTempProductsFull + "].[ComputerId]) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_Deleted ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "Deleted ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Removes entries of computers flagged 1. Rows whose flag is 0 or NULL stay.
            lsSQL = lsSQL + "DELETE FROM [" + lsTempProductsFull + "] WHERE ([Deleted] = 1)";
            loDB.ExecuteCommand(lsSQL);


            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "KeyPath ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // First a coarse cut to HKEY_LOCAL_MACHINE\SOFTWARE, then the narrower two-pattern
            // filter below. Each \\ in the C# text becomes one backslash in the SQL, and LIKE
            // treats it as a plain character.
            lsSQL = lsSQL + "DELETE FROM [" + lsTempProductsFull + "] WHERE [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\%' ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Keeps only keys under the Uninstall root or its Wow6432Node counterpart. A row
            // survives if it matches either pattern.
            lsSQL = lsSQL + "DELETE FROM [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "WHERE ([KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall%' ";
            lsSQL = lsSQL + "AND [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall%') ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_Value ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "Value ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_ComputerId ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "ComputerId ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // lsGroupSQL is pasted verbatim as the whole WHERE condition, so it must be a complete
            // boolean expression. Rows it matches are removed.
            lsSQL = lsSQL + "DELETE FROM [" + lsTempProductsFull + "] WHERE " + lsGroupSQL;
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Takes the last path segment. For a KeyPath of length n ending in \Foo, REVERSE
            // starts with ooF\ and CHARINDEX gives 4. SUBSTRING then starts at n-4+2 = n-2 and
            // returns Foo. Every remaining row contains a backslash because of the LIKE filters
            // above.
            lsSQL = lsSQL + "UPDATE [" + lsTempProductsFull + "] SET [UninstallKey]=SUBSTRING([KeyPath], LEN([KeyPath]) - CHARINDEX('\\', REVERSE([KeyPath])) + 2, 255)";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_UninstallKey ON [" + lsTempProductsFull + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "UninstallKey ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);



            //--now clean up the normal way
            lsSQL = "";
            // Second pass into the private temp table. It reads trc_rawRegistry again rather than
            // the staging table built above.
            lsSQL = lsSQL + "CREATE TABLE [" + lsTempTrcReg + "] ";
            lsSQL = lsSQL + "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL = lsSQL + "[KeyPath] VARCHAR(255), ";
            lsSQL = lsSQL + "[UninstallKey] VARCHAR(255), ";
            lsSQL = lsSQL + "[iCount] [int], ";
            lsSQL = lsSQL + "[Value] VARCHAR(255) ) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "INSERT INTO [" + lsTempTrcReg + "] ";
            // One row per KeyPath and Value pair on the client's computers, where iCount is the
            // number of raw registry rows in that pair. UninstallKey is inserted empty and
            // computed below. lsGroupSQL is appended unchanged after the client condition, so here
            // it extends the WHERE clause before GROUP BY.
            lsSQL = lsSQL + "SELECT NEWID() [Table_id], [KeyPath], '' [UninstallKey], Count([trc_rawregistry].[id]) [iCount], [Value] FROM [trc_rawRegistry] ";
            lsSQL = lsSQL + " JOIN [trc_Computer] ON [trc_Computer].[Id]=[trc_rawRegistry].[computerid] ";
            lsSQL = lsSQL + "WHERE [trc_rawRegistry].[Name]='DisplayName' ";
            lsSQL = lsSQL + " AND [ClientId]='" + lsClientIdSQL + "' " + lsGroupSQL + " ";
            lsSQL = lsSQL + "GROUP BY [KeyPath], [Value]";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempTrcReg + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "KeyPath ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // The same Uninstall-root filter as in the first pass, applied here to rows that are
            // already grouped.
            lsSQL = lsSQL + "DELETE FROM [" + lsTempTrcReg + "] ";
            lsSQL = lsSQL + "WHERE ([KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall%' ";
            lsSQL = lsSQL + "AND [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall%') ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_Value ON [" + lsTempTrcReg + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "Value ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // The same last-segment extraction as in the first pass, so both tables key their
            // entries the same way.
            lsSQL = lsSQL + "UPDATE [" + lsTempTrcReg + "] SET [UninstallKey]=SUBSTRING([KeyPath], LEN([KeyPath]) - CHARINDEX('\\', REVERSE([KeyPath])) + 2, 255)";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_UninstallKey ON [" + lsTempTrcReg + "] ";
            lsSQL = lsSQL + "( ";
            lsSQL = lsSQL + "UninstallKey ";
            lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            loDB.ExecuteCommand(lsSQL);




            // --the new temp table
            lsSQL = "";
            // Result table with the same columns as the temp table. The caller supplies its name
            // and it is not dropped here.
            lsSQL = lsSQL + "CREATE TABLE [" + lsTempProducts + "] ";
            lsSQL = lsSQL + "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL = lsSQL + "[KeyPath] VARCHAR(255), ";
            lsSQL = lsSQL + "[UninstallKey] VARCHAR(255), ";
            lsSQL = lsSQL + "[iCount] [int], ";
            lsSQL = lsSQL + "[Value] VARCHAR(255) ) ";
            loDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL = lsSQL + "INSERT INTO [" + lsTempProducts + "] ";
            // Merges rows that share an uninstall key and display name, such as one product listed
            // under both Uninstall roots. Counts of 3 and 5 become one row with 8, and MIN keeps
            // one of the two paths as KeyPath.
            lsSQL = lsSQL + "SELECT NEWID() [table_id], MIN([KeyPath]) [KeyPath], [UninstallKey], SUM([iCount]), [Value] FROM [" + lsTempTrcReg + "] GROUP BY [UninstallKey], [Value]";
            loDB.ExecuteCommand(lsSQL);

            //-- now drop it all
            lsSQL = "";
            // The intermediate table is no longer read once its rows have been aggregated into
            // lsTempProducts.
            lsSQL = lsSQL + "DROP TABLE [" + lsTempTrcReg + "]";
            loDB.ExecuteCommand(lsSQL);


            // Indexes are only added to the result table when the caller passed a non-empty name.
            if (lsTempProducts != "")
            {
                lsSQL = "";
                lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempProducts + "] ";
                lsSQL = lsSQL + "( ";
                lsSQL = lsSQL + "KeyPath ";
                lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                loDB.ExecuteCommand(lsSQL);

                lsSQL = "";
                lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_Value ON [" + lsTempProducts + "] ";
                lsSQL = lsSQL + "( ";
                lsSQL = lsSQL + "Value ";
                lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                loDB.ExecuteCommand(lsSQL);

                lsSQL = "";
                lsSQL = lsSQL + "CREATE NONCLUSTERED INDEX IX_UninstallKey ON [" + lsTempProducts + "] ";
                lsSQL = lsSQL + "( ";
                lsSQL = lsSQL + "UninstallKey ";
                lsSQL = lsSQL + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                loDB.ExecuteCommand(lsSQL);
            }

            // Sets the session back to the default isolation before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;

        }

        /// <summary>
        /// Gets the managed table, NG-1
        /// </summary>
        /// <param name="lsConnectionString"></param>
        /// <param name="lsServerMapPath"></param>
        /// <param name="lsMultiClientId"></param>
        /// <param name="loManufacturerTable"></param>
        /// <param name="loSoftwareTable"></param>
        public void GetTracesNGManagedTable(string lsConnectionString, string lsServerMapPath, string lsMultiClientId, ref DataTable loManufacturerTable, ref DataTable loSoftwareTable)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsTempClientIds = "";
            string lsSQL = "";

            // get the different clients into a list which we can use @ sql level
            foreach (string lsClient in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (lsClient != "")
                {
                    lsTempClientIds = lsTempClientIds + "[client_id]='" + lsClient.Replace("'", "''") + "' OR ";
                }
            }
            // Cuts the trailing " OR" (three characters) and leaves a space, so "[client_id]='a'
            // OR [client_id]='b' OR " becomes "[client_id]='a' OR [client_id]='b' ".
            if (lsTempClientIds.EndsWith(" OR "))
            {
                lsTempClientIds = lsTempClientIds.Substring(0, (lsTempClientIds.Length - 3));
            }

            // the software list

            lsSQL = "";

            // One row per manufacturer, product and version, taken from installed-software cache
            // rows whose software id exists in pe_Software. Ids are converted to 36-character text
            // and MIN returns the smallest text, giving one release and one software id per group.
            // count is the number of joined rows in the group. ManufacturerTitle is selected
            // twice, once aliased as Manufacturer.
            lsSQL = "SELECT [pe_Manufacturer].[ManufacturerTitle], [pe_Manufacturer].[ManufacturerTitle] [Manufacturer], [pe_Software].[Product], [pe_Software].[Version], MIN(pe_Architecture.[title]) [Title],  MIN(CONVERT(nvarchar(36),pe_Release.[ReleaseID])) [ReleaseID], MIN(CONVERT(nvarchar(36),pe_Software.[SoftwareID])) [SoftwareID], COUNT([trc_cached_InstalledSoftware].[Table_id]) [count] FROM [trc_cached_InstalledSoftware] ";
            lsSQL = lsSQL + "JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[trc_cached_InstalledSoftware].[SoftwareId] ";
            lsSQL = lsSQL + "JOIN [pe_package] ON [pe_package].[softwareid]=[pe_software].[softwareid] ";
            lsSQL = lsSQL + "JOIN [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId] ";
            lsSQL = lsSQL + "JOIN [pe_packagetype] ON [pe_packagetype].[packagetypeid]=[pe_package].[packagetypeid] ";
            lsSQL = lsSQL + "JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] ";
            lsSQL = lsSQL + "JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureID]=[pe_package].[ArchitectureID] ";
            // A row qualifies if its package type has GroupType 0 or is one of the two listed type
            // ids, and it belongs to one of the requested clients.
            lsSQL = lsSQL + "WHERE ([GroupType]=0 OR [pe_packagetype].[packagetypeid]='f8db92ee-948f-4c1e-9972-69c4d5a0e4b9' OR [pe_packagetype].[packagetypeid]='509ebb3a-9e7e-4356-9d2d-1ccff2b1c785') AND (" + lsTempClientIds + ") ";
            // Correlated check that the package has a deploy status row through any of its
            // releases; the inner pe_Release is tied to the outer package by PackageID. A top row
            // whose statusid is NULL also fails this check.
            lsSQL = lsSQL + "AND (select top(1) [statusid] from pe_DeployXMLRelease join pe_DeployXML on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID and pe_Release.PackageID=pe_Package.PackageID) IS NOT NULL ";
            lsSQL = lsSQL + "GROUP BY [pe_Manufacturer].[ManufacturerTitle] , [pe_Software].[Product] , [pe_Software].[Version]  ";
            lsSQL = lsSQL + "ORDER BY [pe_Manufacturer].[ManufacturerTitle] ASC, [pe_Software].[Product] ASC, [pe_Software].[Version] ASC ";

            // The full SQL text is logged at info level, followed by the returned row count.
            ClueLog.log("GetTracesNGManagedTable " + lsSQL, ClueLogLevel._2_INFO);

            loSoftwareTable = loDB.GetDataTable(lsSQL, true);
            ClueLog.log("GetTracesNGManagedTable " + loSoftwareTable.Rows.Count, ClueLogLevel._2_INFO);

            // the manufacturer list
            lsSQL = "";
            // Uses the same joins and filters as the software query but groups by title only.
            // NEWID() creates a new id for each row on every call, so ManufacturerID changes
            // between calls and is not a pe_Manufacturer id.
            lsSQL = "select NEWID() [ManufacturerID], [pe_Manufacturer].[ManufacturerTitle], [pe_Manufacturer].[ManufacturerTitle] [Manufacturer] ";
            lsSQL = lsSQL + "FROM [trc_cached_InstalledSoftware] ";
            lsSQL = lsSQL + "JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[trc_cached_InstalledSoftware].[SoftwareId] ";
            lsSQL = lsSQL + "JOIN [pe_package] ON [pe_package].[softwareid]=[pe_software].[softwareid] ";
            lsSQL = lsSQL + "JOIN [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId] ";
            lsSQL = lsSQL + "JOIN [pe_packagetype] ON [pe_packagetype].[packagetypeid]=[pe_package].[packagetypeid] ";
            lsSQL = lsSQL + "JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] ";
            lsSQL = lsSQL + "JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureID]=[pe_package].[ArchitectureID] ";
            lsSQL = lsSQL + "WHERE ([GroupType]=0 OR [pe_packagetype].[packagetypeid]='f8db92ee-948f-4c1e-9972-69c4d5a0e4b9' OR [pe_packagetype].[packagetypeid]='509ebb3a-9e7e-4356-9d2d-1ccff2b1c785') AND (" + lsTempClientIds + ") ";
            lsSQL = lsSQL + "AND (select top(1) [statusid] from pe_DeployXMLRelease join pe_DeployXML on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID and pe_Release.PackageID=pe_Package.PackageID) IS NOT NULL ";
            lsSQL = lsSQL + "GROUP BY [pe_Manufacturer].[ManufacturerTitle] ";
            lsSQL = lsSQL + "ORDER BY [pe_Manufacturer].[ManufacturerTitle] ASC ";

            ClueLog.log("manufacturer: " + lsSQL, ClueLogLevel._2_INFO);

            loManufacturerTable = loDB.GetDataTable(lsSQL, true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Ends the session that carried the isolation setting.
            loDB.Connected = false;
            loDB = null;

        }




        /// <summary>
        /// Gets the software list containing all managed installedsoftware items. The manufacturer-list is also returned.
        /// </summary>
        /// <param name="lsConnectionString"></param>
        /// <param name="lsServerMapPath"></param>
        /// <param name="lsMultiClientId"></param>
        /// <param name="loManufacturerTable"></param>
        /// <param name="loSoftwareTable"></param>
        public void GetTracesNGManagedTableDetailled(string lsConnectionString, string lsServerMapPath, string lsMultiClientId, ref DataTable loManufacturerTable, ref DataTable loSoftwareTable)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsTempClientIds = "";

            // Same OR-chain construction as in the managed method, on the client_id column.
            foreach (string lsClient in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (lsClient != "")
                {
                    lsTempClientIds = lsTempClientIds + "[client_id]='" + lsClient.Replace("'", "''") + "' OR ";
                }
            }
            if (lsTempClientIds.EndsWith(" OR "))
            {
                lsTempClientIds = lsTempClientIds.Substring(0, (lsTempClientIds.Length - 3));
            }


            string lsSQL = "";

            lsSQL = "";
            // Returns every joined row ungrouped, with all columns of all joined tables. The last
            // logged-in user of each row's computer is added through a correlated TOP(1) lookup.
            // The filters match the managed method.
            lsSQL = "SELECT *, (SELECT TOP(1) [LastLoggedInUser] FROM [trc_Computer] WHERE [trc_Computer].[Id]=[trc_cached_installedsoftware].[ComputerId]) [LastLoggedInUser] ";
            lsSQL = lsSQL + "FROM [trc_cached_InstalledSoftware] ";
            lsSQL = lsSQL + "JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[trc_cached_InstalledSoftware].[SoftwareId] ";
            lsSQL = lsSQL + "JOIN [pe_package] ON [pe_package].[softwareid]=[pe_software].[softwareid] ";
            lsSQL = lsSQL + "JOIN [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId] ";
            lsSQL = lsSQL + "JOIN [pe_packagetype] ON [pe_packagetype].[packagetypeid]=[pe_package].[packagetypeid] ";
            lsSQL = lsSQL + "JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] ";
            lsSQL = lsSQL + "JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureID]=[pe_package].[ArchitectureID] ";
            lsSQL = lsSQL + "WHERE ([GroupType]=0 OR [pe_packagetype].[packagetypeid]='f8db92ee-948f-4c1e-9972-69c4d5a0e4b9' OR [pe_packagetype].[packagetypeid]='509ebb3a-9e7e-4356-9d2d-1ccff2b1c785') AND (" + lsTempClientIds + ") ";
            lsSQL = lsSQL + "AND (select top(1) [statusid] from pe_DeployXMLRelease join pe_DeployXML on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID and pe_Release.PackageID=pe_Package.PackageID) IS NOT NULL ";
            lsSQL = lsSQL + "ORDER BY [pe_Manufacturer].[ManufacturerTitle] ASC, [pe_Software].[Product] ASC, [pe_Software].[Version] ASC ";

            loSoftwareTable = loDB.GetDataTable(lsSQL, true);

            // Every row starts as Deployable. The package type id is read as text and uppercased
            // so a Guid's lowercase string form can match the literal; a match relabels the row as
            // Managed.
            loSoftwareTable.Columns.Add("type", typeof(string));
            foreach (DataRow loRow in loSoftwareTable.Rows)
            {
                loRow["type"] = "Deployable";
                if ((loRow["packagetypeid"].ToString().ToUpper() == "074F1E15-EB41-4994-8F78-70E7E0578A2B"))
                {
                    loRow["type"] = "Managed";
                }
            }

            // Rebuilds the chain with the column qualified as [pe_software].[client_id] for the
            // manufacturer subquery below, which joins several tables.
            lsTempClientIds = "";
            foreach (string lsClient in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (lsClient != "")
                {
                    lsTempClientIds = lsTempClientIds + "[pe_software].[client_id]='" + lsClient.Replace("'", "''") + "' OR ";
                }
            }
            if (lsTempClientIds.EndsWith(" OR "))
            {
                lsTempClientIds = lsTempClientIds.Substring(0, (lsTempClientIds.Length - 3));
            }


            // Manufacturers that own at least one software for a requested client whose package
            // type has GroupType 0. Unlike the software query, it accepts neither of the two extra
            // type ids and does not check deploy status, so the two lists need not match. NEWID
            // gives a fresh id per row on each call.
            loManufacturerTable = loDB.GetDataTable("select NEWID() [ManufacturerID], [ManufacturerTitle] from pe_Manufacturer WHERE (SELECT TOP(1) pe_software.softwareid FROM [pe_software] Join [pe_package] on [pe_package].[softwareid]=[pe_software].[softwareid] JOIN [pe_packagetype] ON [pe_packagetype].[packagetypeid]=[pe_package].[packagetypeid] WHERE [pe_software].[manufacturerid]=[pe_manufacturer].[manufacturerid] AND (" + lsTempClientIds + ") AND [pe_packagetype].[GroupType]=0) IS NOT NULL GROUP BY [ManufacturerTitle] ORDER BY [ManufacturerTitle] ASC", true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            loDB.Connected = false;
            loDB = null;
        }

        /// <summary>
        /// Gets the manual table, NG-2
        /// </summary>
        /// <param name="lsConnectionString"></param>
        /// <param name="lsServerMapPath"></param>
        /// <param name="lsMultiClientId"></param>
        /// <param name="loManufacturerTable"></param>
        /// <param name="loSoftwareTable"></param>
        public void GetTracesNGManualTable(string lsConnectionString, string lsServerMapPath, string lsMultiClientId, ref DataTable loManufacturerTable, ref DataTable loSoftwareTable)
        {
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            string lsTempClientIds = "";

            foreach (string lsClient in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (lsClient != "")
                {
                    // The terms use [clientid], the column name in trc_cached_InstalledSoftware.
                    // The queries on pe tables change it to client_id with Replace.
                    lsTempClientIds = lsTempClientIds + "[clientid]='" + lsClient.Replace("'", "''") + "' OR ";
                }
            }
            if (lsTempClientIds.EndsWith(" OR "))
            {
                lsTempClientIds = lsTempClientIds.Substring(0, (lsTempClientIds.Length - 3));
            }

            

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            // One row per deploy entry of software whose package has the given type id, through
            // the package, architecture, release and deployxml joins. The ManufacturerID and
            // deployid columns read below come from this result.
            var ldtSoftware = loDB.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareID]=[pe_Software].[SoftwareID] JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureId]=[pe_Package].[ArchitectureId] join pe_release on pe_Release.packageid=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_Release.releaseid  WHERE [pe_Package].[PackageTypeID]='074f1e15-eb41-4994-8f78-70e7e0578a2b' AND (" + lsTempClientIds.Replace("clientid", "client_id") + ")", true);
            // Manufacturers of that package type for the clients. Their ids are used to pick
            // software rows in the loop below.
            var ldtManufacturer = loDB.GetDataTable("SELECT [ManufacturerTitle], [pe_Manufacturer].[ManufacturerID] FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareID]=[pe_Software].[SoftwareID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [pe_Package].[PackageTypeID]='074f1e15-eb41-4994-8f78-70e7e0578a2b' AND (" + lsTempClientIds.Replace("clientid", "client_id") + ") GROUP BY [ManufacturerTitle], [pe_Manufacturer].[ManufacturerID] ORDER BY [ManufacturerTitle] ASC", true);
            // Grouping by deployid and computerid makes each row one deploy-computer pair. Only
            // the number of rows per deploy is used later, not the count column.
            var ldtTrcCount = loDB.GetDataTable("select deployid, count(computerid) [count] from trc_cached_InstalledSoftware where (" + lsTempClientIds + ") group by deployid, computerid", true);
            loDB.GetDataTable("SELECT * FROM [pe_ARP] JOIN [pe_package] ON [pe_Package].[packageid]=[pe_ARP].[packageid] join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid  WHERE (" + lsTempClientIds + ")", true);
            // Release rows for every deploy id across all clients, used for the image lookup
            // below.
            var ldtRelease = loDB.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid] join pe_deployxml on pe_Deployxml.releaseid=pe_release.releaseid", true);



            // new data table to hold the result
            ldtSoftware.Columns.Add("Manufacturer", typeof(string));
            ldtSoftware.Columns.Add("ManufacturerTitle", typeof(string));
            // Count is filled per row in the loop below. A row the loop never reaches keeps it
            // null.
            ldtSoftware.Columns.Add("Count", typeof(long));             
            ldtSoftware.Columns.Add("Type", typeof(string));
            ldtSoftware.Columns.Add("ImageUrl", typeof(string));

            // bind things together 
            var ldrManustrings = ldtManufacturer.Select("", "ManufacturerTitle ASC");
            foreach (var ldrManustring in ldrManustrings)
            {                
                // get the software and bind again
                var ldrSoftwares = ldtSoftware.Select("ManufacturerID='" + ldrManustring["ManufacturerID"].ToString() + "'");
                foreach (var item in ldrSoftwares)
                {                    
                    // get the number of computers that uses the install 
                    item["Count"] = ldtTrcCount.Select("deployid='" + item["deployid"].ToString() + "'").Length;

                    // set the manual install image url
                    item["imageurl"] = "~/Content/images/packagetype074f1e15-eb41-4994-8f78-70e7e0578a2b.svg";
                    item["Manufacturer"] = ldrManustring["ManufacturerTitle"].ToString();
                    item["ManufacturerTitle"] = ldrManustring["ManufacturerTitle"].ToString();
                    item["Type"] = "Manual";


                    // check if any target's server has a customized png

                    string lsReleaseId = "";
                    // Every release of this deploy is checked. When several releases have a file,
                    // the last one checked wins.
                    foreach (var ldrRelease in ldtRelease.Select("[deployid]='" + item["deployid"].ToString() + "'"))                    
                    {
                        lsReleaseId = ldrRelease["ReleaseID"].ToString();

                        foreach (string lsMultiple in lsMultiClientId.Split(Convert.ToChar(";")))
                        {
                            if ((lsMultiple != "") && System.IO.File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsMultiple + "\\pesetup\\packages\\" + lsReleaseId + "_256.png"))
                            {
                                item["imageurl"] = "~/FentatiaData/clients/" + lsMultiple + "/pesetup/packages/" + lsReleaseId + "_256.png";
                            }
                        }

                    }
                    // Marks the row unchanged so the edits above are not kept as pending changes.
                    item.AcceptChanges();
                }
            }


            // Clone copies only the schema of the caller's table, so the caller must pass a
            // non-null table. Its columns decide which fields are returned, and each must also
            // exist in ldtSoftware.
            var ldtFinal = loSoftwareTable.Clone();

            foreach (DataRow ldr in ldtSoftware.Rows)
            {
                // Deploys found on no computer are skipped. A row whose Count was never set has
                // empty text and is copied.
                if (ldr["count"].ToString() != "0")
                {
                    DataRow ldrNew = ldtFinal.NewRow();

                    foreach (DataColumn ldc in ldtFinal.Columns)
                    {
                        // Copies values by column name into the caller's schema.
                        ldrNew[ldc.ColumnName] = ldr[ldc.ColumnName];
                    }

                    ldtFinal.Rows.Add(ldrNew);

                }
            }

            // Both ref parameters are replaced with new tables rather than filled in place.
            loSoftwareTable = ldtFinal;
            loManufacturerTable = ldtManufacturer;


            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;
        }


        /// <summary>
        /// Gets the unmanaged table, NG-3
        /// </summary>
        /// <param name="lsConnectionString"></param>
        /// <param name="lsServerMapPath"></param>
        /// <param name="lsMultiClientId"></param>
        /// <param name="loManufacturerTable"></param>
        /// <param name="loSoftwareTable"></param>
        public void GetTracesNGUnmanagedTable(string lsConnectionString, string lsServerMapPath, string lsMultiClientId, ref DataTable loManufacturerTable, ref DataTable loSoftwareTable)
        {
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsTempClientIds = "";


            foreach (string lsClient in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (lsClient != "")
                {
                    // Same OR chain on [clientid], the column name in
                    // trc_cached_InstalledSoftware.
                    lsTempClientIds = lsTempClientIds + "[clientid]='" + lsClient.Replace("'", "''") + "' OR ";
                }
            }
            if (lsTempClientIds.EndsWith(" OR "))
            {
                lsTempClientIds = lsTempClientIds.Substring(0, (lsTempClientIds.Length - 3));
            }


            string lsSQL = "";


            lsSQL = "";
            // Cache entries with a non-empty product, SystemComponent and driverorupdate both '0',
            // and no software id, for the clients. They are grouped by product, manufacturer and
            // version and counted. MIN picks one value per group, so a group holding msi and
            // silent gets PackageType msi.
            lsSQL = lsSQL + "select manufacturer, product, MIN([Value]) [DisplayName], DisplayVersion, MIN([PackageType]) PackageType, count(table_id) count from trc_cached_InstalledSoftware where trc_cached_installedsoftware.Product<>'' and SystemComponent='0' and driverorupdate='0' and softwareid is null and (" + lsTempClientIds + ") group by product, manufacturer, DisplayVersion order by Product ASC, DisplayVersion ASC";
            loSoftwareTable = loDB.GetDataTable(lsSQL, true);


            lsSQL = "";
            // Distinct non-empty manufacturers under the same filters, with the product condition
            // replaced by a manufacturer condition.
            lsSQL = lsSQL + "select manufacturer from trc_cached_InstalledSoftware where trc_cached_installedsoftware.manufacturer<>'' and SystemComponent='0' and driverorupdate='0' and softwareid is null and (" + lsTempClientIds + ") group by manufacturer order by Manufacturer ASC";
            loManufacturerTable = loDB.GetDataTable(lsSQL, true);

            // The column is added as imageurl and written below as ImageURL. This works because
            // DataRow column lookup falls back to a case-insensitive match when there is no exact
            // one.
            loSoftwareTable.Columns.Add("imageurl");
            foreach (DataRow loRow in loSoftwareTable.Rows)
            {
                // The match is exact and case-sensitive. Only lowercase msi and silent get an
                // icon; anything else, including null, gets the transparent image.
                switch (loRow["packagetype"].ToString())
                {
                    case "msi":
                        loRow["ImageURL"] = "~/content/images/packagetype97054A19-A3B6-4213-9A30-AD50D7270344_16.png";
                        break;

                    case "silent":
                        loRow["ImageURL"] = "~/content/images/packagetype551C4C56-805A-47DF-9D8F-50F7DFBCD513_16.png";
                        break;

                    default:
                        loRow["ImageURL"] = "~/content/images/transparent.png";
                            break;
                }
            }
            // Accepts all row edits at once, so none stay pending.
            loSoftwareTable.AcceptChanges();

            

            // Sets the session back to the default isolation, then the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;
        }
    }
}

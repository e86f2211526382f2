/*
 * Builds software inventory reports for one client from raw registry rows and writes report data
 * to Excel workbooks. GetTracesUnmanagedTable runs a long chain of SQL statements on a single
 * clsDB connection. It pulls uninstall-related registry values into work tables, joins them onto a
 * caller-supplied product table, filters the result, and returns a deduplicated software table and
 * a sorted manufacturer table through its ref parameters. GetValidWakeupClients only builds and
 * returns a query string; it does not execute it. The two export methods fill an EPPlus worksheet
 * row by row, either from three other report methods or from a caller-supplied table, and return
 * the saved package bytes.
 */
using elements;
using WelraNex;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

/// <summary>
/// Reports class
/// </summary>
/// 

namespace elements
{
    public partial class clsReport
    {

        #region ----------------- Traces -------------------------------------------

        /// <summary>
        /// Fills loSoftwareTable (one row per uninstall key, with flattened manufacturer and
        /// product names) and loManufacturerTable (distinct flattened manufacturer names, sorted)
        /// for one client. lsTempProductTable must be an existing table that this connection can
        /// reach and that has KeyPath, UninstallKey, Value and iCount columns. It must not already
        /// have an InstallSource column, because this method adds one with ALTER TABLE. The
        /// statements run strictly in order, and each later step reads columns and rows that
        /// earlier steps wrote.
        /// </summary>
        public void GetTracesUnmanagedTable(string lsConnectionString,
            string lsServerMapPath,
            string lsClientId,
            string lsGroupSQL,
            string lsTempProductTable,
            string lsTempProductTableFull,
            bool lbExcludeManagedPackages,
            ref DataTable loManufacturerTable,
            ref DataTable loSoftwareTable)
        {
            DateTime StartDate = DateTime.Now;

            // One clsDB instance carries every statement below, including the session-level
            // isolation setting and the session-scoped # tables. It is disconnected only at the
            // very end.
            clsDB cls = new clsDB("");
            cls.ConnectionString = lsConnectionString;
            cls.TimeOut = 1800;
            cls.Connected = true;

            // Doubles single quotes so the id can sit inside the '...' literals concatenated into
            // the SQL below. A null id becomes an empty string.
            lsClientId = (lsClientId ?? "").Replace("'", "''");

            // Set isolation level to read uncommitted
            cls.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The software table name has no # prefix, so it is an ordinary database table, while
            // the other four are session temp tables. Each name gets a fresh GUID without dashes,
            // so concurrent runs never share a table name.
            string lsTempSoftwareTable = "tmpgrouptable" + Guid.NewGuid().ToString().Replace("-", "");
            string lsTempManufacturerTable = "#tmpmanufacturer" + Guid.NewGuid().ToString().Replace("-", "");
            string lsTempSystemComponentTable = "#tmpsystemcomponent" + Guid.NewGuid().ToString().Replace("-", "");
            string lsTempDisplayVersionTable = "#tmpdisplayversions" + Guid.NewGuid().ToString().Replace("-", "");
            string lsTempInstallSourceTable = "#tmpinstallsource" + Guid.NewGuid().ToString().Replace("-", "");

            string lsSQL = "";

            //******************************
            // Create manufacturer list
            //******************************

            lsSQL = "";
            // Manufacturer work table: one row per distinct (KeyPath, Value) pair of Publisher
            // registry values. UninstallKey starts empty and is filled after filtering.
            lsSQL += "CREATE TABLE [" + lsTempManufacturerTable + "] ";
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[KeyPath] VARCHAR(255), ";
            lsSQL += "[UninstallKey] VARCHAR(255), ";
            lsSQL += "[Value] VARCHAR(255) ) ";
            cls.ExecuteCommand(lsSQL);

            // Create manufacturer list
            cls.ExecuteCommand("INSERT INTO [" + lsTempManufacturerTable + "] SELECT NEWID() [Table_id], [KeyPath], '' [UninstallKey], [Value] FROM [trc_rawRegistry]  JOIN [trc_Computer] ON [trc_Computer].[Id]=[trc_rawRegistry].[computerid] WHERE [trc_rawRegistry].[Name]='Publisher' AND [trc_computer].[ClientId]='" + lsClientId + "' AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) GROUP BY [KeyPath], [Value] ");

            // Create index
            lsSQL = "";
            // Index on KeyPath for this work table; the UninstallKey index is added once that
            // column is populated.
            lsSQL += "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempManufacturerTable + "] ";
            lsSQL += "( ";
            lsSQL += "KeyPath ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Simplify manufacturers
            cls.ExecuteCommand("DELETE FROM [" + lsTempManufacturerTable + "] WHERE ([KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall%' AND [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall%') ");
            // Takes the text after the last backslash of KeyPath as the uninstall key. Example:
            // KeyPath 'A\B\Foo' has LEN 7, REVERSE gives 'ooF\B\A' with the first backslash at 4,
            // so the start is 7 - 4 + 2 = 5 and the result is 'Foo'. Rows not under the two
            // Uninstall registry paths were deleted just before this. In those LIKE patterns an
            // underscore matches any single character.
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [UninstallKey]=SUBSTRING([KeyPath], LEN([KeyPath]) - CHARINDEX('\\', REVERSE([KeyPath])) + 2, 255)");
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_UninstallKey ON [" + lsTempManufacturerTable + "] ";
            lsSQL += "( ";
            lsSQL += "UninstallKey ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Strips company suffixes and punctuation one REPLACE at a time, and the order
            // matters. ' Corporation' runs before ' Corp' and ' Incorporated' before ' Inc', so
            // the longer forms are not cut into leftovers. Removing '.' and ',' first lets 'Foo
            // Co., Ltd.' become 'Foo Co Ltd', which ' Co Ltd' then reduces to 'Foo'. REPLACE also
            // hits these strings in the middle of a name, not only at its end.
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' AG','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' Corporation','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' Incorporated','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' Corp','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' Inc','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' GmbH','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' Software','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],'.','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],',','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],'-',' ')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' Co Ltd','')");
            cls.ExecuteCommand("UPDATE [" + lsTempManufacturerTable + "] SET [Value]=REPLACE([Value],' CoLtd','')");

            //******************************
            // Create tables and create indexes
            //******************************

            // Create system component list
            lsSQL = "";
            // System component work table, same layout as the manufacturer table. It holds
            // SystemComponent registry values keyed by KeyPath.
            lsSQL += "CREATE TABLE [" + lsTempSystemComponentTable + "] ";
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[KeyPath] VARCHAR(255), ";
            lsSQL += "[UninstallKey] VARCHAR(255), ";
            lsSQL += "[Value] VARCHAR(255) ) ";
            cls.ExecuteCommand(lsSQL);

            // Same join and filter as the Publisher query, but for SystemComponent values. Deleted
            // computers are excluded whether the flag is NULL or 0.
            cls.ExecuteCommand("INSERT INTO [" + lsTempSystemComponentTable + "] SELECT NEWID() [Table_id], [KeyPath], '' [UninstallKey], [Value] FROM [trc_rawRegistry] JOIN [trc_Computer] ON [trc_Computer].[Id]=[trc_rawRegistry].[computerid] WHERE [trc_rawRegistry].[Name]='SystemComponent' AND [clientid]='" + lsClientId + "' AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) GROUP BY [KeyPath], [Value]");
            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempSystemComponentTable + "] ";
            lsSQL += "( ";
            lsSQL += "KeyPath ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Display version work table, same layout, filled with DisplayVersion registry values.
            lsSQL += "CREATE TABLE [" + lsTempDisplayVersionTable + "] ";
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[KeyPath] VARCHAR(255), ";
            lsSQL += "[UninstallKey] VARCHAR(255), ";
            lsSQL += "[Value] VARCHAR(255) ) ";
            cls.ExecuteCommand(lsSQL);

            cls.ExecuteCommand("INSERT INTO [" + lsTempDisplayVersionTable + "] SELECT NEWID() [Table_id], [KeyPath], '' [UninstallKey], [Value] FROM [trc_rawRegistry] JOIN [trc_Computer] ON [trc_Computer].[Id]=[trc_rawRegistry].[computerid] WHERE [trc_rawRegistry].[Name]='DisplayVersion' AND [clientid]='" + lsClientId + "' AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) GROUP BY [KeyPath], [Value]");

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempDisplayVersionTable + "] ";
            lsSQL += "( ";
            lsSQL += "KeyPath ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Create InstallSource list
            lsSQL = "";
            // The install source table has no UninstallKey column, because it is matched to the
            // product table by full KeyPath rather than by key.
            lsSQL += "CREATE TABLE [" + lsTempInstallSourceTable + "] ";
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[KeyPath] VARCHAR(255), ";
            lsSQL += "[Value] VARCHAR(255) ) ";
            cls.ExecuteCommand(lsSQL);

            // Collects InstallSource registry values per KeyPath for the client's non-deleted
            // computers.
            cls.ExecuteCommand("INSERT INTO [" + lsTempInstallSourceTable + "] SELECT NEWID() [Table_id], [KeyPath], [Value] FROM [trc_rawRegistry] JOIN [trc_Computer] ON [trc_Computer].[Id]=[trc_rawRegistry].[computerid] WHERE [trc_rawRegistry].[Name]='InstallSource' AND [clientid]='" + lsClientId + "' AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) GROUP BY [KeyPath], [Value]");

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsTempInstallSourceTable + "] ";
            lsSQL += "( ";
            lsSQL += "KeyPath ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            //******************************
            // Start analyze inventory
            //******************************

            // cleanup tables
            cls.ExecuteCommand("DELETE FROM [" + lsTempDisplayVersionTable + "] WHERE ([KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall%' AND [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall%') ");
            // Same Uninstall-path filter and last-segment key extraction as for manufacturers, so
            // versions can be looked up by UninstallKey later.
            cls.ExecuteCommand("UPDATE [" + lsTempDisplayVersionTable + "] SET [UninstallKey]=SUBSTRING([KeyPath], LEN([KeyPath]) - CHARINDEX('\\', REVERSE([KeyPath])) + 2, 255)");
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_UninstallKey ON [" + lsTempDisplayVersionTable + "] ";
            lsSQL += "( ";
            lsSQL += "UninstallKey ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Add install source
            cls.ExecuteCommand("ALTER TABLE [" + lsTempProductTable + "] ADD InstallSource nvarchar(255) NULL");
            // Adds InstallSource to the caller's product table and fills it from the first
            // matching KeyPath row. TOP(1) has no ORDER BY, so if several values exist the pick is
            // not defined, and rows without a match get NULL.
            cls.ExecuteCommand("UPDATE [" + lsTempProductTable + "] SET [InstallSource]=(select top(1) [Value] from [" + lsTempInstallSourceTable + "] sub WHERE sub.[KeyPath]=[" + lsTempProductTable + "].[KeyPath] )");

            // Create software list
            lsSQL = "";
            // Software table: the next INSERT groups the product table by UninstallKey. It stores
            // MIN(InstallSource), the count of KeyPath rows and MIN(Value) as Product.
            // Manufacturer, Version, SystemComponent and IsManaged start as empty strings.
            lsSQL += "CREATE TABLE [" + lsTempSoftwareTable + "] ";
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[UninstallKey] VARCHAR(255), ";
            lsSQL += "[InstallSource] VARCHAR(400), ";
            lsSQL += "[Count] INT, ";
            lsSQL += "[Manufacturer] VARCHAR(255), ";
            lsSQL += "[Product] VARCHAR(255), ";
            lsSQL += "[Version] VARCHAR(255), ";
            lsSQL += "[SystemComponent] VARCHAR(4), ";
            lsSQL += "[IsManaged] VARCHAR(255) ) ";
            cls.ExecuteCommand(lsSQL);
            // Insert distinct uninstall keys
            cls.ExecuteCommand("INSERT INTO [" + lsTempSoftwareTable + "] SELECT NEWID() [table_id], [UninstallKey], MIN([InstallSource]) [InstallSource], COUNT([KeyPath]) [Count], '' [Manufacturer], MIN(Value) [Product], '' [Version], '' [SystemComponent], '' [IsManaged] FROM [" + lsTempProductTable + "] GROUP BY [UninstallKey] ");

            // Create index
            lsSQL = "";
            // Index names include the table name, which keeps them distinct per run.
            lsSQL += "CREATE NONCLUSTERED INDEX IX_KeyPath_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "UninstallKey ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_InstallSource_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "InstallSource ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Version_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "Version ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_SystemComponent_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "SystemComponent ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_IsManaged_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "IsManaged ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Update Virtual
            cls.ExecuteCommand("DELETE FROM [" + lsTempSoftwareTable + "] WHERE (SELECT TOP(1) [ReleaseId] FROM [pe_Release] WHERE [pe_Release].[UninstallKey]=[" + lsTempSoftwareTable + "].[UninstallKey] COLLATE DATABASE_DEFAULT) IS NOT NULL ");

            // Update manufacturer column in software list
            lsSQL = "";
            // Copies a manufacturer onto each software row by UninstallKey. COLLATE
            // DATABASE_DEFAULT lets the tempdb-collated # table compare with the other table. A
            // key with no Publisher row gets NULL, which the empty-manufacturer delete below
            // removes.
            lsSQL += "UPDATE [" + lsTempSoftwareTable + "] SET [Manufacturer]=(SELECT TOP(1) [Value] FROM [" + lsTempManufacturerTable + "] WHERE [" + lsTempSoftwareTable + "].[UninstallKey]=[" + lsTempManufacturerTable + "].[UninstallKey] COLLATE DATABASE_DEFAULT)";
            cls.ExecuteCommand(lsSQL);

            // Update system component column in software list
            lsSQL = "";
            // SystemComponent becomes the registry value or NULL. Only rows whose value is exactly
            // '1' are deleted later.
            lsSQL += "UPDATE [" + lsTempSoftwareTable + "] SET [SystemComponent]=(SELECT TOP(1) [Value] FROM [" + lsTempSystemComponentTable + "] WHERE [" + lsTempSoftwareTable + "].[UninstallKey]=[" + lsTempSystemComponentTable + "].[UninstallKey] COLLATE DATABASE_DEFAULT)";
            cls.ExecuteCommand(lsSQL);

            // Update version column in software list
            lsSQL = "";
            // Version is taken from the first DisplayVersion row with the same uninstall key, or
            // NULL when there is none.
            lsSQL += "UPDATE [" + lsTempSoftwareTable + "] SET [Version]=(SELECT TOP(1) [Value] FROM [" + lsTempDisplayVersionTable + "] WHERE [" + lsTempSoftwareTable + "].[UninstallKey]=[" + lsTempDisplayVersionTable + "].[UninstallKey] COLLATE DATABASE_DEFAULT)";
            cls.ExecuteCommand(lsSQL);

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Manufacturer_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "Manufacturer ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Product_" + lsTempSoftwareTable + " ON [" + lsTempSoftwareTable + "] ";
            lsSQL += "( ";
            lsSQL += "Product ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);

            // Filter out system components
            lsSQL = "";
            // Drops uninstall keys marked as system components.
            lsSQL += "DELETE FROM [" + lsTempSoftwareTable + "] WHERE [SystemComponent]='1'";
            cls.ExecuteCommand(lsSQL);

            // Filter out empty manufacturers
            lsSQL = "";
            // Keys that got no manufacturer, or an empty one after suffix stripping, are removed
            // here.
            lsSQL += "DELETE FROM [" + lsTempSoftwareTable + "] WHERE [Manufacturer]='' OR [Manufacturer] IS NULL";
            cls.ExecuteCommand(lsSQL);

            // Filter out asdcache 
            lsSQL = "";
            // Removes software whose install source sits under c:\asdcache\. The C# "\\" becomes a
            // single backslash in the SQL text.
            lsSQL += "DELETE FROM [" + lsTempSoftwareTable + "] WHERE [InstallSource] LIKE 'c:\\asdcache\\%'";
            cls.ExecuteCommand(lsSQL);

            // Loads every pe_ARP row joined to its package for this client; each ARPText is used
            // as a product-name pattern below.
            DataTable ApplicationsTable = cls.GetDataTable("SELECT * FROM [pe_ARP] JOIN [pe_package] ON [pe_Package].[packageid]=[pe_ARP].[packageid] WHERE [client_id]='" + lsClientId + "'", true);
            // Filter out virtual apps
            foreach (DataRow OneRow in ApplicationsTable.Rows)
            {
                // One DELETE per ARP row. Because the value is used with LIKE, any % or _ inside
                // ARPText acts as a wildcard. Quotes are doubled so the text fits the literal.
                cls.ExecuteCommand("DELETE FROM [" + lsTempSoftwareTable + "] WHERE [Product] LIKE '" + OneRow["ARPText"].ToString().Replace("'", "''") + "'");
            }

            // Show software
            loSoftwareTable = cls.GetDataTable("SELECT MIN([Product]) [Product], MIN(Manufacturer) [Manufacturer], [UninstallKey] FROM [" + lsTempSoftwareTable + "] WHERE [Product]<>'' GROUP BY [UninstallKey] ORDER BY [Product]", true);

            // Query for software overview
            string lsPrefix = "tmp_";
            // The overview table name is tmp_ plus a 32-character GUID plus _ plus the date as
            // yyyyMMdd. Like the software table, it has no # prefix.
            string lsGuid = Guid.NewGuid().ToString().Replace("-", "");
            string lsPostfix = "_";

            DateTime xDatetime = DateTime.Now;
            string lsTempTable = lsPrefix + lsGuid + lsPostfix + xDatetime.ToString("yyyyMMdd");

            lsSQL = "";
            lsSQL += "CREATE TABLE [" + lsTempTable + "] ";
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[Product] VARCHAR(255), ";
            lsSQL += "[Manufacturer] VARCHAR(255), ";
            lsSQL += "[UninstallKey] VARCHAR(255), ";
            lsSQL += "[Version] VARCHAR(255), ";
            lsSQL += "[iCount] INT) ";
            cls.ExecuteCommand(lsSQL);
            // One row per uninstall key with a non-empty product, taking MIN of Product,
            // Manufacturer and Version. iCount starts at 0 and is filled by the next UPDATE.
            cls.ExecuteCommand("INSERT INTO [" + lsTempTable + "] SELECT NEWID() [table_id], MIN([Product]) [Product], MIN(Manufacturer) [Manufacturer], [UninstallKey], MIN(Version) [Version], 0 [iCount] FROM [" + lsTempSoftwareTable + "] WHERE [Product]<>'' GROUP BY [UninstallKey] ORDER BY [Product]");
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_UninstallKey_" + lsTempTable + " ON [" + lsTempTable + "] ";
            lsSQL += "( ";
            lsSQL += "UninstallKey ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            cls.ExecuteCommand(lsSQL);
            lsSQL = "";
            lsSQL += "UPDATE [" + lsTempTable + "] ";
            // iCount becomes the sum of the product table's iCount over rows with the same
            // uninstall key. It becomes NULL when no product row matches.
            lsSQL += "SET [iCount]=(SELECT SUM([iCount]) FROM [" + lsTempProductTable + "] WHERE [" + lsTempProductTable + "].[UninstallKey]=[" + lsTempTable + "].[UninstallKey] COLLATE DATABASE_DEFAULT)";
            cls.ExecuteCommand(lsSQL);
            DataTable Source1Table = cls.GetDataTable("SELECT * FROM [" + lsTempTable + "]", true);
            // Extra column holding a fixed icon path; it is set for each row that passes the try
            // block below.
            Source1Table.Columns.Add("imageurl", Type.GetType("System.String"));
            foreach (DataRow OneRow in Source1Table.Rows)
            {
                try
                {
                    // Each row is processed inside its own try, so a failure on one row leaves
                    // that row partly changed and moves on to the next.
                    string temp = OneRow["Manufacturer"].ToString();
                    temp = clsString.FlattenManufacturer(temp);
                    OneRow["Manufacturer"] = temp;
                    temp = OneRow["Product"].ToString();
                    try
                    {
                        // Removes the manufacturer name from the product name. String.Replace
                        // throws on an empty search string, so an empty flattened manufacturer
                        // leaves the product text as it was.
                        temp = temp.Replace(OneRow["Manufacturer"].ToString(), "");
                    }
                    catch { }
                    temp = clsString.FlattenProduct(temp);
                    OneRow["Product"] = temp;
                    OneRow["imageurl"] = "~/Content/images/software_16.png";

                    bool tempSkip = false;
                    // The version is appended only when the flattened product name has no digit 0
                    // to 9. Example: Product 'Editor', Version '2.1' gives 'Editor 2.1', while
                    // 'Editor 2019' is left unchanged.
                    if (!tempSkip && OneRow["Product"].ToString().Contains("0")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("1")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("2")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("3")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("4")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("5")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("6")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("7")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("8")) tempSkip = true;
                    if (!tempSkip && OneRow["Product"].ToString().Contains("9")) tempSkip = true;
                    if (!tempSkip && OneRow["Version"].ToString() != "") OneRow["Product"] += " " + OneRow["Version"].ToString();
                }
                catch { }
            }

            try
            {
                // Commits the in-memory edits so the rows read as unchanged in the copy loop
                // below.
                Source1Table.AcceptChanges();
            }
            catch { }

            // Clone copies only the column layout, including imageurl. The rows are added by the
            // loop below and replace the table assigned earlier.
            loSoftwareTable = Source1Table.Clone();
            string Prev = "";
            // Walks the rows sorted by UninstallKey. A row is copied when the lowercased key of
            // the previous row differs from its own key, so consecutive repeats of a lowercase key
            // collapse to their first row.
            foreach (DataRow OneRow in Source1Table.Select("", "UninstallKey ASC"))
            {
                if (Prev.ToLower() != OneRow["UninstallKey"].ToString())
                {
                    DataRow NewRow = loSoftwareTable.NewRow();
                    foreach (DataColumn OneColumn in loSoftwareTable.Columns)
                    {
                        // Copies column by column by name; both tables share the same schema
                        // through Clone.
                        NewRow[OneColumn.ColumnName] = OneRow[OneColumn.ColumnName];
                    }
                    loSoftwareTable.Rows.Add(NewRow);
                }
                Prev = OneRow["UninstallKey"].ToString();
            }

            // SQL groups the raw manufacturer names, but flattening can turn different raw names
            // into the same text, so the check below removes those new duplicates.
            DataTable Source2Table = cls.GetDataTable("SELECT [Manufacturer] FROM [" + lsTempSoftwareTable + "] GROUP BY [Manufacturer] ORDER BY [Manufacturer]", true);
            DataTable ManufacturerListTable = Source2Table.Clone();
            foreach (DataRow OneRow in Source2Table.Rows)
            {
                string lsManufacturer = OneRow["Manufacturer"].ToString();
                lsManufacturer = clsString.FlattenManufacturer(lsManufacturer);
                try
                {
                    // Adds a flattened name only if DataTable.Select finds no existing equal row.
                    // Quotes are doubled for the filter expression, and a failing filter skips
                    // that name.
                    if (ManufacturerListTable.Select("Manufacturer='" + lsManufacturer.Replace("'", "''") + "'").Length == 0)
                    {
                        DataRow xNewRow = ManufacturerListTable.NewRow();
                        xNewRow["Manufacturer"] = lsManufacturer;
                        ManufacturerListTable.Rows.Add(xNewRow);
                    }
                }
                catch { }
            }

            // A fresh single-column result, filled from the list in ascending name order.
            loManufacturerTable = new DataTable();
            loManufacturerTable.Columns.Add("Manufacturer", Type.GetType("System.String"));

            try
            {
                foreach (DataRow OneRow in ManufacturerListTable.Select("", "Manufacturer ASC"))
                {
                    try
                    {
                        DataRow NewRow = loManufacturerTable.NewRow();
                        NewRow["Manufacturer"] = OneRow["Manufacturer"];
                        loManufacturerTable.Rows.Add(NewRow);
                    }
                    catch (Exception err)
                    {
                        // A row that cannot be added is logged at info level, and the loop
                        // continues with the next name.
                        ClueLog.log("errorman2: " + err.Message, ClueLogLevel._2_INFO);
                    }
                }
            }
            catch (Exception err)
            {
                ClueLog.log("errorman: " + err.Message, ClueLogLevel._2_INFO);
            }
            ManufacturerListTable.Dispose();

            // Cleanup
            cls.ExecuteCommand("DROP TABLE [" + lsTempSoftwareTable + "]");
            // Drops the work tables, including the two ordinary tables, and then restores the
            // default READ COMMITTED level for the session. This happens only when all earlier
            // steps completed without throwing.
            cls.ExecuteCommand("DROP TABLE [" + lsTempManufacturerTable + "]");
            cls.ExecuteCommand("DROP TABLE [" + lsTempSystemComponentTable + "]");
            cls.ExecuteCommand("DROP TABLE [" + lsTempInstallSourceTable + "]");
            cls.ExecuteCommand("DROP TABLE [" + lsTempDisplayVersionTable + "]");
            cls.ExecuteCommand("DROP TABLE [" + lsTempTable + "]");

            // Reset isolation level
            cls.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            // Closes the connection after cleanup; the # tables are already dropped explicitly
            // above.
            cls.Connected = false;
            cls = null;
        }

        /// <summary>
        /// Returns SQL text without running it. Both parameters have their quotes doubled, and null
        /// is treated as an empty string.
        /// </summary>
        public string GetValidWakeupClients(string lsTargetIp, string lsClientId)
        {
            // Matches the client's computers that pinged within the last 10 minutes. A computer
            // must also be Ubuntu or have an agent version whose name, converted to INT, is above
            // 170, and have an IPv4 address with a MAC that starts with lsTargetIp. IsBeacon holds
            // the operating system only for Ubuntu or Arduino and is NULL otherwise. Sorting it
            // DESC puts the NULL rows after the beacons in SQL Server.
            return "select *, (select top(1) [OperatingSystem] FROM [trc_Computer] [Sub] WHERE [Sub].[Id]=[trc_Computer].[id] AND ([Sub].[OperatingSystem]='Ubuntu' OR [Sub].OperatingSystem='Arduino')) [IsBeacon] " +
                "from trc_Computer " +
                "WHERE LastPingDate > DATEADD(mi,-10, getdate()) " +
                "AND (CONVERT(INT, (SELECT TOP(1) name FROM pe_AgentVersion WHERE trc_Computer.DeliveriesAgentVersion=pe_AgentVersion.Id))>170 OR OperatingSystem='Ubuntu') " +
                "and (select count(Address) from pe_NetworkInterface join pe_NetworkInterfaceIpAddress on pe_NetworkInterfaceIpAddress.NetworkInterfaceId=pe_NetworkInterface.Id and pe_NetworkInterface.ComputerId=trc_Computer.Id and pe_NetworkInterfaceIpAddress.Address like '" + (lsTargetIp ?? "").Replace("'", "''") + "%' and macadress<>'' and IsV6='false') IS NOT NULL  " +
                "AND [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' " +
                "ORDER BY [IsBeacon] DESC ";
        }

        /// <summary>
        /// Builds one worksheet named Content with a header row and then three stacked sections
        /// from three other report methods. Each section reads the rows left in ManagedTable after
        /// the call and labels them Deployable, Managed or Unmanaged.
        /// </summary>
        public byte[] ExportTracesNGSoftware(string lsConnectionString, string lsMultiClientId)
        {
            byte[] functionReturnValue = new byte[1];

            DataTable ManagedTable = new DataTable();
            DataTable UnmanagedTable = new DataTable();
            GetTracesNGManagedTable(lsConnectionString, "", lsMultiClientId, ref UnmanagedTable, ref ManagedTable);

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            // EPPlus writes the workbook into the memory stream on Save; the stream bytes are the
            // return value.
            OfficeOpenXml.ExcelPackage Pck = new OfficeOpenXml.ExcelPackage(ms);
            OfficeOpenXml.ExcelWorksheet oWs1 = Pck.Workbook.Worksheets.Add("Content");
            oWs1.View.ShowGridLines = false;

            // Header row 1 holds five columns: Type, Manufacturer, Product, Version and Count.
            oWs1.Cells[1, 1].Value = "Type";
            oWs1.Cells[1, 2].Value = "Manufacturer";
            oWs1.Cells[1, 3].Value = "Product";
            oWs1.Cells[1, 4].Value = "Version";
            oWs1.Cells[1, 5].Value = "Count";

            // liIndex continues across all three sections, so every section starts right below the
            // previous one, and data begins on row 2.
            int liIndex = 2;
            foreach (DataRow OneRow in ManagedTable.Rows)
            {
                oWs1.Cells[liIndex, 1].Value = "Deployable";
                oWs1.Cells[liIndex, 2].Value = (OneRow["Manufacturer"].ToString());
                oWs1.Cells[liIndex, 3].Value = (OneRow["Product"].ToString());
                oWs1.Cells[liIndex, 4].Value = (OneRow["Version"].ToString());
                oWs1.Cells[liIndex, 5].Value = (OneRow["Count"].ToString());
                liIndex += 1;
            }

            // The same two tables are passed by ref again, and this section reads ManagedTable
            // once more after the call.
            GetTracesNGManualTable(lsConnectionString, "", lsMultiClientId, ref UnmanagedTable, ref ManagedTable);
            foreach (DataRow OneRow in ManagedTable.Rows)
            {
                oWs1.Cells[liIndex, 1].Value = "Managed";
                oWs1.Cells[liIndex, 2].Value = (OneRow["Manufacturer"].ToString());
                oWs1.Cells[liIndex, 3].Value = (OneRow["Product"].ToString());
                oWs1.Cells[liIndex, 4].Value = (OneRow["Version"].ToString());
                oWs1.Cells[liIndex, 5].Value = (OneRow["Count"].ToString());
                liIndex += 1;
            }
            
            GetTracesNGUnmanagedTable(lsConnectionString, "", lsMultiClientId, ref UnmanagedTable, ref ManagedTable);
            foreach (DataRow OneRow in ManagedTable.Rows)
            {
                oWs1.Cells[liIndex, 1].Value = "Unmanaged";
                oWs1.Cells[liIndex, 2].Value = (OneRow["Manufacturer"].ToString());
                oWs1.Cells[liIndex, 3].Value = (OneRow["Product"].ToString());
                // This section reads its version from a DisplayVersion column instead of Version.
                oWs1.Cells[liIndex, 4].Value = (OneRow["DisplayVersion"].ToString());
                oWs1.Cells[liIndex, 5].Value = (OneRow["Count"].ToString());
                liIndex += 1;
            }

            Pck.Save();

            // ToArray copies the stream contents, so the bytes stay valid after the stream is
            // disposed. The one-byte initial array is always replaced here.
            functionReturnValue = ms.ToArray();
            ms.Dispose();
            return functionReturnValue;
        }
        /// <summary>
        /// Writes a caller-built table to a Content worksheet. loExportTable must have Type,
        /// Manufacturer, Product and Count columns, and each row becomes one worksheet row in table
        /// order.
        /// </summary>
        public byte[] ExportTracesSoftware(string lsConnectionString, string lsClientId, DataTable loExportTable)
        {
            byte[] functionReturnValue = new byte[1];

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            OfficeOpenXml.ExcelPackage Pck = new OfficeOpenXml.ExcelPackage(ms);
            OfficeOpenXml.ExcelWorksheet oWs1 = Pck.Workbook.Worksheets.Add("Content");
            oWs1.View.ShowGridLines = false;

            oWs1.Cells[1, 1].Value = "Type";
            oWs1.Cells[1, 2].Value = "Manufacturer";
            oWs1.Cells[1, 3].Value = "Product";
            oWs1.Cells[1, 4].Value = "Count";
            int liIndex = 2;
            // Data starts on row 2 under the four-column header; an empty table yields a workbook
            // with only the header.
            foreach (DataRow OneRow in loExportTable.Rows)
            {
                oWs1.Cells[liIndex, 1].Value = (OneRow["Type"].ToString());
                oWs1.Cells[liIndex, 2].Value = (OneRow["Manufacturer"].ToString());
                oWs1.Cells[liIndex, 3].Value = (OneRow["Product"].ToString());
                oWs1.Cells[liIndex, 4].Value = (OneRow["Count"].ToString());
                liIndex += 1;
            }
            Pck.Save();

            functionReturnValue = ms.ToArray();
            ms.Dispose();
            return functionReturnValue;
        }

        #endregion
    }
}

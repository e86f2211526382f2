/*
 * Rebuilds the installed-software cache in SQL Server from raw registry traces. A fresh copy table
 * is filled with values read under the two Uninstall roots, then pivoted so that each remaining
 * DisplayName row carries its key's publisher, version, flags and uninstall data. Rows are then
 * matched to packages, using an optional packagestore.xml under the portal's App_Temp folder and
 * the pe_ARP text table, and are given normalised names and an MD5 key. Only after every step has
 * run is the live trc_cached_InstalledSoftware table dropped and the copy renamed into its place,
 * after which each client's 'cachedsoftware' timestamp is refreshed. The statements must run in
 * this order, because later UPDATEs read columns that earlier ones fill and rely on rows that
 * earlier ones delete.
 */
using System;
using System.Data;
using System.IO;


namespace elements {
    public partial class clsReport {
        /// <summary>
        /// lcDB must be an open connection wrapper that runs plain T-SQL through ExecuteCommand and
        /// GetDataTable. lsPortal is joined to "App_Temp" with no separator, so it has to end with
        /// one; for example "C:\site\" gives "C:\site\App_Temp".
        /// </summary>
        public void RecreateSoftwareCache(ref clsDB lcDB, string lsPortal) {

            DateTime timStart = DateTime.Now;
            // All work targets this copy so that readers keep using the live table until the swap
            // at the end. The same literal name is repeated in the sp_rename call, so the two must
            // stay in step.
            string lsCacheTable = "trc_cached_InstalledSoftware_copy";
            WelraNex.ClueLog.log("GetTracesARPTableFromRegistry: start *************************", WelraNex.ClueLogLevel._2_INFO, "", "", false);



            WelraNex.ClueLog.log("importing packagestore.xml", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // CreateDirectory does nothing if the folder already exists, and any other failure is
            // swallowed, so the method goes on without the folder.
            try {
                System.IO.Directory.CreateDirectory(lsPortal + "App_Temp" );
            } catch { }
            //read the filter XML with all packages
            DataSet lcSQLPackageStore = new DataSet();
            // If the file is missing or unreadable, the DataSet stays empty. The original-id loop
            // further down then throws on the missing "software" table inside its own try, and
            // that whole step is skipped.
            try {
                lcSQLPackageStore.ReadXml(lsPortal + @"App_Temp\packagestore.xml");
            } catch { }

            // Used only for RemoveHighComma when values are placed inside quoted SQL literals in
            // the matching and naming loops below.
            clsString lcString = new clsString();


            // Dirty reads for this session let the long reads of the registry, computer and
            // package tables proceed without waiting on other writers. The isolation level is set
            // back to READ COMMITTED just before the swap.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            //create a table to temporarily store the data
            string lsSQL = "";

            // Clears a copy left by an earlier run, so that the CREATE TABLE below starts from an
            // empty table of the current shape.
            lcDB.ExecuteCommand("DROP TABLE [" + lsCacheTable + "]");

            lcDB.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] on [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] JOIN [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_DeployXML].[DeployId]", true);
            // Each row pairs an ARPText pattern with a PackageId and a Client_id. It is read once
            // here and used by the ARP matching loop after the uninstall-key steps.
            DataTable lcARPTable = lcDB.GetDataTable("SELECT * FROM [pe_ARP] JOIN [pe_package] ON [pe_Package].[packageid]=[pe_ARP].[packageid]", true);

            lsSQL = "";
            // One row per registry value to begin with. KeyPath, Name and Value come from
            // trc_rawRegistry, and every other column is filled by the pivot and matching steps
            // that follow.
            lsSQL += @"CREATE TABLE [" + lsCacheTable + "] ";
            // table_id is filled with NEWID() at insert time. It is the only non-null column.
            lsSQL += "([table_id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[KeyPath] VARCHAR(400), ";
            lsSQL += "[Name] VARCHAR(400), ";
            lsSQL += "[Value] VARCHAR(400), ";
            lsSQL += "[ComputerId] [uniqueidentifier] NULL, ";
            lsSQL += "[ClientId] [uniqueidentifier] NULL, ";
            lsSQL += "[Deleted] [int] NULL, ";
            lsSQL += "[Publisher] VARCHAR(400) NULL, ";
            lsSQL += "[Product] VARCHAR(400) NULL, ";
            lsSQL += "[Manufacturer] VARCHAR(255) NULL, ";
            lsSQL += "[DisplayVersion] VARCHAR(255) NULL, ";
            lsSQL += "[SystemComponent] VARCHAR(255) NULL, ";
            lsSQL += "[DriverOrUpdate] VARCHAR(255) NULL, ";
            lsSQL += "[UninstallString] VARCHAR(400) NULL, ";
            lsSQL += "[PackageType] VARCHAR(50) NULL, ";
            lsSQL += "[SoftwareId] [uniqueidentifier] NULL, ";
            lsSQL += "[PackageId] [uniqueidentifier] NULL, ";
            lsSQL += "[ReleaseId] [uniqueidentifier] NULL, ";
            lsSQL += "[DeployId] [uniqueidentifier] NULL, ";
            lsSQL += "[PackageTypeID] [uniqueidentifier] NULL, ";
            lsSQL += "[OriginalDeployId] [uniqueidentifier] NULL, ";
            lsSQL += "[OriginalReleaseId] [uniqueidentifier] NULL, ";
            lsSQL += "[OriginalPackageId] [uniqueidentifier] NULL, ";
            lsSQL += "[OriginalSoftwareId] [uniqueidentifier] NULL, ";
            lsSQL += "[InstallSource] VARCHAR(400) NULL, ";
            lsSQL += "[InstallDate] VARCHAR(255) NULL, ";
            // 36 characters is enough for the 32 hex digits written by the MD5 step.
            lsSQL += "[SoftwareIDMD5] VARCHAR(36) NULL, ";
            // Holds the last segment of KeyPath. The pivot and all the package lookups join on
            // this column.
            lsSQL += "[UninstallKey] VARCHAR(255) NULL) ";
            lcDB.ExecuteCommand(lsSQL);
            WelraNex.ClueLog.log("create tempproductsfull: " + lsSQL, WelraNex.ClueLogLevel._2_INFO, "", "", false);

            //insert all registry keys in scope...
            WelraNex.ClueLog.log("insert tempproductsfull start (" + lsCacheTable + ")", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            WelraNex.ClueLog.log("INSERT INTO [" + lsCacheTable + "] ([table_id], [KeyPath], [Name], [Value], [ComputerId], [ClientId], [Deleted]) SELECT NEWID() [Table_id], [KeyPath], [Name], [Value], [ComputerId], NULL [ClientId], 0 [Deleted] FROM [trc_rawRegistry] WHERE [trc_rawRegistry].[Name]='DisplayName' OR [trc_rawRegistry].[Name]='Publisher' OR [trc_rawRegistry].[Name]='DisplayVersion' OR [trc_rawRegistry].[Name]='InstallSource' OR [trc_rawRegistry].[Name]='InstallDate'", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // Only these seven value names are copied, because they are the only ones the pivot
            // reads. ClientId starts as NULL and Deleted as 0, and both are overwritten from
            // trc_Computer just below.
            lcDB.ExecuteCommand("INSERT INTO [" + lsCacheTable + "] ([table_id], [KeyPath], [Name], [Value], [ComputerId], [ClientId], [Deleted]) SELECT NEWID() [Table_id], [KeyPath], [Name], [Value], [ComputerId], NULL [ClientId], 0 [Deleted] FROM [trc_rawRegistry] WHERE [trc_rawRegistry].[Name]='DisplayName'  OR [trc_rawRegistry].[Name]='Publisher' OR [trc_rawRegistry].[Name]='DisplayVersion' OR [trc_rawRegistry].[Name]='SystemComponent' OR [trc_rawRegistry].[Name]='UninstallString' OR [trc_rawRegistry].[Name]='InstallSource' OR [trc_rawRegistry].[Name]='InstallDate'");
            WelraNex.ClueLog.log("insert tempproductsfull end", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            lsSQL = "";
            // Each index is built just before the statements that filter or join on its column.
            // This one serves the two trc_Computer lookups keyed by ComputerId.
            lsSQL += "CREATE NONCLUSTERED INDEX IX_ComputerId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "ComputerId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            WelraNex.ClueLog.log("insert tempproductsfull clientid ", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // If no computer row has a matching Id, ClientId becomes NULL. Such rows then never
            // match the client-scoped package lookups.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [ClientId]=(SELECT TOP(1) [ClientId] FROM [trc_Computer] WHERE [Id]=[" + lsCacheTable + "].[ComputerId]) ");
            WelraNex.ClueLog.log("insert tempproductsfull end ", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_ClientId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "ClientId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            WelraNex.ClueLog.log("insert tempproductsfull deleted ", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // This copies the computer's Deleted flag onto its rows. A row whose computer is not
            // found gets NULL and survives the delete below, because NULL = 1 is not true.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [Deleted]=(SELECT TOP(1) [Deleted] FROM [trc_Computer] WHERE [Id]=[" + lsCacheTable + "].[ComputerId]) ");
            WelraNex.ClueLog.log("insert tempproductsfull end ", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Deleted ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "Deleted ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            // Drops every value that belongs to a computer flagged as deleted.
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE ([Deleted] = 1)");

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "KeyPath ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);
            WelraNex.ClueLog.log("delete tempproducts start not like hklm\\software\\", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // Keeps only keys under HKLM\SOFTWARE. The C# "\\" becomes a single backslash in SQL,
            // and T-SQL LIKE does not treat a backslash as special.
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\%' ");
            WelraNex.ClueLog.log("delete tempproducts end", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            WelraNex.ClueLog.log("delete tempproducts start not like hklm\\software\\uninstall...", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // Narrows the rows further to the native Uninstall root and the Wow6432Node root,
            // where 32-bit programs register on 64-bit Windows. A row survives if it lies under
            // either root.
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE ([KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall%' AND [KeyPath] NOT LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall%') ");
            WelraNex.ClueLog.log("delete tempproducts end", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Value ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "Value ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);
            WelraNex.ClueLog.log("tempproductsfull index created", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            // Removes every value whose text begins with '@'.
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Value] LIKE '@%'");
            WelraNex.ClueLog.log("tempproductsfull preparing uninstall key", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            // Takes the text after the last backslash. For KeyPath 'A\B\Foo', LEN is 7 and REVERSE
            // gives 'ooF\B\A', where CHARINDEX finds the backslash at 4, so the start is 7-4+2=5
            // and the result is 'Foo'. At most 255 characters are kept.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [UninstallKey]=SUBSTRING([KeyPath], LEN([KeyPath]) - CHARINDEX('\\', REVERSE([KeyPath])) + 2, 255)");


            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_UninstallKey ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "UninstallKey ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Name ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "Name ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            WelraNex.ClueLog.log("tempproductsfull created indexes", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            // Pivot pattern: every row whose key has a Publisher value gets that value, and then
            // the Publisher rows are deleted. The UPDATE must run before the DELETE, or the values
            // are lost. A key without a Publisher row gets NULL. The match uses UninstallKey
            // alone, and TOP(1) has no ORDER BY.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [Publisher]=(SELECT TOP(1) [Value] FROM [" + lsCacheTable + "] MYSub WHERE [MySub].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [MySub].[Name]='Publisher')");
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Name]='Publisher'");

            // Same pattern for DisplayVersion. It runs after the Publisher rows are gone, so those
            // rows never receive a version.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [DisplayVersion]=(SELECT TOP(1) [Value] FROM [" + lsCacheTable + "] MYSub WHERE [MySub].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [MySub].[Name]='DisplayVersion')");
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Name]='DisplayVersion'");

            // SystemComponent is usually '1' when present. Keys without it are set to '0' after
            // the pivot.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [SystemComponent]=(SELECT TOP(1) [Value] FROM [" + lsCacheTable + "] MYSub WHERE [MySub].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [MySub].[Name]='SystemComponent')");
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Name]='SystemComponent'");

            // The uninstall command is copied here. The PackageType step below reads it.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [UninstallString]=(SELECT TOP(1) [Value] FROM [" + lsCacheTable + "] MYSub WHERE [MySub].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [MySub].[Name]='UninstallString')");
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Name]='UninstallString'");

            // Same pivot for InstallSource.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [InstallSource]=(SELECT TOP(1) [Value] FROM [" + lsCacheTable + "] MYSub WHERE [MySub].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [MySub].[Name]='InstallSource')");
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Name]='InstallSource'");

            // This is the last pivot. After its DELETE, only DisplayName rows remain, one per
            // value found for each key, and each carries the copied columns.
            lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [InstallDate]=(SELECT TOP(1) [Value] FROM [" + lsCacheTable + "] MYSub WHERE [MySub].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [MySub].[Name]='InstallDate')");
            lcDB.ExecuteCommand("DELETE FROM [" + lsCacheTable + "] WHERE [Name]='InstallDate'");


            lsSQL = "";
            // Turns a missing flag into '0', so that the later filters on SystemComponent='0'
            // include keys that never declared it.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [SystemComponent]='0' WHERE SystemComponent IS NULL";
            lcDB.ExecuteCommand(lsSQL);


            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_DisplayVersion ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "DisplayVersion ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Publisher ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "Publisher ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_UninstallString ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "UninstallString ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);


            lsSQL = "";
            // Any row with an uninstall command becomes 'silent'. The next statement overrides
            // this, so its order matters. Rows without an UninstallString keep a NULL PackageType.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [PackageType]='silent' WHERE [UninstallString] IS NOT NULL";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // This is a prefix match. For example, 'MsiExec.exe /X{...}' becomes 'msi' when the
            // collation is case-insensitive.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [PackageType]='msi' WHERE [UninstallString] LIKE 'msiexec%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_PackageType ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "PackageType ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Looks up a release whose UninstallKey equals the row's key, limited to software
            // owned by the row's client. If nothing matches, the column is set to NULL.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [ReleaseId]=(SELECT TOP(1) [pe_Release].[ReleaseId] FROM [pe_Release] JOIN [pe_Package] on [pe_Package].[PackageId]=[pe_Release].[PackageId] JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[SoftwareId] WHERE [pe_Release].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [pe_Software].[client_id]=[" + lsCacheTable + "].[clientid])";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Same lookup, but it also requires a pe_DeployXML row for the release. A release with
            // no deploy entry leaves DeployId NULL even when ReleaseId was found.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DeployId]=(SELECT TOP(1) [pe_DeployXML].[DeployId] FROM [pe_DeployXML] JOIN [pe_Release] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] JOIN [pe_Package] on [pe_Package].[PackageId]=[pe_Release].[PackageId] JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[SoftwareId] WHERE [pe_Release].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [pe_Software].[client_id]=[" + lsCacheTable + "].[clientid])";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Each id is looked up by its own TOP(1) query with no ORDER BY. When several releases
            // share a key, the ids are not bound to come from the same row.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [PackageId]=(SELECT TOP(1) [pe_Package].[PackageId] FROM [pe_DeployXML] JOIN [pe_Release] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] JOIN [pe_Package] on [pe_Package].[PackageId]=[pe_Release].[PackageId] JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[SoftwareId] WHERE [pe_Release].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [pe_Software].[client_id]=[" + lsCacheTable + "].[clientid])";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // The last uninstall-key lookup. Rows left without a SoftwareId here can still get one
            // through the ARP match below.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [SoftwareId]=(SELECT TOP(1) [pe_Software].[SoftwareId] FROM [pe_DeployXML] JOIN [pe_Release] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] JOIN [pe_Package] on [pe_Package].[PackageId]=[pe_Release].[PackageId] JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[SoftwareId] WHERE [pe_Release].[UninstallKey]=[" + lsCacheTable + "].[UninstallKey] AND [pe_Software].[client_id]=[" + lsCacheTable + "].[clientid])";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Every row is reset to '0' first. Each rule below can only raise the flag to '1', so
            // the rules act as one OR and their order does not matter.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='0'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Patterns that start with % match anywhere in the display name. Patterns without a
            // leading % match only a prefix.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%deliveries%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Redistributable%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Driver%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Catalyst%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%NVidia%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Updater%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%.NET Framework%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Matches display names containing '(KB', such as 'Security Update (KB123456)'.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%(KB%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // A prefix match with a trailing space, so only names that begin with that word
            // followed by a space are flagged.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like 'AMD %'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Mozilla Maintenance%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like 'Intel%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like 'ccc%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // From here, a few rules test the pivoted Publisher column instead of the display
            // name.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [Publisher] like '%RealTek%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [Publisher] like '%Acer%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [Publisher] like '%Qualcom%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [Publisher] like '%Broadcom%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [Publisher] like '%Authentec%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // The remaining rules test the display name again.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Alienware%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Lenovo%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Conexant%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like '%Dolby%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // A prefix match on the display name.
            lsSQL += "UPDATE [" + lsCacheTable + "] SET [DriverOrUpdate]='1' WHERE [value] like 'MSXML 4%'";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            // Both flag indexes serve the filters on '0' in the ARP match and the MD5 step.
            lsSQL += "CREATE NONCLUSTERED INDEX IX_SystemComponent ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "SystemComponent ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_DriverOrUpdate ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "DriverOrUpdate ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);


            //updating original ids from the package store loaded earlier
            try {

                // For each package-store entry with a key, the Original* ids are stamped on every
                // row with that UninstallKey, across all clients. Single quotes are doubled for
                // the SQL literal. Any exception, such as the table being absent, ends the whole
                // loop, and the remaining entries are skipped.
                foreach (DataRow dr in lcSQLPackageStore.Tables["software"].Rows) {
                    // Blank keys are skipped, because they would otherwise stamp ids on every row
                    // whose UninstallKey is empty.
                    if (dr["uninstallkey"].ToString().Trim() != "") {
                        lsSQL = "";
                        lsSQL += "UPDATE [" + lsCacheTable + "] SET OriginalSoftwareId='" + dr["softwareid"]?.ToString().Replace("'", "''") + "', [OriginalPackageId]='" + dr["packageid"].ToString().Replace("'", "''") + "', [OriginalReleaseId]='" + dr["releaseid"].ToString().Replace("'", "''") + "', [OriginalDeployId]='" + dr["StandardDeployId"].ToString().Replace("'", "''") + "' WHERE [uninstallkey]='" + dr["UninstallKey"]?.ToString().Replace("'", "''") + "' ";
                        lcDB.ExecuteCommand(lsSQL);    
                    }
                      
                }
            } catch { }

            //updating known packages by their ARP text
            try {
                // ARPText is used as a LIKE pattern, so it may contain % wildcards. Only rows of
                // the same client that are still unmatched, not system components and not drivers
                // or updates are changed. Rows already matched by uninstall key keep their
                // PackageId, and the first ARP row that matches wins.
                foreach (DataRow dr in lcARPTable.Rows) {
                    lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [PackageId]='" + dr["PackageId"].ToString() + "' WHERE [Value] LIKE '" + lcString.RemoveHighComma(dr["ARPText"].ToString(), false) + "' AND [ClientId]='" + dr["Client_id"].ToString() + "' AND [SystemComponent]='0' AND [DriverOrUpdate]='0' AND [PackageId] IS NULL");
                }
            } catch { }

            //fill the software of all matched packages...
            try {
                // Fills SoftwareId for rows that got a PackageId only through the ARP match. Rows
                // already carrying a SoftwareId are left alone.
                lcDB.ExecuteCommand("UPDATE [" + lsCacheTable + "] SET [SoftwareId]=(SELECT TOP(1) [SoftwareId] FROM [pe_Package] WHERE [pe_Package].[PackageId]=[" + lsCacheTable + "].[PackageId]) WHERE [SoftwareId] IS NULL AND [PackageId] IS NOT NULL");
            } catch { }

            // Indexed before the naming loops, which write Product and Manufacturer one distinct
            // value at a time.
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Product ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "Product ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lcDB.ExecuteCommand("UPDATE [trc_cached_InstalledSoftware] SET [Product]=[Value] WHERE [Product]=''");


            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Manufacturer ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "Manufacturer ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            clsReport lcReport = new clsReport("");
            //update software titles

            try {
                // One UPDATE per distinct publisher. A NULL publisher reads back as "" through
                // DBNull.ToString(), and the WHERE [Publisher]='' clause does not match NULL, so
                // those rows keep a NULL Manufacturer. An exception ends the loop for all later
                // publishers.
                DataTable lcPublishers = lcDB.GetDataTable("SELECT [Publisher] FROM [" + lsCacheTable + "] GROUP BY [Publisher]", true);

                foreach (DataRow dr in lcPublishers.Rows) {
                    lsSQL = "";

                    lsSQL += "UPDATE [" + lsCacheTable + "] SET Manufacturer='" + lcString.RemoveHighComma(clsString.FlattenManufacturer(dr["Publisher"].ToString()), false) + "' where [Publisher]='" + lcString.RemoveHighComma(dr["Publisher"].ToString(), false) + "' ";

                    lcDB.ExecuteCommand(lsSQL);
                }
            } catch { }



            try {
                // Same per-value pattern for Product. Any row the loop does not reach keeps a NULL
                // Product, which is filled from Value further down.
                DataTable lcValues = lcDB.GetDataTable("SELECT [Value] FROM [" + lsCacheTable + "] GROUP BY [Value]", true);

                foreach (DataRow dr in lcValues.Rows) {
                    lsSQL = "";

                    lsSQL += "UPDATE [" + lsCacheTable + "] SET Product='" + lcString.RemoveHighComma(clsString.FlattenProduct(dr["Value"].ToString()), false) + "' where [Value]='" + lcString.RemoveHighComma(dr["Value"].ToString(), false) + "' ";

                    lcDB.ExecuteCommand(lsSQL);
                }
            } catch { }


            // These id indexes are built after the last write to their columns. They move with the
            // table through the rename and serve readers of the final cache.
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_SoftwareId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "SoftwareId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_PackageId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "PackageId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_ReleaseId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "ReleaseId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_DeployId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "DeployId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_InstallSource ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "InstallSource ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            // Copied from the matched package. Rows without a PackageId get NULL.
            lcDB.ExecuteCommand("update [" + lsCacheTable + "] set PackageTypeID = (SELECT TOP(1)[PackageTypeID] FROM pe_Package where pe_package.PackageID = [" + lsCacheTable + "].PackageId)");

            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_PackageTypeId ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "PackageTypeId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            // Rows whose package has this fixed type id are also flagged as drivers or updates.
            // This runs before the MD5 step, which skips such rows.
            lcDB.ExecuteCommand("update [" + lsCacheTable + "] set DriverOrUpdate='1' where PackageTypeid='6F3DC853-213A-4730-83EC-42267E234AE3'");
            // Rows the Product loop missed fall back to their raw display name.
            lcDB.ExecuteCommand("update [" + lsCacheTable + "] set product=[value] where product is null");
            // Rows whose normalised name came out empty are removed from the cache.
            lcDB.ExecuteCommand("delete from [" + lsCacheTable + "] where [" + lsCacheTable + "].Product=''");

            //add the MD5 columns here...
            lcDB.ExecuteCommand(@"UPDATE [" + lsCacheTable + @"] WITH (ROWLOCK) SET SoftwareIDMD5=SubString(master.dbo.fn_varbintohexstr(HashBytes('MD5', LOWER(SoftwareID))), 3, 32) WHERE (SoftwareIDMD5 IS NULL OR SoftwareIDMD5='')");
            // Runs after the statement above, which hashes the lowercased SoftwareId for rows that
            // have one. A NULL SoftwareId yields NULL, so those rows reach this fallback, which
            // hashes the lowercased Product, but only for rows that are neither drivers nor system
            // components. fn_varbintohexstr returns '0x' followed by the hex digits, and SUBSTRING
            // from 3 for 32 keeps the 32 hex digits of the 16-byte MD5.
            lcDB.ExecuteCommand(@"UPDATE [" + lsCacheTable + @"] WITH (ROWLOCK) SET SoftwareIDMD5=SubString(master.dbo.fn_varbintohexstr(HashBytes('MD5', LOWER(Product))), 3, 32) WHERE (SoftwareIDMD5 IS NULL OR SoftwareIDMD5='') AND DriverOrUpdate='0' AND SystemComponent='0'");
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_SoftwareIDMD5 ON [" + lsCacheTable + "] ";
            lsSQL += "( ";
            lsSQL += "SoftwareIDMD5 ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            // Restores the session's normal isolation level before the live table is replaced.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            // Between this DROP and the rename, no table with the live name exists. If the rename
            // fails, the cache stays missing until the next run.
            lcDB.ExecuteCommand("DROP TABLE trc_cached_InstalledSoftware");
            // The rename keeps the copy's rows and indexes. The first argument must equal
            // lsCacheTable.
            lcDB.ExecuteCommand("sp_rename 'trc_cached_InstalledSoftware_copy', 'trc_cached_InstalledSoftware'");


            // For each client, the 'cachedsoftware' setting is deleted and then inserted again, so
            // each client keeps one row holding the local time of this rebuild in the
            // yyyy-MM-ddTHH:mm:ss format. 'T' is not a .NET format specifier and is written out as
            // a literal.
            foreach (DataRow drClient in lcDB.GetDataTable("SELECT * FROM cus_clients", true).Rows) {
                lcDB.ExecuteCommand("DELETE FROM cus_General where client_id='" + drClient["client_id"].ToString() + "' and [sname]='cachedsoftware'");
                lcDB.ExecuteCommand("INSERT INTO cus_General ([table_id], [client_id], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + drClient["client_id"].ToString() + "','cachedsoftware', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");
            }

            WelraNex.ClueLog.log("tempproductsfull renamed the table", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            lcString = null;

        }

    }
}

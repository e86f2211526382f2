/*
 * Builds the DataTables behind several report views for one package element: Add/Remove Programs
 * details, installed executables, public properties and directories, file extensions, attachments
 * and comments. Each public method opens lcDB and reads the element's row from ele_SyncElements.
 * It then expands the id into a list of package ids with GetPackageIDsFromPackageID, or with the
 * split list when the id holds semicolons, and queries by that list. It adds "shelper_" display
 * columns and closes the connection before returning. SQL is built by concatenation with
 * apostrophes in package ids doubled, and some methods use session temp tables that are created,
 * filled, read and dropped on the one open connection.
 */
using System;
using System.Data;
using System.IO;

namespace elements
{
    /// <summary>
    /// The reporting class for general data presentation
    /// </summary>
    public partial class clsReport
    {
        /// <summary>
        /// Get details from Add-Remove Programs (Uninstall Key)
        /// </summary>
        /// <param name="lsPackageId">Id of the element to report on</param>
        /// <param name="lcDB">DB object that hold the connection to the database</param>
        /// <param name="lsWebImageRoot">Web path location for images</param>
        public DataTable GetARP(string lsPackageId, clsDB lcDB, string lsWebImageRoot)
        {
            DataTable loDTFinal;
            DataTable loDTNow;
            DataTable loDTPackageIDs;
            DataRow loDRPackageIDRow;
            DataTable loDT;
            string lsSQLCommand;
            string lsUninstallKey;
            //
            // Create master table
            //
            loDTFinal = new DataTable();
            // All ten columns are strings, including the four flags, which later hold the literal
            // text "true" or "false" for the page to bind.
            loDTFinal.Columns.Add("package_id", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("shelper_image", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("UninstallKey", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Name", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Publisher", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Version", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Repairable", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Removable", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Modify", System.Type.GetType("System.String"));
            loDTFinal.Columns.Add("Visible", System.Type.GetType("System.String"));
            //
            // Connect
            //
            lcDB.Connected = true;
            //
            // Get data from element
            //
            lsSQLCommand = "";
            // Apostrophes are doubled so a package id containing one stays inside the SQL string
            // literal.
            lsSQLCommand += "SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'";
            loDTNow = lcDB.GetDataTable(lsSQLCommand, true);
            if (loDTNow.Rows.Count > 0)
            {
                loDTNow.Rows[0]["client_id"].ToString().Trim();
                loDTNow.Rows[0]["architecture_id"].ToString().Trim();
            }
            loDTNow = null;
            //
            // Get child package ids
            //
            string[] lakPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            // An id list such as "A;B" replaces the lookup result: the split gives {"A","B"} and
            // each entry is reported as its own package.
            if (lsPackageId.Contains(";"))
            {
                lakPackageIDs = lsPackageId.Split(Convert.ToChar(";"));
            }
            //
            // Get data from each element and add to master table
            //
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                // A row is prepared for every package id, but it is added to the table only if an
                // uninstall key is found further down.
                loDRPackageIDRow = loDTFinal.NewRow();
                loDRPackageIDRow["package_id"] = lsChildPackageID;
                //
                lsSQLCommand = "";
                lsSQLCommand += "SELECT [sIdentifier] [package_id], ";
                // Each correlated subquery picks one value of a named MSI property for the
                // element; TOP(1) keeps the scalar subquery valid when a property appears more
                // than once, and a missing property yields NULL.
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ProductCode' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [UninstallKey], ";
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ProductName' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [ProductName], ";
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='Manufacturer' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [Publisher], ";
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ProductVersion' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [Version], ";
                // The four ARP* properties are read as negative switches: a value of "1" turns the
                // matching flag below to "false".
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ARPNOREPAIR' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [ARPNOREPAIR], ";
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ARPNOREMOVE' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [ARPNOREMOVE], ";
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ARPNOMODIFY' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [ARPNOMODIFY], ";
                lsSQLCommand += "(SELECT TOP(1) [Value] FROM [ele_MSIProperty] WHERE [Property]='ARPSYSTEMCOMPONENT' AND [ele_MSIProperty].[sIdentifier]=ele_SyncElements.[sIdentifier]) [ARPSYSTEMCOMPONENT] ";
                lsSQLCommand += "FROM [ele_SyncElements] ";
                lsSQLCommand += "WHERE [sIdentifier]='" + lsChildPackageID.Replace("'", "''") + "' ";
                loDT = lcDB.GetDataTable(lsSQLCommand, true);
                //
                loDRPackageIDRow["shelper_image"] = lsWebImageRoot + "transparent.png";
                // When the element has no row, the prepared row keeps only its id and image, its
                // UninstallKey stays DBNull, and the check below drops it.
                if (loDT.Rows.Count > 0)
                {
                    loDRPackageIDRow["UninstallKey"] = loDT.Rows[0]["UninstallKey"].ToString();
                    loDRPackageIDRow["Name"] = loDT.Rows[0]["ProductName"].ToString();
                    loDRPackageIDRow["Publisher"] = loDT.Rows[0]["Publisher"].ToString();
                    loDRPackageIDRow["Version"] = loDT.Rows[0]["Version"].ToString();
                    // Each flag defaults to "true" and only the exact string "1" flips it; a NULL
                    // property becomes "" through ToString, so a missing ARPNOREPAIR gives
                    // Repairable "true", and so does a value of "0" or "yes".
                    loDRPackageIDRow["Repairable"] = "true";
                    if (loDT.Rows[0]["ARPNOREPAIR"].ToString() == "1")
                    {
                        loDRPackageIDRow["Repairable"] = "false";
                    }
                    loDRPackageIDRow["Removable"] = "true";
                    if (loDT.Rows[0]["ARPNOREMOVE"].ToString() == "1")
                    {
                        loDRPackageIDRow["Removable"] = "false";
                    }
                    loDRPackageIDRow["Modify"] = "true";
                    if (loDT.Rows[0]["ARPNOMODIFY"].ToString() == "1")
                    {
                        loDRPackageIDRow["Modify"] = "false";
                    }
                    loDRPackageIDRow["Visible"] = "true";
                    if (loDT.Rows[0]["ARPSYSTEMCOMPONENT"].ToString() == "1")
                    {
                        loDRPackageIDRow["Visible"] = "false";
                    }
                }
                // ToString on a DBNull column yields "", so packages without a ProductCode are
                // left out; for three ids where one package lacks it, two rows are returned.
                lsUninstallKey = loDRPackageIDRow["UninstallKey"].ToString();
                if (lsUninstallKey != "")
                {
                    //
                    // Add to list
                    //
                    loDTFinal.Rows.Add(loDRPackageIDRow);
                }
            }
            //
            // Disconnect
            //
            lcDB.Connected = false;
            //
            // Return data
            //
            return loDTFinal;
        }
        /// <summary>
        /// Get references to all the executables installed by the setup
        /// </summary>
        /// <param name="lsPackageId">Id of the element to report on</param>
        /// <param name="lcDB">DB object that hold the connection to the database</param>
        /// <param name="lsWebImageRoot">Web path location for images</param>
        public DataTable GetExecutables(string lsPackageId, clsDB lcDB, string lsWebImageRoot)
        {
            DataTable loDT;
            string lsSQLCommand;
            //
            // Connect
            //
            lcDB.Connected = true;
            //
            // Get some information
            //
            DataTable loDTNow;
            loDTNow = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'", true);
            if (loDTNow.Rows.Count > 0)
            {
                loDTNow.Rows[0]["client_id"].ToString().Trim();
                loDTNow.Rows[0]["architecture_id"].ToString().Trim();
            }
            loDTNow = null;
            //
            // Get child package ids
            //
            string[] lakPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lakPackageIDs = lsPackageId.Split(Convert.ToChar(";"));
            }
            //
            // Create sql query
            //
            lsSQLCommand = "";
            // TOP(100) together with the ORDER BY on sFileName caps the result at the first
            // hundred executables in alphabetical order across all listed packages.
            lsSQLCommand += "select top(100) sFileName, ele_SyncElements_CrawlerHelper.sFullFileName, ele_VieFile.package_id, ele_vieDirectory.sRoot, ele_vieDirectory.sPath, ";
            // IsAService is 1 when a service-control entry of the same package shares a component
            // with this file's MSI file row, and NULL otherwise.
            lsSQLCommand += "(select top(1) 1 from ele_MSIServiceControl join ele_MSIFile on ele_MSIFile.Component_=ele_MSIServiceControl.Component_ where ele_MSIServiceControl.sIdentifier=ele_vieFile.package_id and ele_MSIFile.sIdentifier=ele_vieFile.package_id and ele_MSIFile.sIDGuid=ele_VieFile.sForeignKey) [IsAService], ";
            // IsAShortcut is 1 when a shortcut in the package targets a file row whose name
            // contains this file name, or when its target text contains it; both tests use LIKE
            // with percent signs around the name, so "app.exe" also matches "myapp.exe".
            lsSQLCommand += "(select top(1) 1 from ele_VieShortcut where ele_VieShortcut.package_id=ele_vieFile.package_id and ((select top(1) [sTargetFile] FROM [ele_VieFile] [mysub] WHERE mysub.table_id=ele_VieShortcut.sTargetFile AND mysub.sFileName like '%' + [ele_VieFile].sFileName + '%') IS NOT NULL or sTargetText like '%' + ele_VieFile.sFileName + '%')) [IsAShortcut], ";
            // IsAExtensionOrHasContext is 1 when a registry value in the package mentions the file
            // name under a key containing \shell\ and a root starting with MHKCR.
            lsSQLCommand += "(select top(1) 1 from ele_vieRegistry where ele_VieRegistry.package_id=ele_vieFile.package_id and ele_VieRegistry.sValue like '%' + ele_VieFile.sFileName + '%' and sKey like '%\\shell\\%' and ele_VieRegistry.sRoot like 'MHKCR%' ) [IsAExtensionOrHasContext] ";
            lsSQLCommand += "from ";
            lsSQLCommand += "ele_VieFile ";
            // The left join keeps files that have no directory row for the fixed architecture id;
            // their sRoot and sPath then come back NULL.
            lsSQLCommand += "left outer join ele_vieDirectory on ele_vieDirectory.id=ele_vieFile.sDirectory and ele_vieDirectory.architecture_id='" + (string)"6a737b5b-fc2f-4fed-bb87-26be4084a557" + "' ";
            // This inner join drops any file whose package has no ele_SyncElements_CrawlerHelper
            // row.
            lsSQLCommand += "join ele_SyncElements_CrawlerHelper on ele_VieFile.package_id=ele_SyncElements_CrawlerHelper.package_id ";
            lsSQLCommand += "where sFileName like '%.exe' and (";

            foreach (string lsChildPackageID in lakPackageIDs)
            {
                // Each id adds one OR term; for {"A","B"} the clause reads
                // "([ele_VieFile].[package_id]='A' OR [ele_VieFile].[package_id]='B' OR ".
                lsSQLCommand += "[ele_VieFile].[package_id]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            // Cutting three characters removes the final "OR " and leaves a trailing space, so the
            // closing parenthesis follows a complete condition; this relies on at least one id
            // having been appended.
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ";
            lsSQLCommand += "order by sFileName asc";
            //
            // Get data
            //
            loDT = lcDB.GetDataTable(lsSQLCommand, true);
            // The helper columns are added after the query, so they start empty on every row and
            // are filled in the loop below.
            loDT.Columns.Add("shelper_image", typeof(System.String));
            loDT.Columns.Add("shelper_filename", typeof(System.String));
            loDT.Columns.Add("shelper_isaservice", typeof(System.String));
            loDT.Columns.Add("shelper_isashortcut", typeof(System.String));
            loDT.Columns.Add("shelper_isaextension", typeof(System.String));
            foreach (DataRow loDR in loDT.Rows)
            {
                loDR["shelper_image"] = lsWebImageRoot + "file_exe_16.gif";
                loDR["shelper_filename"] = loDR["sFileName"].ToString();
                // Each subquery column holds either 1 or NULL; NULL converts to "" and therefore
                // maps to "no".
                if (loDR["IsAService"].ToString()=="1")
                {
                    loDR["shelper_isaservice"] = "yes";
                }
                else
                {
                    loDR["shelper_isaservice"] = "no";
                }
                if (loDR["IsAShortcut"].ToString() == "1")
                {
                    loDR["shelper_isashortcut"] = "yes";
                }
                else
                {
                    loDR["shelper_isashortcut"] = "no";
                }
                if (loDR["IsAExtensionOrHasContext"].ToString() == "1")
                {
                    loDR["shelper_isaextension"] = "yes";
                }
                else
                {
                    loDR["shelper_isaextension"] = "no";
                }
            }
            //
            // Return data
            //
            return loDT;
        }
        /// <summary>
        /// Get a list over non-private properties
        /// </summary>
        /// <param name="lsPackageId">Id of the element to report on</param>
        /// <param name="lcDB">DB object that hold the connection to the database</param>
        /// <param name="lsResource">server.mappath of root of apps</param>
        /// <param name="lsWebImageRoot">Web path location for images</param>
        public DataTable GetPublicProperties(string lsPackageId, clsDB lcDB, string lsResource, string lsWebImageRoot, bool lbShowHidden)
        {
            // The clsString instance supplies ContainsGUID, used to filter property and directory
            // names.
            clsString loString = new clsString();
            //
            // Connect
            //
            lcDB.Connected = true;
            //
            // Get data
            //
            DataTable loDT;
            DataTable loDTFilteredData;
            string lsTemplate;
            // With no element row the client id stays "", and the settings and template queries
            // below then search for an empty client id.
            string lsClientID = "";
            // Fallback architecture used when the element row is missing; otherwise it is replaced
            // by the element's own architecture_id.
            string lsArchitectureID = "6a737b5b-fc2f-4fed-bb87-26be4084a557";
            string lsSQLCommand;
            //
            // Get some information
            //
            DataTable loDTNow;
            loDTNow = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'", true);
            if (loDTNow.Rows.Count > 0)
            {
                lsClientID = loDTNow.Rows[0]["client_id"].ToString();
                lsArchitectureID = loDTNow.Rows[0]["architecture_id"].ToString();
            }
            loDTNow = null;
            //
            // Get custtomer settings data
            //
            DataTable loDTSetting;
            // "public" is the mode when the customer has no "viewproperty" setting; the stored
            // value can select "allbutmst", and any other value skips both mode filters and keeps
            // all property names.
            string lsShowPrivateProperties = "public";
            loDTSetting = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientID + "' AND [sName]='" + (string)"viewproperty" + "'", true);
            if (loDTSetting.Rows.Count > 0)
            {
                lsShowPrivateProperties = loDTSetting.Rows[0]["sValue"].ToString();
            }
            //
            // Get child package ids
            //
            string[] lakPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lakPackageIDs = lsPackageId.Split(Convert.ToChar(";"));
            }
            //
            // Get directories
            //
            DataTable loDTDirectory;
            // Directory rows for every listed package are loaded once here and searched in memory
            // for each MSI directory further down.
            lsSQLCommand = "";
            lsSQLCommand += "SELECT * FROM [ele_vieDirectory] WHERE (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[ele_vieDirectory].[package_id]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ";
            loDTDirectory = lcDB.GetDataTable(lsSQLCommand, true);
            //
            // Templates
            //
            lsTemplate = GetActualOSTemplateID(lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientID + "'", true), lsClientID, lsArchitectureID);
            // The whole ele_CodeResolvePath table is loaded once and reused for every value and
            // directory resolution in this method.
            DataTable loDTCodeStringAsPath = lcDB.GetDataTable("SELECT * FROM [ele_CodeResolvePath]", true);
            //
            // Create temporary data storage
            //
            string lsTempToken;
            string lsTempName;
            string lsTempCommand;
            // A GUID without hyphens makes the name unique per call, and the leading # makes it a
            // SQL Server local temp table visible only on this connection, so the create, insert,
            // deletes, read and drop must all run on lcDB while it stays connected.
            lsTempToken = "#tmpproperty_" + System.Guid.NewGuid().ToString().Replace("-", "");
            lsTempCommand = "";
            lsTempCommand += "CREATE TABLE [" + lsTempToken + "] ";
            lsTempCommand += "(";
            lsTempCommand += "[sIDGuid] [uniqueidentifier], ";
            lsTempCommand += "[sIdentifier] [uniqueidentifier], ";
            lsTempCommand += "[sType] NVARCHAR(20), ";
            lsTempCommand += "[Property] VARCHAR(400), ";
            lsTempCommand += "[Value] VARCHAR(400), ";
            // iValid is set to 1 on every inserted row, and the final read selects only rows where
            // it is 1.
            lsTempCommand += "[iValid] int )";
            lcDB.ExecuteCommand(lsTempCommand);
            lsSQLCommand = "";
            lsSQLCommand += "INSERT INTO [" + lsTempToken + "] ";
            // Only the first 500 property rows across all listed packages are copied; sType comes
            // from the owning element so rows of "mst" elements can be recognised below.
            lsSQLCommand += "SELECT TOP(500) [sIDGuid], [sIdentifier], (SELECT TOP(1) [sType] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[ele_MSIProperty].[sIdentifier]) [sType], [Property], [Value], 1 [iValid] ";
            lsSQLCommand += "FROM [ele_MSIProperty] WHERE (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[ele_MSIProperty].[sIdentifier]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ";
            lcDB.ExecuteCommand(lsSQLCommand);
            // In "allbutmst" mode, rows of "mst" elements are removed when the parent package,
            // found through ele_Dependency with the given dependency type, holds the same property
            // with the same value, limited to names that are not all uppercase.
            if (lsShowPrivateProperties == "allbutmst")
            {
                lsSQLCommand = "";
                lsSQLCommand += "DELETE FROM [" + lsTempToken + "] ";
                lsSQLCommand += "WHERE (sType='mst' AND (SELECT TOP(1) [sIDGuid] FROM ele_MSIProperty [sub] WHERE [sub].[Property]=[" + lsTempToken + "].[Property] AND [sub].[Value]=[" + lsTempToken + "].[Value]  AND [sIdentifier]=(SELECT TOP(1) package_id FROM ele_Dependency where ele_Dependency.packagechild_id=[" + lsTempToken + "].sIdentifier AND dependencytype_id='66AFEDB4-51F2-4C7A-8606-530F3E95D4B5')) IS NOT NULL) ";
                // Casting to VARBINARY makes the comparison case sensitive even under a
                // case-insensitive collation: "INSTALLDIR" equals its uppercase form and is kept,
                // while "MyProp" differs and is matched.
                lsSQLCommand += "AND CAST(Property AS VARBINARY)<>CAST(UPPER(Property) AS VARBINARY) ";// Case sensitive compare
                lcDB.ExecuteCommand(lsSQLCommand);
            }
            // In "public" mode every name that is not all uppercase is removed, keeping only names
            // of the all-uppercase form that Windows Installer treats as public properties.
            if (lsShowPrivateProperties == "public")
            {
                lsSQLCommand = "";
                lsSQLCommand += "DELETE FROM [" + lsTempToken + "] ";
                lsSQLCommand += "WHERE CAST(Property AS VARBINARY)<>CAST(UPPER(Property) AS VARBINARY) ";// Case sensitive compare
                lcDB.ExecuteCommand(lsSQLCommand);
            }
            lsSQLCommand = "";
            lsSQLCommand += "DELETE FROM [" + lsTempToken + "] ";
            // Properties listed in ele_CodeSystemProperty are removed in every mode; COLLATE
            // DATABASE_DEFAULT lets the temp table column, which takes the tempdb collation, be
            // compared with the database column.
            lsSQLCommand += "WHERE (SELECT COUNT(*) FROM [ele_CodeSystemProperty] WHERE [ele_CodeSystemProperty].[sProperty]=[" + lsTempToken + "].[Property] COLLATE DATABASE_DEFAULT)>0";
            lcDB.ExecuteCommand(lsSQLCommand);
            //
            // Get data from temporary data storage
            //
            loDT = lcDB.GetDataTable("SELECT * FROM [" + lsTempToken + "] WHERE [iValid]=1 ORDER BY [Property] ASC", true);
            // The temp table is dropped right after it is read, while the connection is still
            // open.
            lcDB.ExecuteCommand("DROP TABLE [" + lsTempToken + "]");
            //
            // Create final table
            //
            loDTFilteredData = new DataTable();
            loDTFilteredData.Columns.Add("package_id", System.Type.GetType("System.Guid"));
            loDTFilteredData.Columns.Add("sIDGuid", System.Type.GetType("System.Guid"));
            loDTFilteredData.Columns.Add("Property", System.Type.GetType("System.String"));
            loDTFilteredData.Columns.Add("Value", System.Type.GetType("System.String"));
            loDTFilteredData.Columns.Add("Type", System.Type.GetType("System.String"));
            loDTFilteredData.Columns.Add("shelper_image", System.Type.GetType("System.String"));
            loDTFilteredData.Columns.Add("shelper_textstyle", System.Type.GetType("System.String"));
            foreach (DataRow loDR in loDT.Rows)
            {
                //
                // Filter out all known property codes - and constain values only
                //
                if (loString.ContainsGUID(loDR["Property"].ToString())=="")
                {
                    DataRow loDRNow = loDTFilteredData.NewRow();
                    loDRNow["package_id"] = loDR["sIdentifier"].ToString();
                    loDRNow["sIDGuid"] = loDR["sIDGuid"];
                    loDRNow["Property"] = loDR["Property"];
                    // Values pass through ResolveRegistryVariables with the template, so path
                    // variables appear expanded in the report.
                    loDRNow["Value"] = ResolveRegistryVariables(loDR["Value"].ToString(), loDTCodeStringAsPath, lsTemplate);
                    loDRNow["Type"] = "property";
                    loDRNow["shelper_image"] = lsWebImageRoot + "icon_property_16px.png";
                    loDTFilteredData.Rows.Add(loDRNow);
                }
            }
            //
            // Get directory substituions
            //
            lsSQLCommand = "";
            // Directories are capped at 500 rows, and names found in ele_CodeSystemProperty are
            // already excluded by the query itself.
            lsSQLCommand += "SELECT TOP(500) * FROM [ele_MSIDirectory] WHERE (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[ele_MSIDirectory].[sIdentifier]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ";
            lsSQLCommand += "AND (SELECT COUNT(*) FROM [ele_CodeSystemProperty] WHERE [ele_CodeSystemProperty].[sProperty]=[ele_MSIDirectory].[Directory] COLLATE DATABASE_DEFAULT)=0 ORDER BY [Directory] ASC";
            DataTable loDTCodeMsiDirectory = lcDB.GetDataTable(lsSQLCommand, true);
            //
            foreach (DataRow loDR in loDTCodeMsiDirectory.Rows)
            {
                // A directory is shown only if its name is all uppercase, does not start with an
                // underscore and contains no GUID; "INSTALLDIR" passes, while "MyDir" and "_TEMP"
                // do not.
                if (loDR["Directory"].ToString() == loDR["Directory"].ToString().ToUpper()
                    && loDR["Directory"].ToString().StartsWith("_") == false
                    && loString.ContainsGUID(loDR["Directory"].ToString()) == "")
                {
                    //
                    // Filter out all known property codes - and constain values only
                    //
                    DataRow loDRNow = loDTFilteredData.NewRow();
                    loDRNow["package_id"] = loDR["sIdentifier"].ToString();
                    loDRNow["sIDGuid"] = loDR["sIDGuid"];
                    loDRNow["Property"] = loDR["Directory"];
                    // DefaultDir is the fallback value, replaced below when a matching resolved
                    // directory is available.
                    loDRNow["Value"] = loDR["DefaultDir"];
                    // The match links the directory row's sForeignKey to this MSI directory's
                    // sIDGuid, limited to the element's architecture.
                    DataRow[] loResult = loDTDirectory.Select("sForeignKey='" + loDR["sIDGuid"].ToString() + "' AND [architecture_id]='" + lsArchitectureID + "'");
                    if (loDTDirectory.Rows.Count > 0)
                    {
                        try
                        {
                            // The resolved root plus sPath becomes the value; if indexing the
                            // match or resolving throws, for example when no directory row
                            // matched, the empty catch leaves DefaultDir in place.
                            loDRNow["Value"] = ResolveFileRootVariable(loResult[0]["sRoot"].ToString(), loDTCodeStringAsPath, lsTemplate) + loResult[0]["sPath"].ToString();
                        }
                        catch { }
                    }
                    // Property rows and directory rows share one table, told apart by Type, with
                    // all properties placed before all directories.
                    loDRNow["Type"] = "directory";
                    loDRNow["shelper_image"] = lsWebImageRoot + "folder_16.png";
                    loDTFilteredData.Rows.Add(loDRNow);
                }
            }
            //
            // is the property part of the excluded list
            //
            bool lbFoundOne;
            // The scan restarts after each deletion because removing a row while a foreach runs
            // over Rows would break the enumeration; the loop ends after a full pass that deletes
            // nothing.
            do
            {
                lbFoundOne = true;
                foreach (DataRow loDR in loDTFilteredData.Rows)
                {
                    // The exclusion list is fetched for every row on every pass, so a table of n
                    // rows with k exclusions costs roughly n queries per pass over k+1 passes.
                    DataTable loDTCodeExclusionListSQL = GetCodeExclusionListSQL(loDR["package_id"].ToString(), lsClientID, lcDB, "property");
                    DataRow[] loDefaultPropertiesResults = loDTCodeExclusionListSQL.Select("sPatternName='" + loDR["Property"].ToString() + "'");
                    if (loDefaultPropertiesResults.Length > 0)
                    {
                        // A matched row has its style cleared first and is then either deleted or
                        // struck through.
                        loDR["shelper_textstyle"] = "";
                        if (lbShowHidden == false)
                        {
                            loDR.Delete();
                            // AcceptChanges removes the deleted row from Rows before the scan
                            // starts over.
                            loDTFilteredData.AcceptChanges();
                            lbFoundOne = false;
                            break;
                        }
                        else
                        {
                            // With lbShowHidden set, excluded rows stay and are shown struck
                            // through, and no restart is needed.
                            loDR["shelper_textstyle"] = "text-decoration: line-through;";
                        }
                    }
                }
            } while (lbFoundOne == false);
            //
            // Disconnect
            //
            lcDB.Connected = false;
            //
            // Die
            //
            loString = null;
            return loDTFilteredData;
        }
        /// <summary>
        /// Get details about class extensions
        /// </summary>
        /// <param name="lsPackageId">Id of the element to report on</param>
        /// <param name="lcDB">DB object that hold the connection to the database</param>
        public DataTable GetExtensions(string lsPackageId, clsDB lcDB)
        {
            //
            // Connect
            //
            lcDB.Connected = true;
            //
            // Get data
            //
            string lsTemplate = "";
            string lsClientID = "";
            // Fallback architecture used when the element row is missing.
            string lsArchitectureID = "6a737b5b-fc2f-4fed-bb87-26be4084a557";
            //
            // Get some information
            //
            DataTable loDTNow;
            loDTNow = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'", true);
            if (loDTNow.Rows.Count > 0)
            {
                lsClientID = loDTNow.Rows[0]["client_id"].ToString();
                lsArchitectureID = loDTNow.Rows[0]["architecture_id"].ToString();
            }
            //
            // Get child package ids
            //
            string[] lakPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lakPackageIDs = lsPackageId.Split(Convert.ToChar(";"));
            }
            //
            // Templates
            //
            lsTemplate = GetActualOSTemplateID(lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientID + "'", true), lsClientID, lsArchitectureID);
            //
            // Find directly registrered file extensions
            //
            DataTable loDT;
            string lsSQLCommand;

            string lsTempUID;
            string lsTempToken;
            // The hyphenless GUID suffixes both the temp table name and its primary key constraint
            // name, so concurrent calls do not clash on either name.
            lsTempUID = System.Guid.NewGuid().ToString().Replace("-", "");
            lsTempToken = "";
            lsTempToken = "";
            // The # prefix makes this a local temp table that exists only on this connection until
            // it is dropped.
            lsTempToken = lsTempToken + "CREATE TABLE [#tmp_0" + lsTempUID + "] ";
            lsTempToken = lsTempToken + "( ";
            lsTempToken = lsTempToken + "table_id uniqueidentifier NOT NULL, ";
            lsTempToken = lsTempToken + "package_id uniqueidentifier NOT NULL, ";
            lsTempToken = lsTempToken + "sRoot nvarchar(16) NULL, ";
            lsTempToken = lsTempToken + "sKey nvarchar(400) NULL, ";
            lsTempToken = lsTempToken + "sName nvarchar(400) NULL, ";
            lsTempToken = lsTempToken + "sValue nvarchar(400) NULL, ";
            lsTempToken = lsTempToken + "sRegistryType nvarchar(16) NULL ";
            lsTempToken = lsTempToken + ") ";
            lcDB.ExecuteCommand(lsTempToken);
            lsTempToken = "";
            // table_id becomes the clustered primary key; it is filled with NEWID() per row, so
            // the keys never collide.
            lsTempToken = lsTempToken + "ALTER TABLE [#tmp_0" + lsTempUID + "] ADD CONSTRAINT ";
            lsTempToken = lsTempToken + "PK_Table_1_" + lsTempUID + " PRIMARY KEY CLUSTERED ";
            lsTempToken = lsTempToken + "( ";
            lsTempToken = lsTempToken + "table_id ";
            lsTempToken = lsTempToken + ") WITH( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsTempToken);
            lsTempToken = "";
            // Secondary indexes are added on sKey and sName, the two columns that the extension
            // filters test.
            lsTempToken = lsTempToken + "CREATE NONCLUSTERED INDEX IX_Table_sKey ON [#tmp_0" + lsTempUID + "] ";
            lsTempToken = lsTempToken + "( ";
            lsTempToken = lsTempToken + "sKey ";
            lsTempToken = lsTempToken + ") WITH( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsTempToken);
            lsTempToken = "";
            lsTempToken = lsTempToken + "CREATE NONCLUSTERED INDEX IX_Table_sName ON [#tmp_0" + lsTempUID + "] ";
            lsTempToken = lsTempToken + "( ";
            lsTempToken = lsTempToken + "sName ";
            lsTempToken = lsTempToken + ") WITH( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsTempToken);

            lsSQLCommand = "";
            lsSQLCommand += "INSERT INTO [#tmp_0" + lsTempUID + "] ";
            // The copied rows are the default values of top-level dot keys under either root, for
            // the listed packages.
            lsSQLCommand += "SELECT newid() [table_id], [package_id], [sRoot], [sKey], [sName], [sValue], [sRegistryType] ";
            lsSQLCommand += "FROM [ele_vieRegistry] ";
            // "[sKey] LIKE '.%'" together with "NOT LIKE '%\%'" keeps keys such as ".abc" and
            // excludes ".abc\ShellNew"; the C# "\\" becomes a single backslash in the SQL text.
            lsSQLCommand += "WHERE ([sRoot]='MHKCR86' OR [sRoot]='MHKCR64') AND (([sKey] LIKE '.%') AND ([sKey] NOT LIKE '%\\%')) AND [sName]='' AND (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[package_id]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ";
            lcDB.ExecuteCommand(lsSQLCommand);

            lsSQLCommand = "";
            // Grouping by key and package gives one row per extension per package, and MAX picks
            // one default value as sProgID when several exist.
            lsSQLCommand += "SELECT [sKey], MAX([sValue]) [sProgID], ";
            // sTarget follows the ProgID to its shell\open\command key under MHKCR86: for an
            // extension whose default is "Foo.Doc" it reads the non-empty value of
            // "Foo.Doc\shell\open\command", and it is NULL when no such value exists.
            lsSQLCommand += "(SELECT MAX([sValue]) FROM [ele_vieRegistry] [Sub0] WHERE ([Sub0].[package_id]=[ele_vieRegistry].[package_id]  ) AND [Sub0].[sRoot]='MHKCR86' AND [Sub0].[sValue]<>'' AND [Sub0].[sKey] = MAX([ele_vieRegistry].[sValue]) + '\\shell\\open\\command') [sTarget], ";
            // sDescription is the non-empty default value of the ProgID key itself under MHKCR86.
            lsSQLCommand += "(SELECT MAX([sValue]) FROM [ele_vieRegistry] [Sub1] WHERE ([Sub1].[package_id]=[ele_vieRegistry].[package_id]  ) AND [Sub1].[sRoot]='MHKCR86' AND [Sub1].[sName]='' AND [Sub1].[sValue]<>'' AND [Sub1].[sKey] = MAX([ele_vieRegistry].[sValue])) [sDescription], ";
            lsSQLCommand += "[package_id] ";
            lsSQLCommand += "FROM [ele_vieRegistry] ";
            lsSQLCommand += "WHERE ([sRoot]='MHKCR86' OR [sRoot]='MHKCR64') AND (([sKey] LIKE '.%') AND ([sKey] NOT LIKE '%\\%')) AND [sName]='' AND (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[package_id]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ";
            lsSQLCommand += "GROUP BY [sKey], [package_id] ";
            lsSQLCommand += "ORDER BY [sKey] ASC ";
            loDT = lcDB.GetDataTable(lsSQLCommand, true);
            loDT.Columns.Add("shelper_target", typeof(string));
            foreach (DataRow loDR in loDT.Rows)
            {
                // ToString turns a NULL target into "" before resolution, and ele_CodeResolvePath
                // is read again for every row.
                loDR["shelper_target"] = ResolveRegistryVariables(loDR["sTarget"].ToString(), lcDB.GetDataTable("SELECT * FROM [ele_CodeResolvePath]", true), lsTemplate);
            }
            // The temp table is dropped before the connection is closed.
            lcDB.ExecuteCommand("DROP TABLE [#tmp_0" + lsTempUID + "] ");
            //
            // Disconnect
            //
            lcDB.Connected = false;
            //
            // Die
            //
            return loDT;
        }
        /// <summary>
        /// Get details on attachements
        /// </summary>
        /// <param name="lsPackageId">Id of the element to report on</param>
        /// <param name="lcDB">DB object that hold the connection to the database</param>
        /// <param name="lsWebRoot">Web path location for files</param>
        public DataTable GetAttachement(string lsPackageId, clsDB lcDB, string lsWebRoot)
        {
            //
            // Connect
            //
            lcDB.Connected = true;
            //
            // Get data
            //
            clsString loString = new clsString();
            //
            string lsClientID = "";
            // If several rows match, the client id of the last one is used; with none it stays "".
            foreach (DataRow loDR in lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'", true).Rows)
            {
                lsClientID = loDR["client_id"].ToString();
            }
            //
            // Get child package ids
            //
            string[] lakPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lakPackageIDs = lsPackageId.Split(Convert.ToChar(";"));
            }
            //
            // Create sql query
            //
            string lsSQLCommand;
            lsSQLCommand = "";
            // Only attachments of one fixed attachment type are listed for the package ids.
            lsSQLCommand += "SELECT * FROM [cus_Attachement] WHERE [attachementtype_id]='" + (string)"1ffb51d1-0c34-4e2c-b3b0-b908dd37e667" + "' AND (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[package_id]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            lsSQLCommand += ") ORDER BY [sFileName]";
            //
            // Get data
            //
            DataTable loDTFinal = lcDB.GetDataTable(lsSQLCommand, true);
            loDTFinal.Columns.Add("shelper_title", typeof(System.String));
            loDTFinal.Columns.Add("shelper_filenamelink", typeof(System.String));
            loDTFinal.Columns.Add("shelper_image", typeof(System.String));
            loDTFinal.Columns.Add("shelper_imagedelete", typeof(System.String));
            foreach (DataRow loDR in loDTFinal.Rows)
            {
                loDR["shelper_title"] = "";
                // The link is built from web root, client id, package id and file name; both the
                // href and the visible name go through HtmlEncode, so characters such as & or < in
                // a file name do not break the markup.
                loDR["shelper_filenamelink"] = "<a href=\"" + System.Net.WebUtility.HtmlEncode(lsWebRoot + "/FentatiaData/clients/" + lsClientID + "/target/" + loDR["package_id"].ToString() + "/attachement/" + loDR["sFileName"].ToString()) + "\">" + System.Net.WebUtility.HtmlEncode(loDR["sFileName"].ToString()) + "</a>";
                // clsString picks the icon file name from the attachment's file name.
                loDR["shelper_image"] = lsWebRoot + "/content/images/" + loString.GetImageForFileType(loDR["sFileName"].ToString());
                loDR["shelper_imagedelete"] = lsWebRoot + "/content/images/trashcan_black_16.png";
            }
            // Only the first row carries the title, so a bound list shows the heading once, and an
            // empty result shows none.
            if (loDTFinal.Rows.Count > 0)
            {
                loDTFinal.Rows[0]["shelper_title"] = "Attachements";
            }
            //
            // Disconnect
            //
            lcDB.Connected = false;
            //
            // Die
            //
            loString = null;
            return loDTFinal;
        }
        /// <summary>
        /// Get details on comments
        /// </summary>
        /// <param name="lsPackageId">Id of the element to report on</param>
        /// <param name="lcDB">DB object that hold the connection to the database</param>
        /// <param name="lsFSUserRoot">File system path location for comments</param>
        /// <param name="lsWebImageRoot">Web path location for images</param>
        /// <param name="lsWebUserRoot">Web path location for files</param>
        /// <param name="lsCommentTypeID">ID of the comment (normal or admin)</param>
        /// <param name="loUsers">User list from AD</param>
        /// <param name="lsUserId">ID of the person on</param>
        public DataTable GetComment(string lsPackageId, clsDB lcDB, string lsFSUserRoot, string lsWebImageRoot, string lsWebUserRoot, string lsCommentTypeID, DataTable loUsers, string lsUserId)
        {
            //
            // Connect
            //
            lcDB.Connected = true;
            //
            // Get data
            //
            clsString loString = new clsString();
            //
            string lsClientID = "";
            foreach (DataRow loDR in lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'", true).Rows)
            {
                lsClientID = loDR["client_id"].ToString();
            }
            //
            // Get child package ids
            //
            string[] lakPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lakPackageIDs = lsPackageId.Split(Convert.ToChar(";"));
            }
            //
            // Create sql query
            //
            string lsSQLCommand;
            lsSQLCommand = "";
            // A null comment type is treated as "", and apostrophes are doubled as for package
            // ids.
            lsSQLCommand += "SELECT * FROM [cus_Comment] WHERE [commenttype_id]='" + (lsCommentTypeID ?? "").Replace("'", "''") + "' AND (";
            foreach (string lsChildPackageID in lakPackageIDs)
            {
                lsSQLCommand += "[package_id]='" + lsChildPackageID.Replace("'", "''") + "' OR ";
            }
            lsSQLCommand = lsSQLCommand.Substring(0, lsSQLCommand.Length - 3);
            // Comments come back newest first.
            lsSQLCommand += ") ORDER BY [dDateTime] DESC";
            //
            // Get data
            //
            DataTable loDTFinal = lcDB.GetDataTable(lsSQLCommand, true);
            loDTFinal.Columns.Add("shelper_title", typeof(System.String));
            loDTFinal.Columns.Add("shelper_datetime", typeof(System.String));
            loDTFinal.Columns.Add("shelper_image", typeof(System.String));
            loDTFinal.Columns.Add("shelper_imagedelete", typeof(System.String));
            loDTFinal.Columns.Add("shelper_imageedit", typeof(System.String));
            loDTFinal.Columns.Add("shelper_displayname", typeof(System.String));
            loDTFinal.Columns.Add("shelper_public", typeof(System.String));
            // Clone copies the columns, including the helper columns just added, but no rows; only
            // visible comments are copied into it, and that copy is what the method returns.
            DataTable loDTFinalCopy = loDTFinal.Clone();
            foreach (DataRow loDR in loDTFinal.Rows)
            {
                bool lbShow = true;
                // iIsPublic 0 marks a private comment, shown only when its user_id equals
                // lsUserId; the cast unboxes an int, so any other stored type or DBNull would
                // throw.
                if ((int)loDR["iIsPublic"] == 0)
                {
                    lbShow = false;
                    if (loDR["user_id"].ToString() == lsUserId)
                    {
                        lbShow = true;
                    }
                }
                if (lbShow)
                {
                    loDR["shelper_title"] = "";
                    // DataRow name lookup ignores case, so "ddatetime" finds dDateTime; the format
                    // gives day.month.year with 24-hour time.
                    loDR["shelper_datetime"] = ((DateTime)loDR["ddatetime"]).ToString("dd.MM.yyyy HH:mm");
                    // The avatar path is joined by plain concatenation, so lsFSUserRoot must end
                    // with a separator; when no file exists, the generic image is used.
                    if (File.Exists(lsFSUserRoot + "users\\" + loDR["user_id"].ToString() + ".png"))
                    {
                        loDR["shelper_image"] = lsWebUserRoot + loDR["user_id"].ToString() + ".png";
                    }
                    else
                    {
                        loDR["shelper_image"] = lsWebImageRoot + "/unknownuser_64px.png";
                    }
                    loDR["shelper_imagedelete"] = lsWebImageRoot + "/trashcan_black_16.png";
                    loDR["shelper_imageedit"] = lsWebImageRoot + "/icon_edit_16px.png";
                    //
                    DataRow[] loDTResult = loUsers.Select("UserId='" + loDR["user_id"].ToString() + "'");
                    loDR["shelper_displayname"] = "";
                    if (loDTResult.Length > 0)
                    {
                        loDR["shelper_displayname"] = loDTResult[0]["DisplayName"].ToString();
                    }
                    //
                    // If Me, fetch user information from AD_Relation if not found in normal AD.
                    //
                    if (loDR["shelper_displayname"].ToString() == "")
                    {
                        // Fallback when the user table gave no name: the login from
                        // cus_ClientsRelationAD is shown.
                        DataTable loDTAd = lcDB.GetDataTable("SELECT * FROM [cus_ClientsRelationAD] WHERE [user_id]='" + loDR["user_id"].ToString() + "'", true);
                        if (loDTAd.Rows.Count > 0)
                        {
                            loDR["shelper_displayname"] = loDTAd.Rows[0]["sLogin"].ToString();
                        }
                    }
                    //
                    switch ((int)loDR["iIsPublic"])
                    {
                        case 0:
                            loDR["shelper_public"] = "me";
                            break;
                        case 1:
                            loDR["shelper_public"] = "team";
                            break;
                        case 2:
                            loDR["shelper_public"] = "pub";
                            break;
                        default:
                            break;
                    }
                    //
                    DataRow loDRNew = loDTFinalCopy.NewRow();
                    // A row cannot be added to a different table, so its values are copied column
                    // by column by name into a new row of the copy.
                    foreach (DataColumn loDC in loDTFinalCopy.Columns)
                    {
                        loDRNew[loDC.ColumnName] = loDR[loDC.ColumnName];
                    }
                    loDTFinalCopy.Rows.Add(loDRNew);
                }

            }
            //
            if (loDTFinal.Rows.Count > 0)
            {
                loDTFinal.Rows[0]["shelper_title"] = "Comments";
            }
            //
            // Disconnect
            //
            lcDB.Connected = false;
            //
            // Die
            //
            return loDTFinalCopy;
        }
    }
}

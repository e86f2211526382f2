/*
 * Moves a package family, meaning its family record, meta rows, MSI steps, detection patterns,
 * files and logo images, between a database, a folder tree under a server map path, and a DataSet
 * that carries file bytes inline. SolutionFileExportFromDatabase builds that DataSet from one
 * family id, and SolutionFileImport writes it back for a given client, routing each table by its
 * name. SolutionGetConfigurationFromDatabase and ConvertSolutionFileToFastWrapperTable flatten
 * meta and family rows into type/name/value style tables. The first of those stores its result in
 * the shared coConfigurationTable field and resets ShortcutTable. SqlText and RemoveHighComma
 * prepare values for single-quoted SQL literals, and progress is written through writeToLogFile.
 */
using System;
using System.Net;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using TracesAndDeliveries;
using System.IO;
using System.IO.Compression;
namespace elements
{
    public partial class clsNextFastPackage
    {
        /// <summary>
        /// Reads and writes csProduct directly with no check, so null and empty values pass through
        /// unchanged.
        /// </summary>
        public virtual string Product
        {
            get { return csProduct; }
            set { csProduct = value; }
        }
        /// <summary>
        /// Reads and writes csManufacturer directly with no check.
        /// </summary>
        public virtual string Manufacturer
        {
            get { return csManufacturer; }
            set { csManufacturer = value; }
        }
        /// <summary>
        /// Backed by csUninstallkey and echoed into the log lines of
        /// SolutionGetConfigurationFromDatabase.
        /// </summary>
        public virtual string UninstallKey
        {
            get { return csUninstallkey; }
            set { csUninstallkey = value; }
        }

        /// <summary>
        /// Builds a DataSet of six tables named family, familymeta, msisteps, detection, files and
        /// logo, which are exactly the names SolutionFileImport switches on. It opens its own clsDB
        /// connection for the queries and switches it off before assembling the result, and file
        /// contents are read from the folder tree under lsMapPath.
        /// </summary>
        public static DataSet SolutionFileExportFromDatabase(string lsConnectionString, string lsFamilyId,string lsMapPath)
        {

            DataSet loDataSet = new DataSet();
            // The connection string is assigned before Connected is switched on, and this one
            // instance runs every query below.
            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            loDatabase.Connected = true;
            // Stays empty when no family row matches the id, and the file paths below then get an
            // empty client segment, for example "...\clients\\solution\...".
            string lsClientId = "";
            // The id is escaped with SqlText before being placed inside the quotes, and the table
            // is renamed so the importer recognises it by name.
            DataTable loFamilyTable = loDatabase.GetDataTable("select * from sol_family where id='" + SqlText(lsFamilyId) + "'", true);
            loFamilyTable.TableName = "family";
            // When several rows match, the clientid of the last one wins.
            foreach (DataRow loDataRow in loFamilyTable.Rows)
            {
                lsClientId = loDataRow["clientid"].ToString();
            }

            // Each child table is filtered on familyid and renamed to the key that
            // SolutionFileImport expects.
            DataTable loFamilyMetaTable = loDatabase.GetDataTable("select * from sol_family_meta where familyid='" + SqlText(lsFamilyId) + "'", true);
            loFamilyMetaTable.TableName = "familymeta";
            DataTable loMSIStepsTable = loDatabase.GetDataTable("select * from sol_MSISteps where familyid='" + SqlText(lsFamilyId) + "'", true);
            loMSIStepsTable.TableName = "msisteps";
            DataTable loDetectionTable = loDatabase.GetDataTable("select * from sol_Detection where familyid='" + SqlText(lsFamilyId) + "'", true);
            loDetectionTable.TableName = "detection";
            DataTable loFilesTable = loDatabase.GetDataTable("select * from sol_Files where familyid='" + SqlText(lsFamilyId) + "'", true);
            // Adds two columns that are not in the database table, so the DataSet itself can carry
            // each file's location and bytes.
            loFilesTable.Columns.Add("path", typeof(string));
            // Typed as SqlBinary because the importer casts the value back through SqlBinary
            // before turning it into a byte array.
            loFilesTable.Columns.Add("binarydata", typeof(System.Data.SqlTypes.SqlBinary));
            foreach (DataRow loRow in loFilesTable.Rows)
            {
                // On disk the stored file is named by its row id, so this first path is only used
                // to read the bytes.
                loRow["path"] = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + loRow["id"].ToString();

                // A missing or unreadable file leaves binarydata as DBNull and the row is still
                // exported. The importer then fails on the cast for that row and writes no file.
                try
                {

                    byte[] loByte = System.IO.File.ReadAllBytes(loRow["path"].ToString());
                    loRow["binarydata"] = loByte;
                }
                catch
                {


                }
                // Overwrites the path with the name-based form. The importer keeps only
                // Path.GetFileName of it, so a row named "setup.msi" is later written as
                // ...\solution\<familyId>\setup.msi.
                loRow["path"] = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + loRow["name"].ToString();
            }
            loFilesTable.TableName = "files";



            // Holds at most two rows, one png and one svg, each with its raw bytes.
            DataTable loSolFileTable = new DataTable();
            loSolFileTable.TableName = "logo";
            loSolFileTable.Columns.Add("type", typeof(string));
            loSolFileTable.Columns.Add("binarydata", typeof(System.Data.SqlTypes.SqlBinary));
            //check for icons
            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + lsFamilyId + ".png"))
            {
                // The png is looked for inside the family folder, as <familyId>\<familyId>.png.
                DataRow loSolFileRow = loSolFileTable.NewRow();
                loSolFileRow["type"] = "png";
                // When the read fails after the existence check, the row is still added with its
                // type set and binarydata left null.
                try
                {

                    byte[] loByte = File.ReadAllBytes(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + lsFamilyId + ".png");
                    loSolFileRow["binarydata"] = loByte;
                }
                catch
                {


                }
                loSolFileTable.Rows.Add(loSolFileRow);
            }
            // The svg is looked for next to the family folder, as ...\solution\<familyId>.svg.
            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".svg"))
            {
                DataRow loSolFileRow = loSolFileTable.NewRow();
                loSolFileRow["type"] = "svg";
                try
                {

                    byte[] loByte = File.ReadAllBytes(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".svg");
                    loSolFileRow["binarydata"] = loByte;
                }
                catch
                {


                }
                loSolFileTable.Rows.Add(loSolFileRow);
            }


            // All tables are already loaded into memory, so the connection can be released before
            // the DataSet is assembled.
            loDatabase.Connected = false;
            loDatabase = null;



            // The order matters. SolutionFileImport walks the tables in this order and takes the
            // family id from family and familymeta before the files and logo tables need it to
            // build folder paths.
            loDataSet.Tables.Add(loFamilyTable);
            loDataSet.Tables.Add(loFamilyMetaTable);
            loDataSet.Tables.Add(loMSIStepsTable);
            loDataSet.Tables.Add(loDetectionTable);
            loDataSet.Tables.Add(loFilesTable);
            loDataSet.Tables.Add(loSolFileTable);
            
            return loDataSet;
        }

        /// <summary>
        /// Posts the getConfigurationFromPackageServer command through _jsonExternal with a data
        /// object of the form {"familyid": "&lt;id&gt;"}.
        /// </summary>
        public void SolutionGetConfigurationFromPackageServer(string lsPackageServer, string lsFamilyId)
        {
        
            _jsonExternal(lsPackageServer, "getConfigurationFromPackageServer", "{ \"familyid\": \"" + lsFamilyId + "\" }");
        }

        /// <summary>
        /// Wraps cmd and data into a {"cmd":...,"data":...} envelope and POSTs it, returning the
        /// reply as parsed by Json.NET. The data text is inserted without quoting, so callers must
        /// pass it already formed as JSON.
        /// </summary>
        private dynamic _jsonExternal(string url, string cmd, string data)
        {
            using (WebClient client = new WebClient())
            {
                //add part of the url if it is not there
                string lsInnerUrl = url;
                // A base address that does not already end in ".aspx" gets the interface path
                // appended, so "server" becomes
                // "server/aspwebforms/shared/interface/jsonbusiness.aspx".
                if (!lsInnerUrl.EndsWith(".aspx"))
                {
                    lsInnerUrl = lsInnerUrl + @"/aspwebforms/shared/interface/jsonbusiness.aspx";
                }
                //write to log
                string lsInput = "{\"cmd\":\"" + cmd + "\",\"data\":" + data + "}";
                // The full request body and target address are logged before anything is sent.
                writeToLogFile("_jsonExternal send: " + lsInput + " to " + lsInnerUrl);

                // Sends the credentials of the current process identity with the request.
                client.UseDefaultCredentials = true;
                client.Headers["ContentType"] = "application/json";


                // UploadString blocks until the reply arrives, and HTTP or network failures throw
                // out of this method as WebException. The WebClient is disposed by the using block
                // after the reply has been read.
                return JsonConvert.DeserializeObject(client.UploadString(lsInnerUrl, @"POST", lsInput));
            }

        }

        /// <summary>
        /// Scans the meta rows of one family and turns each recognised name prefix into a row of a
        /// new type/name/value/parameter table. Partner values are found by swapping the prefix
        /// inside the same name, so "shortcutpath2" looks up "shortcutdest2". The finished table
        /// replaces coConfigurationTable only when it holds at least one row.
        /// </summary>
        public void SolutionGetConfigurationFromDatabase(DataTable loFamilyMetaTable, string lsFamilyId)
        {
            writeToLogFile("SolutionGetConfigurationFromDatabase");
            writeToLogFile("SolutionGetConfigurationFromDatabase " + UninstallKey);
            //create configurationlist

            DataTable loConfigurationTable = new DataTable();
            loConfigurationTable.Columns.Add("type", typeof(string));
            loConfigurationTable.Columns.Add("name", typeof(string));
            loConfigurationTable.Columns.Add("value", typeof(string));
            loConfigurationTable.Columns.Add("parameter", typeof(string));

            try
            {
            // Any exception inside this loop ends the scan at the outer catch, but rows already
            // added are kept and still stored below.
            foreach (DataRow loConfigurationRow in loFamilyMetaTable.Select(("familyid='" + lsFamilyId + "'")))
            {
                writeToLogFile("checking " + loConfigurationRow["name"].ToString());
                if (loConfigurationRow["name"].ToString().ToLower() == ("extractedtype"))
                {
                    loConfigurationRow["value"].ToString().Replace(@"\", @"&bsol;");
                }
                if (loConfigurationRow["name"].ToString().ToLower() == ("virtualextractedmainfile"))
                {
                    loConfigurationRow["value"].ToString().Replace(@"\", @"&bsol;");
                }
                //handle grouping
                if (loConfigurationRow["name"].ToString().ToLower().StartsWith(("extractedlook")))
                {
                    // When no "extractedreplace" partner exists, Select returns an empty array and
                    // the [0] index throws. That exception is swallowed, so the parameter stays
                    // empty.
                    string lsInnerReplace = "";
                    try
                    {
                        lsInnerReplace = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("extractedlook", "extractedreplace") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString();
                    }
                    catch
                    {
                    }

                    // Only a non-empty look value produces a virtualmappingitem row. Its name is
                    // always "folder", its value is the look text, and its parameter is the
                    // replacement text.
                    if (loConfigurationRow["value"].ToString() != "")
                    {
                        DataRow loCopyrow = loConfigurationTable.NewRow();
                        loCopyrow["type"] = "virtualmappingitem";
                        loCopyrow["name"] = "folder";
                        loCopyrow["value"] = loConfigurationRow["value"].ToString();
                        loCopyrow["parameter"] = lsInnerReplace;
                        loConfigurationTable.Rows.Add(loCopyrow);
                    }
                }

            
                bool lbFirstShortcut = false;
                if (loConfigurationRow["name"].ToString().StartsWith(("shortcutpath")))
                {
                    writeToLogFile("found " + loConfigurationRow["name"].ToString());
                    if (!lbFirstShortcut)
                    {
                        // Earlier rawshortcut rows are not removed. Their type is set to an empty
                        // string so later filters on type no longer match them.
                        writeToLogFile("killing all existing shortcuts");

                        foreach (DataRow loConfigurationRow2 in loConfigurationTable.Rows)
                        {
                            writeToLogFile("write type " + loConfigurationRow2["type"].ToString());
                            if (loConfigurationRow2["type"].ToString() == "rawshortcut")
                            {
                                loConfigurationRow2["type"] = "";
                            }
                        }
                        // Commits the retyped rows so the table has no pending changes.
                        loConfigurationTable.AcceptChanges();


                        // Replaces the shared ShortcutTable with an empty table of the same
                        // schema, dropping any shortcuts it held.
                        ShortcutTable = ShortcutTable.Clone();
                    }

                    lbFirstShortcut = true;
                    string lsShortcutDest = "";
                    // A missing "shortcutdest" partner is swallowed, which leaves the destination
                    // empty.
                    try { lsShortcutDest = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("shortcutpath", "shortcutdest") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }

                    DataRow loCopyrow = loConfigurationTable.NewRow();
                    loCopyrow["type"] = "rawshortcut";

                    loCopyrow["name"] = loConfigurationRow["value"].ToString();
                    loCopyrow["value"] = lsShortcutDest;
                    // The parameter holds a lone "|" separator with both parts empty.
                    loCopyrow["parameter"] = "|";

                    loConfigurationTable.Rows.Add(loCopyrow);
                    writeToLogFile("just added rawshortcut from solution");

                }

                if (loConfigurationRow["name"].ToString().StartsWith("progidname"))
                {

                    string lsInnerProgidDesc = "";
                    // The three partner lookups are independent, so any of description, icon or
                    // command can be missing and default to empty.
                    try { lsInnerProgidDesc = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("progidname", "progiddesc") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }
                    string lsInnerProgidIcon = "";
                    try { lsInnerProgidIcon = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("progidname", "progidicon") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }
                    string lsInnerProgidCommand = "";
                    try { lsInnerProgidCommand = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("progidname", "progidcommand") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }

                    DataRow loCopyrow = loConfigurationTable.NewRow();
                    loCopyrow["type"] = "rawprogid";

                    loCopyrow["name"] = loConfigurationRow["value"].ToString();
                    loCopyrow["value"] = lsInnerProgidDesc;
                    // Packs command and icon into one field split by "|", so command "run %1" and
                    // icon "a.ico" give "run %1|a.ico".
                    loCopyrow["parameter"] = lsInnerProgidCommand + "|" + lsInnerProgidIcon;

                    loConfigurationTable.Rows.Add(loCopyrow);
                }
                if (loConfigurationRow["name"].ToString().StartsWith("contextmenudisplayname"))
                {

                    string lsInnerClsid = "";
                    // The class id goes into value, and path and item type are packed into
                    // parameter as "path|type".
                    try { lsInnerClsid = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("contextmenudisplayname", "contextmenuclassid") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }
                    string lsInnerPath = "";
                    try { lsInnerPath = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("contextmenudisplayname", "contextmenupath") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }
                    string lsInnerType = "";
                    try { lsInnerType = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("contextmenudisplayname", "contextmenuitemtype") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }


                    DataRow loCopyrow = loConfigurationTable.NewRow();
                    loCopyrow["type"] = "rawcontextmenu";

                    loCopyrow["name"] = loConfigurationRow["value"].ToString();
                    loCopyrow["value"] = lsInnerClsid;
                    loCopyrow["parameter"] = lsInnerPath + "|" + lsInnerType;

                    loConfigurationTable.Rows.Add(loCopyrow);
                }
                if (loConfigurationRow["name"].ToString().StartsWith("extensionname"))
                {

                    string lsInnerOwner = "";
                    // The matching "extensionprogid" value becomes the row's value, and parameter
                    // is always empty.
                    try { lsInnerOwner = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("extensionname", "extensionprogid") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }

                    DataRow loCopyrow = loConfigurationTable.NewRow();
                    loCopyrow["type"] = "rawextension";

                    loCopyrow["name"] = loConfigurationRow["value"].ToString();
                    loCopyrow["value"] = lsInnerOwner;
                    loCopyrow["parameter"] = "";

                    loConfigurationTable.Rows.Add(loCopyrow);
                }
                if (loConfigurationRow["name"].ToString().StartsWith("capabilityname"))
                {

                    // Only the display value is copied, and value and parameter are set to empty
                    // strings.
                    try
                    {
                        writeToLogFile("found capabilityname");
                        DataRow loCopyrow = loConfigurationTable.NewRow();
                        loCopyrow["type"] = "rawcapability";

                        loCopyrow["name"] = loConfigurationRow["value"].ToString();
                        loCopyrow["value"] = "";
                        loCopyrow["parameter"] = "";

                        loConfigurationTable.Rows.Add(loCopyrow);
                        writeToLogFile("found capabilityname " + loCopyrow["name"].ToString());
                    }
                    catch
                    {

                    }
                }

                if (loConfigurationRow["name"].ToString().StartsWith("verbname"))
                {

                    string lsInnerOwner = "";
                    string lsInnerOwner2 = "";
                    // The matching "verbprogid" value becomes the row's value, and an empty string
                    // is used when it is missing.
                    try { lsInnerOwner = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("verbname", "verbprogid") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }
                    try { lsInnerOwner2 = loFamilyMetaTable.Select("name='" + loConfigurationRow["name"].ToString().Replace("verbcommand", "verbprogid") + "' and familyid='" + lsFamilyId + "'")[0]["value"].ToString(); } catch { }

                    DataRow loCopyrow = loConfigurationTable.NewRow();
                    loCopyrow["type"] = "rawverb";

                    loCopyrow["name"] = loConfigurationRow["value"].ToString();
                    loCopyrow["value"] = lsInnerOwner;
                    loCopyrow["parameter"] = lsInnerOwner2;

                    loConfigurationTable.Rows.Add(loCopyrow);
                }

            }
            }
            catch
            {
            }
            // Row and column counts are logged for tracing.
            writeToLogFile("configurationtable is " + loConfigurationTable.Rows.Count.ToString());
            writeToLogFile("configurationtable is " + loConfigurationTable.Columns.Count.ToString());
            writeToLogFile("Getting Solution configuration from database." + UninstallKey);
            try
            {

                // An empty result leaves whatever coConfigurationTable held before untouched.
                if (loConfigurationTable.Rows.Count > 0)
                {
                    
                    try
                    {
                        // The virtual mapping rows are only written to the log here, and nothing
                        // is changed.
                        foreach (DataRow loConfigurationRow2 in loConfigurationTable.Select("type like 'virtual%'"))
                        {
                            writeToLogFile("type " + loConfigurationRow2["type"].ToString() + " name " + loConfigurationRow2["name"].ToString() + " value " + loConfigurationRow2["value"].ToString() + " parameter " + loConfigurationRow2["parameter"].ToString());
                        }
                    }
                    catch { }
                    try
                    {
                        coConfigurationTable = loConfigurationTable;
                        
                    }
                    catch
                    {
                    }
                }
            }
            catch { }
            writeToLogFile(".xx");

        }

        /// <summary>
        /// Writes a DataSet in the shape produced by SolutionFileExportFromDatabase into the
        /// database and under lsServerMapPath for the given client. Tables are handled by name,
        /// unknown names are skipped, and each row has its own try so one failing row does not stop
        /// the rest. lsFamilyId is carried from the family and familymeta rows to build the folders
        /// for files and logos, and it stays empty if neither table comes first.
        /// </summary>
        public static void SolutionFileImport(string lsConnectionString, DataSet loDataSet, string lsClientId,string lsServerMapPath)
        {
            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            loDatabase.Connected = true;
            string lsFamilyId = "";
            writeToLogFile("SolutionFileImport for :" + lsClientId);
            writeToLogFile("clientid: " + lsClientId);
            writeToLogFile("dataset: " + loDataSet.Tables.Count.ToString());

            foreach (DataTable loDataTable in loDataSet.Tables)
            {
                writeToLogFile("found table " + loDataTable.TableName.ToString());
                switch (loDataTable.TableName)
                {
                    case "family":
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {
                            try
                            {
                                // The client id comes from the parameter, not from the row, so an
                                // imported family is attached to the importing client.
                                string lsInsertSQL = "INSERT INTO [sol_Family] ([Id], [ClientId], [ProductFamily], [Product], [Manufacturer], [type]) VALUES ('" + SqlText(loDataRow["id"].ToString()) + "', '" + SqlText(lsClientId) + "', '" + SqlText(loDataRow["ProductFamily"].ToString()) + "', '" + SqlText(loDataRow["Product"].ToString()) + "', '" + SqlText(loDataRow["Manufacturer"].ToString()) + "','" + SqlText(loDataRow["type"].ToString()) + "')";
                                writeToLogFile("INSERT INTO [sol_Family] ([Id], [ClientId], [ProductFamily], [Product], [Manufacturer], [type]) VALUES ('" + loDataRow["id"].ToString() + "', '" + lsClientId + "', '" + loDataRow["ProductFamily"].ToString() + "', '" + loDataRow["Product"].ToString() + "', '" + loDataRow["Manufacturer"].ToString() + "','" + loDataRow["type"].ToString() + "')");
                                loDatabase.ExecuteCommand(lsInsertSQL);
                                // Every column of the source row is then written by its own
                                // UPDATE. Columns that sol_Family lacks make that one statement
                                // fail, which is swallowed, so extra or missing columns are
                                // tolerated.
                                foreach (DataColumn loDataColumn in loDataTable.Columns)
                                {
                                    try
                                    {
                                        // The column name is bracket-quoted with ']' doubled, and
                                        // the value goes through RemoveHighComma for quote
                                        // handling.
                                        string lsUpdateSQL = "UPDATE [sol_Family] SET [" + loDataColumn.ColumnName.Replace("]", "]]") + "]='" + RemoveHighComma(loDataRow[loDataColumn.ColumnName].ToString()) + "' WHERE [Id]='" + SqlText(loDataRow["id"].ToString()) + "'";
                                        loDatabase.ExecuteCommand(lsUpdateSQL);
                                    }
                                    catch
                                    {
                                    }
                                }
                                // validate clientid
                                {
                                    // Runs after the column loop because that loop also copies the
                                    // exporting client's clientid and would otherwise leave it in
                                    // place.
                                    string lsUpdateSQL = "UPDATE [sol_Family] SET [clientid]='" + SqlText(lsClientId) + "' WHERE [Id]='" + SqlText(loDataRow["id"].ToString()) + "'";
                                    loDatabase.ExecuteCommand(lsUpdateSQL);
                                }
                                // Set only when the insert and updates complete without throwing.
                                // A family row whose INSERT fails, for example on an existing Id,
                                // does not change lsFamilyId.
                                lsFamilyId = loDataRow["id"].ToString();
                            
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "familymeta":
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {
                            try
                            {
                                // Value can hold quotes and newlines, so it goes through
                                // RemoveHighComma instead of SqlText.
                                string lsInterSQL = "INSERT INTO [sol_Family_Meta] ([Id], [FamilyId], [Name], [Value]) VALUES ('" + SqlText(loDataRow["id"].ToString()) + "', '" + SqlText(loDataRow["familyid"].ToString()) + "', '" + SqlText(loDataRow["Name"].ToString()) + "', '" + RemoveHighComma(loDataRow["Value"].ToString()) + "')";
                                loDatabase.ExecuteCommand(lsInterSQL);
                            }
                            catch
                            {
                            }
                            // Sits outside the try, so the family id is taken from every meta row
                            // even when its insert fails.
                            lsFamilyId = loDataRow["familyid"].ToString();
                        }
                        break;
                    case "msisteps":
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {
                            try
                            {
                                // The commandline value is passed through RemoveHighComma, which
                                // also drops "\n" characters.
                                string lsInsertSQL = "INSERT INTO [sol_MSISteps] ([Id], [FamilyId], [CommandLine], [Order]) VALUES ('" + SqlText(loDataRow["id"].ToString()) + "', '" + SqlText(loDataRow["familyid"].ToString()) + "', '" + RemoveHighComma(loDataRow["commandline"].ToString()) + "', '" + SqlText(loDataRow["order"].ToString()) + "')";
                                loDatabase.ExecuteCommand(lsInsertSQL);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "detection":
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {
                            try
                            {
                                string lsInsertSQL = "INSERT INTO [sol_Detection] ([Id], [FamilyId], [Field], [Pattern]) VALUES ('" + SqlText(loDataRow["id"].ToString()) + "', '" + SqlText(loDataRow["familyid"].ToString()) + "', '" + RemoveHighComma(loDataRow["field"].ToString()) + "', '" + SqlText(loDataRow["pattern"].ToString()) + "')";
                                loDatabase.ExecuteCommand(lsInsertSQL);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "files":
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {

                            try
                            {
                                // Creates the family folder before each file, and an already
                                // existing folder is not an error.
                                Directory.CreateDirectory(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId);
                            }
                            catch { }
                            writeToLogFile("this is fileid " + Path.GetFileName(loDataRow["path"].ToString()) + " " + lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + Path.GetFileName(loDataRow["path"].ToString()));
                            try
                            {
                                // The old file is deleted first because File.OpenWrite does not
                                // truncate, so a shorter new file would otherwise keep the tail of
                                // the old bytes.
                                System.IO.File.Delete(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + Path.GetFileName(loDataRow["path"].ToString()));

                            }
                            catch
                            {
                            }
                            try
                            {
                                // Throws InvalidCastException when binarydata is DBNull, as for
                                // files that could not be read at export. This is logged and no
                                // file is written.
                                byte[] buffer = (byte[])(System.Data.SqlTypes.SqlBinary)loDataRow["binarydata"];
                                writeToLogFile("byte is " + buffer.Length.ToString());
                                // The target name is the last segment of the exported path, which
                                // the exporter set from the row's name column.
                                BinaryWriter bw = new BinaryWriter(File.OpenWrite(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + "\\" + Path.GetFileName(loDataRow["path"].ToString())));
                                bw.Write(buffer);
                                bw.Flush();
                                bw.Close();


                            }
                            catch (Exception ex)
                            {
                                writeToLogFile("error: " + ex.Message);
                            }

                        }
                        break;
                    case "logo":
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {

                            writeToLogFile("found " + loDataRow["type"].ToString() + " data");
                            // Only "svg" and "png" rows are written, and any other type is logged
                            // and skipped.
                            switch (loDataRow["type"].ToString())
                            {
                                case "svg":
                            writeToLogFile("this is svg " + loDataRow["type"].ToString() + " " + lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".svg");
                            try
                            {
                                // The logo files sit next to the family folder as <familyId>.svg
                                // and <familyId>.png, and are deleted first for the same
                                // truncation reason as data files.
                                System.IO.File.Delete(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".svg");

                            }
                            catch
                            {
                            }
                                    try
                                    {
                                        byte[] buffer = (byte[])(System.Data.SqlTypes.SqlBinary)loDataRow["binarydata"];
                                        writeToLogFile("byte is " + buffer.Length.ToString());
                                        BinaryWriter bw = new BinaryWriter(File.OpenWrite(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".svg"));
                                        bw.Write(buffer);
                                        bw.Flush();
                                        bw.Close();


                                    }
                                    catch (Exception ex)
                                    {
                                        writeToLogFile("error: " + ex.Message);
                                    }

                                    break;
                                case "png":
                                    writeToLogFile("this is png " + loDataRow["type"].ToString() + " " + lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".png");
                                    try
                                    {
                                        System.IO.File.Delete(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".png");
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        // A row whose image could not be read at export fails this
                                        // cast and is only logged.
                                        byte[] buffer = (byte[])(System.Data.SqlTypes.SqlBinary)loDataRow["binarydata"];
                                        writeToLogFile("byte is " + buffer.Length.ToString());
                                        BinaryWriter bw = new BinaryWriter(File.OpenWrite(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + lsFamilyId + ".png"));
                                        bw.Write(buffer);
                                        bw.Flush();
                                        bw.Close();


                                    }
                                    catch (Exception ex)
                                    {
                                        writeToLogFile("error: " + ex.Message);
                                    }
                                    break;
                            }
                           

                        }
                        break;
                }

            }
            
            loDatabase.Connected = false;
            loDatabase = null;

            return;
        }

        /// <summary>
        /// Rewrites each single quote so the value can sit inside a quoted SQL literal, with the
        /// quote rebuilt by concatenation. For example "it's" becomes "it'+ CHAR(39) +'s", which
        /// reads back as it's. The second Replace folds the empty literal left between two adjacent
        /// quotes, so "a''b" becomes "a'+ CHAR(39) + CHAR(39) +'b". Finally "\n" is removed, but
        /// "\r" is kept.
        /// </summary>
        private static string RemoveHighComma(string lsString)
        {
            return lsString.Replace(@"'", @"'+ CHAR(39) +'").Replace(@"'+ CHAR(39) +''", @"'+ CHAR(39) ").Replace("\n", "");

        }

        /// <summary>
        /// Doubles each single quote, so "it's" becomes "it''s", and returns null unchanged.
        /// </summary>
        private static string SqlText(string lsString)
        {
            return lsString == null ? lsString : lsString.Replace("'", "''");
        }

        /// <summary>
        /// Builds a type/name/parameter0/parameter1 table from a family, its MSI steps and its
        /// files. Each non-empty section or folder column of a family row becomes a row whose type
        /// and name both equal the column name. The non-mac columns must exist, because a missing
        /// one throws out of this method, while the three macos columns are each guarded. MSI steps
        /// and files are appended inside the family loop, so each family row adds its own copy of
        /// them, and no family rows gives an empty table.
        /// </summary>
        public DataTable ConvertSolutionFileToFastWrapperTable(DataTable loFamilyTable, DataTable loFamilyMetaTable, DataTable loMSIStepsTable, DataTable loFileTable)
        {
            writeToLogFile("convertsolutionfiletofastwrappertable loFamilyTable " + loFamilyTable.Rows.Count.ToString());
            writeToLogFile("convertsolutionfiletofastwrappertable loMSIStepsTable " + loMSIStepsTable.Rows.Count.ToString());
            writeToLogFile("convertsolutionfiletofastwrappertable loFileTable " + loFileTable.Rows.Count.ToString());
            writeToLogFile("additionalfilespath " + csAdditionalFilesPath);


            DataTable loConfigurationData = new DataTable();
            loConfigurationData.Columns.Add("type", typeof(string));
            loConfigurationData.Columns.Add("name", typeof(string));
            loConfigurationData.Columns.Add("parameter0", typeof(string));
            loConfigurationData.Columns.Add("parameter1", typeof(string));

            foreach (DataRow loFamilyRow in loFamilyTable.Rows)
            {
                // A DBNull value converts to an empty string and is skipped like an empty one.
                if (loFamilyRow["installsection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "installsection";
                    loNewRow["name"] = "installsection";
                    loNewRow["parameter0"] = loFamilyRow["installsection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["uninstallsection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "uninstallsection";
                    loNewRow["name"] = "uninstallsection";
                    loNewRow["parameter0"] = loFamilyRow["uninstallsection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["repairsection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "repairsection";
                    loNewRow["name"] = "repairsection";
                    loNewRow["parameter0"] = loFamilyRow["repairsection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["initializesection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "initializesection";
                    loNewRow["name"] = "initializesection";
                    loNewRow["parameter0"] = loFamilyRow["initializesection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["userinstallsection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "userinstallsection";
                    loNewRow["name"] = "userinstallsection";
                    loNewRow["parameter0"] = loFamilyRow["userinstallsection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["useruninstallsection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "useruninstallsection";
                    loNewRow["name"] = "useruninstallsection";
                    loNewRow["parameter0"] = loFamilyRow["useruninstallsection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["userrepairsection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "userrepairsection";
                    loNewRow["name"] = "userrepairsection";
                    loNewRow["parameter0"] = loFamilyRow["userrepairsection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                // The macos section columns may be absent from older tables, so a missing column
                // is swallowed here.
                try
                {
                    if (loFamilyRow["macosinstallsection"].ToString() != "")
                    {

                        DataRow loNewRow = loConfigurationData.NewRow();
                        loNewRow["type"] = "macosinstallsection";
                        loNewRow["name"] = "macosinstallsection";
                        loNewRow["parameter0"] = loFamilyRow["macosinstallsection"].ToString();
                        loConfigurationData.Rows.Add(loNewRow);
                    }
                }
                catch { }
                try
                {
                    if (loFamilyRow["macosuninstallsection"].ToString() != "")
                    {

                        DataRow loNewRow = loConfigurationData.NewRow();
                        loNewRow["type"] = "macosuninstallsection";
                        loNewRow["name"] = "macosuninstallsection";
                        loNewRow["parameter0"] = loFamilyRow["macosuninstallsection"].ToString();
                        loConfigurationData.Rows.Add(loNewRow);
                    }
                }
                catch { }
                try
                {
                    if (loFamilyRow["macosrepairsection"].ToString() != "")
                    {

                        DataRow loNewRow = loConfigurationData.NewRow();
                        loNewRow["type"] = "macosrepairsection";
                        loNewRow["name"] = "macosrepairsection";
                        loNewRow["parameter0"] = loFamilyRow["macosrepairsection"].ToString();
                        loConfigurationData.Rows.Add(loNewRow);
                    }
                }
                catch { }
                if (loFamilyRow["userinitializesection"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "userinitializesection";
                    loNewRow["name"] = "userinitializesection";
                    loNewRow["parameter0"] = loFamilyRow["userinitializesection"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["maininstallfolderx86"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "maininstallfolderx86";
                    loNewRow["name"] = "maininstallfolderx86";
                    loNewRow["parameter0"] = loFamilyRow["maininstallfolderx86"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["maininstallfolderx64"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "maininstallfolderx64";
                    loNewRow["name"] = "maininstallfolderx64";
                    loNewRow["parameter0"] = loFamilyRow["maininstallfolderx64"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                if (loFamilyRow["maininstallexe"].ToString() != "")
                {

                    DataRow loNewRow = loConfigurationData.NewRow();
                    loNewRow["type"] = "maininstallexe";
                    loNewRow["name"] = "maininstallexe";
                    loNewRow["parameter0"] = loFamilyRow["maininstallexe"].ToString();
                    loConfigurationData.Rows.Add(loNewRow);
                }
                // fill all parameters
                try
                {
                    // Steps are copied in table order with the order value as the name, and no
                    // sorting is done here.
                    foreach (DataRow loMSIStepRow in loMSIStepsTable.Rows)

                    {
                        DataRow loNewRow = loConfigurationData.NewRow();
                        loNewRow["type"] = "msistep";
                        loNewRow["name"] = loMSIStepRow["order"].ToString();
                        loNewRow["parameter0"] = loMSIStepRow["commandline"].ToString();
                        loConfigurationData.Rows.Add(loNewRow);
                    }
                }
                catch
                {
                }

                try
                {
                    // The filter throws when there is no filetarget column, and the catch then
                    // skips all binary files.
                    foreach (DataRow loFileRow in loFileTable.Select("filetarget='binary'"))
                    {
                        DataRow loNewRow = loConfigurationData.NewRow();
                        loNewRow["type"] = "binaryfile";
                        loNewRow["name"] = loFileRow["name"].ToString();
                        loNewRow["parameter0"] = loFileRow["id"].ToString();
                        // The id is appended directly to csAdditionalFilesPath with no separator
                        // added, so "C:\add\" and "7" give "C:\add\7".
                        loNewRow["parameter1"] = csAdditionalFilesPath + loFileRow["id"].ToString();

                        loConfigurationData.Rows.Add(loNewRow);

                    }
                }
                catch
                {
                }

                try
                {
                    // Each lookup is guarded on its own, so a missing filetarget, filesource or
                    // filetype column counts as an empty string.
                    foreach (DataRow loFileRow in loFileTable.Rows)
                    {
                        string lsInnerType = "";
                        string lsInnerSourceType = "";
                        string lsInnerFileType = "";
                        try
                        {
                            lsInnerType = loFileRow["filetarget"].ToString().ToLower();
                        }
                        catch
                        {
                        }
                        try
                        {
                            lsInnerSourceType = loFileRow["filesource"].ToString().ToLower();
                        }
                        catch
                        {
                        }
                        try
                        {
                            lsInnerFileType = loFileRow["filetype"].ToString().ToLower();
                        }
                        catch
                        {
                        }
                        // Rows targeted as binary were already added above and are skipped here.
                        if (lsInnerType.ToLower() != "binary")
                        {
                            // A "text" source carries its content inline in the data column rather
                            // than in a file.
                            if (lsInnerSourceType == "text")
                            {
                                DataRow loNewRow = loConfigurationData.NewRow();
                                loNewRow["type"] = "externaltext";
                                loNewRow["name"] = loFileRow["name"].ToString();
                                loNewRow["parameter0"] = loFileRow["id"].ToString();
                                loNewRow["parameter1"] = loFileRow["data"].ToString();
                                loConfigurationData.Rows.Add(loNewRow);
                            }
                            else
                            {
                                DataRow loNewRow = loConfigurationData.NewRow();
                                // A "virtual" filetype gives externalvirtual, and any other value,
                                // including empty, gives externalfile.
                                if (lsInnerFileType.ToLower() == "virtual")
                                {
                                    loNewRow["type"] = "externalvirtual";
                                }
                                else
                                {
                                    loNewRow["type"] = "externalfile";
                                }
                                loNewRow["name"] = loFileRow["name"].ToString();
                                loNewRow["parameter0"] = loFileRow["id"].ToString();

                                // Here a backslash is inserted between the folder and the id, so
                                // "C:\add" and "7" give "C:\add\7".
                                loNewRow["parameter1"] = csAdditionalFilesPath + "\\" + loFileRow["id"].ToString();

                                loConfigurationData.Rows.Add(loNewRow);

                            }

                        }
                    }
                }
                catch
                {
                }
            }



            // Returns the table even when an exception inside the guarded blocks skipped part of
            // it.
            return loConfigurationData;
        }
    }


}

/*
 * Converts a browser form's JSON into a DataSet describing a new software package family. The
 * single export method reads the JSON in several passes, each filling one table. Those tables get
 * their columns from clsDB queries keyed on a freshly generated family id. The results are
 * returned as the tables family, familymeta, msisteps, detection and files. IsMsiStringLiteral
 * decides which browser values may be placed inside the quoted literals of the generated MSI SQL
 * commands.
 */
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;
using System.Data.SqlTypes;
using System.Windows;
using System.Net.Mail;
using System.Net.NetworkInformation;
using OffregLib;
using Microsoft.CSharp.RuntimeBinder;

namespace elements
{
    public partial class clsNextFastPackage

    {

        /// <summary>
        /// Expects jsonData to enumerate items exposing Name and Value, such as a JSON object's
        /// properties. lsMapPath is the base folder for the files table paths. The caller receives
        /// a DataSet whose tables are built in memory and not written back by this method.
        /// </summary>
        public static DataSet SolutionFileExportFromBrowser(string lsConnectionString, dynamic jsonData, string lsMapPath)
        {

            // The connection stays open until every table has been loaded and is closed just
            // before the DataSet is assembled.
            clsDB lsqlsupport = new clsDB("");
            lsqlsupport.ConnectionString = lsConnectionString;
            lsqlsupport.Connected = true;

            

            DataSet ds = new DataSet();
            string gsclientid = "";
            // Every row created below carries this new id as its family id, so all returned tables
            // refer to one family.
            string gsfamilyid = System.Guid.NewGuid().ToString();


            string gssourcetype = "";

            writeToLogFile("SolutionFileExportFromBrowser");
            writeToLogFile(jsonData.ToString());

            // This first pass runs before anything else because gstype, derived from sourcetype,
            // must be known before the second pass tests uninstallkey. Unlike the later passes,
            // Name and Value are read here without a try block.
            foreach (var infostep in jsonData)
            {
                switch (infostep.Name.ToString().ToLower())
                {
                    case "clientid":
                        gsclientid = infostep.Value.ToString();
                        break;
                    case "sourcetype":
                        gssourcetype = infostep.Value.ToString();
                        break;
                }
            }
            
            


            // Filtering on the new id gives the table its sol_family columns. Any row that does
            // come back overwrites the client id taken from the JSON.
            DataTable dtfamily = lsqlsupport.GetDataTable("select * from sol_family where id='" + gsfamilyid + "'");
            dtfamily.TableName = "family";
            foreach (DataRow dr in dtfamily.Rows)
            {
                gsclientid = dr["clientid"].ToString();
            }

            // Only the exact lowercase value "sevenzip" switches to "silent"; every other source
            // type, including an empty one, leaves "msi".
            string gstype="msi";
            if (gssourcetype == "sevenzip")
            {
                gstype = "silent";
            }
            // If the table lacks one of these columns, the exception is only logged and no row is
            // added. The Rows[0] writes below then assume some row exists.
            try
            {
                DataRow drnew = dtfamily.NewRow();
                drnew["id"] = gsfamilyid;
                drnew["clientid"] = gsclientid;
                drnew["productfamily"] = "";
                drnew["product"] = "";
                drnew["manufacturer"] = "";
                drnew["type"] = gstype;

                dtfamily.Rows.Add(drnew);

            } catch (Exception ex)
            {
                writeToLogFile("ex" + ex.Message); 
            }
            // Rows[0] is the first row of the table, which is the new row when the query above
            // returned none.
            dtfamily.Rows[0]["selectmedia"] = "file";
            dtfamily.Rows[0]["type"] = gstype;


            string gsdetection = "";
            string gslaunchcondition = "";
            string gssilentinstall = "";
            string gscommand = "";
            
            
            foreach (var infostep in jsonData)
            {
                string metaname = "";
                string metavalue = "";


                // An item whose Name or Value cannot be read is treated as an empty string and
                // falls through the switch.
                try
                {
                    metaname = infostep.Name.ToString().ToLower();
                } catch { }

                try
                {
                    metavalue = infostep.Value.ToString();
                }
                catch { }
                
                switch (metaname)
                {
                   case "manufacturer":
                        dtfamily.Rows[0]["manufacturer"] = metavalue;
                        break;
                    case "productname":
                            dtfamily.Rows[0]["product"] = metavalue;
                            break;
                    case "familyname":
                        dtfamily.Rows[0]["productfamily"] = metavalue;
                        break;
                    // This runs after the type column was set to gstype, so a present sourcetype
                    // key leaves the raw value in the row. For example, "sevenzip" ends up in the
                    // row, while gstype stays "silent" for the checks below.
                    case "sourcetype":
                        dtfamily.Rows[0]["type"] = metavalue;
                        break;
                    case "detection":
                        gsdetection = metavalue;
                        break;
                    case "launchcondition":
                        gslaunchcondition = metavalue;
                        break;
                    // The uninstall key is stored as the product code only for non-MSI types,
                    // judged by gstype rather than the raw source type.
                    case "uninstallkey":
                        if (gstype != "msi") { 
                            dtfamily.Rows[0]["productcode"] = metavalue;
                        }
                        break;
                    case "uploadedmainfile":
                        gscommand = metavalue;
                        break;
                    case "silentinstallparameters":
                        gssilentinstall = metavalue;
                        break;

                }

               
            }


            if (gstype == "silent")
            {
                // An install section is produced only for silent packages with parameters. For
                // command setup.exe and parameters /S, it becomes an execute element with path
                // 'setup.exe' holding one parameter element /S. SecurityElement.Escape keeps
                // quotes and angle brackets from breaking the XML.
                if (gssilentinstall != "")
                {
                     StringBuilder sb = new StringBuilder();
                    sb.AppendLine("<execute path='" + System.Security.SecurityElement.Escape(gscommand) + "'>");
                    sb.AppendLine("<parameters>");
                    sb.AppendLine("<parameter>" + System.Security.SecurityElement.Escape(gssilentinstall) + "</parameter>");
                    sb.AppendLine("</parameters>");
                    sb.AppendLine("</execute>");
                    dtfamily.Rows[0]["installsection"] = sb.ToString();

                }


            }
            

           
            // Like the family query, this mainly supplies the sol_family_meta columns for the rows
            // added below.
            DataTable dtmeta = lsqlsupport.GetDataTable("select * from sol_family_meta where familyid='" + gsfamilyid + "'");

            // A scratch table that collects config entries from the JSON; it is not part of the
            // returned DataSet.
            DataTable dtmetaold = new DataTable();
            dtmetaold.Columns.Add("type", typeof(string));
            dtmetaold.Columns.Add("name", typeof(string));
            dtmetaold.Columns.Add("value", typeof(string));
            dtmetaold.Columns.Add("parameter", typeof(string));

            writeToLogFile("solutionfileexport: start " );

            foreach (var infostep in jsonData)
            {
                string gsname = "";
                string gsvalue = "";

                try
                {
                    gsname = infostep.Name.ToString().ToLower();
                }
                catch { }

                try
                {
                    gsvalue = infostep.Value.ToString();
                }
                catch { }


                if (gsname.EndsWith("configtype"))
                {
                    // The first 36 characters, the length of a hyphenated GUID string, are taken
                    // as the prefix shared by an entry's configname, configvalue and
                    // configparameter keys. A matching key shorter than 36 characters makes
                    // Substring throw, and nothing here catches it.
                    string prefix = gsname.Substring(0, 36);
                    string indentifier = gsvalue;
                    string name = "";
                    string value = "";
                    string parameter = "";


                    foreach (var subinfostep in jsonData)
                    {
                        // The prefix is lowercased but these names are compared as sent, so
                        // sibling keys only match when they are lowercase. If a key repeats, the
                        // last occurrence wins.
                        if (subinfostep.Name.ToString() == (prefix + "configname"))
                        {
                            name = subinfostep.Value.ToString();
                        }
                        if (subinfostep.Name.ToString() == (prefix + "configvalue"))
                        {
                            value = subinfostep.Value.ToString();
                        }
                        if (subinfostep.Name.ToString() == (prefix + "configparameter"))
                        {
                            parameter = subinfostep.Value.ToString();
                        }
                    }
                    writeToLogFile("solutionfileexport: found " + indentifier + ":" + name);

                    DataRow dr = dtmetaold.NewRow();
                    dr["type"] = indentifier;
                    dr["name"] = name;
                    dr["value"] = value;
                    dr["parameter"] = parameter;
                    dtmetaold.Rows.Add(dr);
                }

            }
            writeToLogFile("solutionfileexport: end ");
            int i = 0;

            // Each rawprogid config entry becomes four familymeta rows sharing a counter suffix.
            foreach (DataRow dr in dtmetaold.Select("type='rawprogid'"))
            {
                DataRow drnew = dtmeta.NewRow();
                drnew["id"] = System.Guid.NewGuid().ToString();
                drnew["familyid"] = gsfamilyid;
                // The format "000" pads the counter, so the first entry gives progidname000 and
                // the thirteenth gives progidname012.
                drnew["name"] = "progidname" + i.ToString("000");
                drnew["value"] = dr["name"].ToString();
                dtmeta.Rows.Add(drnew);

                drnew = dtmeta.NewRow();
                drnew["id"] = System.Guid.NewGuid().ToString();
                drnew["familyid"] = gsfamilyid;
                drnew["name"] = "progiddesc" + i.ToString("000");
                drnew["value"] = dr["value"].ToString();
                dtmeta.Rows.Add(drnew);

                drnew = dtmeta.NewRow();
                drnew["id"] = System.Guid.NewGuid().ToString();
                drnew["familyid"] = gsfamilyid;
                drnew["name"] = "progidcommand" + i.ToString("000");
                // The parameter holds command and icon separated by '|'. For "app.exe|app.ico",
                // the command is app.exe and the icon is app.ico. A parameter without '|' makes
                // the index [1] below throw.
                drnew["value"] = dr["parameter"].ToString().Split(Convert.ToChar("|"))[0];
                dtmeta.Rows.Add(drnew);


                drnew = dtmeta.NewRow();
                drnew["id"] = System.Guid.NewGuid().ToString();
                drnew["familyid"] = gsfamilyid;
                drnew["name"] = "progidicon" + i.ToString("000");
                drnew["value"] = dr["parameter"].ToString().Split(Convert.ToChar("|"))[1];
                dtmeta.Rows.Add(drnew);
                i ++;
            }
                
            

            dtmeta.TableName = "familymeta";

            DataTable dtmsisteps = lsqlsupport.GetDataTable("select * from sol_MSISteps where familyid='" + gsfamilyid + "'");

            dtmsisteps.TableName = "msisteps";
            // Only the exact string "false" adds the step that clears the LaunchCondition table.
            // The order value "1" places it before property updates ("2") and shortcut deletions
            // ("3").
            if (gslaunchcondition == "false"){
                DataRow dr = dtmsisteps.NewRow();
                dr["id"] = System.Guid.NewGuid().ToString();
                dr["familyid"] = gsfamilyid;
                dr["commandline"] = "DELETE FROM `LaunchCondition`";
                dr["order"] = "1";
                dtmsisteps.Rows.Add(dr);
            }


            foreach (var infostep in jsonData)
            {
                string gmetaname = "";
                string gmetavalue = "";


                try
                {
                    gmetaname = infostep.Name.ToString().ToLower();
                }
                catch { }

                try
                {
                    gmetavalue = infostep.Value.ToString();
                }
                catch { }

                if (gmetaname.StartsWith("propertyoriginal"))
                {
                    // Replace removes every occurrence of the marker, and the remaining name is
                    // lowercase. For example, propertyoriginalALLUSERS yields allusers.
                    string propertyname = gmetaname.Replace("propertyoriginal", "");
                    string propertyvalueoriginal = gmetavalue;
                    string propertyvaluenew = "";
                    foreach (var subinfostep in jsonData)
                    {
                        // If no matching propertymodified key exists, the new value stays empty.
                        // That counts as a change whenever the original value was not empty.
                        if (subinfostep.Name.ToString().ToLower() == gmetaname.Replace("propertyoriginal","propertymodified"))
                        {
                            propertyvaluenew = subinfostep.Value.ToString();
                        }

                    }
                    // An update is emitted only when the value changed and neither the value nor
                    // the name contains a single quote, since both are spliced between quotes in
                    // the command. For example, original 1 and modified 2 for allusers give:
                    // UPDATE `Property` SET `Value`='2' WHERE `Property`='allusers'.
                    if (propertyvalueoriginal != propertyvaluenew && IsMsiStringLiteral(propertyvaluenew) && IsMsiStringLiteral(propertyname))
                    {
                        DataRow dr = dtmsisteps.NewRow();
                        dr["id"] = System.Guid.NewGuid().ToString();
                        dr["familyid"] = gsfamilyid;
                        dr["commandline"] = "UPDATE `Property` SET `Value`='" + propertyvaluenew + "' WHERE `Property`='" + propertyname + "'";
                        dr["order"] = "2";
                        dtmsisteps.Rows.Add(dr);

                    }
                }
                if (gmetaname.StartsWith("shortcut"))
                {


                    // The shortcut name is everything after the "shortcut" prefix, lowercased, and
                    // a value of "false" marks it for deletion.
                    string shortcutname = gmetaname.Substring("shortcut".Length);
                    if (gmetavalue == "false" && IsMsiStringLiteral(shortcutname))
                    {
                        DataRow dr = dtmsisteps.NewRow();
                        dr["id"] = System.Guid.NewGuid().ToString();
                        dr["familyid"] = gsfamilyid;
                        dr["commandline"] = "DELETE FROM `Shortcut` WHERE `Shortcut`='" + shortcutname + "'";
                        dr["order"] = "3";
                        dtmsisteps.Rows.Add(dr);

                    }

                }




            }


            // detection add detection rule
            DataTable dtdetection = lsqlsupport.GetDataTable("select * from sol_Detection where familyid='" + gsfamilyid + "'");
            // Exactly one detection row is always added, matching ProductName against the
            // detection value, even when that value is empty.
            dtdetection.TableName = "detection";
            DataRow driscan = dtdetection.NewRow();
            driscan["id"] = System.Guid.NewGuid().ToString();
            driscan["familyid"] = gsfamilyid;
            driscan["field"] = "ProductName";
            driscan["pattern"] = gsdetection;
            dtdetection.Rows.Add(driscan);
            // files add the folder content
           
                DataTable dtfiles = lsqlsupport.GetDataTable("select * from sol_Files where familyid='" + gsfamilyid + "'");
                // These two columns exist only in memory and carry each file's disk location and
                // contents into the export.
                dtfiles.Columns.Add("path", typeof(string));
                dtfiles.Columns.Add("binarydata", typeof(SqlBinary));

                foreach (DataRow dr in dtfiles.Rows)
                {
      
                    // Files are looked up under the client's solution folder by family id and file
                    // id. For example:
                    // mapPath\FentatiaData\clients\<clientid>\solution\<familyid>\<id>.
                    dr["path"] = lsMapPath + "\\FentatiaData\\clients\\" + gsclientid + "\\solution\\" + gsfamilyid + "\\" + dr["id"].ToString();

                    // A file that cannot be read or stored leaves binarydata empty, and the row is
                    // still exported.
                    try
                    {
                        byte[] fileContent = File.ReadAllBytes(dr["path"].ToString());
                        dr["binarydata"] = fileContent;
                    } catch {
                    }

                }
                dtfiles.TableName = "files";

                
            


            // Closing here is safe because every table has already been filled and later steps
            // only work in memory.
            lsqlsupport.Connected = false;
            lsqlsupport = null;


            // Tables are added in a fixed order under the names set above, which the DataSet's
            // consumer refers to.
            ds.Tables.Add(dtfamily);
            ds.Tables.Add(dtmeta);
            ds.Tables.Add(dtmsisteps);
            ds.Tables.Add(dtdetection);
            ds.Tables.Add(dtfiles);
            writeToLogFile("returning dataset");
            return ds;

        }

        /// <summary>
        /// Returns true for a non-null string without a single quote, the only character that could
        /// end the quoted literal in the generated MSI SQL. An empty string passes.
        /// </summary>
        private static bool IsMsiStringLiteral(string value)
        {
            return value != null && value.IndexOf('\'') < 0;
        }

    }
}

/*
 * Builds, and returns as a string, an HTML table of input controls for the parameters of one
 * software deployment. getuploadsoftwareparameters first loads label text from menu.xml. It then
 * looks up the deployment's sync order, that order's custom field content and the product's
 * manufacturer, product, release and architecture. After that it appends one row for each
 * guideline custom field and one row for each software parameter. The field type decides each
 * row's control: a text input, a fixed list, a pattern list, a folder listing, or lists fetched
 * through clsMSGraphAPI for the tenant stored under the client's "IntuneTenant" setting. Most
 * file, directory and graph lookups sit in try blocks that swallow errors, so the table is still
 * produced with the affected list left empty.
 */
using WelraNex;
using System;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using System.Net.Http;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


using System.Net.Mime;
using Microsoft.CSharp;


namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal or DataTable
        /// filter, e.g. O'Neil becomes O''Neil. Null becomes an empty string. Every query in this
        /// method is built by concatenating values through this helper.
        /// </summary>
        private static string escapesqlvalue(string lsValue)
        {
            if (lsValue == null)
            {
                return "";
            }
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Callers put the "&amp;bsol;" entity in place of backslashes, and HtmlAttributeEncode
        /// turns its ampersand into "&amp;amp;bsol;". The Replace restores the entity so the
        /// browser shows a backslash. Example: a\b becomes a&amp;bsol;b, is encoded to
        /// a&amp;amp;bsol;b, then restored to a&amp;bsol;b. Null is encoded as an empty string.
        /// </summary>
        private static string encodehtmlvalue(string lsValue)
        {
            return HttpUtility.HtmlAttributeEncode(lsValue ?? "").Replace("&amp;bsol;", "&bsol;");
        }

        /// <summary>
        /// Escapes twice because the value lands in a JSON string that is itself inside a
        /// JavaScript string literal in an onclick attribute. A double quote becomes \" after the
        /// first pass and \\\" after the second, so it survives both levels of parsing.
        /// </summary>
        private static string encodetooltipvalue(string lsValue)
        {
            return HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue ?? ""));
        }

        /// <summary>
        /// Shown values come, in rising priority, from the field's sDefaultValue, the order's
        /// custom field content, and the value stored for this software; generated master data is
        /// used only when all three are empty. lsParameters is rewritten in place with its
        /// HTML-encoded form and logged, but it is not written into the returned table.
        /// </summary>
        public static string getuploadsoftwareparameters(string lsSoftwareId, string lsDeployId, string lsClientId, string lsGuidelineId,  ref string lsParameters, ref clsDB lcDB, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Stays an empty table when menu.xml is missing or unreadable; below, it is only
            // passed to TranslateItem for the upload button label.
            DataTable ldtUserText = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Takes the second table of the parsed XML; a file with fewer tables throws
                    // here, and the catch keeps the empty table.
                    ldtUserText = ds.Tables[1].Copy();
                }
                catch { }
            }

            clsString csString = new clsString();


            //first get master data

            string lsOrderId = Guid.NewGuid().ToString();
            // Without a sync order for the deployment, the random GUID matches no content rows, so
            // ldt comes back empty; with several orders the last row returned wins.
            foreach (DataRow dr in lcDB.GetDataTable("select * from obk_syncorders where deploy_id='" + escapesqlvalue(lsDeployId) + "'", true).Rows)
            {
                lsOrderId = dr["order_id"].ToString();
            }

            // The order's custom field values joined to their field definitions, so that rows can
            // later be picked by field name (sname).
            DataTable ldt = lcDB.GetDataTable("select * from obk_CustomFieldContent join cus_CustomField on cus_CustomField.customfield_id=obk_CustomFieldContent.customfield_id where order_id='" + escapesqlvalue(lsOrderId) + "'", true);

            string lsManuf = "";
            string lsProduct = "";
            string lsVersion = "";
            string lsArch = "";
            // Nothing below assigns lsSwLanguage, so fields of type "language" get no generated
            // value.
            string lsSwLanguage = "";
            

            // Resolves the deployment to manufacturer, product and release names through the
            // software, package, release and deploy XML chain. With several matching rows the last
            // wins; with none, all values stay empty.
            foreach (DataRow dr in lcDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID where pe_deployxml.deployid='" + escapesqlvalue(lsDeployId) + "'", true).Rows)
            {
                lsManuf = dr["manufacturertitle"].ToString();
                lsProduct = dr["product"].ToString();
                lsVersion = dr["releasename"].ToString();

                // Architecture defaults to x64; only an architectureid equal to the single GUID
                // below maps to x86.
                lsArch = "x64";
                if (dr["architectureid"].ToString() == "CB0CDBC3-C691-4374-B221-729C90461821")
                {
                    lsArch = "x86";
                }
            }

            StringBuilder lsb = new StringBuilder();
            lsb.AppendLine("<table style='width: 100%'>");


            // Logs the same query text that the loop below executes.
            writeToLogFile("now guidelines: select *, (select top(1) [sValue] from cus_trc_CustomFieldContentSoftware WHERE [software_id]='" + escapesqlvalue(lsSoftwareId) + "' and cus_trc_CustomFieldContentSoftware.[customfield_id]=cus_customfield.customfield_id) [sValue] from cus_Customfield where sSource='guideline' and sParameterType='" + escapesqlvalue(lsGuidelineId) + "' order by [iorder] asc, [sName] asc", ClueLogLevel._2_INFO);
            //add the default ones in:
            foreach (DataRow dr in lcDB.GetDataTable("select *, (select top(1) [sValue] from cus_trc_CustomFieldContentSoftware WHERE [software_id]='" + escapesqlvalue(lsSoftwareId) + "' and cus_trc_CustomFieldContentSoftware.[customfield_id]=cus_customfield.customfield_id) [sValue] from cus_Customfield where sSource='guideline' and sParameterType='" + escapesqlvalue(lsGuidelineId) + "' order by [iorder] asc, [sName] asc", true).Rows)
            {
                // One row for each guideline custom field whose sParameterType equals the
                // guideline id, ordered by iorder, then name. The subquery adds the first stored
                // value for this software as sValue, or null when there is none.
                lsb.AppendLine("<tr style='height: 36px;'>");
                lsb.AppendLine("<td>" + dr["sName"].ToString() + "</td>");

                string lsValue = dr["sDefaultValue"].ToString();
                
                
                string lsOrderValue = "";

                try // fill the content + the guideline content in:
                {
                    if (ldt.Rows.Count > 0)
                    {
                        // Picks the order's content rows for this field by name. The last
                        // non-empty value wins, and lsOrderValue keeps it, so later steps can flag
                        // a shown value that differs from what was ordered.
                        DataRow[] ldr = ldt.Select("sname='" + escapesqlvalue(dr["sName"].ToString()) + "'");
                        for (int i = 0; i < ldr.Length; i++)
                        {
                           
                            if (ldr[i]["sValue"].ToString() != "")
                            {
                                lsValue = ldr[i]["sValue"].ToString();
                                lsOrderValue = ldr[i]["sValue"].ToString();
                            }
                        }
                    }
                   
                }
                catch { }

                // A value stored for this software outranks the order value, e.g. default "1",
                // order "2", stored "3" shows "3" while lsOrderValue stays "2".
                if (dr["sValue"].ToString() != "")
                {
                    lsValue = dr["sValue"].ToString();
                }

                // Backslashes become the "&bsol;" entity here, so every comparison and output
                // below sees the entity form of the value.
                lsValue = lsValue.Replace("\\", "&bsol;");

                string lsGeneratedValue = "";
                // Only these five types have a generated value from the deployment's master data;
                // every other type gets an empty one.
                switch (dr["sType"].ToString())
                {
                    case "manufact":
                        lsGeneratedValue = lsManuf;
                        break;
                    case "product":
                        lsGeneratedValue = lsProduct;
                        break;
                    case "version":
                        lsGeneratedValue = lsVersion;
                        break;
                    case "architec":
                        lsGeneratedValue = lsArch;
                        break;
                    case "language":
                        lsGeneratedValue = lsSwLanguage;
                        break;

                }

                // Fallback only when default, order and stored values are all empty; e.g. a
                // "product" field with none of them shows the product name read from pe_Software.
                if (lsValue == "")
                {
                    lsValue = lsGeneratedValue;
                }

                try
                {
                    // Reads the client meta row named "fld" + software id + the first six
                    // characters of the field id, and only logs it. A field id shorter than six
                    // characters makes Substring throw, and the catch skips the lookup.
                    foreach (DataRow dr2 in lcDB.GetDataTable("select * from obk_clients_meta where client_id='" + escapesqlvalue(lsClientId) + "' and sname='fld" + escapesqlvalue(lsSoftwareId) + escapesqlvalue(dr["customfield_id"].ToString().Substring(0, 6)) + "'", true).Rows)
                    {
                        writeToLogFile("obk_clients_meta value is " + dr2["sValue"].ToString(), ClueLogLevel._2_INFO);
                    }
                }
                catch { }


                writeToLogFile("stype: " + dr["sType"].ToString(), ClueLogLevel._2_INFO);
                // The type chooses the control for the second cell. Every branch except binary and
                // binaryraw appends its own td.
                switch (dr["sType"].ToString())
                {

                    // Lists the tenant's mobile apps and selects the one whose id equals lsValue.
                    // The tenant is the last "IntuneTenant" row in the client's cus_pe_General
                    // settings.
                    case "azrsupr":

                        string lsAzrTenant = "";
                        foreach (DataRow drX in lcDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + escapesqlvalue(lsClientId) + "'", true).Select("sname='IntuneTenant'"))
                        {
                            lsAzrTenant = drX["svalue"].ToString();
                        }

                        clsMSGraphAPI cgraph1 = new clsMSGraphAPI();
                        DataTable ldtTenant = new DataTable();

                        try
                        {

                            clsMSGraphAPI cgraph = new clsMSGraphAPI();
                            writeToLogFile("getting access token for " + lsAzrTenant, ClueLogLevel._2_INFO);
                            // Tokens are cached in a per-client graphcache folder under
                            // FentatiaData; this call passes false as the last argument, where the
                            // group branch passes true.
                            cgraph.getAccessTokens(lsAzrTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);

                            writeToLogFile("token is " + lsAzrTenant, ClueLogLevel._2_INFO);

                            ldtTenant = cgraph.getMobileAppList(false);

                        }
                        catch { }

                        lsb.AppendLine("<td>");
                        // Every control uses the librarydownloadchangeparameter handler, and its
                        // name joins "customfield", the field id and the field name, so each
                        // control maps back to its field.
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");
                        // If the token or app list call threw, ldtTenant is still the empty table,
                        // and the select offers only the blank option.
                        if(ldtTenant.Rows.Count>0)
                        {
                            // An empty filter with a sort string returns all rows ordered by
                            // displayName.
                            foreach (DataRow drX in ldtTenant.Select("", "displayName asc"))
                            {
                                string lsSel = "";
                                if (drX["id"].ToString() == lsValue) { lsSel = " selected "; }

                                lsb.AppendLine("<option value='" + encodehtmlvalue(drX["id"].ToString()) + "' " + lsSel + ">" + encodehtmlvalue(drX["displayName"].ToString()) + "</option>");
                            }
                            
                        }
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;

                    case "azrgrpr":
                    case "azrgrpa": //azure app group

                        string lsAzrGGTenant = "";
                        foreach (DataRow drX in lcDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + escapesqlvalue(lsClientId) + "'", true).Select("sname='IntuneTenant'"))
                        {
                            lsAzrGGTenant = drX["svalue"].ToString();
                        }

                        // Reads the group name template and admin unit from the guideline's meta
                        // rows; if a name occurs more than once, the last row wins.
                        string lsNewGroup = "";
                        string lsAdminUnit = "";
                        foreach (DataRow drMeta in lcDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + escapesqlvalue(lsGuidelineId) + "'", true).Rows)
                        {
                            if (drMeta["name"].ToString() == "shopintunecreategroup0")
                            {
                                lsNewGroup = drMeta["value"].ToString();
                            }
                            if (drMeta["name"].ToString() == "shopintuneadminunit")
                            {
                                lsAdminUnit = drMeta["value"].ToString();
                            }
                        }
                        // Fills the template placeholders and turns spaces into dots, e.g.
                        // "%Manufacturer% %Product%" with "Foo Corp" and "App" becomes
                        // "Foo.Corp.App".
                        lsNewGroup = lsNewGroup.Replace("%Manufacturer%", lsManuf);
                        lsNewGroup = lsNewGroup.Replace("%Product%", lsProduct);
                        lsNewGroup = lsNewGroup.Replace("%ReleaseName%", lsVersion);
                        lsNewGroup = lsNewGroup.Replace(" ", ".");

                        clsMSGraphAPI cgraphgg1 = new clsMSGraphAPI();
                        DataTable ldtggTenant = new DataTable();

                        try
                        {
                            writeToLogFile("must create group " + lsNewGroup, ClueLogLevel._2_INFO);
                            clsMSGraphAPI cggraph = new clsMSGraphAPI();
                            writeToLogFile("getting access token for " + lsAzrGGTenant, ClueLogLevel._2_INFO);
                            cggraph.getAccessTokens(lsAzrGGTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", true);

                            writeToLogFile("token is " + lsAzrGGTenant, ClueLogLevel._2_INFO);

                            ldtggTenant = cggraph.getGroup("", true, lsAdminUnit, true);

                            // Only logs the name; no group is created in this method.
                            if (lsNewGroup != "")
                            {
                                writeToLogFile("create group " + lsNewGroup, ClueLogLevel._2_INFO);
                            }
                        }
                        catch (Exception lcGrpEr)
                        {
                            writeToLogFile("error " + lcGrpEr.Message, ClueLogLevel._2_INFO);
                        }

                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");
                        bool lbNewGroup = false;
                        // When a group name template exists, a preselected "new" option is added,
                        // and no tenant group is marked selected, even one whose id equals
                        // lsValue.
                        if (lsNewGroup != "")
                        {
                            lsb.AppendLine("<option value='new' selected>" + encodehtmlvalue(lsNewGroup) + "</option>");
                            lbNewGroup = true;
                        }
                        if (ldtggTenant.Rows.Count > 0)
                        {
                            foreach (DataRow drX in ldtggTenant.Select("", "displayName asc"))
                            {
                                string lsSel = "";
                                if (drX["id"].ToString() == lsValue && !lbNewGroup) { lsSel = " selected "; }

                                lsb.AppendLine("<option value='" + encodehtmlvalue(drX["id"].ToString()) + "' " + lsSel + ">" + encodehtmlvalue(drX["displayName"].ToString()) + "</option>");
                            }

                        }
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;

                    // Fixed list in which "standard" is always preselected, whatever lsValue
                    // holds.
                    case "intunetype":

                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value='standard' selected>Standard</option>");
                        lsb.AppendLine("<option value='update'>Update</option>");
                        lsb.AppendLine("<option value='repair'>Repair</option>");
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;


                    // Offers one option for each file in the client's overlay folder under
                    // cluebizdata. A missing folder throws, and the catch leaves only the blank
                    // option.
                    case "overlay":

                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");

                        try
                        {
                            writeToLogFile("test " + lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\overlay", ClueLogLevel._2_INFO);
                            string[] lsFiles = System.IO.Directory.GetFiles(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\overlay");
                            for (int i = 0; i < lsFiles.Length; i++)
                            {
                                // The key is the file name without its extension and with dots
                                // removed, e.g. "corp.logo.png" gives "corp.logo" and then
                                // "corplogo", and lsValue must equal that form to be selected.
                                string lsKey = System.IO.Path.GetFileNameWithoutExtension(lsFiles[i]).Replace(".", "");
                                string lsSel = "";
                                if (lsKey == lsValue)
                                {
                                    lsSel = " selected ";
                                }
                                lsb.AppendLine("<option value='" + encodehtmlvalue(lsKey) + "' " + lsSel + ">" + encodehtmlvalue(lsKey) + "</option>");
                            }
                        }
                        catch { }
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;

                    // Fixed choices "kill", "askuser" and "abort"; the option whose value equals
                    // lsValue is preselected.
                    case "killproc":

                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");
                        string lsSelx = "";
                        if ("kill" == lsValue) { lsSelx = " selected "; }
                        lsb.AppendLine("<option " + lsSelx + " value='kill'>Kill Processes</option>");
                        lsSelx = "";
                        if ("askuser" == lsValue) { lsSelx = " selected "; }
                        lsb.AppendLine("<option " + lsSelx + " value='askuser'>Ask User</option>");
                        lsSelx = "";
                        if ("abort" == lsValue) { lsSelx = " selected "; }
                        lsb.AppendLine("<option " + lsSelx + " value='abort'>Abort</option>");
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;


                    // Lists the tenant's app categories and preselects the category of this
                    // deployment's app, or the guideline's default category.
                    case "mobcateg":
                        //get azure
                        writeToLogFile("this is mobcateg", ClueLogLevel._2_INFO);
                        string lsAzrGGTenant2 = "";
                        foreach (DataRow drX in lcDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + escapesqlvalue(lsClientId) + "'", true).Select("sname='IntuneTenant'"))
                        {
                            lsAzrGGTenant2 = drX["svalue"].ToString();
                        }

                        DataTable ldtggTenant2 = new DataTable();
                        DataTable ldtggApps2 = new DataTable();

                        clsMSGraphAPI cggraph2 = new clsMSGraphAPI();
                        
                        try
                        {
                            cggraph2 = new clsMSGraphAPI();
                            writeToLogFile("getting access token for " + lsAzrGGTenant2, ClueLogLevel._2_INFO);
                            writeToLogFile(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", ClueLogLevel._2_INFO);
                            cggraph2.getAccessTokens(lsAzrGGTenant2, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);

                            writeToLogFile("token is " + lsAzrGGTenant2, ClueLogLevel._2_INFO);

                            try
                            {
                                // Asks with true first; when that throws or returns no rows, the
                                // table is empty and the call below retries with false. A throw
                                // from the retry skips the app list as well.
                                ldtggTenant2 = cggraph2.getCategories(true);
                            }
                            catch { }
                            if (ldtggTenant2.Rows.Count==0)
                            {
                                ldtggTenant2 = cggraph2.getCategories(false);
                            }

                            try
                            {
                                ldtggApps2 = cggraph2.getMobileAppList(true);
                            }
                            catch { }
                        }
                       
                        catch { }
                        writeToLogFile("categorytable has " + ldtggTenant2.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        // Drops the graph client; only the two tables are used from here on.
                        cggraph2 = null;

                        //get current category from deployment if available:
                        string lsCategory = "";
                        // The last guideline meta row named "shopintunedefaultcategory" supplies
                        // the default category id.
                        foreach (DataRow drCats in lcDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + escapesqlvalue(lsGuidelineId) + "'", true).Rows)
                        {
                            if(drCats["name"].ToString()== "shopintunedefaultcategory")
                            {
                                lsCategory = drCats["value"].ToString();
                            }
                        }

                        string lsIntuneCategory = "";
                        // Apps whose notes contain the deployment id count as this deployment's
                        // app. Their categories column is parsed as a JSON array and the id of its
                        // last element is kept, e.g. [{"id":"a"},{"id":"b"}] gives "b". With
                        // several matching apps the last one wins.
                        foreach (DataRow drX in ldtggApps2.Rows)
                        {
                            if (drX["notes"].ToString().Contains(lsDeployId))
                            {
                                
                                writeToLogFile("found category for app " + drX["categories"].ToString(), ClueLogLevel._2_INFO);

                                try
                                {
                                    dynamic stuff2 = JsonConvert.DeserializeObject(drX["categories"].ToString());

                                    foreach (var ldir in stuff2)
                                    {
                                        lsIntuneCategory = ldir.id.ToString();
                                    }
                                }
                                 catch(Exception lcEr) { writeToLogFile("error ex " + lcEr.Message, ClueLogLevel._2_INFO); }
                                
                            }
                        }

                        writeToLogFile("cat " + lsIntuneCategory, ClueLogLevel._2_INFO);

                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select maxresultheight='75px' onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");
                        if (ldtggTenant2.Rows.Count > 0)
                        {
                            foreach (DataRow drX in ldtggTenant2.Select("", "displayName asc"))
                            {
                                string lsSel = "";
                                // An option is marked when its id equals the app's current
                                // category; the default-category check runs only for options that
                                // the first check did not mark.
                                if (drX["id"].ToString() == lsIntuneCategory) { lsSel = " selected "; }
                                if(lsSel=="" && drX["id"].ToString() == lsCategory)
                                {
                                     lsSel = " selected "; 
                                }

                                lsb.AppendLine("<option value='" + encodehtmlvalue(drX["id"].ToString()) + "' " + lsSel + ">" + encodehtmlvalue(drX["displayName"].ToString()) + "</option>");
                            }

                        }
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;

                   
                    // The pattern is split on "|", e.g. "a|b|c" gives three options after the
                    // blank one. The ordervalue attribute carries the ordered value to the page.
                    case "combobox":
                    case "listview":


                        lsb.AppendLine("<td>");

                        string lsBorderValue = "";
                        // The red background flags any shown value that differs from the order
                        // value, including a default shown when the order has no value.
                        if (lsValue != lsOrderValue)
                        {
                            lsBorderValue = "background-color: #ffcccc;";
                        }
                        lsb.AppendLine("<select ordervalue='" + encodehtmlvalue(lsOrderValue) + "' onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;" + lsBorderValue + "'>");
                        lsb.AppendLine("<option value=''></option>");
                        string[] lcPat = dr["sPattern"].ToString().Split(Convert.ToChar("|"));
                        for (int i = 0; i < lcPat.Length; i++)
                        {
                            string lsKey = lcPat[i];
                            string lsSel = "";
                            if (lsKey == lsValue)
                            {
                                lsSel = " selected ";
                            }
                            lsb.AppendLine("<option value='" + encodehtmlvalue(lsKey) + "' " + lsSel + ">" + encodehtmlvalue(lsKey) + "</option>");
                        }
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;


                    // For this type an empty lsValue has already fallen back to lsArch, so the
                    // detected architecture is preselected.
                    case "architec":
                        string lsSA = "";
                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        if (lsValue == "x86") { lsSA = " selected "; } lsb.AppendLine("<option value='x86' " + lsSA + ">x86</option>"); lsSA = "";
                        if (lsValue == "x64") { lsSA = " selected "; } lsb.AppendLine("<option value='x64' " + lsSA + ">x64</option>"); lsSA = "";
                        if (lsValue == "x99") { lsSA = " selected "; } lsb.AppendLine("<option value='x99' " + lsSA + ">x99</option>"); lsSA = "";
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;
                    // Fixed choices DE, EN and ML; this type has no generated fallback, so nothing
                    // is preselected unless a default, order or stored value matches.
                    case "language":
                        string lsSL = "";
                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%'>");
                        if (lsValue == "DE") { lsSL = " selected "; } lsb.AppendLine("<option value='DE' " + lsSL + ">DE</option>"); lsSL = "";
                        if (lsValue == "EN") { lsSL = " selected "; } lsb.AppendLine("<option value='EN' " + lsSL + ">EN</option>"); lsSL = "";
                        if (lsValue == "ML") { lsSL = " selected "; } lsb.AppendLine("<option value='ML' " + lsSL + ">ML</option>"); lsSL = "";
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;

                    // Fixed reboot choices; the preselection compares lsValue with the literals in
                    // each if.
                    case "reboot":
                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");
                        string lsSer = "";
                        if ("softreboot" == lsValue) { lsSer = " selected "; }
                        lsb.AppendLine("<option " + lsSer + " value='softreboot'>Soft Reboot</option>");
                        lsSer = "";
                        if ("informuser" == lsValue) { lsSer = " selected "; }
                        lsb.AppendLine("<option " + lsSer + " value='informreboot'>Inform User</option>");
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;
                    // Binary guideline fields append no control cell, so their row has only the
                    // name cell and the description cell.
                    case "binary":
                    case "binaryraw":

                        break;
                    default:



                        // A plain text input prefilled with the resolved value, attribute-encoded.
                        lsb.AppendLine("<td><input onchange='librarydownloadchangeparameter(event)' name='customfield" + dr["customfield_id"].ToString() + dr["sName"].ToString() + "' value='" + encodehtmlvalue(lsValue) + "' class='choseninput' style='width: 100%;'></td>");
                        break;
                }
                // *******************************************************
                // add the description

                lsb.AppendLine("<td style='width: 36px;' >");
               
                // Shows a warning icon whose tooltip holds the ordered value when the shown value
                // differs from a non-empty order value. Otherwise it shows an info icon with the
                // field description, if there is one.
                bool custom = false;
                if (lsValue != lsOrderValue && lsOrderValue!="")
                {
                    lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + encodetooltipvalue(lsOrderValue) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class='divButton'><img src='/fragments2/Content/images/warningsign.svg' style='width: 22px; height: 22px;'></div>");
                    custom = true;
                }
                if (!custom)
                {
                    if (dr["sFieldDescription"].ToString() != "")
                    {
                        lsb.AppendLine(csString.PrepareForJson("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + dr["sFieldDescription"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>"));
                    }
                }

                lsb.AppendLine("</td></tr>");
            }

            //***************************

        foreach (DataRow dr in lcDB.GetDataTable("select * from pe_SoftwareParameter where SoftwareID='" + escapesqlvalue(lsSoftwareId) + "' order by [fieldname] asc", true).Rows)
            {
                // Second pass: one row for each pe_SoftwareParameter row of this software, sorted
                // by field name. These controls are named "softwareparameter" + parameter id +
                // field name, and their values come only from DefaultValue.
                lsb.AppendLine("<tr style='height: 36px;'>");
                lsb.AppendLine("<td>" + dr["FieldName"].ToString() + "</td>");

                //check datatype
                switch (dr["FieldType"].ToString())
                {
                    case "combobox":
                        lsb.AppendLine("<td>");
                        lsb.AppendLine("<select onchange='librarydownloadchangeparameter(event)' name='softwareparameter" + dr["parameterid"].ToString() + dr["FieldName"].ToString() + "' class='chosen' style='width: 100%;'>");
                        lsb.AppendLine("<option value=''></option>");
                        string[] lsParts3 = dr["Pattern"].ToString().Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsParts3.Length; i++)
                        {
                            string lsKey = lsParts3[i];
                            // Only the displayed and submitted key gets the "&bsol;" entity; the
                            // preselection compares the raw key with the raw DefaultValue.
                            string lsKeyM = lsKey.Replace("\\", "&bsol;");
                            string lsSel = "";
                            if (lsKey == dr["DefaultValue"].ToString()) { lsSel = " selected "; }

                            lsb.AppendLine("<option value='" + encodehtmlvalue(lsKeyM) + "' " + lsSel + ">" + encodehtmlvalue(lsKeyM) + "</option>");
                        }
                        lsb.AppendLine("</select>");
                        lsb.AppendLine("</td>");
                        break;

                    case "binary":
                    case "binaryraw":
                        // binaryraw rows send "parameterraw" as the upload source, and binary rows
                        // send "parameter".
                        string lsTblSource = "parameter";
                        if (dr["fieldtype"].ToString() == "binaryraw") { lsTblSource = "parameterraw"; }
                        string lsDefP = dr["DefaultValue"].ToString().Replace("\\", "&bsol;");
                        lsb.AppendLine("<td><table style='width: 100%'><tr><td style='width: 90%;'>");
                        try
                        {
                            // Lists the names of files already uploaded to this software's
                            // parameter folder for the client; a missing folder throws, and the
                            // catch leaves the cell empty.
                            string[] lsFiles = System.IO.Directory.GetFiles(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\parameter\\" + lsSoftwareId, "*.*");
                            for (int i = 0; i < lsFiles.Length; i++)
                            {
                                string lsFile = lsFiles[i];
                                lsb.AppendLine(System.IO.Path.GetFileName(lsFile));
                            }
                        }
                        catch { }
                        lsb.AppendLine("</td><td>");
                        lsb.AppendLine("<div class='divButton'><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;' /></div>");
                        lsb.AppendLine("</td><td>");
                        // The upload dialog receives the client id, the software id under the key
                        // "orderid", the source and the field name; the button label is translated
                        // through ldtUserText.
                        lsb.AppendLine(csString.PrepareForJson("<div class='divButtonMedium' onclick='jsonuploadparameterdialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsSoftwareId + "\\\",\\\"source\\\":\\\"" + lsTblSource + "\\\",\\\"filename\\\":\\\"" + dr["fieldname"].ToString() + "\\\",\\\"extensions\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"uploadFileDialog\",true)' >" + clsString.TranslateItem("upload", "global", lsLanguage, ref ldtUserText) + "</div>"));
                        lsb.AppendLine("</td></tr></table></td>");
                        break;


                    default:

                        // Backslashes in the default become the "&bsol;" entity before attribute
                        // encoding, as in the guideline rows.
                        string lsDef = dr["DefaultValue"].ToString().Replace("\\", "&bsol;");
                        lsb.AppendLine("<td><input onchange='librarydownloadchangeparameter(event)' name='softwareparameter" + dr["parameterid"].ToString() + dr["FieldName"].ToString() + "' value='" + encodehtmlvalue(lsDef) + "' class='choseninput' style='width: 100%;'></td>");
                        break;
                }

                
                lsb.AppendLine("<td style='width: 36px;' >");
                // Adds the info icon only when the parameter has a description.
                if (dr["Description"].ToString() != "")
                {
                    lsb.AppendLine(csString.PrepareForJson("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + dr["description"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>"));
                }
                lsb.AppendLine("<td></tr>");
            }



            // Replaces the caller's string with its HTML-encoded form; it is logged below but not
            // added to the table.
            lsParameters = clsString.EncodeAsHTML(lsParameters, false);



            csString = null;

            writeToLogFile("final parameters: " + lsParameters, ClueLogLevel._2_INFO);


            // Closes the outer table opened before the two loops and returns the assembled markup.
            lsb.AppendLine("</table>");
            return lsb.ToString();



        }


	}
}

/*
 * Turns a dynamic package response into a table of string columns, with one row per entry under
 * the "packages" member of the response's data, then adds security details from an optional
 * cve.xml file. The steps run in a fixed order: build the schema, fill the rows, log the collected
 * software ids, load the XML, add three shelper columns, then copy the best matching XML row into
 * each package row. Parse failures along the way are swallowed, so the caller may get an empty or
 * partly filled table instead of an exception.
 */
using System;
using WelraNex;
namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// load applibrary data
        /// </summary>
        public static System.Data.DataTable appLibraryImportGetDataFromExternal(object response, string lsPackageServer, string lsUserId, string lsClientId, string lsShopClientId, string lsLicenseShop, string lsMapPath)
        {
            writeToLogFile("applibraryimportgetdata", ClueLogLevel._2_INFO);
            // The schema is fixed. If a package item has a property with no matching column, the
            // row indexer throws, the inner catch swallows it, and that field is dropped.
            System.Data.DataTable dt_externsoftware = new System.Data.DataTable();
            dt_externsoftware.Columns.Add("softwareid", typeof(string));
            dt_externsoftware.Columns.Add("packageid", typeof(string));
            dt_externsoftware.Columns.Add("releaseid", typeof(string));
            dt_externsoftware.Columns.Add("deployid", typeof(string));
            dt_externsoftware.Columns.Add("shopid", typeof(string));
            dt_externsoftware.Columns.Add("releasename", typeof(string));
            dt_externsoftware.Columns.Add("released", typeof(string));
            dt_externsoftware.Columns.Add("packagetypeid", typeof(string));
            dt_externsoftware.Columns.Add("softwarename", typeof(string));
            dt_externsoftware.Columns.Add("creationtime", typeof(string));
            dt_externsoftware.Columns.Add("available", typeof(string));
            dt_externsoftware.Columns.Add("free", typeof(string));
            dt_externsoftware.Columns.Add("format", typeof(string));
            dt_externsoftware.Columns.Add("image", typeof(string));
            dt_externsoftware.Columns.Add("multi", typeof(string));
            dt_externsoftware.Columns.Add("manufacturer", typeof(string));
            dt_externsoftware.Columns.Add("product", typeof(string));
            dt_externsoftware.Columns.Add("version", typeof(string));
            dt_externsoftware.Columns.Add("displayname", typeof(string));
            dt_externsoftware.Columns.Add("descriptionde", typeof(string));
            dt_externsoftware.Columns.Add("descriptionen", typeof(string));
            dt_externsoftware.Columns.Add("descriptionfr", typeof(string));
            dt_externsoftware.Columns.Add("descriptionit", typeof(string));
            dt_externsoftware.Columns.Add("descriptiones", typeof(string));
            dt_externsoftware.Columns.Add("license", typeof(string));
            dt_externsoftware.Columns.Add("tags", typeof(string));
            dt_externsoftware.Columns.Add("releasesperyear", typeof(string));
            dt_externsoftware.Columns.Add("msstoreid", typeof(string));

            try
            {
                // The response is read dynamically, so its data member must enumerate name/value
                // pairs. A failure here stops the import but keeps the rows already added.
                foreach (dynamic data in ((dynamic)response).data)
                {
                    // Only the "packages" member becomes rows; other members of data are ignored.
                    if ((data.Name).ToString() == "packages")
                    {
                        foreach (dynamic item in data.Value)
                        {
                            System.Data.DataRow dtr = dt_externsoftware.NewRow();
                            foreach (dynamic i in item)
                            {
                                string name = i.Name.ToString() as string;
                                if (name != null && name == "creationtime")
                                {
                                    // The creation time is parsed with the current culture and
                                    // rewritten in a sortable form with no time zone. A value that
                                    // cannot be parsed is stored as an empty string, and the rest
                                    // of the row is kept.
                                    string new_datetime = "";
                                    try
                                    {
                                        new_datetime = Convert.ToDateTime(i.Value.ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                    }
                                    catch { }
                                    dtr[(Convert.ToString(i.Name))] = new_datetime;
                                }
                                else
                                {
                                    try
                                    {
                                        dtr[(Convert.ToString(i.Name))] = i.Value.ToString();
                                    }
                                    catch { }
                                }
                            }
                            dt_externsoftware.Rows.Add(dtr);
                        }
                    }
                }
            }
            catch { }

            // log
            string lsLog = "";
            // Builds a list of ids separated by semicolons. For example, rows with ids a and b
            // give "a;b;", which the next step trims to "a;b". An empty table gives an empty
            // string.
            foreach (System.Data.DataRow dr in dt_externsoftware.Rows)
            {
                lsLog += dr["softwareid"].ToString() + ";";
            }
            if (lsLog.EndsWith(";"))
            {
                lsLog = lsLog.Substring(0, lsLog.Length - 1);
            }
            writeToLogFile(lsLog, ClueLogLevel._2_INFO);

            // safety helper
            System.Data.DataTable dt_shelper = new System.Data.DataTable();
            // The path is joined with a backslash, so lsMapPath is expected without a trailing
            // separator. Only the first table of the XML is used. If the read fails, dt_shelper
            // stays empty and rows get no shelper values.
            if (System.IO.File.Exists(lsMapPath + "\\content\\cve.xml"))
            {
                try
                {
                    System.Data.DataSet ds_shelper = new System.Data.DataSet();
                    ds_shelper.ReadXml(lsMapPath + "\\content\\cve.xml");
                    dt_shelper = ds_shelper.Tables[0].Copy();
                }
                catch { }
            }

            // Each Add is wrapped separately, so a failure on one column does not skip the others.
            try
            {
                dt_externsoftware.Columns.Add("shelper_urgent", typeof(string));
            }
            catch { }
            try
            {
                dt_externsoftware.Columns.Add("shelper_rating", typeof(string));
            }
            catch { }
            try
            {
                dt_externsoftware.Columns.Add("shelper_cve", typeof(string));
            }
            catch { }
            foreach (System.Data.DataRow dr in dt_externsoftware.Rows)
            {
                if (dt_shelper.Rows.Count > 0)
                {
                    // Single quotes are doubled to fit DataTable.Select filter syntax, so O'Neil
                    // becomes 'O''Neil'. The matches are sorted by maxversioncalc descending, and
                    // the break keeps only the first one. The XML table must contain softwareid,
                    // maxversioncalc, maxversion, impactworst and cveworst.
                    System.Data.DataRow[] drs = dt_shelper.Select("softwareid='" + dr["softwareid"].ToString().Replace("'", "''") + "'", "maxversioncalc desc");
                    foreach (System.Data.DataRow drs1 in drs)
                    {
                        dr["shelper_urgent"] = drs1["maxversion"].ToString();
                        dr["shelper_rating"] = drs1["impactworst"].ToString();
                        dr["shelper_cve"] = drs1["cveworst"].ToString();
                        break;
                    }
                }
            }

            // Rows without a matching XML entry keep DBNull in the three shelper columns.
            return dt_externsoftware;
        }
    }
}

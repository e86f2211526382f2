/*
 * Lists the software cached as installed on one computer in the twenty-column layout of the Intune
 * quality check table. One joined query reads the cached rows together with the linked library
 * product, manufacturer, version and release names. The loop keeps one row per uninstall key and
 * overlays the library names where an entry is linked to a product. The session reads under READ
 * UNCOMMITTED and is set back to READ COMMITTED before the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns the software the traces found installed on one computer (trc_cached_InstalledSoftware),
        /// without system components, drivers and updates, one row per uninstall key, sorted by name.
        /// Value is "manual" when the entry is linked to a known product of the library and
        /// "unmanaged" otherwise (as in GetNGTracesSoftwareForPC). The columns match the table that
        /// qualityCheckGetDataSoftware builds from Intune, so both render with the same HTML.
        /// </summary>
        public DataTable GetTracesSoftwareForPC(string lsComputerId, string lsConnectionString, string lsServerMapPath, string lsServerAppPath)
        {
            clsDB dbase = new clsDB("");
            dbase.ConnectionString = lsConnectionString;
            // A timeout of 1800 seconds allows for large cache tables.
            dbase.TimeOut = 1800;
            dbase.Connected = true;
            // Dirty reads keep the report from waiting on writers' locks; the level stays on the
            // session until it is reset at the end.
            dbase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable ldt = new DataTable();
            ldt.Columns.Add("Name", typeof(string));
            ldt.Columns.Add("Value", typeof(string));
            ldt.Columns.Add("ColorName", typeof(string));
            ldt.Columns.Add("sPlatform", typeof(string));
            ldt.Columns.Add("Count", typeof(int));
            ldt.Columns.Add("shelper_image", typeof(string));
            ldt.Columns.Add("softwareid", typeof(string));
            ldt.Columns.Add("packageid", typeof(string));
            ldt.Columns.Add("packagetypeid", typeof(string));
            ldt.Columns.Add("releaseid", typeof(string));
            ldt.Columns.Add("deployid", typeof(string));
            ldt.Columns.Add("manualpackagetype", typeof(string));
            ldt.Columns.Add("uninstallstring", typeof(string));
            ldt.Columns.Add("uninstallkey", typeof(string));
            ldt.Columns.Add("displayname", typeof(string));
            ldt.Columns.Add("tableid", typeof(string));
            ldt.Columns.Add("ReleaseName", typeof(string));
            ldt.Columns.Add("ManufacturerTitle", typeof(string));
            ldt.Columns.Add("Product", typeof(string));
            ldt.Columns.Add("Version", typeof(string));

            // The LEFT OUTER JOINs keep unlinked entries, whose original* columns come back as
            // DBNull; ToString turns DBNull into "", which the check further down treats as
            // unmanaged.
            string lsSQL = "SELECT trc_cached_InstalledSoftware.*, pe_Software.Product [originalproduct], pe_Manufacturer.ManufacturerTitle [originalmanufacturer], pe_Software.[Version] [originalversion], pe_Release.ReleaseName [originalreleasename] ";
            lsSQL += "FROM [trc_cached_InstalledSoftware] ";
            lsSQL += "LEFT OUTER JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[trc_cached_InstalledSoftware].[SoftwareId] ";
            lsSQL += "LEFT OUTER JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
            lsSQL += "LEFT OUTER JOIN [pe_Release] ON [pe_Release].[ReleaseId]=[trc_cached_InstalledSoftware].[ReleaseId] ";
            // Rows come sorted by the cached product name, so that order decides which row of a
            // duplicated uninstall key is kept and the order of the result.
            lsSQL += "WHERE [SystemComponent]=0 AND [DriverOrUpdate]=0 AND [trc_cached_InstalledSoftware].[ComputerId]=@computerid ORDER BY [trc_cached_InstalledSoftware].[Product] ASC";
            Dictionary<string, string> loParams = new Dictionary<string, string>();
            // A null computer id is sent as an empty string parameter.
            loParams.Add("@computerid", lsComputerId ?? "");
            DataTable ldtOriginal = dbase.GetSecureDataTable(lsSQL, loParams, true);

            foreach (DataRow ldr in ldtOriginal.Rows)
            {
                // Only the first row of each uninstall key is kept; later rows with the same key
                // are skipped.
                if (ldt.Select("uninstallkey='" + ldr["UninstallKey"].ToString().Replace("'", "''") + "'").Length > 0)
                {
                    continue;
                }
                DataRow dr = ldt.NewRow();
                // The cached parts are joined with spaces and trimmed, e.g. an empty manufacturer
                // with "Tool" and "1.0" gives "Tool 1.0".
                dr["Name"] = (ldr["Manufacturer"].ToString() + " " + ldr["Product"].ToString() + " " + ldr["DisplayVersion"].ToString()).Trim();
                dr["Value"] = "unmanaged";
                dr["ColorName"] = "White";
                dr["Count"] = 1;
                // Every row starts with the same package type icon, White colour, Count 1 and
                // "unmanaged"; linked entries are changed below.
                dr["shelper_image"] = "<img src=\"" + lsServerAppPath + "/Content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg\" style=\"width: 22px; height: 22px;\" />";
                dr["softwareid"] = ldr["SoftwareId"].ToString();
                dr["packageid"] = ldr["PackageId"].ToString();
                dr["releaseid"] = ldr["ReleaseId"].ToString();
                dr["deployid"] = ldr["DeployId"].ToString();
                dr["packagetypeid"] = ldr["PackageTypeID"].ToString();
                dr["manualpackagetype"] = ldr["PackageType"].ToString();
                dr["uninstallstring"] = ldr["UninstallString"].ToString();
                dr["uninstallkey"] = ldr["UninstallKey"].ToString();
                // displayname comes from the cached row's own Value column, not from the result's
                // Value.
                dr["displayname"] = ldr["Value"].ToString();
                dr["tableid"] = ldr["table_id"].ToString();
                dr["ManufacturerTitle"] = ldr["Manufacturer"].ToString();
                dr["Product"] = ldr["Product"].ToString();
                dr["Version"] = ldr["DisplayVersion"].ToString();
                dr["ReleaseName"] = "";
                // For a linked entry the library names replace the cached ones, ReleaseName comes
                // from the release join, and this Name is not trimmed.
                if (ldr["originalproduct"].ToString() != "")
                {
                    dr["Name"] = ldr["originalmanufacturer"].ToString() + " " + ldr["originalproduct"].ToString() + " " + ldr["originalversion"].ToString();
                    dr["ManufacturerTitle"] = ldr["originalmanufacturer"].ToString();
                    dr["Product"] = ldr["originalproduct"].ToString();
                    dr["Version"] = ldr["originalversion"].ToString();
                    dr["ReleaseName"] = ldr["originalreleasename"].ToString();
                    dr["Value"] = "manual";
                }
                ldt.Rows.Add(dr);
            }

            // Restores the default level on the session before the connection is released.
            dbase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            dbase.Connected = false;
            dbase = null;

            return ldt;
        }
    }
}

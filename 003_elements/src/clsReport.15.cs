/*
 * Builds two per-computer software lists as DataTables for display. Each method opens its own
 * clsDB connection from the passed connection string and switches the session to READ UNCOMMITTED.
 * It then reads the computer row joined to its schedule and profile, and runs a software query for
 * that computer. GetTracesSoftwareUsageForPC takes the client id from the computer row and labels
 * each client software entry named in a caller-supplied id string with install and 90-day usage
 * text, a color, an HTML icon tag and a license title, keeping one row per software id.
 * GetNGTracesSoftwareForPC lists the computer's cached installed software, marks each entry
 * "unmanaged" or "manual", and returns it sorted by name.
 */
using System;
using System.Linq;
using System.Data;
using WelraNex;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// The client id comes from the computer query. If that query returns no row, lclientid
        /// stays empty and the software query is filtered on that empty value.
        /// </summary>
        public DataTable GetTracesSoftwareUsageForPC(string lsComputerId, string lsConnectionString, string lsServerMapPath, string lsServerAppPath, string lsInstalledSoftwareIDs)
        {
            clsDB dbase = new clsDB("");
            dbase.ConnectionString = lsConnectionString;
            dbase.TimeOut = 1800;
            dbase.Connected = true;
            clsString lsrv = new clsString();
            string lsSQL;
            DataTable ldt;
            string image;
            string lclientid = "";
            DataTable ldtl;
            // Doubles single quotes so the id can sit inside quoted SQL literals below; a null id
            // becomes empty.
            string lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");

            // Applies to every read up to the software query; READ COMMITTED is set again right
            // after it.
            dbase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Loaded once, so each software row can look up its license title in memory with
            // DataTable.Select instead of running one query per row.
            ldtl = dbase.GetDataTable("select * from pe_license_content join pe_license on pe_license_content.license_id=pe_license.license_id join pe_licensetype on pe_licensetype.licensetype_id=pe_license.licensetype_id", true);

            lsSQL = "SELECT *, ";
            // hasTouch is the Id of the first driver row of the given class that none of the
            // DeviceId patterns exclude, or null when there is none. isWorkStation counts the
            // matching WMI rows for the computer.
            lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsSQL += "FROM trc_Computer ";
            lsSQL += "JOIN [pe_Schedule] ON [trc_computer].[id]=[pe_Schedule].[host_id] JOIN [pe_profile] ON [pe_profile].[profile_id]=[pe_schedule].[profile_id] ";
            lsSQL += "WHERE [trc_computer].[id]='" + lsComputerIdSql + "'";
            ldt = dbase.GetDataTable(lsSQL, true);
            // Only the first returned row is read.
            if (ldt.Rows.Count > 0)
            {
                string profileId = ldt.Rows[0]["profile_id"].ToString();
                lclientid = ldt.Rows[0]["clientid"].ToString();
                // Any failure in GetImageForPC, or a missing column, is swallowed so it cannot
                // stop the method.
                try
                {
                    image = lsrv.GetImageForPC(ldt.Rows[0]["HasBattery"].ToString(), ldt.Rows[0]["PCManufacturer"].ToString(), ldt.Rows[0]["Model"].ToString(), ldt.Rows[0]["OperatingSystem"].ToString(), ldt.Rows[0]["hastouch"].ToString(), ldt.Rows[0]["isworkstation"].ToString());
                }
                catch
                {
                }
            }

            lsSQL = "";
            lsSQL = "select [ManufacturerTitle] + ' ' + [Product] + ' ' + [Version] [Name], [softwareid], ";
            // StatusInstalled is the Status of the run record with the latest EndDate. StatusUsed
            // sums whole-hour DATEDIFF values of Status 2 runs that ended in the last 90 days, and
            // is null when there are none.
            lsSQL += "(select top(1) Status from trc_rawRunningProgram where trc_rawRunningProgram.RunningProgramOrServiceId=pe_Software.SoftwareID and trc_rawRunningProgram.ComputerId='" + lsComputerIdSql + "' order by EndDate desc) StatusInstalled, ";
            lsSQL += "(select sum(DATEDIFF(hour, startdate, enddate)) from trc_rawRunningProgram where trc_rawRunningProgram.RunningProgramOrServiceId=pe_Software.SoftwareID and trc_rawRunningProgram.ComputerId='" + lsComputerIdSql + "' and Status=2 and EndDate>dateadd(day,-90,GETDATE())) StatusUsed ";
            lsSQL += " from pe_Software join cus_trc_RunningProgramOrService on cus_trc_RunningProgramOrService.Id=pe_Software.SoftwareID join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsSQL += " where pe_software.client_id='" + lclientid.Replace("'", "''") + "'";
            DataTable ldtOriginal = dbase.GetDataTable(lsSQL, true);
            dbase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            // These columns are filled only for rows matched below; the other rows keep DBNull.
            ldtOriginal.Columns.Add("shelper_image", typeof(string));
            ldtOriginal.Columns.Add("Value", typeof(string));
            ldtOriginal.Columns.Add("ColorName", typeof(string));
            ldtOriginal.Columns.Add("Licensetype_id", typeof(System.Guid));
            ldtOriginal.Columns.Add("sLicenseTitle", typeof(string));

            DataTable helperPackages = dbase.GetDataTable("select * from pe_package join pe_release on pe_release.packageid=pe_package.packageid", true);

            foreach (DataRow lrows in ldtOriginal.Rows)
            {
                // Case-insensitive substring test against the whole id string, not an exact
                // comparison of ids.
                if (lsInstalledSoftwareIDs.ToLower().Contains(lrows["softwareid"].ToString().ToLower()))
                {
                    lrows["ColorName"] = "White";
                    lrows["Value"] = "not installed";
                    if (lrows["StatusInstalled"].ToString() == "1" || lrows["StatusInstalled"].ToString() == "2")
                    {
                        lrows["Value"] = "installed";
                    }

                    long used = 0;
                    try
                    {
                        // A null StatusUsed gives "", which makes Convert throw. The catch then
                        // leaves used at 0.
                        used = Convert.ToInt64(lrows["StatusUsed"].ToString());
                    }
                    catch
                    {
                    }

                    if (used > 0)
                    {
                        // Example: 1500 hours gives 1500/24 = 62 by integer division, so "used for
                        // 62 days…". Values up to 1000 are shown in hours.
                        if (used > 1000)
                        {
                            lrows["Value"] = "used for " + (Convert.ToInt64(used / 24L)).ToString() + " days in 90 days)";
                        }
                        else
                        {
                            lrows["Value"] = "used for " + used.ToString() + " hours in 90 days)";
                        }
                    }
                    else
                    {
                        // Pink marks only installed software with no usage hours; software with
                        // usage keeps White.
                        if (lrows["Value"].ToString() == "installed")
                        {
                            lrows["Value"] = "installed but never used";
                            lrows["ColorName"] = "Pink";
                        }
                    }

                    lrows["shelper_image"] = @"";
                    // The first package row sets a generic icon from its package type. Any package
                    // whose release icon file exists then overrides it, so the last such release
                    // wins.
                    foreach (DataRow lpackage in helperPackages.Select("softwareid='" + lrows["softwareid"].ToString() + "'"))
                    {
                        if (lrows["shelper_image"].ToString() == "")
                        {
                            lrows["shelper_image"] = "<img src=\"" + lsServerAppPath + "/Content/images/packagetype" + lpackage["packagetypeid"].ToString() + "_16.png\" style=\"width: 16px; height: 16px;\" border=\"0\" />";
                        }
                        // The existence check uses the server's physical path, while the tag uses
                        // the application URL path.
                        if (System.IO.File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lclientid + "\\pesetup\\packages\\" + lpackage["releaseid"].ToString() + "_16.png"))
                        {
                            lrows["shelper_image"] = "<img src=\"" + lsServerAppPath + "/FentatiaData/clients/" + lclientid + "/pesetup/packages/" + lpackage["releaseid"].ToString() + "_16.png\" style=\"width: 16px; height: 16px;\" border=\"0\" />";
                        }
                    }
                    lrows["sLicenseTitle"] = "Unknown";
                    try
                    {
                        // Select returns an empty array when no license matches, so [0] throws.
                        // The catch logs at info level and the title stays "Unknown".
                        lrows["sLicenseTitle"] = ldtl.Select("software_id='" + lrows["softwareid"].ToString() + "'")[0]["sLicenseTitle"].ToString();
                    }
                    catch (Exception lex)
                    {
                        ClueLog.log("usage: software_id='" + lrows["softwareid"].ToString() + "'" + lex.Message, ClueLogLevel._2_INFO, "", "", false);
                    }
                }
            }
            // Clone copies only the schema, so the result starts empty with the same columns.
            DataTable ldtresult = ldtOriginal.Clone();
            // Keeps rows whose Value is not "not installed", ordered by StatusInstalled and then
            // name. The check below copies only the first row seen for each softwareid.
            foreach (DataRow lrows in ldtOriginal.Select("value<>'not installed'", "StatusInstalled asc, [name] asc"))
            {
                if (ldtresult.Select("softwareid='" + lrows["softwareid"].ToString() + "'").Length == 0)
                {
                    DataRow dr = ldtresult.NewRow();
                    foreach (DataColumn dc in ldtresult.Columns)
                    {
                        dr[dc.ColumnName] = lrows[dc.ColumnName];
                    }
                    ldtresult.Rows.Add(dr);
                }
            }

            lsrv = null;
            // Closes the connection opened at the start; the method opens a new one on every call.
            dbase.Connected = false;
            dbase = null;

            return ldtresult;
        }

        /// <summary>
        /// The result contains one row per software id, skipping system components, drivers or
        /// updates, and one package type, with rows sorted by name.
        /// </summary>
        public DataTable GetNGTracesSoftwareForPC(string lsComputerId, string lsConnectionString, string lsServerMapPath, string lsServerAppPath)
        {
            clsDB dbase = new clsDB("");
            dbase.ConnectionString = lsConnectionString;
            dbase.TimeOut = 1800;
            dbase.Connected = true;
            dbase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            clsString lsrv = new clsString();
            string lsSQL;
            DataTable ldtc;
            string image;
            string lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");

            lsSQL = "SELECT *, ";
            lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsSQL += "FROM trc_Computer ";
            lsSQL += "JOIN [pe_Schedule] ON [trc_computer].[id]=[pe_Schedule].[host_id] JOIN [pe_profile] ON [pe_profile].[profile_id]=[pe_schedule].[profile_id] ";
            lsSQL += "WHERE [trc_computer].[id]='" + lsComputerIdSql + "'";
            ldtc = dbase.GetDataTable(lsSQL, true);
            if (ldtc.Rows.Count > 0)
            {
                string profileId = ldtc.Rows[0]["profile_id"].ToString();
                string clientid = ldtc.Rows[0]["clientid"].ToString();
                try
                {
                    image = lsrv.GetImageForPC(ldtc.Rows[0]["HasBattery"].ToString(), ldtc.Rows[0]["PCManufacturer"].ToString(), ldtc.Rows[0]["PCModel"].ToString(), ldtc.Rows[0]["OperatingSystem"].ToString(), ldtc.Rows[0]["hastouch"].ToString(), ldtc.Rows[0]["isworkstation"].ToString());
                }
                catch
                {
                }
            }

            // A fixed schema is built here instead of returning the query's columns, so only the
            // fields set below carry data.
            DataTable ldt = new DataTable();
            ldt.Columns.Add("Name", typeof(string));
            ldt.Columns.Add("Value", typeof(string));
            ldt.Columns.Add("ColorName", typeof(string));
            ldt.Columns.Add("sPlatform", typeof(string));
            ldt.Columns.Add("Count", typeof(int));
            ldt.Columns.Add("shelper_image", typeof(string));
            ldt.Columns.Add("softwareid", typeof(System.Guid));
            ldt.Columns.Add("packageid", typeof(System.Guid));
            ldt.Columns.Add("verdict", typeof(string));

            lsSQL = "";
            lsSQL += "SELECT trc_cached_InstalledSoftware.*, pe_Software.Product [originalproduct], pe_Manufacturer.ManufacturerTitle, pe_Software.[Version] [originalversion], pe_Inquiry_Initial.verdict ";
            lsSQL += "FROM [trc_cached_InstalledSoftware] ";
            lsSQL += "LEFT OUTER JOIN [pe_Software] on [pe_Software].[SoftwareId]=[trc_cached_installedSoftware].[softwareid] ";
            lsSQL += "LEFT OUTER JOIN [pe_Package] on [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] ";
            lsSQL += "LEFT OUTER JOIN [pe_Manufacturer] on [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
            lsSQL += "LEFT OUTER JOIN [pe_Inquiry_Initial] on [pe_Inquiry_Initial].[Softwareid]=[trc_cached_installedsoftware].[softwareid] ";
            // The left joins keep software that has no catalog, package, manufacturer or inquiry
            // entry. The PackageTypeID IS NULL branch stops the package-type filter from dropping
            // rows without a package. Because the joins can repeat a software id, duplicates are
            // removed below.
            lsSQL += "WHERE [SystemComponent]=0 AND [DriverOrUpdate]=0 AND (pe_Package.PackageTypeID IS NULL OR pe_Package.PackageTypeID<>'6F3DC853-213A-4730-83EC-42267E234AE3') AND [ComputerId]='" + lsComputerIdSql + "' ";
            DataTable ldtoriginal = dbase.GetDataTable(lsSQL, true);
            foreach (DataRow ldr in ldtoriginal.Rows)
            {
                DataRow dr = ldt.NewRow();
                // Default name from the installed-software record. It is replaced when a catalog
                // product exists.
                dr["Name"] = ldr["Manufacturer"].ToString() + " " + ldr["Product"].ToString() + " " + ldr["DisplayVersion"].ToString();
                dr["Value"] = "unmanaged";
                try
                {
                    // The string is converted into the Guid column. A value that cannot be
                    // converted throws, is swallowed, and the column stays null.
                    dr["softwareid"] = ldr["softwareid"].ToString();
                }
                catch
                {
                }
                // A match in pe_Software switches the row from "unmanaged" to "manual" and uses
                // the catalog manufacturer, product and version for the name.
                if (ldr["originalproduct"].ToString() != "")
                {
                    dr["Name"] = ldr["ManufacturerTitle"].ToString() + " " + ldr["originalproduct"].ToString() + " " + ldr["originalversion"].ToString();
                    dr["Value"] = "manual";
                }
                dr["verdict"] = "";
                try
                {
                    dr["verdict"] = ldr["verdict"].ToString();
                }
                catch
                {
                }

                // Only the first row for each softwareid is kept; later join duplicates are
                // dropped.
                if (ldt.Select("softwareid='" + ldr["softwareid"].ToString() + "'").Length == 0)
                {
                    ldt.Rows.Add(dr);
                }
            }

            // Copying rows in the order of a sorted Select makes the table's physical row order
            // alphabetical by name, since the table itself keeps insertion order.
            DataTable ldtEx = ldt.Clone();
            // An empty filter returns all rows, and the second argument only sorts them.
            foreach (DataRow lrow in ldt.Select("", "name asc"))
            {
                DataRow dr2 = ldtEx.NewRow();
                foreach (DataColumn dc2 in ldtEx.Columns)
                {
                    dr2[dc2.ColumnName] = lrow[dc2.ColumnName];
                }
                ldtEx.Rows.Add(dr2);
            }

            dbase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Closes this method's own connection before returning the sorted copy.
            dbase.Connected = false;
            dbase = null;

            return ldtEx;
        }//GetNGTracesSoftwareForPC

    }
}

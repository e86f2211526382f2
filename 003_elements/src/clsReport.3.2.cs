/*
 * Lists devices found by the class's IP scan, narrowed to one category per method (routers, NAS,
 * phones, printers, virtual machines, computers, or unclassified) and optionally to one
 * manufacturer. Each method calls GetTracesIPScan afresh, so every call re-runs the scan. Each
 * method makes sure the shelper_Login and Description columns exist, then copies the matching rows
 * into a new table of the same schema, ordered by manufacturer then product. Most of the methods
 * replace an empty name with the device's ipv4 address.
 */
using System;
using System.Data;
using System.Linq;

namespace elements
{
    public partial class clsReport
    {

        public System.Data.DataTable GetTracesUnmanagedRouterByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedRouterByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);
            WelraNex.ClueLog.log("lsManufacturer:" + lsManufacturer, WelraNex.ClueLogLevel._2_INFO, "", "", false);

            // Its result must carry the shelper_type, shelper_manufacturer, shelper_product,
            // shelper_image, name and ipv4 columns that the filters and copies below read.
            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath,lsServerMapPath,lsClientId);

            // Columns.Add throws if the column already exists. Swallowing the exception makes the
            // step idempotent, so the table always ends up with a string column of this name.
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }

            // The table is cloned after the columns are added, so the returned schema includes
            // them.
            DataTable dtReturn = dtHelper.Clone();
            String Filter = "shelper_type='router'";
            // An empty manufacturer means no manufacturer filter. A null one is not equal to "",
            // so it adds a filter for an empty manufacturer.
            if (lsManufacturer != "")
            {
                Filter += " AND shelper_manufacturer='" + lsManufacturer + "'";
            }
            // DataTable.Select applies the filter expression and returns the rows already sorted,
            // so the output keeps this order.
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                // The copy is per row. An exception drops only that row, and the others are still
                // returned.
                try
                {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                {
                }
            }
            return dtReturn;
        }

        public System.Data.DataTable GetTracesUnmanagedNASByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedNASByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath, lsServerMapPath, lsClientId);
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }


            DataTable dtReturn = dtHelper.Clone();
            // The type must equal 'nas' exactly, unlike the suffix match used for phones.
            String Filter = "shelper_type='nas'";
            if (lsManufacturer != "")
            {
                Filter += " AND shelper_manufacturer='" + lsManufacturer + "'";
            }
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                try {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    if (leReturnRow["name"].ToString() == "")
                    {
                        leReturnRow["name"] = leRow["ipv4"].ToString();
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                { }
            }
            return dtReturn;
        }

        public System.Data.DataTable GetTracesUnmanagedPhoneByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedPhoneByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath, lsServerMapPath, lsClientId);
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }

            DataTable dtReturn = dtHelper.Clone();
            // The LIKE pattern matches every shelper_type ending in "phone", including plain
            // "phone".
            String Filter = "shelper_type like '%phone'";
            if (lsManufacturer != "")
            {
                Filter += " AND shelper_manufacturer='" + lsManufacturer + "'";
            }
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                try
                {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    // An empty name falls back to the ipv4 address, as in the NAS and printer
                    // lists.
                    if (leReturnRow["name"].ToString() == "")
                    {
                        leReturnRow["name"] = leRow["ipv4"].ToString();
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                { }
            }
            return dtReturn;
        }

        public System.Data.DataTable GetTracesUnmanagedPrinterByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedPrinterByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath, lsServerMapPath, lsClientId);
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }

            DataTable dtReturn = dtHelper.Clone();
            // Same filter shape as the other categories, with 'printer' as the exact type.
            String Filter = "shelper_type='printer'";
            if (lsManufacturer!="")
            {
                Filter += " AND shelper_manufacturer='" +lsManufacturer + "'";
            }
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                try
                {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    if (leReturnRow["name"].ToString() == "")
                    {
                        leReturnRow["name"] = leRow["ipv4"].ToString();
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                {}
            }
            return dtReturn;
        }

        public System.Data.DataTable GetTracesUnmanagedVirtualByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedVirtualByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath, lsServerMapPath, lsClientId);
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }

            DataTable dtReturn = dtHelper.Clone();
            // Rows keep their original name here even when it is empty, with no ipv4 fallback.
            String Filter = "shelper_type='virtual'";
            if (lsManufacturer != "")
            {
                Filter += " AND shelper_manufacturer='" + lsManufacturer + "'";
            }
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                try
                {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                { }
            }
            return dtReturn;
        }

        public System.Data.DataTable GetTracesUnmanagedComputerByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedComputerByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath, lsServerMapPath, lsClientId);
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }

            DataTable dtReturn = dtHelper.Clone();
            // The type must equal 'computer' exactly.
            String Filter = "shelper_type='computer'";
            if (lsManufacturer != "")
            {
                Filter += " AND shelper_manufacturer='" + lsManufacturer + "'";
            }
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                try
                {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    // An empty name is replaced by the ipv4 text so every listed computer has a
                    // label.
                    if (leReturnRow["name"].ToString() == "")
                    {
                        leReturnRow["name"] = leRow["ipv4"].ToString();
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                { }
            }
            return dtReturn;
        }

        public System.Data.DataTable GetTracesUnclassifiedByComputer(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId, String lsManufacturer)
        {
            WelraNex.ClueLog.log("GetTracesUnmanagedVirtualByComputer", WelraNex.ClueLogLevel._2_INFO, "", "", false);

            DataTable dtHelper = GetTracesIPScan(lsConnectionString, lsApplicationPath, lsServerMapPath, lsClientId);
            try
            {
                dtHelper.Columns.Add("shelper_Login");
            }
            catch
            {

            }
            try
            {
                dtHelper.Columns.Add("Description");
            }
            catch
            {

            }

            DataTable dtReturn = dtHelper.Clone();
            // This selects by image path rather than by type, so any row whose shelper_image
            // contains "unknown_16" is listed, whatever its shelper_type.
            String Filter = "shelper_image like '%unknown_16%'";
            if (lsManufacturer != "")
            {
                Filter += " AND shelper_manufacturer='" + lsManufacturer + "'";
            }
            foreach (DataRow leRow in dtHelper.Select(Filter, "shelper_manufacturer ASC, shelper_product ASC"))
            {
                try
                {
                    DataRow leReturnRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtHelper.Columns)
                    {
                        leReturnRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    // An empty name falls back to the ipv4 address, as in the other
                    // address-labelled lists.
                    if (leReturnRow["name"].ToString() == "")
                    {
                        leReturnRow["name"] = leRow["ipv4"].ToString();
                    }
                    dtReturn.Rows.Add(leReturnRow);
                }
                catch
                { }
            }
            return dtReturn;
        }
    }
}

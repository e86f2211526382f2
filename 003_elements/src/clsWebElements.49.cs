using System;
using System.IO;
using System.Net;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Net.Http;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.IO.Compression;
using OfficeOpenXml;
using System.Security.Policy;
#if PackageProvider
using System.Web.Http;
#endif


namespace elements
{
	public partial class clsWebElements
	{
        public static DataTable stagingsettingsGetDataSettings(string lsAllSettings, string lsClientId, string lsProfileId, string lsUserId, int liRole, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsUserIdSql = (lsUserId ?? "").Replace("'", "''");
            string lsProfileIdSql = (lsProfileId ?? "").Replace("'", "''");

            DataTable ldtPage = new DataTable();
            DataTable ldtMenu = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {
                try
                {
                    DataSet ldsMenu = new DataSet();
                    ldsMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    ldtMenu = ldsMenu.Tables[0].Copy();
                    ldtPage = ldsMenu.Tables[1].Copy();
                }
                catch
                {
                }
            }
            DataSet mdsPermission = new DataSet();
            if (File.Exists(lsMapPath + @"\content\permission.xml") == true)
            {
                try
                {
                    mdsPermission.ReadXml(lsMapPath + @"\content\permission.xml");
                }
                catch
                {
                }
            }

            clsDB my_cDB = new clsDB("");
            my_cDB.ConnectionString = lsConnectionString;
            my_cDB.TimeOut = 1800;
            my_cDB.Connected = true;
            my_cDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable ldtUser = my_cDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + lsUserIdSql + "'", true);
            DataTable ldtUserAD = my_cDB.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + lsUserIdSql + "'", true);
            DataTable ldtCode = my_cDB.GetDataTable("select * from ele_CodeDB", true);

            string lsViewing = "";
            string lsAdding = "";
            string lsEditing = "";
            string lsEditingOwn = "";
            string lsDeleting = "";
            string lsDeletingOwn = "";
            string lsExecuting = "";
            getRolesAndLicensesFromDB(lsClientId, lsUserId, ldtUser, ldtUserAD, ldtCode, mdsPermission, ref lsViewing, ref lsAdding, ref lsEditing, ref lsEditingOwn, ref lsDeleting, ref lsDeletingOwn, ref lsExecuting);


            DataTable ldtAllSettings = new DataTable();
            ldtAllSettings.Columns.Add("name", typeof(string));
            ldtAllSettings.Columns.Add("title", typeof(string));
            ldtAllSettings.Columns.Add("value", typeof(string));
            ldtAllSettings.Columns.Add("type", typeof(string));
            ldtAllSettings.Columns.Add("event", typeof(string));
            ldtAllSettings.Columns.Add("base", typeof(string));
            ldtAllSettings.Columns.Add("help", typeof(string));
            ldtAllSettings.Columns.Add("image", typeof(string));
            ldtAllSettings.Columns.Add("color", typeof(string));
            ldtAllSettings.Columns.Add("regex", typeof(string));
            ldtAllSettings.Columns.Add("needed", typeof(string));
            ldtAllSettings.Columns.Add("defaultvalue", typeof(string));
            ldtAllSettings.Columns.Add("contentitems", typeof(string));
            ldtAllSettings.Columns.Add("contentvalues", typeof(string));
            ldtAllSettings.Columns.Add("contentcolors", typeof(string));
            ldtAllSettings.Columns.Add("contentimages", typeof(string));

            DataTable ldtSPE = my_cDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientIdSql + "'", true);
            DataTable ldtClient = my_cDB.GetDataTable("SELECT * FROM cus_clients where client_id='" + lsClientIdSql + "'", true);
            DataTable ldtMeta = my_cDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + lsClientIdSql + "'", true);
            DataTable ldtConfiguration = my_cDB.GetDataTable("SELECT * FROM pe_Configuration WHERE profile_id='" + lsProfileIdSql + "'", true);
            DataTable ldtSE = my_cDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "'", true);
            DataTable ldtUserGeneral = my_cDB.GetDataTable("SELECT * FROM [cus_UserGeneral] WHERE [user_id]='" + lsUserIdSql + "'", true);

            string lsExcludeStatus = "";
            foreach (DataRow ldrFound in my_cDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [sName]='excludestatus' AND [client_id]='" + lsClientIdSql + "'", true).Rows)
            {
                lsExcludeStatus = ldrFound["sValue"].ToString();
            }
            string lsExcludeTicketStatus = "";
            foreach (DataRow ldrFound in my_cDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [sName]='excludeticketstatus' AND [client_id]='" + lsClientIdSql + "'", true).Rows)
            {
                lsExcludeTicketStatus = ldrFound["sValue"].ToString();
            }

            foreach (string lsThis in lsAllSettings.Split(Convert.ToChar("|")))
            {
                if (lsThis == "technical")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "heartbeattime";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("heartbeattitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("heartbeat", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "60000";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "60000";
                    ldr["contentitems"] = "30 sec|1 min|2 min|5 min";
                    ldr["contentvalues"] = "30000|60000|120000|300000";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "installationcachedays";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("installationcachedaystitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("installationcachedays", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "180";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "180";
                    ldr["contentitems"] = "no caching|1 day|7 days|30 days|60 days|90 days|180 days|forever";
                    ldr["contentvalues"] = "0|1|7|30|60|90|180|5000";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "p2pcachedays";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("p2pcachedaystitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("p2pcachedays", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "180";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "180";
                    ldr["contentitems"] = "no caching|1 day|7 days|30 days|60 days|90 days|180 days|forever";
                    ldr["contentvalues"] = "0|1|7|30|60|90|180|5000";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "bitlocker")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_bitlockernb";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("bitlockerfornotebookstitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("bitlockerfornotebooks", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentvalues"] = "true|false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "c5ad16ae-5704-483d-b669-f2abb5fd2378|833f2e30-9160-4963-9b67-b12ff901ca49";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_bitlockerdt";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("bitlockerfordesktopstitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("bitlockerfordesktops", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentvalues"] = "true|false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "c5ad16ae-5704-483d-b669-f2abb5fd2378|833f2e30-9160-4963-9b67-b12ff901ca49";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_bitlockerpassword";
                    ldr["type"] = "password";
                    ldr["title"] = clsString.TranslateItem("fallbackpasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("fallbackpassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_bitlockerprepare";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("bitlockerprepareonlytitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("bitlockerprepareonly", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentvalues"] = "true|false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "general")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "wakeonlandefaultsubnet";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("wakeonlansubnetmasktitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("wakeonlansubnetmask", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "255.255.255.0";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "255.255.255.0";
                    ldr["contentitems"] = "255.255.255.0|255.255.0.0|255.0.0.0";
                    ldr["contentvalues"] = "255.255.255.0|255.255.0.0|255.0.0.0";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "showerrorsinpackagestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("showerrorsinpackagestoretitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("showerrorsinpackagestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "showlicensesinpackagestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("showlicensesinpackagestoretitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("showlicensesinpackagestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "showosinpackagestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("showosinpackagestoretitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("showosinpackagestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "showdriversinpackagestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("showdriversinpackagestoretitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("showdriversinpackagestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "allowlongdevicenames";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("allowlongdevicenamestitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("allowlongdevicenames", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "allowdoubledevicenames";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("allowdoubledevicenamestitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("allowdoubledevicenames", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "hideswitchedoffmachines";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Hide switched off machines";
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "allowdonotdisturb";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Allow Do Not Disturb";
                    ldr["help"] = "Users are able to prevent installations";
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "960";
                    ldr["contentitems"] = "Disabled|1 hour|4 hours|8 hours";
                    ldr["contentvalues"] = "0|60|480|960";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "hideprofilepackages";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Hide profile packages";
                    ldr["help"] = "Hide profile packages";
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "hiderepairbuttons";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Hide repair buttons";
                    ldr["help"] = "Hide repair buttons";
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "components")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_firewall";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Firewall";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/firewall_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_windowsdefender";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Windows Defender";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/defender_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_remotedesktop";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Remote Desktop";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/rdp_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_uac";
                    ldr["type"] = "combobox";
                    ldr["title"] = "UAC (User Account Control)";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/uac_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_showextensions";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Explorer: Show extensions";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/folder_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_showhiddenfiles";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Explorer: Show hidden files";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/folder_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "unattendconfig_windowsactivation";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Windows Activation";
                    ldr["value"] = "false";
                    ldr["image"] = lsApplicationPath + "/content/images/windowsupdates_16.png";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "regional")
                {
                    DataRow ldr;

                    string lsValues = "";
                    string lsTitles = "";
                    foreach (DataRow ldrFound in my_cDB.GetDataTable("SELECT * FROM [pe_Language] ORDER BY [Description]", true).Rows)
                    {
                        lsValues += "|" + ldrFound["Description"].ToString();
                        int liNumber = Convert.ToInt32(ldrFound["CountryCode"].ToString().Trim());
                        string lsHex = liNumber.ToString("X");
                        if (lsHex.Length < 4)
                        {
                            lsHex = "0" + lsHex;
                        }
                        lsTitles += "|" + lsHex;
                    }
                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "keyboard";
                    ldr["type"] = "multiple";
                    ldr["title"] = clsString.TranslateItem("keyboardtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("keyboard", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "";
                    ldr["contentitems"] = lsValues;
                    ldr["contentvalues"] = lsTitles;
                    ldtAllSettings.Rows.Add(ldr);


                    lsValues = "";
                    lsTitles = "";
                    
                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "nation";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("nationtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("nation", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    lsValues = "";
                    lsTitles = "";
                    foreach (DataRow ldrFound in my_cDB.GetDataTable("SELECT * FROM [pe_CodeNation] ORDER BY [sDescription] ASC", true).Rows)
                    {
                        lsValues += "|" + ldrFound["sDescription"].ToString();
                        lsTitles += "|" + ldrFound["sNation"].ToString();
                    }
                    ldr["defaultvalue"] = "";
                    ldr["contentitems"] = lsValues;
                    ldr["contentvalues"] = lsTitles;
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "format";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("formattitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("format", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    lsValues = "";
                    lsTitles = "";
                    lsValues = lsValues + "|" + "German (Switzerland)"; lsTitles = lsTitles + "|" + "de-CH";
                    lsValues = lsValues + "|" + "French (Switzerland)"; lsTitles = lsTitles + "|" + "fr-CH";
                    lsValues = lsValues + "|" + "Italian (Switzerland)"; lsTitles = lsTitles + "|" + "it-CH";
                    lsValues = lsValues + "|" + "German (Austria)"; lsTitles = lsTitles + "|" + "de-AT";
                    lsValues = lsValues + "|" + "German (Germany)"; lsTitles = lsTitles + "|" + "de-DE";
                    lsValues = lsValues + "|" + "English (US)"; lsTitles = lsTitles + "|" + "en-US";
                    lsValues = lsValues + "|" + "English (United Kingdom)"; lsTitles = lsTitles + "|" + "en-GB";
                    lsValues = lsValues + "|" + "French (France)"; lsTitles = lsTitles + "|" + "fr-FR";
                    lsValues = lsValues + "|" + "Italian (Italy)"; lsTitles = lsTitles + "|" + "it-IT";
                    lsValues = lsValues + "|" + "Portuguese (Portugal)"; lsTitles = lsTitles + "|" + "pt-PT";
                    lsValues = lsValues + "|" + "Russian (Russia)"; lsTitles = lsTitles + "|" + "ru-RU";
                    lsValues = lsValues + "|" + "Spanish (Spain)"; lsTitles = lsTitles + "|" + "es-ES";
                    ldr["defaultvalue"] = "";
                    ldr["contentitems"] = lsValues;
                    ldr["contentvalues"] = lsTitles;
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "timezone";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("timezonetitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("timezone", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    lsValues = "";
                    lsTitles = "";
                    foreach (DataRow ldrFound in my_cDB.GetDataTable("SELECT [sDisplayname], [sStandardName] FROM [pe_CodeTimeZone] GROUP BY [sDisplayName], [sStandardName] ORDER BY [sDisplayname] ASC", true).Rows)
                    {
                        lsValues += "|" + ldrFound["sDisplayName"].ToString();
                        lsTitles += "|" + ldrFound["sStandardName"].ToString();
                    }
                    ldr["defaultvalue"] = "";
                    ldr["contentitems"] = lsValues;
                    ldr["contentvalues"] = lsTitles;
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "domainandsecurity")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "localadminpasswordsecure";
                    ldr["type"] = "password";
                    ldr["title"] = clsString.TranslateItem("localadminpasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("localadminpassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "ADSUserID";
                    ldr["type"] = "string";
                    ldr["regex"] = "[^,©®äöüÄÖÜ\\\\]+";
                    ldr["title"] = clsString.TranslateItem("adsuseridtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("adsuserid", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "ADSPasswordSecure";
                    ldr["type"] = "password";
                    ldr["title"] = clsString.TranslateItem("adspasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("adspassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "ADSDomain";
                    ldr["type"] = "string";
                    ldr["regex"] = "[^,©®äöüÄÖÜ\\\\]+";
                    ldr["title"] = clsString.TranslateItem("adsdomaintitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("adsdomain", "tooltip", lsLanguage, ref ldtPage);
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "ADSOUDefault";
                    ldr["type"] = "string";
                    ldr["title"] = clsString.TranslateItem("adsoudefaulttitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("adsoudefault", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    ldr["regex"] = "[^A-Za-z0-9_\\=\\,]+";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "ADSOUDefaultNB";
                    ldr["type"] = "string";
                    ldr["title"] = clsString.TranslateItem("adsoudefaultnbtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("adsoudefaultnb", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "LDAPSearchPath";
                    ldr["type"] = "string";
                    ldr["title"] = clsString.TranslateItem("ldapsearchpathtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("ldapsearchpath", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "domainjoinevent";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("domainjoineventtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("domainjoinevent", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "before";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "before";
                    ldr["contentitems"] = clsString.TranslateItem("domainjoineventbefore", "deliveries.settings.profile", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("domainjoineventafter", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "before|after";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "addaccounttoadmin";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("addaccounttoadmintitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("addaccounttoadmin", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "disabled";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "disabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "enabled|disabled";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "disableadminaccount";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("disableadminaccounttitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("disableadminaccount", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "disabled";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "disabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "enabled|disabled";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "patching")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "forcepolicy";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("forcepolicytitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("forcepolicy", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "patchingrebootdays";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Max days without reboot";
                    ldr["base"] = "general";
                    ldr["help"] = "";
                    ldr["value"] = "30";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "14";
                    ldr["contentcolors"] = "";
                    ldr["contentitems"] = "7|14|21|30|60|90";
                    ldr["contentvalues"] = "7|14|21|30|60|90";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "patchingminfreespace";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Minimal Free Space";
                    ldr["base"] = "general";
                    ldr["help"] = "";
                    ldr["value"] = "30";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "20";
                    ldr["contentcolors"] = "";
                    ldr["contentitems"] = "no check|1 GB|5 GB|8 GB|10 GB|20 GB|30 GB";
                    ldr["contentvalues"] = "0|1|5|8|10|20|30";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "patchingbad";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Limit Bad Patches";
                    ldr["base"] = "general";
                    ldr["help"] = "";
                    ldr["value"] = "5";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "5";
                    ldr["contentcolors"] = "";
                    ldr["contentitems"] = "1|3|5|8|10|15";
                    ldr["contentvalues"] = "1|3|5|8|10|15";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "patchingverybad";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Limit Very Bad Patches";
                    ldr["base"] = "general";
                    ldr["help"] = "";
                    ldr["value"] = "10";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "10";
                    ldr["contentcolors"] = "";
                    ldr["contentitems"] = "3|5|8|10|15|20|25|30";
                    ldr["contentvalues"] = "3|5|8|10|15|20|25|30";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "patchingdrivers";
                    ldr["type"] = "combobox";
                    ldr["base"] = "general";
                    ldr["title"] = clsString.TranslateItem("patchingdriverstitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("patchingdrivers", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "enabled";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "enabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "enabled|disabled";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "patchingdefender";
                    ldr["type"] = "combobox";
                    ldr["base"] = "general";
                    ldr["title"] = clsString.TranslateItem("patchingdefendertitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("patchingdefender", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "enabled";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "enabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "enabled|disabled";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "remotegeneral")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "remotedesktop";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.GetMenuItem("remotesettings", ref ldtMenu, "title", lsLanguage);
                    ldr["value"] = "cf6b9912-4913-47b2-af58-762b89c5dae4";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "cf6b9912-4913-47b2-af58-762b89c5dae4";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "4b6d016f-8e10-4d54-a229-06cdba3d4770|cf6b9912-4913-47b2-af58-762b89c5dae4";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "remoteuseip";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Use IP instead of name";
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "remote")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "teamviewerpassword";
                    ldr["type"] = "passwordinsecure";
                    ldr["base"] = "general";
                    ldr["title"] = clsString.TranslateItem("defaultteamviewerpasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("defaultteamviewerpassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "tightvncpassword";
                    ldr["type"] = "passwordinsecure";
                    ldr["base"] = "general";
                    ldr["title"] = clsString.TranslateItem("defaultvncpasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("defaultvncpassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "puttypassword";
                    ldr["type"] = "passwordinsecure";
                    ldr["base"] = "general";
                    ldr["title"] = clsString.TranslateItem("defaultputtypasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("defaultputtypassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "anydeskpassword";
                    ldr["type"] = "passwordinsecure";
                    ldr["base"] = "general";
                    ldr["title"] = clsString.TranslateItem("defaultanydeskpasswordtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("defaultanydeskpassword", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "meshurl";
                    ldr["type"] = "string";
                    ldr["title"] = "Mesh URL";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "meshserverid";
                    ldr["type"] = "string";
                    ldr["title"] = "Mesh Server ID";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "meshid";
                    ldr["type"] = "string";
                    ldr["title"] = "Mesh ID (no 0x)";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "meshlogin";
                    ldr["type"] = "string";
                    ldr["title"] = "Mesh Login";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "meshpassword";
                    ldr["type"] = "passwordinsecure";
                    ldr["title"] = "Mesh Password";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "agent")
                {
                    DataRow ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "packagestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.GetMenuItem("packageshop", ref ldtMenu, "title", lsLanguage);
                    ldr["help"] = clsString.TranslateItem("agentpackagestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "f8390659-bd21-4a6f-a0ac-d74449f64cbf";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "f8390659-bd21-4a6f-a0ac-d74449f64cbf";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentvalues"] = "f8390659-bd21-4a6f-a0ac-d74449f64cbf|993aa672-0ead-4df4-a1b1-c8d07996721e";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "backuprestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.GetMenuItem("backupsettings", ref ldtMenu, "title", lsLanguage);
                    ldr["help"] = clsString.TranslateItem("agentbackup", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "restore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("restore", "deliveries.staging", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("agentrestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "wlanprotection";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("agentwlanprotectiontitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("agentwlanprotection", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "balloontips";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("balloontipstitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("balloontips", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    if (clsPermission.GetItemState("pinboardmanager", lsViewing, lsAdding, lsEditing, lsEditingOwn, lsDeleting, lsDeletingOwn, lsExecuting, ref mdsPermission) != "hidden")
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = "request";
                        ldr["type"] = "combobox";
                        ldr["title"] = "request";
                        ldr["value"] = "1210acbc-1b2f-4775-a75f-26ffc84fe871";
                        foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["defaultvalue"] = "1210acbc-1b2f-4775-a75f-26ffc84fe871";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                        ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "ordertype")
                {
                    string[] lsNames = { "ordertypeindividualpackage", "ordertypeindividualrootbased", "ordertypeindividualyearly", "ordertyperoottemplate", "ordertypeprepaid", "ordertypeshop" };
                    string[] lsTitles = { "Individual", "Individual Root Based", "Yearly (4 Updates)", "Evergreen Template", "Prepaid", "Shop" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "checkboxstring";
                        ldr["base"] = "general";
                        ldr["title"] = clsString.TranslateItem("ordertype", "global", lsLanguage, ref ldtPage);
                        ldr["title"] = lsTitles[liIndex];
                        try
                        {
                            foreach (DataRow ldrFound in ldtMeta.Select("sname='" + ldr["name"].ToString() + "'"))
                            {
                                ldr["title"] = ldrFound["sValue"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        ldr["value"] = "enabled";
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='exclordertype'"))
                        {
                            if (ldrFound["svalue"].ToString().Contains(ldr["name"].ToString()))
                            {
                                ldr["value"] = "disabled";
                            }
                        }
                        ldr["help"] = "";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "packageworkflow")
                {
                    string[] lsNames = { "packageworkflowstandard", "packageworkflowexpress", "packageworkflowemergency", "packageworkflowcustom0", "packageworkflowcustom1" };
                    string[] lsTitleKeys = { "durationstandard", "durationexpress", "durationemergency", "packageworkflowcustom0", "packageworkflowcustom1" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "checkboxstring";
                        ldr["base"] = "general";
                        ldr["title"] = clsString.TranslateItem(lsTitleKeys[liIndex], "global", lsLanguage, ref ldtPage);
                        try
                        {
                            foreach (DataRow ldrFound in ldtMeta.Select("sname='" + lsNames[liIndex] + "'"))
                            {
                                ldr["title"] = ldrFound["sValue"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        ldr["value"] = "enabled";
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='exclpackageworkflow'"))
                        {
                            if (ldrFound["svalue"].ToString().Contains(ldr["name"].ToString()))
                            {
                                ldr["value"] = "disabled";
                            }
                        }
                        ldr["help"] = "";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "packagetype" || lsThis == "ordernaming")
                {
                    string[] lsNames;
                    string[] lsTitleKeys;
                    if (lsThis == "packagetype")
                    {
                        lsNames = new string[] { "packagetypelegacy", "packagetypeappv", "packagetypemsix", "packagetypemacos", "packagetypeother" };
                        lsTitleKeys = lsNames;
                    }
                    else
                    {
                        lsNames = new string[] { "ordermanufacturer", "orderproduct", "orderversion", "orderarchitecture", "orderowner", "ordersubowner" };
                        lsTitleKeys = new string[] { "lblTitleManufacturer", "lblTitleProduct", "lblTitleProductVersion", "lblTitleApplicationArchitecture", "owner", "subowner" };
                    }
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "checkboxstring";
                        ldr["base"] = "general";
                        ldr["title"] = clsString.TranslateItem(lsTitleKeys[liIndex], "global", lsLanguage, ref ldtPage);
                        try
                        {
                            foreach (DataRow ldrFound in ldtMeta.Select("sname='" + lsNames[liIndex] + "'"))
                            {
                                ldr["title"] = ldrFound["sValue"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        ldr["value"] = "enabled";
                        if (ldtMeta.Select("sName='" + lsNames[liIndex] + "disabled'").Length != 0)
                        {
                            ldr["value"] = "disabled";
                        }
                        ldr["help"] = ldr["title"].ToString();
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "ticketcategory")
                {
                    string[] lsCategories = { "sat", "uat", "deployment", "integration", "pilot", "other" };
                    foreach (string lsCategory in lsCategories)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = "ticketcategory" + lsCategory;
                        ldr["type"] = "checkboxstring";
                        ldr["base"] = "ticketcategory";
                        ldr["color"] = clsString.GetColorForTicketType(lsCategory);
                        ldr["title"] = clsString.TranslateItem("category" + lsCategory, "global", lsLanguage, ref ldtPage);
                        try
                        {
                            foreach (DataRow ldrFound in ldtMeta.Select("sname='ticketcategory" + lsCategory + "'"))
                            {
                                ldr["title"] = ldrFound["sValue"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        ldr["value"] = "enabled";
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='exclticketcategory'"))
                        {
                            if (ldrFound["svalue"].ToString().Contains(ldr["name"].ToString()))
                            {
                                ldr["value"] = "disabled";
                            }
                        }
                        ldr["help"] = ldr["title"].ToString();
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "ticketstatus")
                {
                    DataTable ldtStatus = new DataTable();
                    ldtStatus.Columns.Add("orderstatus_id", typeof(string));
                    ldtStatus.Columns.Add("sName", typeof(string));
                    ldtStatus.Columns.Add("sValue", typeof(string));
                    ldtStatus.Columns.Add("iOrder", typeof(int));
                    string[] lsStatusIds = { "10", "20", "40", "110", "120", "120" };
                    string[] lsStatusKeys = { "ticketstatus20", "orderstatus50", "orderstatus70", "orderstatus90", "orderstatus74", "orderstatus74" };
                    int[] liStatusOrders = { 10, 20, 40, 110, 115, 120 };
                    for (int liIndex = 0; liIndex < lsStatusIds.Length; liIndex++)
                    {
                        DataRow ldrStatus = ldtStatus.NewRow();
                        ldrStatus["orderstatus_id"] = lsStatusIds[liIndex];
                        ldrStatus["sName"] = clsString.TranslateItem(lsStatusKeys[liIndex], "global", lsLanguage, ref ldtPage);
                        ldrStatus["sValue"] = clsString.TranslateItem(lsStatusKeys[liIndex], "global", lsLanguage, ref ldtPage);
                        ldrStatus["iOrder"] = liStatusOrders[liIndex];
                        ldtStatus.Rows.Add(ldrStatus);
                    }
                    writeToLogFile("statustable has " + ldtStatus.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    foreach (DataRow ldrStatus in ldtStatus.Rows)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = "ticketstatus" + ldrStatus["iOrder"].ToString();
                        ldr["type"] = "checkboxstring";
                        ldr["base"] = "ticketstatus";
                        string lsTitle = ldrStatus["sName"].ToString();
                        writeToLogFile("title is " + lsTitle, WelraNex.ClueLogLevel._2_INFO);
                        ldr["title"] = lsTitle;
                        try
                        {
                            foreach (DataRow ldrFound in ldtMeta.Select("sname='ticketstatus" + ldrStatus["iOrder"].ToString() + "'"))
                            {
                                ldr["title"] = ldrFound["sValue"].ToString();
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        writeToLogFile("now title is " + lsTitle, WelraNex.ClueLogLevel._2_INFO);
                        ldr["value"] = "enabled";
                        if (lsExcludeTicketStatus.ToLower().Contains(ldrStatus["orderstatus_id"].ToString().ToLower()))
                        {
                            ldr["value"] = "disabled";
                        }
                        ldr["help"] = lsTitle;
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "shopstatus")
                {
                    DataTable ldtStatus = documentationGetDataStatus(lsClientId, true, lsLanguage, lsConnectionString, lsMapPath);
                    try
                    {
                        ldtStatus.Columns.Add("contentcolors", typeof(string));
                    }
                    catch
                    {
                    }
                    foreach (DataRow ldrStatus in ldtStatus.Select("", "irealorder ASC"))
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["contentcolors"] = "true";
                        if (ldrStatus["contentcolors"].ToString() == "false")
                        {
                            ldr["contentcolors"] = "false";
                        }
                        ldr["name"] = "orderstatus" + ldrStatus["iOrder"].ToString();
                        ldr["type"] = "checkboxstringstatus";
                        ldr["base"] = "shopstatus";
                        string lsTitle = clsString.TranslateItem("orderstatus" + ldrStatus["iOrder"].ToString(), "global", lsLanguage, ref ldtPage);
                        ldr["title"] = lsTitle;
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='orderstatus" + ldrStatus["iOrder"].ToString() + "'"))
                        {
                            ldr["title"] = ldrFound["sValue"].ToString();
                        }
                        ldr["value"] = "enabled";
                        if (lsExcludeStatus.ToLower().Contains("orderstatus" + ldrStatus["iOrder"].ToString().ToLower()))
                        {
                            ldr["value"] = "disabled";
                        }
                        ldr["help"] = lsTitle;
                        ldr["defaultvalue"] = clsString.GetLeadFromStatus(Convert.ToInt32(ldrStatus["iOrder"]), "fentatia", ldtMeta);
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "shoplibrary")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "specialupdatemode";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Enable special update mode";
                    ldr["base"] = "general";
                    ldr["value"] = "disabled";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = "enabled|disabled";
                    ldr["contentcolors"] = "#000000|#FFFFFF";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "showpublicsolutionfiles";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Show Public Solfiles";
                    ldr["base"] = "general";
                    ldr["value"] = "disabled";
                    ldr["contentvalues"] = "enabled|disabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ldtPage);
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "cvewebsite";
                    ldr["type"] = "combobox";
                    ldr["title"] = "CVE Website";
                    ldr["base"] = "general";
                    ldr["value"] = "nvdnistgov";
                    ldr["contentvalues"] = "nvdnistgov|cvedetails";
                    ldr["contentitems"] = "nvd.nist.giv|cvedetails.com";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "shopcertificate")
                {
                    string[] lsNames = { "certpublisher", "certkvu", "certkvi", "certkvs", "certkvc", "appledeveloperid", "signingserver" };
                    string[] lsTitles = { "Publisher String", "Vault URI", "Codesign ApplicationId", "Codesign Application Client Secret", "Certificate Name", "Apple Developer ID", "Signing Server" };
                    string[] lsHelps = { "Publisher (i.e. CN=Fentatia)", "Vault URI (i.e. https://mykeyvault.vault.azure.net/)", null, "", "Certificate Name (i.e. MyCertificate)", "Apple Developer ID (i.e. FENTATIA TECHNOLOGIES GmbH (4R...8Z))", "Signing Server" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "string";
                        ldr["title"] = lsTitles[liIndex];
                        ldr["base"] = "general";
                        ldr["value"] = "";
                        if (lsHelps[liIndex] == null)
                        {
                            ldr["help"] = clsString.TranslateItem("certkvi", "global", lsLanguage, ref ldtPage);
                        }
                        else
                        {
                            ldr["help"] = lsHelps[liIndex];
                        }
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "shopsla")
                {
                    DataTable ldtOrderStatus = my_cDB.GetDataTable("select * from obk_CodeOrderStatus order by iOrder", true);
                    for (int liLevel = 1; liLevel < 4; liLevel++)
                    {
                        foreach (DataRow ldrStatus in ldtOrderStatus.Rows)
                        {
                            string lsOrder = ldrStatus["iOrder"].ToString();
                            if (lsOrder == "8" || lsOrder == "20" || lsOrder == "50" || lsOrder == "72")
                            {
                                DataRow ldr = ldtAllSettings.NewRow();
                                ldr["name"] = "slaorderstatus" + liLevel.ToString() + "_" + ldrStatus["iOrder"].ToString();
                                ldr["type"] = "combobox";
                                string lsTitle = clsString.TranslateItem("orderstatus" + ldrStatus["iOrder"].ToString(), "global", lsLanguage, ref ldtPage);
                                ldr["title"] = liLevel.ToString() + " " + lsTitle;
                                ldr["base"] = "general";
                                ldr["value"] = "";
                                foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                                {
                                    ldr["value"] = ldrFound["sValue"].ToString();
                                }
                                ldr["contentvalues"] = "0|24|48|72|96|120";
                                ldr["contentitems"] = "0|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref ldtPage) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref ldtPage) + "|3 " + clsString.TranslateItem("days", "global", lsLanguage, ref ldtPage) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref ldtPage) + "|5 " + clsString.TranslateItem("days", "global", lsLanguage, ref ldtPage);
                                ldtAllSettings.Rows.Add(ldr);
                            }
                        }
                    }
                }
                else if (lsThis == "accountsettigs")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "language";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Language";
                    ldr["base"] = "user";
                    ldr["value"] = "english";
                    foreach (DataRow ldrFound in ldtUserGeneral.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = clsString.GetLanguagesAsList("values", lsApplicationPath);
                    ldr["contentimages"] = clsString.GetLanguagesAsList("images", lsApplicationPath);
                    ldr["contentitems"] = clsString.GetLanguagesAsList("titles", lsApplicationPath);
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "darkmode";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Darkmode";
                    ldr["base"] = "user";
                    ldr["value"] = "disabled";
                    ldr["help"] = "<img src=/fragments2/content/images/darkside.png class=screenshot  />";
                    foreach (DataRow ldrFound in ldtUserGeneral.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = "enabled|disabled";
                    ldr["contentcolors"] = "#000000|#FFFFFF";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "twofactortype";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Two Factor Authorization";
                    ldr["base"] = "user";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtUserGeneral.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = "|google|microsoft";
                    ldr["contentimages"] = lsApplicationPath + "/content/images/transparent.png|" + lsApplicationPath + "/content/images/messenger_google.svg|" + lsApplicationPath + "/content/images/messenger_microsoft.svg";
                    ldr["contentitems"] = "Off|Google Authenticator (Free)|Microsoft Authenticator (Free)";
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "customergeneral")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "sname";
                    ldr["type"] = "string";
                    ldr["title"] = "Name";
                    ldr["base"] = "client";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtClient.Rows)
                    {
                        ldr["value"] = ldrFound["sName"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "language";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Language";
                    ldr["base"] = "general";
                    ldr["value"] = "english";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = clsString.GetLanguagesAsList("values", lsApplicationPath);
                    ldr["contentimages"] = clsString.GetLanguagesAsList("images", lsApplicationPath);
                    ldr["contentitems"] = clsString.GetLanguagesAsList("titles", lsApplicationPath);
                    ldtAllSettings.Rows.Add(ldr);

                    if (my_cDB.GetDataTable("select * from pe_building where client_id='" + lsClientIdSql + "'", true).Rows.Count > 0)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = "buildingid";
                        ldr["type"] = "combobox";
                        ldr["title"] = clsString.TranslateItem("building", "global", lsLanguage, ref ldtPage);
                        ldr["base"] = "general";
                        ldr["value"] = "";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        string lsValues = "|";
                        string lsImages = "|";
                        string lsItems = "|";
                        foreach (DataRow ldrFound in my_cDB.GetDataTable("select * from pe_building where client_id='" + lsClientIdSql + "' order by description asc", true).Rows)
                        {
                            lsValues = lsValues + ldrFound["building_id"].ToString() + "|";
                            lsImages = lsImages + lsApplicationPath + "/content/images/building.svg|";
                            lsItems = lsItems + ldrFound["description"].ToString() + "|";
                        }
                        if (lsValues.EndsWith("|"))
                        {
                            lsValues = lsValues.Substring(0, lsValues.Length - 1);
                        }
                        if (lsImages.EndsWith("|"))
                        {
                            lsImages = lsImages.Substring(0, lsImages.Length - 1);
                        }
                        if (lsItems.EndsWith("|"))
                        {
                            lsItems = lsItems.Substring(0, lsItems.Length - 1);
                        }
                        ldr["contentvalues"] = lsValues;
                        ldr["contentimages"] = lsImages;
                        ldr["contentitems"] = lsItems;
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "customerserver")
                {
                    DataRow ldr;

                    string[] lsNames = { "DeliveriesServer", "PackageServer", "PackageServerId", "SYSLOGServer", "WebHookServer", "WebHookKey" };
                    string[] lsTitles = { "Deliveries Server URL", "Package Server URL", "Package Server Id", "SYSLOG Server", "Webhook Endpoint", "Webhook Key (optional)" };
                    string[] lsHelps = { "Public Deliveries Address (i.e. https://deliveries.example/fragments2)", "Public Package Server Address (i.e. https://deliveries.example/fragments2)", "Public Package Server Address (i.e. e2ef5b9c-2757-4399-94b3-9042134c3284)", null, null, null };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "string";
                        ldr["title"] = lsTitles[liIndex];
                        ldr["base"] = "pegeneral";
                        ldr["value"] = "";
                        if (lsHelps[liIndex] != null)
                        {
                            ldr["help"] = lsHelps[liIndex];
                        }
                        foreach (DataRow ldrFound in ldtSPE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldtAllSettings.Rows.Add(ldr);
                    }

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "WebHookButton";
                    ldr["type"] = "javabutton";
                    ldr["title"] = "";
                    ldr["base"] = "pegeneral";
                    ldr["value"] = "webhookSend()";
                    ldr["defaultvalue"] = "Test Webhook";
                    ldr["help"] = clsString.TranslateItem("testwebhook", "tooltip", lsLanguage, ref ldtPage);
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "IntuneTenant";
                    ldr["type"] = "string";
                    ldr["title"] = "Intune Tenant";
                    ldr["base"] = "pegeneral";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSPE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["help"] = clsString.TranslateItem("intunetenant", "tooltip", lsLanguage, ref ldtPage);
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsButtonNames = { "IntuneTenantAuth", "IntuneTenant", "IntuneTenantDevices" };
                    string[] lsButtonValues = { "intuneGetConsentAuth()", "intuneGetConsent()", "intuneGetConsentDevices()" };
                    string[] lsButtonTitles = { "Connect Logins", "Connect Library", "Connect Devices" };
                    for (int liIndex = 0; liIndex < lsButtonNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsButtonNames[liIndex];
                        ldr["type"] = "javabutton";
                        ldr["title"] = "";
                        ldr["base"] = "pegeneral";
                        ldr["value"] = lsButtonValues[liIndex];
                        ldr["defaultvalue"] = lsButtonTitles[liIndex];
                        ldr["help"] = clsString.TranslateItem("intunebutton", "tooltip", lsLanguage, ref ldtPage);
                        ldtAllSettings.Rows.Add(ldr);
                    }

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "IntuneRestTest";
                    ldr["type"] = "javabutton";
                    ldr["title"] = "";
                    ldr["base"] = "pegeneral";
                    ldr["value"] = "IntuneRestTest(event)";
                    ldr["defaultvalue"] = "Test connection";
                    ldr["help"] = "Test connection";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "twofactorauthentification";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Two-Factor Authentication";
                    ldr["base"] = "pegeneral";
                    ldr["value"] = "no";
                    foreach (DataRow ldrFound in ldtSPE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = "yes|no";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = "yes|no";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "proxywhitelist";
                    ldr["type"] = "string";
                    ldr["title"] = "Proxy Whitelist";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "proxyport";
                    ldr["type"] = "string";
                    ldr["title"] = "Proxy Port";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsSwitchNames = { "deliverieshomegui", "newgui", "newsecurity", "experimental" };
                    string[] lsSwitchTitles = { "Deliveries Home GUI", "New GUI", "New Security", "Experimental Features" };
                    for (int liIndex = 0; liIndex < lsSwitchNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsSwitchNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["title"] = lsSwitchTitles[liIndex];
                        ldr["base"] = "general";
                        ldr["value"] = "no";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["contentvalues"] = "yes|no";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = "yes|no";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "shopsettingsmail")
                {
                    string[] lsNames = { "SMTPServer", "smtpport", "smtpssl", "smtplogin", "smtppassword", "SMTPGeneralEMail", "SMTPAutomaticAO", "ReceiveEMailAddress", "ReceiveEMailPassword" };
                    string[] lsTitles = { "SMTP Server", "SMTP Port", "SMTP SSL", "SMTP Login", "SMTP Password", "General EMail", "Automatic to Owner", "Receive Email Address", "Receive Email Password" };
                    string[] lsTypes = { "string", "string", "combobox", "string", "passwordinsecure", "string", "combobox", "string", "passwordinsecure" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = lsTypes[liIndex];
                        ldr["title"] = lsTitles[liIndex];
                        ldr["base"] = "shop";
                        ldr["value"] = lsTypes[liIndex] == "combobox" ? "yes" : "";
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        if (lsTypes[liIndex] == "combobox")
                        {
                            ldr["contentvalues"] = "yes|no";
                            ldr["contentcolors"] = "#5AA1DD|#F17B00";
                            ldr["contentitems"] = "yes|no";
                        }
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "shopsettings")
                {
                    DataRow ldr;

                    string[] lsShopNames = { "showpriority", "showcomplexity", "showtechnician", "showphone", "showinternalid", "showinternal", "showcharged", "showsubowner", "showlibrary", "checkemptyfiles", "showclassicos", "showtestdevice", "showdocuwizard", "showorderheader" };
                    string[] lsShopTitles = { "Show Priority", "Show Complexity", "Show Technician", "Show Phone", "Show Internal Id", null, "Show Charged", "Show Replacement", "Show Library", "Check empty files", "Show Classic OS", "Show Test Device", "Show Docuwizard", "Show Order Header" };
                    string[] lsShopValues = { "enabled", "enabled", "enabled", "enabled", "enabled", "enabled", "enabled", "disabled", "disabled", "disabled", "enabled", "disabled", "enabled", "enabled" };
                    for (int liIndex = 0; liIndex < lsShopNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsShopNames[liIndex];
                        ldr["type"] = "combobox";
                        if (lsShopTitles[liIndex] == null)
                        {
                            ldr["title"] = clsString.TranslateItem("internalorder", "global", lsLanguage, ref ldtPage);
                        }
                        else
                        {
                            ldr["title"] = lsShopTitles[liIndex];
                        }
                        ldr["base"] = "shop";
                        ldr["value"] = lsShopValues[liIndex];
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        if (lsShopNames[liIndex] == "checkemptyfiles")
                        {
                            ldr["contentvalues"] = "enabled|onlyone|disabled";
                            ldr["contentcolors"] = "#5AA1DD|#F17B00";
                            ldr["contentitems"] = clsString.TranslateItem("enabled", "global", lsLanguage, ref ldtPage) + "|nur eine Datei|" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ldtPage);
                        }
                        else
                        {
                            ldr["contentvalues"] = "enabled|disabled";
                            ldr["contentcolors"] = "#5AA1DD|#F17B00";
                            ldr["contentitems"] = clsString.TranslateItem("enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ldtPage);
                        }
                        ldtAllSettings.Rows.Add(ldr);
                    }

                    string[] lsFilterNames = { "customfilter", "customfilter1", "customfilter2", "customfilter3", "customcolumn0" };
                    string[] lsFilterTitles = { "Custom Filter 1", "Custom Filter 2", "Custom Filter 3", "Custom Filter 4", "Custom Column" };
                    for (int liIndex = 0; liIndex < lsFilterNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsFilterNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["title"] = lsFilterTitles[liIndex];
                        ldr["base"] = "shop";
                        ldr["value"] = "";
                        string lsValues = "";
                        string lsItems = "";
                        foreach (DataRow ldrFound in ldtMeta.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        foreach (DataRow ldrFound in my_cDB.GetDataTable("select *, (select top(1) cus_CustomFieldGroup.sGroupName from cus_CustomFieldGroup where cus_CustomFieldGroup.customfieldgroup_id=cus_CustomField.customfieldgroup_id) sGroupName from cus_CustomField where (sSource='order' or sSource='') and client_id='" + lsClientIdSql + "' ORDER BY [sName] ASC", true).Rows)
                        {
                            lsValues = lsValues + "|" + ldrFound["customfield_id"].ToString();
                            lsItems = lsItems + "|" + ldrFound["sName"].ToString() + " (" + ldrFound["sGroupName"].ToString() + ")";
                        }
                        ldr["contentvalues"] = lsValues;
                        ldr["contentitems"] = lsItems;
                        ldtAllSettings.Rows.Add(ldr);
                    }

                    string[] lsOptionNames = { "enablespecialcharacters", "allowevergreen", "allowpauseinlog", "showstatusdrop", "allowanonymouslogin", "autokanban", "allowuatissues", "forceuatminlength" };
                    string[] lsOptionTitles = { "Enable special characters in library", "Allow evergreen", "Allow Pause in Log", "Status Dropdown in Overview", "Allow anonymous login", "Automatic Kanban Tickets", "Allow UAT with Issues", "Must have minimal length" };
                    string[] lsOptionBases = { "general", "shop", "shop", "general", "general", "general", "general", "general" };
                    string[] lsOptionValues = { "disabled", "disabled", "enabled", "enabled", "enabled", "disabled", "enabled", "enabled" };
                    for (int liIndex = 0; liIndex < lsOptionNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsOptionNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["title"] = lsOptionTitles[liIndex];
                        ldr["base"] = lsOptionBases[liIndex];
                        ldr["value"] = lsOptionValues[liIndex];
                        DataTable ldtSource = lsOptionBases[liIndex] == "general" ? ldtSE : ldtMeta;
                        foreach (DataRow ldrFound in ldtSource.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["contentvalues"] = "enabled|disabled";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ldtPage);
                        ldtAllSettings.Rows.Add(ldr);
                    }

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "hardslacut";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Hard SLA cut on status";
                    ldr["base"] = "general";
                    ldr["value"] = "enabled";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = "|66";
                    ldr["contentitems"] = "|UAT Started";
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsTextNames = { "providername", "providernamealt", "customername" };
                    string[] lsTextTitles = { "Provider Name", "Provider Name Alternate", "Customer Name" };
                    for (int liIndex = 0; liIndex < lsTextNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsTextNames[liIndex];
                        ldr["type"] = "string";
                        ldr["title"] = lsTextTitles[liIndex];
                        ldr["base"] = "general";
                        ldr["value"] = "";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldtAllSettings.Rows.Add(ldr);
                    }

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "envscanincludeprices";
                    ldr["type"] = "combobox";
                    ldr["title"] = "Envscan with prices";
                    ldr["base"] = "general";
                    ldr["value"] = "enabled";
                    ldr["contentvalues"] = "enabled|disabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ldtPage);
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "orderlanguages";
                    ldr["type"] = "multiple";
                    ldr["base"] = "general";
                    ldr["title"] = "Languages";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = clsString.GetLanguagesAsList("numbers", lsApplicationPath);
                    ldr["contentimages"] = clsString.GetLanguagesAsList("images", lsApplicationPath);
                    ldr["contentitems"] = clsString.GetLanguagesAsList("titles", lsApplicationPath);
                    ldr["help"] = ldr["title"].ToString();
                    ldtAllSettings.Rows.Add(ldr);
                }
                else if (lsThis == "robotlocaladmin" || lsThis == "robotlocaluser")
                {
                    string[] lsNames;
                    string[] lsTitles;
                    if (lsThis == "robotlocaladmin")
                    {
                        lsNames = new string[] { "installrobotlocaladminlogin", "installrobotlocaladminsid", "installrobotlocaladmindomain", "installrobotlocaladminpassword" };
                        lsTitles = new string[] { "Local Administrator", "Local Administrator SID", "Domain", "Password" };
                    }
                    else
                    {
                        lsNames = new string[] { "installrobotlocalUserlogin", "installrobotlocalUserSID", "installrobotlocalUserdomain", "installrobotlocalUserpassword" };
                        lsTitles = new string[] { "Local User", "Local User SID", "Domain", "Password" };
                    }
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = liIndex == 3 ? "passwordinsecure" : "string";
                        ldr["title"] = lsTitles[liIndex];
                        ldr["base"] = "general";
                        ldr["value"] = "";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "robotgeneral")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "installrobotsccm";
                    ldr["type"] = "string";
                    ldr["title"] = "SCCM";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "installrobotsccmsql";
                    ldr["type"] = "string";
                    ldr["title"] = "SCCM SQL";
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "installrobotdeploymenttest";
                    ldr["type"] = "combobox";
                    ldr["base"] = "general";
                    ldr["title"] = "Deployment Testing";
                    ldr["value"] = "disabled";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentvalues"] = "enabled|disabled";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "installrobotdefaultview";
                    ldr["type"] = "combobox";
                    ldr["base"] = "general";
                    ldr["title"] = "Default View";
                    ldr["value"] = "library";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["contentitems"] = "Library|Tickets|Incoming";
                    ldr["contentvalues"] = "library|tickets|incoming";
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsNames = { "installrobotshowformat", "installrobotshowcreation", "installrobotshowlibrary", "installrobotoverwrite", "installrobotforceofflinerestore", "uatenabledatepick", "uatenableattachements" };
                    string[] lsTitles = { "Show Formats", "Show Creation", "Show Library", "Overwrite Default XML", "Force Offline Restore", "UAT Enable Date Pick", "UAT Enable Attachements" };
                    string[] lsValues = { "enabled", "enabled", "enabled", "enabled", "disabled", "disabled", "disabled" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["base"] = "general";
                        ldr["title"] = lsTitles[liIndex];
                        ldr["value"] = lsValues[liIndex];
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["contentvalues"] = "enabled|disabled";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "pinboardgeneral")
                {
                    string[] lsNames = { "pinboardgerman", "pinboardenglish", "pinboardfrench", "pinboarditalian" };
                    string[] lsTitles = { "German", "English", "French", "Italian" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["base"] = "general";
                        ldr["title"] = lsTitles[liIndex];
                        ldr["value"] = "enabled";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["defaultvalue"] = "enabled";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                        ldr["contentvalues"] = "enabled|disabled";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "defenderadvanced")
                {
                    string[] lsNames = { "defenderprotection", "defenderscanremovabledrives", "defenderscanmappeddrives" };
                    string[] lsTitles = { "Defender Protection", "Scan Removable Drives", "Scan Mapped Network Drives" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        DataRow ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["title"] = lsTitles[liIndex];
                        ldr["value"] = "false";
                        foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["defaultvalue"] = "false";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                        ldr["contentvalues"] = "true|false";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "backup")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "backuprestore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("backuprestoretitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("backuprestore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "restore";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("restoretitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("restore", "tooltip", lsLanguage, ref ldtPage);
                    ldr["value"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "d735ecc5-dde7-4b66-98e7-0ab814283fdc|1210acbc-1b2f-4775-a75f-26ffc84fe871";
                    ldtAllSettings.Rows.Add(ldr);

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "internalbackupid";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("internalbackupidtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("internalbackupid", "tooltip", lsLanguage, ref ldtPage);
                    string lsShareItems = "";
                    string lsShareValues = "";
                    foreach (DataRow ldrFound in my_cDB.GetDataTable("SELECT * FROM [pe_InternalBackupShares] WHERE [client_id]='" + lsClientIdSql + "' ORDER BY [sTitle] ASC", true).Rows)
                    {
                        lsShareItems = lsShareItems + "|" + ldrFound["stitle"].ToString();
                        lsShareValues = lsShareValues + "|" + ldrFound["table_id"].ToString();
                    }
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "";
                    ldr["contentitems"] = lsShareItems;
                    ldr["contentvalues"] = lsShareValues;
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsNames = { "internalbackuptype", "internalbackuptargetdrives", "internalbackuprule" };
                    string[] lsItems = { "|Forbidden|Local only|Local USB-Drive only|Network only|Local and Network|Local USB and Network", "|C:|D:|C: + D:", "|Ignore|1 Week|2 Weeks|3 Weeks|1 Month|2 Months|3 Months|6 Months|12 Months" };
                    string[] lsValues = { "|forbidden|localonly|localusbonly|networkonly|localandnetwork|localusbandnetwork", "|C:|D:|C: + D:", "|ignore|7|14|21|30|60|90|180|360" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["title"] = clsString.TranslateItem(lsNames[liIndex] + "title", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                        ldr["help"] = clsString.TranslateItem(lsNames[liIndex], "tooltip", lsLanguage, ref ldtPage);
                        ldr["value"] = "";
                        foreach (DataRow ldrFound in ldtConfiguration.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["defaultvalue"] = "";
                        ldr["contentitems"] = lsItems[liIndex];
                        ldr["contentvalues"] = lsValues[liIndex];
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "naming")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "pcnaming";
                    ldr["type"] = "string";
                    ldr["title"] = clsString.TranslateItem("pcnamingtitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("pcnaming", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsNames = { "pcnamingfillempty", "pcnamingacceptdouble" };
                    foreach (string lsName in lsNames)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsName;
                        ldr["type"] = "combobox";
                        ldr["title"] = clsString.TranslateItem(lsName + "title", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                        ldr["help"] = clsString.TranslateItem(lsName, "tooltip", lsLanguage, ref ldtPage);
                        ldr["base"] = "general";
                        ldr["value"] = "disabled";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["defaultvalue"] = "disabled";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                        ldr["contentvalues"] = "c5ad16ae-5704-483d-b669-f2abb5fd2378|833f2e30-9160-4963-9b67-b12ff901ca49";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
                else if (lsThis == "bootablemedia")
                {
                    DataRow ldr;

                    ldr = ldtAllSettings.NewRow();
                    ldr["name"] = "forcerealpart";
                    ldr["type"] = "combobox";
                    ldr["title"] = clsString.TranslateItem("forcerealparttitle", "deliveries.settings.profile", lsLanguage, ref ldtPage);
                    ldr["help"] = clsString.TranslateItem("forcerealpart", "tooltip", lsLanguage, ref ldtPage);
                    ldr["base"] = "general";
                    ldr["value"] = "false";
                    foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                    {
                        ldr["value"] = ldrFound["sValue"].ToString();
                    }
                    ldr["defaultvalue"] = "false";
                    ldr["contentcolors"] = "#5AA1DD|#F17B00";
                    ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                    ldr["contentvalues"] = "true|false";
                    ldtAllSettings.Rows.Add(ldr);

                    string[] lsNames = { "allowduringinstall", "migratedrivers", "darkmode" };
                    string[] lsTitles = { "Allow setting Jobs during install", "Migrate drivers during inplace update", "Enable Darkmode" };
                    for (int liIndex = 0; liIndex < lsNames.Length; liIndex++)
                    {
                        ldr = ldtAllSettings.NewRow();
                        ldr["name"] = lsNames[liIndex];
                        ldr["type"] = "combobox";
                        ldr["title"] = lsTitles[liIndex];
                        if (lsNames[liIndex] != "darkmode")
                        {
                            ldr["help"] = "";
                        }
                        ldr["base"] = "general";
                        ldr["value"] = "false";
                        foreach (DataRow ldrFound in ldtSE.Select("sname='" + ldr["name"].ToString() + "'"))
                        {
                            ldr["value"] = ldrFound["sValue"].ToString();
                        }
                        ldr["defaultvalue"] = "false";
                        ldr["contentcolors"] = "#5AA1DD|#F17B00";
                        ldr["contentitems"] = clsString.TranslateItem("Enabled", "global", lsLanguage, ref ldtPage) + "|" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref ldtPage);
                        ldr["contentvalues"] = "true|false";
                        ldtAllSettings.Rows.Add(ldr);
                    }
                }
            }
            foreach (DataRow ldr in ldtAllSettings.Rows)
            {
                if (ldr["base"].ToString() == "")
                {
                    ldr["base"] = "profile";
                }
            }
            my_cDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            my_cDB.Connected = false;
            my_cDB = null;
            return ldtAllSettings;
        }
    }
}

/*
 * Builds the HTML for the tray icon panel of one computer, returned as a single string. It reads
 * the computer, its client and profile, and any pending reboot, install and do-not-disturb state
 * from the database, plus menu, translation and permission data from XML files under the map path.
 * These inputs decide which tabs and action buttons appear. The transaction isolation level is
 * lowered for all these reads and set back just before the connection is closed. The pinboard,
 * package store and computer info helpers called here return their own data tables and HTML, which
 * are embedded in the result.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using WelraNex;
using System.Drawing.Drawing2D;
using Newtonsoft.Json;

using System.Runtime.CompilerServices;

using System.Data.SqlClient;



namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns the full tab-control markup for one computer. The computer id is normalised
        /// first because it is pasted into every query's quoted literal. Database reads come next,
        /// then the markup is appended in tab order: reboot notice, messages, status, actions, last
        /// actions and inventory. lsComputerName is replaced by the database value whenever the
        /// computer row is found.
        /// </summary>
        public static string trayciconGet(string lsComputerId, string lsSID, string lsComputerName, string lsLanguage, string lsUserName, string lsAgentVersion, string lsApp, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // One clsDB instance serves every query in this method and is disconnected at the end;
            // the helpers further down get only its connection string.
            clsDB datenbank = new clsDB("");
            datenbank.ConnectionString = lsConnectionString;
            datenbank.Connected = true;
            try
            {
                // A parsable id is rewritten in the Guid's default lowercase hyphenated form, so
                // ids in braces or with different casing match the stored form.
                System.Guid gal = new System.Guid(lsComputerId);
                lsComputerId = gal.ToString();
            }
            catch
            {
                // An id that is not a Guid is kept as is, with single quotes doubled so it still
                // fits inside the quoted SQL literals below; a null id stays null and becomes
                // empty text when concatenated.
                if (lsComputerId != null)
                {
                    lsComputerId = lsComputerId.Replace("'", "''");
                }
            }
            writeToLogFile("trayciconGet language   " + lsLanguage, ClueLogLevel._2_INFO);
            writeToLogFile("trayciconGet computerid " + lsComputerId, ClueLogLevel._2_INFO);
            writeToLogFile("app is " + lsApp, ClueLogLevel._2_INFO);
            // Every read until the end of the method runs under READ UNCOMMITTED on this
            // connection; the matching reset to READ COMMITTED comes just before disconnecting.
            datenbank.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Pixel height of the scrolling message and task panes; the "dual" app gets 250
            // instead of 170.
            int actionareaheight = 170;
            if (lsApp == "dual")
            {
                actionareaheight = 250;
            }

            string lsClient = "";
            string lsuserid = "";
            string loProfile = "";

            // The left joins can return one row per schedule; every row overwrites these values,
            // so the last row wins. With no matching row the client and profile stay empty, and
            // later queries then filter on empty strings.
            foreach (DataRow ldrTemp in datenbank.GetDataTable("SELECT * FROM trc_Computer left outer join pe_schedule on pe_schedule.host_id=trc_Computer.Id left outer join pe_profile on pe_profile.profile_id=pe_schedule.profile_id where id='" + lsComputerId + "'", true).Rows)
            {
                lsComputerName = ldrTemp["name"].ToString();
                lsClient = ldrTemp["clientid"].ToString();
                string lsModel = ldrTemp["pcmodel"].ToString();
                string lsManu = ldrTemp["pcmanufacturer"].ToString();
                string lsProfileName = ldrTemp["profiletitle"].ToString();
                loProfile = ldrTemp["profile_id"].ToString();
            }

            // Both tables stay empty if menu.xml is missing or cannot be read.
            DataTable tableTranslation = new DataTable();
            DataTable tableMenu = new DataTable();

            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    var datasetMenu = new DataSet();
                    datasetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // The first table of menu.xml holds menu entries and the second holds
                    // translations; both are copied out of the DataSet.
                    tableMenu = datasetMenu.Tables[0].Copy();
                    tableTranslation = datasetMenu.Tables[1].Copy();
                }
                catch
                { }
            }

            // Left empty when permission.xml is missing or cannot be read; it is passed on to the
            // role lookup and to clsPermission.GetItemState.
            DataSet dsPermission = new DataSet();
            if (File.Exists(lsMapPath + "\\content\\permission.xml"))
            {
                try
                {
                    dsPermission.ReadXml(lsMapPath + "\\content\\permission.xml");
                }
                catch { }
            }
            // Numeric language codes are turned into the language names the translation helpers
            // expect. 1031 and 2057 become "german" with code 1031, and 1036 becomes "french". Any
            // other value is kept unchanged with code 1033, and an empty value becomes "english".
            // llLanguageCode is used later to pick message content by its ilanguage column.
            int llLanguageCode = 1033;
            switch (lsLanguage)
            {
                case "1031":
                case "2057":
                    lsLanguage = "german";
                    llLanguageCode = 1031;
                    break;
                case "1036":
                    lsLanguage = "french";
                    llLanguageCode = 1036;
                    break;
            }
            if (lsLanguage == "")
            { lsLanguage = "english"; }

            writeToLogFile("trayciconGet done language " + lsLanguage, ClueLogLevel._2_INFO);

            // The client's DeliveriesServer setting is used as the prefix of every action button
            // URL; when the setting is absent the URLs stay relative.
            string lsRefreshtimeServer = "";
            DataTable TabelleRead102104339 = datenbank.GetDataTable("SELECT * FROM [cus_pe_general] WHERE [client_id]='" + lsClient + "' and sname='DeliveriesServer'", true);
            if (TabelleRead102104339.Rows.Count > 0)
            {
                lsRefreshtimeServer = TabelleRead102104339.Rows[0]["sValue"].ToString();
            }

            // Defaults to "960" when the client has no allowdonotdisturb row; a value of "0" hides
            // the pause controls on the actions tab.
            string lsTimelimit = "960";
            foreach (DataRow drGeneral in datenbank.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClient + "' and sname='allowdonotdisturb'", true).Rows)
            {
                lsTimelimit = drGeneral["svalue"].ToString();
            }

            DataTable tableParameters = datenbank.GetDataTable("SELECT * FROM [ele_CodeDB]", true);

            // Rows here are reboot tasks for this computer that have not started; any such row
            // switches the view to the reboot tab.
            DataTable tableReboot = datenbank.GetDataTable("select * from pe_TaskReboot where ComputerId='" + lsComputerId + "' and StartedDate is null", true);

            DataTable tableClientsRelation = datenbank.GetDataTable("select * from cus_ClientsRelation where user_id='" + lsuserid + "'", true);
            DataTable tableClientsRelationAD = datenbank.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + lsuserid + "'", true);
            DataTable tableParam = datenbank.GetDataTable("select * from ele_CodeDB", true);
            //permission data
            string sViewtype="";
            string sPermission = "";
            string sPermissionsub = "";
            string sPermissionsubsub = "";
            string sPermissionselected = "";
            string sPermissionsubselected = "";
            string sPermissionsubsubselected = "";

            // Fills the seven permission strings by reference; they are needed before the pinboard
            // permission check further down.
            getRolesAndLicensesFromDB(lsClient, lsuserid, tableClientsRelation, tableClientsRelationAD, tableParam, dsPermission, ref sViewtype, ref sPermission,
                ref sPermissionsub, ref sPermissionsubsub, ref sPermissionselected, ref sPermissionsubselected, ref sPermissionsubsubselected);


            StringBuilder lsb = new StringBuilder();
            string lsTaskPackageid = "";
            string lsTaskPackageName = "";
            string lsTaskPackageImage = "";
            string lsTaskPackageSubText = "";
            string lsTaskPackageProgressText = ".";
            int liTaskPackageProgress = 0;
            int allpackagefiles = 0;
            int localpackagefiles = 0;

            string lsTaskType = "";


            // Picks at most one install/uninstall/repair task for this computer that was created
            // within the last 24 hours, is not finished, and either has not started or started
            // within the last 60 minutes. The timestamps are written in ISO form so SQL Server
            // reads them the same way under any server language.
            string lsquery = "select top(1) * from pe_TaskInstallUninstallRepair left outer join pe_TaskInstallUninstallRepairType on pe_TaskInstallUninstallRepairType.id=pe_TaskInstallUninstallRepair.Type left outer join pe_DeployXML ON pe_DeployXML.DeployId=pe_TaskInstallUninstallRepair.DeployId where computerid='" + lsComputerId + "' and CreatedDate>'" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss") + "' AND (StartedDate IS NULL OR StartedDate>'" + DateTime.Now.AddMinutes(-60).ToString("yyyy-MM-ddTHH:mm:ss") + "') AND FinishedDate is null";
            foreach (DataRow drTaskPackage in datenbank.GetDataTable(lsquery, true).Rows)
            {
                lsTaskPackageid = drTaskPackage["releaseid"].ToString();
                lsTaskPackageName = drTaskPackage["name"].ToString();
            }

            // An empty release id means no current task, so the package lookup, the progress bar
            // and the Status tab are all skipped.
            if (lsTaskPackageid != "")
            {
                foreach (DataRow drTaskPackage in datenbank.GetDataTable("select * from pe_software join pe_package on pe_package.softwareid=pe_software.softwareid join pe_release on pe_release.packageid=pe_package.packageid join pe_manufacturer on pe_Manufacturer.manufacturerid=pe_software.manufacturerid where pe_release.releaseid='" + lsTaskPackageid + "'", true).Rows)
                {
                    lsTaskPackageSubText = drTaskPackage["manufacturertitle"].ToString() + " " + drTaskPackage["product"].ToString() + " " + drTaskPackage["version"].ToString() + " " + drTaskPackage["releasename"].ToString();
                    // Collapses the double space left when one of the joined parts is empty; a run
                    // of more spaces is only partly collapsed.
                    lsTaskPackageSubText = lsTaskPackageSubText.Replace("  ", " ");
                    lsTaskPackageImage = drTaskPackage["packagetypeid"].ToString();
                }

                foreach (DataRow ldrPackageParts in datenbank.GetDataTable("select count(*) from pe_productivepackagepart where packageid='" + lsTaskPackageid + "'", true).Rows)
                {
                    allpackagefiles = Convert.ToInt32(ldrPackageParts[0]);
                }
                foreach (DataRow ldrPackageParts in datenbank.GetDataTable("select count(*) from pe_ComputerPackagePart join pe_ProductivePackagePart on pe_ProductivePackagePart.id=pe_ComputerPackagePart.PackagePartId where pe_ProductivePackagePart.PackageId='" + lsTaskPackageid + "' and computerid='" + lsComputerId + "'", true).Rows)
                {
                    localpackagefiles = Convert.ToInt32(ldrPackageParts[0]);
                }

                // Progress is the share of package parts already recorded for this computer.
                // Example: 6 of 10 parts gives 60, which is below 100, so the title becomes
                // "Downloading". Scaling by 0.7 then gives 42, shown as "42%". With all 10 parts
                // the package name is kept and the bar stops at 70.
                liTaskPackageProgress = Convert.ToInt32((Convert.ToDouble(localpackagefiles) / Convert.ToDouble(allpackagefiles)) * Convert.ToDouble(100));
                if (liTaskPackageProgress < 100)
                {
                    lsTaskPackageName = "Downloading";
                }
                // After scaling, the bar never passes 70, so the cap at 100 below is a bound only.
                liTaskPackageProgress = Convert.ToInt32(Convert.ToDouble(liTaskPackageProgress) * Convert.ToDouble(0.7));
                if (liTaskPackageProgress > 100)
                {
                    liTaskPackageProgress = 100;
                }

                // At 10 or below, the bar shows the placeholder "." instead of a percentage.
                if (liTaskPackageProgress > 10)
                {
                    lsTaskPackageProgressText = liTaskPackageProgress.ToString() + "%";
                }
            }


            // Holds the computer's donotdisturb meta value; only the exact text "true" counts as
            // paused below.
            string lsDoNotDisturb = "";
            foreach (DataRow drComputerMeta in datenbank.GetDataTable("select * from trc_computermeta where computerid='" + lsComputerId + "' and name='donotdisturb'", true).Rows)
            {
                lsDoNotDisturb = drComputerMeta["value"].ToString();
            }

            string lsDonotdisturbdatetime = "";
            writeToLogFile("select * from pe_scheduledtask where taskname='computer" + lsComputerId + "' and tasktype='undonotdisturb'", ClueLogLevel._2_INFO);
            // The scheduled undo task for this computer supplies the time at which the pause ends,
            // shown as HH:mm.
            foreach (DataRow dr in datenbank.GetDataTable("select * from pe_scheduledtask where taskname='computer" + lsComputerId + "' and tasktype='undonotdisturb'", true).Rows)
            {
                writeToLogFile("found " + dr["schedulestart"].ToString(), ClueLogLevel._2_INFO);
                try
                {
                    DateTime ldtUn = Convert.ToDateTime(dr["schedulestart"].ToString());
                    lsDonotdisturbdatetime = ldtUn.ToString("HH:mm");
                }
                catch
                { }
                // If schedulestart cannot be parsed as a date and no earlier row set a time, the
                // raw column text is shown instead.
                if (lsDonotdisturbdatetime == "")
                {
                    lsDonotdisturbdatetime = dr["schedulestart"].ToString();
                }

            }

            // Feature flags for the action buttons; each starts off and is switched on only by the
            // profile configuration, the permission check or the message count below.
            bool pkgStoreActivated = false;
            bool bkpRestoreActivated = false;
            bool pinboardManagerActivated = false;
            bool requestAccessActivated = false;
            bool patchingManagerActivated = false;

            DataSet dsMessage = new DataSet();
            try
            {
                // Any failure while loading messages is swallowed, and dsMessage then stays an
                // empty DataSet.
                dsMessage = pinboardGetDataPersonalItems(lsClient, lsComputerId, loProfile, false, "", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                if (dsMessage.Tables["pin_message"].Rows.Count > 0)
                {
                    // Having at least one message turns on the Messages tab. The message set is
                    // written to %TEMP%\messages_<computer id>.xml, deleting the old file first;
                    // both file steps ignore errors.
                    pinboardManagerActivated = true;
                    try
                    {
                        File.Delete(Environment.ExpandEnvironmentVariables("%TEMP%\\messages_" + lsComputerId + ".xml"));
                    }
                    catch
                    { }
                    try
                    {
                        dsMessage.WriteXml(Environment.ExpandEnvironmentVariables("%TEMP%\\messages_" + lsComputerId + ".xml"));
                    }
                    catch
                    { }
                }
            }
            catch
            { }

            writeToLogFile("trayiconget profileid " + loProfile, ClueLogLevel._2_INFO);
            // Each profile configuration row turns on a feature only when its sValue equals the
            // fixed id tested for that sName. The name is compared in lower case, while the value
            // is compared with exact case.
            foreach (DataRow drDeliveriesServer in datenbank.GetDataTable("SELECT * FROM pe_Configuration WHERE profile_id='" + loProfile + "'", true).Rows)
            {
                switch (drDeliveriesServer["sName"].ToString().ToLower())
                {
                    case "packagestore":
                        if (drDeliveriesServer["sValue"].ToString() == "f8390659-bd21-4a6f-a0ac-d74449f64cbf")
                        {
                            pkgStoreActivated = true;
                        }
                        break;
                    case "backuprestore":
                        if (drDeliveriesServer["sValue"].ToString() == "d735ecc5-dde7-4b66-98e7-0ab814283fdc")
                        {
                            bkpRestoreActivated = true;
                        }
                        break;
                    case "request":
                        if (drDeliveriesServer["sValue"].ToString() == "d735ecc5-dde7-4b66-98e7-0ab814283fdc")
                        {
                            requestAccessActivated = true;
                        }
                        break;
                    case "patching":
                        if (drDeliveriesServer["sValue"].ToString() == "c5ad16ae-5704-483d-b669-f2abb5fd2378")
                        {
                            patchingManagerActivated = true;
                        }
                        break;
                }
            }



            // Any permission state other than "hidden" also turns on the Messages tab, even when
            // there are no messages.
            if (clsPermission.GetItemState("pinboardmanager", sViewtype, sPermission, sPermissionsub, sPermissionsubsub, sPermissionselected, sPermissionsubselected, sPermissionsubsubselected, ref dsPermission) != "hidden")
            {
                pinboardManagerActivated = true;
            }

                

            // These two styles are mutually exclusive. With a pending reboot the reboot notice div
            // becomes visible and the main tab control is hidden; otherwise the reverse applies.
            string lsDisplayActions = "display: none;";
            string lsDisplayReboot = "";
            if (tableReboot.Rows.Count > 0)
            {
                lsDisplayActions = "";
                lsDisplayReboot = "display: none;";
            }

            lsb.AppendLine("<div id='reboottab' style='height: 100px; width: 100%;" + lsDisplayActions + "'>");
            lsb.AppendLine("<center><br /><br /><img src='/fragments2/content/images/ajax-loader.gif' /><br /><br />" + clsString.TranslateItem("thankyouforreboot", "global", lsLanguage, ref tableTranslation) + "</center>");
            lsb.AppendLine("</div>");

            lsb.AppendLine("<div class='tabControl' style='height: 100px;" + lsDisplayReboot + "' id='maintab'>");

            if (pinboardManagerActivated)
            {
                // An empty translation, for example when menu.xml could not be loaded, falls back
                // to the English tab name.
                string lsTranslation = clsString.TranslateItem("messages", "global", lsLanguage, ref tableTranslation);
                if (lsTranslation == "")
                {
                    lsTranslation = "Messages";
                }
                lsb.AppendLine("<div class='tabControlTab' name='" + lsTranslation + "' >");

                lsb.AppendLine("<div style='width: 40%; height: " + actionareaheight + "px; overflow-y: scroll; float: left;'>");

                lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                string mycolor = "#ffffff";
                string lsPinboardmessageidsingle = "";
                // Messages are sorted by ihelper_order ascending, then inumber descending. The
                // first row in that order becomes the preselected message whose content fills the
                // right pane.
                foreach (DataRow drMessages in dsMessage.Tables["pin_message"].Select("", "ihelper_order asc, inumber desc"))
                {
                    if (lsPinboardmessageidsingle == "")
                    {
                        lsPinboardmessageidsingle = drMessages["id"].ToString();
                    }
                    string lsSubject = "";
                    try
                    {
                        // The subject comes from the content row matching this message and the
                        // numeric language code; if no such row exists, the indexer throws and the
                        // subject stays empty.
                        lsSubject = dsMessage.Tables["pin_messagecontent"].Select("message_id='" + drMessages["id"].ToString() + "' and ilanguage='" + llLanguageCode.ToString() + "'")[0]["sTitle"].ToString();
                    }
                    catch
                    { }
                    // Rows alternate background colours, starting with #eeeeee on the first row.
                    if (mycolor == "#eeeeee")
                    {
                        mycolor = "#ffffff";
                    }
                    else
                    {
                        mycolor = "#eeeeee";
                    }

                    string lsListIcon = "/fragments2/content/images/mail.svg";
                    try
                    {
                        switch (drMessages["shelper_tasktype"].ToString().ToLower())
                        {
                            case "install":
                                lsListIcon = "/fragments2/content/images/install.svg";
                                break;
                            case "reboot":
                                lsListIcon = "/fragments2/content/images/reboot.svg";
                                break;
                            default:

                                break;
                        }
                    }
                    catch
                    { }
                    // An iNumber of 99999 is shown as a blank priority cell.
                    string lsPriority = drMessages["iNumber"].ToString();
                    if (lsPriority == "99999")
                    {
                        lsPriority = "";
                    }
                    // Unread messages, where ihelper_read is "0", get a bold subject.
                    if (drMessages["ihelper_read"].ToString()=="0")
                    { lsSubject = "<strong>" + lsSubject + "</strong>"; }

                    lsb.AppendLine("<tr style='height: 36px; max-height: 36px; overflow: hidden; background-color: " + mycolor + ";'>");
                    lsb.AppendLine("<td style='width: 36px;'><img src='" + lsListIcon + "' style='width: 22px; height: 22px;' /></td><td>" + lsPriority + "</td>");
                    // The argument object is serialised to JSON, then encoded again as a
                    // double-quoted JavaScript string with HTML-sensitive characters escaped. It
                    // can therefore sit inside the single-quoted onclick attribute, and
                    // pinboardselectedclick receives JSON text rather than an object.
                    string lsMessageArgs = JsonConvert.ToString(JsonConvert.SerializeObject(new { clientid = lsClient ?? "", messageid = drMessages["id"].ToString(), computerid = lsComputerId ?? "", language = lsLanguage ?? "" }), '"', StringEscapeHandling.EscapeHtml);
                    lsb.AppendLine("<td style='cursor: pointer; max-height: 36px; overflow: hidden;' onclick='pinboardselectedclick(event," + lsMessageArgs + ")'>" + lsSubject + "</td>");
                    lsb.AppendLine("</tr>");
                }
                lsb.AppendLine("</table>");
                // The hidden div carries the preselected message id for the page's script; it is
                // empty when there are no messages.
                lsb.AppendLine("<div style='display: none;' id='myhidmessageid'>" + lsPinboardmessageidsingle + "</div>");
                lsb.AppendLine("</div>");

                lsb.AppendLine("<div style='vertical-align: top; padding-left: 12px; display: block; float: left; width: 56%; height: " + actionareaheight + "px; overflow-y: scroll;'>");
                lsb.AppendLine("<div id='messagecontent'>");
                if (lsPinboardmessageidsingle != "")
                {
                    // The preselected message's content is rendered on the server, so the right
                    // pane is already filled when the panel opens.
                    DataTable dt = pinboardGetDataMessage(lsClient, lsComputerId, lsPinboardmessageidsingle, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                    lsb.AppendLine(pinboardGetHTMLPersonalContent(dt, lsClient, lsPinboardmessageidsingle, lsLanguage, lsApplicationPath, lsMapPath));
                }
                lsb.AppendLine("</div>");
                lsb.AppendLine("</div>");

                lsb.AppendLine("</div>");
            }

            if (lsTaskPackageid != "")
            {

                lsb.AppendLine("<div class='tabControlTab' name='Status' >");

                lsb.AppendLine("<table style=''>");

                string lsimage = lsApplicationPath + "/FentatiaData/clients/" + lsClient + "/pesetup/packages/" + lsTaskPackageid + "_256.png";

                if (lsTaskPackageImage.ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
                {
                    lsimage = lsApplicationPath + "/content/images/windows.svg";
                }
                lsb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
                lsb.AppendLine("<tr style='background-color: #eeeeee; height: 30px;'><td><img src='" + lsApplicationPath + "/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' />" + lsTaskPackageName + "</td></tr>");
                lsb.AppendLine("<tr style='background-color: #ffffff; height: 30px;'><td>" + lsTaskPackageSubText + "</td></tr>");
                lsb.AppendLine("<tr style='background-color: #eeeeee; height: 30px;'><td><div style='width: 100%; background-color: #cccccc; position: relative;'><div style='width: " + liTaskPackageProgress + "%; background-color: #5aa1dd; position: relative; text-align: center;'>" + lsTaskPackageProgressText + "</div></div></td></tr>");
                lsb.AppendLine("</table>");
                lsb.AppendLine("</div>");
            }

            // Same English fallback as the Messages tab when no translation is found.
            string actiontitle = clsString.TranslateItem("actions", "global", lsLanguage, ref tableTranslation);
            if (actiontitle == "")
            {
                actiontitle = "Actions";
            }

            lsb.AppendLine("<div class='tabControlTab' name='" + actiontitle + "' >");

            lsb.AppendLine("<table style=''>");
            lsb.AppendLine("<tr>");
            lsb.AppendLine("<td style='width: 155px; padding-left: 8px; vertical-align: top;'><img src='" + lsApplicationPath + "/FentatiaData/clients/" + lsClient + "/logo.png' style='width: 150px; height: 60px;' />");

            lsb.AppendLine("<br />");
            lsb.AppendLine("<br />");
            lsb.AppendLine("<br />");

            // Pause controls appear unless the client's allowdonotdisturb value is "0". While
            // paused, the panel shows the end time and an undo button; otherwise it shows a
            // duration picker with an OK button.
            if ((lsTimelimit != "0"))
            {
                if (lsDoNotDisturb == "true")
                {
                    lsb.AppendLine("Pause bis " + lsDonotdisturbdatetime + "<br />");
                    lsb.AppendLine("<div class='divButton' onclick='setdonotdisturb(\"false\")' style='width: 100%'>" + clsString.TranslateItem("undonotdisturb", "global", lsLanguage, ref tableTranslation) + "</div>");
                }
                else
                {

                    // Only "english" gets the English label; every other language name gets the
                    // German one.
                    if (lsLanguage == "english")
                    {
                        lsb.AppendLine("Pause for <br />");
                    }
                    else
                    {
                        lsb.AppendLine("Pause für <br />");
                    }

                    lsb.AppendLine("<table style='width: 100%'><tr>");
                    // The select's id "duration" and the setdonotdisturb calls tie this markup to
                    // the page's script; option values are durations in minutes.
                    lsb.AppendLine("<td><select class='chosen' style='width: 100%;' onclick='durationchanged()' id='duration'>");
                    lsb.AppendLine("<option value='5'>5 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("<option value='15'>15 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("<option value='30'>30 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("<option value='60'>1 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("<option value='120'>2 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("<option value='240'>4 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("<option value='480'>8 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref tableTranslation) + "</option>");
                    lsb.AppendLine("</select></td>");
                    lsb.AppendLine("<td><div class='divButton' style='width: 34px; height: 34px;' onclick='setdonotdisturb(\"true\")'>OK</div></td>");
                    lsb.AppendLine("</tr>");
                    lsb.AppendLine("</table>");
                }
            }
            lsb.AppendLine("</td>");
            lsb.AppendLine("<td style='vertical-align: top;'>");

            lsb.AppendLine("<table name='actions' style='width: 100%; padding-left: 10px;'>");

            lsb.AppendLine("<tr><td>");

            // From here on this flag is true, so the pinboard button below is emitted whatever the
            // earlier checks decided.
            pinboardManagerActivated = true;
            if (pkgStoreActivated)
            {
                // Every button opens the DeliveriesServer prefix plus a path through openbrowser.
                // Query values go through urlQueryValue, so ids and names with spaces or "&" do
                // not break the query string.
                lsb.AppendLine("<div class='divButton' onclick='openbrowser(\"" + lsRefreshtimeServer + "/deliveries/packagestore?cid=" + urlQueryValue(lsComputerId) + "\",\"default\")' style='width: 100px; height: 60px'><img src='/fragments2/content/images/software.svg' style='width: 52px; height: 52px;' /></div><div style='width: 100px; max-width: 100px; text-align: center; text-overflow: ellipsis; font-family: \"News Cycle\", sans-serif; letter-spacing: 0.3px; text-transform: uppercase; height: 24px; max-height: 24px; overflow: hidden;'>" + clsString.GetMenuItem("shop", ref tableMenu, "title", lsLanguage) + "</div>");
            }
            if (bkpRestoreActivated)
            {
                // The backup/restore URL also carries the session id, the language name and
                // online=true.
                StringBuilder backupRestoreUrl = new StringBuilder();
                backupRestoreUrl.Append("/deliveries/backuprestore");
                backupRestoreUrl.Append("?cid=");
                backupRestoreUrl.Append(urlQueryValue(lsComputerId));
                backupRestoreUrl.Append("&sid=");
                backupRestoreUrl.Append(urlQueryValue(lsSID));
                backupRestoreUrl.Append("&lng=");
                backupRestoreUrl.Append(urlQueryValue(lsLanguage));
                backupRestoreUrl.Append("&online=true");
                lsb.AppendLine("<div class='divButton' onclick='openbrowser(\"" + lsRefreshtimeServer + backupRestoreUrl.ToString() + "\",\"default\")' style='width: 100px; height: 60px'><img src='/fragments2/content/images/backup.svg' style='width: 52px; height: 52px;' /></div><div style='width: 100px; max-width: 100px; text-align: center; text-overflow: ellipsis; font-family: \"News Cycle\", sans-serif; letter-spacing: 0.3px; text-transform: uppercase; height: 24px; max-height: 24px; overflow: hidden;'>" + clsString.TranslateItem("backuprestoretitle", "deliveries.settings.profile", lsLanguage, ref tableTranslation) + "</div>");
            }
            lsb.AppendLine("</td><td>");
            if (pinboardManagerActivated)
            {
                StringBuilder pinboardUrl = new StringBuilder();
                string pinboardUrlLink = "/deliveries/pinboardgui";
                pinboardUrl.Append(pinboardUrlLink);
                pinboardUrl.Append("?cid=");
                pinboardUrl.Append(urlQueryValue(lsComputerId));
                pinboardUrl.Append("&sid=");
                pinboardUrl.Append(urlQueryValue(lsSID));
                pinboardUrl.Append("&lng=");
                pinboardUrl.Append(urlQueryValue(lsLanguage));
                pinboardUrl.Append("&computername=");
                pinboardUrl.Append(urlQueryValue(lsComputerName));
                pinboardUrl.Append("&username=");
                pinboardUrl.Append(urlQueryValue(lsUserName));
                lsb.AppendLine("<div class='divButton' onclick='openbrowser(\"" + lsRefreshtimeServer + pinboardUrl.ToString() + "\",\"default\")' style='width: 100px; height: 60px'><img src='/fragments2/content/images/pinboard.svg' style='width: 52px; height: 52px;' /></div><div style='width: 100px; max-width: 100px; text-align: center; text-overflow: ellipsis; font-family: \"News Cycle\", sans-serif; letter-spacing: 0.3px; text-transform: uppercase; height: 24px; max-height: 24px; overflow: hidden;'>" + clsString.GetMenuItem("pinboard", ref tableMenu, "title", lsLanguage) + "</div>");
            }
            if (patchingManagerActivated)
            {
                // Patching and request URLs add the computer and user names and an empty domain
                // parameter.
                StringBuilder patchingUrl = new StringBuilder();
                string patchingUrlLink = "/deliveries/patching";
                patchingUrl.Append(patchingUrlLink);
                patchingUrl.Append("?cid=");
                patchingUrl.Append(urlQueryValue(lsComputerId));
                patchingUrl.Append("&sid=");
                patchingUrl.Append(urlQueryValue(lsSID));
                patchingUrl.Append("&lng=");
                patchingUrl.Append(urlQueryValue(lsLanguage));
                patchingUrl.Append("&computername=");
                patchingUrl.Append(urlQueryValue(lsComputerName));
                patchingUrl.Append("&username=");
                patchingUrl.Append(urlQueryValue(lsUserName));
                patchingUrl.Append("&domain=");
                patchingUrl.Append("");
                lsb.AppendLine("<div class='divButton' onclick='openbrowser(\"" + lsRefreshtimeServer + patchingUrl.ToString() + "\",\"default\")' style='width: 100px; height: 60px'><img src='/fragments2/content/images/patching.svg' style='width: 52px; height: 52px;' /></div><div style='width: 100px; max-width: 100px; text-align: center; text-overflow: ellipsis; font-family: \"News Cycle\", sans-serif; letter-spacing: 0.3px; text-transform: uppercase; height: 24px; max-height: 24px; overflow: hidden;'>" + clsString.GetMenuItem("patching", ref tableMenu, "title", lsLanguage) + "</div>");
            }
            if (requestAccessActivated)
            {
                StringBuilder requestAccessUrl = new StringBuilder();
                string requestAccessLink = "/shop/request";
                requestAccessUrl.Append(requestAccessLink);
                requestAccessUrl.Append("?cid=");
                requestAccessUrl.Append(urlQueryValue(lsComputerId));
                requestAccessUrl.Append("&sid=");
                requestAccessUrl.Append(urlQueryValue(lsSID));
                requestAccessUrl.Append("&lng=");
                requestAccessUrl.Append(urlQueryValue(lsLanguage));
                requestAccessUrl.Append("&computername=");
                requestAccessUrl.Append(urlQueryValue(lsComputerName));
                requestAccessUrl.Append("&username=");
                requestAccessUrl.Append(urlQueryValue(lsUserName));
                requestAccessUrl.Append("&domain=");
                requestAccessUrl.Append("");
                lsb.AppendLine("<div class='divButton' onclick='openbrowser(\"" + lsRefreshtimeServer + requestAccessUrl.ToString() + "\",\"default\")' style='width: 100px; height: 60px'><img src='/fragments2/content/images/ticket.svg' style='width: 52px; height: 52px;' /></div><div style='width: 100px; max-width: 100px; text-align: center; text-overflow: ellipsis; font-family: \"News Cycle\", sans-serif; letter-spacing: 0.5px; text-transform: uppercase; max-height: 24px; overflow: hidden;'>" + clsString.GetMenuItem("request", ref tableMenu, "title", lsLanguage) + "</div>");
            }

            lsb.AppendLine("</td></tr>");

            lsb.AppendLine("</table>");

            lsb.AppendLine("</td>");
            lsb.AppendLine("</tr>");
            lsb.AppendLine("</table>");


            lsb.AppendLine("</div>");

            // The Last Actions tab embeds the computer's task list, built by the package store
            // helpers at the shared pane height.
            lsb.AppendLine("<div class='tabControlTab' name='" + clsString.TranslateItem("lastactions", "global", lsLanguage, ref tableTranslation) + "'>");
            DataTable tableRead100101 = packagestoreGetDataTask(lsClient, lsComputerId, datenbank.ConnectionString, true);
            lsb.AppendLine(packagestoreGetHTMLTask(tableRead100101, lsClient, lsLanguage, lsApplicationPath, lsMapPath, actionareaheight, true));
            lsb.AppendLine("</div>");

            lsb.AppendLine("<div class='tabControlTab' name='" + clsString.TranslateItem("informationinventory", "global", lsLanguage, ref tableTranslation) + "'>");
            // The inventory tab embeds the computer info table together with the agent version
            // passed in by the caller.
            DataTable tableRead1001012 = GetDataComputerInfo(lsComputerId, lsClient, datenbank.ConnectionString, lsApplicationPath, lsMapPath);
            lsb.AppendLine(GetHTMLComputerInfo(tableRead1001012, lsComputerId, lsClient, lsAgentVersion, datenbank.ConnectionString, "", lsLanguage, lsApplicationPath, lsMapPath, "", 92, 0, false, 0));
            lsb.AppendLine("</div>");

            lsb.AppendLine("</div>");

            // Restores the default isolation level on this connection before it is disconnected
            // and released.
            datenbank.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            datenbank.Connected = false;
            datenbank = null;

            return lsb.ToString();
        }

        /// <summary>
        /// Percent-encodes a value for a URL query string and maps null to an empty string; for
        /// example "a b&amp;c" becomes "a%20b%26c".
        /// </summary>
        private static string urlQueryValue(string value)
        {
            return value == null ? "" : Uri.EscapeDataString(value);
        }

    
}
}

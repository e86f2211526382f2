/*
 * Builds the data tables and HTML fragments for several list views of a web UI: printers,
 * computers with their printer counts, transfer permissions, file attachments on disk, and ticket
 * history. Each get-data method opens a clsDB connection, switches it to READ UNCOMMITTED,
 * queries, adds helper columns, then restores READ COMMITTED and disconnects. Each get-HTML method
 * loads a translation table from content\menu.xml and renders a scrollable, row-striped table
 * whose click handlers pass JSON strings to client-side functions. The methods work in pairs
 * through column names: printerGetDataComputers feeds printerGetHTMLComputers,
 * transferGetDataPermissions feeds transferGetHTMLPermissions, and commonGetDataAttachement feeds
 * commonGetHTMLAttachement.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using WelraNex;

namespace elements
{
  public partial class clsWebElements
  {
    public static string printerGetHTMLPrinters(DataTable loDataTable, string lsSelectedPrinterId, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
      // Starts as an empty table so TranslateItem still gets a table when menu.xml is missing. If
      // the file fails to parse or has fewer than two tables, the exception is swallowed and the
      // table stays empty.
      DataTable menu = new DataTable();
      if (File.Exists(lsMapPath + "\\content\\menu.xml"))
      {
        try
        {
          DataSet mydataset = new DataSet();
          mydataset.ReadXml(lsMapPath + "\\content\\menu.xml");
          menu = mydataset.Tables[1].Copy();
        }
        catch { }
      }
      StringBuilder html = new StringBuilder();
      html.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
      html.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
      // Stripe toggle: because it starts at #eeeeee, the first row gets #ffffff, the second
      // #eeeeee, and so on.
      string lsColor = "#eeeeee";
      foreach (DataRow dr in loDataTable.Rows)
      {
        if (lsColor == "#eeeeee")
        {
          lsColor = "#ffffff";
        }
        else
        {
          lsColor = "#eeeeee";
        }
        string lsSelectedColor = lsColor;
        string lsSelectedRow = "printerrow";
        // The selection test is a plain string comparison against the printer_id text. The
        // highlight replaces only this row's colour; lsColor keeps toggling, so the stripes on the
        // rows after it are unchanged.
        if (lsSelectedPrinterId == dr["printer_id"].ToString())
        {
          lsSelectedColor = "#5aa1dd";
          lsSelectedRow = "printerrowActive";
        }
        html.AppendLine("<tr style='background-color: " + lsSelectedColor + "; height: 36px;' id='printerrow" + dr["printer_id"].ToString() + "' class='" + lsSelectedRow + "'  >");
        html.AppendLine("<td style='min-width: 36px;'><img src='" + dr["shelper_image"].ToString() + "' style='padding: 4px; width: 22px; height: 22px;' /></td>");
        // The handler argument is a JSON string inside a double-quoted JS string inside a
        // single-quoted HTML attribute. Each C# \\\" emits \" so the JS string holds a literal
        // quote. For client c1, printer 5 and language english this yields
        // printerclick(event,"{\"clientid\":\"c1\",\"printerid\":\"5\",\"language\":\"english\"}").
        // The hidden search-tag div is appended inside the clickable cell, right after the name.
        html.AppendLine("<td style='cursor: pointer;' onclick='printerclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + dr["printer_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' >" + dr["sPrinterName"].ToString() + dr["shelper_searchtag"].ToString() + "</td>");
        html.AppendLine("<td style='min-width: 36px;'>" + dr["icount"].ToString() + "</td>");
        // The edit and delete buttons pass the same JSON plus a dialog name to jsoncommondialog.
        // Their tooltips are translated through the menu table loaded above.
        html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + dr["printer_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerEditDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
        html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + dr["printer_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
        html.AppendLine("</tr>");
      }
      html.AppendLine("</table>");
      html.AppendLine("</div>");
      return html.ToString();
    }
    public static DataTable printerGetDataComputers(string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
    {
      // The connection must be set up in this order: connection string, 1800 timeout, then
      // Connected = true, before any command runs.
      clsWebElements.writeToLogFile("start printerGetDataComputers", ClueLogLevel._2_INFO);
      clsDB myDB = new clsDB("");
      myDB.ConnectionString = lsConnectionString;
      myDB.TimeOut = 1800;
      myDB.Connected = true;
      // Dirty reads apply to every query on this session. The level is set back to READ COMMITTED
      // after the main query, before disconnecting.
      myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
      // Defaults to 90. If cus_General holds matching rows, the last row's sValue wins. The value
      // is only converted to int later, inside a try, so a non-numeric setting leaves
      // simage_online empty for every row.
      string lsMinutes = "90";
      foreach (DataRow dr in myDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + sqlEscape(lsClientId) + "' AND [sName]='hostdeaddays'", true).Rows)
      {
        lsMinutes = dr["sValue"].ToString();
      }
      string lsSQL = "";
      // Besides all computer columns, the query adds the columns below. RebootPending is the first
      // PendingFileRenameOperations registry value, or null. iPrintCount counts printer relations.
      // hasTouch is the Id of the first driver in the given class, excluding the listed device-id
      // patterns, or null. isWorkStation is a count of matching WMI rows.
      lsSQL += "SELECT *, [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
      lsSQL += "(SELECT TOP(1) [Value] FROM [trc_rawRegistry] WHERE [Name]='PendingFileRenameOperations' AND trc_rawRegistry.[ComputerId]=[trc_Computer].[Id]) RebootPending, ";
      lsSQL += "(SELECT COUNT(*) FROM [pe_printerrelationcomputer] WHERE [computer_id]=[trc_Computer].[Id]) [iPrintCount], ";
      lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
      lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
      lsSQL += "FROM [trc_Computer] ";
      // The LEFT JOIN attaches at most one terminal session per computer: one with state
      // connected, active or busy and a non-empty user name. Computers without such a session
      // still appear, with null session columns.
      lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
      // A computer counts as live when Deleted is NULL or 'false'. Results are ordered by Name.
      lsSQL += "WHERE  [clientid]='" + sqlEscape(lsClientId) + "' AND ([Deleted] IS NULL OR [Deleted]='false') ";
      lsSQL += "ORDER BY [Name] ASC";
      DataTable dataTable = myDB.GetDataTable(lsSQL, true);
      myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
      myDB.Connected = false;
      myDB = null;
      //additional columns
      dataTable.Columns.Add("shelper_image", typeof(string));
      dataTable.Columns.Add("simage_online", typeof(string));
      dataTable.Columns.Add("simage_patchgroup", typeof(string));
      dataTable.Columns.Add("shelper_patchgroup", typeof(string));
      dataTable.Columns.Add("shelper_statusimage", typeof(string));
      dataTable.Columns.Add("scolor", typeof(string));
      dataTable.Columns.Add("shelper_openpatches", typeof(string));
      dataTable.Columns.Add("simage_os", typeof(string));
      dataTable.Columns.Add("shelper_remotetext", typeof(string));
      dataTable.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
      dataTable.Columns.Add("shelper_searchtag", typeof(string));
      clsReport report = new clsReport("");
      clsString ClStr = new clsString();
      foreach (DataRow dataRow in dataTable.Rows)
      {
        try
        {
          // GetImageForPC returns a file name that is prefixed with the images folder. Null source
          // values become "" through ToString. If the call throws, the column stays DBNull and
          // later renders as an empty src.
          dataRow["shelper_image"] = lsApplicationPath + "/Content/images/" + ClStr.GetImageForPC(dataRow["HasBattery"].ToString(), dataRow["PCManufacturer"].ToString(), dataRow["PCModel"].ToString(), dataRow["OperatingSystem"].ToString(), dataRow["hastouch"].ToString(), dataRow["isworkstation"].ToString());
        }
        catch { }
        try
        {
          // A DBNull lastpingdate makes Convert.ToDateTime throw. The catch then leaves
          // simage_online unset for that row without stopping the loop.
          dataRow["simage_online"] = "<img src=\"" + lsApplicationPath + "/Content/images/" + ClStr.GetImageForOnline(Convert.ToDateTime(dataRow["lastpingdate"]), 10, Convert.ToInt32(lsMinutes), false, "", "", dataRow["WorkstationName"].ToString(), dataRow["UserName"].ToString(), dataRow["Domain"].ToString()) + "\" />";
        }
        catch { };
        dataRow["simage_os"] = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" />";
        dataRow["bhelper_remoteimgvisible"] = false;
        dataRow["shelper_remotetext"] = "";
        string tag = dataRow["name"].ToString();
        // Hidden tag holding the computer name for client-side search. For a name PC01 this
        // produces <div style="display: none" class="searchtagcomputer">'{
        // "MainContent_txtSearchComputer":"PC01"}'</div>.
        dataRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagcomputer\">" + @"'{ ""MainContent_txtSearchComputer"":""" + tag + @"""}'" + "</div>";
      }
      ClStr = null;
      // Makes string comparisons in later Select/filter calls on this table ignore case.
      dataTable.CaseSensitive = false;
      // The rows are copied column by column into an empty clone with the same schema. A row whose
      // copy throws is dropped instead of failing the whole result.
      DataTable myTable2 = dataTable.Clone();
      foreach (DataRow row in dataTable.Rows)
      {
        try
        {
          DataRow newRow = myTable2.NewRow();
          foreach (DataColumn col in dataTable.Columns)
          {
            newRow[col.ColumnName] = row[col.ColumnName];
          }
          myTable2.Rows.Add(newRow);
        }
        catch { }
      }
      return myTable2;
    }
    public static string printerGetHTMLComputers(DataTable loDataTable, string lsSelectedComputerId, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
      // Same tolerant menu.xml load as in printerGetHTMLPrinters.
      DataTable menu = new DataTable();
      if (File.Exists(lsMapPath + "\\content\\menu.xml"))
      {
        try
        {
          DataSet mydataset = new DataSet();
          mydataset.ReadXml(lsMapPath + "\\content\\menu.xml");
          menu = mydataset.Tables[1].Copy();
        }
        catch { }
      }
      StringBuilder html = new StringBuilder();
      html.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
      html.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
      string lsColor = "#eeeeee";
      foreach (DataRow dr in loDataTable.Rows)
      {
        if (lsColor == "#eeeeee")
        {
          lsColor = "#ffffff";
        }
        else
        {
          lsColor = "#eeeeee";
        }
        string lsSelectedColor = lsColor;
        string lsSelectedRow = "computerrow";
        // Selection uses the computer's id column. The active row gets the computerrowActive class
        // and the highlight colour.
        if (lsSelectedComputerId == dr["id"].ToString())
        {
          lsSelectedColor = "#5aa1dd";
          lsSelectedRow = "computerrowActive";
        }
        html.AppendLine("<tr style='background-color: " + lsSelectedColor + "; height: 36px;'  id='computerrow" + dr["id"].ToString() + "' class='" + lsSelectedRow + "'  >");
        html.AppendLine("<td style='width: 36px;'><img src='" + dr["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
        // Uses the same JSON-in-attribute escaping as the printer list, passing computerid to
        // computerclick.
        html.AppendLine("<td style='cursor: pointer;' onclick='computerclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' >" + dr["Name"].ToString() + dr["shelper_searchtag"].ToString() + "</td>");
        // iPrintCount comes from the printer-relation subquery in printerGetDataComputers.
        html.AppendLine("<td style='width: 36px;'>" + dr["iPrintCount"].ToString() + "</td>");
        html.AppendLine("</tr>");
      }
      html.AppendLine("</table>");
      html.AppendLine("</div>");
      return html.ToString();
    }
    public static DataTable transferGetDataPermissions(string lsClientId, string lsTransferId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
      clsString ClStr = new clsString();
      clsDB myDB = new clsDB("");
      myDB.ConnectionString = lsConnectionString;
      myDB.TimeOut = 1800;
      myDB.Connected = true;
      myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
      // Loads every aspnet_users row and the client's pe_login rows once, so the loop below can
      // resolve names in memory. Permissions of type owner are excluded.
      DataTable dataTable1 = myDB.GetDataTable("SELECT * FROM aspnet_users", true);
      DataTable dataTable2 = myDB.GetDataTable("SELECT * FROM pe_login WHERE [client_id]='" + sqlEscape(lsClientId) + "'", true);
      DataTable dataPermission = myDB.GetDataTable("SELECT * FROM tic_TransferPermission Where [TransferId]='" + sqlEscape(lsTransferId) + "' and permissiontype<>'owner'", true);
      dataPermission.Columns.Add("shelper_image", typeof(string));
      dataPermission.Columns.Add("shelper_user", typeof(string));
      dataPermission.Columns.Add("shelper_deletebutton", typeof(string));
      foreach (DataRow dataRow in dataPermission.Rows)
      {
        dataRow["shelper_image"] = lsApplicationPath + "/content/images/person_green.svg";
        // The display name falls back through three steps, and a later match overrides an earlier
        // one. It starts as the raw userid, is replaced by sLogin when loginid matches, and then
        // by username when userid matches. Select(...)[0] throws when nothing matches, and the
        // catch keeps the previous value.
        dataRow["shelper_user"] = dataRow["userid"].ToString();
        try
        {
          dataRow["shelper_user"] = dataTable2.Select("login_id='" + dataRow["loginid"].ToString() + "'")[0]["sLogin"].ToString();
        }
        catch { }
        try
        {
          dataRow["shelper_user"] = dataTable1.Select("userid='" + dataRow["userid"].ToString() + "'")[0]["username"].ToString();
        }
        catch { }
      }
      // The isolation level is restored only after the lookups, which run against in-memory tables
      // anyway.
      myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
      myDB.Connected = false;
      myDB = null;
      return dataPermission;
    }
    public static string transferGetHTMLPermissions(DataTable loDataTable, string lsClientId, string lsPermissionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
      DataTable menu = new DataTable();
      if (File.Exists(lsMapPath + "\\content\\menu.xml"))
      {
        try
        {
          DataSet mydataset = new DataSet();
          mydataset.ReadXml(lsMapPath + "\\content\\menu.xml");
          menu = mydataset.Tables[1].Copy();
        }
        catch { }
      }
      StringBuilder html = new StringBuilder();
      html.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
      html.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
      // A fixed header row with an empty icon column and two empty button columns.
      html.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
      html.AppendLine("<td style='width: 36px;'></td>");
      html.AppendLine("<td>User</td>");
      html.AppendLine("<td>Date</td>");
      html.AppendLine("<td>Size</td>");
      html.AppendLine("<td style='width: 36px;'></td>");
      html.AppendLine("<td style='width: 36px;'></td>");
      html.AppendLine("</tr>");
      string lsColor = "#eeeeee";
      foreach (DataRow dr in loDataTable.Rows)
      {
        if (lsColor == "#eeeeee")
        {
          lsColor = "#ffffff";
        }
        else
        {
          lsColor = "#eeeeee";
        }
        html.AppendLine("<tr style='background-color: " + lsColor + "'>");
        html.AppendLine("<td style='width: 36px;'><img src='" + dr["shelper_image"].ToString() + "' /></td>");
        html.AppendLine("<td>" + dr["shelper_user"].ToString() + "</td>");
        html.AppendLine("<td>" + dr["PermissionType"].ToString() + "</td>");
        // The permission row's id is passed under the key ticketid to the edit and delete dialogs.
        html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"transferEditPermissionDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("delete", "properties", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
        html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"transferDeletePermissionDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
        html.AppendLine("</tr>");
      }
      html.AppendLine("</table>");
      html.AppendLine("</div>");
      return html.ToString();
    }
    public static DataTable commonGetDataAttachement(string lsClientId, string lsType, string lsTicketId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
    {
      // Schema is built up front, so an empty ticket id or a missing folder still returns a table
      // with these columns and no rows.
      DataTable myTable = new DataTable();
      myTable.Columns.Add("file", typeof(string));
      myTable.Columns.Add("fullname", typeof(string));
      myTable.Columns.Add("url", typeof(string));
      myTable.Columns.Add("request_id", typeof(string));
      myTable.Columns.Add("shelper_file", typeof(string));
      myTable.Columns.Add("shelper_size", typeof(string));
      myTable.Columns.Add("shelper_date", typeof(string));
      myTable.Columns.Add("shelper_image", typeof(string));
      myTable.Columns.Add("shelper_deletebutton", typeof(string));
      clsString ClStr = new clsString();
      if (lsTicketId != "")
      {
        // Defaults to the request folder. Only ticket and transfer switch it, so "request" and any
        // other type read from request\<id>.
        string path = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\request\\" + lsTicketId;
        switch (lsType)
        {
          case "ticket":
            path = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\ticket\\" + lsTicketId;
            break;
          case "transfer":
            path = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\transfer\\" + lsTicketId;
            break;
        }
        clsWebElements.writeToLogFile("path is " + path, ClueLogLevel._2_INFO);
        // Both ids must be usable as single folder names before the directory is touched; see
        // isFolderName.
        if (isFolderName(lsClientId) && isFolderName(lsTicketId) && Directory.Exists(path))
        {
          clsWebElements.writeToLogFile("directory exists", ClueLogLevel._2_INFO);
          DirectoryInfo di = new DirectoryInfo(path);
          // Lists only files directly in the folder; subfolders are not read.
          FileInfo[] rgFiles = di.GetFiles("*.*", SearchOption.TopDirectoryOnly);
          foreach (FileInfo fi in rgFiles)
          {
            DataRow newRow = myTable.NewRow();
            newRow["request_id"] = lsTicketId;
            newRow["shelper_file"] = fi.Name;
            try
            {
              switch (lsType)
              {
                case "ticket":
                  newRow["url"] = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/ticket/" + lsTicketId + "/" + fi.Name;
                  break;
                case "transfer":
                  // Transfer files are linked through the download page with the id and file name
                  // in the query string. Ticket and request files link straight to their folder
                  // path.
                  newRow["url"] = lsApplicationPath + "/AspWebForms/Shared/Interface/transferdownload.aspx?request_id=" + lsTicketId + "&filename=" + fi.Name;
                  break;
                default:
                  newRow["url"] = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/request/" + lsTicketId + "/" + fi.Name;
                  break;
              }
            }
            catch { }
            // Overwrites the plain name set above with a link. If url was never set, the href
            // renders empty.
            newRow["shelper_file"] = "<a href=\"" + newRow["url"].ToString() + "\">" + fi.Name + "</a>";
            try
            {
              // Sortable timestamp, for example 2024-01-05 09:03:00.
              newRow["shelper_date"] = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch { }
            // Size text comes from GetSizeAsString given the byte length.
            newRow["shelper_size"] = clsString.GetSizeAsString(fi.Length);
            newRow["file"] = fi.Name;
            newRow["fullname"] = fi.FullName;
            // The icon is chosen from the file name through GetImageForFileType.
            newRow["shelper_image"] = lsApplicationPath + "/content/images/" + ClStr.GetImageForFileType(newRow["file"].ToString());
            myTable.Rows.Add(newRow);
          }
        }
      }
      ClStr = null;
      clsWebElements.writeToLogFile("returing " + myTable.Rows.Count.ToString() + " items ", ClueLogLevel._2_INFO);
      return myTable;
    }
    public static string commonGetHTMLAttachement(DataTable loDataTable, string lsClientId, string lsTicketId, string lsType, bool lbSlim, bool lbForceReadOnly, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
      DataTable menu = new DataTable();
      if (File.Exists(lsMapPath + "\\content\\menu.xml"))
      {
        try
        {
          DataSet mydataset = new DataSet();
          mydataset.ReadXml(lsMapPath + "\\content\\menu.xml");
          menu = mydataset.Tables[1].Copy();
        }
        catch { }
      }
      StringBuilder html = new StringBuilder();
      // Only ticket attachments get an upload button above the table.
      if (lsType == "ticket")
      {
        html.AppendLine("<div style='width: 180px;' class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsTicketId + "\\\",\\\"source\\\":\\\"ticket\\\",\\\"extensions\\\":\\\"\\\",\\\"language\\\":\\\"german\\\"}\",\"uploadFileDialog\",true)' >" + clsString.TranslateItem("addfile", "docuwizard", lsLanguage, ref menu) + "</div>");
        html.AppendLine("<br />");
      }
      html.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
      // Slim mode omits the header row; data rows keep the same columns.
      if (lbSlim == false)
      {
        html.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
        html.AppendLine("<td style='width: 36px;'></td>");
        html.AppendLine("<td>File</td>");
        html.AppendLine("<td>Date</td>");
        html.AppendLine("<td>Size</td>");
        html.AppendLine("<td style='width: 36px;'></td>");
        html.AppendLine("<td style='width: 36px;'></td>");
        html.AppendLine("</tr>");
      }
      string lsColor = "#eeeeee";
      foreach (DataRow dr in loDataTable.Rows)
      {
        if (lsColor == "#eeeeee")
        {
          lsColor = "#ffffff";
        }
        else
        {
          lsColor = "#eeeeee";
        }
        html.AppendLine("<tr style='background-color: " + lsColor + "'>");
        html.AppendLine("<td style='width: 36px;'><img src='" + dr["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
        html.AppendLine("<td>" + dr["shelper_file"].ToString() + "</td>");
        html.AppendLine("<td>" + dr["shelper_date"].ToString() + "</td>");
        html.AppendLine("<td>" + dr["shelper_size"].ToString() + "</td>");
        html.AppendLine("<td style='width: 36px;'>");
        // The attribute opens the JSON with &quot;, which the browser decodes to a double quote
        // before the JS runs. Backslashes become | and single quotes are removed so the paths do
        // not break the attribute. For example, C:\data\a.txt becomes C:|data|a.txt.
        html.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"file\\\":\\\"" + dr["fullname"].ToString().Replace("\\","|").Replace("'","") + "\\\",\\\"url\\\":\\\"" + dr["url"].ToString().Replace("\\","|").Replace("'","") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"commonFileInfoDialog\",false)'><img src='" + lsApplicationPath + "/Content/images/info.svg' style='width: 22px; height: 22px;' /></div>");
        html.AppendLine("</td>");
        // In read-only mode the delete column is left out entirely.
        if (lbForceReadOnly == false)
        {
          // The delete dialog and the id key depend on lsType: transfer uses transferid, request
          // uses requestid, and ticket or any other type uses ticketid.
          switch (lsType)
          {
            case "transfer":
              // Path.GetFileName keeps only the file name, even though file already holds just
              // fi.Name.
              html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"transferid\\\":\\\"" + dr["request_id"].ToString() + "\\\",\\\"filename\\\":\\\"" + Path.GetFileName(dr["file"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"transferDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
              break;
            case "request":
              html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"requestid\\\":\\\"" + dr["request_id"].ToString() + "\\\",\\\"filename\\\":\\\"" + Path.GetFileName(dr["file"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestDeleteAttachementDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
              break;
            default:
              html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["request_id"].ToString() + "\\\",\\\"filename\\\":\\\"" + Path.GetFileName(dr["file"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketDeleteAttachementDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref menu) + "' style='width: 22px; height: 22px;' /></div></td>");
              break;
          }
        }
        html.AppendLine("</tr>");
      }
      html.AppendLine("</table>");
      return html.ToString();
    }
    public static DataTable ticketGetDataHistory(string lsClientId, string lsTicketId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
    {
      clsDB myDB = new clsDB("");
      myDB.ConnectionString = lsConnectionString;
      myDB.TimeOut = 1800;
      myDB.Connected = true;
      myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
      string lsSQL = "";
      lsSQL += "select ";
      // Without a ticket id, the query returns the 200 newest log entries across the client's
      // tickets. With an id, it returns all entries of that ticket.
      if (lsTicketId == "")
      {
        lsSQL += "top(200) ";
      }
      lsSQL += "tic_ticket.Id [TicketId], tic_Log.[id] [TicketLogId], [dDateTime], [sType], aspnet_Users.UserName, tic_ticket.TicketNumber, tic_ticket.TargetValue, tic_Log.sValue, tic_Log.sComment ";
      lsSQL += "from tic_Log ";
      lsSQL += "left outer join aspnet_Users on tic_Log.userid=aspnet_Users.UserId ";
      lsSQL += "left join tic_ticket on tic_log.TicketId=tic_ticket.id ";
      // Filtering on tic_ticket.clientid drops log rows that have no matching ticket, because
      // their clientid is null.
      lsSQL += "where tic_ticket.clientid='" + sqlEscape(lsClientId) + "' ";
      if (lsTicketId != "")
      {
        lsSQL += "AND [tic_ticket].[id]='" + sqlEscape(lsTicketId) + "' ";
      }
      lsSQL += "order by dDateTime DESC";
      DataTable myTable = myDB.GetDataTable(lsSQL, true);
      myTable.Columns.Add("shelper_value", typeof(string));
      myTable.Columns.Add("shelper_deleteimage", typeof(string));
      foreach (DataRow myRow in myTable.Rows)
      {
        // Starts from the raw sValue. Only the cases below replace it.
        myRow["shelper_value"] = myRow["sValue"].ToString();
        myRow["shelper_deleteimage"] = lsApplicationPath + "/Content/images/trash.svg";
        string sType = myRow["sType"].ToString();
        switch (sType)
        {
          case "status":
            // Status codes map to labels: 10 Request, 20 Working, 30 Solved, 40 Confirmed, 110
            // Interupted, 120 Cancelled. Any other code keeps the raw number.
            switch (myRow["svalue"].ToString())
            {
              case "10":
                myRow["shelper_value"] = "Request";
                break;
              case "20":
                myRow["shelper_value"] = "Working";
                break;
              case "30":
                myRow["shelper_value"] = "Solved";
                break;
              case "40":
                myRow["shelper_value"] = "Confirmed";
                break;
              case "110":
                myRow["shelper_value"] = "Interupted";
                break;
              case "120":
                myRow["shelper_value"] = "Cancelled";
                break;
            }
            break;
          case "owner":
            // Each owner entry runs its own query against the still-open connection. A matching
            // user name replaces the stored user id; with no match the id is kept.
            foreach (DataRow dr in myDB.GetDataTable("SELECT * FROM [aspnet_Users] WHERE [userid]='" + sqlEscape(myRow["svalue"].ToString()) + "'", true).Rows)
            {
              myRow["shelper_value"] = dr["UserName"].ToString();
            }
            break;
          case "comment":
            // Comment entries show sComment instead of sValue.
            myRow["shelper_value"] = myRow["sComment"].ToString();
            break;
        }
      }
      myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
      myDB.Connected = false;
      myDB = null;
      return myTable;
    }
    /// <summary>
    /// Returns false for names containing any character that Path.GetInvalidFileNameChars lists,
    /// and for "." and "..". For example, "123" passes but "a/b" fails. A null name returns true.
    /// </summary>
    private static bool isFolderName(string lsName)
    {
      if (lsName == null)
      {
        return true;
      }
      return lsName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && lsName != "." && lsName != "..";
    }
    /// <summary>
    /// Doubles single quotes for embedding in a quoted SQL literal, for example it's becomes it''s.
    /// Null stays null, which string concatenation turns into an empty value.
    /// </summary>
    private static string sqlEscape(string lsValue)
    {
      if (lsValue == null)
      {
        return null;
      }
      return lsValue.Replace("'", "''");
    }

  }
}

/*
 * Builds the flat table of package rows shown in a grid. lsFilterShares picks the source: incoming
 * share items, library releases, ticket-linked releases, robot tests or robot snapshots. One clsDB
 * connection reads at read-uncommitted and preloads lookup tables: robot history, tests, verdicts,
 * release meta, languages, profiles and collections. The chosen branch runs its SQL and maps each
 * source row into resultTable, applying search and result filters and counting matches in liCount.
 * Two passes over the collected rows then add per-profile columns, report links, verdict codes,
 * msix info, compatibility icons and verdict images. The rows are sorted by date, filtered by
 * source type, result and robot verdict, and at most liLimit of them are copied into a clone that
 * is returned; most errors are logged and swallowed, so a partial table can come back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace elements
{
  public partial class clsWebElements
  {
    /// <summary>
    /// Doubles each single quote so the value can sit inside a T-SQL literal delimited by single
    /// quotes. For example, O'Neil becomes O''Neil. A null input returns null through the
    /// null-conditional operator, and null concatenates into the query as an empty string.
    /// </summary>
    private static string EscapeSqlLiteral(string lsValue)
    {
      return lsValue?.Replace("'", "''");
    }

    /// <summary>
    /// Returns the grid rows, and through liCount the number of rows that passed the per-branch
    /// filters. lsFilterShares selects the branches: a 36-character value runs the incoming branch
    /// and any value containing "library" runs the library branch. The values "ticket", "test" and
    /// "snapshots", compared after lowering, select the other branches. lsMapPath is the
    /// file-system root used for existence checks, and lsApplicationPath is the URL prefix for
    /// images and links.
    /// </summary>
    public static DataTable robottaskGetDataPackages(
      int liLimit,
      ref int liCount,
      string lsClientId,
      string lsSearch,
      string lsFilterShares,
      string lsTicketType,
      string lsFilterSourceType,
      string lsFilterHidden,
      string lsFilterCollection,
      string lsFilterProfile2,
      string lsFilterResult,
      string lsFilterRobotResult,
      string lsFilterStatus,
      string lsConnectionString,
      string lsApplicationPath,
      string lsMapPath)
    {
      writeToLogFile("start get packages", WelraNex.ClueLogLevel._2_INFO);
      // Reset so the caller's value never carries into this count. From here on it is raised only
      // when a mapped row passes its branch filters.
      liCount = 0;
      writeToLogFile("get packages phase 1", WelraNex.ClueLogLevel._2_INFO);
      // This fixed schema is shared by every branch, and a cell written later under a name that is
      // not defined here makes the assignment throw. The per-profile columns and simage_property
      // are added only after the branches have run.
      DataTable resultTable = new DataTable();
      resultTable.Columns.Add("incoming_id", typeof (string));
      resultTable.Columns.Add("pc", typeof (string));
      resultTable.Columns.Add("computerid", typeof (string));
      resultTable.Columns.Add("deployid", typeof (string));
      resultTable.Columns.Add("releaseid", typeof (string));
      resultTable.Columns.Add("softwareid", typeof (string));
      resultTable.Columns.Add("releasename", typeof (string));
      resultTable.Columns.Add("ticketid", typeof (string));
      resultTable.Columns.Add("tickettype", typeof (string));
      // This is the only int column among the text columns. A ticket status is converted with
      // Convert.ToInt32, and a failure there is swallowed by the surrounding try.
      resultTable.Columns.Add("ticketstatus", typeof (int));
      resultTable.Columns.Add("categorytype", typeof (string));
      resultTable.Columns.Add("ticketscheduleddate", typeof (string));
      resultTable.Columns.Add("ticketscheduledtime", typeof (string));
      resultTable.Columns.Add("ticketcomputerid", typeof (string));
      resultTable.Columns.Add("testid", typeof (string));
      resultTable.Columns.Add("snapshotid", typeof (string));
      resultTable.Columns.Add("folder", typeof (string));
      resultTable.Columns.Add("status", typeof (string));
      resultTable.Columns.Add("template", typeof (string));
      resultTable.Columns.Add("profileid", typeof (string));
      resultTable.Columns.Add("target", typeof (string));
      resultTable.Columns.Add("simage_os", typeof (string));
      resultTable.Columns.Add("shelper_snapshot", typeof (string));
      resultTable.Columns.Add("shelper_image", typeof (string));
      resultTable.Columns.Add("type", typeof (string));
      resultTable.Columns.Add("compatibility", typeof (string));
      resultTable.Columns.Add("engineercompatibility", typeof (string));
      resultTable.Columns.Add("mscompatibility", typeof (string));
      resultTable.Columns.Add("installrobotcentercompatible", typeof (string));
      resultTable.Columns.Add("installrobotfragmentscompatible", typeof (string));
      resultTable.Columns.Add("installrobotfragmentscompatiblecomment", typeof (string));
      resultTable.Columns.Add("installrobotuatcompatible", typeof (string));
      resultTable.Columns.Add("mscompatibilityweb", typeof (string));
      resultTable.Columns.Add("shelper_fragmentsreport", typeof (string));
      resultTable.Columns.Add("shelper_linkraw", typeof (string));
      // dhelper_date is the sort key of the final copy. Rows whose source has no date keep DBNull
      // here.
      resultTable.Columns.Add("dhelper_date", typeof (DateTime));
      resultTable.Columns.Add("architectureid", typeof (string));
      // Written below as bhelper_EditVisible. A DataTable column lookup falls back to a
      // case-insensitive match when no exact name exists, so those writes land in this column.
      resultTable.Columns.Add("bhelper_editvisible", typeof (bool));
      resultTable.Columns.Add("shelper_verdictimage", typeof (string));
      resultTable.Columns.Add("shelper_verdictresult", typeof (string));
      resultTable.Columns.Add("shelper_verdictvalue", typeof (string));
      resultTable.Columns.Add("shelper_verdictcalculatedimage", typeof (string));
      resultTable.Columns.Add("shelper_verdictcalculated", typeof (string));
      resultTable.Columns.Add("shelper_imagebtnrelease", typeof (string));
      resultTable.Columns.Add("shelper_releasetooltip", typeof (string));
      resultTable.Columns.Add("shelper_profileid", typeof (string));
      resultTable.Columns.Add("shelper_profile", typeof (string));
      // Filled only in the final copy: true for every copied row except in test mode.
      resultTable.Columns.Add("taskvisible", typeof (bool));
      resultTable.Columns.Add("finaldeployid", typeof (string));
      resultTable.Columns.Add("finalsoftwareid", typeof (string));
      resultTable.Columns.Add("filesize", typeof (string));
      resultTable.Columns.Add("msixsize", typeof (string));
      resultTable.Columns.Add("msixfilename", typeof (string));
      resultTable.Columns.Add("appvdeployid", typeof (string));
      // Replaced by the result of robottaskGetDataProfile inside the try; the rows of that result
      // drive the per-profile columns and the verdict loop.
      DataTable profileTable = new DataTable();
      profileTable.Columns.Add("profile_id", typeof (System.Guid));
      profileTable.Columns.Add("profiletitle", typeof (string));
      writeToLogFile("get packages phase 2", WelraNex.ClueLogLevel._2_INFO);
      try
      {
        new clsString();
        // report supplies GetPackageRobotState to every branch. db is the single connection used
        // for every query below, and it is disconnected at the end of the try.
        clsReport report = new clsReport("");
        clsDB db = new clsDB("");
        db.ConnectionString = lsConnectionString;
        db.TimeOut = 1800;
        db.Connected = true;
        // From here on, every SELECT on this connection reads uncommitted data and does not wait
        // on writers' locks. The level is set back to read committed just before disconnecting.
        db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
        // The escaped client id is computed once and reused in every SQL literal. The raw
        // lsClientId, not this copy, goes into file paths and URLs.
        string sqlClientId = EscapeSqlLiteral(lsClientId);
        // Each profile row's profile_id later names five columns and is matched against each
        // test's profile_id.
        profileTable = robottaskGetDataProfile(lsClientId, lsConnectionString);
        string countText1 = "0 statetable has ";
        int rowCount = profileTable.Rows.Count;
        writeToLogFile(countText1 + rowCount.ToString(), WelraNex.ClueLogLevel._2_INFO);
        string countText2 = "1 statetable has ";
        rowCount = profileTable.Rows.Count;
        writeToLogFile(countText2 + rowCount.ToString(), WelraNex.ClueLogLevel._2_INFO);
        writeToLogFile("grdStatus_NeedDataSource ", WelraNex.ClueLogLevel._2_INFO);
        // Loads the releases of this client's collections that have one of two status ids. At the
        // end it supplies the collection ids listed in shelper_releasetooltip and switches the
        // release button icon.
        string releaseQuery = "SELECT * FROM pe_DeployXMLRelease JOIN pe_DeployXML ON pe_DeployXML.DeployId = pe_DeployXMLRelease.DeployId ";
        releaseQuery += "join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
        releaseQuery += "WHERE (StatusID = 'A236799E-30B4-4DE8-81A3-D0DCB50ECE24' OR StatusID = 'E87D986B-7C9B-4A2E-8BB9-BA7E5EA33845') ";
        releaseQuery = releaseQuery + "AND ([ClientId] = '" + sqlClientId + "')";
        // Logs the full query text at info level.
        writeToLogFile(releaseQuery, WelraNex.ClueLogLevel._2_INFO);
        DataTable collectionTable = db.GetDataTable(releaseQuery, true);
        writeToLogFile("grdStatus_NeedDataSource appvtable", WelraNex.ClueLogLevel._2_INFO);
        db.GetDataTable("select * from pe_robotsnapshot join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id join pe_DeployXML on pe_robottest.deploy_id=pe_DeployXML.DeployID where (sobjecttype='appv' OR sobjecttype='appx') or stemplate='createmsi'", true);
        // Loaded whole and passed, together with compatibilityTestTable, to every
        // GetPackageRobotState call. This way the report works from memory instead of querying per
        // row.
        DataTable historyTable = db.GetDataTable("SELECT * FROM [pe_RobotHistory]", true);
        // Robot tests that have a snapshot, excluding the createvirtual and createmsi templates,
        // ordered by start date ascending. The first pass walks a row's tests in this order, so
        // the newest test overwrites the report links written by older ones.
        DataTable robotTestTable = db.GetDataTable("SELECT [pe_robottest].* FROM [pe_robotsnapshot] JOIN [pe_robottest] ON [pe_robottest].[test_id]=[pe_robotsnapshot].[test_id] WHERE (stemplate<>'createvirtual' and stemplate<>'createmsi') order by [pe_robottest].[dStartDate] ASC", true);
        // Deploy ids that belong to software groups attached to profiles with one fixed osbase id.
        // Library rows whose deploy id appears here are skipped.
        DataTable softwareGroupTable = db.GetDataTable("select * from pe_SoftwareGroupContent join pe_softwaregrouprelation on pe_softwaregrouprelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id join pe_profile on pe_profile.profile_id=pe_SoftwareGroupRelation.profile_id where pe_profile.osbase_id='9860C005-68CB-4332-A23A-62BD823F2F50'", true);
        // Maps shelper_profileid to profiletitle in the second pass.
        DataTable profileListTable = db.GetDataTable("select * from pe_profile", true);
        // Tests using the runcompatibilitytest template on snapshot objects; they are only passed
        // on to GetPackageRobotState.
        DataTable compatibilityTestTable = db.GetDataTable("SELECT * FROM [pe_robottest] join pe_robotsnapshot on pe_robotsnapshot.test_id=pe_robottest.test_id JOIN [pe_DeployXML] on [pe_DeployXML].[DeployId]=[pe_robottest].[Deploy_Id] and sTemplate='runcompatibilitytest' where sObjectType='snapshot'", true);
        // Package-to-language rows. A folder gets a language suffix only when its package has
        // exactly one language row and that row's Abbreviation is not EN.
        DataTable languageTable = db.GetDataTable("select * from pe_PackageLanguages join pe_language on pe_language.language_id=pe_PackageLanguages.LanguageID", true);
        // The center and UAT compatibility meta values of this client's releases. In the verdict
        // loop, a value of compatible or not compatible overrides the code derived from the robot
        // verdict.
        DataTable releaseMetaTable = db.GetDataTable("select * from pe_ReleaseMeta join pe_Release on pe_Release.ReleaseID=pe_ReleaseMeta.ReleaseId join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID where (name='installrobotcentercompatible' or name='installrobotuatcompatible') and client_id='" + sqlClientId + "'", true);
        // Robot tests of this client that have a non-null sVerdict. The first pass filters them by
        // deployid and profile_id.
        DataTable verdictTable = db.GetDataTable("select * from pe_robottest join pe_Deployxml on pe_Deployxml.DeployID=pe_robottest.deploy_id join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID where sVerdict is not null and client_id='" + sqlClientId + "'", true);
        // Only the length is tested; 36 characters is the length of a hyphenated GUID string. The
        // value itself never enters the incoming query, which returns the items of every share of
        // the client. A null lsFilterShares throws here, so the outer catch skips every branch.
        if (lsFilterShares.Length == 36)
        {
          writeToLogFile("grdStatus_NeedDataSource folder", WelraNex.ClueLogLevel._2_INFO);
          // Returns one row per incoming share item, left-joined to release, deploy, package and
          // software so that items without a release still appear. Through the
          // installrobotactualdeploy computer meta it also joins the computer currently deploying
          // the item. Correlated subqueries pull template, profile, pending actions, the latest
          // snapshot and deploy ids, hidden and skipped markers, compatibility meta values,
          // internal id, the latest test start date and the appv deploy id.
          string incomingQuery = "" + "SELECT *, trc_Computer.Name [ComputerName], " + "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] [sub] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_ComputerMeta].[Computerid]=[sub].ComputerId) [template], " + "(SELECT TOP(1) [trc_ComputerMeta].[Value] FROM [trc_ComputerMeta] [sub] JOIN [pe_Schedule] ON [pe_schedule].[host_id]=[trc_ComputerMeta].[ComputerId] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_ComputerMeta].[Computerid]=[sub].ComputerId) [template], " + "(SELECT TOP(1) [pe_schedule].[profile_id] FROM [trc_ComputerMeta] [sub] JOIN [pe_Schedule] ON [pe_schedule].[host_id]=[trc_ComputerMeta].[ComputerId] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_ComputerMeta].[Computerid]=[sub].ComputerId) [profileid], " + "(SELECT TOP(1) [sAction] FROM pe_serveraction where sParameter=Convert(nvarchar(36),incoming_id)) [sServerAction], " + "(SELECT TOP(1) [sAction] FROM pe_robotaction where sParameter=Convert(nvarchar(36),incoming_id) AND [dEndDate] IS NULL) [sRobotAction], " + "(SELECT TOP(1) [snapshot_id] FROM [pe_robotsnapshot] JOIN [pe_robottest] ON [pe_robottest].[test_id]=[pe_robotsnapshot].[test_id] JOIN [pe_DeployXML] on [pe_DeployXML].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] WHERE [pe_robottest].[deploy_id]=[pe_deployxml].[deployid] ORDER BY [dStartDate] DESC) [snapshot_id], " + "(SELECT TOP(1) [deployid] FROM [pe_DeployXML] where [pe_DeployXML].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] ) [deploy_id], " + "(SELECT TOP(1) [uninstallkey] FROM [pe_Release] where [pe_Release].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] ) [uninstallkey], " + "(SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incominghidden') [isHidden], " + "(SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incomingskipped') [isSkipped], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotengineercompatible') [engineercompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotmscompatible') [mscompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotcentercompatible') [installrobotcentercompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatible') [installrobotfragmentscompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatiblecomment') [installrobotfragmentscompatiblecomment], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotuatcompatible') [installrobotuatcompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotmsweb') [mscompatibilityweb], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='internalid') [internalid], " + "(SELECT TOP(1) [dStartDate] FROM [pe_RobotTest] WHERE [pe_robottest].[deploy_id]=[pe_DeployXML].[DeployId] ORDER BY [dStartDate] DESC) [dStartDate], " + "(select top(1) pe_robotschedule.sTargetOS from pe_robotschedule where pe_robotschedule.deploy_id = pe_DeployXML.DeployID) [scheduledtarget],  " + "(select top(1) [deployid] from pe_Package subpackage join pe_Release subrelease on subpackage.PackageID=subrelease.PackageID where subpackage.SoftwareID=pe_Software.SoftwareID and subpackage.PackageTypeID='F20B2729-DD60-43C5-BF37-3E91E50C89C8' and subrelease.ReleaseName=pe_Release.ReleaseName) [appvdeployid] " + "FROM [ele_SyncShares_Incoming] " + "JOIN [ele_SyncShares] ON [ele_SyncShares].[share_id]=[ele_SyncShares_Incoming].[share_id] " + "left outer join pe_Release on pe_Release.ReleaseId=[ele_SyncShares_Incoming].incoming_id " + "left outer join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId " + "left outer join pe_Package on pe_Package.PackageId=[pe_Release].PackageId " + "left outer join pe_Software on pe_Software.SoftwareId=[pe_Package].SoftwareId " + "left outer join trc_ComputerMeta ON [trc_ComputerMeta].[Name]='installrobotactualdeploy' AND [trc_ComputerMeta].[Value]=convert(nvarchar(36),pe_DeployXML.DeployID) " + "left outer join trc_Computer on trc_Computer.Id=trc_ComputerMeta.ComputerId " + "WHERE [ele_SyncShares].[client_id]='" + sqlClientId + "' ";
          // Narrows by release meta markers. hidehiddenandskipped drops items carrying either
          // marker, hidehidden drops hidden items, and onlyhidden or onlyskipped keep only marked
          // items. Any other value, including empty, adds no condition.
          switch (lsFilterHidden)
          {
            case "hidehiddenandskipped":
              incomingQuery += "AND (SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND ([pe_ReleaseMeta].[Name]='incominghidden' or [pe_ReleaseMeta].[Name]='incomingskipped')) IS NULL ";
              break;
            case "hidehidden":
              incomingQuery += "AND (SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incominghidden') IS NULL ";
              break;
            case "onlyhidden":
              incomingQuery += "AND (SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incominghidden') IS NOT NULL ";
              break;
            case "onlyskipped":
              incomingQuery += "AND (SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incomingskipped') IS NOT NULL ";
              break;
          }
          // Appended after the optional filters so ORDER BY stays the last clause. dStartDate is
          // the subquery alias for the latest robot test start of the item's deploy.
          incomingQuery += "ORDER BY [dStartDate] DESC";
          DataTable incomingTable = db.GetDataTable(incomingQuery, true);
          writeToLogFile(incomingQuery, WelraNex.ClueLogLevel._2_INFO);
          // Each incoming item is mapped inside its own try. A failure is logged and only that
          // item is skipped. This branch never checks liLimit, so every passing item is added; the
          // limit is applied in the final copy.
          foreach (DataRow sourceRow in incomingTable.Rows)
          {
            DataRow newRow = resultTable.NewRow();
            try
            {
              newRow["incoming_id"] = sourceRow["incoming_id"].ToString();
              // Default icon for items without a package type; it is replaced below when
              // packagetypeid is set.
              newRow["shelper_image"] = lsApplicationPath + "/Content/images/transparent.png";
              newRow["appvdeployid"] = sourceRow["appvdeployid"];
              newRow["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/icon_bluelightup_16px.png";
              string lsVerdictValue = "";
              string lsVerdictResult = "";
              string lsImage = "";
              string text = "";
              // Only this branch passes the profile filter lsFilterProfile2; the others pass an
              // empty string. The call fills the ref strings, and the image, text and verdict
              // value are copied into the row, while lsVerdictResult is not stored.
              report.GetPackageRobotState(sourceRow["incoming_id"].ToString(), lsFilterProfile2, historyTable, compatibilityTestTable, ref lsVerdictValue, ref lsVerdictResult, ref lsImage, ref text);
              newRow["shelper_verdictimage"] = lsImage;
              newRow["shelper_verdictresult"] = text;
              newRow["shelper_verdictvalue"] = lsVerdictValue;
              // packagetypeid is empty for items the left join found no package for, so those keep
              // the transparent icon. The icon file name carries the package type id, and the
              // final filter recognises a row's type by searching shelper_image for that id.
              if (sourceRow["packagetypeid"].ToString() != "")
              {
                try
                {
                  newRow["shelper_image"] = lsApplicationPath + "/Content/images/packagetype" + sourceRow["packagetypeid"]?.ToString() + ".svg";
                }
                catch
                {
                }
              }
              // A guarded copy like this tolerates a column absent from the result set. A missing
              // column makes the indexer throw, and the empty catch leaves the cell at its
              // default.
              try
              {
                newRow["pc"] = sourceRow["computername"].ToString();
              }
              catch
              {
              }
              try
              {
                // DBNull is stored unchanged when the item's deploy has no test, and such rows
                // sort after dated ones in the final copy.
                newRow["dhelper_date"] = sourceRow["dStartDate"];
              }
              catch
              {
              }
              // Unguarded lookups like this one throw if the column is missing. The per-item catch
              // then skips the whole item.
              newRow["folder"] = sourceRow["sName"].ToString();
              // The type value decides the edit icon and the msix check later; incoming rows use
              // "incoming".
              newRow["type"] = "incoming";
              newRow["template"] = sourceRow["template"].ToString();
              newRow["profileid"] = sourceRow["profileid"].ToString();
              newRow["target"] = "";
              newRow["deployid"] = sourceRow["deployid"].ToString();
              try
              {
                newRow["releaseid"] = sourceRow["releaseid"].ToString();
              }
              catch
              {
              }
              newRow["computerid"] = sourceRow["computerid"].ToString();
              newRow["engineercompatibility"] = sourceRow["engineercompatibility"].ToString();
              newRow["mscompatibility"] = sourceRow["mscompatibility"].ToString();
              newRow["installrobotcentercompatible"] = sourceRow["installrobotcentercompatible"].ToString();
              newRow["installrobotfragmentscompatible"] = sourceRow["installrobotfragmentscompatible"].ToString();
              newRow["installrobotfragmentscompatiblecomment"] = sourceRow["installrobotfragmentscompatiblecomment"].ToString();
              newRow["installrobotuatcompatible"] = sourceRow["installrobotuatcompatible"].ToString();
              newRow["mscompatibilityweb"] = sourceRow["mscompatibilityweb"].ToString();
              // flag gates adding the row. The item needs a share name, a zip on disk, and a match
              // with the search text.
              bool flag = true;
              if (newRow["folder"].ToString() == "")
              {
                flag = false;
              }
              else
              {
                // A share entry named Foo with internal id 42 shows as ".\Foo (42)". Without an
                // internal id it shows as ".\Foo".
                newRow["folder"] = ".\\" + newRow["folder"].ToString();
                if (sourceRow["internalid"].ToString() != "")
                  newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["internalid"].ToString() + ")";
              }
              // The item stays only if a zip named after incoming_id exists under lsMapPath, in
              // the client's installrobot folder or its pesetup\packages folder. For example:
              // <mapPath>\FentatiaData\clients\<client>\installrobot\<incoming_id>.zip.
              if (flag)
              {
                flag = false;
                if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobot\\" + sourceRow["incoming_id"].ToString() + ".zip"))
                  flag = true;
                if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + sourceRow["incoming_id"].ToString() + ".zip"))
                  flag = true;
              }
              // The search is a case-insensitive substring test on the built folder text, so the
              // ".\" prefix and the internal id are searchable too. An empty lsSearch disables it.
              if (flag && lsSearch != "")
              {
                flag = false;
                if (newRow["folder"].ToString().ToLower().Contains(lsSearch.ToLower()))
                  flag = true;
              }
              newRow["bhelper_EditVisible"] = true;
              if (flag)
              {
                // Counted and added without comparing against liLimit.
                ++liCount;
                resultTable.Rows.Add(newRow);
              }
            }
            catch (Exception ex)
            {
              // Logs the message of the failed item and continues with the next one.
              writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
          }
        }
        // Runs for any lsFilterShares containing "library", ignoring case. It runs independently
        // of the incoming branch, so both can fill the same table.
        if (lsFilterShares.ToLower().Contains("library"))
        {
          writeToLogFile("grdStatus_NeedDataSource library", WelraNex.ClueLogLevel._2_INFO);
          // Returns up to 5000 releases of this client's software that have a deploy record,
          // joined to manufacturer and to the computer deploying them. Here dStartDate is the
          // newest pe_ProductivePackage CreationTime for the release, not a test date. snapshot_id
          // picks a snapshot of appv or appx type from the deploy's tests.
          string libraryQuery = "select top(5000) *, trc_Computer.Name [ComputerName], " + "(SELECT TOP(1) [sName] FROM [ele_SyncShares_Incoming] WHERE [ele_SyncShares_Incoming].[incoming_id]=[pe_Release].[ReleaseId]) [sName], " + "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] [sub] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_ComputerMeta].[Computerid]=[sub].ComputerId) [template], " + "(SELECT TOP(1) [pe_schedule].[profile_id] FROM [trc_ComputerMeta] [sub] JOIN [pe_Schedule] ON [pe_schedule].[host_id]=[trc_ComputerMeta].[ComputerId] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_ComputerMeta].[Computerid]=[sub].ComputerId) [profileid], " + "(select top(1) [snapshot_id] FROM [pe_robotsnapshot] join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id where pe_robottest.deploy_id=pe_DeployXML.DeployId and ([sObjectType]='appv' OR [sObjectType]='appx')) [snapshot_id], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotengineercompatible') [engineercompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotmscompatible') [mscompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotcentercompatible') [installrobotcentercompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatible') [installrobotfragmentscompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatiblecomment') [installrobotfragmentscompatiblecomment], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotuatcompatible') [installrobotuatcompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotmsweb') [mscompatibilityweb], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='internalid') [internalid], " + "(select top(1) [CreationTime] FROM [pe_ProductivePackage] where pe_Release.ReleaseId=pe_ProductivePackage.Id ORDER BY [CreationTime] DESC) [dStartDate], " + "(select top(1) pe_robotschedule.sTargetOS from pe_robotschedule where pe_robotschedule.deploy_id = pe_DeployXML.DeployID) [scheduledtarget],  " + "(select top(1) [deployid] from pe_Package subpackage join pe_Release subrelease on subpackage.PackageID=subrelease.PackageID where subpackage.SoftwareID=pe_Software.SoftwareID and subpackage.PackageTypeID='F20B2729-DD60-43C5-BF37-3E91E50C89C8' and subrelease.ReleaseName=pe_Release.ReleaseName) [appvdeployid] " + "from pe_Software " + "join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_software.manufacturerid " + "join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID " + "join pe_Release on pe_Release.PackageID=pe_Package.PackageID " + "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID " + "left outer join trc_ComputerMeta ON [trc_ComputerMeta].[Name]='installrobotactualdeploy' AND [trc_ComputerMeta].[Value]=convert(nvarchar(36),pe_DeployXML.DeployID) " + "left outer join trc_Computer on trc_Computer.id=trc_ComputerMeta.[ComputerId] " + "WHERE [pe_software].[client_id]='" + sqlClientId + "' ";
          // In this branch hidehidden means something else than in the incoming branch. It keeps
          // only releases whose deploy appears in pe_DeployXMLRelease with one of three status
          // ids.
          if (lsFilterHidden == "hidehidden")
            libraryQuery += "AND (select top(1) [TableId] FROM pe_DeployXMLRelease WHERE pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID and (pe_DeployXMLRelease.StatusID='E87D986B-7C9B-4A2E-8BB9-BA7E5EA33845' or pe_DeployXMLRelease.StatusID='A236799E-30B4-4DE8-81A3-D0DCB50ECE24' or pe_DeployXMLRelease.StatusID='588fd280-9d54-4708-8354-30e4f7f9ecb5')) IS NOT NULL ";
          // A collection other than "(all)" keeps releases that sit in that collection with one of
          // the same three statuses. The collection value is escaped before insertion. The value
          // "unconfirmed" also reaches this SQL condition as a collection id.
          if (lsFilterCollection != "(all)")
            libraryQuery = libraryQuery + "AND (select top(1) [TableId] FROM pe_DeployXMLRelease WHERE pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID and (pe_DeployXMLRelease.StatusID='E87D986B-7C9B-4A2E-8BB9-BA7E5EA33845' or pe_DeployXMLRelease.StatusID='A236799E-30B4-4DE8-81A3-D0DCB50ECE24' or pe_DeployXMLRelease.StatusID='588fd280-9d54-4708-8354-30e4f7f9ecb5') AND [pe_DeployXMLRelease].[CollectionID]='" + EscapeSqlLiteral(lsFilterCollection) + "') IS NOT NULL ";
          // Maps each named source filter to its package type id, with legacy+msi allowing two. An
          // unrecognised value adds no condition. "(all)" restricts to the four ids the named
          // filters use.
          if (lsFilterSourceType != "(all)")
          {
            switch (lsFilterSourceType)
            {
              case "legacy":
                libraryQuery += "AND (pe_Package.PackageTypeID='551c4c56-805a-47df-9d8f-50f7dfbcd513') ";
                break;
              case "msi":
                libraryQuery += "AND (pe_Package.PackageTypeID='97054a19-a3b6-4213-9a30-ad50d7270344') ";
                break;
              case "legacy+msi":
                libraryQuery += "AND (pe_Package.PackageTypeID='551c4c56-805a-47df-9d8f-50f7dfbcd513' OR pe_Package.PackageTypeID='97054a19-a3b6-4213-9a30-ad50d7270344') ";
                break;
              case "appv":
                libraryQuery += "AND (pe_Package.PackageTypeID='f20b2729-dd60-43c5-bf37-3e91e50c89c8') ";
                break;
              case "appx":
                libraryQuery += "AND (pe_Package.PackageTypeID='0aaab7bb-d78a-4946-80d3-e96976738168') ";
                break;
            }
          }
          else
            libraryQuery += "AND (pe_Package.PackageTypeID='97054a19-a3b6-4213-9a30-ad50d7270344' or pe_Package.PackageTypeID='551c4c56-805a-47df-9d8f-50f7dfbcd513' or pe_Package.PackageTypeID='f20b2729-dd60-43c5-bf37-3e91e50c89c8' or pe_Package.PackageTypeID='0aaab7bb-d78a-4946-80d3-e96976738168') ";
          // Any result filter other than "(all)" and "untestedorunconfirmed" requires at least one
          // robot snapshot for the deploy. The exact result value is compared later, in the final
          // copy.
          string resultFilter = lsFilterResult.ToLower();
          if (!(resultFilter == "(all)") && !(resultFilter == "untestedorunconfirmed"))
            libraryQuery += "AND (SELECT TOP(1) pe_robottest.test_id FROM [pe_robotsnapshot] join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id where pe_robottest.deploy_id=pe_DeployXML.DeployId) IS NOT NULL ";
          // ORDER BY uses the alias of the newest productive creation time.
          libraryQuery += "ORDER BY [dStartDate] DESC ";
          writeToLogFile("grdStatus_NeedDataSource library " + libraryQuery, WelraNex.ClueLogLevel._2_INFO);
          DataTable libraryTable = db.GetDataTable(libraryQuery, true);
          writeToLogFile("grdStatus_NeedDataSource library done ", WelraNex.ClueLogLevel._2_INFO);
          // There is no per-row try here. An exception while mapping a library row leaves the loop
          // for the outer catch, which skips the remaining branches and both passes; the final
          // copy still runs.
          foreach (DataRow sourceRow in libraryTable.Rows)
          {
            // A release is skipped when its deploy id is in the software group set, or when a row
            // with the same incoming_id already exists, for example one the incoming branch added
            // for a share item with that release id. Both checks are DataTable.Select filter
            // expressions with the ids in quotes.
            if (softwareGroupTable.Select("deploy_id='" + sourceRow["deployid"].ToString() + "'").Length == 0 && resultTable.Select("incoming_id='" + sourceRow["releaseid"].ToString() + "'").Length == 0)
            {
              DataRow newRow = resultTable.NewRow();
              // For library rows finalsoftwareid equals softwareid. The snapshot branch fills it
              // from the release tied to the snapshot instead.
              newRow["finalsoftwareid"] = sourceRow["softwareid"].ToString();
              newRow["softwareid"] = sourceRow["softwareid"].ToString();
              try
              {
                newRow["releaseid"] = sourceRow["releaseid"].ToString();
              }
              catch
              {
              }
              newRow["releasename"] = sourceRow["releasename"].ToString();
              newRow["appvdeployid"] = sourceRow["appvdeployid"].ToString();
              newRow["bhelper_EditVisible"] = true;
              newRow["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/icon_bluelightup_16px.png";
              try
              {
                newRow["shelper_image"] = lsApplicationPath + "/Content/images/packagetype" + sourceRow["packagetypeid"]?.ToString() + ".svg";
              }
              catch
              {
              }
              // incoming_id holds the release id, so the later lookups keyed by incoming_id also
              // work for library rows. These are duplicate checks, collection tooltips and release
              // meta.
              newRow["incoming_id"] = sourceRow["releaseid"].ToString();
              // Ticket and test rows use "library" as well, so all three get the edit.svg icon in
              // the first pass.
              newRow["type"] = "library";
              newRow["target"] = "";
              try
              {
                newRow["target"] = sourceRow["ReleaseComment"].ToString();
              }
              catch
              {
              }
              // The folder is built as "Manufacturer Product Version", then an optional
              // architecture, then "(ReleaseName)", an optional language and the internal id. For
              // example: "Maker Tool 2.1 x64 (R1) (DE) (42)".
              newRow["folder"] = sourceRow["ManufacturerTitle"].ToString() + " " + sourceRow["Product"].ToString() + " " + sourceRow["Version"].ToString();
              if (sourceRow["ArchitectureId"].ToString().ToLower() == "303678c9-c5f9-4221-9077-34f5c1f7df86")
                newRow["folder"] = newRow["folder"]?.ToString() + " x64";
              if (sourceRow["ArchitectureId"].ToString().ToUpper() == "75A8C98B-0661-4FE8-8B71-E59D55900DA9")
                newRow["folder"] = newRow["folder"]?.ToString() + " arm64";
              try
              {
                newRow["dhelper_date"] = sourceRow["dStartDate"];
              }
              catch
              {
              }
              newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["ReleaseName"].ToString() + ")";
              // Filter expression on the package id. Zero or several matching language rows add no
              // suffix.
              DataRow[] languageRows = languageTable.Select("packageid='" + sourceRow["packageid"]?.ToString() + "'");
              if (languageRows.Length == 1 && languageRows[0]["Abbreviation"].ToString() != "EN")
                newRow["folder"] = newRow["folder"]?.ToString() + " (" + languageRows[0]["Abbreviation"].ToString() + ")";
              if (sourceRow["internalid"].ToString() != "")
                newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["internalid"].ToString() + ")";
              newRow["template"] = sourceRow["template"].ToString();
              newRow["profileid"] = sourceRow["profileid"].ToString();
              newRow["deployid"] = sourceRow["deployid"].ToString();
              newRow["computerid"] = sourceRow["computerid"].ToString();
              try
              {
                newRow["pc"] = sourceRow["computername"].ToString();
              }
              catch
              {
              }
              // The three checks run in the order appx, appv, msi, and each found file overwrites
              // the cell. So when several files exist the msi link wins, then appv, then appx. The
              // cell holds an HTML link to the file under the client's installrobotsnapshot URL,
              // with an icon for its type.
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".appx"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".appx\"><img src=\"" + lsApplicationPath + "/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg\" /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".appv"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".appv\"><img src=\"" + lsApplicationPath + "/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg\" /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".msi"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".msi\"><img src=\"" + lsApplicationPath + "/Content/images/file_dff.svg\" /></a>");
              newRow["engineercompatibility"] = sourceRow["engineercompatibility"].ToString();
              newRow["mscompatibility"] = sourceRow["mscompatibility"].ToString();
              newRow["installrobotcentercompatible"] = sourceRow["installrobotcentercompatible"].ToString();
              newRow["installrobotfragmentscompatible"] = sourceRow["installrobotfragmentscompatible"].ToString();
              newRow["installrobotfragmentscompatiblecomment"] = sourceRow["installrobotfragmentscompatiblecomment"].ToString();
              newRow["installrobotuatcompatible"] = sourceRow["installrobotuatcompatible"].ToString();
              newRow["mscompatibilityweb"] = sourceRow["mscompatibilityweb"].ToString();
              try
              {
                newRow["architectureid"] = sourceRow["architectureid"].ToString();
              }
              catch
              {
              }
              string lsVerdictValue = "";
              string lsVerdictResult = "";
              string lsImage = "";
              string text = "";
              // Passes an empty profile filter, so the robot state is taken over all profiles.
              report.GetPackageRobotState(sourceRow["releaseid"].ToString(), "", historyTable, compatibilityTestTable, ref lsVerdictValue, ref lsVerdictResult, ref lsImage, ref text);
              newRow["shelper_verdictimage"] = lsImage;
              newRow["shelper_verdictresult"] = text;
              newRow["shelper_verdictvalue"] = lsVerdictValue;
              bool flag = true;
              // untestedorunconfirmed drops rows that already carry a UAT compatibility value. It
              // is compared here without lowering, unlike in the SQL step.
              if (lsFilterResult == "untestedorunconfirmed" && newRow["installrobotuatcompatible"].ToString() != "")
                flag = false;
              // The collection value "unconfirmed" applies the same drop of rows that have a UAT
              // value.
              if (lsFilterCollection == "unconfirmed" && newRow["installrobotuatcompatible"].ToString() != "")
                flag = false;
              if (flag && lsSearch != "")
              {
                flag = false;
                if (newRow["folder"].ToString().ToLower().Contains(lsSearch.ToLower()))
                  flag = true;
              }
              // liCount counts every passing row, but a row is added only while the count stays
              // within liLimit, and the loop does not stop early. Example: liLimit 50 with 10
              // incoming rows already counted and 80 passing releases adds 40 library rows and
              // leaves liCount at 90.
              if (flag)
              {
                ++liCount;
                if (liCount <= liLimit)
                  resultTable.Rows.Add(newRow);
              }
            }
          }
        }
        // Matches exactly "ticket" after lowering.
        if (lsFilterShares.ToLower() == "ticket")
        {
          writeToLogFile("grdStatus_NeedDataSource ticket", WelraNex.ClueLogLevel._2_INFO);
          // The escaped copy is used inside SQL literals, while the raw value drives both
          // switches.
          string sqlTicketType = EscapeSqlLiteral(lsTicketType);
          string ticketQuery = "select top(5000) *, trc_Computer.Name [ComputerName], ";
          // Empty or "(all)" takes the ticket fields from any ticket targeting the deploy id. Any
          // other value restricts each ticket subquery to that categorytype.
          switch (lsTicketType)
          {
            case "":
            case "(all)":
              ticketQuery += "(SELECT TOP(1) [TicketNumber] FROM [tic_Ticket] WHERE [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [TicketNumber], ";
              ticketQuery += "(SELECT TOP(1) [Id] FROM [tic_Ticket] WHERE [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [TicketId], ";
              ticketQuery += "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='profileid' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [profileid], ";
              ticketQuery += "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='computerid' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [computerid], ";
              ticketQuery += "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='scheduleddate' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [scheduleddate], ";
              ticketQuery += "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='scheduledtime' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [scheduledtime], ";
              ticketQuery += "(SELECT TOP(1) [Status] FROM [tic_Ticket] WHERE [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [Status], ";
              ticketQuery += "(SELECT TOP(1) [categorytype] FROM [tic_Ticket] WHERE [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [categorytype], ";
              break;
            default:
              ticketQuery = ticketQuery + "(SELECT TOP(1) [TicketNumber] FROM [tic_Ticket] WHERE [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [TicketNumber], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [Id] FROM [tic_Ticket] WHERE [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [TicketId], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='profileid' AND [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [profileid], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='computerid' AND [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [computerid], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='scheduleddate' AND [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [scheduleddate], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [sValue] FROM [tic_TicketMeta] JOIN [tic_Ticket] ON [tic_Ticket].[Id]=[tic_TicketMeta].[ticketid] WHERE [sName]='scheduledtime' AND [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [scheduledtime], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [Status] FROM [tic_Ticket] WHERE [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [Status], ";
              ticketQuery = ticketQuery + "(SELECT TOP(1) [categorytype] FROM [tic_Ticket] WHERE [categorytype]='" + sqlTicketType + "' AND [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId)) [categorytype], ";
              break;
          }
          // Uses the same release joins and meta subqueries as the library branch. Here template
          // and actualprofileid come from a robot test of the deploy that has not ended, not from
          // computer meta.
          ticketQuery = ticketQuery + "(SELECT TOP(1) [sName] FROM [ele_SyncShares_Incoming] WHERE [ele_SyncShares_Incoming].[incoming_id]=[pe_Release].[ReleaseId]) [sName], " + "(SELECT TOP(1) [sTemplate] FROM [pe_robottest] WHERE [deploy_id]=pe_DeployXML.deployid AND [dEndDate] IS NULL) [template], " + "(SELECT TOP(1) [profile_id] FROM [pe_robottest] join pe_robotaction on pe_robotaction.test_id=pe_robottest.test_id WHERE [pe_robotaction].[dEndDate] IS NULL AND [deploy_id]=pe_DeployXML.deployid AND pe_robottest.[dEndDate] IS NULL) [actualprofileid], " + "(select top(1) [snapshot_id] FROM [pe_robotsnapshot] join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id where pe_robottest.deploy_id=pe_DeployXML.DeployId and ([sObjectType]='appv' OR [sObjectType]='appx')) [snapshot_id], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotengineercompatible') [engineercompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotmscompatible') [mscompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotcentercompatible') [installrobotcentercompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatible') [installrobotfragmentscompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatiblecomment') [installrobotfragmentscompatiblecomment], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotuatcompatible') [installrobotuatcompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotmsweb') [mscompatibilityweb], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='internalid') [internalid], " + "(select top(1) [CreationTime] FROM [pe_ProductivePackage] where pe_Release.ReleaseId=pe_ProductivePackage.Id ORDER BY [CreationTime] DESC) [dStartDate], " + "(select top(1) pe_robotschedule.sTargetOS from pe_robotschedule where pe_robotschedule.deploy_id = pe_DeployXML.DeployID) [scheduledtarget],  " + "(select top(1) [deployid] from pe_Package subpackage join pe_Release subrelease on subpackage.PackageID=subrelease.PackageID where subpackage.SoftwareID=pe_Software.SoftwareID and subpackage.PackageTypeID='F20B2729-DD60-43C5-BF37-3E91E50C89C8' and subrelease.ReleaseName=pe_Release.ReleaseName) [appvdeployid] " + "from pe_Software " + "join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_software.manufacturerid " + "join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID " + "join pe_Release on pe_Release.PackageID=pe_Package.PackageID " + "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID " + "left outer join trc_ComputerMeta ON [trc_ComputerMeta].[Name]='installrobotactualdeploy' AND [trc_ComputerMeta].[Value]=convert(nvarchar(36),pe_DeployXML.DeployID) " + "left outer join trc_Computer on trc_Computer.id=trc_ComputerMeta.[ComputerId] " + "WHERE [pe_software].[client_id]='" + sqlClientId + "' ";
          // Collects conditions that must all hold for one ticket targeting the deploy; they are
          // wrapped into a subquery below.
          string ticketCondition = "";
          switch (lsTicketType)
          {
            case "":
              break;
            case "(all)":
              break;
            default:
              ticketCondition = "AND [categorytype]='" + sqlTicketType + "' ";
              break;
          }
          // "active" excludes statuses 40 and 120. Any other value is parsed as an int status, and
          // text that does not parse leaves liStatus at 0. So "abc" filters on status 0.
          if (!(lsFilterStatus == "(all)"))
          {
            if (lsFilterStatus == "active")
            {
              ticketCondition += "AND ([status]<>40 AND [status]<>120) ";
            }
            else
            {
              int liStatus;
              int.TryParse(lsFilterStatus, out liStatus);
              ticketCondition = ticketCondition + "AND ([status]=" + liStatus.ToString() + ") ";
            }
          }
          // A release stays only if some ticket targeting its deploy id meets every collected
          // condition. For type X with "active", the condition becomes: the ticket subquery with
          // "AND [categorytype]='X' AND ([status]<>40 AND [status]<>120)" IS NOT NULL.
          ticketCondition = "AND (SELECT TOP(1) [id] FROM [tic_Ticket] WHERE [targetvalue]=CONVERT(NVARCHAR(36),pe_DeployXML.DeployId) " + ticketCondition + ") IS NOT NULL ";
          ticketQuery += ticketCondition;
          string resultFilter = lsFilterResult.ToLower();
          // Same snapshot requirement as the library branch.
          if (!(resultFilter == "(all)") && !(resultFilter == "untestedorunconfirmed"))
            ticketQuery += "AND (SELECT TOP(1) pe_robottest.test_id FROM [pe_robotsnapshot] join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id where pe_robottest.deploy_id=pe_DeployXML.DeployId) IS NOT NULL ";
          ticketQuery += "ORDER BY [dStartDate] DESC ";
          writeToLogFile("grdStatus_NeedDataSource ticket " + ticketQuery, WelraNex.ClueLogLevel._2_INFO);
          DataTable ticketTable = db.GetDataTable(ticketQuery, true);
          string doneText = "grdStatus_NeedDataSource ticket done ";
          rowCount = ticketTable.Rows.Count;
          writeToLogFile(doneText + rowCount.ToString(), WelraNex.ClueLogLevel._2_INFO);
          // Each ticket row is mapped in its own try, so an error logs and skips only that row.
          // The loop stops once liCount reaches liLimit.
          foreach (DataRow sourceRow in ticketTable.Rows)
          {
            try
            {
              DataRow newRow = resultTable.NewRow();
              newRow["softwareid"] = sourceRow["softwareid"].ToString();
              try
              {
                newRow["releaseid"] = sourceRow["releaseid"].ToString();
              }
              catch
              {
              }
              newRow["releasename"] = sourceRow["releasename"].ToString();
              newRow["appvdeployid"] = sourceRow["appvdeployid"].ToString();
              try
              {
                newRow["ticketid"] = sourceRow["ticketid"].ToString();
                newRow["tickettype"] = sourceRow["ticketid"].ToString();
                // Convert.ToInt32 throws on DBNull, for example when no ticket field matched. The
                // catch then leaves ticketstatus and categorytype unset, while ticketid has
                // already been written.
                newRow["ticketstatus"] = (object) Convert.ToInt32(sourceRow["status"]);
                newRow["categorytype"] = sourceRow["categorytype"].ToString();
              }
              catch
              {
              }
              // In this branch these come from the ticket meta subqueries, not from computer meta.
              newRow["ticketcomputerid"] = sourceRow["computerid"].ToString();
              newRow["ticketscheduleddate"] = sourceRow["scheduleddate"].ToString();
              newRow["ticketscheduledtime"] = sourceRow["scheduledtime"].ToString();
              newRow["bhelper_EditVisible"] = true;
              newRow["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/icon_bluelightup_16px.png";
              // The second pass looks up this id in profileListTable to fill shelper_profile.
              newRow["shelper_profileid"] = sourceRow["profileid"].ToString();
              try
              {
                newRow["shelper_image"] = lsApplicationPath + "/Content/images/packagetype" + sourceRow["packagetypeid"]?.ToString() + ".svg";
              }
              catch
              {
              }
              newRow["incoming_id"] = sourceRow["releaseid"].ToString();
              newRow["type"] = "library";
              newRow["target"] = "";
              try
              {
                newRow["target"] = sourceRow["ReleaseComment"].ToString();
              }
              catch
              {
              }
              newRow["folder"] = sourceRow["ManufacturerTitle"].ToString() + " " + sourceRow["Product"].ToString() + " " + sourceRow["Version"].ToString();
              if (sourceRow["ArchitectureId"].ToString().ToLower() == "303678c9-c5f9-4221-9077-34f5c1f7df86")
                newRow["folder"] = newRow["folder"]?.ToString() + " x64";
              try
              {
                newRow["dhelper_date"] = sourceRow["dStartDate"];
              }
              catch
              {
              }
              newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["ReleaseName"].ToString() + ")";
              // Unlike the library and test branches, the internal id is appended without checking
              // that it is non-empty, and before the language suffix.
              newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["InternalID"].ToString() + ")";
              DataRow[] languageRows = languageTable.Select("packageid='" + sourceRow["packageid"]?.ToString() + "'");
              if (languageRows.Length == 1 && languageRows[0]["Abbreviation"].ToString() != "EN")
                newRow["folder"] = newRow["folder"]?.ToString() + " (" + languageRows[0]["Abbreviation"].ToString() + ")";
              newRow["template"] = sourceRow["template"].ToString();
              newRow["profileid"] = sourceRow["profileid"].ToString();
              newRow["deployid"] = sourceRow["deployid"].ToString();
              newRow["computerid"] = sourceRow["computerid"].ToString();
              try
              {
                newRow["pc"] = sourceRow["computername"].ToString();
              }
              catch
              {
              }
              // Same precedence as in the library branch: a later existing file overwrites the
              // link. Here the links carry inline size styling, and the appv icon is a .png.
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".appx"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".appx\"><img src=\"" + lsApplicationPath + "/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".appv"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".appv\"><img src=\"" + lsApplicationPath + "/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.png\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".msi"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".msi\"><img src=\"" + lsApplicationPath + "/Content/images/file_dff.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              newRow["engineercompatibility"] = sourceRow["engineercompatibility"].ToString();
              newRow["mscompatibility"] = sourceRow["mscompatibility"].ToString();
              newRow["installrobotcentercompatible"] = sourceRow["installrobotcentercompatible"].ToString();
              newRow["installrobotfragmentscompatible"] = sourceRow["installrobotfragmentscompatible"].ToString();
              newRow["installrobotfragmentscompatiblecomment"] = sourceRow["installrobotfragmentscompatiblecomment"].ToString();
              newRow["installrobotuatcompatible"] = sourceRow["installrobotuatcompatible"].ToString();
              newRow["mscompatibilityweb"] = sourceRow["mscompatibilityweb"].ToString();
              try
              {
                newRow["architectureid"] = sourceRow["architectureid"].ToString();
              }
              catch
              {
              }
              string lsVerdictValue = "";
              string lsVerdictResult = "";
              string lsImage = "";
              string text = "";
              report.GetPackageRobotState(sourceRow["releaseid"].ToString(), "", historyTable, compatibilityTestTable, ref lsVerdictValue, ref lsVerdictResult, ref lsImage, ref text);
              newRow["shelper_verdictimage"] = lsImage;
              newRow["shelper_verdictresult"] = text;
              newRow["shelper_verdictvalue"] = lsVerdictValue;
              bool flag = true;
              // The lsFilterShares != "ticket" test does not lower the value. For the lowercase
              // value "ticket" it is false and untestedorunconfirmed drops nothing; it applies
              // only when the value differs in case, such as "Ticket".
              if (flag && lsFilterShares != "ticket" && lsFilterResult == "untestedorunconfirmed" && newRow["installrobotuatcompatible"].ToString() != "")
                flag = false;
              if (flag && lsSearch != "")
              {
                flag = false;
                if (newRow["folder"].ToString().ToLower().Contains(lsSearch.ToLower()))
                  flag = true;
              }
              // Logs each row's pass decision next to its folder text.
              writeToLogFile(flag.ToString() + ": " + newRow["folder"].ToString(), WelraNex.ClueLogLevel._2_INFO);
              if (flag)
              {
                ++liCount;
                if (liCount <= liLimit)
                  resultTable.Rows.Add(newRow);
              }
            }
            catch (Exception ex)
            {
              // Logs the failure of one ticket row, and the loop continues.
              writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            // Checked after every row, including rows that failed the filters, so no further
            // tickets are read once the count reaches liLimit.
            if (liCount >= liLimit)
              break;
          }
        }
        // Matches exactly "test" after lowering. The same test later makes every profile match in
        // the verdict loop and hides tasks in the final copy.
        if (lsFilterShares.ToLower() == "test")
        {
          writeToLogFile("grdStatus_NeedDataSource test", WelraNex.ClueLogLevel._2_INFO);
          // Returns up to 5000 rows of robot tests joined to their snapshots, excluding the
          // createvirtual template, newest first. sName is composed as manufacturer, product and
          // version. ComputerId comes from the test's computer, and template and profile come from
          // that computer's meta and schedule.
          string testQuery = "select top(5000) *, " + "([ManufacturerTitle] + ' ' + [Product] + ' ' + [Version]) [sName], " + "trc_Computer.Id [ComputerId], " + "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] [sub] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_Computer].[id]=[sub].ComputerId) [template], " + "(SELECT TOP(1) [pe_schedule].[profile_id] FROM [trc_ComputerMeta] [sub] JOIN [pe_Schedule] ON [pe_schedule].[host_id]=[trc_Computer].[Id] WHERE [sub].[Name]='installrobotactualtemplate' AND [trc_Computer].[Id]=[sub].ComputerId) [profileid], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotengineercompatible') [engineercompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotmscompatible') [mscompatibility], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotcentercompatible') [installrobotcentercompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatible') [installrobotfragmentscompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatiblecomment') [installrobotfragmentscompatiblecomment], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotuatcompatible') [installrobotuatcompatible], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='installrobotmsweb') [mscompatibilityweb], " + "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId] AND [pe_ReleaseMeta].[Name]='internalid') [internalid], " + "(select top(1) [deployid] from pe_Package subpackage join pe_Release subrelease on subpackage.PackageID=subrelease.PackageID where subpackage.SoftwareID=pe_Software.SoftwareID and subpackage.PackageTypeID='F20B2729-DD60-43C5-BF37-3E91E50C89C8' and subrelease.ReleaseName=pe_Release.ReleaseName) [appvdeployid] " + "FROM [pe_RobotTest] " + "join pe_DeployXML on pe_DeployXML.DeployID=pe_robottest.deploy_id " + "left outer join pe_profile on pe_profile.profile_id=pe_robottest.profile_id " + "join pe_Release on pe_Release.ReleaseId = pe_DeployXML.ReleaseID " + "join pe_Package on pe_Package.PackageId = pe_Release.PackageID " + "join pe_Software on pe_Software.SoftwareID = pe_Package.SoftwareID " + "join pe_Manufacturer on pe_Manufacturer.ManufacturerID = pe_Software.ManufacturerID " + "left outer join trc_Computer on pe_RobotTest.computer_id=trc_Computer.Id " + "join pe_robotsnapshot on pe_robotsnapshot.test_id=pe_robottest.test_id " + "where pe_Software.client_id='" + sqlClientId + "' AND [sTemplate]<>'createvirtual'  " + "ORDER BY [dStartDate] DESC ";
          writeToLogFile("grdStatus_NeedDataSource test " + testQuery, WelraNex.ClueLogLevel._2_INFO);
          DataTable testTable = db.GetDataTable(testQuery, true);
          writeToLogFile("grdStatus_NeedDataSource test done ", WelraNex.ClueLogLevel._2_INFO);
          foreach (DataRow sourceRow in testTable.Rows)
          {
            // A test can have several snapshots, so the join can repeat it; a test already present
            // by testid is skipped.
            if (resultTable.Select("testid='" + sourceRow["test_id"].ToString() + "'").Length == 0)
            {
              DataRow newRow = resultTable.NewRow();
              newRow["softwareid"] = sourceRow["softwareid"].ToString();
              try
              {
                newRow["releaseid"] = sourceRow["releaseid"].ToString();
              }
              catch
              {
              }
              newRow["releasename"] = sourceRow["releasename"].ToString();
              newRow["appvdeployid"] = sourceRow["appvdeployid"].ToString();
              // testid lets the second pass find this test's sVerdict in verdictTestTable.
              newRow["testid"] = sourceRow["test_id"].ToString();
              newRow["bhelper_EditVisible"] = true;
              newRow["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/icon_bluelightup_16px.png";
              try
              {
                // The test's profile id, guarded in case the column name is not present in the
                // joined result.
                newRow["shelper_profileid"] = sourceRow["profile_id"].ToString();
              }
              catch
              {
              }
              try
              {
                newRow["shelper_image"] = lsApplicationPath + "/Content/images/packagetype" + sourceRow["packagetypeid"]?.ToString() + ".svg";
              }
              catch
              {
              }
              newRow["incoming_id"] = sourceRow["releaseid"].ToString();
              // Stored as library, so the first pass gives these rows the edit.svg icon.
              newRow["type"] = "library";
              newRow["target"] = "";
              try
              {
                newRow["target"] = sourceRow["ReleaseComment"].ToString();
              }
              catch
              {
              }
              newRow["folder"] = sourceRow["ManufacturerTitle"].ToString() + " " + sourceRow["Product"].ToString() + " " + sourceRow["Version"].ToString();
              if (sourceRow["ArchitectureId"].ToString().ToLower() == "303678c9-c5f9-4221-9077-34f5c1f7df86")
                newRow["folder"] = newRow["folder"]?.ToString() + " x64";
              try
              {
                newRow["dhelper_date"] = sourceRow["dStartDate"];
              }
              catch
              {
              }
              newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["ReleaseName"].ToString() + ")";
              DataRow[] languageRows = languageTable.Select("packageid='" + sourceRow["packageid"]?.ToString() + "'");
              if (languageRows.Length == 1 && languageRows[0]["Abbreviation"].ToString() != "EN")
                newRow["folder"] = newRow["folder"]?.ToString() + " (" + languageRows[0]["Abbreviation"].ToString() + ")";
              if (sourceRow["internalid"].ToString() != "")
                newRow["folder"] = newRow["folder"]?.ToString() + " (" + sourceRow["internalid"].ToString() + ")";
              newRow["template"] = sourceRow["template"].ToString();
              newRow["profileid"] = sourceRow["profileid"].ToString();
              newRow["deployid"] = sourceRow["deployid"].ToString();
              newRow["computerid"] = sourceRow["computerid"].ToString();
              try
              {
                newRow["pc"] = sourceRow["computername"].ToString();
              }
              catch
              {
              }
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".appx"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".appx\"><img src=\"" + lsApplicationPath + "/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".appv"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".appv\"><img src=\"" + lsApplicationPath + "/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + sourceRow["snapshot_id"].ToString() + ".msi"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + sourceRow["snapshot_id"].ToString() + ".msi\"><img src=\"" + lsApplicationPath + "/Content/images/file_dff.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              newRow["engineercompatibility"] = sourceRow["engineercompatibility"].ToString();
              newRow["mscompatibility"] = sourceRow["mscompatibility"].ToString();
              newRow["installrobotcentercompatible"] = sourceRow["installrobotcentercompatible"].ToString();
              newRow["installrobotfragmentscompatible"] = sourceRow["installrobotfragmentscompatible"].ToString();
              newRow["installrobotfragmentscompatiblecomment"] = sourceRow["installrobotfragmentscompatiblecomment"].ToString();
              newRow["installrobotuatcompatible"] = sourceRow["installrobotuatcompatible"].ToString();
              newRow["mscompatibilityweb"] = sourceRow["mscompatibilityweb"].ToString();
              try
              {
                newRow["architectureid"] = sourceRow["architectureid"].ToString();
              }
              catch
              {
              }
              string lsVerdictValue = "";
              string lsVerdictResult = "";
              string lsImage = "";
              string text = "";
              report.GetPackageRobotState(sourceRow["releaseid"].ToString(), "", historyTable, compatibilityTestTable, ref lsVerdictValue, ref lsVerdictResult, ref lsImage, ref text);
              newRow["shelper_verdictimage"] = lsImage;
              newRow["shelper_verdictresult"] = text;
              newRow["shelper_verdictvalue"] = lsVerdictValue;
              bool flag = true;
              // Same UAT rule as the library branch, compared without lowering.
              if (lsFilterResult == "untestedorunconfirmed" && newRow["installrobotuatcompatible"].ToString() != "")
                flag = false;
              if (flag && lsSearch != "")
              {
                flag = false;
                if (newRow["folder"].ToString().ToLower().Contains(lsSearch.ToLower()))
                  flag = true;
              }
              if (flag)
              {
                ++liCount;
                // Same counting as in the other branches: every passing row is counted, but rows
                // are added only up to liLimit.
                if (liCount <= liLimit)
                  resultTable.Rows.Add(newRow);
              }
            }
            // Stops once the count reaches liLimit, even when the current test was a duplicate.
            if (liCount >= liLimit)
              break;
          }
        }
        // Matches exactly "snapshots" after lowering.
        if (lsFilterShares.ToLower() == "snapshots")
        {
          writeToLogFile("snapshots", WelraNex.ClueLogLevel._2_INFO);
          db.GetDataTable("SELECT * FROM [pe_Software] join [pe_Package] on [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] JOIN [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId]", true);
          db.GetDataTable("SELECT * FROM pe_serveraction", true);
          // Returns one row per snapshot of appv or appx object type, or from a createmsi test,
          // for this client, newest upload first. finaldeployid and finalsoftwareid come from a
          // release whose ReleaseComment holds this snapshot id as text; both are empty when no
          // such release exists.
          string snapshotQuery = "select *, " + "(SELECT TOP(1) [DeployID] FROM [pe_DeployXML] JOIN pe_Release ON pe_Release.ReleaseID=pe_DeployXML.ReleaseID WHERE pe_Release.ReleaseComment=CONVERT(nvarchar(36),pe_Robotsnapshot.Snapshot_id)) [finaldeployid], " + "(SELECT TOP(1) pe_Package.[SoftwareId] FROM [pe_DeployXML] JOIN pe_Release ON pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageId=pe_Release.PackageId WHERE pe_Release.ReleaseComment=CONVERT(nvarchar(36),pe_Robotsnapshot.Snapshot_id)) [finalsoftwareid], " + "(select top(1) [deployid] from pe_Package subpackage join pe_Release subrelease on subpackage.PackageID=subrelease.PackageID where subpackage.SoftwareID=pe_Software.SoftwareID and subpackage.PackageTypeID='F20B2729-DD60-43C5-BF37-3E91E50C89C8' and subrelease.ReleaseName=pe_Release.ReleaseName) [appvdeployid] " + "from pe_robotsnapshot " + "join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id " + "join pe_DeployXML on pe_DeployXML.DeployID=pe_robottest.deploy_id " + "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID " + "join pe_Package on pe_Package.PackageID=pe_Release.PackageID " + "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID " + "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID " + "where (sObjectType='appv' or sObjectType='appx' or [sTemplate]='createmsi') and pe_software.client_id='" + sqlClientId + "' " + "order by [dUploadDate] DESC";
          writeToLogFile("refresh snapshots: " + snapshotQuery, WelraNex.ClueLogLevel._2_INFO);
          try
          {
            // The whole loop runs in one try. An error on one snapshot ends this branch but keeps
            // the rows already added.
            foreach (DataRow row in db.GetDataTable(snapshotQuery, true).Rows)
            {
              DataRow newRow = resultTable.NewRow();
              newRow["softwareid"] = row["softwareid"].ToString();
              try
              {
                newRow["releaseid"] = row["releaseid"].ToString();
              }
              catch
              {
              }
              newRow["releasename"] = row["releasename"].ToString();
              newRow["appvdeployid"] = row["appvdeployid"].ToString();
              newRow["bhelper_EditVisible"] = true;
              newRow["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/icon_bluelightup_16px.png";
              newRow["shelper_profileid"] = "";
              newRow["finaldeployid"] = row["finaldeployid"].ToString();
              newRow["finalsoftwareid"] = row["finalsoftwareid"].ToString();
              newRow["testid"] = row["test_id"].ToString();
              // snapshotid names the zip checked below.
              newRow["snapshotid"] = row["snapshot_id"].ToString();
              newRow["filesize"] = "";
              try
              {
                newRow["shelper_image"] = lsApplicationPath + "/Content/images/packagetype" + row["packagetypeid"]?.ToString() + ".svg";
              }
              catch
              {
              }
              newRow["incoming_id"] = row["releaseid"].ToString();
              // The snapshot type also triggers the msix file check in the first pass.
              newRow["type"] = "snapshot";
              newRow["target"] = "";
              try
              {
                newRow["target"] = row["ReleaseComment"].ToString();
              }
              catch
              {
              }
              newRow["folder"] = row["ManufacturerTitle"].ToString() + " " + row["Product"].ToString() + " " + row["Version"].ToString();
              if (row["ArchitectureId"].ToString().ToLower() == "303678c9-c5f9-4221-9077-34f5c1f7df86")
                newRow["folder"] = newRow["folder"]?.ToString() + " x64";
              try
              {
                newRow["dhelper_date"] = row["dStartDate"];
              }
              catch
              {
              }
              newRow["folder"] = newRow["folder"]?.ToString() + " (" + row["ReleaseName"].ToString() + ")";
              DataRow[] languageRows = languageTable.Select("packageid='" + row["packageid"]?.ToString() + "'");
              if (languageRows.Length == 1 && languageRows[0]["Abbreviation"].ToString() != "EN")
                newRow["folder"] = newRow["folder"]?.ToString() + " (" + languageRows[0]["Abbreviation"].ToString() + ")";
              // template and computerid are blank for snapshots. profileid is copied only if the
              // query returns such a column.
              newRow["template"] = "";
              newRow["deployid"] = row["deployid"].ToString();
              try
              {
                newRow["profileid"] = row["profileid"].ToString();
              }
              catch
              {
              }
              newRow["computerid"] = "";
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + row["snapshot_id"].ToString() + ".appx"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + row["snapshot_id"].ToString() + ".appx\"><img src=\"" + lsApplicationPath + "/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + row["snapshot_id"].ToString() + ".appv"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + row["snapshot_id"].ToString() + ".appv\"><img src=\"" + lsApplicationPath + "/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + row["snapshot_id"].ToString() + ".msi"))
                newRow["shelper_snapshot"] = (object) ("<a href=\"" + lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/installrobotsnapshot/" + row["snapshot_id"].ToString() + ".msi\"><img src=\"" + lsApplicationPath + "/Content/images/file_dff.svg\" style='width: 22px; height: 22px; padding: 4px;' /></a>");
              try
              {
                newRow["architectureid"] = row["architectureid"].ToString();
              }
              catch
              {
              }
              string lsVerdictValue = "";
              string lsVerdictResult = "";
              string lsImage = "";
              string text = "";
              report.GetPackageRobotState(row["releaseid"].ToString(), "", historyTable, compatibilityTestTable, ref lsVerdictValue, ref lsVerdictResult, ref lsImage, ref text);
              newRow["shelper_verdictimage"] = lsImage;
              newRow["shelper_verdictresult"] = text;
              newRow["shelper_verdictvalue"] = lsVerdictValue;
              bool flag = true;
              // filesize becomes "1" when a zip named after the snapshot exists in the client's
              // installrobot folder. This is checked only when no release carries the snapshot
              // yet; otherwise filesize stays "".
              if (newRow["finaldeployid"].ToString() == "")
              {
                try
                {
                  if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobot\\" + newRow["snapshotid"].ToString() + ".zip"))
                    newRow["filesize"] = "1";
                }
                catch
                {
                }
              }
              if (flag && lsFilterResult == "untestedorunconfirmed" && newRow["installrobotuatcompatible"].ToString() != "")
                flag = false;
              if (flag && lsSearch != "")
              {
                flag = false;
                if (newRow["folder"].ToString().ToLower().Contains(lsSearch.ToLower()))
                  flag = true;
              }
              if (flag)
              {
                ++liCount;
                if (liCount <= liLimit)
                  resultTable.Rows.Add(newRow);
              }
              // Checked inside the loop after each row, so the branch ends once the count reaches
              // liLimit.
              if (liCount >= liLimit)
                break;
            }
          }
          catch (Exception ex)
          {
            // Logs the error that ended the snapshot loop.
            writeToLogFile(ex.Message, WelraNex.ClueLogLevel._2_INFO);
          }
        }
        try
        {
          // Adds five text columns per profile, named by a prefix plus profile_id: for an id P
          // they are profileP, profilerawP, profileverdictsatP, profileverdictuatP and
          // profileverdictrobotP. Existing rows get DBNull in them. A duplicate name makes Add
          // throw, and each Add has its own catch so one failure does not block the rest.
          foreach (DataRow profileRow in profileTable.Rows)
          {
            try
            {
              resultTable.Columns.Add("profile" + profileRow["profile_id"].ToString(), typeof (string));
            }
            catch (Exception ex)
            {
              writeToLogFile("error during adding: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            try
            {
              resultTable.Columns.Add("profileraw" + profileRow["profile_id"].ToString(), typeof (string));
            }
            catch (Exception ex)
            {
              writeToLogFile("error during adding: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            try
            {
              resultTable.Columns.Add("profileverdictsat" + profileRow["profile_id"].ToString(), typeof (string));
            }
            catch (Exception ex)
            {
              writeToLogFile("error during adding: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            try
            {
              resultTable.Columns.Add("profileverdictuat" + profileRow["profile_id"].ToString(), typeof (string));
            }
            catch (Exception ex)
            {
              writeToLogFile("error during adding: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            try
            {
              resultTable.Columns.Add("profileverdictrobot" + profileRow["profile_id"].ToString(), typeof (string));
            }
            catch (Exception ex)
            {
              writeToLogFile("error during adding: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
          }
        }
        catch
        {
        }
        // Added after the branches, so every row starts with DBNull here and is filled in the loop
        // below.
        resultTable.Columns.Add("simage_property", typeof (string));
        // The first pass over the collected rows sets the edit icon, the x64 suffix, msix file
        // info, and per-test report links and verdict codes.
        foreach (DataRow packageRow in resultTable.Rows)
        {
          // The transparent edit icon is the default. Library-type rows and any row with a
          // non-empty incoming_id switch to edit.svg.
          packageRow["simage_property"] = "~/Content/images/icon_edit_transparent_16px.png";
          if (packageRow["type"].ToString() == "library")
            packageRow["simage_property"] = "~/Content/images/edit.svg";
          try
          {
            // Appends " x64" to the end of folder for each row whose architectureid matches this
            // id, separately from any suffix added while mapping. The search filters have already
            // run, so they never saw this text.
            if (packageRow["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
              packageRow["folder"] = packageRow["folder"]?.ToString() + " x64";
          }
          catch
          {
          }
          string incomingId = "";
          try
          {
            incomingId = packageRow["incoming_id"].ToString();
          }
          catch
          {
          }
          if (incomingId != "")
            packageRow["simage_property"] = "~/Content/images/edit.svg";
          // Reset for every row; only rows passing the next test get a file name.
          packageRow["msixsize"] = "";
          packageRow["msixfilename"] = "";
          // Checks for an msix file only on rows whose type icon carries the id the appv filter
          // uses, and on every snapshot row.
          if (packageRow["shelper_image"].ToString().ToLower().Contains("f20b2729-dd60-43c5-bf37-3e91e50c89c8") || packageRow["type"].ToString() == "snapshot")
          {
            string architecture = "x86";
            if (packageRow["ArchitectureId"].ToString().ToLower() == "303678c9-c5f9-4221-9077-34f5c1f7df86")
              architecture = "x64";
            // The path follows the pattern
            // <mapPath>\FentatiaData\clients\<client>\msix\<softwareid>-<x86|x64>-MUI-<version>.msix,
            // with the version taken from clsString.GetCalculatedVersion on the release name.
            // msixfilename is set even when no file exists. msixsize "1" marks that the file
            // exists in msix or in the parallel msixunsigned folder.
            string path = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\msix\\" + packageRow["softwareid"].ToString() + "-" + architecture + "-MUI-" + clsString.GetCalculatedVersion(packageRow["releasename"].ToString()) + ".msix";
            packageRow["msixfilename"] = System.IO.Path.GetFileName(path);
            if (System.IO.File.Exists(path))
              packageRow["msixsize"] = "1";
            if (System.IO.File.Exists(path.Replace("\\msix\\", "\\msixunsigned\\")))
              packageRow["msixsize"] = "1";
          }
          // Walks the preloaded tests whose deploy_id equals the row's deployid, oldest first.
          foreach (DataRow testRow in robotTestTable.Select("deploy_id='" + packageRow["deployid"].ToString() + "'"))
          {
            writeToLogFile("enumerating robottesttable " + packageRow["deployid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (DataRow profileRow in profileTable.Rows)
            {
              // A profile matches by the test's profile_id. In test mode every profile matches, so
              // normally the first profile in profileTable receives the report and the break below
              // ends the search there.
              if (profileRow["profile_id"].ToString() == testRow["profile_id"].ToString() || lsFilterShares.ToLower() == "test")
              {
                try
                {
                  writeToLogFile("looking for verdict deployid: [" + packageRow["deployid"].ToString() + "] releaseid: [" + packageRow["incoming_id"].ToString() + "] profileid: [" + profileRow["profile_id"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);
                  // Writes an HTML link to the snapshot report of this test into the profile's
                  // column, and the bare URL into its raw column.
                  packageRow["profile" + profileRow["profile_id"].ToString()] = (object) ("<a href=\"" + lsApplicationPath + "/Fragments/InstallRobot/SnapshotReport?test_id=" + testRow["test_id"].ToString() + "\" ><img src=\"" + lsApplicationPath + "/Content/images/report_yellow_success.svg\" /></a>");
                  packageRow["profileraw" + profileRow["profile_id"].ToString()] = (object) (lsApplicationPath + "/Fragments/InstallRobot/SnapshotReport?test_id=" + testRow["test_id"].ToString());
                  // The verdict code starts at 10. A robot verdict of ok sets 40, and warning or
                  // failed sets 120. Release meta values are applied afterwards and override it:
                  // compatible sets 40, not compatible sets 120. Example: a failed robot verdict
                  // (120) plus UAT meta "compatible" ends at 40.
                  packageRow["profileverdictsat" + profileRow["profile_id"].ToString()] = (object) "10";
                  foreach (DataRow verdictRow in verdictTable.Select("deployid='" + packageRow["deployid"].ToString() + "' AND [profile_id]='" + profileRow["profile_id"].ToString() + "'"))
                  {
                    switch (verdictRow["sVerdict"].ToString())
                    {
                      case "ok":
                        packageRow["profileverdictsat" + profileRow["profile_id"].ToString()] = (object) "40";
                        break;
                      case "warning":
                        packageRow["profileverdictsat" + profileRow["profile_id"].ToString()] = (object) "120";
                        break;
                      case "failed":
                        packageRow["profileverdictsat" + profileRow["profile_id"].ToString()] = (object) "120";
                        break;
                    }
                  }
                  // releaseMetaTable holds both the center and the UAT values. When a release has
                  // both, the row selected last decides the code.
                  foreach (DataRow metaRow in releaseMetaTable.Select("releaseid='" + packageRow["incoming_id"].ToString() + "'"))
                  {
                    switch (metaRow["value"].ToString())
                    {
                      case "compatible":
                        packageRow["profileverdictsat" + profileRow["profile_id"].ToString()] = (object) "40";
                        break;
                      case "not compatible":
                        packageRow["profileverdictsat" + profileRow["profile_id"].ToString()] = (object) "120";
                        break;
                    }
                  }
                  // The UAT and robot verdict columns are set to 40 without any lookup.
                  packageRow["profileverdictuat" + profileRow["profile_id"].ToString()] = (object) "40";
                  packageRow["profileverdictrobot" + profileRow["profile_id"].ToString()] = (object) "40";
                  // Fills only the first matching profile for this test. An exception before this
                  // point is logged, and the search continues with the next profile.
                  break;
                }
                catch (Exception ex)
                {
                  writeToLogFile(ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }
              }
            }
            try
            {
              writeToLogFile("must set icon now...", WelraNex.ClueLogLevel._2_INFO);
              writeToLogFile("template is " + testRow["sTemplate"].ToString(), WelraNex.ClueLogLevel._2_INFO);
              // Tests using the createvirtual, createappx or createmsi template leave the report
              // link alone. For other tests each newer one overwrites the last, so the newest
              // test's report, raw link and test id remain.
              if (testRow["sTemplate"].ToString() != "createvirtual" && testRow["sTemplate"].ToString() != "createappx" && testRow["sTemplate"].ToString() != "createmsi")
              {
                writeToLogFile("must set icon now...", WelraNex.ClueLogLevel._2_INFO);
                packageRow["shelper_fragmentsreport"] = (object) ("<a href=\"" + lsApplicationPath + "/Fragments/InstallRobot/SnapshotReport?test_id=" + testRow["test_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/report_yellow_success.svg\" /></a>");
                packageRow["shelper_linkraw"] = (object) (lsApplicationPath + "/Fragments/InstallRobot/SnapshotReport?test_id=" + testRow["test_id"].ToString());
                try
                {
                  packageRow["testid"] = testRow["test_id"].ToString();
                }
                catch
                {
                }
                writeToLogFile("shelper_fragmentsreport is " + packageRow["shelper_fragmentsreport"].ToString(), WelraNex.ClueLogLevel._2_INFO);
              }
            }
            catch (Exception ex)
            {
              // Logs an error from the report-link step and continues with the next test.
              writeToLogFile("must set icon: error " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
          }
        }
        writeToLogFile("now second pass", WelraNex.ClueLogLevel._2_INFO);
        // Tests that have a verdict, looked up per row by testid in the second pass.
        DataTable verdictTestTable = db.GetDataTable("SELECT * FROM pe_RobotTest WHERE ([sVerdict] IS NOT NULL OR [sVerdict]='')", true);
        string passText = "third pass, still having ";
        rowCount = resultTable.Rows.Count;
        writeToLogFile(passText + rowCount.ToString(), WelraNex.ClueLogLevel._2_INFO);
        // The second pass sets the release tooltip, compatibility icon, profile title and robot
        // verdict image.
        foreach (DataRow row in resultTable.Rows)
        {
          string releaseTooltip = "";
          // Joins the collection ids with "<br />", for example "C1<br />C2<br />". A non-empty
          // list switches the release button to the filled icon.
          foreach (DataRow collectionRow in collectionTable.Select("ReleaseId='" + row["incoming_id"].ToString() + "'"))
            releaseTooltip = releaseTooltip + collectionRow["CollectionID"].ToString() + "<br />";
          row["shelper_releasetooltip"] = releaseTooltip;
          if (releaseTooltip != "")
            row["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/icon_blueup_16px.png";
          try
          {
            // compatibility ends up holding one icon. Each later non-empty source overwrites the
            // earlier one in the order ms, center, fragments, UAT, engineer, so a row with both an
            // ms value and an engineer value shows only the engineer icon.
            row["compatibility"] = "";
            try
            {
              if (row["ishidden"].ToString() != "")
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/report_orange_success.svg\" style='width: 22px; height: 22px;' title=\"hidden\" />";
            }
            catch
            {
            }
            try
            {
              if (row["isskipped"].ToString() != "")
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/error.gif\" title=\"skipped\" />";
            }
            catch
            {
            }
            if (row["mscompatibility"].ToString() != "")
            {
              // Compared after lowering. Any value other than "not compatible" shows the plain
              // icon. The raw value is HTML-encoded into the title tooltip.
              if (row["mscompatibility"].ToString().ToLower() == "not compatible")
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30_error_16.png\" title=\"mscompatibility: " + System.Net.WebUtility.HtmlEncode(row["mscompatibility"].ToString()) + "\" />";
              else
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30_16.png\" title=\"mscompatibility: " + System.Net.WebUtility.HtmlEncode(row["mscompatibility"].ToString()) + "\" />";
            }
            // The center value shares its icons with UAT, and only the tooltip prefix differs.
            if (row["installrobotcentercompatible"].ToString() != "")
            {
              if (row["installrobotcentercompatible"].ToString().ToLower() == "not compatible")
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_woman_error_16.png\" title=\"robotcompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotcentercompatible"].ToString()) + "\" />";
              else
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_woman_16.png\" title=\"robotcompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotcentercompatible"].ToString()) + "\" />";
            }
            if (row["installrobotfragmentscompatible"].ToString() != "")
            {
              // Three outcomes: not compatible, compatible with issues, and any other value with
              // the plain fragments icon.
              switch (row["installrobotfragmentscompatible"].ToString().ToLower())
              {
                case "not compatible":
                  row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/fragments_black_error_16.png\" title=\"fragmentscompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotfragmentscompatible"].ToString()) + "\" />";
                  break;
                case "compatible with issues":
                  row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/fragments_black_issues_16.png\" title=\"fragmentscompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotfragmentscompatible"].ToString()) + "\" />";
                  break;
                default:
                  row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/fragments_black_16.png\" title=\"fragmentscompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotfragmentscompatible"].ToString()) + "\" />";
                  break;
              }
            }
            // A UAT value overrides the ms, center and fragments icons.
            if (row["installrobotuatcompatible"].ToString() != "")
            {
              if (row["installrobotuatcompatible"].ToString().ToLower() == "not compatible")
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_woman_error_16.png\" title=\"uatcompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotuatcompatible"].ToString()) + "\" />";
              else
                row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_woman_16.png\" title=\"uatcompatibility: " + System.Net.WebUtility.HtmlEncode(row["installrobotuatcompatible"].ToString()) + "\" />";
            }
            // The engineer value is checked last, so when it is present its icon always wins.
            if (row["engineercompatibility"].ToString() != "")
            {
              switch (row["engineercompatibility"].ToString().ToLower())
              {
                case "not compatible":
                  row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_green_error_16.png\" title=\"engineercompatibility: " + System.Net.WebUtility.HtmlEncode(row["engineercompatibility"].ToString()) + "\" />";
                  break;
                case "compatible with issues":
                  row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_green_issues_16.png\" title=\"engineercompatibility: " + System.Net.WebUtility.HtmlEncode(row["engineercompatibility"].ToString()) + "\" />";
                  break;
                default:
                  row["compatibility"] = "<img src=\"" + lsApplicationPath + "/Content/images/person_green.svg\" title=\"engineercompatibility: " + System.Net.WebUtility.HtmlEncode(row["engineercompatibility"].ToString()) + "\" />";
                  break;
              }
            }
          }
          catch (Exception ex)
          {
            // A failure while building the compatibility icon is logged, and the row keeps
            // whatever was set before.
            writeToLogFile("error compaitbility: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
          }
          try
          {
            // Looks up the title by the row's shelper_profileid. No match makes [0] throw; the
            // catch leaves shelper_profile at DBNull.
            row["shelper_profile"] = profileListTable.Select("profile_id='" + row["shelper_profileid"]?.ToString() + "'")[0]["profiletitle"].ToString();
          }
          catch
          {
          }
          try
          {
            // The image defaults to the unknown icon. Each matching verdict test sets the text,
            // and ok, warning and failed pick their images. Any other verdict text leaves the
            // image at its previous value.
            row["shelper_verdictcalculated"] = "";
            row["shelper_verdictcalculatedimage"] = lsApplicationPath + "/Content/images/robot_unknown_16.png";
            try
            {
              foreach (DataRow dataRow in verdictTestTable.Select("test_id='" + row["testid"].ToString() + "'"))
              {
                writeToLogFile("this is the verdict: " + dataRow["sverdict"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                row["shelper_verdictcalculated"] = dataRow["sverdict"].ToString();
                switch (dataRow["sverdict"].ToString())
                {
                  case "ok":
                    row["shelper_verdictcalculatedimage"] = lsApplicationPath + "/Content/images/robot_16.png";
                    break;
                  case "warning":
                    row["shelper_verdictcalculatedimage"] = lsApplicationPath + "/Content/images/robot_issues_16.png";
                    break;
                  case "failed":
                    row["shelper_verdictcalculatedimage"] = lsApplicationPath + "/Content/images/robot_error_16.png";
                    break;
                }
              }
            }
            catch (Exception ex)
            {
              writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            // A row without a report link from the first pass shows no robot verdict, even if one
            // was found above. The final robot filter then cannot match it.
            if (row["shelper_fragmentsreport"].ToString() == "")
            {
              row["shelper_verdictcalculatedimage"] = lsApplicationPath + "/Content/images/transparent.png";
              row["shelper_verdictcalculated"] = "";
            }
          }
          catch
          {
          }
        }
        // Restores read committed before disconnecting. An exception above skips this and the
        // disconnect.
        db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
        db.Connected = false;
        db = (clsDB) null;
        report = (clsReport) null;
      }
      catch (Exception ex)
      {
        // An error anywhere in the main block is logged. The final copy still runs on whatever
        // resultTable holds, which may lack the later columns' values or the profile columns.
        writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
      }
      writeToLogFile("get packages phase 3", WelraNex.ClueLogLevel._2_INFO);
      // Copies the filtered rows into a clone of resultTable's schema, profile columns included,
      // newest dhelper_date first.
      DataTable table = resultTable.Clone();
      // Returns every row sorted by date descending. DBNull dates sort after real dates in
      // descending order.
      foreach (DataRow packageRow in resultTable.Select("", "dhelper_date desc"))
      {
        bool flag = true;
        // The source type is detected by searching the icon path for a package type id, and
        // "(all)" passes every row. A value with no case here, such as legacy+msi, leaves flag
        // false for every row.
        if (lsFilterSourceType != "(all)")
        {
          flag = false;
          switch (lsFilterSourceType)
          {
            case "appv":
              if (packageRow["shelper_image"].ToString().ToLower().Contains("f20b2729-dd60-43c5-bf37-3e91e50c89c8"))
                flag = true;
              break;
            case "appx":
              if (packageRow["shelper_image"].ToString().ToLower().Contains("0aaab7bb-d78a-4946-80d3-e96976738168"))
                flag = true;
              break;
            case "legacy":
              if (packageRow["shelper_image"].ToString().ToLower().Contains("551c4c56-805a-47df-9d8f-50f7dfbcd513"))
                flag = true;
              break;
            case "msi":
              if (packageRow["shelper_image"].ToString().ToLower().Contains("97054a19-a3b6-4213-9a30-ad50d7270344"))
                flag = true;
              break;
          }
        }
        // For these values the result filter reassigns flag, replacing the source-type outcome.
        // "tested" needs a report link from the first pass. The three compatibility values need an
        // exactly equal verdict value from GetPackageRobotState. Other values, such as "(all)",
        // leave flag as it is.
        switch (lsFilterResult)
        {
          case "tested":
            flag = false;
            if (packageRow["shelper_fragmentsreport"].ToString() != "")
              flag = true;
            break;
          case "compatible":
          case "compatible with issues":
          case "not compatible":
            flag = false;
            if (packageRow["shelper_verdictvalue"].ToString() == lsFilterResult)
              flag = true;
            break;
        }
        // Only ok, failed and warning filter here; the second pass's verdict text must match
        // exactly.
        if (flag && (lsFilterRobotResult == "ok" || lsFilterRobotResult == "failed" || lsFilterRobotResult == "warning"))
        {
          flag = false;
          if (packageRow["shelper_verdictcalculated"].ToString() == lsFilterRobotResult)
            flag = true;
        }
        if (flag)
        {
          DataRow row1 = table.NewRow();
          // Both tables share the same column names, so each cell is copied by name.
          foreach (DataColumn column in table.Columns)
            row1[column.ColumnName] = packageRow[column.ColumnName];
          row1["taskvisible"] = true;
          if (lsFilterShares.ToLower() == "test")
            row1["taskvisible"] = false;
          table.Rows.Add(row1);
          // Stops at liLimit copied rows without changing liCount, so the caller can see a count
          // larger than the rows returned. Example: liLimit 25 with 40 counted rows that all pass
          // returns 25 rows with liCount 40; rows dropped here also leave liCount unchanged.
          if (table.Rows.Count >= liLimit)
            break;
        }
      }
      writeToLogFile("get packages end", WelraNex.ClueLogLevel._2_INFO);
      return table;
    }
  }
}

/*
 * Builds a table of update candidates for a client and reads numeric order-status codes out of
 * status-change text. updateHubRootGetData opens one database connection and reads client settings
 * and two optional XML files under the map path. It then loads the shop's packages into memory
 * once and walks the rows returned by solutionGetDataItemsNext. Each row gets manufacturer,
 * product, CVE and image data and is kept only when its public version is newer than the local
 * release. GetFromStatusId works on its own: it takes a status from an explicit orderstatus marker
 * or, failing that, from English or German phrases after a from/to word.
 */
using System;
using System.Data;
using System.IO;
using WelraNex;
namespace elements
{
  public partial class clsWebElements
{
/// <summary>
/// Returns a new table with the schema built below, holding one row per solution item whose
/// calculated public build parses as a Version above the locally known release. The connection
/// opened here is used for every query and is closed just before returning. An exception from a
/// query or from solutionGetDataItemsNext leaves this method before that close.
/// </summary>
public static System.Data.DataTable  /*@*/ updateHubRootGetData /*@*/(System.String /*@*/ lsClientId, System.DateTime /*@*/ ldFrom, System.DateTime /*@*/ ldTo, System.Boolean/*@*/ lbCriticalOnly, System.String/*@*/ lsLanguage,
                                        System.String/*@*/ lsConnectionString, 
                                        System.String/*@*/ lsApplicationPath,  
                                        System.String/*@*/ lsMapPath) 
    {

        // One clsDB instance serves every query in this method; the 1800 timeout and Connected =
        // true must be set before the first ExecuteCommand or GetDataTable call.
        clsDB GDOdb = new clsDB("");
        GDOdb.ConnectionString = lsConnectionString;
        GDOdb.TimeOut = 1800;
        GDOdb.Connected = true;


        ClueLog.log("updateHubRootGetData for "+ lsClientId, ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);
        // Dirty reads are allowed for this session, so the selects below do not wait on locks held
        // by other transactions.
        GDOdb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

        // Single quotes are doubled so the client id can be put inside the quoted SQL literals
        // below; a null client id becomes an empty string here.
        string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

        bool llSpecialUpdateMode = false;
        // The flag turns true if at least one matching settings row exists; duplicate rows change
        // nothing.
        foreach (DataRow dr in GDOdb.GetDataTable("select * from cus_general where sname='specialupdatemode' and svalue='enabled' and client_id='" + lsClientIdSql + "'", true).Rows)
        {
            llSpecialUpdateMode = true;
        }

        string cveWebsite = "nvdnistgov";
        // When several rows match, the last one read wins; no row, or an empty value, falls back
        // to the default set above.
        foreach (DataRow dr in GDOdb.GetDataTable("select * from cus_general where sname='cvewebsite' and client_id='" + lsClientIdSql + "'", true).Rows)
        {
            cveWebsite = dr["svalue"].ToString();
        }
        if (cveWebsite == "")
            cveWebsite = "nvdnistgov";

        ClueLog.log("updateHubGetData "+llSpecialUpdateMode.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);

        DataTable computerSoftwares = new DataTable();
        // A missing file or a read error leaves computerSoftwares as an empty table, and the error
        // is swallowed without logging.
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                // Takes the second table the DataSet inferred from the XML; a file that yields
                // fewer tables throws, and the catch below absorbs it.
                computerSoftwares = ds.Tables[1].Copy();
            }
            catch (Exception exp2)
            {
            }
        }
       


        DataTable CVEWorstList = new DataTable();
        // CVEWorstList stays empty when the file is missing or cannot be read; read errors are
        // logged and do not stop the method.
        if (File.Exists(lsMapPath + "\\content\\cve.xml"))
        {

            writeToLogFile("reading cve.xml", ClueLogLevel._2_INFO);

            try
            {
                DataSet ds = new DataSet();
                ds.ReadXml(lsMapPath + "\\content\\cve.xml");
                CVEWorstList = ds.Tables[0].Copy();
            }
            catch (Exception exp2)
            {
                writeToLogFile("error "+exp2.Message, ClueLogLevel._2_INFO);
            }
        }

        writeToLogFile("cve.xml has " + CVEWorstList.Rows.Count.ToString(), ClueLogLevel._2_INFO);


        // RETURN_DT only defines the column layout; it is cloned below, and rows are added to the
        // clone, never to this table.
        DataTable RETURN_DT = new DataTable();
        RETURN_DT.Columns.Add("softwareid", typeof(System.String));
        RETURN_DT.Columns.Add("releaseid", typeof(System.String));
        RETURN_DT.Columns.Add("date", typeof(System.DateTime));

        RETURN_DT.Columns.Add("Manufacturer", typeof(System.String));
        RETURN_DT.Columns.Add("Product", typeof(System.String));
        RETURN_DT.Columns.Add("Version", typeof(System.String));
        RETURN_DT.Columns.Add("ReleaseName", typeof(System.String));
        RETURN_DT.Columns.Add("Type", typeof(System.String));
        RETURN_DT.Columns.Add("Source", typeof(System.String));
        RETURN_DT.Columns.Add("Id", typeof(System.String));
        RETURN_DT.Columns.Add("familyid", typeof(System.String));
        RETURN_DT.Columns.Add("cveworstrating", typeof(System.String));
        RETURN_DT.Columns.Add("cveworstid", typeof(System.String));
        RETURN_DT.Columns.Add("shelper_localsoftwareid", typeof(System.String));
        RETURN_DT.Columns.Add("shelper_localreleasename", typeof(System.String));
        RETURN_DT.Columns.Add("shelper_statusimage", typeof(System.String));
        RETURN_DT.Columns.Add("shelper_image", typeof(System.String));
        RETURN_DT.Columns.Add("ihelper_order", typeof(System.Int32));
        RETURN_DT.Columns.Add("shelper_deleted", typeof(System.String));
        RETURN_DT.Columns.Add("shelper_cveurl", typeof(System.String));



        string url = "https://portal.vendor.example";
        // This one client id gets a different base address for the rewritten image links below.
        if (lsClientId == "a0398d55-d249-4517-b716-875f610bbdb3")
        {
            url = "https://tenant.partner.example";
        }


        // The shop packages always come from this fixed client, whatever client the method was
        // called for.
        string clientid_shop = "a0398d55-d249-4517-b716-875f610bbdb3";
        string shopcollectionid = "";
        // Finds the collection whose title equals the id of this client's group titled 'shop'; if
        // several match, the last one wins, and if none match, shopcollectionid stays empty.
        foreach (DataRow dr in GDOdb.GetDataTable("select * from pe_Collection join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=pe_Collection.CollectionTitle where client_id='" + clientid_shop+"' and sGroupTitle='shop'", true).Rows)
        {
            shopcollectionid = dr["collectionid"].ToString();
        }


        string sqlstatement = "";
        // Each software row carries two extra columns from correlated subqueries: the first
        // sol_Family id linked to it and the first public build of such a family.
        sqlstatement += "select *  " +
        ", (select top(1) [id] from sol_Family where LocalSoftwareId=pe_Software.SoftwareID) [familyid] "+
        ", (select top(1) [build] from sol_publicversion join sol_Family on sol_Family.id=sol_PublicVersion.FamilyId where LocalSoftwareId=pe_Software.SoftwareID) [publicversion] " +
        "from pe_Software " +
        "join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID " +
        "join pe_release on pe_Release.PackageID = pe_Package.PackageID " +
        "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID " +
        "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID " +
        "join pe_ProductivePackage on pe_ProductivePackage.Id=pe_Release.ReleaseId ";

        // This text is appended straight after the last join's ON condition, so the client filter
        // and the collection test narrow that join. A release stays only if its deploy entry has
        // at least one pe_DeployXMLRelease row in the shop collection.
        sqlstatement += "and client_id = '" + clientid_shop + "' "+
            "and (select top(1) tableid from pe_DeployXMLRelease where DeployID=pe_DeployXML.DeployID and CollectionID='" + shopcollectionid.Replace("'", "''") + "') IS NOT NULL";





        // The package rows are loaded once and then searched in memory with DataTable.Select for
        // each solution row, instead of querying once per row.
        DataTable packages = GDOdb.GetDataTable(sqlstatement, true);
        // Every candidate row comes from solutionGetDataItemsNext, called with false as its first
        // argument and this method's client, language, connection and path values.
        DataTable DT_RES = solutionGetDataItemsNext(false, lsClientId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
        DataTable RETURN_DT_CULE_NEW = RETURN_DT.Clone();
        foreach (System.Data.DataRow DR_RES in DT_RES.Rows)
        {
            System.Data.DataRow DR = RETURN_DT_CULE_NEW.NewRow();
            try
            {
                // Relative image paths starting with /fragments2/ are made absolute against the
                // base address chosen above; a missing column or null value is ignored, and the
                // image stays empty.
                DR["shelper_image"] = DR_RES["shelper_image"].ToString().Replace("/fragments2/", url + "/fragments2/");
            }
            catch { }
            DR["softwareid"] = DR_RES["localsoftwareid"].ToString();
            DR["shelper_localsoftwareid"] = DR_RES["localsoftwareid"].ToString();
            // Rows produced here never have a release id; source marks them as coming from the
            // root template path.
            DR["releaseid"] = "";
            try
            {
                // An unparseable or null public date leaves the date column as DBNull instead of
                // failing the row.
                DR["date"] = Convert.ToDateTime(DR_RES["shelper_publicdate"]);
            }
            catch { }
            DR["source"] = "roottemplate";
            DR["releasename"] = clsString.GetCalculatedVersion(DR_RES["shelper_publicbuild"].ToString());
            DR["shelper_localreleasename"] = clsString.GetCalculatedVersion(DR_RES["shelper_publicbuild"].ToString());
            // When several packages share the software id, the last match decides manufacturer,
            // product and local release name. With no match, shelper_localreleasename keeps the
            // calculated public build set just above, so the version test below cannot pass.
            foreach (System.Data.DataRow droccurence in packages.Select("softwareid='" + DR["softwareid"].ToString() + "'" ))
            {
                DR["manufacturer"] = droccurence["manufacturertitle"].ToString();
                DR["product"] = droccurence["product"].ToString();
                DR["shelper_localreleasename"] = droccurence["releasename"].ToString();
            }
            // Manufacturer and product fall back to the solution row's own values only when no
            // package supplied a non-empty one.
            if (DR["manufacturer"].ToString() == "")
                DR["manufacturer"] = DR_RES["manufacturer"].ToString();
            if (DR["product"].ToString() == "")
                DR["product"] = DR_RES["product"].ToString();

            DR["cveworstrating"] = DR_RES["shelper_cveimpact"].ToString();
            var split = DR_RES["shelper_cve"].ToString();
            try
            {
                // Only the first entry of a semicolon-separated CVE list is kept as the worst id;
                // for example, "A;B" gives "A", and an empty value stays empty.
                split = split.Split(Convert.ToChar(";"))[0];
            }
            catch
            { }
            DR["cveworstid"] = split;
            // Rows with a CVE id get the urgent download icon; an empty CVE id switches to the
            // plain download icon.
            DR["shelper_statusimage"] = "https://portal.vendor.example/fragments2/content/images/downloadfromcloudurgent.svg";
            if (DR["cveworstid"].ToString() == "")
                DR["shelper_statusimage"] = "https://portal.vendor.example/fragments2/content/images/downloadfromcloud.svg";

            var llInsert = false;


            Version current_version = new Version("0.0.0.0");
            Version new_version = new Version("0.0.0.0");
            try
            {
                current_version = new Version(DR["shelper_localreleasename"].ToString());
            }
            catch { }
            try
            {
                new_version = new Version(DR["releasename"].ToString());
            }
            catch { }
            if (new_version.ToString() != "0.0.0.0" && new_version > current_version)
            {
                llInsert = true;
            }

            if (llInsert)
                RETURN_DT_CULE_NEW.Rows.Add(DR);
        }

        // The isolation level is set again on the same connection right before it is closed.
        GDOdb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

        GDOdb.Connected = false;

        return RETURN_DT_CULE_NEW;
    }

   /// <summary>
   /// Returns a status number for the source state (lbIsFrom true) or the target state (false)
   /// described in lsText, or 0 when nothing matches. An explicit numeric marker is tried first;
   /// only when it yields 0 are the phrase checks run. lsText must not be null, since ToLower is
   /// called on it.
   /// </summary>
   private static int GetFromStatusId(string lsText, bool lbIsFrom )
        {


        int retvalue = 0;
        if (lbIsFrom)  {
        //from
          if (lsText.ToLower().Contains("statuschange:[orderstatus"))
           {
                   // Each step that can fail is wrapped on its own, so a bad marker ends in
                   // retvalue 0 and the phrase checks then run.
                   var tempstatusid = "";
                   // Skips as many characters as the marker has, counted from the start of the
                   // text, so the number is read correctly when the text begins with the marker.
                   // For example, "statuschange:[orderstatus40]:[orderstatus50]" leaves
                   // "40]:[orderstatus50]".
                   try {tempstatusid = lsText.Substring("statuschange:[orderstatus".Length);} catch{}
                   // Cuts at the first ']': "40]:[orderstatus50]" becomes "40", which converts to
                   // 40. Without a ']', IndexOf returns -1, Substring throws, and the whole
                   // remainder is passed on to the conversion.
                   try {tempstatusid = tempstatusid.Substring(0,tempstatusid.IndexOf("]"));} catch{}
                            writeToLogFile(tempstatusid + "(from)", ClueLogLevel._2_INFO);
                  try
                   {
                       // Text that is not an integer throws here and is swallowed, leaving
                       // retvalue at 0.
                       retvalue = Convert.ToInt32(tempstatusid);
                   }catch
                   {
                   }

                }

            // Every check below runs in order, and each later match overwrites the earlier value,
            // so longer phrases listed after their shorter prefixes win. For example, "from
            // vorbereitung kompl" first matches "from vorbereitung" (5) and then sets 8; "from
            // accepted completed" goes 70 then 72.
            if (retvalue == 0) {


                    if ((lsText.ToLower().Contains("from preparation")))                 retvalue = 5;
                    if ((lsText.ToLower().Contains("von preparation")))                 retvalue = 5;
                    if ((lsText.ToLower().Contains("von vorbereitung")))                 retvalue = 5;
                    if ((lsText.ToLower().Contains("from vorbereitung")))                retvalue = 5;
                    if ((lsText.ToLower().Contains("von prep compl")))                   retvalue = 8;
                    if ((lsText.ToLower().Contains("from prep compl")))                  retvalue = 8;
                    if ((lsText.ToLower().Contains("von vorbereitung kompl")))           retvalue = 8;
                    if ((lsText.ToLower().Contains("from vorbereitung kompl")))          retvalue = 8;
                    if ((lsText.ToLower().Contains("von request")))                      retvalue = 10;
                    if ((lsText.ToLower().Contains("from request")))                     retvalue = 10;
                    if ((lsText.ToLower().Contains("from anfrage")))                     retvalue = 10;
                    if ((lsText.ToLower().Contains("von anfrage")))                      retvalue = 10;
                    if ((lsText.ToLower().Contains("from investigation")))               retvalue = 20;
                    if ((lsText.ToLower().Contains("von investigation")))                retvalue = 20;
                    if ((lsText.ToLower().Contains("von prüfung")))                      retvalue = 20;
                    if ((lsText.ToLower().Contains("from prüfung")))                     retvalue = 20;
                    if ((lsText.ToLower().Contains("from offer")))                       retvalue = 30;
                    if ((lsText.ToLower().Contains("von offer")))                        retvalue = 30;
                    if ((lsText.ToLower().Contains("von angebot")))                      retvalue = 30;
                    if ((lsText.ToLower().Contains("from angebot")))                     retvalue = 30;
                    if ((lsText.ToLower().Contains("von confirmation")))                 retvalue = 40;
                    if ((lsText.ToLower().Contains("from confirmation")))                retvalue = 40;
                    if ((lsText.ToLower().Contains("from bestätigung")))                 retvalue = 40;
                    if ((lsText.ToLower().Contains("von bestätigung")))                  retvalue = 40;
                    if ((lsText.ToLower().Contains("von working")))                      retvalue = 50;
                    if ((lsText.ToLower().Contains("from working")))                     retvalue = 50;
                    if ((lsText.ToLower().Contains("from in bearbeitung")))              retvalue = 50;
                    if ((lsText.ToLower().Contains("von in bearbeitung")))               retvalue = 50;
                    if ((lsText.ToLower().Contains("from delivered")))                   retvalue = 60;
                    if ((lsText.ToLower().Contains("von delivered")))                    retvalue = 60;
                    if ((lsText.ToLower().Contains("von paketierung abgeschlossen")))    retvalue = 60;
                    if ((lsText.ToLower().Contains("from paketierung abgeschlossen")))   retvalue = 60;
                    if ((lsText.ToLower().Contains("von geliefert")))                    retvalue = 60;
                    if ((lsText.ToLower().Contains("from geliefert")))                   retvalue = 60;
                    if ((lsText.ToLower().Contains("von accepted")))                     retvalue = 70;
                    if ((lsText.ToLower().Contains("from accepted")))                    retvalue = 70;
                    if ((lsText.ToLower().Contains("von erledigt")))                     retvalue = 70;
                    if ((lsText.ToLower().Contains("from erledigt")))                    retvalue = 70;
                    if ((lsText.ToLower().Contains("von accepted completed")))           retvalue = 72;
                    if ((lsText.ToLower().Contains("from accepted completed")))          retvalue = 72;
                    if ((lsText.ToLower().Contains("von erledigt komplett")))            retvalue = 72;
                    if ((lsText.ToLower().Contains("from erledigt komplett")))           retvalue = 72;
                    if ((lsText.ToLower().Contains("from rejected")))                    retvalue = 74;
                    if ((lsText.ToLower().Contains("von rejected")))                     retvalue = 74;
                    if ((lsText.ToLower().Contains("von abgelehnt")))                    retvalue = 74;
                    if ((lsText.ToLower().Contains("from abgelehnt")))                   retvalue = 74;
                    if ((lsText.ToLower().Contains("from charged")))                     retvalue = 76;
                    if ((lsText.ToLower().Contains("von charged")))                      retvalue = 76;
                    if ((lsText.ToLower().Contains("von verrechnet")))                   retvalue = 76;
                    if ((lsText.ToLower().Contains("from verrechnet")))                  retvalue = 76;
                    if ((lsText.ToLower().Contains("from fixed")))                       retvalue = 78;
                    if ((lsText.ToLower().Contains("von fixed")))                        retvalue = 78;
                    if ((lsText.ToLower().Contains("from cancelled")))                   retvalue = 80;
                    if ((lsText.ToLower().Contains("von cancelled")))                    retvalue = 80;
                    if ((lsText.ToLower().Contains("von abgebrochen")))                  retvalue = 80;
                    if ((lsText.ToLower().Contains("from abgebrochen")))                 retvalue = 80;
                    if ((lsText.ToLower().Contains("from interrupted")))                 retvalue = 90;
                    if ((lsText.ToLower().Contains("von interrupted")))                  retvalue = 90;
                    if ((lsText.ToLower().Contains("von unterbrochen")))                 retvalue = 90;
                    if ((lsText.ToLower().Contains("from unterbrochen")))                retvalue = 90;
                    if ((lsText.ToLower().Contains("from productive")))                  retvalue = 100;
                    if ((lsText.ToLower().Contains("von productive")))                   retvalue = 100;
                    if ((lsText.ToLower().Contains("von produktiv")))                    retvalue = 100;
                    if ((lsText.ToLower().Contains("from produktiv")))                   retvalue = 100;
                    if ((lsText.ToLower().Contains("von retreat")))                      retvalue = 120;
                    if ((lsText.ToLower().Contains("from retreat")))                     retvalue = 120;
                    if ((lsText.ToLower().Contains("von rückbau")))                      retvalue = 120;
                    if ((lsText.ToLower().Contains("from rückbau")))                     retvalue = 120;
                    if ((lsText.ToLower().Contains("from archive")))                     retvalue = 160;
                    if ((lsText.ToLower().Contains("von archive")))                      retvalue = 160;
                    if ((lsText.ToLower().Contains("von archiviert")))                   retvalue = 160;
                    if ((lsText.ToLower().Contains("from archiviert")))                  retvalue = 160;
                    }
                 }
            else// to
                {

                // The target marker is searched for anywhere in the text, unlike the source marker
                // above. With "statuschange:[orderstatus40]:[orderstatus50]", the text after
                // "]:[orderstatus" is "50]", which is cut to "50" and gives 50.
                if (lsText.ToLower().Contains("]:[orderstatus")) {
                   var tempstatusid = "";
                   try {tempstatusid = lsText.Substring(lsText.IndexOf("]:[orderstatus")+"]:[orderstatus".Length);} catch{}
                   try {tempstatusid = tempstatusid.Substring(0,tempstatusid.IndexOf("]"));} catch{}
                            writeToLogFile(tempstatusid + "(to)", ClueLogLevel._2_INFO);
                  try
                   {
                       retvalue = Convert.ToInt32(tempstatusid);
                   }catch
                   {
                   }

                }

            // Same phrase table as the source branch, using "to" and "nach" instead of "from" and
            // "von"; later matches again overwrite earlier ones, so "to erledigt komplett" ends at
            // 72.
            if (retvalue == 0) 
            { 

                if ((lsText.ToLower().Contains("to preparation"))) retvalue = 5;
                if ((lsText.ToLower().Contains("nach preparation"))) retvalue = 5;
                if ((lsText.ToLower().Contains("nach vorbereitung"))) retvalue = 5;
                if ((lsText.ToLower().Contains("to vorbereitung"))) retvalue = 5;
                if ((lsText.ToLower().Contains("nach prep compl"))) retvalue = 8;
                if ((lsText.ToLower().Contains("to prep compl"))) retvalue = 8;
                if ((lsText.ToLower().Contains("nach vorbereitung kompl"))) retvalue = 8;
                if ((lsText.ToLower().Contains("to vorbereitung kompl"))) retvalue = 8;
                if ((lsText.ToLower().Contains("nach request"))) retvalue = 10;
                if ((lsText.ToLower().Contains("to request"))) retvalue = 10;
                if ((lsText.ToLower().Contains("to anfrage"))) retvalue = 10;
                if ((lsText.ToLower().Contains("nach anfrage"))) retvalue = 10;
                if ((lsText.ToLower().Contains("to investigation"))) retvalue = 20;
                if ((lsText.ToLower().Contains("nach investigation"))) retvalue = 20;
                if ((lsText.ToLower().Contains("nach prüfung"))) retvalue = 20;
                if ((lsText.ToLower().Contains("to prüfung"))) retvalue = 20;
                if ((lsText.ToLower().Contains("to offer"))) retvalue = 30;
                if ((lsText.ToLower().Contains("nach offer"))) retvalue = 30;
                if ((lsText.ToLower().Contains("nach angebot"))) retvalue = 30;
                if ((lsText.ToLower().Contains("to angebot"))) retvalue = 30;
                if ((lsText.ToLower().Contains("nach confirmation"))) retvalue = 40;
                if ((lsText.ToLower().Contains("to confirmation"))) retvalue = 40;
                if ((lsText.ToLower().Contains("to bestätigung"))) retvalue = 40;
                if ((lsText.ToLower().Contains("nach bestätigung"))) retvalue = 40;
                // A target of working or in bearbeitung gives 50 only when the text also contains
                // " uat" or " sat". Otherwise retvalue stays at its earlier value, which is 0
                // unless a later check matches.
                if ((lsText.ToLower().Contains("nach working"))) {
                    if (lsText.ToString().ToLower().Contains(" uat")) retvalue = 50;
                    if (lsText.ToString().ToLower().Contains(" sat")) retvalue = 50; }
                if ((lsText.ToLower().Contains("to working"))) {
                    if (lsText.ToString().ToLower().Contains(" uat")) retvalue = 50;
                    if (lsText.ToString().ToLower().Contains(" sat")) retvalue = 50; }
                if ((lsText.ToLower().Contains("to in bearbeitung"))) {
                    if (lsText.ToString().ToLower().Contains(" uat")) retvalue = 50;
                    if (lsText.ToString().ToLower().Contains(" sat")) retvalue = 50; }
                if ((lsText.ToLower().Contains("nach in bearbeitung"))) {
                    if (lsText.ToString().ToLower().Contains(" uat")) retvalue = 50;
                    if (lsText.ToString().ToLower().Contains(" sat")) retvalue = 50; }
                if ((lsText.ToLower().Contains("to delivered"))) retvalue = 60;
                if ((lsText.ToLower().Contains("nach delivered"))) retvalue = 60;
                if ((lsText.ToLower().Contains("to geliefert"))) retvalue = 60;
                if ((lsText.ToLower().Contains("nach geliefert"))) retvalue = 60;
                if ((lsText.ToLower().Contains("nach paketierung abgeschlossen"))) retvalue = 60;
                if ((lsText.ToLower().Contains("to paketierung abgeschlossen"))) retvalue = 60;
                if ((lsText.ToLower().Contains("nach accepted"))) retvalue = 70;
                if ((lsText.ToLower().Contains("to accepted"))) retvalue = 70;
                if ((lsText.ToLower().Contains("nach erledigt"))) retvalue = 70;
                if ((lsText.ToLower().Contains("to erledigt"))) retvalue = 70;
                if ((lsText.ToLower().Contains("nach accepted completed"))) retvalue = 72;
                if ((lsText.ToLower().Contains("to accepted completed"))) retvalue = 72;
                if ((lsText.ToLower().Contains("nach erledigt komplett"))) retvalue = 72;
                if ((lsText.ToLower().Contains("to erledigt komplett"))) retvalue = 72;
                if ((lsText.ToLower().Contains("to rejected"))) retvalue = 74;
                if ((lsText.ToLower().Contains("nach rejected"))) retvalue = 74;
                if ((lsText.ToLower().Contains("nach abgelehnt"))) retvalue = 74;
                if ((lsText.ToLower().Contains("to abgelehnt"))) retvalue = 74;
                if ((lsText.ToLower().Contains("to charged"))) retvalue = 76;
                if ((lsText.ToLower().Contains("nach charged"))) retvalue = 76;
                if ((lsText.ToLower().Contains("nach verrechnet"))) retvalue = 76;
                if ((lsText.ToLower().Contains("to verrechnet"))) retvalue = 76;
                if ((lsText.ToLower().Contains("to fixed"))) retvalue = 78;
                if ((lsText.ToLower().Contains("nach fixed"))) retvalue = 78;
                if ((lsText.ToLower().Contains("to cancelled"))) retvalue = 80;
                if ((lsText.ToLower().Contains("nach cancelled"))) retvalue = 80;
                if ((lsText.ToLower().Contains("nach abgebrochen"))) retvalue = 80;
                if ((lsText.ToLower().Contains("to abgebrochen"))) retvalue = 80;
                if ((lsText.ToLower().Contains("to interrupted"))) retvalue = 90;
                if ((lsText.ToLower().Contains("nach interrupted"))) retvalue = 90;
                if ((lsText.ToLower().Contains("nach unterbrochen"))) retvalue = 90;
                if ((lsText.ToLower().Contains("to unterbrochen"))) retvalue = 90;
                if ((lsText.ToLower().Contains("to productive"))) retvalue = 100;
                if ((lsText.ToLower().Contains("nach productive"))) retvalue = 100;
                if ((lsText.ToLower().Contains("nach produktiv"))) retvalue = 100;
                if ((lsText.ToLower().Contains("to produktiv"))) retvalue = 100;
                if ((lsText.ToLower().Contains("nach retreat"))) retvalue = 120;
                if ((lsText.ToLower().Contains("to retreat"))) retvalue = 120;
                if ((lsText.ToLower().Contains("nach rückbau"))) retvalue = 120;
                if ((lsText.ToLower().Contains("to rückbau"))) retvalue = 120;
                if ((lsText.ToLower().Contains("to archive"))) retvalue = 160;
                if ((lsText.ToLower().Contains("nach archive"))) retvalue = 160;
                if ((lsText.ToLower().Contains("nach archiviert"))) retvalue = 160;
                if ((lsText.ToLower().Contains("to archiviert"))) retvalue = 160;
                }
          }
            // Returns 0 when neither the marker nor any phrase produced a status.
            return retvalue;

        }
}
}

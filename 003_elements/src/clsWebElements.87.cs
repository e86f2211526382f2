/*
 * Builds two kinds of output for a guideline or package editor. guidelinesGetDataTOC reads
 * optional default translations from content\menu.xml under the map path. It then reads the
 * guideline and its metadata rows through one database connection and returns a
 * name/title/description table of categories. Which categories appear depends on the deployment
 * and package-format metadata. switchgridbackground flips between two colour strings so a caller
 * can alternate row backgrounds. intuneofflinedescription renders a fixed four-section HTML sheet
 * for a package, filling a few cells from the package's properties and its Deploy XML metadata.
 * The three methods share no state beyond the writeToLogFile helper.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a three-column table with one row per category, added in a fixed sequence. The
        /// guideline row gives the parent id and client id, which decide whether the general
        /// category is shown. The four GuidelineMeta lookups decide the deployment-specific rows,
        /// which of the fixed rows are dropped for "deliveries", and whether the applocker, appv
        /// and appdeploy rows appear. Every title and tooltip key is looked up in the same
        /// translation table.
        /// </summary>
        public static DataTable guidelinesGetDataTOC(string lsGuidelineId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // Starts empty, so when menu.xml is absent or cannot be read, every TranslateItem call
            // below receives an empty table by ref instead of a null one.
            DataTable dtDefaultTranslations = new DataTable();

            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    // ReadXml infers the tables from the file's structure. The translations are
                    // taken from the second inferred table, Tables[1]. If the file yields fewer
                    // than two tables, or cannot be parsed, the empty catch swallows the exception
                    // and the empty table stays in use.
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Copy gives a standalone table detached from the temporary DataSet, which is
                    // then dropped.
                    dtDefaultTranslations = loDataSet.Tables[1].Copy();
                } catch { }
            }


            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The connection string and timeout are set before Connected is switched on, and every
            // query below depends on the connection being open.
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // All reads in this method run with uncommitted reads allowed. The level is switched
            // back to READ COMMITTED at the end, before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsGuidelineParentId = "";
            string lclientid = "";
            // A null id becomes empty. Single quotes are doubled because the id is concatenated
            // into SQL string literals, so a'b is sent as 'a''b'.
            string lsGuidelineIdSql = (lsGuidelineId ?? "").Replace("'", "''");

            DataTable dt = loDB.GetDataTable("select * from obk_Guideline where id='" + lsGuidelineIdSql + "'", true);
            // If several rows match, the last one wins. If none match, both the parent id and the
            // client id stay empty.
            foreach( DataRow dr in dt.Rows)
            {
                lsGuidelineParentId = dr["parentid"].ToString();
                lclientid = dr["clientid"].ToString();
            }

            bool licatalog = false;
            // licatalog becomes true when any guideline of the same client has a non-null
            // parentid. With an empty client id the query matches clientid = ''.
            dt = loDB.GetDataTable("select * from obk_Guideline where clientid='" + lclientid.Replace("'", "''") + "' and parentid is not null", true);
            foreach( DataRow dr in dt.Rows)
            {
                licatalog = true;
            }

            string lsDeployment = "";
            string lsDeploymentAlternate = "";
            string lsShopPackageRawFormat = "";
            string lsShopPackageFormat = "";

            // Each of the four metadata lookups keeps the last matching row's Value and leaves the
            // string empty when no row exists. Later checks compare these strings exactly, so case
            // matters.
            dt = loDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' AND name='shopdeployment'", true);
            foreach (DataRow dr in dt.Rows)
            {
                lsDeployment = dr["Value"].ToString();
            }

            dt = loDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' AND name='shopdeploymentalternate'", true);
            foreach (DataRow dr in dt.Rows)
            {
                lsDeploymentAlternate = dr["Value"].ToString();
            }
            
            dt = loDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' AND name='shoppackagerawformat'", true);
            foreach (DataRow dr in dt.Rows)
            {
                lsShopPackageRawFormat = dr["Value"].ToString();
            }

            dt = loDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' AND name='shoppackageformat'", true);
            foreach (DataRow dr in dt.Rows)
            {
                lsShopPackageFormat = dr["Value"].ToString();
            }
            
            writeToLogFile("deployment: " + lsDeployment, ClueLogLevel._2_INFO);
            writeToLogFile("deploymentalternate: " + lsDeploymentAlternate, ClueLogLevel._2_INFO);
            writeToLogFile("shoppackagerawformat: " + lsShopPackageRawFormat, ClueLogLevel._2_INFO);
            


            // columns
            DataTable loGrid = new DataTable();
            loGrid.Columns.Add("name", typeof(System.String));
            loGrid.Columns.Add("title", typeof(System.String));
            loGrid.Columns.Add("description", typeof(System.String));


            // The columns mean that name is the category key, while title and description hold
            // display text, mostly translated through TranslateItem.
            DataRow dr1 = loGrid.NewRow();



            bool lbData = true;
            // The general row is dropped only when both conditions hold. Example: a guideline with
            // parentid "p1" whose client has child guidelines gets no general row. A top-level
            // guideline with an empty parentid still gets it, even in a catalog.
            if (licatalog == true && lsGuidelineParentId != "")
            {
                lbData = false;
            }
            if (lbData == true)
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "general";
                dr1["title"] = clsString.TranslateItem("categorygeneraltitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorygeneraltooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            // The flag is reset to true, so this block always runs. The deployment comparisons use
            // distinct strings, so at most one deployment row is added here, plus the appdeploy
            // row, which depends on the package format instead.
            lbData = true;
            if (lbData == true)
            {

                // Both the intune and intunewinoffline values produce a single row whose name is
                // the intune member's text.
                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.intune.ToString() || lsDeployment == clsNextDeployment.DeploymentSolutionType.intunewinoffline.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.intune.ToString();
                    dr1["title"] = clsString.TranslateItem("categoryintunetitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categoryintunetooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                // The advanced variant is matched by the literal "sccmadvanced", and both values
                // produce a row named after the sccm member.
                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.sccm.ToString() || lsDeployment == "sccmadvanced")
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.sccm.ToString();
                    dr1["title"] = clsString.TranslateItem("categorysccmtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categorysccmtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                // This row takes its name from the intune member but uses its own fslogixmask
                // title and tooltip keys.
                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.fslogixmask.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.intune.ToString();
                    dr1["title"] = clsString.TranslateItem("categoryfslogixmasktitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categoryfslogixmasktooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.matrix42.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.matrix42.ToString();
                    dr1["title"] = clsString.TranslateItem("categorymatrix42title", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categorymatrix42tooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.msixweb.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.msixweb.ToString();
                    dr1["title"] = clsString.TranslateItem("categorymsixwebtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categorymsixwebtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                // The title and description here are fixed literals, not translation keys, so they
                // read the same in every language. The same holds for the next branch.
                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.appvserver.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.appvserver.ToString();
                    dr1["title"] = "App-V Streaming Server";
                    dr1["description"] = "App-V Streaming Server";
                    loGrid.Rows.Add(dr1);
                }

                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.dattormm.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = clsNextDeployment.DeploymentSolutionType.dattormm.ToString();
                    dr1["title"] = "Datto RMM";
                    dr1["description"] = "Datto RMM";
                    loGrid.Rows.Add(dr1);
                }

                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.clickonce.ToString())
                {
                    dr1 = loGrid.NewRow();
                    // The name is written as a literal rather than taken from the enum member's
                    // ToString, unlike most branches above.
                    dr1["name"] = "clickonce";
                    dr1["title"] = clsString.TranslateItem("categoryclickoncetitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categoryclickoncetooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                if (lsDeployment == clsNextDeployment.DeploymentSolutionType.msixappattach.ToString())
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = "msixappattach";
                    dr1["title"] = clsString.TranslateItem("categoryappattachtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categoryappattachtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }

                // This depends on the shoppackageformat metadata rather than the deployment, so it
                // can appear next to any deployment row. Its description reuses the clickonce
                // tooltip key.
                if (lsShopPackageFormat == "appdeploy")
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = "appdeploy";
                    dr1["title"] = "App Deploy";
                    dr1["description"] = clsString.TranslateItem("categoryclickoncetooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }


            }

            // A deployment of "deliveries" suppresses most fixed categories. In that case the
            // table holds only general (subject to the catalog rule), appdeploy if set, dialog,
            // applocker if set, and customfields, because no deployment branch above matches
            // "deliveries".
            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "settings";
                dr1["title"] = clsString.TranslateItem("categorysettingstitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorysettingstooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "naming";
                dr1["title"] = clsString.TranslateItem("categorynamingtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorynamingtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            // Dialog is added for every deployment, with a literal title and a translated
            // description.
            dr1 = loGrid.NewRow();
            dr1["name"] = "dialog";
            dr1["title"] = "Dialogs";
            dr1["description"] = clsString.TranslateItem("categorydialogtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
            loGrid.Rows.Add(dr1);

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "shortcuts";
                dr1["title"] = clsString.TranslateItem("categorystartmenutitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorystartmenutooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "addremove";
                dr1["title"] = clsString.TranslateItem("categoryaddremovetitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryaddremovetooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "extensions";
                dr1["title"] = clsString.TranslateItem("categoryextensiontitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryextensiontooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "logging";
                dr1["title"] = clsString.TranslateItem("categoryloggingtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryloggingtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "branding";
                dr1["title"] = clsString.TranslateItem("categorybrandingtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorybrandingtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "detection";
                dr1["title"] = clsString.TranslateItem("categorydetectiontitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorydetectiontooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "userpart";
                dr1["title"] = clsString.TranslateItem("categoryuserparttitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryuserparttooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "rollout";
                dr1["title"] = clsString.TranslateItem("categoryrollouttitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryrollouttooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "dependencies";
                dr1["title"] = clsString.TranslateItem("categorydependenciestitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorydependenciestooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "firewall";
                dr1["title"] = clsString.TranslateItem("categoryfirewalltitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryfirewalltooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "apppublishing";
                dr1["title"] = clsString.TranslateItem("categoryapppublishingtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryapppublishingtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            // This is a substring test on the alternate deployment and does not depend on
            // "deliveries". Example: "applocker;other" adds the row, while an empty value does
            // not.
            if (lsDeploymentAlternate.Contains("applocker") == true)
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "applocker";
                dr1["title"] = clsString.TranslateItem("categoryapplockertitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryapplockertooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "additionaldownloads";
                dr1["title"] = clsString.TranslateItem("categoryadditionaldownloadstitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryadditionaldownloadstooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "legacy";
                dr1["title"] = clsString.TranslateItem("categorylegacytitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorylegacytooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "msi";
                dr1["title"] = clsString.TranslateItem("categorymsititle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorymsitooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "msix";
                dr1["title"] = clsString.TranslateItem("categorymsixtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorymsixtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            if (lsDeployment != "deliveries")
            {
                // The appv row appears when no raw format is stored or when the raw format
                // mentions appv. Example: "" adds it, "msi" does not, "msi,appv" does.
                if (lsShopPackageRawFormat == "" || lsShopPackageRawFormat.Contains("appv"))
                {
                    dr1 = loGrid.NewRow();
                    dr1["name"] = "appv";
                    dr1["title"] = clsString.TranslateItem("categoryappvtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                    dr1["description"] = clsString.TranslateItem("categoryappvtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                    loGrid.Rows.Add(dr1);
                }
            }

            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "uev";
                dr1["title"] = clsString.TranslateItem("categoryuevtitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categoryuevtooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }


            if (lsDeployment != "deliveries")
            {
                dr1 = loGrid.NewRow();
                dr1["name"] = "doc";
                dr1["title"] = clsString.TranslateItem("categorydoctitle", "guideline", lsLanguage, ref dtDefaultTranslations);
                dr1["description"] = clsString.TranslateItem("categorydoctooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
                loGrid.Rows.Add(dr1);
            }

            // Custom fields are always added, as the last row, whatever the deployment.
            dr1 = loGrid.NewRow();
            dr1["name"] = "customfields";
            dr1["title"] = clsString.TranslateItem("categorycustomfieldstitle", "guideline", lsLanguage, ref dtDefaultTranslations);
            dr1["description"] = clsString.TranslateItem("categorycustomfieldstooltip", "guideline", lsLanguage, ref dtDefaultTranslations);
            loGrid.Rows.Add(dr1);

            // The default isolation level is restored before the connection is closed, and the
            // reference is then released.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loGrid;
        }

        /// <summary>
        /// Returns "#eee" only for the exact string "#fff", and "#fff" for anything else, including
        /// "#eee", "#FFF", null or an empty string. Feeding each result back in alternates the two
        /// colours: #fff gives #eee, and #eee gives #fff.
        /// </summary>
        public static string switchgridbackground(string lsColor)
        {
            string lsBackgroundColor = "#fff";
            if (lsColor == "#fff" )
            {
                lsBackgroundColor = "#eee";
            } 
            return lsBackgroundColor;
        }


        /// <summary>
        /// Returns an HTML fragment with four headed tables: app information, program, requirements
        /// and detection rules. Most cells are fixed text. The name, description, publisher,
        /// version and uninstall key come from the package's properties. The two detection values
        /// come from the metadata element of the package's Deploy XML document.
        /// </summary>
        public static string intuneofflinedescription(clsNextFastPackage loNextFastPackage, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            StringBuilder loSB = new StringBuilder();

            


            // Both values default to empty, which selects the key-exists detection rule and the
            // "No" 32-bit association further down.
            string lsVersionDetect = "";
            string lsVersionDetectPatch = "";

            // Any exception while walking Deploy, for example a null document or root element, is
            // logged at info level. The method then continues with whatever values were found
            // before the failure.
            try
            {
                // Only direct children of the root element named exactly "metadata" are searched,
                // and only their direct children are read. If a tag repeats, the last occurrence
                // wins.
                foreach (XmlNode loXmlNode in loNextFastPackage.Deploy.DocumentElement.ChildNodes)
                {
                    if (loXmlNode.Name == "metadata")
                    {
                        foreach (XmlNode loXmlNodeMetadata in loXmlNode.ChildNodes)
                        {
                            if (loXmlNodeMetadata.Name == "versiondetect")
                            {
                                lsVersionDetect = loXmlNodeMetadata.InnerText;
                            }

                            if (loXmlNodeMetadata.Name == "versiondetectpatch")
                            {
                                lsVersionDetectPatch = loXmlNodeMetadata.InnerText;
                            }
                        }
                    }
                }
            } catch (Exception ex)
            {
                writeToLogFile("error: ex " + ex.Message, ClueLogLevel._2_INFO);
            }

            loSB.AppendLine("<h1>1 App Information</h1>");
            loSB.AppendLine("");
            loSB.AppendLine(@"<table style=""width: 100%"">");
            // The Name cell joins manufacturer, product, version and release name with single
            // spaces. The App Version cell further down shows ReleaseName, not Version.
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Name</td><td style=""width: 80%"">" + loNextFastPackage.Manufacturer + " " + loNextFastPackage.Product + " " + loNextFastPackage.Version + " " + loNextFastPackage.ReleaseName + @"</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Description</td><td style=""width: 80%"">" + loNextFastPackage.DescriptionEN + @"</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Publisher</td><td style=""width: 80%"">" + loNextFastPackage.Manufacturer + @"</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">App Version</td><td style=""width: 80%"">" + loNextFastPackage.ReleaseName + @"</td></tr>");
            // These rows are emitted with empty or fixed values, because the method has no source
            // for them.
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Category</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Show this as a featured app in the Company Portal</td><td style=""width: 80%"">No</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Information URL</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Privacy URL</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Developer</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Owner</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Notes</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Logo</td><td style=""width: 80%""></td></tr>");
            loSB.AppendLine(@"</table>");
            loSB.AppendLine("");
            loSB.AppendLine("<p>&nbsp;</p>");

            loSB.AppendLine("<h1>2 Program</h1>");
            loSB.AppendLine(@"<table style=""width: 100%"">");
            // The install and uninstall commands, the time, the install behaviour and the restart
            // behaviour are constant text, the same for every package.
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Install command</td><td style=""width: 80%"">deliveries_setup.exe TYPE=I</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Uninstall command</td><td style=""width: 80%"">deliveries_setup.exe TYPE=X</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Installation time required(mins)</td><td style=""width: 80%"">60</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Allow available uninstall</td><td style=""width: 80%"">Yes</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Install behavior</td><td style=""width: 80%"">System</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Device restart behavior</td><td style=""width: 80%"">App install may force a device restart</td></tr>");
            loSB.AppendLine(@"</table>");
            loSB.AppendLine("<p>&nbsp;</p>");

            loSB.AppendLine("");

            loSB.AppendLine("<h1>3 Requirements</h1>");
            loSB.AppendLine("");

            loSB.AppendLine(@"<table style=""width: 100%"">");
            // The requirement values are fixed text and are not read from the package.
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Operation system architecture</td><td style=""width: 80%"">64-bit</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Minimum operating sytem</td><td style=""width: 80%"">Windows 10 1607</td></tr>");
            loSB.AppendLine(@"</table>");
            loSB.AppendLine("");

            loSB.AppendLine("<p>&nbsp;</p>");
            loSB.AppendLine("");

            loSB.AppendLine("<h1>4 Detection rules</h1>");
            loSB.AppendLine(@"<table style=""width: 100%"">");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Rules format</td><td style=""width: 80%"">Manual configure detection rules</td></tr>");
            loSB.AppendLine(@"<tr><td style=""width: 20%"">Rule type</td><td style=""width: 80%"">Registry</td></tr>");
            // A non-empty versiondetect produces a version-equality rule on DisplayVersion under
            // the package's uninstall key. Example: "1.2.3" yields Operator Equals and Value
            // 1.2.3. An empty value produces a key-exists rule on the same key path instead.
            if (lsVersionDetect != "")
            {
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Key path</td><td style=""width: 80%"">HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + loNextFastPackage.UninstallKey + @"</td></tr>");
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Value name</td><td style=""width: 80%"">DisplayVersion</td></tr>");
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Detection Method</td><td style=""width: 80%"">Version Comparison</td></tr>");
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Operator</td><td style=""width: 80%"">Equals</td></tr>");
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Value</td><td style=""width: 80%"">" + lsVersionDetect + @"</td></tr>");
            } else
            {
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Key path</td><td style=""width: 80%"">HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + loNextFastPackage.UninstallKey + @"</td></tr>");
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Value name</td><td style=""width: 80%""></td></tr>");
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Detection Method</td><td style=""width: 80%"">Key exists</td></tr>");
            }

            // Only the exact text "forcewow6432" marks the rule as tied to a 32-bit app on 64-bit
            // clients. Any other value, including empty, writes No.
            if (lsVersionDetectPatch == "forcewow6432")
            {
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Associated with a 32-bit app on 64-bit clients</td><td>Yes</td></tr>");
            } else
            {
                loSB.AppendLine(@"<tr><td style=""width: 20%"">Associated with a 32-bit app on 64-bit clients</td><td>No</td></tr>");
            }
            loSB.AppendLine(@"</table>");
            loSB.AppendLine("<p>&nbsp;</p>");


            return loSB.ToString();

        }


    }
 

}

/*
 * Builds the HTML for the deployment dialogs shown in a dualBrowser host page, builds an editor
 * fragment for that dialog content, and reads and writes DataTables as delimited text files.
 * deployguigethtml puts together either a full page or only its content cell. The full page holds
 * inline CSS and scripts, the content cell and a footer row of buttons. The content comes from a
 * per-client override HTML file when one exists inside the client folder, and otherwise from
 * built-in markup chosen by the type. deployguibuttongethtml calls deployguigethtml in
 * content-only mode and wraps the result in a textarea with download and upload buttons. Both use
 * deployguiPathInsideFolder to keep the override path inside the client folder. saveDataTable and
 * loadDataTable share one format: a header line, a column line and one line per row, optionally
 * deflated behind a two-byte marker.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.IO;
using System.Web;
using System.IO.Compression;
using System.Data.SqlClient;
using TracesAndDeliveries;
using WelraNex;
using System.Web.UI.WebControls;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the dialog HTML for a type and client. With lbOnlyContent true, only the content
        /// part is returned and no placeholders are replaced. With lbNoStyle true, the inline CSS
        /// is left out of the full page. The timeout string only decides whether countDown() is
        /// called and what the countdown div's time attribute holds.
        /// </summary>
        public static string deployguigethtml(
            string lsType,
            string lsClientId,
            string lsItemId,
            bool lbNoStyle,
            bool lbOnlyContent,
            string lsSoftwareTitle,
            string lsProcPath,
            string lsshopprocessclosetimeout,
            string lsshopprocessclosetimeoutexit,
            string lsConnectionString,
            string lsLanguage,
            string lsMapPath,
            string lsApplicationPath
        )
        {
           
            // Each input is logged at info level before any path is resolved.
            writeToLogFile("deployguigethtml lsType " + lsType, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lsClientId " + lsClientId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lsItemId " + lsItemId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lbNoStyle " + lbNoStyle.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lbOnlyContent " + lbOnlyContent.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lsSoftwareTitle " + lsSoftwareTitle.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lsProcPath " + lsProcPath.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethtml lsConnectionString " + lsProcPath.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // The override file is looked up as
            // <map>\FentatiaData\clients\<client>\deploygui_dialogcontent_<type>.html, so type
            // "reboot" looks for deploygui_dialogcontent_reboot.html.
            string lsLocalFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\deploygui_dialogcontent_" + lsType + ".html";
            // An empty type borrows the process file name, but the switches below still see "" and
            // take their default branches.
            if (lsType == "")
            {
                lsLocalFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\deploygui_dialogcontent_process.html";
            }
            string lsClientFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId;
            // Both checks must pass: the client folder must resolve inside the clients root, and
            // the file must resolve inside the client folder. A client id such as "..\x" resolves
            // outside, clears the path, and File.Exists("") then returns false, so the built-in
            // markup is used.
            if (!deployguiPathInsideFolder(lsMapPath + "\\FentatiaData\\clients", lsClientFolder) || !deployguiPathInsideFolder(lsClientFolder, lsLocalFile))
            {
                lsLocalFile = "";
            }

            writeToLogFile("deployguigethtml looking for " + lsLocalFile, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethml type " + lsType, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("deployguigethml clientid " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            // The table starts empty so that TranslateItem always gets a table, even when menu.xml
            // is missing or cannot be read.
            System.Data.DataTable ltbMenu = new System.Data.DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {

                    System.Data.DataSet ds = new System.Data.DataSet();

                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");

                    // The second table of the dataset serves as the translation table; Copy
                    // detaches it from the DataSet. Any read error, including a file with fewer
                    // than two tables, is swallowed and leaves the empty table.
                    ltbMenu = ds.Tables[1].Copy();

                }
                catch
                {
                }
            }

            // The timeout stays 0 when the string is empty or not a number. A 0 value suppresses
            // every countDown() call and gives the countdown div time="0".
            int li_timeout = 0;
            try
            {
                li_timeout = Convert.ToInt32(lsshopprocessclosetimeout);
            }
            catch
            {
            }

            System.Text.StringBuilder ls_html = new System.Text.StringBuilder();

            // Full-page mode only: the head, the inline scripts and the opening of the outer table
            // wrap the content written below.
            if (lbOnlyContent == false)
            {
                ls_html.AppendLine("<html>");
                ls_html.AppendLine("<head>");

                ls_html.AppendLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">");
                ls_html.AppendLine("<meta content=\"width=device-width, user-scalable=no, initial-scale=1.0, minimum-scale=1.0, maximum-scale=1.0\" name=\"viewport\">");

                if (lbNoStyle == false)
                {
                    ls_html.AppendLine("<style>");
                    ls_html.AppendLine("       /*deploygui.css*/ " + "");
                    ls_html.AppendLine(new System.IO.StreamReader(lsMapPath + "\\Content\\bin\\deploygui\\deploygui.css").ReadToEnd());
                    ls_html.AppendLine("</style>");
                }

                ls_html.AppendLine("<script>");
                ls_html.AppendLine("   /*deploygui.js*/ " + "");
                ls_html.AppendLine(new System.IO.StreamReader(lsMapPath + "\\Content\\bin\\deploygui\\deploygui.js").ReadToEnd());
                // The process script is read separately so that two of its German labels can be
                // replaced with English ones before it is inlined.
                string htmlBR = new System.IO.StreamReader(lsMapPath + "\\Content\\bin\\deploygui\\deployguiproc.js").ReadToEnd();
                htmlBR = htmlBR.Replace("Anzeigen", "Show");
                htmlBR = htmlBR.Replace("Schliessen", "Close");
                ls_html.AppendLine(htmlBR);

                // When an override file exists, the window size is 640,505 for every type, and
                // getRunningProcs() runs on activation.
                if (System.IO.File.Exists(lsLocalFile))
                {
                    ls_html.AppendLine("dualBrowser.activeFct = function() {");
                    ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,505," + lsSoftwareTitle + "\")");
                    if (li_timeout > 0)
                    {
                        ls_html.AppendLine("    countDown()");
                    }
                    ls_html.AppendLine("    getRunningProcs()");
                    ls_html.AppendLine("    }");
                }
                else
                {
                    // Built-in sizes per type: process 640,330; pinboard 900,400; successinfo and
                    // reboot 640,200; pdftemplate 900,680; pospone and emptytemplate 640,400;
                    // anything else, including "", 640,450. Only process and the default branch
                    // call getRunningProcs().
                    switch (lsType)
                    {
                        case "process":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,330," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    getRunningProcs()");
                            ls_html.AppendLine("    }");
                            break;
                        case "pinboard":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"900,400," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    }");
                            break;
                        case "successinfo":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,200," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    }");
                            break;
                        case "pdftemplate":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"900,680," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    }");
                            break;
                        case "pospone":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,400," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    }");
                            break;
                        case "reboot":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,200," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    }");
                            break;
                        case "emptytemplate":
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,400," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    }");
                            break;
                        default:
                            ls_html.AppendLine("dualBrowser.activeFct = function() {");
                            ls_html.AppendLine("    dualBrowser.postMessage(\"setWindow\", \"640,450," + lsSoftwareTitle + "\")");
                            if (li_timeout > 0)
                            {
                                ls_html.AppendLine("    countDown()");
                            }
                            ls_html.AppendLine("    getRunningProcs()");
                            ls_html.AppendLine("    }");
                            break;
                    }
                }
                ls_html.AppendLine("</script>");


                ls_html.AppendLine("</head>");

                ls_html.AppendLine("<body>");

                // The outer table and its first row are opened here. The content cell that spans
                // three columns is closed again after the content is written.
                ls_html.AppendLine("<table style=\"width: 100%; border-color: transparent;border-spacing: 0px;\" cellspacing=\"0\">");

                ls_html.AppendLine("        <tr>");
                ls_html.AppendLine("            <td colspan=\"3\">");
            }
            // This content part is written in both modes and is all that content-only mode
            // returns. A read error on the override file is swallowed and leaves the cell empty.
            if (System.IO.File.Exists(lsLocalFile))
            {
                writeToLogFile("found " + lsLocalFile, WelraNex.ClueLogLevel._2_INFO);
                try
                {
                    string fileDialogContent = System.IO.File.ReadAllText(lsLocalFile);
                    // The whole file content goes into the log, not just its path.
                    writeToLogFile("appending " + fileDialogContent, WelraNex.ClueLogLevel._2_INFO);
                    ls_html.Append(fileDialogContent);
                }
                catch
                {
                }

            }
            else
            {
                switch (lsType)
                {
                    case "process":
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<center><div style=\"font-size: 9pt;\">" + clsString.TranslateItem("killprocesses", "deploygui", lsLanguage, ref ltbMenu) + "</div></center>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("");
                        // This placeholder is swapped for the process list markup near the end in
                        // full-page mode; in content-only mode it stays as literal text.
                        ls_html.AppendLine("[businesslogicproc]");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("</p>");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        break;
                    case "pospone":
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("</p>");
                        break;
                    case "successinfo":
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<center><div style=\"font-size: 9pt;\">" + clsString.TranslateItem("successinfo", "deploygui", lsLanguage, ref ltbMenu) + "</div></center>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        break;
                    case "pdftemplate":
                        ls_html.AppendLine("<p>");
                        ls_html.AppendLine("");
                        // The pdftemplate content embeds a fixed PDF in an object element 540px
                        // high.
                        ls_html.AppendLine("<object data=\"https://portal.example/fragments2/FentatiaData/clients/00000000-0000-0000-0000-000000000001/source/00000000-0000-0000-0000-000000000002/install/Installation_Guide.pdf\"  style='width: 100%; height: 540px'>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("</p>");
                        break;
                    case "reboot":
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<center><div style=\"font-size: 9pt;\">" + clsString.TranslateItem("reboot", "deploygui", lsLanguage, ref ltbMenu) + "</div></center>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("");
                        break;

                    case "pinboard":
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>");
                        ls_html.AppendLine("Guten Tag, für dieses Gerät (" + lsSoftwareTitle + ") sind die nachfolgenden Aufgaben anstehend:");
                        ls_html.AppendLine("</p>");

                        // The open tasks for the item are loaded once, with an empty second
                        // argument. The same table is then rendered twice, once filtered as
                        // "pendingsoftware" and once as "pendingreboot".
                        System.Data.DataTable loOpenTasks = clsWebElements.pinboardGetDataOpenTasks(lsItemId, "", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                        ls_html.AppendLine(clsWebElements.pinboardGetHTMLOpenTasks(loOpenTasks, "pendingsoftware", lsLanguage, lsApplicationPath, lsMapPath));
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine(clsWebElements.pinboardGetHTMLOpenTasks(loOpenTasks, "pendingreboot", lsLanguage, lsApplicationPath, lsMapPath));

                        ls_html.AppendLine("<p>");
                        ls_html.AppendLine("Diese Meldung wird in 4 Stunden wieder angezeigt.");
                        ls_html.AppendLine("</p>");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        break;
                    case "emptytemplate":
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        // The select has id myoption with option values 40, 50 and 60, and 40 is
                        // preselected.
                        ls_html.AppendLine("<center><div style=\"font-size: 9pt;\">Welche Datenbank soll verwendet werden? AR-TR, MSK oder NR?</div></center>");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<center>");
                        ls_html.AppendLine("<select class=\"cluesel\" id=\"myoption\">");
                        ls_html.AppendLine("<option value=\"40\" selected>MSK</option>");
                        ls_html.AppendLine("<option value=\"50\">AR-TR</option>");
                        ls_html.AppendLine("<option value=\"60\">NR</option>");
                        ls_html.AppendLine("</select><br />");
                        ls_html.AppendLine("</center>");
                        ls_html.AppendLine("");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        break;
                    default:
                        ls_html.AppendLine("<p>&nbsp;</p>");
                        ls_html.AppendLine("<p>");
                        ls_html.AppendLine("</p>");
                        break;
                }
            }
            // The closing of the content row and the footer row of buttons exist only in full-page
            // mode.
            if (lbOnlyContent == false)
            {
                ls_html.AppendLine("</td>");
                ls_html.AppendLine("</tr>");

                ls_html.AppendLine("<tr style = \"background-color: #F0F0F0; height: 60px;\">");

                // The pinboard footer uses a 40/60 split. Of its three buttons, only the
                // translated cancel button has a handler, which calls dualBrowser.exit('20').
                if (lsType == "pinboard")
                {
                    ls_html.AppendLine("<td style=\"width: 40%\">");

                    // The time attribute is the parsed timeout times 60, so "5" becomes
                    // time="300". The exit string is passed into timeoutcode as given.
                    ls_html.AppendLine("<div id=\"countdown\" style=\"padding: 10px;\" time=\"" + (li_timeout * 60).ToString() + "\" timeoutcode=\"" + lsshopprocessclosetimeoutexit + "\"></div>");

                    ls_html.AppendLine("</td>");

                    ls_html.AppendLine("<td style=\"width: 60%\">");
                    ls_html.AppendLine("<table style=\"width: 100%\">");
                    ls_html.AppendLine("<td>");
                    ls_html.AppendLine("<div  style=\"cursor: pointer; padding-top: 6px; font-size: 9pt; border: 1px solid #000000; height: 22px; vertical-align: middle; background-color: #E1E1E1;width: 200px; text-align: center;\">Aktualisieren und Neustart</div>");
                    ls_html.AppendLine("</td>");
                    ls_html.AppendLine("<td>");
                    ls_html.AppendLine("<div  style=\"cursor: pointer; padding-top: 6px; font-size: 9pt; border: 1px solid #000000; height: 22px; vertical-align: middle; background-color: #E1E1E1;width: 200px; text-align: center;\">Aktualisieren und Herunterfahren</div>");
                    ls_html.AppendLine("</td>");
                    ls_html.AppendLine("<td>");
                    ls_html.AppendLine("                            <div onclick=\"dualBrowser.exit('20')\" style=\"cursor: pointer; padding-top: 6px; font-size: 9pt; border: 1px solid #000000; height: 22px; vertical-align: middle; background-color: #E1E1E1; width: 140px; text-align: center;\">" + clsString.TranslateItem("ButtonCancel", "global", lsLanguage, ref ltbMenu) + "</div>");
                    ls_html.AppendLine("</td>");
                    ls_html.AppendLine("</table>");
                    ls_html.AppendLine("</td>");
                }
                else
                {

                    // Other types use a 50/25/25 footer: the countdown cell, then a middle button
                    // cell and a right button cell.
                    ls_html.AppendLine("<td style=\"width: 50%\">");

                    ls_html.AppendLine("<div id=\"countdown\" style=\"padding: 10px;\" time=\"" + (li_timeout * 60).ToString() + "\" timeoutcode=\"" + lsshopprocessclosetimeoutexit + "\"></div>");

                    ls_html.AppendLine("</td>");
                    ls_html.AppendLine("<td style = \"width: 25%\">");
                    ls_html.AppendLine("                <table style=\"width: 100%\">");
                    ls_html.AppendLine("                    <tr>");
                    ls_html.AppendLine("                        <td style = \"width: 10%\">");
                    ls_html.AppendLine("                        </td>");
                    ls_html.AppendLine("                        <td style=\"width: 80%; text-align: center;\">");

                    // The middle cell gets an OK button that calls exit('10') for every type
                    // except reboot and successinfo, which leave it empty.
                    if (lsType != "reboot" && lsType != "successinfo")
                    {
                        ls_html.AppendLine("                            <div onclick=\"dualBrowser.exit('10')\" style=\"cursor: pointer; padding-top: 6px; font-size: 9pt; border: 1px solid #000000; height: 22px; vertical-align: middle; background-color: #E1E1E1;\">" + clsString.TranslateItem("ButtonOK", "global", lsLanguage, ref ltbMenu) + "</div>");
                    }

                    ls_html.AppendLine("                        </td>");
                    ls_html.AppendLine("                        <td style = \"width: 10%\">");
                    ls_html.AppendLine("                        </td>");
                    ls_html.AppendLine("                    </tr>");
                    ls_html.AppendLine("                </table>");
                    ls_html.AppendLine("            </td>");

                    ls_html.AppendLine("            <td style=\"width: 25%\">");
                    ls_html.AppendLine("                <table style=\"width: 100%\">");
                    ls_html.AppendLine("                    <tr>");
                    ls_html.AppendLine("                        <td style=\"width: 10%\">");
                    ls_html.AppendLine("                        </td>");
                    ls_html.AppendLine("                        <td style = \"width: 80%; text-align: center;\">");
                    // Reboot and successinfo put their single OK button, exit('10'), in the right
                    // cell. Every other type gets Cancel there, which calls exit('20').
                    if (lsType == "reboot" || lsType == "successinfo")
                    {
                        ls_html.AppendLine("                            <div onclick=\"dualBrowser.exit('10')\" style=\"cursor: pointer; padding-top: 6px; font-size: 9pt; border: 1px solid #000000; height: 22px; vertical-align: middle; background-color: #E1E1E1;\">" + clsString.TranslateItem("ButtonOK", "global", lsLanguage, ref ltbMenu) + "</div>");
                    }
                    else
                    {
                        ls_html.AppendLine("                            <div onclick=\"dualBrowser.exit('20')\" style=\"cursor: pointer; padding-top: 6px; font-size: 9pt; border: 1px solid #000000; height: 22px; vertical-align: middle; background-color: #E1E1E1;\">" + clsString.TranslateItem("ButtonCancel", "global", lsLanguage, ref ltbMenu) + "</div>");
                    }
                    ls_html.AppendLine("                        </td>");
                    ls_html.AppendLine("                        <td style = \"width: 10%\">");
                    ls_html.AppendLine("                        </td>");
                }

                // These closing tags are written after either footer branch.
                ls_html.AppendLine("                    </tr>");
                ls_html.AppendLine("                </table>");
                ls_html.AppendLine("            </td>");

                ls_html.AppendLine("    </table>");


                ls_html.AppendLine("</body>");

                ls_html.AppendLine("</html>");
            }
            
            string lsHTML = ls_html.ToString();
            // Placeholders are replaced only in full-page mode, after the whole page, including
            // any override file content, has been built.
            if (lbOnlyContent == false)
            {

                System.Text.StringBuilder ls_js = new System.Text.StringBuilder();

                // The hidden input passes lsProcPath to the page scripts. The hidden buttons
                // expose getRunningProcs and stopTimer. The 120px scrolling area holds noProcDiv
                // and procTable for the running-process list.
                ls_js.AppendLine("<input id=\"procPath\" value=\"" + lsProcPath + "\" type=\"hidden\">");

                ls_js.AppendLine("<div style=\"display: none;\">");
                ls_js.AppendLine(" <div id=\"runBtn\" class=\"divButton\" onclick=\"getRunningProcs()\">get running procs</div>");
                ls_js.AppendLine(" <div class=\"divButton\" onclick=\"stopTimer()\">stop</div>");
                ls_js.AppendLine("</div>");

                ls_js.AppendLine("<div style = \"height: 120px; max-height: 120px; overflow-y: scroll;\">");
                ls_js.AppendLine("<div id=\"noProcDiv\" style=\"border:1px solid #aaa; text-align:center; line-height:50px; border-radius:3px; margin-top:10px; background:#fafafa; display:none;\">NO PROCESS FOUND</div>");
                ls_js.AppendLine("<table id=\"procTable\" style=\"width: 100%; box-sizing: content-box; table-layout: auto;\">");
                ls_js.AppendLine("</table>");
                ls_js.AppendLine("</div>");

                lsHTML = lsHTML.Replace("[businesslogicproc]", ls_js.ToString());
                // [softwarename] is replaced wherever it appears, including inside the override
                // file content.
                lsHTML = lsHTML.Replace("[softwarename]", lsSoftwareTitle);
            }
            return lsHTML;
        }


        /// <summary>
        /// Builds an editor fragment: a 300px textarea holding the dialog content, and a row of
        /// buttons to download, upload or reset it. The content is first generated by
        /// deployguigethtml in content-only mode with no style, an empty item id, an empty title
        /// and empty timeouts. A readable override file then replaces it with the file's raw text.
        /// </summary>
        public static string deployguibuttongethtml( string lsType, string lsClientId, string lsLanguage, string lsConnectionString, string lsMapPath, string lsApplicationPath )
        {
            System.Data.DataTable ltbMenu = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet ds = new System.Data.DataSet();

                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");

                    ltbMenu = ds.Tables[1].Copy();

                }
                catch
                {
                }
            }

            // The path is built and checked the same way as in deployguigethtml, so an empty type
            // again falls back to the process file.
            string lsLocalFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\deploygui_dialogcontent_" + lsType + ".html";
            if (lsType == "")
            {
                lsLocalFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\deploygui_dialogcontent_process.html";
            }
            string lsClientFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId;
            // A cleared path makes ReadAllText below throw; the exception is caught, and the
            // generated content is kept.
            if (!deployguiPathInsideFolder(lsMapPath + "\\FentatiaData\\clients", lsClientFolder) || !deployguiPathInsideFolder(lsClientFolder, lsLocalFile))
            {
                lsLocalFile = "";
            }

            System.Text.StringBuilder ls_html = new System.Text.StringBuilder();

            ls_html.AppendLine("<p>&nbsp;</p>");
            ls_html.AppendLine("<textarea style='width: 99%; height: 300px;'>");
            // Because content-only mode skips placeholder replacement, the generated text keeps
            // [businesslogicproc] as literal text. With the empty item id, the pinboard type
            // queries tasks for "".
            string ls_content = clsWebElements.deployguigethtml(
                lsType,
                lsClientId,
                "",
                true,
                true,
                "",
                "",
                "",
                "",
                lsConnectionString,
                lsLanguage,
                lsMapPath,
                lsApplicationPath);
            try
            {
                string fileDialogContent = System.IO.File.ReadAllText(lsLocalFile);
                writeToLogFile("appending " + fileDialogContent, WelraNex.ClueLogLevel._2_INFO);
                ls_content = fileDialogContent;
            }
            catch
            {
            }
            // The content is written between the textarea tags exactly as produced.
            ls_html.AppendLine(ls_content);
            ls_html.AppendLine("</textarea>");
            ls_html.AppendLine("<p>&nbsp;</p>");
            ls_html.AppendLine("<table><tr>");
            // Both download links pass the client id and the type, which is sent as itemid. The
            // type=dialog link and the type=dialogcontent link are otherwise the same.
            ls_html.AppendLine("<td><a href='/fragments2/aspwebforms/shared/interface/downloadhtml.aspx?type=dialog&clientid=" + lsClientId + "&itemid=" + lsType + "'><div class='divButtonLong'>Download Offline</div></a></td>");
            ls_html.AppendLine("<td><a href='/fragments2/aspwebforms/shared/interface/downloadhtml.aspx?type=dialogcontent&clientid=" + lsClientId + "&itemid=" + lsType + "'><div class='divButtonLong'>Download Content</div></a></td>");
            // Upload and reset are handled by page scripts named importdialogcontent and
            // resetdialogcontent, which receive the click event.
            ls_html.AppendLine("<td><div class='divButtonLong' onclick='importdialogcontent(event)'>Upload Content</div></td>");
            ls_html.AppendLine("<td><div class='divButtonLong' onclick='resetdialogcontent(event)'>Reset Dialog</div></td>");
            ls_html.AppendLine("</tr></table>");
            return ls_html.ToString();
        }


        /// <summary>
        /// Reports whether lsPath resolves to lsBaseFolder or to a path beneath it. GetFullPath
        /// resolves ".." segments, trailing separators are trimmed, and the comparison ignores
        /// case. Example: with base C:\m\clients, C:\m\clients\abc gives true, and C:\m\clientsX
        /// gives false because a separator must follow the base. Any exception, such as one from an
        /// invalid path, gives false.
        /// </summary>
        private static bool deployguiPathInsideFolder(string lsBaseFolder, string lsPath)
        {
            try
            {
                string lsBase = Path.GetFullPath(lsBaseFolder).TrimEnd('\\', '/');
                string lsFull = Path.GetFullPath(lsPath).TrimEnd('\\', '/');
                return lsFull.Equals(lsBase, StringComparison.OrdinalIgnoreCase)
                    || lsFull.StartsWith(lsBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless lsDeployment is "intune", in which case the ref table is left as it
        /// was. Otherwise it gets tokens for the tenant, using a per-client graphcache folder, and
        /// replaces the ref table with the detected-software table. It logs the elapsed seconds and
        /// the row count.
        /// </summary>
        public static void reportSoftwareGetDataTopInstalledInitIntuneSoftware(string lsDeployment, string lsIntuneTenant, string lsMapPath, string lsClientId, ref System.Data.DataTable loDetectedSoftware)
        {
            if (lsDeployment == "intune")
            {
                System.DateTime t1 = System.DateTime.Now;
                clsMSGraphAPI graphAPI = new clsMSGraphAPI();
                graphAPI.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting detectedsoftware table", WelraNex.ClueLogLevel._2_INFO);
                loDetectedSoftware = graphAPI.getDetectedSoftware("", false);
                writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting detectedsoftware table took " + (System.DateTime.Now - t1).TotalSeconds.ToString() + " secs (" + loDetectedSoftware.Rows.Count.ToString() + ")", WelraNex.ClueLogLevel._2_INFO);
            }
        }

        /// <summary>
        /// Works the same way as the detected-software loader but fills the mobile app list, and
        /// logs only the elapsed seconds.
        /// </summary>
        public static void reportSoftwareGetDataTopInstalledInitIntuneApps(string lsDeployment, string lsIntuneTenant, string lsMapPath, string lsClientId, ref System.Data.DataTable loMobileAppList)
        {
            if (lsDeployment == "intune")
            {
                System.DateTime t1 = System.DateTime.Now;
                clsMSGraphAPI graphAPI = new clsMSGraphAPI();
                graphAPI.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting getMobileAppList table", WelraNex.ClueLogLevel._2_INFO);
                loMobileAppList = graphAPI.getMobileAppList(false);
                writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting getMobileAppList table took " + (System.DateTime.Now - t1).TotalSeconds.ToString() + " secs", WelraNex.ClueLogLevel._2_INFO);
            }
        }


        /// <summary>
        /// Reads a table written by saveDataTable and returns null when the file does not exist. If
        /// the first two bytes are 0xAA then 0x55, the rest of the file is read through a
        /// DeflateStream. Otherwise the stream is rewound to 0 and read as plain text. If the first
        /// byte differs, the second is never read, thanks to short-circuiting.
        /// </summary>
        public static DataTable loadDataTable(string file)
        {
            if (!File.Exists(file))
            {
                return null;
            }

            DataTable dt = new DataTable();
            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None);
            bool compressed = false;
            if (fs.ReadByte() == 0xAA && fs.ReadByte() == 0x55)
                compressed = true;

            BufferedStream bs;
            if (compressed == false)
            {
                fs.Position = 0;
                bs = new BufferedStream(fs);
            }
            else
                bs = new BufferedStream(new DeflateStream(fs, CompressionMode.Decompress));
            // The first line's first character is the separator and the rest is the table name, so
            // "§Users" gives separator '§' and name "Users".
            using (StreamReader sr = new StreamReader(bs))
            {
                string line = sr.ReadLine();
                char splitChar = line[0];
                dt.TableName = line.Substring(1);
                // The second line holds name/type pairs. The type name gets "System." prepended,
                // so "Int32" resolves to System.Int32 and "Byte[]" to System.Byte[]. The trailing
                // separator leaves an empty last element, which ends the loop.
                string[] t_str = sr.ReadLine().Split(splitChar);

                for (int i = 0; i < t_str.Length; i += 2)
                {
                    if (t_str[i] == "")
                        break;
                    dt.Columns.Add(t_str[i], Type.GetType("System." + t_str[i + 1]));
                }
                int cols = dt.Columns.Count;
                // Each remaining line becomes one row. Fields beyond the column count are ignored,
                // and columns without a field keep the new row's default.
                while ((line = sr.ReadLine()) != null)
                {
                    t_str = line.Split(splitChar);
                    DataRow row = dt.NewRow();
                    for (int i = 0; i < t_str.Length && i < cols; i++)
                    {
                        // Byte-array columns are decoded from hex pairs, so "0AFF" gives {0x0A,
                        // 0xFF}.
                        if (dt.Columns[i].DataType == typeof(byte[]))
                        {
                            int length = t_str[i].Length;
                            byte[] result = new byte[length / 2];
                            for (int j = 0; j < length; j += 2)
                            {
                                result[j / 2] = Convert.ToByte(t_str[i].Substring(j, 2), 16);
                            }
                            row[i] = result;
                        }
                        else
                        {
                            // Other values are assigned as strings, with {br} turned back into
                            // CRLF. Turning the string into the column's type is left to the
                            // DataRow assignment.
                            row[i] = t_str[i].Replace("{br}", "\r\n");
                        }
                    }
                    dt.Rows.Add(row);
                }
            }
            return dt;
        }

        /// <summary>
        /// Writes the format that loadDataTable reads. An existing file is deleted first, and a
        /// failed delete is ignored. When compressed, the two marker bytes are written raw and
        /// everything after them is deflated. Any exception is swallowed, so a failed save leaves
        /// no sign.
        /// </summary>
        public static void saveDataTable(DataTable dataTable, string file, bool compressed = true, char splitChar = '§')
        {
            try
            {
                try
                {
                    File.Delete(file);
                }
                catch
                {
                }

                FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
                BufferedStream bs;
                if (compressed == false)
                    bs = new BufferedStream(fs);
                else
                {
                    fs.WriteByte(0xAA);
                    fs.WriteByte(0x55);
                    bs = new BufferedStream(new DeflateStream(fs, CompressionMode.Compress));
                }
                using (StreamWriter sw = new StreamWriter(bs))
                {
                    StringBuilder sb = new StringBuilder();

                    // The header line begins with the separator itself, which is how the loader
                    // learns the separator.
                    sw.WriteLine(splitChar + dataTable.TableName);

                    foreach (DataColumn col in dataTable.Columns)
                    {
                        // The column line reads like "Id§Int32§Name§String§". The short type name
                        // is written, and the loader prepends "System.".
                        sb.Append(col.ColumnName)
                            .Append(splitChar)
                            .Append(col.DataType.Name)
                            .Append(splitChar);
                    }
                    sw.WriteLine(sb.ToString());
                    sb.Clear();
                    foreach (DataRow row in dataTable.Rows)
                    {
                        foreach (object item in row.ItemArray)
                        {
                            string str = "";
                            // Convert Binary data to text
                            byte[] binary = item as byte[];
                            // Byte arrays become uppercase hex with the dashes removed, so {0x0A,
                            // 0xFF} is written as "0AFF". Other values use ToString with both CRLF
                            // and lone LF written as {br}, so a lone LF loads back as CRLF.
                            if (binary != null)
                                str = BitConverter.ToString(binary).Replace("-", string.Empty);
                            else // standard value
                                str = item.ToString().Replace("\r\n", "{br}").Replace("\n", "{br}");

                            sb.Append(str).Append(splitChar);
                        }

                        // Trim removes the separator that was appended after the last value, so
                        // row lines end without one.
                        sw.WriteLine(sb.ToString().Trim(splitChar));
                        sb.Clear();
                    }

                }
            }
            catch
            {
            }
        }
    }
}

/*
 * Renders one side of a two-list computer picker for a rollout, as a scrolling table 400px high
 * whose div and table ids carry the side name. With lsSide set to left it lists the computers
 * whose id is not found in lsSelectedComputers; with right it lists only those whose id is found.
 * The arrow button on each row calls computermove and names the other side as the target. The
 * start of the call, any exception and the finished markup are written through writeToLogFile.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        public static string rolloutGetHTMLPC(DataTable loDataTable, string lsClientId, string lsSide, string lsSelectedComputers, string lsLanguage, string lsMapPath)
        {
            StringBuilder loOutput = new StringBuilder();
            writeToLogFile("rolloutgethtmlpc", ClueLogLevel._2_INFO);
            // Stays empty when menu.xml is missing or fails to read, including when the file has
            // fewer than two tables.
            DataTable loTrans = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTransDataSet = new System.Data.DataSet();
                    loTransDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTrans = loTransDataSet.Tables[1].Copy();
                }
                catch { }
            }

            loOutput.AppendLine(@"<div style='height: 400px; width: 100%; overflow-y: scroll;' id='divList" + lsSide + "'>");
            loOutput.AppendLine(@"<table style='width: 100%;' class='gridsearchtable' id='table" + lsSide + "side'>");

            // An empty selection for the right side yields only the empty table and div, since no
            // row could be valid there.
            if (lsSelectedComputers == "" && lsSide == "right")
            {
                // Nothing is done, we hope that the request is sent again.
            }
            else
            {
                try
                {
                    foreach (DataRow row in loDataTable.Rows)
                    {
                        // Rows start valid, so an lsSide other than left or right lists every row,
                        // each with a move arrow pointing left.
                        bool lbValid = true;

                        string lsInstead = "left";
                        if (lsSide == "left")
                        {
                            // The selection test is a string containment check on
                            // lsSelectedComputers: with the selection 12,34, the row with id 12 is
                            // hidden on the left and shown on the right.
                            if (lsSelectedComputers.Contains(row["id"].ToString()))
                            {
                                lbValid = false;
                            }
                            lsInstead = "right";
                        }
                        if (lsSide == "right")
                        {
                            lbValid = false;
                            if (lsSelectedComputers.Contains(row["id"].ToString()))
                            {
                                lbValid = true;
                            }
                        }

                        if (lbValid)
                        {
                            // Each row's id is the computer id, and its class, itemleftside or
                            // itemrightside, names the side, as do the checkbox classes.
                            loOutput.AppendLine(@"<tr class='item" + lsSide + @"side' id='" + @row["id"].ToString() + @"' >");
                            loOutput.AppendLine("<td style='width: 36px;'><input class='checkbox" + lsSide + "' name='checkbox" + row["id"].ToString() + "' type='checkbox' style='width: 22px; height: 22px; margin: 5px;' /></td>");

                            // lsInstead names the target side: on the left the button shows
                            // arrowright.svg and sends side rightside, and on the right it shows
                            // arrowleft.svg and sends leftside.
                            loOutput.AppendLine("<td style='width: 36px;'><div id='computermove" + row["id"].ToString() + "' onclick='computermove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"side\\\":\\\"" + lsInstead + "side\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/arrow" + lsInstead + ".svg' style='width: 22px; height: 22px;'></div></td>");
                            loOutput.AppendLine("<td style='width: 36px;'><img src='" + row["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                            loOutput.AppendLine("<td style='width: 36px;'>" + row["shelper_os"].ToString() + "</td>");

                            loOutput.AppendLine("<td style='cursor: pointer; width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + row["shelper_online"].ToString() + "' style='width: 22px; height: 22px;'></div></td>");

                            string lsTag = row["shelper_searchtag"].ToString();

                            // On the right side, the names searchtagleft and
                            // MainContent_txtSearchLeft inside the tag markup are switched to
                            // their right-side forms, so each list's tags point to that side's
                            // names.
                            if (lsSide == "right")
                            {
                                lsTag = lsTag.Replace("searchtagleft", "searchtagright");
                                lsTag = lsTag.Replace("MainContent_txtSearchLeft", "MainContent_txtSearchRight");

                            }

                            loOutput.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(row["Name"].ToString()) + lsTag + "</td>");
                            loOutput.AppendLine("<td>" + row["profiletitle"].ToString() + "</td>");
                            loOutput.AppendLine("<td style='width: 36px;'>");
                            loOutput.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                            loOutput.AppendLine("</td>");

                            loOutput.AppendLine(@"</tr>");
                        }
                    }
                }
                catch (Exception loException)
                {
                    // An exception ends the loop and is logged with its message only; the rows
                    // already written stay in the output, and the table is still closed below.
                    writeToLogFile("ex:" + loException.Message, ClueLogLevel._2_INFO);
                }
            }
            loOutput.AppendLine(@"</table>");
            loOutput.AppendLine(@"</div>");
            string lsOutput = loOutput.ToString();
            // The log entry holds the full markup that is returned.
            writeToLogFile("returning" + lsOutput, ClueLogLevel._2_INFO);
            return lsOutput;
        }
    }
}

/*
 * Renders a computer's package store task history as an HTML table with one row per DataTable row:
 * start and finish times, the task name, an icon, the software and error text, and an info button.
 * The tasktype of each row decides how the task name, icon and software label are found, and fixed
 * labels are translated through clsString.TranslateItem against the second table of menu.xml. A
 * liHeight above zero wraps the table in a scrolling div of that height. lbSmall drops the header
 * and the finish, error and info columns to give a compact four-column view.
 */
using System;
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



        public static string packagestoreGetHTMLTask(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath, int liHeight, bool lbSmall)
        {
            // Stays an empty table when menu.xml is absent or fails to load; the catch swallows
            // both a ReadXml failure and a file with fewer than two tables.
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

            StringBuilder loOutput = new StringBuilder();

            // The wrapper div is opened only for a positive height, and the same test near the end
            // closes it, so the two checks must stay in step.
            if (liHeight > 0)
            {
                loOutput.AppendLine("<div style='height: " + liHeight.ToString() + "px; overflow-y: scroll; overflow-x: hidden;'>");
            }
            loOutput.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            // The header has seven cells, matching the seven cells that each full-size row writes:
            // start, finish, job, icon, software, error and info.
            if (lbSmall==false)
            {
                loOutput.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
                loOutput.AppendLine(@"<td style='width: 100px;'>" + clsString.TranslateItem("start", "scheduled", lsLanguage, ref loTrans) + "</td>");
                loOutput.AppendLine(@"<td style='width: 50px;'>" + clsString.TranslateItem("scheduledend", "scheduled", lsLanguage, ref loTrans) + "</td>");
                loOutput.AppendLine("<td style='width: 100px;'>" + clsString.TranslateItem("job", "global", lsLanguage, ref loTrans) + "</td>");
                loOutput.AppendLine("<td style='width: 36px;'></td>");
                loOutput.AppendLine("<td>" + clsString.TranslateItem("softwareproduct", "global", lsLanguage, ref loTrans) + "</td>");
                loOutput.AppendLine("<td>" + clsString.TranslateItem("error", "global", lsLanguage, ref loTrans) + "</td>");
                loOutput.AppendLine("<td style='width: 36px;'></td>");
                loOutput.AppendLine("</tr>");
            }
            // Starts at eeeeee so that the first row flips to ffffff, and rows then alternate
            // between white and grey.
            string lsColor = "eeeeee";

            foreach (DataRow row in loDataTable.Rows)
            {
                {
                    if (lsColor == "ffffff")
                    {
                        lsColor = "eeeeee";
                    }
                    else
                    {
                        lsColor = "ffffff";
                    }
                    loOutput.AppendLine("<tr style='height: 36px; background-color: #" + lsColor + "'>");

                    string lsStartTime = "";
                    // The fixed 2000-01-01 default means a row whose CreatedDate can't be
                    // converted never counts as recent, so it never gets the loading spinner.
                    DateTime loCreatedDate = Convert.ToDateTime("2000-01-01T00:00:00");
                    try { loCreatedDate = Convert.ToDateTime(row["CreatedDate"]); } catch { }
                    // The direct DateTime cast throws for a DBNull or non-date StartDate, and the
                    // empty catch turns that into an empty start time.
                    try { lsStartTime = ((DateTime)row["StartDate"]).ToString("dd.MM.yy HH:mm"); } catch { }
                    // A task with no start time that was created less than a day ago shows a
                    // spinner instead: created three hours ago it shows the spinner, created two
                    // days ago the cell stays blank.
                    if (lsStartTime == "" && loCreatedDate.AddDays(1) > DateTime.Now)
                    {
                        lsStartTime = "<img src='/fragments2/content/images/ajax-loader.gif' style='width: 16px; height: 16px;' />";
                    }
                    loOutput.AppendLine(@"<td style='width: 100px; min-width: 100px; text-align: right;'>" + lsStartTime + " </td>");

                    // lsStartTime is reused for the finish time, formatted as hours and minutes
                    // only, and stays empty when FinishedDate is null or not a date.
                    lsStartTime = "";
                    try { lsStartTime = ((DateTime)row["FinishedDate"]).ToString("HH:mm"); } catch { }

                    string lsTask = "";
                    string lsSoftware = "";
                    string lsImage = "";

                    // The switch compares the lower-cased tasktype, so Restore and RESTORE take
                    // the same branch; restore, backup, reboot and poweroff use one translated
                    // label for both the task text and the software text.
                    switch (row["tasktype"].ToString().ToLower())
                    {
                        case "restore":
                            lsTask = clsString.TranslateItem("restore", "deliveries.staging", lsLanguage, ref loTrans);
                            lsImage = "/fragments2/content/images/restore.svg";
                            lsSoftware = lsTask;
                            break;
                        case "backup":
                            lsTask = clsString.TranslateItem("backup", "deliveries.staging", lsLanguage, ref loTrans);
                            lsImage = "/fragments2/content/images/backup.svg";
                            lsSoftware = lsTask;
                            break;
                        case "reboot":
                            lsTask = clsString.TranslateItem("btnReboot", "global", lsLanguage, ref loTrans);
                            lsImage = "/fragments2/content/images/reboot.svg";
                            lsSoftware = lsTask;
                            break;
                        case "poweroff":
                            lsTask = clsString.TranslateItem("dialogpoweroff", "global", lsLanguage, ref loTrans);
                            lsImage = "/fragments2/content/images/power_off.svg";
                            lsSoftware = lsTask;
                            break;
                        // Script tasks take their task and software text straight from the row,
                        // without translation.
                        case "script":
                            lsTask = row["shelper_type"].ToString();
                            lsImage = "/fragments2/Content/images/packagetype6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401.svg";
                            lsSoftware = row["shelper_software"].ToString();
                            break;
                        // Any other tasktype translates shelper_type from the global section, and
                        // falls back to the raw value when the translation comes back empty.
                        default:
                            lsTask = clsString.TranslateItem(row["shelper_type"].ToString(), "global", lsLanguage, ref loTrans);
                            if (lsTask == "")
                            {
                                lsTask = row["shelper_type"].ToString();
                            }

                            // A staging type always shows the raw shelper_type text, even when a
                            // translation exists.
                            if (row["shelper_type"].ToString().ToLower() == "staging")
                            {
                                lsTask = row["shelper_type"].ToString();
                            }

                            // The icon is the release's 256px PNG only when that file exists under
                            // the client's package folder on disk; the browser path mirrors that
                            // folder under /fragments2/FentatiaData.
                            if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\pesetup\\packages\\" + row["releaseid"].ToString() + "_256.png"))
                            {
                                lsImage = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + row["releaseid"].ToString() + "_256.png";
                            }

                            // This package type id replaces any release icon with the Windows
                            // icon, because it is checked after the file test.
                            if (row["packagetypeid"].ToString() == "9ec362a5-e60c-44b0-a9cc-bf70ea84ba30")
                            {
                                lsImage = "/fragments2/content/images/windows.svg";
                            }

                            lsSoftware = row["shelper_software"].ToString();
                            break;

                    }

                    // In small mode the finish cell is skipped, which gives rows of four cells:
                    // start, task, icon and software.
                    if (lbSmall == false)
                    {
                        loOutput.AppendLine(@"<td style='width: 50px; min-width: 50px; text-align: right;'>" + lsStartTime + "&nbsp;</td>");
                    }

                    if (lbSmall == false)
                    {
                        loOutput.AppendLine(@"<td> " + lsTask + " </td>");
                    }
                    else
                    {
                        loOutput.AppendLine(@"<td style='width: 100px; min-width: 100px; padding-left: 4px;'><div style='width: 100px; max-width: 100px; overflow: hidden;'> " + lsTask + "</div></td>");

                    }

                    loOutput.AppendLine("<td style='width: 36px;'>");
                    // The icon cell is written even when there is no image, so the columns stay
                    // aligned.
                    if (lsImage != "")
                    {
                        loOutput.AppendLine("<img src='" + lsImage + "' style='width: 22px; height: 22px;' />");


                    }
                    loOutput.AppendLine("</td>");

                    if (lbSmall == false)
                    {
                        loOutput.AppendLine("<td><div style='white-space: nowrap;'>" + lsSoftware + row["shelper_searchtag"].ToString() + "</div></td>");
                    }
                    else
                    {
                        loOutput.AppendLine("<td><div style='white-space: nowrap;'>" + lsSoftware + "</div></td>");
                    }

                    if (lbSmall == false)
                    {
                        loOutput.AppendLine("<td>" + row["shelper_error"].ToString() + "</td>");
                    }

                    if (lbSmall == false)
                    {
                        // The info button passes the lsClientId argument, not a row column,
                        // together with the row's deployid and computerid to soeInfoDialog.
                        loOutput.AppendLine("<td style=\"width: 36px; min-width: 36px;\"><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + row["deployid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTrans) + "' style='width: 22px; height: 22px;' /></div></td>");
                    }

                    loOutput.AppendLine("</tr>");
                }
            }
            loOutput.AppendLine("</table>");
            if (liHeight > 0)
            {
                loOutput.AppendLine("</div>");
            }

            return loOutput.ToString();
        }
    }
}

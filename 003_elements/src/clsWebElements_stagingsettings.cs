/*
 * Turns rows of settings data into HTML table markup for settings screens, and loads
 * robot-settings rows from SQL Server. stagingsettingsGetHTMLSettings walks each row of a settings
 * table. The row's "type" column picks the control (checkbox, text input, password input, select
 * or button), and its "base" column picks which client-side handler name and id attributes the
 * control carries. The robot-settings readers open a clsDB connection, switch to read-uncommitted
 * isolation for one SELECT, switch back, disconnect and return the table.
 * robotsettingsGetHTMLFileExclusions turns the file-exclusion rows into a table with delete and
 * edit buttons. Both HTML builders first try to load a translation table from content\menu.xml and
 * hand it by ref to clsString.TranslateItem for button and placeholder labels.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows.Forms;
using System.Data.SqlClient;
namespace elements
{
    public partial class clsWebElements
    {
        // STAGING SETTINGS
        public static string stagingsettingsGetHTMLSettings(DataTable loDataTable, string lsClientId, String lsProfileId, String lsUserId, string lsProvidername, string lsCustomerName, int liRole, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Collects the whole table as text; nothing is written out until the single ToString
            // at the end.
            StringBuilder sb = new StringBuilder();

            // Holds the translation table passed by ref to clsString.TranslateItem for the
            // "pleaseselect" and "show" labels. It stays an empty DataTable when menu.xml is
            // absent or cannot be read.
            DataTable loDataTableDummy = new DataTable();
            // The file is looked for at lsMapPath followed by \content\menu.xml, so lsMapPath is
            // the physical folder that contains the content directory.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                // A failure while reading or indexing the XML is swallowed, and the empty table
                // from above stays in place.
                try
                {
                    DataSet dataSet = new DataSet();
                    // ReadXml infers the tables from the XML structure, so the number and order of
                    // tables depend on the file's nesting.
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Takes the second inferred table. If the file yields fewer than two tables,
                    // the index throws and the catch keeps the empty table. Copy gives a table
                    // that does not belong to the local DataSet.
                    loDataTableDummy = dataSet.Tables[1].Copy();
                }
                catch { }
            }

            // Starts at white so the toggle at the top of the loop paints the first row #eeeeee,
            // the second #ffffff, and so on alternately.
            String backColor = "#ffffff";
            // With a fixed table layout, the widths written on the cells below (36px icon cells,
            // 35%/65% title and control) govern the columns instead of the cell contents.
            sb.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            // A 1-based position over all rows, whatever their type. It is read only by
            // checkboxstringstatus rows, to drop the up arrow on the first row and the down arrow
            // on the last.
            int rowIndex = 0;
            foreach (DataRow row in loDataTable.Rows)
            {
                // Incremented before any output, so the first row sees 1 and the last sees
                // loDataTable.Rows.Count.
                rowIndex++;

                if (backColor == "#eeeeee") backColor = "#ffffff"; else backColor = "#eeeeee";

                // The row's type is also written as a fieldtype attribute on the tr, so client
                // script can tell the kind of setting from the row element.
                sb.AppendLine("<tr style='background-color: " + backColor + "; height: 36px;' fieldtype='" + row["type"].ToString() + "'>");

                // The image and color cells are emitted only when their columns are non-empty, so
                // rows with and without them have different numbers of cells.
                if (row["image"].ToString() != "")
                {
                    sb.AppendLine("<td style='width: 36px; min-width: 36px;' ><img src='" + row["image"].ToString() + "' style='width: 22px; height: 22px; padding: 5px;' /></td>");
                }
                if (row["color"].ToString() != "")
                {
                    // Draws a 16px swatch filled with the row's color column as the CSS
                    // background.
                    sb.AppendLine("<td style='width: 36px; min-width: 36px;' ><div style='margin: 6px; width: 16px; height: 16px; background-color: " + row["color"].ToString() + ";' /></td>");
                }

                // The three checkbox-family types share this branch, which writes its own cells.
                // Every other type goes to the title/control branch further down.
                if (row["type"].ToString() == "checkbox" || row["type"].ToString() == "checkboxstring" || row["type"].ToString() == "checkboxstringstatus")
                {
                    string lsChecked = "";
                    // This check is case-insensitive: "Enabled" or "ENABLED" both mark the box
                    // checked for checkbox and checkboxstringstatus rows.
                    if (row["value"].ToString().ToLower() == "enabled")
                    {
                        lsChecked = " checked ";
                    }

                    // The contentcolors column is used here as a "true" flag that shows a checkbox
                    // cell; it is the exact text "true", not a colour list. The checkbox calls
                    // stagingsettingscheckboxchange with the row name, and its tooltip is the
                    // defaultvalue column.
                    if (row["contentcolors"].ToString() == "true")
                    {
                        sb.AppendLine("<td style='width: 36px; min-width: 36px;'><input title='" + row["defaultvalue"].ToString() + "' type='checkbox' onchange='stagingsettingscheckboxchange(event,\"" + row["name"].ToString() + "\")' style='margin: 4px; width: 22px; height: 22px;' id='" + row["name"].ToString() + "' " + lsChecked + " /></td>");
                    }
                    else
                    {
                        // Without the flag, a blank cell of the same width keeps the columns
                        // aligned. checkboxstring is excluded because it writes its own checkbox
                        // just below.
                        if (row["type"].ToString() != "checkboxstring")
                        {
                            sb.AppendLine("<td style='width: 36px; min-width: 36px;'></td>");
                        }
                    }


                    // checkboxstring uses the opposite default: checked unless the value is
                    // exactly "disabled". An empty value is therefore checked here but unchecked
                    // under the rule above, and "DISABLED" stays checked because this comparison
                    // is case-sensitive.
                    if (row["type"].ToString() == "checkboxstring")
                    {
                        lsChecked = " checked ";
                        if (row["value"].ToString() == "disabled")
                        {
                            lsChecked = "";
                        }

                        // An exception while building these two cells is swallowed, and the row
                        // continues with whatever was appended before it.
                        try
                        {
                            sb.AppendLine("<td style='width: 36px; min-width: 36px;'><input title='" + row["defaultvalue"].ToString() + "' type='checkbox' onchange='stagingsettingscheckboxchange(event,\"" + row["name"].ToString() + "\")' style='margin: 4px; width: 22px; height: 22px;' id='" + row["name"].ToString() + "' " + lsChecked + " /></td>");
                            // The editable text box shows the row's title as both its value and
                            // its placeholder, HTML-encoded because both sit inside single-quoted
                            // attributes. Its timedEvent attribute names the events, the client
                            // function inputKeyFunctionShop and a number for the client script to
                            // read.
                            sb.AppendLine("<td><input timedEvent='keyup|paste, inputKeyFunctionShop, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["title"].ToString()) + "' class='choseninput' style='width: 98%;'  placeholder='" + stagingsettingsHtmlEncode(row["title"].ToString()) + "' /></td>");
                        }
                        catch
                        {
                        }

                    }
                    else
                        if (row["type"].ToString() == "checkboxstringstatus")
                    {
                        // A status row packs the title input, a lead selector and two move buttons
                        // into a nested one-row table inside a single cell.
                        sb.AppendLine("<td><table style='width: 100%'><tr><td style='width: calc(100%-110px);'><input timedEvent='keyup|paste, inputKeyFunctionShop, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["title"].ToString()) + "' class='choseninput' style='width: 98%;'  placeholder='" + stagingsettingsHtmlEncode(row["title"].ToString()) + "' /></td><td style='width: 110px;'>");
                        // The onchange builds a JSON string in the browser. The C# \\\" sequences
                        // become \" inside a double-quoted JavaScript string, and this.value is
                        // concatenated in at run time. fieldid swaps "orderstatus" for
                        // "orderlead", so a row named "orderstatus3" reports fieldid "orderlead3".
                        string lsEvent = " onchange='orderstatuslead_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString().Replace("orderstatus", "orderlead") + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                        // The select id wraps the full row name, so a row named "orderstatus3"
                        // gets the id "orderorderstatus3lead".
                        sb.AppendLine("<select class='chosen' id='order" + row["name"].ToString() + "lead' style='width: 110px;' " + lsEvent + " >");
                        string lsSelected = "";
                        // The defaultvalue column decides which of the four options is
                        // preselected. If it matches none of them, no option carries selected and
                        // the browser shows the first.
                        if (row["defaultvalue"].ToString() == "fentatia")
                        {
                            lsSelected = " selected ";
                        }
                        // The first option's label is the provider name passed in, and its icon
                        // path is built from that name, for example role_X.svg for provider X.
                        sb.AppendLine("<option value='fentatia' " + lsSelected + " img='/fragments2/content/images/role_" + lsProvidername + ".svg'>" + lsProvidername + "</option>");
                        lsSelected = "";
                        if (row["defaultvalue"].ToString() == "application")
                        {
                            lsSelected = " selected ";
                        }
                        sb.AppendLine("<option value='application' " + lsSelected + "  img='/fragments2/content/images/role_application.svg'>Application</option>");
                        lsSelected = "";
                        if (row["defaultvalue"].ToString() == "customer")
                        {
                            lsSelected = " selected ";
                        }
                        sb.AppendLine("<option value='customer' " + lsSelected + "  img='/fragments2/content/images/role_customer.svg'>Customer</option>");
                        lsSelected = "";
                        if (row["defaultvalue"].ToString() == "empty")
                        {
                            lsSelected = " selected ";
                        }
                        // The "empty" option uses a transparent image, so the chosen-style list
                        // shows no icon for it.
                        sb.AppendLine("<option value='empty' " + lsSelected + "  img='/fragments2/content/images/transparent.png'>[empty]</option>");
                        sb.AppendLine("</select>");
                        sb.AppendLine("</td>");
                        // The move buttons send the row name with "orderstatus" removed, so
                        // "orderstatus3" becomes fieldid "3", together with a direction of down or
                        // up.
                        string lsDown = "<div class='divButton' onclick='settingsstatusmoveorder_onclick(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString().Replace("orderstatus", "") + "\\\",\\\"direction\\\":\\\"down\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ><img src='/fragments2/content/images/arrow_down.svg' style='width: 22px; height: 22px;' /></div>";
                        string lsUp = "<div class='divButton' onclick='settingsstatusmoveorder_onclick(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString().Replace("orderstatus", "") + "\\\",\\\"direction\\\":\\\"up\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ><img src='/fragments2/content/images/arrow_up.svg' style='width: 22px; height: 22px;' /></div>";
                        // The first row of the whole table cannot move up, so a transparent spacer
                        // of the same size replaces the button and keeps the arrows aligned.
                        if (rowIndex == 1)
                        {
                            lsUp = "<img src='/fragments2/content/images/transparent.png' style='width: 36px; height: 32px;' />";
                        }
                        // Likewise, the last row gets no down button. A table with a single row
                        // gets spacers for both.
                        if (rowIndex == loDataTable.Rows.Count)
                        {
                            lsDown = "<img src='/fragments2/content/images/transparent.png' style='width: 36px; height: 32px;' />";
                        }
                        // Down is written before up, so the down arrow is the left of the two
                        // cells.
                        sb.AppendLine("<td>" + lsDown + "</td>");
                        sb.AppendLine("<td>" + lsUp + "</td>");
                        // Closes only the nested table and its cell wrapper. The outer row's
                        // closing td for this branch is the shared one after the type branches.
                        sb.AppendLine("</tr></table></td>");
                    }
                    else
                    {
                        // Plain checkbox rows show the title as text, inserted without HTML
                        // encoding.
                        sb.AppendLine("<td>" + row["title"].ToString() + "</td>");
                    }


                }
                else
                {
                    // Non-checkbox rows get a 35% title cell, then open a 65% cell that the switch
                    // below fills with the control.
                    sb.AppendLine("<td style='width: 35%; line-height: 1.2;'>" + row["title"].ToString() + "</td>");
                    sb.AppendLine("<td style='width: 65%;'>");

                    // A type not listed here leaves the control cell empty, and the row still gets
                    // its closing cells.
                    switch (row["type"].ToString())
                    {
                        case "javabutton":
                            // For javabutton, the value column is used as the onclick script and
                            // the defaultvalue column as the button's label.
                            sb.AppendLine("<div class='divButtonLong' onclick='" + row["value"].ToString() + "'>" + row["defaultvalue"].ToString() + "</div>");
                            break;
                        case "multiple":
                        case "combobox":
                            {
                                String lsMultipleValue = "";
                                // "multiple" differs from "combobox" only by the multiple
                                // attribute and by the looser selection rule inside the option
                                // loop.
                                if (row["type"].ToString() == "multiple")
                                {
                                    lsMultipleValue = " multiple ";
                                }
                                String lsEvent = "";
                                // The base column picks the client function that receives the
                                // change. "user" sends userid instead of clientid. Any other base,
                                // including "profile" or an empty one, falls to the default, which
                                // also sends profileid.
                                switch (row["base"].ToString())
                                {
                                    case "pegeneral":
                                        lsEvent = " onchange='pegeneralsettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;
                                    case "general":
                                        lsEvent = " onchange='generalsettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;
                                    case "guideline":
                                        lsEvent = " onchange='guidelinesettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;
                                    case "shop":
                                        lsEvent = " onchange='shopsettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;
                                    case "client":
                                        lsEvent = " onchange='clientsettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;
                                    case "user":
                                        lsEvent = " onchange='usersettings_onchange(event, \"{\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;
                                    default:
                                        lsEvent = " onchange='profilesettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"profileid\\\":\\\"" + lsProfileId + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                        break;

                                }


                                string lsCustomEvent = "";
                                // A non-empty event column replaces the generated handler
                                // entirely, so none of the clientid/fieldid JSON is sent for that
                                // select.
                                lsCustomEvent = row["event"].ToString();
                                if (lsCustomEvent != "")
                                {
                                    lsEvent = "onchange='" + lsCustomEvent + "'";
                                }
                                // The chosen placeholder text is looked up as "pleaseselect" in
                                // the "global" section for the current language.
                                sb.AppendLine("<select id='" + row["name"].ToString() + "' " + lsEvent + " fieldtype='" + row["type"].ToString() + "' style='width: 100%' data-placeholder='" + clsString.TranslateItem("pleaseselect", "global", lsLanguage, ref loDataTableDummy) + "' class='chosen' " + lsMultipleValue + " >");
                                // contentitems, contentvalues, contentcolors and contentimages are
                                // parallel pipe-separated lists indexed by the same position. The
                                // loop runs over contentitems, so contentvalues needs at least as
                                // many entries, because its index is not guarded.
                                String[] lsContentValues = row["contentvalues"].ToString().Split(Convert.ToChar("|"));
                                String[] lsContentColors = row["contentcolors"].ToString().Split(Convert.ToChar("|"));
                                String[] lsContentImages = row["contentimages"].ToString().Split(Convert.ToChar("|"));
                                int liIndex = 0;
                                // Example: items "Red|Green|Blue" with values "r|g|b" and colors
                                // "#f00" produce three options, and only the first gets a color
                                // attribute.
                                foreach (String lsItem in row["contentitems"].ToString().Split(Convert.ToChar("|")))
                                {
                                    String lsSelected = "";
                                    // A single select marks only an option whose value equals the
                                    // row value exactly.
                                    if (lsMultipleValue == "")
                                    {
                                        if (lsContentValues[liIndex] == row["value"].ToString())
                                        {
                                            lsSelected = " selected ";
                                        }
                                    }
                                    else
                                    {
                                        // A log line with the row's value is written once per
                                        // option of a multiple select.
                                        writeToLogFile("stagingsettingsGetHTMLSettings: " + row["value"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                        // A multiple select marks every option whose value occurs
                                        // as a substring of the row value. "a1,b2" marks both "a1"
                                        // and "b2", and "12" also marks an option valued "1".
                                        // Empty option values are skipped, because an empty string
                                        // is contained in every string and would always match.
                                        if (lsContentValues[liIndex] != "" && row["value"].ToString().Contains(lsContentValues[liIndex]))
                                        {
                                            lsSelected = " selected ";
                                        }
                                    }

                                    String lsColor = "";
                                    // contentcolors may have fewer entries than contentitems. A
                                    // missing index throws, is caught, and leaves the color empty.
                                    try
                                    {
                                        lsColor = lsContentColors[liIndex];
                                    }
                                    catch { }
                                    if (lsColor != "")
                                    {
                                        // The color and img attributes are written only when an
                                        // entry exists, for the client-side chosen control to
                                        // read.
                                        lsColor = " color='" + lsColor + "' ";
                                    }
                                    String lsImage = "";
                                    // Same shortfall handling as for colors: a missing image entry
                                    // means no img attribute.
                                    try
                                    {
                                        lsImage = lsContentImages[liIndex];

                                    }
                                    catch { }
                                    if (lsImage != "")
                                    {
                                        lsImage = " img='" + lsImage + "' ";
                                    }

                                    // The option value and the item text are written as they are,
                                    // without HTML encoding.
                                    sb.AppendLine("<option value='" + lsContentValues[liIndex] + "' " + lsSelected + " " + lsColor + " " + lsImage + ">" + lsItem + "</item>");

                                    liIndex++;
                                }
                                sb.AppendLine("</select>");
                                break;
                            }
                        case "string":
                            {
                                String lsRegex = "";
                                // The regex column becomes a regex attribute on the input only
                                // when it holds text.
                                if (row["regex"].ToString() != "")
                                {
                                    lsRegex = row["regex"].ToString();
                                }
                                if (lsRegex != "")
                                {
                                    lsRegex = " regex='" + lsRegex + "' ";
                                }
                                // The base column picks which client key function handles typing.
                                // "user" adds a userid attribute and "profile" adds a profileid
                                // attribute. Any other base uses inputKeyFunction with clientid
                                // only.
                                switch (row["base"].ToString())
                                {
                                    case "pegeneral":
                                        // The stored value is HTML-encoded before going into the
                                        // single-quoted value attribute.
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionPEGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    case "general":
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    case "guideline":
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionGuideline, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    case "shop":
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionShop, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    case "client":
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionClient, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    case "user":
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionUser, 1000' userid='" + lsUserId + "'  clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    case "profile":
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionProfile, 1000' profileid='" + lsProfileId + "'  clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;
                                    default:
                                        sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%;' " + lsRegex + " />");
                                        break;

                                }

                                break;
                            }
                        // Password rows decrypt the stored value with clsString.decrypt, encode
                        // it, and place it in a hidden input (display: none). The button next to
                        // it calls showPassword with the field name, and its label is the
                        // translated "show" text.
                        case "password":
                            switch (row["base"].ToString())
                            {
                                case "pegeneral":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionPEGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "general":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "guideline":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionGuideline, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "shop":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionShop, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "client":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionClient, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "user":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionUser, 1000' userid='" + lsUserId + "' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "profile":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionProfile, 1000' profileid='" + lsProfileId + "' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                default:
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(clsString.decrypt(row["value"].ToString())) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;

                            }
                            break;
                        // passwordinsecure writes the same hidden input and show button but uses
                        // the stored value without decrypting it. This switch has no "profile"
                        // case, so a profile base falls to the default inputKeyFunction without a
                        // profileid attribute.
                        case "passwordinsecure":
                            switch (row["base"].ToString())
                            {
                                case "pegeneral":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionPEGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "general":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "guideline":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionGuideline, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "shop":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionShop, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "client":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionClient, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                case "user":
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunctionUser, 1000' userid='" + lsUserId + "' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;
                                default:
                                    sb.AppendLine("<input timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' fieldtype='" + row["type"].ToString() + "' id='" + row["name"].ToString() + "' value='" + stagingsettingsHtmlEncode(row["value"].ToString()) + "' class='choseninput' style='width: 100%; display: none;' /><div class='divButton' style='width: 130px;' onclick='showPassword(event,\"" + row["name"].ToString() + "\")'>" + clsString.TranslateItem("show", "global", lsLanguage, ref loDataTableDummy) + "</div>");
                                    break;

                            }
                            break;
                    }

                }

                // Closes the control cell for every branch: the 65% cell, the nested status cell
                // wrapper, or the last checkbox-family cell.
                sb.AppendLine("</td>");


                // Every row ends with a 36px action cell. Status rows open settingsStatusDialog
                // through jsoncommondialog with the client, field and language.
                if (row["type"].ToString() == "checkboxstringstatus")
                {
                    sb.AppendLine("<td style='width: 36px;' ><div  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"settingsStatusDialog\",false)' class='divButton'><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;' /></div></td>");
                }
                else
                {
                    // A row whose base is "ticketcategory" opens settingsTicketCategoryDialog
                    // instead. This check is skipped for status rows, because they were handled
                    // above.
                    if (row["base"].ToString() == "ticketcategory")
                    {
                        sb.AppendLine("<td style='width: 36px;' ><div  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"fieldid\\\":\\\"" + row["name"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"settingsTicketCategoryDialog\",false)' class='divButton'><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;' /></div></td>");
                    }
                    else
                    {
                        // Any other row gets an info button only when its help column has text;
                        // otherwise an empty cell of the same width keeps the columns aligned.
                        if (row["help"].ToString() == "")
                        {
                            sb.AppendLine("<td style='width: 36px;' ></td>");
                        }
                        else
                        {
                            // The help text is placed as the tooltip field of the JSON payload as
                            // it stands, without escaping.
                            sb.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + row["help"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                        }
                    }
                }
                sb.AppendLine("</tr>");
            }
            // Closes the table; with no rows, the result is just the opening and closing table
            // tags.
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        // ROBOT SETTINGS
        public static DataTable robotsettingsGetDataProjects(string lsClientId, string lsLanguage, string lsConnectionString)
        {
            // Object initializers assign in the order written, so the connection string and
            // timeout are set before Connected = true.
            clsDB loDb = new clsDB("")
            {
                ConnectionString = lsConnectionString,
                TimeOut = 1800,
                Connected = true
            };
            // A SET TRANSACTION ISOLATION LEVEL stays in effect for the connection's session, so
            // the query below reads under read-uncommitted and the level is set back to
            // read-committed right after.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // The client id becomes a quoted SQL literal. Null is treated as an empty string, and
            // each single quote is doubled, so a'b becomes a''b. Every column of the matching
            // tic_Project rows is returned.
            DataTable loDataTable = loDb.GetDataTable("SELECT * FROM [tic_Project] WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // Setting Connected to false ends the session once the table is in memory. The
            // returned DataTable does not depend on the connection.
            loDb.Connected = false;
            return loDataTable;
        }

        /// <summary>
        /// Follows the same connect, isolation switch, query, restore and disconnect sequence as
        /// robotsettingsGetDataProjects, but reads cus_General.
        /// </summary>
        public static DataTable robotsettingsGetFileExclusions(string lsClientId, string lsLanguage, string lsConnectionString)
        {
            clsDB loDb = new clsDB("")
            {
                ConnectionString = lsConnectionString,
                TimeOut = 1800,
                Connected = true
            };
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // LIKE 'robotfileexc%' keeps the rows whose sName starts with robotfileexc. This table
            // keys the client as client_id, where tic_Project uses clientid.
            DataTable loDataTable = loDb.GetDataTable("SELECT * FROM [cus_General] WHERE [sName] LIKE 'robotfileexc%' AND [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            return loDataTable;
        }
        /// <summary>
        /// Expects rows carrying sValue and table_id columns, such as those returned by
        /// robotsettingsGetFileExclusions.
        /// </summary>
        public static string robotsettingsGetHTMLFileExclusions(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
           
            // Loads the same translation table from menu.xml as the staging builder, left empty
            // when the file is missing or unreadable, for the "delete" and "dialogcheckproperties"
            // tooltips.
            DataTable loDataTableLocal = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDataTableLocal = dataSet.Tables[1].Copy();
                }
                catch { }
            }


            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            
            // The header row takes #eeeeee, and the toggle in the loop then makes the first data
            // row #ffffff, alternating from there.
            string lsBackColor = "#eeeeee";
            sb.AppendLine("<tr style=\"background-color: " + lsBackColor + "; height: 36px;\">");
 
            // The header has one text column and two empty 36px cells above the delete and edit
            // buttons.
            sb.AppendLine("<td >Exclusion</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("</tr>");

            foreach (DataRow row in loDataTable.Rows)
            {
                if (lsBackColor == "#eeeeee")
                {
                    lsBackColor = "#ffffff";
                }
                else
                {
                    lsBackColor = "#eeeeee";
                }
                String lsBackColorLocal = lsBackColor;
                sb.AppendLine("<tr style=\"background-color: " + lsBackColorLocal + "; height: 36px;\">");
                // The exclusion text is HTML-encoded before it goes into the cell.
                sb.AppendLine("<td>" + stagingsettingsHtmlEncode(row["sValue"].ToString()) + "</td>");
                // The delete button sends the row's table_id to robotFileExclusionDeleteDialog.
                // Its icon path is built from lsApplicationPath, and its tooltip is the "delete"
                // item of the "library" section.
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"tableid\\\":\\\"" + row["table_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"robotFileExclusionDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableLocal) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The edit button sends the same client, table_id and language payload to
                // robotFileExclusionDialog.
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"tableid\\\":\\\"" + row["table_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"robotFileExclusionDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("dialogcheckproperties", "global", lsLanguage, ref loDataTableLocal) + "' style='width: 22px; height: 22px;' /></div></td>");
                
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Null is turned into an empty string before encoding, so the result is never null.
        /// System.Net.WebUtility.HtmlEncode escapes the single quote as well as &lt;, &gt;, &amp;
        /// and the double quote, which matters because every value this feeds sits inside a
        /// single-quoted attribute.
        /// </summary>
        private static string stagingsettingsHtmlEncode(string lsText)
        {
            return System.Net.WebUtility.HtmlEncode(lsText ?? "");
        }

    }
}

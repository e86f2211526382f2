/*
 * Renders one custom field as the HTML of a table row and runs the parameterized SQL queries that
 * some field types need. customFieldGetLine reads optional columns from the field's DataRow and
 * falls back to empty defaults. It then decides whether the row is skipped or read-only, using
 * visibility, role, lock and printer-friendly inputs. A switch on the field type writes a label
 * cell and a value cell, either as plain text or as an input, select or textarea wired to
 * client-side change handlers. A shared tail closes the value cell, adds an info-button cell and,
 * for guidelines, inherit and lock cells, then closes the row.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        ///--------------------------------------------------------------------------------------------
        /// <summary> 
        /// Builds the table row that shows one custom field of 
        /// the order, part of the orderdetails of the orderpage. 
        /// </summary>
        ///--------------------------------------------------------------------------------------------
        public static string customFieldGetLine(
            DataRow loDataRow,
            string lsSource,
            string lsColor,
            bool lbPrinterFriendly,
            string lsClientId,
            string lsUserId,
            string lsOrderId,
            string lsTestId,
            string lsProviderName,
            string lsProviderNameAlternate,
            string lsCustomerName,
            string lsGlobalRoleId,
            string lsShopRoleId,
            string lsDeliveriesRole,
            string lsRobotRoleId,
            bool lsNotLibField,
            bool lbForceReadonly,
            string lsCondition,
            string lsGroupVisibility,
            string lsLanguage,
            ref DataTable loItemTable,
            ref DataTable loCustomItemTable,
            ref DataTable loOrderMeta,
            ref clsDB lcDB,
            string lsApplicationPath,
            string lsMapPath
        )
        {

            // Every case of the type switch appends into this builder and leaves its value cell
            // open. The shared tail after the switch appends "</td>", the info cell and "</tr>",
            // so a new case must follow the same shape to produce a well-formed row.
            StringBuilder lsbResult = new StringBuilder();
            // Only the assignee case (GetTicketAssignees) and the software case
            // (GetTracesProductiveSoftware) use this report helper; other field types never touch
            // it.
            clsReport lcReport = new clsReport("");
            // Becomes 1 only when the row's iLockable column reads "1". The empty catch makes a
            // missing column leave 0 instead of throwing, so rows from tables without this column
            // still render. Each optional column read below follows the same try-and-ignore
            // pattern.
            int lbLockable = 0;
            try
            {
                if (loDataRow["iLockable"].ToString() == "1")
                {
                    lbLockable = 1;
                }
            }
            catch {
            }

            // Becomes 1 when iInherit reads "1". It is used only in the guideline tail, where it
            // decides whether an inherit checkbox or an [X] mark is written in the extra column.
            int lbInheritable = 0;
            try
            {
                if (loDataRow["iInherit"].ToString() == "1")
                {
                    lbInheritable = 1;
                }
            }
            catch {
            }
            // A non-empty parent id, together with lbLockable, drives the guideline lock logic
            // below and whether the tail shows a lock or unlock button.
            string lsParentId = "";
            try
            {
                lsParentId = loDataRow["parentid"].ToString();
            }
            catch{
            }
            // lsValue holds the field's stored value and is what most simple types print in
            // read-only mode. lsParentValue is used only in the tail: under printer-friendly
            // output the info button still appears when a parent value exists and the field's own
            // value is empty.
            string lsValue = "";
            string lsParentValue = "";
            try { 
                lsValue = loDataRow["svalue"].ToString();
            }
            catch { }
            try
            {
                lsParentValue = loDataRow["sparentvalue"].ToString();
            }
            catch { }

            // A group visibility passed by the caller takes precedence. Only an empty argument
            // lets the row's sgroupvisibility column supply it. The value "false" later forces
            // read-only, suppresses the info button and is echoed on multiline cells.
            if(lsGroupVisibility == "")
            {
                try
                {
                    lsGroupVisibility = loDataRow["sgroupvisibility"].ToString();
                }
                catch { }
            }

            // Starts enabled and can be turned off only for guideline rows that have a parent id.
            // Example: parent id "p", empty value, lbLockable 1 ends false, which later forces
            // read-only and makes the tail show the unlock-handler button. A non-empty value, or
            // lbLockable 0, turns it back on.
            bool lbLockableEnabled = true;
            if(lsSource == "guideline")
            {
                // Unlike the guarded reads above, this log line reads sname directly, so guideline
                // rows must carry that column or this line throws.
                writeToLogFile("guideline: " + loDataRow["sname"].ToString(),ClueLogLevel._2_INFO);
                if(lsParentId != "")
                {
                    lbLockableEnabled = false;
                    if(lsValue != "")
                    {
                        lbLockableEnabled = true;
                    } 
                    if(lbLockable == 0)
                    {
                        lbLockableEnabled = true;
                    } 
                }
            }

            // A field with visibility 20 is dropped entirely when no shop role is given. The
            // method returns an empty string and no tr is written at all. The cast requires
            // iRealVisibility to hold a boxed int, not a string or another numeric type.
            if(lsShopRoleId == "" && (int)loDataRow["iRealVisibility"] == 20)
            {
                writeToLogFile("customFieldGetLine skipping field " + loDataRow["sName"].ToString(), ClueLogLevel._2_INFO);
                return string.Empty;
            }

            // Marks the row with the notlibfield CSS class. The column is compared
            // case-insensitively to "true", so "True" from a bool column's ToString also matches.
            bool lbNotlibfield = false;
            try
            {
                if (loDataRow["notlibfield"].ToString().ToLower() == "true")
                {
                    lbNotlibfield = true;
                }
            }
            catch { }

            string lsCssClassNotLibField = "";
            if (lbNotlibfield)
            {
                lsCssClassNotLibField = " class='notlibfield' ";
            }

            // A fresh GUID is the fallback id when the row has no customfield_id column. This
            // keeps the tr id and the comment span id unique. When the column exists its value,
            // even an empty one, replaces the GUID.
            string lsCustomFieldId = System.Guid.NewGuid().ToString();
            try
            {
                lsCustomFieldId = loDataRow["customfield_id"].ToString();
            }
            catch { }

            try
            {
                // Logging is wrapped because iRealVisibility may be missing or DBNull on some row
                // sources; a failure here must not stop rendering.
                writeToLogFile("field " + lsCustomFieldId + " " + loDataRow["iRealVisibility"].ToString(),ClueLogLevel._2_INFO);
            }
            catch{}

            // A condition of "false", in any letter case, still emits the row but hides it with an
            // inline display:none. The hiding rule sits in front of the background color inside
            // the same style attribute.
            string lsConditionStyle = "";
            if(lsCondition.ToLower() == "false")
            {
                lsConditionStyle = "display: none;";
            }

            // With force-readonly the tr omits its clientid and source attributes. The editable
            // form carries both on the row element itself. This choice is made before the role
            // checks, so it happens for every shop role.
            if(lbForceReadonly)
            {
                lsbResult.AppendLine("<tr id='customtr" + lsCustomFieldId + "' style='" + lsConditionStyle + "background-color: " + lsColor + "; height: 36px;' " + lsCssClassNotLibField + " >");
            }
            else
            {
                lsbResult.AppendLine("<tr id='customtr" + lsCustomFieldId + "' style='" + lsConditionStyle + "background-color: " + lsColor + "; height: 36px;' " + lsCssClassNotLibField + " clientid='" + lsClientId + "' source='" + lsSource + "' >");
            }

            //Printer friendly
            bool lbReadOnly = false;
            // Read-only is built up as an OR of independent conditions. Each check below can only
            // set it to true and none resets it, so one matching rule makes the whole field
            // non-editable.
            if (lbPrinterFriendly)
            {
                lbReadOnly = true;
            }

            // Ties the guideline lock state computed earlier to editing: a locked inherited field
            // cannot be changed here.
            if(!lbLockableEnabled)
            {
                lbReadOnly = true;
            }

            // Visibility 11 without a shop role is shown but not editable, whereas visibility 20
            // above is not shown at all. This check casts to int, while the two checks below
            // compare the string form.
            if (lsShopRoleId == "" && ((int)loDataRow["iRealVisibility"]) == 11)
            {
                lbReadOnly = true;
            }

            // Comparing the ToString form means this test works whatever numeric type the
            // visibility column holds.
            if (loDataRow["iRealVisibility"].ToString() == "21" && lsUserId == "")//if not logged in user and visibility is admin only set to readonly
            {
                lbReadOnly = true;
            }

            if (loDataRow["iRealVisibility"].ToString() == "30" && lsUserId == "")//if not logged in user and visibility is logged in users only set to readonly
            {
                lbReadOnly = true;
            }            

            // These two role ids make every field read-only, even without force-readonly.
            if (lsShopRoleId == "9dd62cf0-d7c8-4c31-9182-5db8431710cd" || lsShopRoleId == "9f9c689d-453a-402c-8dc3-319a91825e35")//developer or freelancer
            {
                lbReadOnly = true;
            }

            //Force readonly due for example external url
            if (lbForceReadonly)
            {
                // Force-readonly only takes effect for an empty shop role or one of the five ids
                // listed; any other role keeps an editable field even though the row tag already
                // dropped its clientid and source attributes.
                if (lsShopRoleId == "" || lsShopRoleId == "4cf8508e-118d-44f1-9c46-a8eb05cc3559" || lsShopRoleId == "3ee1e8b6-4ae4-4c69-8fd8-99edefb701e8" || lsShopRoleId == "9dd62cf0-d7c8-4c31-9182-5db8431710cd" || lsShopRoleId == "9f9c689d-453a-402c-8dc3-319a91825e35" || lsShopRoleId == "ce2d62fa-87bf-4f4f-b8df-2bcf98dfa151")//external or sales or developer or freelancer or carruser
                {
                    lbReadOnly = true;
                }
            }

            //field visibility
            if(lsGroupVisibility == "false")
            {
                // The group visibility settled earlier overrides any edit rights granted by the
                // checks above.
                lbReadOnly = true;
            }

            // These two log lines record the final role and read-only decision for each field.
            writeToLogFile("customfieldgetline shoproleid is " + lsShopRoleId, ClueLogLevel._2_INFO);
            writeToLogFile("customfieldgetline readonly is " + lbReadOnly.ToString(), ClueLogLevel._2_INFO);

            // The Complexity field is recognised by its display name, not its type. A value of
            // "-1" writes no cells at all, so the row then holds only what the shared tail
            // appends.
            if (loDataRow["sname"].ToString() == "Complexity")
            {
                if(loDataRow["sValue"].ToString() != "-1") 
                { 
                    lsbResult.AppendLine("<td style='width: 35%;'>" + loDataRow["sName"].ToString() + "</td>");
                    lsbResult.AppendLine("<td style='width: 65%;'>");
                    lsbResult.AppendLine(loDataRow["sValue"].ToString()); 
                }    
            }
            else
            {
                writeToLogFile("customfieldgetline: " + loDataRow["stype"].ToString(), ClueLogLevel._2_INFO);

                // Unknown type strings fall through to the default case, which renders a text
                // input or read-only text.
                switch (loDataRow["stype"].ToString())
                {
                    // A checkbox renders as one cell spanning both columns, with its label after
                    // the box, unlike most types that use a 35%/65% label and value pair.
                    case "checkbox":
                        string lsBoxChecked = " ";
                        // Both "1" and "enabled" count as checked; any other value, including
                        // empty, leaves the box unchecked.
                        if (loDataRow["sValue"].ToString() == "1")
                        {
                            lsBoxChecked = " checked ";
                        }
                        if (loDataRow["sValue"].ToString() == "enabled")
                        {
                            lsBoxChecked = " checked ";
                        }
                        // Read-only output replaces the input with a text marker, [X] or [ ], so
                        // printed pages still show the state.
                        if (lbReadOnly)
                        {
                            if(lsBoxChecked != " ") { 
                                lsbResult.AppendLine(@"<td style='width: 100%;' colspan='2'>[X] " + loDataRow["sName"].ToString());
                            } else
                            {
                                lsbResult.AppendLine(@"<td style='width: 100%;' colspan='2'>[ ] " + loDataRow["sName"].ToString());
                            }
                        }
                        else
                        {
                            // The payload is JSON inside a JS string literal inside a
                            // single-quoted attribute, so each inner quote is written as
                            // backslash-quote. For client C1 the attribute renders as
                            // onchange='documentationfieldcheckedchange(event,"{\"clientid\":\"C1\",...}")'.
                            // The value key is left empty, and the handler receives the event to
                            // read the checkbox.
                            string lsChangeFunction = "onchange='documentationfieldcheckedchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'";
                            // The test handler is chosen when a test id is present or the source
                            // is neither order nor guideline. The guideline check runs afterwards
                            // and overrides it. Example: source "guideline" with test id "t1"
                            // first picks the test handler, then ends with the guideline handler.
                            if (lsTestId != "" || (lsSource != "order" && lsSource != "guideline"))
                            {
                                lsChangeFunction = "onchange='testfieldcheckedchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"testid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'";
                            }
                            if(lsSource == "guideline")
                            {
                                // The guideline variant also sends the row's id column as the name
                                // key, alongside the customfield id.
                                lsChangeFunction = "onchange='guidelinefieldcheckedchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"name\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'";
                            }
                            // The checkbox id is "chk" plus the customfield id.
                            lsbResult.AppendLine(@"<td style='width: 100%;' colspan='2'><input style='height: 22px; width: 22px; margin: 4px;' type='checkbox' " + lsBoxChecked + " id='chk" + loDataRow["customfield_id"].ToString() + "' " + lsChangeFunction + " >" + loDataRow["sName"].ToString());
                        }
                        
                        break;

                    // A checklist renders each pipe-separated pattern entry as its own checkbox
                    // inside a nested table, and all of them share the field's single stored
                    // value.
                    case "checklist":
                        writeToLogFile("building checklist item with value [" + loDataRow["sValue"].ToString() + "] ", ClueLogLevel._2_INFO);
                        // The neededFields class is added for required fields and sits on the
                        // nested table rather than on the individual checkboxes.
                        string lsChecklistClass = "checkList";
                        try
                        {
                            if (loDataRow["iRequired"].ToString() == "1")
                            {
                                lsChecklistClass += " neededFields";
                            }
                        }
                        catch { }

                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top !important;'>" + loDataRow["sName"].ToString() + "</td>");
                        lsbResult.AppendLine("<td style='width: 65%;'>");
                        // Only the editable form opens a nested table; the read-only form writes
                        // [X]/[ ] lines separated by br tags directly into the cell.
                        if(!lbReadOnly)
                        {
                            lsbResult.AppendLine("<table style='width: 100%' class='" + lsChecklistClass + "'>");
                        }


                        writeToLogFile("building checklist item with pattern [" + loDataRow["sPattern"].ToString() + "] ", ClueLogLevel._2_INFO);
                        // Each entry has the form value:text or value:text:image, and an entry
                        // without ':' uses itself as both value and text. Example
                        // "a:Apple:apple.svg" gives value "a", text "Apple" and image "apple.svg".
                        // A missing third part is caught and leaves the image empty.
                        foreach (string lsChecklistItem in loDataRow["sPattern"].ToString().Split(Convert.ToChar("|")))
                        {
                            string lsChecklistValue = lsChecklistItem;
                            string lsChecklistText = lsChecklistItem;
                            string lsChecklistImage = "";
                            if (lsChecklistItem.Contains(":"))
                            {
                                lsChecklistValue = lsChecklistItem.Split(Convert.ToChar(":"))[0];
                                lsChecklistText = lsChecklistItem.Split(Convert.ToChar(":"))[1];
                                try
                                {
                                    lsChecklistImage = lsChecklistItem.Split(Convert.ToChar(":"))[2];
                                }
                                catch { }
                            }
                            writeToLogFile("building checklist item [" + lsCustomFieldId + ", " + lsOrderId + "] with pattern [" + loDataRow["sPattern"].ToString() + "|] contains [" + lsChecklistValue + "|]", ClueLogLevel._2_INFO);

                            string lsChecked = " ";
                            // Appending "|" to both sides matches whole items in the
                            // pipe-separated stored value. Example: stored "a|c" becomes "a|c|",
                            // which contains "a|" and "c|", so a and c are checked and "b|" is not
                            // found.
                            if ((loDataRow["sValue"].ToString() + "|").Contains(lsChecklistValue + "|"))
                            {
                                lsChecked = " checked ";
                            }
                            writeToLogFile("building checklist item pattern is [" + loDataRow["sPattern"].ToString() + "], value is [" + loDataRow["sValue"].ToString() + "]", ClueLogLevel._2_INFO);
                            // A stored value equal to the whole pattern checks every entry,
                            // because each comparison sees the same full string.
                            if (loDataRow["sPattern"].ToString() != "" && loDataRow["sValue"].ToString() == loDataRow["sPattern"].ToString())
                            {
                                lsChecked = " checked ";
                            }

                            // This repeats some read-only rules on its own, so lockable state and
                            // admin-only visibility without a user also force text output here.
                            if (lbPrinterFriendly || lbReadOnly || lbLockableEnabled == false || (loDataRow["iRealVisibility"].ToString() == "21" && lsUserId == ""))
                            {
                                if (lsChecked != " ")
                                {
                                    lsbResult.AppendLine(@"[X] " + lsChecklistText + "<br />");
                                }
                                else
                                {
                                    lsbResult.AppendLine(@"[ ] " + lsChecklistText + "<br />");
                                }
                            }
                            else
                            {
                                // Unlike the single checkbox, each item's handler carries the
                                // item's own value, so the client knows which entry changed.
                                string lsChangeFunction = " onchange='documentationfieldcheckedvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"" + lsChecklistValue + "\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                if (lsTestId != "" || (lsSource != "order" && lsSource != "guideline"))
                                {
                                    writeToLogFile("testfieldcheckedvaluechange", ClueLogLevel._2_INFO);
                                    lsChangeFunction = " onchange='testfieldcheckedvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"testid\\\":\\\"" + lsTestId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"" + lsChecklistValue + "\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                }
                                if (lsSource == "guideline")
                                {
                                    writeToLogFile("guidelinefieldcheckedchange: looking if " + loDataRow["svalue"].ToString() + "; contains " + lsChecklistValue, ClueLogLevel._2_INFO);
 
                                    // Guideline values are stored separated by ';' rather than
                                    // '|', so this second membership test can check an item that
                                    // the pipe test missed. Example: stored "a;c" checks a and c.
                                    if ((loDataRow["svalue"].ToString() + ";").Contains(lsChecklistValue + ";"))
                                    {
                                        lsChecked = " checked ";
                                    }

                                    // For guidelines the customfieldid key carries the row's id
                                    // column and the name key carries the item value, with type
                                    // fixed to checkbox.
                                    lsChangeFunction = " onchange='guidelinefieldcheckedvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"name\\\":\\\"" + lsChecklistValue + "\\\",\\\"type\\\":\\\"checkbox\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                }

                                string lsImage = "";
                                // The image named in the third part of an entry becomes an img
                                // attribute under the application's content images folder.
                                if (lsChecklistImage != "")
                                {
                                    lsImage = "img='" + lsApplicationPath + "/content/images/" + lsChecklistImage + "'";
                                }
                                lsbResult.AppendLine("<tr><td style='width: 22px;'><input type='checkbox' " + lsChecked + " style='margin: 4px; width: 16px; height: 16px;' " + lsChangeFunction + " " + lsImage + "></td><td>" + lsChecklistText + "</td></tr>");
                            }
                        }
                        // This closes the nested table only when it was opened, which mirrors the
                        // read-only check at the start of the case.
                        if(!lbReadOnly) { 
                            lsbResult.AppendLine("</table>");
                        }
                        break;

                    // A date field uses a native date input. Read-only output prints the raw
                    // stored value.
                    case "date":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td style='width: 65%;'>");
                            lsbResult.AppendLine(loDataRow["sValue"].ToString()); 
                        }
                        else
                        {
                            // Unlike the checkbox handlers, this one also receives this.value as a
                            // second argument, so the chosen date travels with the event.
                            string lsChangeFunction = " onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' ";
                            if (lsTestId != "" || (lsSource != "order" && lsSource != "guideline"))
                            {
                                lsChangeFunction = "  onchange='testfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"testid\\\":\\\"" + lsTestId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' ";
                            }
                            // For guidelines the handler receives the guideline id under the
                            // testid key and the display name under the name key.
                            if (lsSource == "guideline")
                            {
                                lsChangeFunction = "  onchange='guidelinefieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"testid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"name\\\":\\\"" + loDataRow["sName"].ToString() + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' ";
                            }

                            lsbResult.AppendLine("<td style='width: 65%;'>");
                            lsbResult.AppendLine("<input " + lsChangeFunction + " id='" + loDataRow["customfield_id"].ToString() + "' class='choseninput' style='width: 140px;' name='value' value='" + loDataRow["svalue"].ToString() + "' type='date' >");
                        }
                        break;

                    case "azurepick":
                        // Read-only output adds a space after each ';' when the value has no
                        // space, or only a leading one. Example "a;b;c" becomes "a; b; c", while
                        // "a; b" is left unchanged because its first space is at index 2.
                        if (lbReadOnly)
                        {
                            string lsLine = loDataRow["sValue"].ToString();
                            if (lsLine != "")
                            {
                                if (lsLine.IndexOf(" ") <= 0)
                                {
                                    lsLine = lsLine.Replace(";", "; ");
                                }
                            }
                            lsbResult.AppendLine("<td>" + loDataRow["sName"].ToString() + "</td><td>" + lsLine);
                        }
                        else
                        {
                            string lsClass = "choseninput";
                            try
                            {
                                // A required field gets the neededFields class on the text input.
                                if (loDataRow["iRequired"].ToString() == "1")
                                {
                                    lsClass += " neededFields";
                                }
                            }
                            catch{}

                            string lsTextFunction = "";
                            string lsCustomEvent = "";
                            if (lsTextFunction != "")
                            {
                                lsCustomEvent = " customevent='keyup|past, " + lsTextFunction.Substring(3) + ", 1000' ";
                            }

                            // The input id prefers customfield_id and falls back to the display
                            // name only when that column is missing.
                            string lsCustomFieldName = loDataRow["sName"].ToString();
                            try
                            {
                                lsCustomFieldName = loDataRow["customfield_id"].ToString();
                            }
                            catch { }

                            string lsRegex = "";
                            string lsPlaceholder = "";
                            string lsMaxLength = "";
                            try
                            {
                                if (loDataRow["sregex"].ToString() != "")
                                {
                                    lsRegex = loDataRow["sregex"].ToString();
                                }
                            }
                            catch { }
                            if(lsRegex != "")
                            {
                                // A double backslash in the stored pattern is collapsed to one
                                // before it goes into the regex attribute. Example: stored \\d+ is
                                // emitted as \d+.
                                lsRegex = " regex='" + lsRegex.Replace(@"\\", @"\") + "' ";
                            } 
                            lsbResult.AppendLine("<td>" + loDataRow["sName"].ToString() + "</td><td><table style='width: 100%'><tr><td>");
                            // The timedEvent attribute names inputKeyFunction with a 1000 delay
                            // for keyup and paste, so saving goes through the client's timed input
                            // handler, not through an onchange attribute.
                            lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + lsCustomFieldName + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClass + "' style='width: 100%;' " + lsRegex + " placeholder='" + lsPlaceholder + "' " + lsMaxLength + " />");
                            lsbResult.AppendLine("</td><td style='width: 36px;'>");
                            // The "..." button opens a common dialog with this field's client,
                            // customfield id and language, naming the dialog to open and the
                            // success callback.
                            lsbResult.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"azurePickDialog\",\"azurePickSuccess\")'>...</div>");
                            lsbResult.AppendLine("</td></tr></table>");
                        }
                        break;

                    case "placehold":
                        // An empty div with id "div" plus the customfield id, spanning both
                        // columns, for content to be placed into.
                        lsbResult.AppendLine("<td colspan='2'><div style='width: 100%' id='div" + loDataRow["customfield_id"].ToString() + "' ></div>");
                        break;

                    case "linebreak":
                        // A horizontal rule across both columns, with no label and no input.
                        lsbResult.AppendLine("<td colspan='2'><hr />");
                        break;

                    case "guidelinecustomfield":
                        // Shows the pattern text, not the stored value, next to the label.
                        lsbResult.AppendLine("<td>" + loDataRow["sName"].ToString() + "</td><td>" + loDataRow["sPattern"].ToString());
                        break;

                    case "expandable":
                        // sDefaultValue is a template with %Name% tokens. The order's deploy id
                        // comes from its sync row, and when several rows match the last one wins.
                        // With no deploy id the template is blanked, so nothing is shown.
                        string lsExpandable = loDataRow["sDefaultValue"].ToString();
                        string lsExpandDeployId = "";
                        foreach (DataRow loVal in customFieldGetDataTable(lcDB.ConnectionString, "select * from obk_syncorders where order_id=@p0", lsOrderId).Rows)
                        {
                            lsExpandDeployId = loVal["deploy_id"].ToString();
                        }
                        if (lsExpandDeployId == "")
                        {
                            lsExpandable = "";
                        }
                        // Joins software, manufacturer, package, release and deploy data for that
                        // deploy id, giving the values that fill the template tokens.
                        DataTable loExpandSoftware = customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM pe_Software JOIN pe_Manufacturer on pe_Software.manufacturerid=pe_Manufacturer.manufacturerid Join pe_Package on pe_Package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_Deployxml on pe_deployxml.releaseid=pe_Release.releaseid where deployid=@p0 order by manufacturertitle asc, product asc", lsExpandDeployId);

                        string lsLogSql = "SELECT * ";
                        lsLogSql += "from obk_Log ";
                        lsLogSql = lsLogSql + "where order_id=@p0 ";
                        lsLogSql += "order by dDate ASC";
                        DataTable loLog = customFieldGetDataTable(lcDB.ConnectionString, lsLogSql, lsOrderId);
                        writeToLogFile(lsLogSql, ClueLogLevel._2_INFO);

                        string lsStatusDate = "";
                        // The log rows are read in ascending date order, so the last row ending in
                        // ":[orderstatus8]" wins. Its date, formatted as an eight-digit
                        // year-month-day string, fills the %StatusDate8yyyyMMdd% token. With no
                        // such entry the token becomes empty.
                        foreach (DataRow loLogRow in loLog.Rows)
                        {
                            if (loLogRow["sText"].ToString().EndsWith(":[orderstatus8]"))
                            {
                                lsStatusDate = Convert.ToDateTime(loLogRow["dDate"]).ToString("yyyyMMdd");
                            }
                        }
                        // Replace changes every occurrence at once, so the first software row
                        // consumes all the tokens. Later rows find none left and change nothing.
                        foreach (DataRow loSoftwareRow in loExpandSoftware.Rows)
                        {
                            lsExpandable = lsExpandable.Replace("%Manufacturer%", loSoftwareRow["ManufacturerTitle"].ToString());
                            lsExpandable = lsExpandable.Replace("%Product%", loSoftwareRow["Product"].ToString());
                            lsExpandable = lsExpandable.Replace("%Version%", loSoftwareRow["Version"].ToString());
                            lsExpandable = lsExpandable.Replace("%ReleaseName%", clsString.GetCalculatedVersion(loSoftwareRow["ReleaseName"].ToString()));
                            lsExpandable = lsExpandable.Replace("%StatusDate8yyyyMMdd%", lsStatusDate);
                        }
                        lsbResult.AppendLine("<td>" + loDataRow["sName"].ToString() + "</td><td>" + lsExpandable);
                        break;

                    case "listview":
                    case "exlistview":
                        // Only a listview option ending in '*' switches on the star layout: a
                        // half-width select plus a free-text input. For exlistview the flag stays
                        // false.
                        bool lbAsterixExists = false;
                        if (loDataRow["stype"].ToString() == "listview")
                        {
                            foreach (string lsAnswerOption in loDataRow["sPattern"].ToString().Split(Convert.ToChar("|")))
                            {
                                if (lsAnswerOption.EndsWith("*"))
                                {
                                    lbAsterixExists = true;
                                }
                            }
                        }
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top !important;'>" + loDataRow["sName"].ToString() + "</td>");
                        lsbResult.AppendLine("<td style='width: 65%;'>");
                        if (lbReadOnly)
                        {
                                // The stored value is matched in order: an exact match; then the
                                // default value when the stored value is empty; then each
                                // ':'-separated item of the stored value. Example: stored "b:c"
                                // with pattern "a:A|b:B|c:C" matches b through the split, prints
                                // "B", and stops before c.
                                bool answerFound = false;
                            if (loDataRow["stype"].ToString() != "exlistview")//must be listview
                            {
                                foreach (string lsAnswerOption in loDataRow["sPattern"].ToString().Split(Convert.ToChar("|")))
                                {
                                    string lsAnswerValue = lsAnswerOption;
                                    string lsAnswerText = lsAnswerOption;
                                    if (lsAnswerOption.Contains(":"))
                                    {
                                        lsAnswerValue = lsAnswerOption.Split(Convert.ToChar(":"))[0];
                                        lsAnswerText = lsAnswerOption.Split(Convert.ToChar(":"))[1];
                                        try
                                        {
                                            string lsAnswerImage = lsAnswerOption.Split(Convert.ToChar(":"))[2];
                                        }
                                        catch { }
                                    }
                                    string lsSelected = " ";
                                    if (answerFound == false)
                                    {
                                        if (lsAnswerValue == loDataRow["sValue"].ToString())
                                        {
                                            lsSelected = " selected ";
                                            answerFound = true;
                                        }
                                        if(loDataRow["sValue"].ToString() == "" && lsAnswerValue == loDataRow["sDefaultValue"].ToString())
                                        {
                                            lsSelected = " selected ";
                                            answerFound = true;
                                        }
                                        if (answerFound == false)
                                        {
                                            foreach (string lsValueItem in loDataRow["sValue"].ToString().Split(Convert.ToChar(":")))
                                            {
                                                if (lsValueItem != "" && lsAnswerValue == lsValueItem)
                                                {
                                                    lsSelected = " selected ";
                                                    answerFound = true;
                                                }
                                            }
                                        }
                                    }
                                    if (lsSelected == " selected ")
                                    {
                                        lsbResult.AppendLine(lsAnswerText); 
                                    }
                                }
                           }

                        }
                        else
                        {
                            // The editable branch picks the select's opening tag from the
                            // customfield id (status, then language) or the star flag, and falls
                            // back to the standard select. All of them share the option-writing
                            // code below.
                            if(loDataRow["customfield_id"].ToString().ToString() == "status")
                            {
                                // The width column is a percentage. The fragment \" + this.value +
                                // \" ends the JS string literal, so the selected value is inserted
                                // as statusid when the change fires.
                                lsbResult.AppendLine("<select class='chosen' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(loDataRow["width"]).ToString() + "%;' onchange='orderstatus_onchange(this,event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"statusid\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' >");
                            }
                            else if(loDataRow["customfield_id"].ToString() == "language")
                            {
                                string lsClassName = "chosen";
                                try
                                {
                                    if (loDataRow["iRequired"].ToString() == "1")
                                    {
                                        lsClassName += " neededFields";
                                    }
                                }
                                catch(Exception badthing) 
                                {
                                    writeToLogFile("customfieldgetline: error " + badthing.Message, ClueLogLevel._2_INFO);                                
                                }

                                // The thisislanguage attribute marks this select. The placeholder
                                // text comes from the translation table for the current language.
                                lsbResult.AppendLine("<select class='" + lsClassName + "' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(loDataRow["width"]).ToString() + "%;' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' thisislanguage='' >");
                            }
                            else if(lbAsterixExists)
                            {
                                // The star variants halve the width. Example: width 60 gives a 30%
                                // select, and the matching text input is sized further below.
                                if(lsTestId != "" || (lsSource != "order" && lsSource != "guideline"))
                                {
                                    lsbResult.AppendLine("<select class='chosen' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(Convert.ToInt32(loDataRow["width"]) / 2).ToString() + "%;' onchange='testfieldvaluechangestar(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"testid\\\":\\\"" + lsTestId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' >");
                                }
                                else if(lsSource == "guideline")
                                {
                                    lsbResult.AppendLine("<select class='chosen' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(Convert.ToInt32(loDataRow["width"]) / 2).ToString() + "%;' onchange='guidelinefieldvaluechangestar(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"name\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' >");
                                }
                                else
                                {
                                    lsbResult.AppendLine("<select class='chosen' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(Convert.ToInt32(loDataRow["width"]) / 2).ToString() + "%;' onchange='documentationfieldvaluechangestar(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' >");
                                }
                            }
                            else
                            {
                                string lsClassName = "chosen";
                                try
                                {
                                    if (loDataRow["iRequired"].ToString() == "1")
                                    {
                                        lsClassName += " neededFields";
                                    }
                                }
                                catch(Exception badthing) 
                                {
                                    writeToLogFile("customfieldgetline: error " + badthing.Message, ClueLogLevel._2_INFO);                                
                                }

                                if(lsTestId != "" || (lsSource != "order" && lsSource != "guideline"))
                                {
                                    lsbResult.AppendLine("<select class='" + lsClassName + "' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(loDataRow["width"]).ToString() + "%;' onchange='testfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"testid\\\":\\\"" + lsTestId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' >");
                                }
                                else if(lsSource == "guideline")
                                {
                                    // Guideline settings use their own handler, which is sent the
                                    // row id as name and the live value, and sends no customfield
                                    // id.
                                    string lsOnChangeFunction = " onchange='guidelinesettings_onchange(event, \"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\",\\\"name\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"value\\\":\\\"\" + this.value + \"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ";
                                    lsbResult.AppendLine("<select class='" + lsClassName + "' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(loDataRow["width"]).ToString() + "%;' " + lsOnChangeFunction + " data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' >");
                                }
                                else
                                {
                                    lsbResult.AppendLine("<select class='" + lsClassName + "' id='" + loDataRow["customfield_id"].ToString() + "' style='width: " + Convert.ToInt32(loDataRow["width"]).ToString() + "%;' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' data-placeholder='" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref loItemTable) + "' >");
                                }
                            }
                            // Set by the first option whose value matches the stored value, so at
                            // most one option is selected by value. It later decides whether the
                            // star text input is visible.
                            bool lbOptionAdded = false;
                            // For exlistview the pattern is SQL text run through
                            // lcDB.GetDataTable. Column 0 is the option value, 1 the text and an
                            // optional 2 the image. A blank first option comes first.
                            if (loDataRow["stype"].ToString() == "exlistview")
                            {
                                lsbResult.AppendLine("<option value='' ></option>");
                                writeToLogFile("exlistview: " + loDataRow["sPattern"].ToString(), ClueLogLevel._2_INFO);
                                DataTable larAnswerOptions = lcDB.GetDataTable(loDataRow["sPattern"].ToString(), true);
                                foreach (DataRow lcAnswerOption in larAnswerOptions.Rows)
                                {
                                    string lsAnswerValue = lcAnswerOption[0].ToString();
                                    string lsAnswerText = lcAnswerOption[1].ToString();
                                    string lsAnswerImage = "";
                                    try
                                    {
                                        lsAnswerImage = lcAnswerOption[2].ToString();
                                    }
                                    catch { }

                                    string lsImage = "";
                                    if (lsAnswerImage != "")
                                    {
                                        lsImage = " img='" + lsApplicationPath + "/content/images/" + lsAnswerImage + "'";
                                    }
                                    string lsSelected = " ";
                                    if (lbOptionAdded == false && lsAnswerValue == loDataRow["sValue"].ToString())
                                    {
                                        lsSelected = " selected ";
                                        lbOptionAdded = true;
                                    }


                                    lsbResult.AppendLine("<option value='" + lsAnswerValue + "' " + lsSelected + ">" + lsAnswerText + "</option>");
                                }
                            }
                            else
                            {
                                writeToLogFile("optional answer",ClueLogLevel._2_INFO);
                                // Every listview except the language field starts with an empty
                                // option. The language field also drops empty-valued entries when
                                // its pattern has fewer than 5 parts. Example: "de|en||fr" has 4
                                // parts, so the empty entry is skipped.
                                bool lbSkipBlank = false;
                                if(loDataRow["customfield_id"].ToString() == "language")
                                {
                                    if(loDataRow["sPattern"].ToString().Split(Convert.ToChar("|")).Length < 5)
                                    {
                                        lbSkipBlank = true;
                                    }
                                }
                                else
                                {
                                    lsbResult.AppendLine("<option value='' ></option>");
                                }

                                // Options are staged in a table so that a default can be chosen
                                // after all entries are known, and trailing '*' markers can be
                                // stripped before output.
                                System.Data.DataTable dt = new System.Data.DataTable();
                                dt.Columns.Add("name", typeof(string));
                                dt.Columns.Add("value", typeof(string));
                                dt.Columns.Add("image", typeof(string));
                                dt.Columns.Add("selected", typeof(string));
                                foreach (string lsAnswerOption in loDataRow["sPattern"].ToString().Split(Convert.ToChar("|")))
                                {
                                    string lsAnswerValue = lsAnswerOption;
                                    string lsAnswerText = lsAnswerOption;
                                    string lsAnswerImage = "";
                                    if (lsAnswerOption.Contains(":"))
                                    {
                                        lsAnswerValue = lsAnswerOption.Split(Convert.ToChar(":"))[0];
                                        lsAnswerText = lsAnswerOption.Split(Convert.ToChar(":"))[1];
                                        try
                                        {
                                            lsAnswerImage = lsAnswerOption.Split(Convert.ToChar(":"))[2];
                                        }
                                        catch { }
                                    }
                                    // Selection tries an exact match with the stored value first,
                                    // then each non-empty ':'-separated item. Example: stored
                                    // "x:b" selects option b when no option equals "x:b".
                                    string lsSelected = " ";
                                    if (lbOptionAdded == false)
                                    {
                                        if (lsAnswerValue == loDataRow["sValue"].ToString())
                                        {
                                            lsSelected = " selected ";
                                            lbOptionAdded = true;
                                        }

                                        if (lbOptionAdded == false)
                                        {
                                            foreach (string lsValueItem in loDataRow["sValue"].ToString().Split(Convert.ToChar(":")))
                                            {
                                                if (lsValueItem != "" && lsAnswerValue == lsValueItem)
                                                {
                                                    lsSelected = " selected ";
                                                    lbOptionAdded = true;
                                                }
                                            }
                                        }
                                    }

                                    DataRow dr = dt.NewRow();
                                    dr["name"] = lsAnswerText;
                                    dr["value"] = lsAnswerValue;
                                    dr["image"] = lsAnswerImage;
                                    dr["selected"] = false;
                                    if (lsSelected == " selected ")
                                    {
                                        dr["selected"] = true;
                                    }
                                    // An empty-valued entry is added unless the language skip rule
                                    // above applies.
                                    if(lsAnswerValue != "" || lbSkipBlank == false) { 
                                        dt.Rows.Add(dr);
                                    }

                                }

                                writeToLogFile("look for selected", ClueLogLevel._2_INFO);
                                // When nothing matched, every option whose name ends in '*' is
                                // selected and loses the star. Example: "a:Alpha|b:Beta*" with an
                                // empty value renders Beta selected. lbOptionAdded stays false in
                                // that case, so the star input below is still shown.
                                if (dt.Select("selected=true").Length == 0)
                                {
                                    writeToLogFile("look for selected", ClueLogLevel._2_INFO);
                                    foreach (DataRow dr in dt.Rows)
                                    {
                                        if (dr["name"].ToString().EndsWith("*"))
                                        {
                                            dr["name"] = dr["name"].ToString().Substring(0, dr["name"].ToString().Length - 1);
                                            dr["selected"] = true;
                                        }
                                    }
                                }
                                // Strips any remaining trailing '*' so the marker never reaches
                                // the page, including when a value match already took the
                                // selection.
                                foreach (DataRow dr in dt.Rows)
                                {
                                    if (dr["name"].ToString().EndsWith("*"))
                                    {
                                        dr["name"] = dr["name"].ToString().Substring(0, dr["name"].ToString().Length - 1);
                                    }
                                }

                                foreach (DataRow dr in dt.Rows)
                                {
                                    string lsSelected = " ";
                                    if (dr["selected"].ToString().ToLower() == "true")
                                    {
                                        lsSelected = " selected ";
                                    }


                                    if (loDataRow["customfield_id"].ToString().ToString() == "status")
                                    {
                                        string lsBackColor = "#ffffff";
                                        // Status options carry a color attribute from the shared
                                        // order-status color helper. The "#ffffff" start value is
                                        // replaced right away.
                                        lsBackColor = clsString.GetColorForOrderStatus(dr["value"].ToString());

                                        lsbResult.AppendLine("<option color='" + lsBackColor + "' value='" + dr["value"].ToString() + "' " + lsSelected + ">" + dr["name"].ToString() + "</option>");
                                    }
                                    else
                                    {
                                        string lsImage = "";
                                        if (dr["image"].ToString() != "")
                                        {
                                            // Non-status options with an image get an img src
                                            // attribute under the application's content images
                                            // folder.
                                            lsImage = " img src='" + lsApplicationPath + "/content/images/" + dr["image"].ToString() + "' ";
                                        }
                                        lsbResult.AppendLine("<option " + lsImage + " value='" + dr["value"].ToString() + "' " + lsSelected + ">" + dr["name"].ToString() + "</option>");
                                    }
                                }
                                lsbResult.AppendLine("</select>");

                                // The raw stored value is written into an HTML comment after the
                                // select.
                                lsbResult.AppendLine("<!-- " + loDataRow["sValue"].ToString().ToString() + " -->");

                                // The star text input is hidden with display:none when an option
                                // matched by value, and shown otherwise. Its width is 84 -
                                // (width/2 - 15) percent. Example: width 60 gives 84 - (30 - 15) =
                                // 69%.
                                if (lbAsterixExists)
                                {
                                    string lsStar = "none";
                                    if(!lbOptionAdded)
                                    {
                                        lsStar = "";
                                    }
                                    
                                    if (lsSource == "guideline")
                                    {
                                        // The guideline variant uses the row id plus "_star" as
                                        // its id and carries the guideline id for its own key
                                        // handler.
                                        lsbResult.AppendLine("<input class='choseninput' id='" + loDataRow["id"].ToString() + "_star' style='width: " + (84 - ((Convert.ToInt32(Convert.ToInt32(loDataRow["width"]) / 2) - 15))).ToString() + "%; display: " + lsStar + "' timedEvent='keyup|paste, inputKeyFunctionGuideline, 1000' clientid='" + lsClientId + "' guidelineid='" + lsOrderId + "' fieldtype='" + loDataRow["stype"].ToString() + "' name='value' value='" + loDataRow["svalue"].ToString() + "' />");
                                    }
                                    else
                                    {
                                        lsbResult.AppendLine("<input class='choseninput' id='" + loDataRow["customfield_id"].ToString() + "_star' style='width: " + (84 - ((Convert.ToInt32(Convert.ToInt32(loDataRow["width"]) / 2) - 15))).ToString() + "%; display: " + lsStar + "' timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' name='value' value='" + loDataRow["svalue"].ToString() + "' />");
                                    }
                                }
 
                            }
                        }

                        // For the status field the current computed status id is written after the
                        // control, whether the control is read-only text or a select.
                        if (loDataRow["customfield_id"].ToString().ToLower() == "status")
                        {
                            DataTable dtClientsMeta = customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM obk_Clients_Meta where [client_id]=@p0", lsClientId);
                            DataTable loTraces = customFieldGetDataTable(lcDB.ConnectionString, "SELECT *, [sManufacturer] [shelper_manufacturer], [sProductName] [shelper_product] FROM obk_SyncOrders where obk_SyncOrders.sProductName NOT LIKE '% Driver' AND client_id=@p0", lsClientId);
                            DataTable loTickets = lcDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where Convert(nvarchar(36),deploy_id)=tic_ticket.TargetValue) [order_id] from tic_ticket where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or CategoryType='other' or categorytype='deployment' ", true);
                            documentationGetDataStatus(lsClientId, false, lsLanguage, lcDB.ConnectionString,lsMapPath);

                            DataTable loStatuses = documentationGetDataStatus(lsClientId, true, lsLanguage, lcDB.ConnectionString,lsMapPath); 
                            // Combines the client's meta rows, its non-driver sync orders, tickets
                            // in the listed categories and the visible statuses to work out the
                            // order's current status guid.
                            string lsStatus = GetActualOrderStatusGuid(lsOrderId, ref loTraces, ref loTickets, ref loStatuses, ref dtClientsMeta);
                            writeToLogFile("customfieldgetline getactualorderstatus is " + lsStatus.ToString(), ClueLogLevel._2_INFO);
                            
                            lsbResult.AppendLine("&nbsp;" + lsStatus);
                        }
                        break;

                    case "architec":
                        // Architecture only knows two fixed ids, which the code labels x86 and
                        // x64. Any other stored value prints an empty cell in read-only mode.
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            string lsArchitectureValue = "";
                            if (loDataRow["sValue"].ToString() == "6a737b5b-fc2f-4fed-bb87-26be4084a557")
                            {
                                lsArchitectureValue = "x86";
                            }
                            if (loDataRow["sValue"].ToString() == "a5986a27-98ae-4be0-a1d2-329a6c193bd9")
                            {
                                lsArchitectureValue = "x64";
                            }
                            lsbResult.AppendLine("<td>" + lsArchitectureValue + "</td>");
                        }
                        else
                        {
                            string lsArchitecture = "chosen";
                            try
                            {
                                if (loDataRow["iRequired"].ToString() == "1")
                                {
                                    lsArchitecture += " neededFields";
                                }
                            }
                            catch { }
                            // The select has the fixed id "architecture" and customfield key, and
                            // each of the two options is marked selected only when the stored
                            // value equals its id.
                            lsbResult.AppendLine("<td><select class='" + lsArchitecture + "' id='architecture' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"architecture\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");
                            if (loDataRow["sValue"].ToString() == "6a737b5b-fc2f-4fed-bb87-26be4084a557")
                            {
                                lsbResult.AppendLine("<option img='/fragments2/content/images/archx86.svg' selected value='6a737b5b-fc2f-4fed-bb87-26be4084a557'>x86</option>");
                            }
                            else 
                            { 
                                lsbResult.AppendLine("<option img='/fragments2/content/images/archx86.svg' value='6a737b5b-fc2f-4fed-bb87-26be4084a557'>x86</option>");
                            }
                            if (loDataRow["sValue"].ToString() == "a5986a27-98ae-4be0-a1d2-329a6c193bd9")
                            {
                                lsbResult.AppendLine("<option img='/fragments2/content/images/archx64.svg' selected value='a5986a27-98ae-4be0-a1d2-329a6c193bd9'>x64</option>");
                            }
                            else
                            {
                                lsbResult.AppendLine("<option img='/fragments2/content/images/archx64.svg' value='a5986a27-98ae-4be0-a1d2-329a6c193bd9'>x64</option>");
                            }
                            lsbResult.AppendLine("</select></td>");
                        } 
                        break;

                    case "language":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        // The read-only form looks up the display name of the stored language id.
                        // With no match the cell is empty.
                        if (lbReadOnly)
                        {
                            string lsLanguageString = "";
                            foreach (DataRow lcUserLine in lcDB.GetDataTable("SELECT * from ele_CodeLanguage order by sLanguage ASC", true).Rows)
                            {
                                if (loDataRow["sValue"].ToString() == lcUserLine["language_id"].ToString())
                                {
                                    lsLanguageString = lcUserLine["sLanguage"].ToString();
                                }
                            }
                            lsbResult.AppendLine("<td>" + lsLanguageString + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><select class='chosen' id='language' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"language\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");
                            string lsOrderLanguages = "";
                            // The client's orderlanguages setting limits the options. When several
                            // rows exist the last one wins, and an empty setting allows every
                            // language.
                            foreach (DataRow lcUserLine in customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM cus_General WHERE sName = 'orderlanguages' and client_id=@p0", lsClientId).Rows)
                            {
                                lsOrderLanguages = lcUserLine["sValue"].ToString();
                            }

                            foreach (DataRow lcUserLine in lcDB.GetDataTable("SELECT * from ele_CodeLanguage order by sLanguage ASC", true).Rows)
                            {
                                bool lbAddItem = true;
                                // The allow-list check is a substring test on the setting's text.
                                // Example: a setting containing "en;de" admits the ids en and de.
                                if (lsOrderLanguages != "")
                                {
                                    lbAddItem = false;
                                    if (lsOrderLanguages.Contains(lcUserLine["language_id"].ToString()))
                                    {
                                        lbAddItem = true;
                                    }
                                }

                                if (lbAddItem)
                                {
                                    // Each option carries an img attribute pointing at the flag
                                    // image for its language id.
                                    string lsLanguageString = "/fragments2/content/images/lng" + lcUserLine["language_id"].ToString() + ".svg";
                                    string lsSelected = "";
                                    if (loDataRow["sValue"].ToString() == lcUserLine["language_id"].ToString())
                                    {
                                        lsSelected = " selected ";
                                    } 
                                    lsbResult.AppendLine("<option img='" + lsLanguageString + "' value='" + lcUserLine["language_id"].ToString() + "' " + lsSelected + "'>" + lcUserLine["sLanguage"].ToString() + "</option>");
                                }
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "status":
                        // The status case always computes the actual status from the same four
                        // sources as above before it decides on text or select.
                        DataTable larDataStatus = documentationGetDataStatus(lsClientId, true, lsLanguage, lcDB.ConnectionString, lsMapPath);
                        DataTable loTraces2 = customFieldGetDataTable(lcDB.ConnectionString, "SELECT *, [sManufacturer] [shelper_manufacturer], [sProductName] [shelper_product] FROM obk_SyncOrders where obk_SyncOrders.sProductName NOT LIKE '% Driver' AND client_id=@p0", lsClientId);
                        DataTable loTickets2 = lcDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where Convert(nvarchar(36),deploy_id)=tic_ticket.TargetValue) [order_id] from tic_ticket where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or CategoryType='other' or categorytype='deployment' ", true);
                        DataTable dtClientsMeta2 = customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM obk_Clients_Meta where [client_id]=@p0", lsClientId);
                        string actualOrderStatus2 = GetActualOrderStatusGuid(lsOrderId, ref loTraces2, ref loTickets2, ref larDataStatus, ref dtClientsMeta2);

                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            string lsStatusString = "";
                            // Only statuses that are not hidden are considered, ordered by
                            // iRealOrder. The read-only cell shows the helper label of the status
                            // whose id equals the computed one.
                            foreach (DataRow lcUserLine in larDataStatus.Select("ishidden=false","iRealOrder asc"))
                            {
                                if (lcUserLine["orderstatus_id"].ToString() == actualOrderStatus2)
                                {
                                    lsStatusString = lcUserLine["shelper_status"].ToString();
                                }
                            }
                            lsbResult.AppendLine("<td>" + lsStatusString + "</td>");
                        }
                        else
                        {
                            // The myvalue attribute carries the computed status id, which may
                            // differ from the field's stored value.
                            lsbResult.AppendLine("<td><select class='chosen' id='status' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"status\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%' myvalue='" + actualOrderStatus2 + "'><option value=''></option>");

                            foreach (DataRow lcUserLine in larDataStatus.Select("ishidden=false","iRealOrder asc"))
                            {
                                string lsSelected = "";
                                if (lcUserLine["orderstatus_id"].ToString() == actualOrderStatus2)
                                {
                                    lsSelected = " selected ";
                                }
                                lsbResult.AppendLine("<option color='" + lcUserLine["color"].ToString() + "' value='" + lcUserLine["orderstatus_id"].ToString() + "' " + lsSelected + "'>" + lcUserLine["shelper_status"].ToString() + "</option>");
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "assignee":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><select class='chosen' id='assignee' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"assignee\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");

                            // Assignee values arrive with a three-character prefix that
                            // Substring(3) removes both for matching and for the option value. A
                            // value shorter than three characters throws, and the catch skips that
                            // option.
                            foreach (DataRow lcUserLine in lcReport.GetTicketAssignees(lsClientId, lcDB.ConnectionString).Rows)
                            {
                                try
                                {
                                    string lsSelected = "";
                                    if (lsValue == lcUserLine["value"].ToString().Substring(3))
                                    {
                                        lsSelected = " selected ";
                                    }
                                    lsbResult.AppendLine("<option value='" + lcUserLine["value"].ToString().Substring(3) + "' " + lsSelected + "'>" + lcUserLine["text"].ToString() + "</option>");
                                }
                                catch { }
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "ownertic":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");

                        //get ticket owner
                        string lsServiceOwner = "";
                        writeToLogFile("ownertic: select *, (select top(1) svalue from tic_TicketMeta where tic_TicketMeta.ticketId=tic_ticket.id and tic_TicketMeta.sName='comment') [comment] from tic_ticket where TargetValue=(select top(1) Convert(nvarchar(36),deploy_id) from pe_robottest where test_id='" + lsOrderId + "') ", ClueLogLevel._2_INFO);
                        // The owner is read from tickets whose target is the deploy id of the
                        // robot test matching this id, filtered by the source as category. When
                        // several rows match, the last one wins.
                        foreach (DataRow lcAssigneeLine in customFieldGetDataTable(lcDB.ConnectionString, "select *, (select top(1) svalue from tic_TicketMeta where tic_TicketMeta.ticketId=tic_ticket.id and tic_TicketMeta.sName='comment') [comment] from tic_ticket where TargetValue=(select top(1) Convert(nvarchar(36),deploy_id) from pe_robottest where test_id=@p0 and categorytype=@p1) ", lsOrderId, lsSource).Rows)
                        {
                            lsServiceOwner = lcAssigneeLine["ownerlogin"].ToString();
                        }


                        if(lsServiceOwner == "")
                        {
                            // If that finds nothing, tickets linked through a uattestid meta entry
                            // equal to the test id are searched, and the last owner found wins.
                            foreach (DataRow larTickets in customFieldGetDataTable(lcDB.ConnectionString, "select * from tic_ticketmeta where sname='uattestid' and svalue=@p0", lsTestId).Rows)
                            {
                                string lsTicketId = larTickets["ticketid"].ToString();
                                foreach (DataRow lcAssigneeLine in customFieldGetDataTable(lcDB.ConnectionString, "select * from tic_ticket where id=@p0", lsTicketId).Rows)
                                {
                                    lsServiceOwner = lcAssigneeLine["ownerlogin"].ToString();
                                }
                            }
                        }
                        writeToLogFile("ownertic: " + lsServiceOwner, ClueLogLevel._2_INFO);

                        // Both branches print the owner as plain text, so this field is
                        // display-only whatever the read-only state.
                        if(lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsServiceOwner + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td>" + lsServiceOwner + "</td>");
                        }
                        break;


                    case "comment":
                        // The comment text comes from the pattern, inside a span whose id is
                        // "comment" plus the field id.
                        lsbResult.AppendLine("<td>" + loDataRow["sName"].ToString() + "</td><td><span id='comment" + lsCustomFieldId + "'>" + loDataRow["sPattern"].ToString() + "</span>");
                        break;

                    case "ticketco":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        string lsTicketComment = "";

                        //get ticket comment
                        string lsSql = "select *, (select top(1) svalue from tic_TicketMeta where tic_TicketMeta.ticketId=tic_ticket.id and tic_TicketMeta.sName='comment') [comment] from tic_ticket where TargetValue=(select top(1) Convert(nvarchar(36),deploy_id) from pe_robottest where test_id=@p0 and categorytype=@p1) ";

                        writeToLogFile("ticketco", ClueLogLevel._2_INFO);
                        writeToLogFile("ticketco source " + lsSource, ClueLogLevel._2_INFO);
                        writeToLogFile("ticketco orderid " + lsOrderId, ClueLogLevel._2_INFO);
                        writeToLogFile("ticketco testid "  + lsTestId, ClueLogLevel._2_INFO);
                        writeToLogFile(lsSql, ClueLogLevel._2_INFO);

                        // Uses the same ticket lookup as the owner case but reads the comment
                        // column, which a subquery fills from the ticket's first comment meta
                        // entry.
                        foreach (DataRow lcAssigneeLine in customFieldGetDataTable(lcDB.ConnectionString, lsSql, lsOrderId, lsSource).Rows)
                        {
                            lsTicketComment = lcAssigneeLine["comment"].ToString();
                        }



                        if (lsTicketComment == "")
                        {
                            // The fallback goes through uattestid meta entries, reading each
                            // linked ticket's comment meta value. The last one found wins.
                            foreach (DataRow larTickets in customFieldGetDataTable(lcDB.ConnectionString, "select * from tic_ticketmeta where sname='uattestid' and svalue=@p0", lsTestId).Rows)
                            {
                                string lsTicketId = larTickets["ticketid"].ToString();
                                foreach (DataRow lcAssigneeLine in customFieldGetDataTable(lcDB.ConnectionString, "select * from tic_ticketmeta where ticketid=@p0 and sname='comment'", lsTicketId).Rows)
                                {
                                    lsTicketComment = lcAssigneeLine["svalue"].ToString();
                                }
                            }
                        }
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsTicketComment + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td>" + lsTicketComment + "</td>");
                        }
                        break;

                    case "ownerpho":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            // The editable phone field is a fixed text input with id ownerpho,
                            // always marked required with neededFields.
                            lsbResult.AppendLine("<td><input timedevent=\"keyup|paste, inputKeyFunction, 1000\" clientid=\"" + lsClientId + "\" fieldtype=\"text\" id=\"ownerpho\" value=\"" + lsValue + "\" class=\"choseninput neededFields\" style=\"width: 100%;\" placeholder=\"\"></td>");
                        }
                        break;

                    case "counter":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            // An empty counter shows a Generate button that calls
                            // generatecounterforform. Once a value exists it prints as text even
                            // in edit mode.
                            if(lsValue == "")
                            {
                                lsbResult.AppendLine("<td><div class='divButtonLong' onclick='generatecounterforform(event)' id='" + loDataRow["customfield_id"].ToString() + "'>Generate</div><div id='counterforformcontent'></div></td>");
                            }
                            else
                            {
                                lsbResult.AppendLine("<td>" + lsValue + "</td>");
                            }
                        } 
                        break;

                    case "charged":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        // The charged value is printed without an input in every mode.
                        lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        break;

                    case "internid":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            // "x" stays as the placeholder when the client has no pattern starting
                            // with '0'. The break at the end of the loop means only the first
                            // pattern row is used.
                            string lsTempExampleShopInternalId = "x";
                            foreach (DataRow loRow in customFieldGetDataTable(lcDB.ConnectionString, "select * from obk_GuidelineMeta join obk_Guideline on obk_Guideline.Id=obk_GuidelineMeta.GuidelineId where name='shopinternalidpattern'  and ClientId=@p0 and value like '0%'", lsClientId).Rows)
                            {
                                long iHighestNumber = 0;
                                lsTempExampleShopInternalId = loRow["value"].ToString();
 

                                writeToLogFile("select * FROM obk_CustomFieldContent join obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000009500' and client_id='" + lsClientId + "'", ClueLogLevel._2_INFO);
                                // Scans every stored value of one fixed customfield id across the
                                // client's orders to find the highest number so far.
                                System.Data.DataTable loHighestNumber = customFieldGetDataTable(lcDB.ConnectionString, "select * FROM obk_CustomFieldContent join obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000009500' and client_id=@p0", lsClientId);
                                writeToLogFile("subtable has " + loHighestNumber.Rows.Count, ClueLogLevel._2_INFO);
                                foreach (DataRow loRow2 in loHighestNumber.Rows)
                                {
                                    string lsValue2 = "";
                                    long val = 0;
                                    try
                                    {
                                        lsValue2 = loRow2["svalue"].ToString();
                                    }
                                    catch (Exception bad)
                                    {
                                        writeToLogFile("er " + bad.Message, ClueLogLevel._2_INFO);
                                    }
                                    // A value that is not a valid Int64 is logged and counts as 0,
                                    // so it never raises the maximum.
                                    try
                                    {
                                        if(lsValue2 != "") { 
                                            val = Convert.ToInt64(lsValue2);
                                        }
                                    }catch(Exception bad)
                                    {
                                        writeToLogFile("ex " + bad.Message, ClueLogLevel._2_INFO);
                                    }
                                    try
                                    {
                                        if (val > iHighestNumber)
                                        {
                                            iHighestNumber = val;
                                            writeToLogFile("found " + lsValue2, ClueLogLevel._2_INFO);
                                        }
                                    }
                                    catch { }
                                }
                                // The next suggested id is one above the maximum. With no numeric
                                // values this gives 1.
                                iHighestNumber = iHighestNumber + 1;
                                try { 
                                    lsTempExampleShopInternalId = Convert.ToString(iHighestNumber);
                                } catch { }
                                try
                                {
                                    // The pattern is used as a .NET custom numeric format.
                                    // Example: pattern "00000" with highest 12 gives "00013". If
                                    // formatting fails, the unformatted number stays.
                                    long number = Convert.ToInt64(lsTempExampleShopInternalId);
                                    lsTempExampleShopInternalId = number.ToString(loRow["value"].ToString()); 
                                } catch{}
                                break;
                            }
                            string lsRegex = "^-?\\d+$";
                            if(lsRegex != "")
                            {
                                lsRegex = " regex='" + lsRegex.Replace(@"\\", @"\") + "' ";
                            }
                            lsRegex = "";//devloper has disabled regex because she might need other characters.
                            // The suggested id appears only as the placeholder, so the input stays
                            // empty until the user types or keeps a stored value.
                            lsbResult.AppendLine("<td><input timedevent=\"keyup|paste, inputKeyFunction, 1000\" clientid=\"" + lsClientId + "\" fieldtype=\"text\" id=\"internalid\" value=\"" + lsValue + "\" class=\"choseninput\" style=\"width: 100%;\" " + lsRegex + " placeholder=\"" + lsTempExampleShopInternalId + "\"></td>");
                        }
                        break;

                    case "manufact":
                        // The label cell carries a readonly attribute with the bool's text, True
                        // or False.
                        lsbResult.AppendLine("<td readonly='" + lbReadOnly + "' style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><input timedevent=\"keyup|paste, inputKeyFunction, 1000\" clientid=\"" + lsClientId + "\" fieldtype=\"text\" id=\"manufacturer\" value=\"" + lsValue + "\" class=\"choseninput neededFields\" style=\"width: 100%;\" placeholder=\"\"></td>");
                        } 
                        break;

                    case "product":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><input timedevent=\"keyup|paste, inputKeyFunction, 1000\" clientid=\"" + lsClientId + "\" fieldtype=\"text\" id=\"productname\" value=\"" + lsValue + "\" class=\"choseninput neededFields\" style=\"width: 100%;\" placeholder=\"\"></td>");
                        } 
                        break;

                    case "version":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><input timedevent=\"keyup|paste, inputKeyFunction, 1000\" clientid=\"" + lsClientId + "\" fieldtype=\"text\" id=\"version\" value=\"" + lsValue + "\" class=\"choseninput neededFields\" style=\"width: 100%;\" placeholder=\"\"></td>");
                        } 
                        break;

                    case "targetda":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");

                        // Target date follows the date case but hardcodes "targetda" as the
                        // customfield key and has no guideline variant.
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>"); 
                        }
                        else
                        {
                            string lsChangeFunction2 = " onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"targetda\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' ";
                            if (lsTestId != "" || (lsSource != "order" && lsSource != "guideline"))
                            {
                                lsChangeFunction2 = "  onchange='testfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"targetda\\\",\\\"testid\\\":\\\"" + lsTestId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' ";
                            }

                            lsbResult.AppendLine("<td><input " + lsChangeFunction2 + " id='" + loDataRow["customfield_id"].ToString() + "' class='choseninput' style='width: 140px;' name='value' value='" + loDataRow["svalue"].ToString() + "' type='date' ></td>");
                        }
                        break;

                    case "software":
                        // Productive library software for the client is listed alongside the
                        // client's sync orders that have a deploy id. The second set hides
                        // deployments already used elsewhere.
                        DataTable loSoftware = lcReport.GetTracesProductiveSoftware(lcDB.ConnectionString, lsClientId, "library", true);
                        DataTable loSoftwareTraces = customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM obk_syncorders where deploy_id IS NOT NULL and client_id=@p0", lsClientId);
                        writeToLogFile("softwaretable has: " + loSoftware.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        bool lbSoftwareAlreadyExists = false;
                        int iCountSoftware = 0;
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            foreach (DataRow loRow in loSoftware.Rows)
                            {
                                iCountSoftware = iCountSoftware + 1;
                                // The counter caps output at 9999 rows, because row 10000 and
                                // later fail the less-than test. A deployment is skipped when
                                // another order of this client already uses its deploy id.
                                if (iCountSoftware < 10000)
                                {
                                    //check if deploymentid is already on any of the traces
                                    if (loSoftwareTraces.Select("deploy_id='" + loRow["deployid"].ToString() + "' and order_id<>'" + lsOrderId + "'").Length == 0)
                                    {
                                        if (lsValue == loRow["deployid"].ToString())
                                        {
                                            // The read-only label removes ':', '|', '/' and
                                            // backslash from the software name. When no row
                                            // matches, an empty cell is written instead.
                                            lsbResult.AppendLine("<td>" + loRow["shelper_software"].ToString().Replace(":", "").Replace("|", "").Replace("/","").Replace(@"\","") + "</td>");
                                            lbSoftwareAlreadyExists = true;
                                        }

                                    }
                                }
                            }
                            if(lbSoftwareAlreadyExists == false)
                            {
                                lsbResult.AppendLine("<td></td>");
                            }
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><select class='chosen' id='software' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"software\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 100%'><option value=''></option>");

                            // The editable select uses the same cap and exclusion, so the current
                            // order's own deployment remains selectable.
                            foreach (DataRow loRow in loSoftware.Rows)
                            {
                                iCountSoftware = iCountSoftware + 1;
                                if (iCountSoftware < 10000)
                                {
                                    //check if deploymentid is already on any of the traces
                                    if (loSoftwareTraces.Select("deploy_id='" + loRow["deployid"].ToString() + "' and order_id<>'" + lsOrderId + "'").Length == 0)
                                    {
                                        string lsSelected = "";
                                        if (lsValue == loRow["deployid"].ToString())
                                        {
                                            lsSelected = " selected ";
                                        }

                                        lsbResult.AppendLine("<option value='" + loRow["deployid"].ToString() + "' " + lsSelected + "'>" + loRow["shelper_software"].ToString().Replace(":", "").Replace("|", "").Replace("/", "").Replace(@"\", "") + "</option>");
                                    }
                                }
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "lead":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        // The lead value is printed as stored, with no input.
                        lsbResult.AppendLine("<td>" + loDataRow["sValue"].ToString() + "</td>");
                        break;

                    case "link":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");

                        // Logs every column of the field row before the link is resolved.
                        foreach (DataColumn loCol in loDataRow.Table.Columns)
                        {
                            writeToLogFile("writing field [" + loCol.ColumnName + "]=" + loDataRow[loCol.ColumnName].ToString(), ClueLogLevel._2_INFO);
                        }

                        // The id of the customfield to read is taken from sDefaultValue, then
                        // sValue, then sPattern, whichever is first non-empty.
                        string lsSel = loDataRow["sDefaultValue"].ToString();
                        if (lsSel == "")
                        {
                            lsSel = loDataRow["sValue"].ToString();
                        }
                        if (lsSel == "")
                        {
                            lsSel = loDataRow["sPattern"].ToString();
                        }
                        writeToLogFile("mylsvaluex is " + lsSel, ClueLogLevel._2_INFO);
                        writeToLogFile("linkkkk orderid is " + lsOrderId, ClueLogLevel._2_INFO);
                        writeToLogFile("linkkkk dd is " + lsSource, ClueLogLevel._2_INFO);
                        string loA = "select * from tic_TicketMeta where svalue=@p0";

                        writeToLogFile("looking for order: " + loA, ClueLogLevel._2_INFO);
                        string ticketid = "";
                        // The chain runs from a ticket meta value equal to this order id, to that
                        // ticket's target value, to the sync order with that deploy id, giving an
                        // order id. When several rows match, the last one wins at each step.
                        foreach (DataRow loVal in customFieldGetDataTable(lcDB.ConnectionString, loA, lsOrderId).Rows)
                        {
                            ticketid = loVal["ticketid"].ToString();
                        }

                        writeToLogFile("found ticketid " + ticketid, ClueLogLevel._2_INFO);

                        string ticketaone = "";
                        try
                        {
                            foreach (DataRow loVal in customFieldGetDataTable(lcDB.ConnectionString, "select * from tic_ticket where id=@p0", ticketid).Rows)
                            {
                                ticketaone = loVal["targetvalue"].ToString();
                            }
                        }
                        catch { }

                        string lsDeployId = "";
                        try
                        {
                            foreach (DataRow loVal in customFieldGetDataTable(lcDB.ConnectionString, "select * from obk_SyncOrders where deploy_id=@p0", ticketaone).Rows)
                            {
                                lsDeployId = loVal["order_id"].ToString();
                            }
                        }
                        catch { }
                        // When the chain yields nothing, the current order's own sync row supplies
                        // the order id.
                        if (lsDeployId == "")
                        {
                            try
                            {
                                writeToLogFile("linkkkkkkk select * from obk_SyncOrders where order_id='" + lsOrderId + "'", ClueLogLevel._2_INFO);
                                foreach (DataRow loVal in customFieldGetDataTable(lcDB.ConnectionString, "select * from obk_SyncOrders where order_id=@p0", lsOrderId).Rows)
                                {
                                    lsDeployId = loVal["order_id"].ToString();
                                }
                            }
                            catch { }
                        }

                        writeToLogFile("order is " + lsDeployId, ClueLogLevel._2_INFO);

                        string lsQuery = "select * from obk_CustomFieldContent where customfield_id=@p0 and order_id=@p1";
                        writeToLogFile("linkkkk " + lsQuery, ClueLogLevel._2_INFO);

                        // Reads the linked customfield's stored value for the resolved order and
                        // prints the last matching row's value as text.
                        DataTable loTable = customFieldGetDataTable(lcDB.ConnectionString, lsQuery, lsSel, lsDeployId);

                        string loSel = "";
                        foreach (DataRow loRow in loTable.Rows)
                        {
                            loSel = loRow["sValue"].ToString();
                        }
                        lsbResult.AppendLine("<td>" + loSel + "</td>");
                        break;

                    case "multiline":
                    case "multilinex":
                    case "descren":
                    case "descres":
                    case "descrde":
                    case "descrfr":
                    case "descrit":
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top !important;'>" + loDataRow["sName"].ToString());
                        string lsTypeMulti = loDataRow["sType"].ToString();
                        // The five description types get a button under the label when editable.
                        // Its id is the type and its targetid is the lowercased customfield id, so
                        // the client can fill the matching textarea.
                        if (lsTypeMulti == "descren" || lsTypeMulti == "descrde" || lsTypeMulti == "descrfr" || lsTypeMulti == "descrit" || lsTypeMulti == "descres")
                        {
                            if(lbReadOnly == false) { 
                                lsbResult.AppendLine("<br /><div class='divButtonLong' onclick='librarygetdescriptionfromopenai(event)' id='" + loDataRow["sType"].ToString() + "' targetid='" + loDataRow["customfield_id"].ToString().ToLower() + "' alternatetext='" + clsString.TranslateItem("getfromai", "global", lsLanguage, ref loItemTable) + " ->'>" + clsString.TranslateItem("getfromai", "global", lsLanguage, ref loItemTable) + " -></div>");
                            }
                        }
                        lsbResult.AppendLine("</td>");
                        string lsMultiValue = loDataRow["sValue"].ToString();
                        lsTypeMulti = loDataRow["sType"].ToString();
                        // These types and multilinex keep their text in a file, not in sValue. The
                        // file is named orderid-customfieldid.txt, both lowercased, in the
                        // client's customfield folder under the map path. A missing file leaves
                        // the text empty.
                        if (lsTypeMulti == "descren" || lsTypeMulti == "descrde" || lsTypeMulti == "descrfr" || lsTypeMulti == "descrit" || lsTypeMulti == "descres" || lsTypeMulti == "multilinex")
                        {
                            lsMultiValue = "";
                            try
                            {
                                StreamReader lcSReader = File.OpenText(lsMapPath + "/FentatiaData/clients/" + lsClientId + "/customfield/" + lsOrderId.ToLower() + "-" + loDataRow["customfield_id"].ToString().ToLower() + ".txt");
                                lsMultiValue = lcSReader.ReadToEnd();
                                lcSReader.Close();
                            }
                            catch { }

                        }
                        if (lbReadOnly)
                        {
                            // The read-only text is written without encoding, and the cell carries
                            // the group visibility attribute.
                            lsbResult.AppendLine("<td style='width: 65%;' groupvisibility='" + lsGroupVisibility + "'>");
                            lsbResult.AppendLine(lsMultiValue);
                        }
                        else
                        {
                            string lsMultiLineRegex = "";
                            try
                            {
                                if (loDataRow["sregex"].ToString() != "")
                                {
                                    lsMultiLineRegex = loDataRow["sregex"].ToString();
                                }
                            }
                            catch { }
                            string lsClassName = "choseninput";
                            try
                            {
                                if (loDataRow["iRequired"].ToString() == "1")
                                {
                                    lsClassName += " neededFields";
                                }
                            }
                            catch { }
                            if (lsMultiLineRegex != "")
                            {
                                lsMultiLineRegex = " regex='" + lsMultiLineRegex.Replace(@"\\", @"\") + "' ";
                            }

                            lsbResult.AppendLine("<td style='width: 65%;'>");
                            // Plain multiline fields get 6 rows and a 399-character limit. The
                            // file-backed types get 10 rows and max='true' instead, and both use a
                            // height of 160px.
                            string lsRowsMulti = "rows='6' maxlength='399'";
                            string lsHeight = "160px";
                            lsTypeMulti = loDataRow["sType"].ToString();
                            if (lsTypeMulti == "descren" || lsTypeMulti == "descrde" || lsTypeMulti == "descrfr" || lsTypeMulti == "descrit" || lsTypeMulti == "descres" || lsTypeMulti == "multilinex")
                            {
                                lsRowsMulti = "rows='10' max='true'";
                                lsHeight = "160px";
                            }
                            // The textarea width comes from the width column as a percentage and
                            // saves through the timed inputKeyFunction handler.
                            lsbResult.AppendLine("<textarea groupvisibility='" + lsGroupVisibility + "' timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' id='" + loDataRow["customfield_id"].ToString() + "' class='" + lsClassName + "'  style='width: " + Convert.ToInt32(loDataRow["width"]).ToString() + "%; height: " + lsHeight + "; margin-bottom: 1px; margin-top: 1px;' name='value' " + lsRowsMulti + " " + lsMultiLineRegex + ">" + lsMultiValue + "</textarea>");
                        }
                        break;

                    case "internal":
                        writeToLogFile("alternate " + lsProviderNameAlternate, ClueLogLevel._2_INFO);
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><select class='chosen' id='internal' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"internal\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");
                            // Offers a fixed provider option, an alternate provider only when its
                            // name is non-empty, and the customer. Each is selected when the
                            // stored value equals its key.
                            if (lsValue == "fentatia")
                            {
                                lsbResult.AppendLine("<option selected value='fentatia'>" + lsProviderName + "</option>");
                            }
                            else
                            {
                                lsbResult.AppendLine("<option value='fentatia'>" + lsProviderName + "</option>");
                            }
                            if (lsProviderNameAlternate != "")
                            {
                                if (lsValue == "alternate")
                                {
                                    lsbResult.AppendLine("<option selected value='alternate'>" + lsProviderNameAlternate + "</option>");
                                }
                                else
                                {
                                    lsbResult.AppendLine("<option value='alternate'>" + lsProviderNameAlternate + "</option>");
                                }
                            }
                            if (lsValue == "customer")
                            {
                                lsbResult.AppendLine("<option selected value='customer'>" + lsCustomerName + "</option>");
                            }
                            else
                            {
                                lsbResult.AppendLine("<option value='customer'>" + lsCustomerName + "</option>");
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "owner": //it is an email address
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if(lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            // The email regex is emitted in a regex attribute for client-side
                            // checking. The input itself is required through neededFields.
                            string lsMailFormatCheck = "^[a-zA-Z0-9._-]+@[a-zA-Z0-9.-]+\\.[a-zA-Z]{2,6}$";
                            if (lsMailFormatCheck != "")
                            {
                                lsMailFormatCheck = " regex='" + lsMailFormatCheck.Replace(@"\\", @"\") + "' ";
                            }
                            lsbResult.AppendLine("<td><input timedevent=\"keyup|paste, inputKeyFunction, 1000\" clientid=\"" + lsClientId + "\" fieldtype=\"text\" id=\"owner\" value=\"" + lsValue + "\" class=\"choseninput neededFields\" " + lsMailFormatCheck + " style=\"width: 100%;\" placeholder=\"mail\"></td>");
                        } 
                        break;

                    case "orderdur":
                        DataTable loWorkflows = orderPackageWorkflowItemsGetData(lsClientId, lcDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                        string lsWorkflow = loDataRow["sValue"].ToString();
                        // An empty stored workflow is treated as packageworkflowstandard for
                        // selection, while read-only mode prints the raw value, which may be
                        // empty.
                        if (lsWorkflow == "")
                        {
                            lsWorkflow = "packageworkflowstandard";
                        }
                        string lsWorkflowSelected = "";
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><select class='chosen' id='orderdur' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"orderdur\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");
                            foreach (DataRow loWorkflow in loWorkflows.Rows)
                            {
                                lsWorkflowSelected = "";
                                if (lsWorkflow == loWorkflow["value"].ToString())
                                {
                                    lsWorkflowSelected = " selected ";
                                }
                                // Workflows without an image get a transparent placeholder image,
                                // so all options carry an img attribute.
                                string lsWorkflowImage = "/fragments2/content/images/transparent.png";
                                if (loWorkflow["img"].ToString() != "")
                                {
                                    lsWorkflowImage = loWorkflow["img"].ToString();
                                }
                                lsbResult.AppendLine("<option " + lsWorkflowSelected + " img='" + lsWorkflowImage + "' value='" + loWorkflow["value"].ToString() + "'>" + loWorkflow["name"].ToString() + "</option>");
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "ordertype":
                        string lsOrderType = loDataRow["sValue"].ToString();
                        // An empty order type counts as individualpackage, and read-only mode
                        // shows the matching type name.
                        if(lsOrderType == "")
                        {
                            lsOrderType = "individualpackage";
                        }
                        string lsSelected3 = "";
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsSelected3 = "";
                            foreach (DataRow loType in orderTypeItemsGetData(lsClientId, lcDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath).Rows)
                            {
                                if (lsOrderType == loType["value"].ToString())
                                {
                                    lsSelected3 = loType["name"].ToString();
                                }
                            }

                            lsbResult.AppendLine("<td>" + lsSelected3 + "</td>");
                        }
                        else
                        {
                            // The select is emitted disabled, so the order type is shown but
                            // cannot be changed from here.
                            lsbResult.AppendLine("<td><select disabled class='chosen' id='ordertype' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"ordertype\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");
                            foreach (DataRow loType in orderTypeItemsGetData(lsClientId, lcDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath).Rows)
                            {
                                lsSelected3 = "";
                                if (lsOrderType == loType["value"].ToString())
                                {
                                    lsSelected3 = " selected ";
                                }
                                if(loType["value"].ToString() == "" && loType["value"].ToString() == "ordertypeindividualpackage")
                                {
                                    lsSelected3 = " selected ";
                                }
                                lsbResult.AppendLine("<option img='" + loType["image"].ToString() + "' " + lsSelected3 + " value='" + loType["value"].ToString() + "'>" + loType["name"].ToString() + "</option>");
                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;

                    case "packagelib":
                        string lsOldSelection = "";
                        string lsOldMode = "newsoftware";
                        // The stored value must split on '|' into exactly two parts, mode and
                        // selection. Example "newrelease|abc" gives mode newrelease and selection
                        // abc, while any other shape falls back to newsoftware with no selection.
                        if( loDataRow["sValue"].ToString().Split(Convert.ToChar("|")).Length == 2)
                        {
                            lsOldMode = loDataRow["sValue"].ToString().Split(Convert.ToChar("|"))[0];
                            lsOldSelection = loDataRow["sValue"].ToString().Split(Convert.ToChar("|"))[1];
                        }

                        if(lbReadOnly)
                        {
                            string lsExplenation2 = "";
                            // Each known mode maps to a translated label. An unknown mode prints
                            // an empty cell.
                            switch (lsOldMode)
                            {
                                case "newsoftware":
                                    lsExplenation2 = clsString.TranslateItem("custompackage", "global", lsLanguage, ref loItemTable);
                                    break;
                                case "newrelease":
                                    lsExplenation2 = clsString.TranslateItem("existingpackage", "global", lsLanguage, ref loItemTable);
                                    break;
                                case "existing":
                                    lsExplenation2 = clsString.TranslateItem("cataloguepackage", "global", lsLanguage, ref loItemTable);
                                    break;
                                default:
                                    break;
                            }
                            lsbResult.AppendLine("<td></td><td>" + lsExplenation2 + "</td>"); 


                        }
                        else
                        {
                            // The constant is the default package server client id. A
                            // PackageServerId setting for the client replaces it, and the last
                            // such row wins.
                            string lsPackageServerId = "e2ef5b9c-2757-4399-94b3-9042134c3284";
                            foreach (DataRow lcParam in customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM cus_pe_General WHERE [client_id]=@p0", lsClientId).Select("sname='PackageServerId'"))
                            {
                               lsPackageServerId = lcParam["sValue"].ToString();
                            }
                            clsString lcString = new clsString();
                            // Loads software from both the client and the package server, so the
                            // two selects below can each filter their own part.
                            DataTable loSoftAlternative = customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM pe_Software JOIN pe_Manufacturer on pe_Software.manufacturerid=pe_Manufacturer.manufacturerid Join pe_Package on pe_Package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_Deployxml on pe_deployxml.releaseid=pe_Release.releaseid where ([client_id]=@p0 or client_id=@p1) order by manufacturertitle asc, product asc", lsClientId, lsPackageServerId);

                            lsbResult.AppendLine("<td>" + clsString.TranslateItem("existingpackagetitle", "global", lsLanguage, ref loItemTable)); 
                            lsbResult.AppendLine("</td><td>");
                            // The mode select reuses the id 'ordertype' and drives the layout
                            // through neworcustommain. Only newsoftware and newrelease are
                            // offered.
                            lsbResult.AppendLine("<select id='ordertype' class='chosen' style='width: 100%;' onchange='neworcustommain(event)'>");
                            string lsSelected2 = "";
                            if(lsOldMode == "newsoftware")
                            {
                                lsSelected2 = " selected ";
                            }
                            lsbResult.AppendLine("<option " + lsSelected2 + " value='newsoftware' >" + clsString.TranslateItem("custompackage", "global", lsLanguage, ref loItemTable) + "</option>");

                            lsSelected2 = "";
                            if(lsOldMode == "newrelease")
                            {
                                lsSelected2 = " selected ";
                            }
                            lsbResult.AppendLine("<option " + lsSelected2 + " value='newrelease'>" + clsString.TranslateItem("existingpackage", "global", lsLanguage, ref loItemTable) + "</option>");

                            lsbResult.AppendLine("</select>");
                            lsbResult.AppendLine("</td><td>");
                            lsbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + clsString.TranslateItem("existingpackagetooltip", "global", lsLanguage, ref loItemTable)  + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>");

                            // This case closes the current row early and writes several extra
                            // rows. It ends by opening a new row and cell that the shared tail
                            // later closes.
                            lsbResult.AppendLine("</td></tr>");
                            lsbResult.AppendLine("<tr id='trordermanufacturer'>");
                            lsbResult.AppendLine("<td></td>");
                            lsbResult.AppendLine("<td>");
                            if(lbReadOnly == false) { 
                                lsbResult.AppendLine("<select id='ordermanufacturer' onchange='changeordermanufacturer(event)' data-placeholder='" + clsString.TranslateItem("custompackage", "global", lsLanguage, ref loItemTable) + "' style='width: 100%' class='chosen'>");
                                lsbResult.AppendLine("<option value=''></option>");
                                // The manufacturer select lists the package server's software.
                                // Each option value joins deployid, manufacturer, product, version
                                // and release name with '|'.
                                foreach (DataRow loAlt in loSoftAlternative.Select("client_id='" + lsPackageServerId + "'"))
                                {
                                    string lsOptionValue = loAlt["deployid"].ToString() + "|" + loAlt["manufacturertitle"].ToString() + "|" + loAlt["product"].ToString() + "|" + loAlt["version"].ToString() + "|" + loAlt["releasename"].ToString();
                                    string lsBackColor = "#ffffff";
                                    if (loAlt["client_id"].ToString() == lsClientId)
                                    {
                                        lsBackColor = "#ffa500";
                                    }
                                    string lsSel3 = "";
                                    if(loAlt["deployid"].ToString() == lsOldSelection)
                                    {
                                        lsSel3 = " selected ";
                                    }

                                    lsbResult.AppendLine("<option " + lsSel3 + " color='" + lsBackColor + "' value='" + lsOptionValue + "'>" + loAlt["manufacturertitle"].ToString() + " " + loAlt["product"].ToString() + " " + loAlt["version"].ToString() + " " + loAlt["releasename"].ToString() + "</option>");
                                }
                                lsbResult.AppendLine("</select>");
                            }
                            lsbResult.AppendLine("</td><td></td></tr>");

                            lsbResult.AppendLine("<tr id='trordernewrelease' style='display: none;'>");
                            lsbResult.AppendLine("<td></td>");
                            lsbResult.AppendLine("<td>");
                            if(lbReadOnly == false) { 
                                lsbResult.AppendLine("<select id='ordernewrelease' onchange='changeordernewrelease(event)' data-placeholder='" + clsString.TranslateItem("custompackage", "global", lsLanguage, ref loItemTable) + "' style='width: 100%' class='chosen'>");
                                lsbResult.AppendLine("<option value=''></option>");
                                // The new-release select lists the client's own software with the
                                // same value format, but its visible text leaves out the release
                                // name.
                                foreach (DataRow loAlt in loSoftAlternative.Select("client_id='" + lsClientId + "'"))
                                {
                                    string lsOptionValue = loAlt["deployid"].ToString() + "|" + loAlt["manufacturertitle"].ToString() + "|" + loAlt["product"].ToString() + "|" + loAlt["version"].ToString() + "|" + loAlt["releasename"].ToString();
                                    string lsBackColor = "#ffffff";
                                    if (loAlt["client_id"].ToString() == lsClientId)
                                    {
                                        lsBackColor = "#ffa500";
                                    }
                                    string lsSel3 = "";
                                    if(loAlt["deployid"].ToString() == lsOldSelection)
                                    {
                                        lsSel3 = " selected ";
                                    }

                                    lsbResult.AppendLine("<option " + lsSel3 + " color='" + lsBackColor + "' value='" + lsOptionValue + "'>" + loAlt["manufacturertitle"].ToString() + " " + loAlt["product"].ToString() + " " + loAlt["version"].ToString() + "</option>");
                                }
                                lsbResult.AppendLine("</select>");
                            }
                            lsbResult.AppendLine("</td><td></td></tr>");

                            // These hidden rows with class selectlibfield hold empty divs for
                            // manufacturer, product, version and language, filled and shown on the
                            // client side.
                            lsbResult.AppendLine("<tr style='height: 36px; display: none;' class='selectlibfield'><td>" + clsString.TranslateItem("lblTitleManufacturer","global",lsLanguage,ref loItemTable) + "</td><td><div id='divfixedmanufacturer' /></td><td></td></tr>");
                            lsbResult.AppendLine("<tr style='height: 36px; display: none;' class='selectlibfield'><td>" + clsString.TranslateItem("lblTitleProduct","global",lsLanguage,ref loItemTable) + "</td><td><div id='divfixedproduct' /></td><td><div class='divButton' onclick='deployinfoclick(event)' class=\"divButton\"><img src = '/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td></tr>");
                            lsbResult.AppendLine("<tr style='height: 36px; display: none;' class='selectlibfield'><td>" + clsString.TranslateItem("lblTitleProductVersion","global",lsLanguage,ref loItemTable) + "</td><td><div id='divfixedversion' /></td><td></td></tr>");
                            lsbResult.AppendLine("<tr style='height: 36px; display: none;' class='selectlibfield'><td>" + clsString.TranslateItem("lblTitleLanguage","global",lsLanguage,ref loItemTable) + "</td><td><div id='divfixedlanguage' /></td><td></td></tr>");

                            lsbResult.AppendLine("<tr style='height: 36px;'>");
                            lsbResult.AppendLine("<td>&nbsp;</td><td>");

                        }


                        break;

                    case "packagetyp":
                        // The allowed package formats are the client's shoppackagerawformat
                        // guideline values concatenated into one string. Each format is then
                        // offered when its name occurs anywhere in that string.
                        DataTable lsPackage = customFieldGetDataTable(lcDB.ConnectionString, "select * from obk_GuidelineMeta join obk_Guideline on obk_Guideline.Id=obk_GuidelineMeta.GuidelineId where clientid=@p0 and name='shoppackagerawformat'", lsClientId);
                        string lsAllowableFormats = "";

                        foreach (DataRow lsPackageRow in lsPackage.Rows)
                        {
                            lsAllowableFormats = lsAllowableFormats + lsPackageRow["value"].ToString();
                        }

                        DataTable loCustomerParams = customFieldGetDataTable(lcDB.ConnectionString, "SELECT * FROM [obk_Clients_Meta] WHERE [client_id]=@p0", lsClientId);

                        // An empty package type counts as legacy, and legacy is the one option
                        // offered without a format check.
                        string lsPackageType = loDataRow["sValue"].ToString();
                        if (lsPackageType == "")
                        {
                            lsPackageType = "legacy";
                        }
                        string lsLegacy = clsString.TranslateItem("packagetypelegacy", "global", lsLanguage, ref loItemTable);
                        // A non-empty client meta entry with the same key overrides the translated
                        // label. The other formats reuse this variable with their own keys.
                        foreach (DataRow lcAssigneeLine in loCustomerParams.Select("sname='packagetypelegacy'")) { 
                            if(lcAssigneeLine["sValue"].ToString() != "")
                            {
                                lsLegacy = lcAssigneeLine["sValue"].ToString();
                            }
                        }
                        string lsOptionSelect = "";
                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");
                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td>" + lsValue + "</td>");
                        }
                        else
                        {
                            lsbResult.AppendLine("<td><select class='chosen' id='packagetyp' onchange='documentationfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"packagetyp\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='width: 50%'><option value=''></option>");

                            lsOptionSelect = "";
                            if (lsPackageType == "legacy")
                            {
                                lsOptionSelect = " selected ";
                            }
                            lsbResult.AppendLine("<option img='/fragments2/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg' " + lsOptionSelect + " value='legacy'>" + lsLegacy + "</option>");

                            if (lsAllowableFormats.Contains("appv"))
                            {
                                lsOptionSelect = "";
                                if (lsPackageType == "appv")
                                {
                                    lsOptionSelect = " selected ";
                                }
                                lsLegacy = clsString.TranslateItem("packagetypeappv", "global", lsLanguage, ref loItemTable);
                                foreach (DataRow lcAssigneeLine in loCustomerParams.Select("sname='packagetypeappv'"))
                                {
                                    if (lcAssigneeLine["sValue"].ToString() != "")
                                    {
                                        lsLegacy = lcAssigneeLine["sValue"].ToString();
                                    }
                                }


                                lsbResult.AppendLine("<option img='/fragments2/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg' " + lsOptionSelect + " value='appv'>" + lsLegacy + "</option>");
                            }
                            if (lsAllowableFormats.Contains("msix"))
                            {
                                lsOptionSelect = "";
                                if (lsPackageType == "msix")
                                {
                                    lsOptionSelect = " selected ";
                                }
                                lsLegacy = clsString.TranslateItem("packagetypemsix", "global", lsLanguage, ref loItemTable);
                                foreach (DataRow lcAssigneeLine in loCustomerParams.Select("sname='packagetypemsix'"))
                                {
                                    if (lcAssigneeLine["sValue"].ToString() != "")
                                    {
                                        lsLegacy = lcAssigneeLine["sValue"].ToString();
                                    }
                                }


                                lsbResult.AppendLine("<option img='/fragments2/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg' " + lsOptionSelect + " value='msix'>" + lsLegacy + "</option>");
                            }
                            if (lsAllowableFormats.Contains("macos"))
                            {
                                lsOptionSelect = "";
                                if (lsPackageType == "macos")
                                {
                                    lsOptionSelect = " selected ";
                                }
                                lsLegacy = clsString.TranslateItem("packagetypemacos", "global", lsLanguage, ref loItemTable);
                                foreach (DataRow lcAssigneeLine in loCustomerParams.Select("sname='packagetypemacos'"))
                                {
                                    if (lcAssigneeLine["sValue"].ToString() != "")
                                    {
                                        lsLegacy = lcAssigneeLine["sValue"].ToString();
                                    }
                                }
                                lsbResult.AppendLine("<option img='/fragments2/Content/images/packagetype801a3add-beef-45bb-a281-250ab39c5d51.svg' " + lsOptionSelect + " value='macos'>" + lsLegacy + "</option>");
                            }
                            if (lsAllowableFormats.Contains("other"))
                            {
                                lsOptionSelect = "";
                                if (lsPackageType == "other")
                                {
                                    lsOptionSelect = " selected ";
                                }
                                lsLegacy = clsString.TranslateItem("packagetypeother", "global", lsLanguage, ref loItemTable);
                                foreach (DataRow lcAssigneeLine in loCustomerParams.Select("sname='packagetypeother'"))
                                {
                                    if (lcAssigneeLine["sValue"].ToString() != "")
                                    {
                                        lsLegacy = lcAssigneeLine["sValue"].ToString();
                                    }
                                }
                                lsbResult.AppendLine("<option img='/fragments2/Content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg' " + lsOptionSelect + " value='other'>" + lsLegacy + "</option>");

                            }
                            lsbResult.AppendLine("</select></td>");
                        }
                        break;
                    default:
                        // The default type renders a text input, or read-only text, and adds an
                        // optional datalist of suggestions from the datalist column.
                        string lsData2 = "";
                        try
                        {
                            lsData2 = loDataRow["datalist"].ToString();
                        }
                        catch { }

                        lsbResult.AppendLine("<td style='width: 35%; vertical-align: top;'>" + loDataRow["sName"].ToString() + "</td>");

                        if (lbReadOnly)
                        {
                            lsbResult.AppendLine("<td style='width: 65%;'>");
                            string lsReadOnlyValue = loDataRow["sValue"].ToString();
                            // Read-only output uses the same semicolon spacing as the picker case:
                            // spaces are added only when the value has no space after its first
                            // character.
                            if (lsReadOnlyValue != "")
                            {
                                if (lsReadOnlyValue.IndexOf(" ") <= 0)
                                {
                                    lsReadOnlyValue = lsReadOnlyValue.Replace(";", "; ");
                                }
                            }
                            lsbResult.AppendLine(lsReadOnlyValue);
                        }
                        else
                        {
                            lsbResult.AppendLine("<td style='width: 65%;'>");

                            string lsRegex = "";
                            try
                            {
                                if (loDataRow["sregex"].ToString() != "")
                                {
                                    lsRegex = loDataRow["sregex"].ToString();
                                }
                            }
                            catch { }
                            // The placeholder starts from sDefaultValue, is replaced by a
                            // non-empty splaceholder, and becomes a translated prompt when the
                            // field is required and still empty. Only the guideline input below
                            // uses this value.
                            string lsDefaultValue = "";
                            try
                            {
                                lsDefaultValue = loDataRow["sDefaultValue"].ToString();
                            }
                            catch { }
                            try
                            {
                                if(loDataRow["splaceholder"].ToString() != "")
                                {
                                    lsDefaultValue =  loDataRow["splaceholder"].ToString();
                                }
                            }
                            catch { }

                            string lsClassName = "choseninput";
                            try
                            {
                                if (loDataRow["iRequired"].ToString() == "1")
                                {
                                    lsClassName += " neededFields";
                                    if (lsDefaultValue == "")
                                    {
                                        lsDefaultValue = clsString.TranslateItem("pleasefilloutfield", "global", lsLanguage, ref loItemTable);
                                    } 
                                }
                            }
                            catch (Exception badthing)
                            {
                                writeToLogFile("customfieldgetline: error " + badthing.Message, ClueLogLevel._2_INFO);
                            }

                            // The base, which decides where the value is saved, defaults to the
                            // source and is replaced by the row's base column whenever that column
                            // exists.
                            string lsBase = lsSource;
                            try
                            {
                                lsBase = loDataRow["base"].ToString();
                            }
                            catch{}

                            string lsTextFunction = "";
                            try
                            {
                                lsTextFunction = loDataRow["sCustomevent"].ToString();
                            }
                            catch { }

                            string lsDataListId = "";
                            string lsDataList = "";
                            // Each non-empty '|'-separated entry becomes a datalist option after
                            // the helper removes some characters. The datalist id is the field
                            // name plus "list".
                            if(lsData2 != "")
                            {
                                lsDataListId = loDataRow["sname"].ToString() + "list";
                                lsDataList = "<datalist id='" + lsDataListId + "'>";
                                foreach (string lsValue2 in lsData2.Split(Convert.ToChar("|")))
                                {
                                    if (lsValue2 != "")
                                    {
                                        string lsOut = clsString.RemoveUglyJsonCharacters(lsValue2);
                                        lsDataList = lsDataList + "<option value='" + lsOut + "'>";
                                    }
                                }
                                lsDataList = lsDataList + "</datalist>";
                            }

                            string lsListIdText = "";
                            if(lsDataListId != "")
                            {
                                lsListIdText = " list='" + lsDataListId + "' ";
                            }

                            string lsCustomEvent = "";
                            // The first three characters of sCustomevent are dropped to get the
                            // function name. Example "abcFn" gives "Fn", emitted as
                            // customevent='keyup|past, Fn, 1000'.
                            if (lsTextFunction != "")
                            {
                                lsCustomEvent = " customevent='keyup|past, " + lsTextFunction.Substring(3) + ", 1000' ";
                            }

                            if (lsRegex != "")
                            {
                                lsRegex = " regex='" + lsRegex.Replace(@"\\", @"\") + "' ";
                            }

                            // The base picks the timed key handler, and which extra id attribute
                            // (guideline, profile or user) goes on the input. Most bases use the
                            // field name as the element id.
                            switch (lsBase)
                            {
                                case "pegeneral":
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionPEGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["sname"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " />");
                                    break;

                                case "guideline":
                                    // Guideline inputs use the row's id column as the element id
                                    // and are the only ones that show the computed placeholder.
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionGuideline, 1000' clientid='" + lsClientId + "' guidelineid='" + lsOrderId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["id"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " placeholder='" + lsDefaultValue + "' />");
                                    break;
                                case "general":
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionGeneral, 1000' clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["sname"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " />");
                                    break;
                                case "profile":
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionProfile, 1000' profileid='" + lsOrderId + "'  clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["sname"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " />");
                                    break;
                                case "shop":
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionShop, 1000' clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["sname"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " />");
                                    break;
                                case "user":
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionUser, 1000' userid='" + lsUserId + "'  clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["sname"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " />");
                                    break;
                                case "client":
                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunctionClient, 1000' clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + loDataRow["sname"].ToString() + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " " + lsListIdText + " />");
                                    break;
                                default:

                                    // The default base uses the customfield id as the element id
                                    // and reads splaceholder directly for its placeholder.
                                    string lsCustomFieldName = loDataRow["sName"].ToString();
                                    try
                                    {
                                        lsCustomFieldName = loDataRow["customfield_id"].ToString();
                                    }
                                    catch { }

                                    string lsPlaceholder = "";
                                    try
                                    {
                                        lsPlaceholder = loDataRow["splaceholder"].ToString();
                                    }
                                    catch { }

                                    lsbResult.AppendLine("<input " + lsCustomEvent + " timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' fieldtype='" + loDataRow["stype"].ToString() + "' id='" + lsCustomFieldName + "' value='" + loDataRow["svalue"].ToString() + "' class='" + lsClassName + "' style='width: 100%;' " + lsRegex + " placeholder='" + lsPlaceholder + "' " + lsListIdText + " />");
                                    break;
                            }
                            // The datalist markup is written after the input, only when one was
                            // built.
                            if (lsListIdText != "")
                            {
                                lsbResult.AppendLine(lsDataList);
                            }
                        }
                            
                        break;
                }
            }

            // The shared tail starts here: it closes the value cell left open by the case above
            // and opens a fixed 36px cell for the info button.
            lsbResult.AppendLine("</td>");
            lsbResult.AppendLine("<td style='min-width: 36px; width: 36px; vertical-align: top !important;'>");

            // The info button needs a field description. It appears when not printer-friendly, or
            // when a parent value exists while the field's own value is empty, and never when
            // group visibility is "false".
            if(loDataRow["sFieldDescription"].ToString() != "")
            {
                if(!lbPrinterFriendly || (lsParentValue != "" && lsValue == ""))
                { 
                    if (lsGroupVisibility != "false")
                    { 
                        // Guideline, orderhead and architecture fields pass the description text
                        // itself to the tooltip dialog. Other fields send client, customfield id
                        // and language to the custom field info dialog.
                        if(lsSource == "guideline" || lsSource == "orderhead")
                        {
                            lsbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + loDataRow["sFieldDescription"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        } else if(loDataRow["stype"].ToString() == "architec")
                        {
                            lsbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + loDataRow["sFieldDescription"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        } else
                        {
                            lsbResult.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"customFieldInfoDialog\",false)'><img src='" + lsApplicationPath + "/Content/images/info.svg' style='width: 22px; height: 22px;' /></div>");
                        } 
                    } 
                }
            }
            lsbResult.AppendLine("</td>");

            // Guideline rows get two more cells, one for the inherit control and one for the lock
            // button.
            if (lsSource == "guideline")
            {
                lsbResult.AppendLine("<td style='width: 36px; min-width: 36px;'>");

                string lsBlobFilled = " ";
                if (loDataRow["sValue"].ToString() == "1")
                {
                    lsBlobFilled = " checked ";
                }

                // Printer-friendly output replaces the inherit checkbox with an [X] mark when the
                // stored value is "1". Inheritable fields otherwise get a blank.
                if (lbPrinterFriendly)
                {
                    if (lbInheritable == 1)
                    {
                        if (lsBlobFilled != " ")
                        {
                            lsbResult.AppendLine("[X] ");
                        }
                        else
                        {
                            lsbResult.AppendLine(" ");
                        }
                    }
                }
                else
                {
                    // The inherit checkbox can receive a checked token both from schecked being
                    // "enabled" and from the stored value being "1". Its handler sends the row id
                    // as name along with the guideline id.
                    if (lbInheritable == 1)
                    {
                        string lsBlobFilled2 = " ";
                        if (loDataRow["schecked"].ToString() == "enabled")
                        {
                            lsBlobFilled2 = " checked ";
                        }

                        string lsChangeFunction = "onchange='guidelineinheritcheckedchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"name\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"customfieldid\\\":\\\"" + loDataRow["customfield_id"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'";
                        lsbResult.AppendLine(@"<input style='height: 22px; width: 22px; margin: 4px;' " + lsBlobFilled2 + " title='Allow to change this setting during integration of package' type='checkbox' " + lsBlobFilled + " id='chkinherit" + loDataRow["customfield_id"].ToString() + "' " + lsChangeFunction + " >");
                    }

                    //Lock
                    if (lsSource == "guideline")
                    {
                        lsbResult.AppendLine("</td><td style='width: 36px; min-width: 36px;'>");
                        // A lock control is shown only for inherited, lockable fields. An enabled
                        // field shows the unlock image wired to guidelinelock, and a locked one
                        // shows the lock image wired to guidelineunlock.
                        if (lsParentId != "" && lbLockable == 1)
                        {
                            if (lbLockableEnabled)
                            {
                                lsbResult.AppendLine("<div class='divButton' onclick='guidelinelock(event,\"{\\\"name\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\"}\")'><img src='/fragments2/content/images/unlock.svg' style='width: 22px; height: 22px;' /></div>");
                            }
                            else
                            {
                                lsbResult.AppendLine("<div class='divButton' onclick='guidelineunlock(event,\"{\\\"name\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsOrderId + "\\\"}\")'><img src='/fragments2/content/images/lock.svg' style='width: 22px; height: 22px;' /></div>");
                            }
                        }
                    } 
                }
                lsbResult.AppendLine("</td>");

            }

            // Closes the row. For packagelib this closes the extra row that the case opened last.
            lsbResult.AppendLine("</tr>");

            return lsbResult.ToString();
        }

        ///--------------------------------------------------------------------------------------------
        /// <summary> 
        /// Runs a query whose values are passed as @p0, @p1, ... parameters. 
        /// </summary>
        ///--------------------------------------------------------------------------------------------
        private static DataTable customFieldGetDataTable(string lsConnectionString, string lsSql, params string[] larValues)
        {
            // Callers pass values in order, and they bind to @p0, @p1 and so on in the SQL text.
            // Example: ("... test_id=@p0 and categorytype=@p1", "t1", "order") binds t1 and order.
            DataTable loTable = new DataTable();
            using (SqlConnection loConnection = new SqlConnection(lsConnectionString))
            using (SqlCommand loCommand = new SqlCommand(lsSql, loConnection))
            {
                for (int i = 0; i < larValues.Length; i++)
                {
                    // Every value is bound as NVarChar, and a null is sent as an empty string, so
                    // a null argument compares against '' rather than NULL.
                    loCommand.Parameters.Add(new SqlParameter("@p" + i, SqlDbType.NVarChar) { Value = larValues[i] ?? "" });
                }
                using (SqlDataAdapter loAdapter = new SqlDataAdapter(loCommand))
                {
                    // Fill opens the closed connection for the query and closes it again. The
                    // using blocks then dispose of command, connection and adapter, and the caller
                    // gets a detached table.
                    loAdapter.Fill(loTable);
                }
            }
            return loTable;
        }
    } 

}

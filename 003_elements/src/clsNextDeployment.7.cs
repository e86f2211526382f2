/*
 * Turns one named section of a deployment XML document into a flat DataTable of action rows, whose
 * order column gives their sequence and whose level column gives their nesting depth.
 * ConvertXMLToDataTable finds the section under the root and visits every node below each of its
 * tasks elements in document order. Each known element name becomes a row whose command and param
 * columns hold the element's attributes, often joined with '|'. Check elements (architecture,
 * language code, variable, file, folder, registry) open a conditional block: they get a fresh
 * condition ID that later rows at the same level share. Endcheck rows close a block when a sibling
 * check replaces it, when the nesting level falls, or at the end of a tasks element. After
 * parsing, a repair pass adds any endcheck still missing, an optional pass relabels rows of
 * 6432node registry checks, and the finished table is logged through writeToLogFile before it is
 * returned.
 */
using System;
using System.Data;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Windows;
using System.Linq;
using System.Data.SqlClient;

namespace elements
{
    public partial class clsNextDeployment
    {
        /// <summary>
        /// Builds and returns the action table for the section named lsType inside lsDeployXML;
        /// lbNotDeep turns on the 6432node relabelling pass near the end. The table always has the
        /// thirteen columns below. It comes back with no rows when the section tag is not found.
        /// When parsing throws, it keeps the rows made before the failure, because the catch only
        /// logs and the repair and logging steps still run afterwards.
        /// </summary>
        public static DataTable ConvertXMLToDataTable(string lsType, string lsDeployXML, bool lbNotDeep)
        {
            // Every row gets an id, an actiontype, a running order and a nesting level. command
            // and param carry the element's data, and several action types pack more than one
            // attribute into one of them with '|' separators. conditionid ties each row to the
            // conditional block it sits in. condition, path and options are filled only by some
            // action types, so they stay DBNull on the rest.
            DataTable Details = new DataTable();
            Details.Columns.Add("id", typeof(Guid));
            Details.Columns.Add("actiontype");
            Details.Columns.Add("order", typeof(int));
            Details.Columns.Add("level", typeof(int));
            Details.Columns.Add("command");
            Details.Columns.Add("param");
            Details.Columns.Add("varname");
            Details.Columns.Add("pidvarname");
            Details.Columns.Add("options");
            Details.Columns.Add("path");
            Details.Columns.Add("name");
            Details.Columns.Add("condition");
            Details.Columns.Add("conditionid", typeof(string));
            // Holds the condition ID that the most recent check element replaced at its level. The
            // end-of-tasks closing loop uses it to decide whether a block still needs an endcheck
            // row.
            string lsMyCondition = "";
            // Name of the check element whose block is currently open at each nesting level, or
            // empty when none is open. Levels index the array directly, so only levels 0 to 9 are
            // supported. A deeper level throws IndexOutOfRangeException, which the outer catch
            // logs, ending the parse with the rows built so far.
            string[] lsMyConditions = new string[] { "", "", "", "", "", "", "", "", "", "" };
            // Current condition ID per nesting level. Every action row copies the ID of its own
            // level into conditionid, so rows that follow a check at the same level are grouped
            // under that check.
            string[] lsMyConditionIDs = new string[] { "", "", "", "", "", "", "", "", "", "" };
            // Each level starts with its own fresh GUID, so actions that come before any check
            // still get a non-empty conditionid. No check row owns that ID, so the repair pass,
            // which only starts from rows whose actiontype begins with 'check', never adds an
            // endcheck for it.
            for (int i = 0; i < 10; i++)
            {
                lsMyConditionIDs[i] = Guid.NewGuid().ToString();
            }
            // The test is a plain substring search for the exact start tag. A section tag written
            // with attributes or in a different letter case does not match, so the method skips to
            // the else branch and returns an empty table.
            writeToLogFile("does <" + lsType + "> exist in " + lsDeployXML);
            if (lsDeployXML.Contains("<" + lsType + ">"))
            {
                try
                {
                    // A parse error, a missing section below the root, or any other exception
                    // inside this block jumps to the catch further down, which logs the message.
                    // The rows added up to that point are kept.
                    XDocument xdoc = XDocument.Parse(lsDeployXML);
                    writeToLogFile("parsing successful for " + lsType);
                    // The order counter runs across all tasks elements of the section and is
                    // raised once before each row is made. Order values therefore rise strictly in
                    // the order rows are created, starting at 1, and the repair pass later appends
                    // after the largest value.
                    int liMyOrder = 0;
                    // Only written to the log as the previous element's path; no decision depends
                    // on it.
                    string lsOldPath = "";
                    // Element(lsType) takes only a direct child of the root, even though the
                    // substring test above would accept the tag at any depth. If there is no such
                    // child the call returns null, and the loop throws into the catch. Every tasks
                    // child of the section is processed in document order.
                    foreach (XElement mainelement in xdoc.Root.Element(lsType).Elements("tasks"))
                    {
                        // The previous element's level starts at 0 for each tasks element.
                        // lsMyConditions, lsMyConditionIDs and lsMyCondition are not reset and
                        // carry over from the tasks element before.
                        int liPathOldLevel = 0;
                        // DescendantNodes walks the whole subtree depth-first in document order
                        // and yields comments, text and elements alike. Nested helper elements
                        // such as parameter or exists are visited too. They still take part in the
                        // level tracking, which runs before the name switch, and then fall through
                        // to its default case.
                        foreach (XNode i in mainelement.DescendantNodes())
                        {
                            switch (i.NodeType)
                            {
                                // XML comments act as markers. A comment whose text contains '
                                // combined: start' or ' combined: end' (leading space included)
                                // becomes a combinedsection row at level 0, with the comment text
                                // in param. Any other comment is ignored.
                                case XmlNodeType.Comment:
                                    XComment c = (XComment)i;
                                    // The two tests are independent, so a comment containing both
                                    // markers yields two rows. The empty conditionid keeps these
                                    // rows out of the level-drop lookup, which only considers rows
                                    // with a non-empty conditionid.
                                    if (c.Value.Contains(" combined: start"))
                                    {
                                        liMyOrder++;
                                        // The row gets its own GUID for id, and its order comes
                                        // from the shared counter, so the marker keeps its place
                                        // among the actions around it.
                                        DataRow myrow = Details.NewRow();
                                        myrow["id"] = Guid.NewGuid().ToString();
                                        myrow["actiontype"] = "combinedsection";
                                        myrow["order"] = liMyOrder;
                                        myrow["level"] = 0;
                                        myrow["command"] = "";
                                        myrow["param"] = c.Value;
                                        myrow["conditionid"] = "";
                                        Details.Rows.Add(myrow);
                                    }
                                    if (c.Value.Contains(" combined: end"))
                                    {
                                        liMyOrder++;
                                        DataRow myrow = Details.NewRow();
                                        myrow["id"] = Guid.NewGuid().ToString();
                                        myrow["actiontype"] = "combinedsection";
                                        myrow["order"] = liMyOrder;
                                        myrow["level"] = 0;
                                        myrow["command"] = "";
                                        myrow["param"] = c.Value;
                                        myrow["conditionid"] = "";
                                        Details.Rows.Add(myrow);
                                    }
                                    break;
                                // Every element first goes through level tracking, which may close
                                // a block, and only then through the name switch that creates its
                                // own row.
                                case XmlNodeType.Element:
                                    XElement ele = (XElement)i;
                                    // These log lines trace each element's name, its current path
                                    // and the previous element's path, so level changes can be
                                    // followed in the log.
                                    writeToLogFile("element is " + ele.Name?.ToString());
                                    writeToLogFile("pathactual is " + GetMyPath(ele));
                                    writeToLogFile("pathold is " + lsOldPath);
                                    // The element's path from GetMyPath is lowercased and split on
                                    // backslashes. Only the segments that name a conditional
                                    // element are kept, in their original order, each followed by
                                    // a backslash.
                                    string lsPathActual = GetMyPath(ele).ToLower();
                                    string lsPathCondition = "";
                                    // Convert.ToChar of the one-character string gives the
                                    // backslash character used as the separator.
                                    foreach (string lsPathElement in lsPathActual.Split(System.Convert.ToChar("\\")))
                                    {
                                        // The segments that count as a nesting step are
                                        // checkvariable, checkregistry, checkfile, checkfolder,
                                        // x86, x64 and languagecode. Every other segment, such as
                                        // tasks or exists, adds nothing to the level.
                                        if (lsPathElement.ToLower() == "checkvariable")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "checkregistry")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "checkfile")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "checkfolder")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "checkvariable")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "x86")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "x64")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                        if (lsPathElement.ToLower() == "languagecode")
                                        {
                                            lsPathCondition = lsPathCondition + lsPathElement.ToString() + "\\";
                                        }
                                    }
                                    writeToLogFile("pathcondition is " + lsPathCondition);
                                    // The level is the number of kept segments. Take a path whose
                                    // segments are tasks, x64, checkfile, exists and copyfile:
                                    // lsPathCondition is 'x64\checkfile\', which splits into three
                                    // parts, so the level is 3 - 1 = 2. A path with no such
                                    // segments leaves an empty string, which splits into one part
                                    // and gives level 0.
                                    int liPathActualLevel = lsPathCondition.Split(System.Convert.ToChar("\\")).Length - 1;
                                    writeToLogFile("level is " + liPathActualLevel.ToString());
                                    // Computed the same way as liPathActualLevel, so the two
                                    // always hold the same number.
                                    int liPathActLevel = lsPathCondition.Split(System.Convert.ToChar("\\")).Length - 1;
                                    // A drop in level means the previous element was inside a
                                    // deeper conditional block that has now ended, so one endcheck
                                    // row is written at the old level. A drop of more than one
                                    // level still writes a single row here. Any further open
                                    // blocks are left to the end-of-tasks loop and the repair
                                    // pass.
                                    if (liPathActLevel < liPathOldLevel)
                                    {
                                        // The block being closed is taken to be that of the most
                                        // recently ordered row with a non-empty conditionid. If
                                        // the table has no such row yet, indexing [0] throws and
                                        // the outer catch ends the parse.
                                        string lsEndCondition = Details.Select("conditionid<>''", "order DESC")[0]["conditionid"].ToString();
                                        string lsEndCheck = "";
                                        // When that block was opened by an x86 or x64 element, its
                                        // condition text is copied onto the endcheck. For other
                                        // check types lsEndCheck stays empty. If several rows
                                        // match, the last one returned wins.
                                        foreach (DataRow myrow in Details.Select("conditionid='" + lsEndCondition + "' and actiontype='checkarchitecture'"))
                                        {
                                            lsEndCheck = myrow["condition"].ToString();
                                        }
                                        // The closing row takes the next order number. It
                                        // therefore sits between the last row of the old block and
                                        // the row this element is about to add.
                                        liMyOrder++;
                                        DataRow qrow = Details.NewRow();
                                        qrow["id"] = Guid.NewGuid().ToString();
                                        qrow["actiontype"] = "endcheck";
                                        qrow["order"] = liMyOrder;
                                        qrow["level"] = liPathOldLevel;
                                        qrow["command"] = "";
                                        // param only records how the row was made. The other
                                        // closing rows use 'based on ...', 'from level' and
                                        // 'fixed'.
                                        qrow["param"] = "based on previous";
                                        qrow["conditionid"] = lsEndCondition;
                                        qrow["condition"] = lsEndCheck;
                                        Details.Rows.Add(qrow);
                                        // Clearing the open-check name at the old level means the
                                        // next check at that level will not emit an endcheck for
                                        // the block just closed. The level's condition ID is left
                                        // as it is.
                                        lsMyConditions[liPathOldLevel] = "";
                                    }
                                    // Element names are compared in lower case, so the tags are
                                    // case-insensitive. Names not listed fall to the default case
                                    // and add no row.
                                    switch (ele.Name.ToString().ToLower())
                                    {
                                        // abort stores its exit code in command, defaulting to '0'
                                        // when the exitcode attribute is absent.
                                        case "abort":
                                            string lsAbortExitCode = "0";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "exitcode")
                                                {
                                                    lsAbortExitCode = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow myabortrow = Details.NewRow();
                                            myabortrow["id"] = Guid.NewGuid().ToString();
                                            myabortrow["actiontype"] = "abort";
                                            myabortrow["order"] = liMyOrder;
                                            myabortrow["level"] = liPathActualLevel;
                                            myabortrow["command"] = lsAbortExitCode;
                                            myabortrow["param"] = "";
                                            // Like every action row, abort joins the block that is
                                            // current at its own level, through lsMyConditionIDs.
                                            myabortrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(myabortrow);
                                            break;
                                        case "addfilepermission":
                                            string lsFilePermissionPath = "";
                                            string lsFilePermission = "";
                                            string lsFilePermissionAccount = "";
                                            string lsFilePermReplace = "";
                                            string lsFilePermInheritance = "";
                                            // Attribute names are matched in lower case, so Path
                                            // and path are treated alike; when several spellings
                                            // are present, the one appearing last wins. Missing
                                            // attributes keep their empty defaults. The same rule
                                            // holds for every attribute loop in the switch.
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsFilePermissionPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "permission")
                                                {
                                                    lsFilePermission = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "account")
                                                {
                                                    lsFilePermissionAccount = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "replace")
                                                {
                                                    lsFilePermReplace = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "inheritance")
                                                {
                                                    lsFilePermInheritance = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow ifilepermrow = Details.NewRow();
                                            ifilepermrow["id"] = Guid.NewGuid().ToString();
                                            ifilepermrow["actiontype"] = "addfilepermission";
                                            ifilepermrow["order"] = liMyOrder;
                                            ifilepermrow["level"] = liPathActualLevel;
                                            ifilepermrow["command"] = lsFilePermissionPath;
                                            // param packs four fields as
                                            // permission|account|replace|inheritance and keeps
                                            // empty fields, so the fields can be split on '|' by
                                            // position. For example, permission 'read' and account
                                            // 'users' with nothing else give 'read|users||'.
                                            ifilepermrow["param"] = lsFilePermission + "|" + lsFilePermissionAccount + "|" + lsFilePermReplace + "|" + lsFilePermInheritance;
                                            ifilepermrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(ifilepermrow);
                                            break;
                                        // addfolder puts the folder path in command and leaves
                                        // param unset (DBNull), while most other actions set it to
                                        // an empty string.
                                        case "addfolder":
                                            string lsAddFolder = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsAddFolder = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow iaddrow = Details.NewRow();
                                            iaddrow["id"] = Guid.NewGuid().ToString();
                                            iaddrow["actiontype"] = "addfolder";
                                            iaddrow["order"] = liMyOrder;
                                            iaddrow["level"] = liPathActualLevel;
                                            iaddrow["command"] = lsAddFolder;
                                            iaddrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(iaddrow);
                                            break;
                                        // addpath takes its text from the value attribute, not
                                        // from a path attribute, and stores it in command.
                                        case "addpath":
                                            string lsNewPath = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsNewPath = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow addpathrow = Details.NewRow();
                                            addpathrow["id"] = Guid.NewGuid().ToString();
                                            addpathrow["actiontype"] = "addpath";
                                            addpathrow["order"] = liMyOrder;
                                            addpathrow["level"] = liPathActualLevel;
                                            addpathrow["command"] = lsNewPath;
                                            addpathrow["param"] = "";
                                            addpathrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(addpathrow);
                                            break;
                                        // addregkey packs the key path and the value name into
                                        // command, and the type and data into param, both joined
                                        // with '|'.
                                        case "addregkey":
                                            string lsRegPath = "";
                                            string lsRegName = "";
                                            string lsRegValue = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsRegPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "name")
                                                {
                                                    lsRegName = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsRegValue = qrow.Value.ToString();
                                                }
                                                // A type attribute writes into lsType, the parameter
                                                // that named the section. From here on, lsType holds
                                                // this registry type for the rest of the call,
                                                // including the removeregkey test further down.
                                                if (qrow.Name.ToString().ToLower() == "type")
                                                {
                                                    lsType = qrow.Value.ToString();
                                                }
                                            }
                                            // The row is added only when lsType is non-empty.
                                            // lsType holds either the type just read or, without a
                                            // type attribute, its earlier value. An empty type
                                            // attribute skips the row, and the order counter is
                                            // not raised.
                                            if (lsType != "")
                                            {
                                                liMyOrder++;
                                                DataRow addregrow = Details.NewRow();
                                                addregrow["id"] = Guid.NewGuid().ToString();
                                                addregrow["actiontype"] = "addregkey";
                                                addregrow["order"] = liMyOrder;
                                                addregrow["level"] = liPathActualLevel;
                                                // For example, path 'Software\Demo', name 'Ver',
                                                // type 'string' and value '1' give command
                                                // 'Software\Demo|Ver' and param 'string|1'.
                                                addregrow["command"] = lsRegPath + "|" + lsRegName;
                                                addregrow["param"] = lsType + "|" + lsRegValue;
                                                addregrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                                Details.Rows.Add(addregrow);
                                            }
                                            break;
                                        // addshortcut reads seven attributes. path goes to
                                        // command, and the rest are folded into param below.
                                        case "addshortcut":
                                            string lsShortcutPath = "";
                                            string lsShortcutDestination = "";
                                            string lsShortcutWorkdir = "";
                                            string lsShortcutIconpath = "";
                                            // The icon index defaults to the text '0', so the long
                                            // param form always has a value in that field.
                                            string lsShortcutIconindex = "0";
                                            string lsShortcutDescription = "";
                                            string lsShortcutArguments = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsShortcutPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "destination")
                                                {
                                                    lsShortcutDestination = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "workdir")
                                                {
                                                    lsShortcutWorkdir = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "iconpath")
                                                {
                                                    lsShortcutIconpath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "iconindex")
                                                {
                                                    lsShortcutIconindex = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "description")
                                                {
                                                    lsShortcutDescription = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "arguments")
                                                {
                                                    lsShortcutArguments = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow myshortcutrow = Details.NewRow();
                                            myshortcutrow["id"] = Guid.NewGuid().ToString();
                                            myshortcutrow["actiontype"] = "addshortcut";
                                            myshortcutrow["order"] = liMyOrder;
                                            myshortcutrow["level"] = liPathActualLevel;
                                            myshortcutrow["command"] = lsShortcutPath;
                                            // The optional parts are logged before param is built,
                                            // so an unexpected short or long form can be traced.
                                            writeToLogFile("addshortcut: workdir " + lsShortcutWorkdir);
                                            writeToLogFile("addshortcut: iconpath " + lsShortcutIconpath);
                                            writeToLogFile("addshortcut: arguments " + lsShortcutArguments);
                                            string lsShortcutParam = lsShortcutDestination;
                                            // param stays just the destination unless workdir,
                                            // iconpath or arguments is set. In that case it
                                            // becomes six '|'-separated fields:
                                            // destination|workdir|iconpath|iconindex|description|arguments.
                                            // A description alone does not trigger the long form.
                                            // For example, destination 'C:\a.exe' with arguments
                                            // '-x' gives 'C:\a.exe|||0||-x'.
                                            if (lsShortcutWorkdir != "" || lsShortcutIconpath != "" || lsShortcutArguments != "")
                                            {
                                                lsShortcutParam = lsShortcutDestination + "|" + lsShortcutWorkdir + "|" + lsShortcutIconpath + "|" + lsShortcutIconindex + "|" + lsShortcutDescription + "|" + lsShortcutArguments;
                                            }
                                            writeToLogFile("addshortcut: param " + lsShortcutParam);
                                            myshortcutrow["param"] = lsShortcutParam;
                                            myshortcutrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(myshortcutrow);
                                            break;
                                        // addtext keeps the target path in command and the value
                                        // text unchanged in param.
                                        case "addtext":
                                            string lsInsertPath = "";
                                            string lsInsertValue = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsInsertPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsInsertValue = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow insertrow = Details.NewRow();
                                            insertrow["id"] = Guid.NewGuid().ToString();
                                            insertrow["actiontype"] = "addtext";
                                            insertrow["order"] = liMyOrder;
                                            insertrow["level"] = liPathActualLevel;
                                            insertrow["command"] = lsInsertPath;
                                            insertrow["param"] = lsInsertValue;
                                            insertrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(insertrow);
                                            break;
                                        // x86 and x64 open an architecture block at the current
                                        // level.
                                        case "x86":
                                        case "x64":
                                            // If a block is already open at this level, it is
                                            // closed first. The endcheck takes the level's
                                            // still-current condition ID and the open check's
                                            // name, and the level is then marked free. This runs
                                            // before the ID is replaced, which is what pairs the
                                            // endcheck with the old block.
                                            if (lsMyConditions[liPathActualLevel] != "")
                                            {
                                                liMyOrder++;
                                                DataRow checkendx64 = Details.NewRow();
                                                checkendx64["id"] = Guid.NewGuid().ToString();
                                                checkendx64["actiontype"] = "endcheck";
                                                checkendx64["order"] = liMyOrder;
                                                checkendx64["level"] = liPathActualLevel;
                                                checkendx64["command"] = "";
                                                checkendx64["param"] = "based on " + ele.Name.ToString().ToLower() + " - " + lsMyConditions[liPathActualLevel];
                                                checkendx64["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                                checkendx64["condition"] = lsMyConditions[liPathActualLevel];
                                                Details.Rows.Add(checkendx64);
                                                lsMyConditions[liPathActualLevel] = "";
                                            }
                                            // The level's ID is saved in lsMyCondition and then
                                            // replaced with a fresh GUID. This check row and every
                                            // following row at this level share the new ID until
                                            // another check or a level change.
                                            liMyOrder++;
                                            // lsMyCondition keeps the ID being replaced, which is
                                            // the ID this level had just before the check.
                                            lsMyCondition = lsMyConditionIDs[liPathActualLevel];
                                            lsMyConditionIDs[liPathActualLevel] = Guid.NewGuid().ToString();
                                            DataRow checkx64 = Details.NewRow();
                                            checkx64["id"] = Guid.NewGuid().ToString();
                                            checkx64["actiontype"] = "checkarchitecture";
                                            checkx64["order"] = liMyOrder;
                                            checkx64["level"] = liPathActualLevel;
                                            // command keeps the tag name as written, while
                                            // condition holds it in lower case, the form that the
                                            // level-drop endcheck copies.
                                            checkx64["command"] = ele.Name.ToString();
                                            checkx64["param"] = "";
                                            checkx64["path"] = "";
                                            checkx64["condition"] = ele.Name.ToString().ToLower();
                                            checkx64["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(checkx64);
                                            // Recording the tag name marks a block as open at this
                                            // level. A later sibling check, a level drop or the
                                            // end-of-tasks loop closes it.
                                            lsMyConditions[liPathActualLevel] = ele.Name.ToString();
                                            break;
                                        // languagecode follows the same pattern as x86 and x64.
                                        // Its code from the value attribute goes to command, and
                                        // 'languagecode' goes to condition.
                                        case "languagecode":
                                            string lsCheckLC = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsCheckLC = qrow.Value.ToString();
                                                }
                                            }
                                            if (lsMyConditions[liPathActualLevel] != "")
                                            {
                                                liMyOrder++;
                                                DataRow checkendlc = Details.NewRow();
                                                checkendlc["id"] = Guid.NewGuid().ToString();
                                                checkendlc["actiontype"] = "endcheck";
                                                checkendlc["order"] = liMyOrder;
                                                checkendlc["level"] = liPathActualLevel;
                                                checkendlc["command"] = "";
                                                checkendlc["param"] = "based on " + ele.Name.ToString().ToLower() + " - " + lsMyConditions[liPathActualLevel];
                                                checkendlc["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                                checkendlc["condition"] = lsMyConditions[liPathActualLevel];
                                                Details.Rows.Add(checkendlc);
                                                lsMyConditions[liPathActualLevel] = "";
                                            }
                                            liMyOrder++;
                                            lsMyCondition = lsMyConditionIDs[liPathActualLevel];
                                            lsMyConditionIDs[liPathActualLevel] = Guid.NewGuid().ToString();
                                            DataRow checklc = Details.NewRow();
                                            checklc["id"] = Guid.NewGuid().ToString();
                                            checklc["actiontype"] = "checklanguagecode";
                                            checklc["order"] = liMyOrder;
                                            checklc["level"] = liPathActualLevel;
                                            checklc["command"] = lsCheckLC;
                                            checklc["param"] = "";
                                            checklc["path"] = "";
                                            checklc["condition"] = ele.Name.ToString().ToLower();
                                            checklc["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(checklc);
                                            lsMyConditions[liPathActualLevel] = ele.Name.ToString();
                                            break;
                                        // checkvariable opens a block that tests the variable
                                        // named by var against value.
                                        case "checkvariable":
                                            // Unlike the architecture and language code branches,
                                            // the endcheck written here for a previous block
                                            // leaves condition unset.
                                            if (lsMyConditions[liPathActualLevel] != "")
                                            {
                                                liMyOrder++;
                                                DataRow checkendvar = Details.NewRow();
                                                checkendvar["id"] = Guid.NewGuid().ToString();
                                                checkendvar["actiontype"] = "endcheck";
                                                checkendvar["order"] = liMyOrder;
                                                checkendvar["level"] = liPathActualLevel;
                                                checkendvar["command"] = "";
                                                checkendvar["param"] = "based on " + ele.Name.ToString().ToLower() + " - " + lsMyConditions[liPathActualLevel];
                                                checkendvar["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                                Details.Rows.Add(checkendvar);
                                                lsMyConditions[liPathActualLevel] = "";
                                            }
                                            string lsCheckVariableVar = "";
                                            string lsCheckVariableValue = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "var")
                                                {
                                                    lsCheckVariableVar = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsCheckVariableValue = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            lsMyCondition = lsMyConditionIDs[liPathActualLevel];
                                            lsMyConditionIDs[liPathActualLevel] = Guid.NewGuid().ToString();
                                            DataRow checkvarrow = Details.NewRow();
                                            checkvarrow["id"] = Guid.NewGuid().ToString();
                                            checkvarrow["actiontype"] = ele.Name.ToString();
                                            checkvarrow["order"] = liMyOrder;
                                            checkvarrow["level"] = liPathActualLevel;
                                            checkvarrow["command"] = lsCheckVariableVar;
                                            checkvarrow["param"] = lsCheckVariableValue;
                                            checkvarrow["path"] = "";
                                            // The sub-condition is read from the serialized child
                                            // markup, lowercased and trimmed. It is recognised
                                            // only when the first child serializes starting with
                                            // exactly '<exists>' or '<notexists>'. An
                                            // empty-element tag serializes as '<exists />' and
                                            // does not match, which leaves condition as DBNull.
                                            if (string.Concat(ele.Nodes()).ToLower().Trim().StartsWith("<exists>"))
                                            {
                                                checkvarrow["condition"] = "exists";
                                            }
                                            if (string.Concat(ele.Nodes()).ToLower().Trim().StartsWith("<notexists>"))
                                            {
                                                checkvarrow["condition"] = "notexists";
                                            }
                                            checkvarrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(checkvarrow);
                                            lsMyConditions[liPathActualLevel] = ele.Name.ToString();
                                            break;
                                        // File, folder and registry checks share one branch.
                                        // actiontype keeps the tag as written, command holds
                                        // value, param holds name, path holds path and options
                                        // holds contentrequired.
                                        case "checkfile":
                                        case "checkfolder":
                                        case "checkregistry":
                                            // The endcheck written here for a previous block has
                                            // param 'based on' plus the new tag name only, and
                                            // sets no condition.
                                            if (lsMyConditions[liPathActualLevel] != "")
                                            {
                                                liMyOrder++;
                                                DataRow checkend = Details.NewRow();
                                                checkend["id"] = Guid.NewGuid().ToString();
                                                checkend["actiontype"] = "endcheck";
                                                checkend["order"] = liMyOrder;
                                                checkend["level"] = liPathActualLevel;
                                                checkend["command"] = "";
                                                checkend["param"] = "based on " + ele.Name.ToString().ToLower();
                                                checkend["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                                Details.Rows.Add(checkend);
                                                lsMyConditions[liPathActualLevel] = "";
                                            }
                                            try
                                            {
                                                lsMyCondition = lsMyConditionIDs[liPathActualLevel];
                                            }
                                            catch
                                            {
                                            }
                                            // A fresh GUID becomes this level's ID after the old
                                            // one is saved in lsMyCondition, so the check row
                                            // below opens a new group.
                                            lsMyConditionIDs[liPathActualLevel] = Guid.NewGuid().ToString();
                                            string lsCheckPath = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsCheckPath = qrow.Value.ToString();
                                                }
                                            }
                                            // Each attribute is looked up in its own pass over the
                                            // attributes, with the same lower-case matching and
                                            // last-wins rule.
                                            string lsCheckName = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "name")
                                                {
                                                    lsCheckName = qrow.Value.ToString();
                                                }
                                            }
                                            string lsCheckValue = "";
                                            string lsContentRequired = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsCheckValue = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "contentrequired")
                                                {
                                                    lsContentRequired = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow myrow = Details.NewRow();
                                            myrow["id"] = Guid.NewGuid().ToString();
                                            myrow["actiontype"] = ele.Name.ToString();
                                            myrow["order"] = liMyOrder;
                                            myrow["level"] = liPathActualLevel;
                                            myrow["command"] = lsCheckValue;
                                            myrow["param"] = lsCheckName;
                                            myrow["path"] = lsCheckPath;
                                            myrow["options"] = lsContentRequired;
                                            // Here the markup is not lowercased, so only a
                                            // lower-case '<exists>' or '<notexists>' start is
                                            // recognised. Anything else leaves condition as
                                            // DBNull.
                                            if (string.Concat(ele.Nodes()).Trim().StartsWith("<exists>"))
                                            {
                                                myrow["condition"] = "exists";
                                            }
                                            if (string.Concat(ele.Nodes()).Trim().StartsWith("<notexists>"))
                                            {
                                                myrow["condition"] = "notexists";
                                            }
                                            myrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(myrow);
                                            lsMyConditions[liPathActualLevel] = ele.Name.ToString();
                                            break;
                                        // copyfile puts source in command and destination in
                                        // param.
                                        case "copyfile":
                                            string lsCopySource = "";
                                            string lsCopyDestination = "";
                                            string lsCopyOverride = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "source")
                                                {
                                                    lsCopySource = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "destination")
                                                {
                                                    lsCopyDestination = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "overwrite")
                                                {
                                                    lsCopyOverride = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow mycopyrow = Details.NewRow();
                                            mycopyrow["id"] = Guid.NewGuid().ToString();
                                            mycopyrow["actiontype"] = "copyfile";
                                            mycopyrow["order"] = liMyOrder;
                                            mycopyrow["level"] = liPathActualLevel;
                                            mycopyrow["command"] = lsCopySource;
                                            mycopyrow["param"] = lsCopyDestination;
                                            mycopyrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(mycopyrow);
                                            break;
                                        // copyfolder maps source and destination the same way as
                                        // copyfile.
                                        case "copyfolder":
                                            string lsCopyFolderSource = "";
                                            string lsCopyFolderDestination = "";
                                            string lsCopyFolderOverride = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "source")
                                                {
                                                    lsCopyFolderSource = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "destination")
                                                {
                                                    lsCopyFolderDestination = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "overwrite")
                                                {
                                                    lsCopyFolderOverride = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow mycopyfolderrow = Details.NewRow();
                                            mycopyfolderrow["id"] = Guid.NewGuid().ToString();
                                            mycopyfolderrow["actiontype"] = "copyfolder";
                                            mycopyfolderrow["order"] = liMyOrder;
                                            mycopyfolderrow["level"] = liPathActualLevel;
                                            mycopyfolderrow["command"] = lsCopyFolderSource;
                                            mycopyfolderrow["param"] = lsCopyFolderDestination;
                                            mycopyfolderrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(mycopyfolderrow);
                                            break;
                                        // execute and executenowait share the parsing and differ
                                        // only in actiontype.
                                        case "execute":
                                        case "executenowait":
                                            string lsProcessCmd = "";
                                            string lsWindowStyle = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsProcessCmd = qrow.Value.ToString();
                                                }
                                                try
                                                {
                                                    if (qrow.Name.ToString().ToLower() == "windowstyle")
                                                    {
                                                        lsWindowStyle = qrow.Value.ToString();
                                                    }
                                                }
                                                catch
                                                {
                                                }
                                            }
                                            string lsProcessParams = "";
                                            // Arguments come from the text of every descendant
                                            // element named exactly parameter (the name lookup is
                                            // case-sensitive). They are joined with single spaces
                                            // in document order and trimmed; for example,
                                            // parameters '-s' and 'setup.ini' give '-s setup.ini'.
                                            foreach (XElement qrow in ele.Descendants("parameter"))
                                            {
                                                lsProcessParams = lsProcessParams + qrow.Value.ToString() + " ";
                                            }
                                            lsProcessParams = lsProcessParams.Trim();
                                            liMyOrder++;
                                            DataRow myexecrow = Details.NewRow();
                                            myexecrow["id"] = Guid.NewGuid().ToString();
                                            // The lower-case name selects LaunchProcess for
                                            // execute and LaunchProcessNoWait for executenowait.
                                            // windowstyle goes into options.
                                            if (ele.Name.ToString().ToLower() == "execute")
                                            {
                                                myexecrow["actiontype"] = "LaunchProcess";
                                            }
                                            else
                                            {
                                                myexecrow["actiontype"] = "LaunchProcessNoWait";
                                            }
                                            myexecrow["order"] = liMyOrder;
                                            myexecrow["level"] = liPathActualLevel;
                                            myexecrow["command"] = lsProcessCmd;
                                            myexecrow["param"] = lsProcessParams;
                                            myexecrow["options"] = lsWindowStyle;
                                            myexecrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(myexecrow);
                                            break;
                                        // sleep always has command 'sleep' and the trimmed seconds
                                        // attribute in param. The text is not checked to be a
                                        // number.
                                        case "sleep":
                                            string lsSleepCmd = "";
                                            string lsSleepParam = "";
                                            lsSleepCmd = "sleep";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "seconds")
                                                {
                                                    lsSleepParam = qrow.Value.ToString();
                                                }
                                            }
                                            lsSleepParam = lsSleepParam.Trim();
                                            liMyOrder++;
                                            DataRow mysleeprow = Details.NewRow();
                                            mysleeprow["id"] = Guid.NewGuid().ToString();
                                            mysleeprow["actiontype"] = "sleep";
                                            mysleeprow["order"] = liMyOrder;
                                            mysleeprow["level"] = liPathActualLevel;
                                            mysleeprow["command"] = lsSleepCmd;
                                            mysleeprow["param"] = lsSleepParam;
                                            mysleeprow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(mysleeprow);
                                            break;
                                        // killprocess stores the process name in command. param is
                                        // always empty here, and options is always 'hidden'.
                                        case "killprocess":
                                            string lsKillProcessName = "";
                                            string lsKillProcessParams = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "name")
                                                {
                                                    lsKillProcessName = qrow.Value.ToString();
                                                }
                                            }
                                            lsKillProcessParams = lsKillProcessParams.Trim();
                                            liMyOrder++;
                                            DataRow mykillprocessrow = Details.NewRow();
                                            mykillprocessrow["id"] = Guid.NewGuid().ToString();
                                            mykillprocessrow["actiontype"] = "killprocess";
                                            mykillprocessrow["order"] = liMyOrder;
                                            mykillprocessrow["level"] = liPathActualLevel;
                                            mykillprocessrow["command"] = lsKillProcessName;
                                            mykillprocessrow["param"] = lsKillProcessParams;
                                            mykillprocessrow["options"] = "hidden";
                                            mykillprocessrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(mykillprocessrow);
                                            break;
                                        // removeexistingsoftware keeps uninstalltype in command
                                        // and value in param.
                                        case "removeexistingsoftware":
                                            string lsUninstallType = "";
                                            string lsUninstallValue = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "uninstalltype")
                                                {
                                                    lsUninstallType = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsUninstallValue = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow myremoveexistingrow = Details.NewRow();
                                            myremoveexistingrow["id"] = Guid.NewGuid().ToString();
                                            myremoveexistingrow["actiontype"] = "removeexistingsoftware";
                                            myremoveexistingrow["order"] = liMyOrder;
                                            myremoveexistingrow["level"] = liPathActualLevel;
                                            myremoveexistingrow["command"] = lsUninstallType;
                                            myremoveexistingrow["param"] = lsUninstallValue;
                                            myremoveexistingrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(myremoveexistingrow);
                                            break;
                                        // msiexec splits its parameter children into one mode
                                        // switch, stored in command, and the remaining arguments,
                                        // joined in param.
                                        case "msiexec":
                                            string lsMSIEXECCmd = "";
                                            string lsMSIEXECParams = "";
                                            foreach (XElement qrow in ele.Descendants("parameter"))
                                            {
                                                writeToLogFile("msiexec: parameter is " + qrow.Value.ToString());
                                                bool lbFoundFlag = false;
                                                // The switches /i, /x and /p are matched as whole
                                                // values, trimmed and case-insensitive, and stored
                                                // in lower case. When several switches appear, the
                                                // last one wins.
                                                if (qrow.Value.ToLower().Trim() == "/i")
                                                {
                                                    lsMSIEXECCmd = "/i";
                                                    lbFoundFlag = true;
                                                }
                                                if (qrow.Value.ToLower().Trim() == "/x")
                                                {
                                                    lsMSIEXECCmd = "/x";
                                                    lbFoundFlag = true;
                                                }
                                                if (qrow.Value.ToLower().Trim() == "/p")
                                                {
                                                    lsMSIEXECCmd = "/p";
                                                    lbFoundFlag = true;
                                                }
                                                // Any value starting with /f counts as the switch
                                                // and is stored trimmed, in its original case, with
                                                // any letters after /f. For example, parameters
                                                // '/i', 'pkg.msi' and '/qn' yield command '/i' and
                                                // param 'pkg.msi /qn'.
                                                if (qrow.Value.ToLower().Trim().StartsWith("/f"))
                                                {
                                                    lsMSIEXECCmd = qrow.Value.Trim();
                                                    lbFoundFlag = true;
                                                }
                                                // Values that are not switches are appended with a
                                                // trailing space, and the whole string is trimmed
                                                // after the loop. If no switch is found, command
                                                // stays empty.
                                                if ((!lbFoundFlag))
                                                {
                                                    lsMSIEXECParams = lsMSIEXECParams + qrow.Value.ToString() + " ";
                                                }
                                            }
                                            lsMSIEXECParams = lsMSIEXECParams.Trim();
                                            liMyOrder++;
                                            DataRow mymsiexecrow = Details.NewRow();
                                            mymsiexecrow["id"] = Guid.NewGuid().ToString();
                                            mymsiexecrow["actiontype"] = "msiexec";
                                            mymsiexecrow["order"] = liMyOrder;
                                            mymsiexecrow["level"] = liPathActualLevel;
                                            mymsiexecrow["command"] = lsMSIEXECCmd;
                                            mymsiexecrow["param"] = lsMSIEXECParams;
                                            mymsiexecrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(mymsiexecrow);
                                            break;
                                        // writeini puts the ini file in command and packs
                                        // section|key|value into param. For example, section
                                        // 'Main', key 'Mode' and value '2' give 'Main|Mode|2'.
                                        case "writeini":
                                            string lsIniFile = "";
                                            string lsIniSection = "";
                                            string lsIniValue = "";
                                            string lsIniKRY = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "inifile")
                                                {
                                                    lsIniFile = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "section")
                                                {
                                                    lsIniSection = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "key")
                                                {
                                                    lsIniKRY = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsIniValue = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow myini = Details.NewRow();
                                            myini["id"] = Guid.NewGuid().ToString();
                                            myini["actiontype"] = "writeini";
                                            myini["order"] = liMyOrder;
                                            myini["level"] = liPathActualLevel;
                                            myini["command"] = lsIniFile;
                                            myini["param"] = lsIniSection + "|" + lsIniKRY + "|" + lsIniValue;
                                            myini["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(myini);
                                            break;
                                        // expandfolder maps source to command and destination to
                                        // param.
                                        case "expandfolder":
                                            string lsExpandSource = "";
                                            string lsExpandDestination = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "source")
                                                {
                                                    lsExpandSource = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "destination")
                                                {
                                                    lsExpandDestination = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow expandfolderrow = Details.NewRow();
                                            expandfolderrow["id"] = Guid.NewGuid().ToString();
                                            expandfolderrow["actiontype"] = "expandfolder";
                                            expandfolderrow["order"] = liMyOrder;
                                            expandfolderrow["level"] = liPathActualLevel;
                                            expandfolderrow["command"] = lsExpandSource;
                                            expandfolderrow["param"] = lsExpandDestination;
                                            expandfolderrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(expandfolderrow);
                                            break;
                                        // getvariablefromregistry stores the target variable name
                                        // in command, and the registry path and value name as
                                        // path|name in param.
                                        case "getvariablefromregistry":
                                            string lsVariableGetVarRegVar = "";
                                            string lsVariableGetVarRegPath = "";
                                            string lsVariableGetVarRegName = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "var")
                                                {
                                                    lsVariableGetVarRegVar = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsVariableGetVarRegPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "name")
                                                {
                                                    lsVariableGetVarRegName = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow getvariablefromregistryrow = Details.NewRow();
                                            getvariablefromregistryrow["id"] = Guid.NewGuid().ToString();
                                            getvariablefromregistryrow["actiontype"] = "getvariablefromregistry";
                                            getvariablefromregistryrow["order"] = liMyOrder;
                                            getvariablefromregistryrow["level"] = liPathActualLevel;
                                            getvariablefromregistryrow["command"] = lsVariableGetVarRegVar;
                                            getvariablefromregistryrow["param"] = lsVariableGetVarRegPath + "|" + lsVariableGetVarRegName;
                                            getvariablefromregistryrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(getvariablefromregistryrow);
                                            break;
                                        // removefolder takes the path attribute into command and
                                        // leaves param empty.
                                        case "removefolder":
                                            string lsRemoveFolder = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsRemoveFolder = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow removefolderrow = Details.NewRow();
                                            removefolderrow["id"] = Guid.NewGuid().ToString();
                                            removefolderrow["actiontype"] = "removefolder";
                                            removefolderrow["order"] = liMyOrder;
                                            removefolderrow["level"] = liPathActualLevel;
                                            removefolderrow["command"] = lsRemoveFolder;
                                            removefolderrow["param"] = "";
                                            removefolderrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(removefolderrow);
                                            break;
                                        // removefile takes the path attribute into command and
                                        // leaves param empty.
                                        case "removefile":
                                            string lsRemoveFile = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsRemoveFile = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow removefilerow = Details.NewRow();
                                            removefilerow["id"] = Guid.NewGuid().ToString();
                                            removefilerow["actiontype"] = "removefile";
                                            removefilerow["order"] = liMyOrder;
                                            removefilerow["level"] = liPathActualLevel;
                                            removefilerow["command"] = lsRemoveFile;
                                            removefilerow["param"] = "";
                                            removefilerow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            // A path equal to 'machvars.wms', compared in lower
                                            // case, drops the row: the break leaves before
                                            // Rows.Add. The order number was already used, so the
                                            // order sequence has a gap at that point.
                                            bool force = true;
                                            if (removefilerow["command"].ToString().ToLower() == "machvars.wms")
                                            {
                                                force = false;
                                            }
                                            if ((!force)) break;
                                            Details.Rows.Add(removefilerow);
                                            break;
                                        // removepath reads the value attribute, the same one
                                        // addpath reads.
                                        case "removepath":
                                            string lsRemovePath = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsRemovePath = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow removepathrow = Details.NewRow();
                                            removepathrow["id"] = Guid.NewGuid().ToString();
                                            removepathrow["actiontype"] = "removepath";
                                            removepathrow["order"] = liMyOrder;
                                            removepathrow["level"] = liPathActualLevel;
                                            removepathrow["command"] = lsRemovePath;
                                            removepathrow["param"] = "";
                                            removepathrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(removepathrow);
                                            break;
                                        // removeregkey joins path and name with '|' in command,
                                        // the same form addregkey uses.
                                        case "removeregkey":
                                            string lsRemoveReg = "";
                                            string lsRemoveRegName = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsRemoveReg = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "name")
                                                {
                                                    lsRemoveRegName = qrow.Value.ToString();
                                                }
                                            }
                                            // This test reads lsType, which is the section name
                                            // unless an earlier addregkey in this call replaced it
                                            // with its type attribute. When lsType is empty, both
                                            // the row and its order number are skipped.
                                            if (lsType != "")
                                            {
                                                liMyOrder++;
                                                DataRow removeregrow = Details.NewRow();
                                                removeregrow["id"] = Guid.NewGuid().ToString();
                                                removeregrow["actiontype"] = "removeregkey";
                                                removeregrow["order"] = liMyOrder;
                                                removeregrow["level"] = liPathActualLevel;
                                                removeregrow["command"] = lsRemoveReg + "|" + lsRemoveRegName;
                                                removeregrow["param"] = "";
                                                removeregrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                                Details.Rows.Add(removeregrow);
                                            }
                                            break;
                                        // removeshortcuts keeps the folder path in command and the
                                        // file name in param.
                                        case "removeshortcuts":
                                            string lsRemoveShortcutPath = "";
                                            string lsRemoveShortcutFilename = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsRemoveShortcutPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "filename")
                                                {
                                                    lsRemoveShortcutFilename = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow removeshorcutrow = Details.NewRow();
                                            removeshorcutrow["id"] = Guid.NewGuid().ToString();
                                            removeshorcutrow["actiontype"] = "removeshortcuts";
                                            removeshorcutrow["order"] = liMyOrder;
                                            removeshorcutrow["level"] = liPathActualLevel;
                                            removeshorcutrow["command"] = lsRemoveShortcutPath;
                                            removeshorcutrow["param"] = lsRemoveShortcutFilename;
                                            removeshorcutrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(removeshorcutrow);
                                            break;
                                        // removetext defaults aggressive to the text 'false' and
                                        // packs value|aggressive into param. For example, value
                                        // 'abc' with no aggressive attribute gives 'abc|false'.
                                        case "removetext":
                                            string lsRemovePathText = "";
                                            string lsRemoveValue = "";
                                            string lsRemoveAggressiv = "false";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsRemovePathText = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsRemoveValue = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "aggressive")
                                                {
                                                    lsRemoveAggressiv = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow removetextrow = Details.NewRow();
                                            removetextrow["id"] = Guid.NewGuid().ToString();
                                            removetextrow["actiontype"] = "removetext";
                                            removetextrow["order"] = liMyOrder;
                                            removetextrow["level"] = liPathActualLevel;
                                            removetextrow["command"] = lsRemovePathText;
                                            removetextrow["param"] = lsRemoveValue + "|" + lsRemoveAggressiv;
                                            removetextrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(removetextrow);
                                            break;
                                        // removefilepermission packs
                                        // permission|account|inheritance into param. That is three
                                        // fields, one fewer than addfilepermission, which also
                                        // carries replace.
                                        case "removefilepermission":
                                            string lsFileRemovePermissionPath = "";
                                            string lsFileRemovePermission = "";
                                            string lsFileRemovePermissionAccount = "";
                                            string lsFileRemovePermInheritance = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsFileRemovePermissionPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "permission")
                                                {
                                                    lsFileRemovePermission = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "account")
                                                {
                                                    lsFileRemovePermissionAccount = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "inheritance")
                                                {
                                                    lsFileRemovePermInheritance = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow ifilepermissionrow = Details.NewRow();
                                            ifilepermissionrow["id"] = Guid.NewGuid().ToString();
                                            ifilepermissionrow["actiontype"] = "removefilepermission";
                                            ifilepermissionrow["order"] = liMyOrder;
                                            ifilepermissionrow["level"] = liPathActualLevel;
                                            ifilepermissionrow["command"] = lsFileRemovePermissionPath;
                                            ifilepermissionrow["param"] = lsFileRemovePermission + "|" + lsFileRemovePermissionAccount + "|" + lsFileRemovePermInheritance;
                                            ifilepermissionrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(ifilepermissionrow);
                                            break;
                                        // replacetext keeps the file path in command and
                                        // source|destination in param, in that order.
                                        case "replacetext":
                                            string lsmReplacementPath = "";
                                            string lsmReplacementStringSource = "";
                                            string lsmReplacementStringTarget = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "path")
                                                {
                                                    lsmReplacementPath = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "source")
                                                {
                                                    lsmReplacementStringSource = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "destination")
                                                {
                                                    lsmReplacementStringTarget = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow mmyrow = Details.NewRow();
                                            mmyrow["id"] = Guid.NewGuid().ToString();
                                            mmyrow["actiontype"] = "replacetext";
                                            mmyrow["order"] = liMyOrder;
                                            mmyrow["level"] = liPathActualLevel;
                                            mmyrow["command"] = lsmReplacementPath;
                                            mmyrow["param"] = lsmReplacementStringSource + "|" + lsmReplacementStringTarget;
                                            mmyrow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(mmyrow);
                                            break;
                                        // setvariable stores the variable name in command and its
                                        // value unchanged in param.
                                        case "setvariable":
                                            string lsSetVariableVar = "";
                                            string lsSetVariableValue = "";
                                            foreach (XAttribute qrow in ele.Attributes())
                                            {
                                                if (qrow.Name.ToString().ToLower() == "var")
                                                {
                                                    lsSetVariableVar = qrow.Value.ToString();
                                                }
                                                if (qrow.Name.ToString().ToLower() == "value")
                                                {
                                                    lsSetVariableValue = qrow.Value.ToString();
                                                }
                                            }
                                            liMyOrder++;
                                            DataRow setvariablerow = Details.NewRow();
                                            setvariablerow["id"] = Guid.NewGuid().ToString();
                                            setvariablerow["actiontype"] = "setvariable";
                                            setvariablerow["order"] = liMyOrder;
                                            setvariablerow["level"] = liPathActualLevel;
                                            setvariablerow["command"] = lsSetVariableVar;
                                            setvariablerow["param"] = lsSetVariableValue;
                                            setvariablerow["conditionid"] = lsMyConditionIDs[liPathActualLevel];
                                            Details.Rows.Add(setvariablerow);
                                            break;
                                        // Unknown names add no row, including helper children such
                                        // as parameter, exists and notexists. They have already
                                        // passed through the level tracking above.
                                        default:
                                            break;
                                    }
                                    // Remembering this element's level lets the next element
                                    // detect a drop. It is set for every element, including ones
                                    // that made no row.
                                    liPathOldLevel = liPathActualLevel;
                                    lsOldPath = GetMyPath(ele);
                                    break;
                                default:
                                    break;
                            }
                        }
                        // After the last node of a tasks element, levels from the last seen level
                        // down to 1 are checked for blocks still open. Level 0 is never closed
                        // here, and lsMyConditions is not cleared, so open names carry into the
                        // next tasks element.
                        for (int i = liPathOldLevel; i > 0; i--)
                        {
                            if (lsMyConditions[i] != "")
                            {
                                // Both tests use lsMyCondition, the ID the most recent check
                                // replaced, not an ID tied to level i. An endcheck is added only
                                // if some row carries that ID and no endcheck for it exists yet.
                                // Because i plays no part in the test, at most one row is added
                                // per tasks element, at the highest open level reached.
                                if ((Details.Select("actiontype='endcheck' and conditionid='" + lsMyCondition + "'").Length == 0) && (Details.Select("conditionid='" + lsMyCondition + "'").Length != 0))
                                {
                                    liMyOrder++;
                                    DataRow checkend = Details.NewRow();
                                    checkend["id"] = Guid.NewGuid().ToString();
                                    checkend["actiontype"] = "endcheck";
                                    checkend["order"] = liMyOrder;
                                    checkend["level"] = i;
                                    checkend["command"] = "";
                                    checkend["param"] = "from level";
                                    checkend["conditionid"] = lsMyCondition;
                                    Details.Rows.Add(checkend);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while parsing or building rows lands here. The exception is only
                    // logged, and the method goes on with the rows it already has.
                    writeToLogFile("convertxmldata: " + ex.Message);
                }
                writeToLogFile("now preparing endcheck...");
                // Repair pass: every row whose actiontype starts with 'check' must have an
                // endcheck with the same conditionid. Each pass adds at most one missing endcheck
                // and restarts the scan, and the loop stops after a pass that adds none.
                bool myfoundendcheck = true;
                do
                {
                    int liMaxOrder = 0;
                    try
                    {
                        // New endchecks go after every existing row, at the highest order plus
                        // one. With orders up to 12, the first repair gets 13; the next pass sees
                        // 13 and gives 14. On an empty table, indexing [0] throws, the catch
                        // leaves 0, and the scan finds nothing to add.
                        liMaxOrder = System.Convert.ToInt32(Details.Select("", "order desc")[0]["order"]) + 1;
                    }
                    catch
                    {
                    }
                    // The row count is logged before each scan, so repeated passes show up in the
                    // log as rising counts.
                    writeToLogFile("rows: " + Details.Rows.Count.ToString());
                    myfoundendcheck = false;
                    foreach (DataRow myartefact in Details.Rows)
                    {
                        // Every check type qualifies by this prefix: checkarchitecture,
                        // checklanguagecode, checkvariable, and the file, folder and registry
                        // checks. endcheck itself does not start with 'check'.
                        if (myartefact["actiontype"].ToString().ToLower().StartsWith("check"))
                        {
                            writeToLogFile("found command: " + myartefact["actiontype"].ToString().ToLower() + "width " + myartefact["conditionid"].ToString());
                            writeToLogFile("actiontype='endcheck' and [conditionid]='" + myartefact["conditionid"].ToString() + "'");
                            writeToLogFile(Details.Select("actiontype='endcheck' and [conditionid]='" + myartefact["conditionid"].ToString() + "'").Length.ToString());
                            // conditionid is a GUID string of hex digits and hyphens, so it can go
                            // inside the quoted filter without escaping. A matching row only needs
                            // the same ID and actiontype endcheck; its level is not compared.
                            if ((Details.Select("actiontype='endcheck' and [conditionid]='" + myartefact["conditionid"].ToString() + "'").Length == 0))
                            {
                                writeToLogFile("missing endcheck for " + myartefact["conditionid"].ToString());
                                try
                                {
                                    DataRow checkend = Details.NewRow();
                                    checkend["id"] = Guid.NewGuid().ToString();
                                    checkend["actiontype"] = "endcheck";
                                    checkend["order"] = liMaxOrder;
                                    // The level is parsed from the check row's level text. If
                                    // anything here throws, the catch logs it and the scan moves
                                    // on to the next row without setting myfoundendcheck.
                                    checkend["level"] = System.Convert.ToInt32(myartefact["level"].ToString());
                                    checkend["command"] = "";
                                    checkend["param"] = "fixed";
                                    checkend["conditionid"] = myartefact["conditionid"].ToString();
                                    Details.Rows.Add(checkend);
                                    myfoundendcheck = true;
                                    // Leaving the foreach right after Rows.Add is required.
                                    // Changing the Rows collection while enumerating it makes the
                                    // enumerator throw on its next step, so the do-while starts a
                                    // fresh scan instead.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    writeToLogFile(ex.Message);
                                }
                            }
                        }
                    }
                } while (myfoundendcheck);
                writeToLogFile("end preparing endcheck...");
                // With lbNotDeep set, registry checks whose path contains '6432node\' (compared in
                // lower case) have their block taken out of use by changing conditionid to
                // 'deleted'. The rows stay in the table and keep their order.
                if (lbNotDeep)
                {
                    writeToLogFile("looking for 6432node");
                    foreach (DataRow myartefact in Details.Rows)
                    {
                        // Only checkregistry rows start this. Their actiontype is compared in
                        // lower case, so the case in which the tag was written does not matter.
                        if (myartefact["actiontype"].ToString().ToLower() == "checkregistry" && myartefact["path"].ToString().ToLower().Contains(@"6432node\"))
                        {
                            writeToLogFile("deleting all 6432node: " + myartefact["conditionid"].ToString());
                            // Select returns an array, so changing conditionid on its rows does
                            // not disturb this inner loop. The outer loop over Details.Rows is not
                            // affected either, since no row is added or removed.
                            foreach (DataRow myartefact1 in Details.Select("conditionid='" + myartefact["conditionid"].ToString() + "'"))
                            {
                                // Within the block, the rows marked are the check and endcheck
                                // rows plus any row at level 0 or 1. Rows at deeper levels keep
                                // the block's ID.
                                if (myartefact1["actiontype"].ToString().ToLower().Contains("check") || System.Convert.ToInt32(myartefact1["level"]) <= 1)
                                {
                                    // An endcheck is marked only when no checkregistry row still
                                    // carries the block's ID. That holds once the check row itself
                                    // has been marked earlier in this loop.
                                    if (myartefact1["actiontype"].ToString().ToLower() == "endcheck")
                                    {
                                        if (Details.Select("actiontype='checkregistry' and conditionid='" + myartefact1["conditionid"].ToString() + "'").Length == 0)
                                        {
                                            writeToLogFile("deleted all 6432node: " + myartefact["actiontype"].ToString());
                                            myartefact1["conditionid"] = "deleted";
                                        }
                                    }
                                    else
                                    {
                                        writeToLogFile("deleted all 6432node: " + myartefact["actiontype"].ToString());
                                        myartefact1["conditionid"] = "deleted";
                                    }
                                }
                            }
                        }
                    }
                    // AcceptChanges commits the edited rows, so their row state is Unchanged for
                    // whatever reads the table next.
                    Details.AcceptChanges();
                }
                writeToLogFile("final table: ");
                // Logs one line per row, in ascending order, as order:level followed by
                // actiontype, command, param and conditionid.
                foreach (DataRow myartefact in Details.Select("", "[order] ASC"))
                {
                    string rowtext = "";
                    rowtext = rowtext + myartefact["order"].ToString() + ":" + myartefact["level"].ToString() + "  " + myartefact["actiontype"].ToString() + "    " + myartefact["command"].ToString() + "   -   " + myartefact["param"].ToString() + "   " + myartefact["conditionid"].ToString();
                    writeToLogFile(rowtext);
                }
                writeToLogFile("end final table");
            }
            else
            {
                // The section tag was not found, so nothing is parsed and the empty table is
                // returned.
                writeToLogFile("could now find section " + lsType + " in xml");
            }
            writeToLogFile("returning " + Details.Rows.Count.ToString());
            // Row position and the order column agree, because each new row gets a larger order
            // than all earlier ones. Rows relabelled 'deleted' are still included in the returned
            // table.
            return Details;
        }
    }
}

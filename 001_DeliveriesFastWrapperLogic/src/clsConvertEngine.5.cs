/*
 * Converts one named section of a deployment XML document into a flat DataTable of numbered action
 * rows that later code can run one row at a time. ConvertXMLToDataTable walks every node under
 * each tasks element of that section in document order. Each recognised element becomes one row: a
 * check, a process launch, or a file, folder, registry, text, shortcut or permission action.
 * Combined start/end comments become marker rows. Nesting of check elements is tracked through a
 * level taken from the element path and two per-level arrays, so rows after a check at the same
 * level share its conditionid and the block is later closed by an endcheck row. After the walk, a
 * repair pass adds endcheck rows until each check has one, an optional pass relabels rows tied to
 * 6432node registry checks, and the finished table is written to the log.
 */
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Security;

namespace Deliveries.FastWrapper.Logic
{
    public partial class clsConvertEngine
    {

    /// <summary>
    /// Takes the section name to look for, the raw XML text and a flag, and returns the filled
    /// table. If the section tag is absent the table has its thirteen columns but no rows. Parse
    /// and row-building errors are logged rather than thrown, so the caller gets whatever rows were
    /// built before a failure, still passed through the endcheck repair. When lbNotDeep is true,
    /// rows tied to registry checks under 6432node paths are not removed; their conditionid is set
    /// to the text deleted.
    /// </summary>
    public static DataTable ConvertXMLToDataTable(string lsType, string lsDeployXML, bool lbNotDeep)
    {
        // The thirteen columns are the one row shape shared by every action type. command and
        // param carry the main operands, options holds an extra setting such as a window style or
        // contentrequired, and pipe-joined strings pack more than two values into a single cell.
        // Only id, order and level are given a non-string type; the others take the DataColumn
        // default of string.
        DataTable ldtTable = new DataTable();
        ldtTable.Columns.Add("id", typeof(Guid));
        ldtTable.Columns.Add("actiontype");
        // order is the running sequence number given to each row as it is built and is what the
        // log and the repair pass sort on. level is the count of condition segments in the element
        // path and is used as the index into the per-level arrays below.
        ldtTable.Columns.Add("order", typeof(int));
        ldtTable.Columns.Add("level", typeof(int));
        ldtTable.Columns.Add("command");
        ldtTable.Columns.Add("param");
        ldtTable.Columns.Add("varname");
        ldtTable.Columns.Add("pidvarname");
        ldtTable.Columns.Add("options");
        ldtTable.Columns.Add("path");
        ldtTable.Columns.Add("name");
        ldtTable.Columns.Add("condition");
        // conditionid links a check row to the action rows that follow it at the same level and to
        // the endcheck that closes the block; every lookup in this method that pairs rows does so
        // through this column.
        ldtTable.Columns.Add("conditionid", typeof(string));


        // lsConditionID holds the id a level carried just before the latest check at that level
        // replaced it. The fill-off loop after each tasks element uses it to decide whether one
        // more endcheck is needed. It stays empty until the first check element is seen.
        string lsConditionID = "";
        // laCheckType[n] names the check currently open at level n, or is empty when none is open;
        // a non-empty slot tells later code an endcheck must be written before the level is reused
        // or left. Both arrays have ten slots, so levels 0 to 9 work, and a deeper level throws
        // IndexOutOfRangeException, which the outer catch logs, ending the walk with the rows
        // built so far.
        string[] laCheckType = { "", "", "", "", "", "", "", "", "", "" };
        string[] laConditionID = { "", "", "", "", "", "", "", "", "", "" };
        // Each level starts with its own fresh id, so action rows that appear before any check at
        // a level still get a non-empty conditionid shared with their neighbours at that level.
        for (int i = 0; i < 10; i++)
        {
            laConditionID[i] = Guid.NewGuid().ToString();
        }


        //*** Start reading through XML


                writeToLogFile("does <" + lsType + "> exist in " + lsDeployXML);


        // A plain substring test on the raw text: the section must appear as an attribute-free
        // opening tag, for example install as lsType needs the exact text <install> somewhere in
        // the string. Without it the XML is not parsed at all and the empty table is returned
        // directly, skipping the repair and logging passes.
        if (lsDeployXML.Contains("<" + lsType + ">"))
        {
            try
            {

                // Malformed XML makes Parse throw; the catch at the end of this block logs the
                // message and the method continues with the repair pass on an empty table.
                XDocument xdXMLDoc = XDocument.Parse(lsDeployXML);

                writeToLogFile("parsing successful for " + lsType);

                // liOrder runs across all tasks elements and is incremented just before each row
                // is built, so the first row gets order 1 and every added row gets a distinct
                // number. A row that is built but not added leaves a gap of one.
                int liOrder = 0;
                string lsPathOld = "";
                // Only tasks elements directly under the section element are read, and the section
                // element must itself be a direct child of the root. If it sits deeper, Element
                // returns null, the Elements call throws NullReferenceException and the outer
                // catch logs it.
                foreach (XElement tasks in xdXMLDoc.Root.Element(lsType).Elements("tasks"))
                {
                    // Level tracking restarts at 0 for each tasks element, while laCheckType,
                    // laConditionID, lsConditionID and liOrder carry over from the previous one.
                    int liLevelOld = 0;

                    // DescendantNodes yields every node beneath tasks in document order, parents
                    // before children, including text nodes, which no case handles, and child
                    // elements such as parameter, exists or notexists. Those children produce no
                    // row of their own but still run the level-drop test and update liLevelOld at
                    // the end of the element case.
                    foreach (XNode xTaskItem in tasks.DescendantNodes())
                    {
                        switch (xTaskItem.NodeType)
                        {

                            // Comments act as markers: text containing " combined: start" or "
                            // combined: end", with the leading space, yields a combinedsection row
                            // at level 0 with the full comment text in param. Any other comment is
                            // ignored, and a comment containing both phrases yields two rows,
                            // start first.
                            case XmlNodeType.Comment:

                                XComment xcComment = (XComment)xTaskItem;

                                if (xcComment.Value.Contains(" combined: start"))
                                {
                                    // Each marker row takes the next order value, so it sits
                                    // between the action rows built before and after the comment
                                    // and keeps their relative position.
                                    liOrder++;
                                    DataRow ldrRowStart = ldtTable.NewRow();
                                    ldrRowStart["id"] = Guid.NewGuid().ToString();
                                    ldrRowStart["actiontype"] = "combinedsection";
                                    ldrRowStart["order"] = liOrder;
                                    ldrRowStart["level"] = 0;
                                    ldrRowStart["command"] = "";
                                    ldrRowStart["param"] = xcComment.Value;
                                    // The empty conditionid keeps marker rows out of the
                                    // conditionid<>'' lookup used when a level drops, so they are
                                    // never picked as the block an endcheck closes.
                                    ldrRowStart["conditionid"] = "";
                                    ldtTable.Rows.Add(ldrRowStart);
                                }

                                if (xcComment.Value.Contains(" combined: end"))
                                {
                                    liOrder++;
                                    DataRow ldrRowEnd = ldtTable.NewRow();
                                    ldrRowEnd["id"] = Guid.NewGuid().ToString();
                                    ldrRowEnd["actiontype"] = "combinedsection";
                                    ldrRowEnd["order"] = liOrder;
                                    ldrRowEnd["level"] = 0;
                                    ldrRowEnd["command"] = "";
                                    ldrRowEnd["param"] = xcComment.Value;
                                    ldrRowEnd["conditionid"] = "";
                                    ldtTable.Rows.Add(ldrRowEnd);
                                }

                                break;

                            case XmlNodeType.Element:

                                XElement xeAction = (XElement)xTaskItem;

                                // Diagnostic logging for each element; lsPathOld is read only here
                                // and is set at the end of the element case.
                                writeToLogFile("element is " + xeAction.Name.ToString());
                                writeToLogFile("pathactual is " + GetMyPath((XElement)xeAction));
                                writeToLogFile("pathold is " + lsPathOld);


                                // The element path is lower-cased and split on backslashes; only
                                // segments that equal a condition element name exactly
                                // (checkvariable, checkregistry, checkfile, checkfolder, x86, x64,
                                // languagecode) are copied into lsPathCondition, each followed by
                                // a backslash. All other segments, such as tasks or execute, are
                                // dropped, so the result lists only the condition wrappers in path
                                // order.
                                string lsPathAction = GetMyPath((XElement)xeAction).ToLower();
                                string lsPathCondition = "";


                                foreach (string ls1 in lsPathAction.Split(Convert.ToChar("\\")))
                                {
                                    if (ls1.ToLower() == "checkvariable") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "checkregistry") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "checkfile") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "checkfolder") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "checkvariable") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "x86") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "x64") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";
                                    if (ls1.ToLower() == "languagecode") lsPathCondition = lsPathCondition + ls1.ToString() + "\\";

                                }

                                writeToLogFile("pathcondition is " + lsPathCondition);





                                writeToLogFile("level is " + ((lsPathCondition.Split((Convert.ToChar("\\")))).Length - 1));
                                // The level counts the copied segments: splitting checkfile\x64\
                                // on the backslash gives three parts, the last one empty, so the
                                // level is 3 - 1 = 2. An empty lsPathCondition splits into a
                                // single empty part and gives level 0, which is the level of
                                // actions outside any condition.
                                int liLevel = (lsPathCondition.Split((Convert.ToChar("\\")))).Length - 1;





                                // A level lower than that of the previous element means a
                                // condition block has closed, so one endcheck is written at the
                                // old level before this element's own row. Only one endcheck is
                                // written even when the level falls by two or more; blocks still
                                // open are closed later by the fill-off loop or the repair pass.
                                if (liLevel < liLevelOld)
                                {

                                    // The endcheck takes its conditionid from the row with the
                                    // highest order whose conditionid is non-empty, which is the
                                    // last row added that carries an id. Marker rows are skipped
                                    // by the filter. If no such row exists the [0] index throws
                                    // and the outer catch ends the walk.
                                    string lsCI = ldtTable.Select("conditionid<>''", "order DESC")[0]["conditionid"].ToString();

                                    string lsCn = "";
                                    // If that id belongs to a checkarchitecture row, its condition
                                    // text (x86 or x64) is copied onto the endcheck; with several
                                    // matches the last one wins, and for any other check type lsCn
                                    // stays empty and condition is set to an empty string.
                                    foreach (DataRow dr34 in ldtTable.Select("conditionid='" + lsCI + "' and actiontype='checkarchitecture'"))
                                    {
                                        lsCn = dr34["condition"].ToString();
                                    }


                                    // The endcheck takes the next order value, so it lands after
                                    // the last row of the closed block and before the row for the
                                    // current element.
                                    liOrder++;
                                    DataRow ldrRow15 = ldtTable.NewRow();
                                    ldrRow15["id"] = Guid.NewGuid().ToString();
                                    ldrRow15["actiontype"] = "endcheck";
                                    ldrRow15["order"] = liOrder;
                                    // The endcheck takes the old, deeper level so it lines up with
                                    // the block it closes rather than with the element that
                                    // triggered it.
                                    ldrRow15["level"] = liLevelOld;
                                    ldrRow15["command"] = "";
                                    // param records what produced the endcheck: based on previous
                                    // here, based on followed by an element name when a sibling
                                    // check closes a block, from level for the fill-off loop and
                                    // fixed for the repair pass. The final log then shows which
                                    // route closed each block.
                                    ldrRow15["param"] = "based on previous";
                                    ldrRow15["conditionid"] = lsCI;
                                    ldrRow15["condition"] = lsCn;


                                    ldtTable.Rows.Add(ldrRow15);

                                    // Clearing the slot marks the old level as closed, so a later
                                    // check at that level does not write a second endcheck for the
                                    // same block.
                                    laCheckType[liLevelOld] = "";


                                }








                                // Element names are matched after lower-casing, so CheckFile and
                                // checkfile take the same case. Names not listed, including child
                                // elements like parameter or exists, produce no row. Each case
                                // that builds a row increments liOrder first and stamps the row
                                // with the current level and the conditionid active at that level.
                                switch (xeAction.Name.ToString().ToLower())
                                {

                                    // The three file-system and registry checks share one row
                                    // shape: the value attribute goes to command, name to param,
                                    // path to path and contentrequired to options, and the nested
                                    // exists or notexists element sets condition.
                                    case "checkregistry":
                                    case "checkfile":
                                    case "checkfolder":

                                        // lsCI1 captures the id of the block being closed before
                                        // the slot is overwritten a few lines down, so the
                                        // endcheck points at the previous block and not at the new
                                        // one.
                                        string lsCI1 = laConditionID[liLevel];

                                        // A check already open at this level means two sibling
                                        // checks follow each other at the same depth; the earlier
                                        // block is closed here before the new one opens. The
                                        // endcheck param records the element type that caused the
                                        // close, for example based on checkfile.
                                        if (laCheckType[liLevel] != "")
                                        {

                                            liOrder++;
                                            DataRow ldrRow127 = ldtTable.NewRow();
                                            ldrRow127["id"] = Guid.NewGuid().ToString();
                                            ldrRow127["actiontype"] = "endcheck";
                                            ldrRow127["order"] = liOrder;
                                            ldrRow127["level"] = liLevel;
                                            ldrRow127["command"] = "";
                                            ldrRow127["param"] = "based on " + xeAction.Name.ToString().ToLower();
                                            ldrRow127["conditionid"] = lsCI1;
                                            ldtTable.Rows.Add(ldrRow127);

                                            laCheckType[liLevel] = "";
                                        }

                                        // lsConditionID remembers the id being replaced at this
                                        // level so the fill-off loop after this tasks element can
                                        // test whether that block still lacks an endcheck.
                                        try
                                        {
                                            lsConditionID = laConditionID[liLevel];
                                        }
                                        catch
                                        {
                                        }
                                        // A fresh GUID opens the new block; this check row and
                                        // every later row at the same level carry it until another
                                        // check at this level replaces it.
                                        laConditionID[liLevel] = Guid.NewGuid().ToString();



                                        string lsPath = "";

                                        // Attribute names are compared lower-cased, so Path and
                                        // PATH both match; if several spellings are present, the
                                        // last one in document order wins. Every attribute read in
                                        // the cases below follows the same rule, and a missing
                                        // attribute leaves its variable as the empty string.
                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath = attr11.Value;
                                            }

                                        }

                                        string lsName = "";

                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "name")
                                            {
                                                lsName = attr11.Value;
                                            }

                                        }


                                        string lsValue = "";
                                        string lsContentRequired = "";
                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "value")
                                            {
                                                lsValue = attr11.Value;
                                            }

                                            if (attr11.Name.ToString().ToLower() == "contentrequired")
                                            {
                                                lsContentRequired = attr11.Value;
                                            }

                                        }


                                        liOrder++;
                                        DataRow ldrRow11 = ldtTable.NewRow();
                                        ldrRow11["id"] = Guid.NewGuid().ToString();
                                        // actiontype keeps the element name as written, not
                                        // lower-cased. Later lookups still find such rows because
                                        // a DataTable compares strings case-insensitively by
                                        // default and the repair pass lower-cases before testing.
                                        ldrRow11["actiontype"] = xeAction.Name.ToString();
                                        ldrRow11["order"] = liOrder;
                                        ldrRow11["level"] = liLevel;
                                        ldrRow11["command"] = lsValue;
                                        ldrRow11["param"] = lsName;
                                        ldrRow11["path"] = lsPath;
                                        ldrRow11["options"] = lsContentRequired;

                                        // string.Concat over the child nodes joins their XML text,
                                        // so the test looks at the markup of the first child:
                                        // <exists>...</exists> gives exists and
                                        // <notexists>...</notexists> gives notexists. The
                                        // comparison here is case-sensitive, and a self-closing
                                        // child serialises as <exists /> and matches neither,
                                        // leaving condition unset.
                                        if (string.Concat(xeAction.Nodes()).Trim().StartsWith("<exists>")) ldrRow11["condition"] = "exists";
                                        if (string.Concat(xeAction.Nodes()).Trim().StartsWith("<notexists>")) ldrRow11["condition"] = "notexists";

                                        // The check row carries the new id, so it is the first row
                                        // of its block when rows are grouped by conditionid.
                                        ldrRow11["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow11);

                                        // Recording the name marks this level as having an open
                                        // check, which the next sibling check, a level drop, the
                                        // fill-off loop or the repair pass will close.
                                        laCheckType[liLevel] = xeAction.Name.ToString();


                                        break;

                                    // x86 and x64 elements become checkarchitecture rows: the
                                    // element name goes to command as written and, lower-cased, to
                                    // condition, with no operands. Closing an open sibling and
                                    // opening a new conditionid work as in the file-check case.
                                    case "x86":

                                    case "x64":




                                        // Unlike the file-check case, this endcheck also copies
                                        // the closed check's type into condition and reads
                                        // laConditionID[liLevel] directly, which still holds the
                                        // old block's id because the swap happens a few lines
                                        // down.
                                        if (laCheckType[liLevel] != "")
                                        {

                                            liOrder++;
                                            DataRow ldrRow120 = ldtTable.NewRow();
                                            ldrRow120["id"] = Guid.NewGuid().ToString();
                                            ldrRow120["actiontype"] = "endcheck";
                                            ldrRow120["order"] = liOrder;
                                            ldrRow120["level"] = liLevel;
                                            ldrRow120["command"] = "";
                                            ldrRow120["param"] = "based on " + xeAction.Name.ToString().ToLower() + " - " + laCheckType[liLevel];
                                            ldrRow120["conditionid"] = laConditionID[liLevel];
                                            ldrRow120["condition"] = laCheckType[liLevel];
                                            ldtTable.Rows.Add(ldrRow120);

                                            laCheckType[liLevel] = "";
                                        }


                                        // liOrder is incremented before the id swap here rather
                                        // than just before the row is built, but the effect is the
                                        // same: one new order value for the checkarchitecture row.
                                        liOrder++;
                                        lsConditionID = laConditionID[liLevel];
                                        laConditionID[liLevel] = Guid.NewGuid().ToString();



                                        DataRow ldrRow111 = ldtTable.NewRow();
                                        ldrRow111["id"] = Guid.NewGuid().ToString();
                                        ldrRow111["actiontype"] = "checkarchitecture";
                                        ldrRow111["order"] = liOrder;
                                        ldrRow111["level"] = liLevel;
                                        ldrRow111["command"] = xeAction.Name.ToString();
                                        ldrRow111["param"] = "";
                                        ldrRow111["path"] = "";
                                        ldrRow111["condition"] = xeAction.Name.ToString().ToLower();

                                        ldrRow111["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow111);

                                        laCheckType[liLevel] = xeAction.Name.ToString();


                                        break;

                                    // languagecode becomes a checklanguagecode row whose command
                                    // is the value attribute and whose condition is the
                                    // lower-cased element name; it closes an open sibling and
                                    // opens a new block at its level just as the architecture
                                    // check does.
                                    case "languagecode":




                                        if (laCheckType[liLevel] != "")
                                        {

                                            liOrder++;
                                            DataRow ldrRow120 = ldtTable.NewRow();
                                            ldrRow120["id"] = Guid.NewGuid().ToString();
                                            ldrRow120["actiontype"] = "endcheck";
                                            ldrRow120["order"] = liOrder;
                                            ldrRow120["level"] = liLevel;
                                            ldrRow120["command"] = "";
                                            ldrRow120["param"] = "based on " + xeAction.Name.ToString().ToLower() + " - " + laCheckType[liLevel];
                                            ldrRow120["conditionid"] = laConditionID[liLevel];
                                            ldrRow120["condition"] = laCheckType[liLevel];
                                            ldtTable.Rows.Add(ldrRow120);

                                            laCheckType[liLevel] = "";
                                        }


                                        string lsLanguageCode = "";

                                        foreach (XAttribute attr100 in xeAction.Attributes())
                                        {
                                            if (attr100.Name.ToString().ToLower() == "value")
                                            {
                                                lsLanguageCode = attr100.Value;
                                            }

                                        }


                                        // The replaced id is kept in lsConditionID and a new GUID
                                        // opens the block, so this row and the rows after it at
                                        // the same level share that id.
                                        liOrder++;
                                        lsConditionID = laConditionID[liLevel];
                                        laConditionID[liLevel] = Guid.NewGuid().ToString();



                                        DataRow ldrRow1111 = ldtTable.NewRow();
                                        ldrRow1111["id"] = Guid.NewGuid().ToString();
                                        ldrRow1111["actiontype"] = "checklanguagecode";
                                        ldrRow1111["order"] = liOrder;
                                        ldrRow1111["level"] = liLevel;
                                        ldrRow1111["command"] = lsLanguageCode;
                                        ldrRow1111["param"] = "";
                                        ldrRow1111["path"] = "";
                                        ldrRow1111["condition"] = xeAction.Name.ToString().ToLower();

                                        ldrRow1111["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow1111);

                                        laCheckType[liLevel] = xeAction.Name.ToString();


                                        break;




                                    // checkvariable rows put the var attribute in command and
                                    // value in param. The endcheck written for a still-open
                                    // sibling here leaves condition unset, unlike the architecture
                                    // and language cases.
                                    case "checkvariable":

                                        if (laCheckType[liLevel] != "")
                                        {

                                            liOrder++;
                                            DataRow ldrRow120 = ldtTable.NewRow();
                                            ldrRow120["id"] = Guid.NewGuid().ToString();
                                            ldrRow120["actiontype"] = "endcheck";
                                            ldrRow120["order"] = liOrder;
                                            ldrRow120["level"] = liLevel;
                                            ldrRow120["command"] = "";
                                            ldrRow120["param"] = "based on " + xeAction.Name.ToString().ToLower() + " - " + laCheckType[liLevel];
                                            ldrRow120["conditionid"] = laConditionID[liLevel];
                                            ldtTable.Rows.Add(ldrRow120);

                                            laCheckType[liLevel] = "";
                                        }

                                        string lsVariableName = "";
                                        string lsVariableValue = "";

                                        foreach (XAttribute attr12 in xeAction.Attributes())
                                        {
                                            if (attr12.Name.ToString().ToLower() == "var")
                                            {
                                                lsVariableName = attr12.Value;
                                            }

                                            if (attr12.Name.ToString().ToLower() == "value")
                                            {
                                                lsVariableValue = attr12.Value;
                                            }

                                        }

                                        liOrder++;
                                        lsConditionID = laConditionID[liLevel];
                                        laConditionID[liLevel] = Guid.NewGuid().ToString();

                                        DataRow ldrRow12 = ldtTable.NewRow();
                                        ldrRow12["id"] = Guid.NewGuid().ToString();
                                        ldrRow12["actiontype"] = xeAction.Name.ToString();
                                        ldrRow12["order"] = liOrder;
                                        ldrRow12["level"] = liLevel;
                                        ldrRow12["command"] = lsVariableName;
                                        ldrRow12["param"] = lsVariableValue;
                                        ldrRow12["path"] = "";



                                        // Here the child markup is lower-cased before the test, so
                                        // <Exists>...</Exists> also gives exists, unlike the
                                        // file-check case; a self-closing child still matches
                                        // neither.
                                        if (string.Concat(xeAction.Nodes()).ToLower().Trim().StartsWith("<exists>")) ldrRow12["condition"] = "exists";
                                        if (string.Concat(xeAction.Nodes()).ToLower().Trim().StartsWith("<notexists>")) ldrRow12["condition"] = "notexists";

                                        ldrRow12["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow12);

                                        laCheckType[liLevel] = xeAction.Name.ToString();

                                        break;

                                    // execute and executenowait differ only in actiontype,
                                    // LaunchProcess or LaunchProcessNoWait. The path attribute
                                    // becomes command and windowstyle becomes options; arguments
                                    // come from nested parameter elements.
                                    case "execute":
                                    case "executenowait":
                                        string lsPath1 = "";
                                        string lsWindowStyle1 = "";


                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath1 = attr11.Value;
                                            }

                                            try
                                            {
                                                if (attr11.Name.ToString().ToLower() == "windowstyle")
                                                {
                                                    lsWindowStyle1 = attr11.Value;
                                                }
                                            }
                                            catch
                                            {
                                            }


                                        }

                                        string lsParameterValue = "";

                                        // Every descendant parameter element, at any depth, adds
                                        // its text followed by a space, and the Trim below drops
                                        // the trailing one: parameters /S and /norestart give "/S
                                        // /norestart". No quoting is added, so a single parameter
                                        // containing a space reads the same as two parameters.
                                        foreach (XElement xeParameter in xeAction.Descendants("parameter"))
                                        {
                                            lsParameterValue = lsParameterValue + xeParameter.Value.ToString() + " ";

                                        }

                                        lsParameterValue = lsParameterValue.Trim();


                                        liOrder++;
                                        DataRow ldrRow110 = ldtTable.NewRow();
                                        ldrRow110["id"] = Guid.NewGuid().ToString();
                                        // The comparison uses the lower-cased name, so Execute
                                        // also maps to LaunchProcess; the only other name that
                                        // reaches this case is executenowait.
                                        if (xeAction.Name.ToString().ToLower() == "execute")
                                        {
                                            ldrRow110["actiontype"] = "LaunchProcess";
                                        }
                                        else
                                        {
                                            ldrRow110["actiontype"] = "LaunchProcessNoWait";
                                        }


                                        ldrRow110["order"] = liOrder;
                                        ldrRow110["level"] = liLevel;
                                        ldrRow110["command"] = lsPath1;
                                        ldrRow110["param"] = lsParameterValue;

                                        ldrRow110["options"] = lsWindowStyle1;


                                        // Action rows carry the conditionid active at their level,
                                        // tying them to the latest check opened at that level, or
                                        // to the level's starting id if none has been.
                                        ldrRow110["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow110);

                                        break;


                                    // sleep stores the literal word sleep in command and the
                                    // trimmed seconds attribute, still as text, in param; a
                                    // missing attribute leaves param empty and nothing checks that
                                    // the value is a number.
                                    case "sleep":
                                        string lsDummy = "";
                                        string lsSleepValue = "";
                                        lsDummy = "sleep";

                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "seconds")
                                            {
                                                lsSleepValue = attr11.Value;
                                            }
                                        }

                                        lsSleepValue = lsSleepValue.Trim();


                                        liOrder++;
                                        DataRow ldrRow1100 = ldtTable.NewRow();
                                        ldrRow1100["id"] = Guid.NewGuid().ToString();



                                        ldrRow1100["actiontype"] = "sleep";


                                        ldrRow1100["order"] = liOrder;
                                        ldrRow1100["level"] = liLevel;
                                        ldrRow1100["command"] = lsDummy;
                                        ldrRow1100["param"] = lsSleepValue;

                                        ldrRow1100["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow1100);

                                        break;

                                    // killprocess takes the process from the name attribute into
                                    // command. lsWindowStyle1P keeps its empty start value, so
                                    // param ends up empty, and options is fixed to hidden for
                                    // every row of this type.
                                    case "killprocess":
                                        string lsPath1P = "";
                                        string lsWindowStyle1P = "";


                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "name")
                                            {
                                                lsPath1P = attr11.Value;
                                            }

                                        }

                                        lsWindowStyle1P = lsWindowStyle1P.Trim();


                                        liOrder++;
                                        DataRow ldrRow110P = ldtTable.NewRow();
                                        ldrRow110P["id"] = Guid.NewGuid().ToString();



                                        ldrRow110P["actiontype"] = "killprocess";


                                        ldrRow110P["order"] = liOrder;
                                        ldrRow110P["level"] = liLevel;
                                        ldrRow110P["command"] = lsPath1P;
                                        ldrRow110P["param"] = lsWindowStyle1P;
                                        ldrRow110P["options"] = "hidden";

                                        ldrRow110P["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow110P);

                                        break;


                                    // removeexistingsoftware passes the uninstalltype attribute as
                                    // command and value as param, without checking or changing
                                    // either.
                                    case "removeexistingsoftware":
                                        string lsRemoveType = "";
                                        string lsRemoveParam = "";


                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {
                                            if (attr11.Name.ToString().ToLower() == "uninstalltype")
                                            {
                                                lsRemoveType = attr11.Value;
                                            }
                                            if (attr11.Name.ToString().ToLower() == "value")
                                            {
                                                lsRemoveParam = attr11.Value;
                                            }
                                        }



                                        liOrder++;
                                        DataRow ldrRow130 = ldtTable.NewRow();
                                        ldrRow130["id"] = Guid.NewGuid().ToString();
                                        ldrRow130["actiontype"] = "removeexistingsoftware";
                                        ldrRow130["order"] = liOrder;
                                        ldrRow130["level"] = liLevel;
                                        ldrRow130["command"] = lsRemoveType;
                                        ldrRow130["param"] = lsRemoveParam;
                                        ldrRow130["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow130);

                                        break;






                                    // msiexec separates the operation switch from the other
                                    // parameters: a parameter equal to /i, /x or /p, trimmed and
                                    // in any case, or one starting with /f becomes command, and
                                    // the rest are joined with spaces into param. Example:
                                    // parameters /i, setup.msi and /qn give command /i and param
                                    // "setup.msi /qn".
                                    case "msiexec":
                                        string lsType1 = "";
                                        string lsMSIParameters = "";


                                        foreach (XElement xeI1 in xeAction.Descendants("parameter"))
                                        {

                                            writeToLogFile("msiexec: parameter is " + xeI1.Value.ToString());

                                            bool lbIParam = false;
                                            if (xeI1.Value.ToLower().Trim() == "/i")
                                            {
                                                lsType1 = "/i";
                                                lbIParam = true;
                                            }
                                            if (xeI1.Value.ToLower().Trim() == "/x")
                                            {
                                                lsType1 = "/x";
                                                lbIParam = true;
                                            }
                                            if (xeI1.Value.ToLower().Trim() == "/p")
                                            {
                                                lsType1 = "/p";
                                                lbIParam = true;
                                            }
                                            // A /f parameter keeps its own trimmed text, including
                                            // its case and any letters after /f, while /i, /x and
                                            // /p are stored in lower case. If several switches
                                            // appear, the last one wins and the earlier ones are
                                            // left out of both columns.
                                            if (xeI1.Value.ToLower().Trim().StartsWith("/f"))
                                            {
                                                lsType1 = xeI1.Value.Trim();
                                                lbIParam = true;
                                            }
                                            // Only values that matched none of the switches are
                                            // appended, untrimmed, with a trailing space that the
                                            // Trim after the loop removes from the end.
                                            if (lbIParam == false)
                                                lsMSIParameters = lsMSIParameters + xeI1.Value.ToString() + " ";


                                        }

                                        lsMSIParameters = lsMSIParameters.Trim();



                                        liOrder++;
                                        DataRow ldrRow125 = ldtTable.NewRow();
                                        ldrRow125["id"] = Guid.NewGuid().ToString();
                                        ldrRow125["actiontype"] = "msiexec";
                                        ldrRow125["order"] = liOrder;
                                        ldrRow125["level"] = liLevel;
                                        ldrRow125["command"] = lsType1;
                                        ldrRow125["param"] = lsMSIParameters;
                                        ldrRow125["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow125);

                                        break;



                                    // copyfile maps the source attribute to command and
                                    // destination to param, giving the same layout as copyfolder.
                                    case "copyfile":



                                        string lsSource = "";
                                        string lsTarget = "";
                                        string lsOverwrite = "";
                                        foreach (XAttribute attr66 in xeAction.Attributes())
                                        {

                                            if (attr66.Name.ToString().ToLower() == "source")
                                            {
                                                lsSource = attr66.Value;
                                            }
                                            if (attr66.Name.ToString().ToLower() == "destination")
                                            {
                                                lsTarget = attr66.Value;
                                            }
                                            if (attr66.Name.ToString().ToLower() == "overwrite")
                                            {
                                                lsOverwrite = attr66.Value;
                                            }


                                        }

                                        liOrder++;
                                        DataRow ldrRow1160 = ldtTable.NewRow();
                                        ldrRow1160["id"] = Guid.NewGuid().ToString();
                                        ldrRow1160["actiontype"] = "copyfile";
                                        ldrRow1160["order"] = liOrder;
                                        ldrRow1160["level"] = liLevel;
                                        ldrRow1160["command"] = lsSource;
                                        ldrRow1160["param"] = lsTarget;
                                        ldrRow1160["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow1160);


                                        break;




                                    // addfolder needs only the path attribute, stored in command;
                                    // param is left unset.
                                    case "addfolder":



                                        string lsPath11 = "";
                                        foreach (XAttribute attr666 in xeAction.Attributes())
                                        {

                                            if (attr666.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath11 = attr666.Value;
                                            }

                                        }

                                        liOrder++;
                                        DataRow ldrRow119 = ldtTable.NewRow();
                                        ldrRow119["id"] = Guid.NewGuid().ToString();
                                        ldrRow119["actiontype"] = "addfolder";
                                        ldrRow119["order"] = liOrder;
                                        ldrRow119["level"] = liLevel;
                                        ldrRow119["command"] = lsPath11;
                                        ldrRow119["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow119);


                                        break;


                                    // removeshortcuts stores the path attribute in command and
                                    // filename in param.
                                    case "removeshortcuts":


                                        string lsPath12 = "";
                                        string lsFileName12 = "";
                                        foreach (XAttribute attr7 in xeAction.Attributes())
                                        {

                                            if (attr7.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath12 = attr7.Value;
                                            }
                                            if (attr7.Name.ToString().ToLower() == "filename")
                                            {
                                                lsFileName12 = attr7.Value;
                                            }



                                        }

                                        liOrder++;
                                        DataRow ldrRow122 = ldtTable.NewRow();
                                        ldrRow122["id"] = Guid.NewGuid().ToString();
                                        ldrRow122["actiontype"] = "removeshortcuts";
                                        ldrRow122["order"] = liOrder;
                                        ldrRow122["level"] = liLevel;
                                        ldrRow122["command"] = lsPath12;
                                        ldrRow122["param"] = lsFileName12;
                                        ldrRow122["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow122);

                                        break;


                                    // setvariable stores the variable name from var in command and
                                    // the value attribute in param.
                                    case "setvariable":



                                        string lsVarName = "";
                                        string lsVarValue = "";
                                        foreach (XAttribute attr11 in xeAction.Attributes())
                                        {

                                            if (attr11.Name.ToString().ToLower() == "var")
                                            {
                                                lsVarName = attr11.Value;
                                            }
                                            if (attr11.Name.ToString().ToLower() == "value")
                                            {
                                                lsVarValue = attr11.Value;
                                            }



                                        }


                                        liOrder++;
                                        DataRow ldrRow12311 = ldtTable.NewRow();
                                        ldrRow12311["id"] = Guid.NewGuid().ToString();
                                        ldrRow12311["actiontype"] = "setvariable";
                                        ldrRow12311["order"] = liOrder;
                                        ldrRow12311["level"] = liLevel;
                                        ldrRow12311["command"] = lsVarName;
                                        ldrRow12311["param"] = lsVarValue;
                                        ldrRow12311["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow12311);

                                        break;




                                    // getvariablefromregistry stores the name of the variable to
                                    // fill in command and packs the registry location into param.
                                    case "getvariablefromregistry":


                                        string lsVar = "";
                                        string lsPath13 = "";
                                        string lsName13 = "";
                                        foreach (XAttribute attr12 in xeAction.Attributes())
                                        {
                                            if (attr12.Name.ToString().ToLower() == "var")
                                            {
                                                lsVar = attr12.Value;
                                            }
                                            if (attr12.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath13 = attr12.Value;
                                            }
                                            if (attr12.Name.ToString().ToLower() == "name")
                                            {
                                                lsName13 = attr12.Value;
                                            }


                                        }


                                        liOrder++;
                                        DataRow ldrRow12312 = ldtTable.NewRow();
                                        ldrRow12312["id"] = Guid.NewGuid().ToString();
                                        ldrRow12312["actiontype"] = "getvariablefromregistry";
                                        ldrRow12312["order"] = liOrder;
                                        ldrRow12312["level"] = liLevel;
                                        ldrRow12312["command"] = lsVar;

                                        // Path and value name are pipe-joined: path SOFTWARE\App
                                        // and name Version give SOFTWARE\App|Version; an empty
                                        // name still leaves the trailing pipe, as in
                                        // SOFTWARE\App|.
                                        ldrRow12312["param"] = lsPath13 + "|" + lsName13;


                                        ldrRow12312["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow12312);

                                        break;







                                    // expandfolder stores the source attribute in command and
                                    // destination in param.
                                    case "expandfolder":



                                        string lsPathSource = "";
                                        string lsPathDestination = "";
                                        foreach (XAttribute attr12 in xeAction.Attributes())
                                        {

                                            if (attr12.Name.ToString().ToLower() == "source")
                                            {
                                                lsPathSource = attr12.Value;
                                            }
                                            if (attr12.Name.ToString().ToLower() == "destination")
                                            {
                                                lsPathDestination = attr12.Value;
                                            }



                                        }

                                        liOrder++;
                                        DataRow ldrRow12310 = ldtTable.NewRow();
                                        ldrRow12310["id"] = Guid.NewGuid().ToString();
                                        ldrRow12310["actiontype"] = "expandfolder";
                                        ldrRow12310["order"] = liOrder;
                                        ldrRow12310["level"] = liLevel;
                                        ldrRow12310["command"] = lsPathSource;
                                        ldrRow12310["param"] = lsPathDestination;
                                        ldrRow12310["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow12310);

                                        break;



                                    // copyfolder mirrors copyfile: source to command and
                                    // destination to param.
                                    case "copyfolder":




                                        string lsSourceP = "";
                                        string lsTargetP = "";
                                        string lsOverwriteP = "";
                                        foreach (XAttribute attr66 in xeAction.Attributes())
                                        {

                                            if (attr66.Name.ToString().ToLower() == "source")
                                            {
                                                lsSourceP = attr66.Value;
                                            }
                                            if (attr66.Name.ToString().ToLower() == "destination")
                                            {
                                                lsTargetP = attr66.Value;
                                            }
                                            if (attr66.Name.ToString().ToLower() == "overwrite")
                                            {
                                                lsOverwriteP = attr66.Value;
                                            }


                                        }

                                        liOrder++;
                                        DataRow ldrRow11601 = ldtTable.NewRow();
                                        ldrRow11601["id"] = Guid.NewGuid().ToString();
                                        ldrRow11601["actiontype"] = "copyfolder";
                                        ldrRow11601["order"] = liOrder;
                                        ldrRow11601["level"] = liLevel;
                                        ldrRow11601["command"] = lsSourceP;
                                        ldrRow11601["param"] = lsTargetP;
                                        ldrRow11601["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow11601);


                                        break;



                                    // removefile stores the path attribute in command and an empty
                                    // param.
                                    case "removefile":




                                        string lsSource1 = "";

                                        foreach (XAttribute attr66 in xeAction.Attributes())
                                        {

                                            if (attr66.Name.ToString().ToLower() == "path")
                                            {
                                                lsSource1 = attr66.Value;
                                            }


                                        }

                                        liOrder++;
                                        DataRow ldrRow1161 = ldtTable.NewRow();
                                        ldrRow1161["id"] = Guid.NewGuid().ToString();
                                        ldrRow1161["actiontype"] = "removefile";
                                        ldrRow1161["order"] = liOrder;
                                        ldrRow1161["level"] = liLevel;
                                        ldrRow1161["command"] = lsSource1;
                                        ldrRow1161["param"] = "";
                                        ldrRow1161["conditionid"] = laConditionID[liLevel];



                                        bool lbAddRow1 = true;


                                        // A path equal to machvars.wms, in any case and with no
                                        // folder part, is dropped: the row is built but never
                                        // added. liOrder was already incremented, so the order
                                        // sequence gets a gap of one at this point.
                                        if (ldrRow1161["command"].ToString().ToLower() == "machvars.wms") lbAddRow1 = false;

                                        if (lbAddRow1 == false) break;

                                        ldtTable.Rows.Add(ldrRow1161);


                                        break;


                                    // removefolder stores the path attribute in command and an
                                    // empty param.
                                    case "removefolder":



                                        string lsPath1111 = "";
                                        foreach (XAttribute attr666 in xeAction.Attributes())
                                        {

                                            if (attr666.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath1111 = attr666.Value;
                                            }

                                        }

                                        liOrder++;
                                        DataRow ldrRow1191 = ldtTable.NewRow();
                                        ldrRow1191["id"] = Guid.NewGuid().ToString();
                                        ldrRow1191["actiontype"] = "removefolder";
                                        ldrRow1191["order"] = liOrder;
                                        ldrRow1191["level"] = liLevel;
                                        ldrRow1191["command"] = lsPath1111;
                                        ldrRow1191["param"] = "";
                                        ldrRow1191["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow1191);


                                        break;




                                    // addpath stores the value attribute in command with an empty
                                    // param.
                                    case "addpath":



                                        string lsValue1 = "";
                                        foreach (XAttribute attr666 in xeAction.Attributes())
                                        {

                                            if (attr666.Name.ToString().ToLower() == "value")
                                            {
                                                lsValue1 = attr666.Value;
                                            }

                                        }

                                        liOrder++;
                                        DataRow ldrRow118 = ldtTable.NewRow();
                                        ldrRow118["id"] = Guid.NewGuid().ToString();
                                        ldrRow118["actiontype"] = "addpath";
                                        ldrRow118["order"] = liOrder;
                                        ldrRow118["level"] = liLevel;
                                        ldrRow118["command"] = lsValue1;
                                        ldrRow118["param"] = "";
                                        ldrRow118["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow118);


                                        break;



                                    // removepath uses the same layout as addpath: value in
                                    // command, empty param.
                                    case "removepath":



                                        string lsValue11 = "";
                                        foreach (XAttribute attr666 in xeAction.Attributes())
                                        {

                                            if (attr666.Name.ToString().ToLower() == "value")
                                            {
                                                lsValue11 = attr666.Value;
                                            }

                                        }

                                        liOrder++;
                                        DataRow ldrRow1181 = ldtTable.NewRow();
                                        ldrRow1181["id"] = Guid.NewGuid().ToString();
                                        ldrRow1181["actiontype"] = "removepath";
                                        ldrRow1181["order"] = liOrder;
                                        ldrRow1181["level"] = liLevel;
                                        ldrRow1181["command"] = lsValue11;
                                        ldrRow1181["param"] = "";
                                        ldrRow1181["conditionid"] = laConditionID[liLevel];

                                        ldtTable.Rows.Add(ldrRow1181);


                                        break;


                                    // addregkey packs path|name into command and type|value into
                                    // param. Example: path HKLM\Soft, name Ver, type REG_SZ and
                                    // value 1 give command HKLM\Soft|Ver and param REG_SZ|1.
                                    case "addregkey":




                                        string lsPat113 = "";
                                        string lsKeyName = "";
                                        string lsKeyValue = "";

                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPat113 = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "name")
                                            {
                                                lsKeyName = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "value")
                                            {
                                                lsKeyValue = attr4.Value;
                                            }
                                            // The type attribute is stored in lsType, the
                                            // parameter that held the section name, so from here
                                            // on lsType holds the last type read by an addregkey
                                            // element rather than the section name.
                                            if (attr4.Name.ToString().ToLower() == "type")
                                            {
                                                lsType = attr4.Value;
                                            }


                                        }
                                        // The row is added only when lsType is non-empty. Without
                                        // a type attribute lsType keeps its earlier value, either
                                        // the section name or a previous addregkey type, and that
                                        // value is what goes into the first field of param.
                                        if (lsType != "")
                                        {
                                            liOrder++;
                                            DataRow ldrRow123 = ldtTable.NewRow();
                                            ldrRow123["id"] = Guid.NewGuid().ToString();
                                            ldrRow123["actiontype"] = "addregkey";
                                            ldrRow123["order"] = liOrder;
                                            ldrRow123["level"] = liLevel;
                                            ldrRow123["command"] = lsPat113 + "|" + lsKeyName;
                                            ldrRow123["param"] = lsType + "|" + lsKeyValue;
                                            ldrRow123["conditionid"] = laConditionID[liLevel];
                                            ldtTable.Rows.Add(ldrRow123);
                                        }

                                        break;



                                    // abort stores the exitcode attribute in command as text; when
                                    // the attribute is absent the default text 0 is used, and
                                    // param is always empty.
                                    case "abort":



                                        string lsExit = "0";
                                        foreach (XAttribute attr767 in xeAction.Attributes())
                                        {

                                            if (attr767.Name.ToString().ToLower() == "exitcode")
                                            {
                                                lsExit = attr767.Value;
                                            }

                                        }

                                        liOrder++;
                                        DataRow ldrRow167 = ldtTable.NewRow();
                                        ldrRow167["id"] = Guid.NewGuid().ToString();
                                        ldrRow167["actiontype"] = "abort";
                                        ldrRow167["order"] = liOrder;
                                        ldrRow167["level"] = liLevel;
                                        ldrRow167["command"] = lsExit;
                                        ldrRow167["param"] = "";
                                        ldrRow167["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow167);


                                        break;


                                    // removeregkey packs path|name into command and leaves param
                                    // empty.
                                    case "removeregkey":


                                        string lsPathRemove = "";
                                        string lsKeyNameRemove = "";


                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPathRemove = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "name")
                                            {
                                                lsKeyNameRemove = attr4.Value;
                                            }


                                        }

                                        // This test reads lsType, which holds either the section
                                        // name or the type attribute of the last addregkey seen,
                                        // so the row is added whenever that value is non-empty.
                                        if (lsType != "")
                                        {
                                            liOrder++;
                                            DataRow ldrRow16 = ldtTable.NewRow();
                                            ldrRow16["id"] = Guid.NewGuid().ToString();
                                            ldrRow16["actiontype"] = "removeregkey";
                                            ldrRow16["order"] = liOrder;
                                            ldrRow16["level"] = liLevel;
                                            ldrRow16["command"] = lsPathRemove + "|" + lsKeyNameRemove;
                                            ldrRow16["param"] = "";
                                            ldrRow16["conditionid"] = laConditionID[liLevel];
                                            ldtTable.Rows.Add(ldrRow16);
                                        }

                                        break;



                                    // addshortcut keeps the path attribute in command and builds
                                    // param from the destination plus optional extra fields.
                                    case "addshortcut":




                                        string lsPathS = "";
                                        string lsDestination = "";
                                        string lsWorkdir = "";
                                        string lsIconPath = "";
                                        // iconindex defaults to the text 0, so the long form of
                                        // param always has a value in that slot.
                                        string lsIconIndex = "0";
                                        string lsDescription = "";
                                        string lsArgument = "";


                                        foreach (XAttribute attr48 in xeAction.Attributes())
                                        {

                                            if (attr48.Name.ToString().ToLower() == "path")
                                            {
                                                lsPathS = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "destination")
                                            {
                                                lsDestination = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "workdir")
                                            {
                                                lsWorkdir = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "iconpath")
                                            {
                                                lsIconPath = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "iconindex")
                                            {
                                                lsIconIndex = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "description")
                                            {
                                                lsDescription = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "arguments")
                                            {
                                                lsArgument = attr48.Value;
                                            }



                                        }

                                        liOrder++;
                                        DataRow ldrRow165 = ldtTable.NewRow();
                                        ldrRow165["id"] = Guid.NewGuid().ToString();
                                        ldrRow165["actiontype"] = "addshortcut";
                                        ldrRow165["order"] = liOrder;
                                        ldrRow165["level"] = liLevel;
                                        ldrRow165["command"] = lsPathS;

                                        writeToLogFile("addshortcut: workdir " + lsWorkdir);
                                        writeToLogFile("addshortcut: iconpath " + lsIconPath);
                                        writeToLogFile("addshortcut: arguments " + lsArgument);

                                        string lsParam = lsDestination;
                                        // param is just the destination unless workdir, iconpath
                                        // or arguments is set; then six pipe-joined fields follow
                                        // in the fixed order
                                        // destination|workdir|iconpath|iconindex|description|arguments.
                                        // A description on its own does not select the long form
                                        // and is then left out. Example: destination D and
                                        // arguments -x give D|||0||-x.
                                        if (lsWorkdir != "" || lsIconPath != "" || lsArgument != "")
                                        {
                                            lsParam = lsDestination + "|" + lsWorkdir + "|" + lsIconPath + "|" + lsIconIndex + "|" + lsDescription + "|" + lsArgument;
                                        }

                                        writeToLogFile("addshortcut: param " + lsParam);

                                        ldrRow165["param"] = lsParam;


                                        ldrRow165["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow165);


                                        break;


                                    // writeini stores the ini file path in command and
                                    // section|key|value in param; missing attributes leave empty
                                    // fields but all three positions remain.
                                    case "writeini":




                                        string lsIniFile = "";
                                        string lsSection = "";
                                        string lsKeyI = "";
                                        string lsValueI = "";

                                        foreach (XAttribute attr48 in xeAction.Attributes())
                                        {

                                            if (attr48.Name.ToString().ToLower() == "inifile")
                                            {
                                                lsIniFile = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "section")
                                            {
                                                lsSection = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "key")
                                            {
                                                lsKeyI = attr48.Value;
                                            }
                                            if (attr48.Name.ToString().ToLower() == "value")
                                            {
                                                lsValueI = attr48.Value;
                                            }


                                        }

                                        liOrder++;
                                        DataRow ldrRow121 = ldtTable.NewRow();
                                        ldrRow121["id"] = Guid.NewGuid().ToString();
                                        ldrRow121["actiontype"] = "writeini";
                                        ldrRow121["order"] = liOrder;
                                        ldrRow121["level"] = liLevel;
                                        ldrRow121["command"] = lsIniFile;
                                        ldrRow121["param"] = lsSection + "|" + lsKeyI + "|" + lsValueI;
                                        ldrRow121["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow121);

                                        break;

                                    // addtext stores the path attribute in command and the value
                                    // attribute in param.
                                    case "addtext":




                                        string lsPathAddText = "";
                                        string lsValueAddText = "";


                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPathAddText = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "value")
                                            {
                                                lsValueAddText = attr4.Value;
                                            }


                                        }

                                        liOrder++;
                                        DataRow ldrRow126 = ldtTable.NewRow();
                                        ldrRow126["id"] = Guid.NewGuid().ToString();
                                        ldrRow126["actiontype"] = "addtext";
                                        ldrRow126["order"] = liOrder;
                                        ldrRow126["level"] = liLevel;
                                        ldrRow126["command"] = lsPathAddText;
                                        ldrRow126["param"] = lsValueAddText;
                                        ldrRow126["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow126);

                                        break;


                                    // removetext stores path in command and value|aggressive in
                                    // param.
                                    case "removetext":




                                        string lsPathRemoveText = "";
                                        string lsValueRemoveText = "";

                                        // aggressive defaults to the text false, so param always
                                        // has two fields, for example abc|false when the attribute
                                        // is absent.
                                        string lsAggressive = "false";
                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPathRemoveText = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "value")
                                            {
                                                lsValueRemoveText = attr4.Value;
                                            }

                                            if (attr4.Name.ToString().ToLower() == "aggressive")
                                            {
                                                lsAggressive = attr4.Value;
                                            }

                                        }

                                        liOrder++;
                                        DataRow ldrRow128 = ldtTable.NewRow();
                                        ldrRow128["id"] = Guid.NewGuid().ToString();
                                        ldrRow128["actiontype"] = "removetext";
                                        ldrRow128["order"] = liOrder;
                                        ldrRow128["level"] = liLevel;
                                        ldrRow128["command"] = lsPathRemoveText;
                                        ldrRow128["param"] = lsValueRemoveText + "|" + lsAggressive;
                                        ldrRow128["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow128);

                                        break;







                                    // replacetext stores path in command and the source and
                                    // destination attributes, pipe-joined, in param.
                                    case "replacetext":




                                        string lsPathReplaceText = "";
                                        string lsValueReplaceText = "";
                                        string lsValueReplaceText2 = "";

                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPathReplaceText = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "source")
                                            {
                                                lsValueReplaceText = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "destination")
                                            {
                                                lsValueReplaceText2 = attr4.Value;
                                            }


                                        }

                                        liOrder++;
                                        DataRow ldrRow129 = ldtTable.NewRow();
                                        ldrRow129["id"] = Guid.NewGuid().ToString();
                                        ldrRow129["actiontype"] = "replacetext";
                                        ldrRow129["order"] = liOrder;
                                        ldrRow129["level"] = liLevel;
                                        ldrRow129["command"] = lsPathReplaceText;
                                        ldrRow129["param"] = lsValueReplaceText + "|" + lsValueReplaceText2;
                                        ldrRow129["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow129);

                                        break;



                                    // addfilepermission stores the path attribute in command.
                                    case "addfilepermission":




                                        string lsPathF = "";
                                        string lsPermission = "";
                                        string lsAccount = "";
                                        string lsReplace = "";
                                        string lsInheritance = "";

                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPathF = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "permission")
                                            {
                                                lsPermission = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "account")
                                            {
                                                lsAccount = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "replace")
                                            {
                                                lsReplace = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "inheritance")
                                            {
                                                lsInheritance = attr4.Value;
                                            }

                                        }
                                        liOrder++;
                                        DataRow ldrRow162 = ldtTable.NewRow();
                                        ldrRow162["id"] = Guid.NewGuid().ToString();
                                        ldrRow162["actiontype"] = "addfilepermission";
                                        ldrRow162["order"] = liOrder;
                                        ldrRow162["level"] = liLevel;
                                        ldrRow162["command"] = lsPathF;
                                        // The four fields keep fixed positions
                                        // permission|account|replace|inheritance; a missing
                                        // attribute leaves its field empty, as in Read|Users||.
                                        ldrRow162["param"] = lsPermission + "|" + lsAccount + "|" + lsReplace + "|" + lsInheritance;
                                        ldrRow162["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow162);

                                        break;



                                    // removefilepermission uses the addfilepermission layout
                                    // without the replace field: path in command and
                                    // permission|account|inheritance in param.
                                    case "removefilepermission":




                                        string lsPath1F = "";
                                        string lsPermission1 = "";
                                        string lsAccount1 = "";
                                        string lsInheritance1 = "";

                                        foreach (XAttribute attr4 in xeAction.Attributes())
                                        {

                                            if (attr4.Name.ToString().ToLower() == "path")
                                            {
                                                lsPath1F = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "permission")
                                            {
                                                lsPermission1 = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "account")
                                            {
                                                lsAccount1 = attr4.Value;
                                            }
                                            if (attr4.Name.ToString().ToLower() == "inheritance")
                                            {
                                                lsInheritance1 = attr4.Value;
                                            }

                                        }
                                        liOrder++;
                                        DataRow ldrRow1622 = ldtTable.NewRow();
                                        ldrRow1622["id"] = Guid.NewGuid().ToString();
                                        ldrRow1622["actiontype"] = "removefilepermission";
                                        ldrRow1622["order"] = liOrder;
                                        ldrRow1622["level"] = liLevel;
                                        ldrRow1622["command"] = lsPath1F;
                                        ldrRow1622["param"] = lsPermission1 + "|" + lsAccount1 + "|" + lsInheritance1;
                                        ldrRow1622["conditionid"] = laConditionID[liLevel];
                                        ldtTable.Rows.Add(ldrRow1622);

                                        break;







                                }



                                // Every element, including those that produced no row, updates
                                // liLevelOld, so the next element's level-drop test compares
                                // against the element just visited.
                                liLevelOld = liLevel;
                                lsPathOld = GetMyPath((XElement)xTaskItem);

                                break;



                        }
                    }



                    //*** fill off missing endcheck ***
                    for (int i = liLevelOld; i > 0; i--)
                    {

                        // After a tasks element ends, levels from the last one down to 1 are
                        // tested; an endcheck at level i is added only if a check is open there,
                        // no endcheck yet carries lsConditionID and some row does. The added row
                        // carries lsConditionID, so later iterations fail the second test and this
                        // loop adds at most one row per tasks element; other open blocks are left
                        // to the repair pass.
                        if (laCheckType[i] != "" && ldtTable.Select("actiontype='endcheck' and conditionid='" + lsConditionID + "'").Length == 0 && ldtTable.Select("conditionid='" + lsConditionID + "'").Length != 0)
                        {
                            liOrder++;
                            DataRow ldrRow180 = ldtTable.NewRow();
                            ldrRow180["id"] = Guid.NewGuid().ToString();
                            ldrRow180["actiontype"] = "endcheck";
                            ldrRow180["order"] = liOrder;
                            ldrRow180["level"] = i;
                            ldrRow180["command"] = "";
                            ldrRow180["param"] = "from level";
                            ldrRow180["conditionid"] = lsConditionID;

                            ldtTable.Rows.Add(ldrRow180);

                        }

                    }







                }

            }
            catch (Exception exc)
            {
                // Any exception during parsing or row building is logged and swallowed; rows
                // already added stay in the table and processing continues with the repair pass.
                writeToLogFile("convertxmldata: " + exc.Message);

            }



            //****make sure all check have endcheck -> otherwise error with singlerow execution

                        writeToLogFile("now preparing endcheck...");
                        // The repair pass makes sure each check row has an endcheck, matching by
                        // conditionid rather than by order or level, so it also covers blocks the
                        // walk left open.
                        bool lbAdjustOrder=true;

                        do
                        {
                            int lOrder = 0;

                            try
                            {
                                // A new endcheck goes after every existing row, at the highest
                                // order plus one. On an empty table the [0] index throws, the
                                // catch leaves lOrder at 0, and the scan below finds nothing to
                                // fix.
                                lOrder = Convert.ToInt32(ldtTable.Select("", "order desc")[0]["order"]) + 1; //get max order

                            }
                            catch
                            {
                            }

                            writeToLogFile("rows: " + ldtTable.Rows.Count);


                            // The flag is cleared on each pass and set only when a row is added,
                            // so the do loop stops after the first pass that adds nothing.
                            lbAdjustOrder = false;


                            foreach (DataRow drOrig11 in ldtTable.Rows)
                            {
                                // Every actiontype starting with check, in any case, counts:
                                // checkregistry, checkfile, checkfolder, checkvariable,
                                // checkarchitecture and checklanguagecode. endcheck and
                                // combinedsection do not.
                                if (drOrig11["actiontype"].ToString().ToLower().StartsWith("check"))
                                {
                                    //order is often wrong, so we use conditionid



                                    writeToLogFile("found command: " + drOrig11["actiontype"].ToString().ToLower() + "width " + drOrig11["conditionid"].ToString()    );
                                    writeToLogFile("actiontype='endcheck' and [conditionid]='" + drOrig11["conditionid"].ToString() + "'");
                                    writeToLogFile(ldtTable.Select("actiontype='endcheck' and [conditionid]='" + drOrig11["conditionid"].ToString() + "'").Length.ToString());

                                    // A check needs fixing only when no endcheck anywhere in the
                                    // table shares its conditionid; several check rows with the
                                    // same id are all satisfied by one endcheck.
                                    if (ldtTable.Select("actiontype='endcheck' and [conditionid]='" + drOrig11["conditionid"].ToString() + "'").Length == 0)
                                    {
                                        writeToLogFile("missing endcheck for " + drOrig11["conditionid"].ToString());

                                        try
                                        {


                                            DataRow ldrRow1801 = ldtTable.NewRow();
                                            ldrRow1801["id"] = Guid.NewGuid().ToString();
                                            ldrRow1801["actiontype"] = "endcheck";
                                            // Example: with orders 1 to 12 and two unclosed
                                            // checks, the first pass adds an endcheck with order
                                            // 13 and the next pass, recomputing the maximum, adds
                                            // one with order 14; a third pass finds nothing and
                                            // ends the loop.
                                            ldrRow1801["order"] = lOrder;
                                            // The endcheck copies the check's level so it lines up
                                            // with the block it closes.
                                            ldrRow1801["level"] = Convert.ToInt32(drOrig11["level"].ToString());
                                            ldrRow1801["command"] = "";
                                            ldrRow1801["param"] = "fixed";
                                            ldrRow1801["conditionid"] = drOrig11["conditionid"].ToString();

                                            ldtTable.Rows.Add(ldrRow1801);

                                            lbAdjustOrder=true;
                                            // Adding to Rows while a foreach enumerates it makes
                                            // the next step of the enumerator throw
                                            // InvalidOperationException, so the scan stops after
                                            // one addition and the do loop restarts with a fresh
                                            // enumerator and a fresh maximum order.
                                            break;

                                        }
                                        catch (Exception exc)
                                        {
                                            // If building the row fails, the error is logged, the
                                            // flag stays false for this row, and the scan moves on
                                            // to the next row.
                                            writeToLogFile(exc.Message);
                                        }




                                    }


                                }
                            }




                        } while (lbAdjustOrder==true);

                        writeToLogFile("end preparing endcheck...");



                        // With lbNotDeep set, registry checks whose path contains 6432node\ in any
                        // case are neutralised by setting conditionid to the text deleted on
                        // related rows. Rows are not removed and keep their order and level.
                        if (lbNotDeep == true)
                        {
                            // *** remove 6432node
                            writeToLogFile("looking for 6432node");

                            foreach (DataRow drC in ldtTable.Rows)
                            {
                                // Only checkregistry rows are tested here, and only their path
                                // column, which holds the path attribute read when the row was
                                // built.
                                if (drC["actiontype"].ToString().ToLower() == "checkregistry" && drC["path"].ToString().ToLower().Contains("6432node\\"))
                                {
                                    writeToLogFile("deleting all 6432node: " + drC["conditionid"].ToString());

                                    // Only rows sharing the check's conditionid are considered; a
                                    // row is relabelled if its actiontype contains check or its
                                    // level is 0 or 1. Deeper action rows that are not checks keep
                                    // their id.
                                    foreach (DataRow drC0 in ldtTable.Select("conditionid='" + drC["conditionid"].ToString() + "'"))
                                    {
                                        if (drC0["actiontype"].ToString().ToLower().Contains("check") || Convert.ToInt32(drC0["level"]) <= 1)
                                        {
                                            // endcheck also contains check, so it reaches this
                                            // branch, but it is relabelled only when no
                                            // checkregistry row still carries this conditionid,
                                            // that is, when the check row itself has already been
                                            // relabelled earlier in this inner loop; otherwise it
                                            // keeps the id.
                                            if (drC0["actiontype"].ToString().ToLower() == "endcheck")
                                            {
                                                //we want to delete the endcheck if nothing is left -> command exists/notexists may not applied.
                                                if (ldtTable.Select("actiontype='checkregistry' and conditionid='" +  drC0["conditionid"].ToString() + "'").Length==0)
                                                {
                                                    writeToLogFile("deleted all 6432node: " + drC["actiontype"].ToString());
                                                    drC0["conditionid"] = "deleted";
                                                }
                                            }
                                            else
                                            {
                                                writeToLogFile("deleted all 6432node: " + drC["actiontype"].ToString());
                                                // Setting a field value does not add or remove rows,
                                                // so the outer foreach over Rows keeps enumerating
                                                // after the change.
                                                drC0["conditionid"] = "deleted";
                                            }


                                        }

                                    }


                                }

                            }

                            // AcceptChanges commits the relabelled values, so every row's RowState
                            // is Unchanged when the table is returned.
                            ldtTable.AcceptChanges();
                        }
                        writeToLogFile("final table: ");

                        // The final table is logged sorted by order ascending, one line per row in
                        // the form order:level actiontype command - param conditionid.
                        foreach (DataRow drOrig11 in ldtTable.Select("", "[order] ASC"))
                        {
                            string lsLog4 = "";
                            lsLog4 = lsLog4 + drOrig11["order"].ToString() + ":" + drOrig11["level"].ToString() + "  " + drOrig11["actiontype"].ToString() + "    " + drOrig11["command"].ToString() + "   -   " + drOrig11["param"].ToString() + "   " + drOrig11["conditionid"].ToString();

                            writeToLogFile(lsLog4);

                        }

                        writeToLogFile("end final table");






        } else
            {

                                // Reached only when the literal section tag is missing from the
                                // text; the table returned then has columns but no rows.
                                writeToLogFile("could now find section " + lsType + " in xml");

            }
        // The same table instance is returned on every path, so the caller never receives null.
        return ldtTable;


        }


    }
}

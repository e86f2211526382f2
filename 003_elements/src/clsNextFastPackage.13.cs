/*
 * Turns one named section of a deployment XML document into a flat DataTable of numbered action
 * rows, with one row for most recognised task elements plus endcheck rows that close conditional
 * blocks. The section's tasks elements are walked node by node in document order. For each
 * element, the number of enclosing condition elements (checkregistry, checkfile, checkfolder,
 * checkvariable, x86, x64, languagecode) becomes its level, and per-level arrays track which
 * condition id each row belongs to and whether a block is still open. Three passes follow the
 * walk: one closes a block still open at the end, one adds an endcheck for any check row without
 * one, and, when asked, one marks checkregistry blocks whose path contains 6432node as deleted.
 * Progress and the finished table are written through writeToLogFile.
 */
using System;
using System.Data;
using System.Xml.Linq;
using System.Xml;
using System.Linq;
using System.Xml.XPath;
using System.IO.Compression;
using Process = System.Diagnostics.Process;
using Newtonsoft.Json;
using System.Web;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Web.UI;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Resources;
using System.Xml.Xsl;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Windows.Forms.VisualStyles;
using System.Security.Policy;
using OffregLib;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Runtime.Remoting.Messaging;

namespace elements
{
    public partial class clsNextFastPackage
    {  

        /// <summary>
        /// Returns a table that always has the thirteen columns added below, even when the section
        /// is missing or parsing fails. lsType names the child of the document root to read,
        /// lsDeployXML is the XML as text, and lbNotDeep switches on the 6432node pass near the
        /// end. Exceptions from parsing or from single elements are logged and swallowed rather
        /// than passed to the caller, so an empty or partial table is a possible result.
        /// </summary>
        public static DataTable ConvertXMLToDataTable(string lsType, string lsDeployXML, Boolean lbNotDeep)
        {

            DataTable dtReturn = new DataTable();

            //required attributes
            dtReturn.Columns.Add("id", typeof(Guid));
            // actiontype holds the name written by each case below, mostly in lower case.
            // LaunchProcess and LaunchProcessNoWait are mixed case, and rows from checkregistry,
            // checkfile, checkfolder and checkvariable keep the element's own casing. The later
            // passes either lower-case the value or use Select, whose comparisons ignore case
            // unless the table's CaseSensitive is set.
            dtReturn.Columns.Add("actiontype");
            // order is the sequence number taken from intOrder during the walk. The endcheck
            // fix-up pass numbers its rows past the current maximum, and the final log sorts on
            // this column.
            dtReturn.Columns.Add("order", typeof(Int32));
            // level counts the condition elements enclosing an element, 0 for top-level tasks; an
            // endcheck carries the level of the block it closes.
            dtReturn.Columns.Add("level", typeof(Int32));
            // command and param are packed per action type; where a case needs more than two
            // values it joins them with a pipe inside one column, as the cases below show.
            dtReturn.Columns.Add("command");
            dtReturn.Columns.Add("param");
            dtReturn.Columns.Add("varname");
            dtReturn.Columns.Add("pidvarname");
            // options is filled only by killprocess (fixed to hidden), by the
            // checkregistry/checkfile/checkfolder case (the contentrequired attribute) and by the
            // execute cases (the windowstyle attribute).
            dtReturn.Columns.Add("options");
            // path is written by the checkregistry/checkfile/checkfolder case from its path
            // attribute and set to empty by the other check cases; action cases put their paths in
            // command instead.
            dtReturn.Columns.Add("path");
            dtReturn.Columns.Add("name");
            // condition holds exists or notexists for the file, folder, registry and variable
            // checks, x86 or x64 for architecture checks, languagecode for language checks, and is
            // copied onto some endcheck rows.
            dtReturn.Columns.Add("condition");
            // conditionid groups a check row, the actions governed by it and the endcheck that
            // closes it; every pass after the walk pairs rows through this value.
            dtReturn.Columns.Add("conditionid", typeof(string));


            // Holds the condition id that was current at a level just before the latest check
            // element replaced it. Only the last assignment survives, and the close-out loop after
            // the walk tests this one id.
            string tblConditionIdtableold = "";

            // checkold[n] is non-empty while a block opened at level n still awaits its endcheck,
            // and then holds that check's element name. The ten slots allow levels 0 to 9; a
            // deeper element throws inside the per-element try, is logged, and yields no row.
            string[] checkold = new string[10] { "", "", "", "", "", "", "", "", "","" };
            string[] checknew = new string[10] { "", "", "", "", "", "", "", "", "", "" };
            // checknew[n] is the condition id given to rows at level n. Seeding each slot with a
            // fresh GUID means actions outside any condition still get a non-empty id, which the
            // level-drop lookup and the endcheck filters depend on; top-level actions share
            // checknew[0] until a check at that level replaces it.
            for (int i = 0; i < 10; i++)
            {
                checknew[i] = Guid.NewGuid().ToString();
            }
           

            writeToLogFile("does <" + lsType + "> exist in " + lsDeployXML, false);
            // The section is found by a plain, case-sensitive substring test on the opening tag.
            // An opening tag that carries attributes, or a self-closing one, fails the test, and
            // the method logs and returns the empty table.
            if (lsDeployXML.Contains("<" + lsType + ">"))
            {

                try
                {
                
                    // XDocument.Parse throws on malformed XML. The outer catch below handles that
                    // exception, and the endcheck and 6432node passes still run over whatever rows
                    // exist before the table is returned.
                    XDocument xmlDoc = XDocument.Parse(lsDeployXML);

                    writeToLogFile("parsing successful for " + lsType, false);


                    // Each case increments intOrder before using it, so numbering starts at 1. It
                    // is not reset between tasks elements, so order numbers keep rising across the
                    // whole section.
                    int intOrder = 0;
                    // -if elements can be nested multiple levels with if statements, we need a more complicated method to add an  -end-if.
                    // -we add a end-if when the level drop or when the same level but different value
                    // -we need to track what needs an end-if
                    int intLevel = 0;
                    // strPathOld is read only by the log line further down, so it plays no part in
                    // deciding levels.
                    string strPathOld = "";



                    // Get the first level of tasks
                    foreach (XElement newChild in xmlDoc.Root.Element(lsType).Elements("tasks"))
                    {

                        // Level tracking restarts for each tasks element, but checkold, checknew
                        // and intOrder carry over. A block left open at the end of one tasks
                        // element is therefore still recorded as open when the next one begins.
                        intLevel = 0;

                        // DescendantNodes yields elements, text nodes and comments below tasks in
                        // document order, depth first. Nested helpers such as parameter, exists
                        // and notexists are therefore visited as elements in their own right and
                        // take part in the level tracking, even though the switch writes no row
                        // for them.
                        foreach (XNode node in newChild.DescendantNodes())
                        {

                            switch (node.NodeType)
                            {
                                case XmlNodeType.Element:  //1
                                    // Each element is handled inside its own try, so a failure
                                    // loses only that element's row; the catch at the end logs the
                                    // message and the walk goes on with the next node.
                                    try
                                    {

                                        XElement actionChild = (XElement)node;
                                        {

                                            writeToLogFile("element is " + actionChild.Name.ToString(), false);
                                            writeToLogFile("pathactual is " + GetMyPath(actionChild), false);
                                            writeToLogFile("pathold is " + strPathOld, false);

                                            // The path from GetMyPath is lower-cased here, while
                                            // the logged copy above is not; the loop below treats
                                            // the result as segments separated by backslashes.
                                            string strPath1 = GetMyPath(actionChild).ToLower();

                                            string strPathCondition = "";

                                            // Builds strPathCondition by appending, in path order,
                                            // each segment that matches one of the condition names
                                            // in these tests, each followed by a backslash;
                                            // segments for ordinary actions and containers are
                                            // dropped.
                                            foreach (String s in strPath1.Split(Convert.ToChar("\\")))
                                            {
                                                if (s.ToLower() == "checkvariable")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "checkregistry")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "checkfile")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "checkfolder")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "checkvariable")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "x86")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "x64")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }
                                                if (s.ToLower() == "languagecode")
                                                {
                                                    strPathCondition = strPathCondition + s.ToString() + "\\";
                                                }

                                            }

                                            writeToLogFile("pathcondition is " + strPathCondition, false);


                                            writeToLogFile("level is " + (strPathCondition.Split(Convert.ToChar("\\")).Length - 1).ToString(), false);


                                            // Splitting on the backslash yields one more piece
                                            // than there are separators, so subtracting one counts
                                            // the appended entries. Example: a path whose
                                            // condition segments are x64 and then checkfile gives
                                            // x64\checkfile\, which splits into x64, checkfile and
                                            // an empty string, so the level is 3 - 1 = 2. A path
                                            // with no condition segment gives the empty string,
                                            // one piece, level 0.
                                            int intLevelNew = strPathCondition.Split(Convert.ToChar("\\")).Length - 1;

                                            // When this element sits at fewer condition levels
                                            // than the previous element, the block that was left
                                            // gets one endcheck at the previous level, even if the
                                            // level fell by more than one. Example: moving from an
                                            // action at level 2 to one at level 1 writes one
                                            // endcheck at level 2.
                                            if (intLevelNew < intLevel)    // level was reduce->unstack 1 pathsep
                                            {
                                                // Select returns rows with a non-empty conditionid,
                                                // sorted by order descending, so entry 0 is the most
                                                // recently numbered such row. Its conditionid, held
                                                // in the variable named order, is the id being
                                                // closed. Combined-section markers carry an empty id
                                                // and are never picked. If no row qualifies,
                                                // indexing [0] throws and the per-element catch
                                                // drops this element.
                                                string order = dtReturn.Select("conditionid<>''", "order DESC")[0]["conditionid"].ToString();

                                                string condition = "";
                                                // If the id being closed belongs to a
                                                // checkarchitecture row, its condition (x86 or x64)
                                                // is copied onto the endcheck; for other kinds of
                                                // block, condition stays empty.
                                                foreach (DataRow r in dtReturn.Select("conditionid='" + order + "' and actiontype='checkarchitecture'"))
                                                {
                                                    condition = r["condition"].ToString();
                                                }

                                                intOrder++;
                                                // add an end of if condition
                                                {
                                                    DataRow drNew = dtReturn.NewRow();
                                                    drNew["id"] = Guid.NewGuid().ToString();
                                                    drNew["actiontype"] = "endcheck";
                                                    drNew["order"] = intOrder;
                                                    drNew["level"] = intLevel;
                                                    drNew["command"] = "";
                                                    drNew["param"] = "based on previous";
                                                    drNew["conditionid"] = order;
                                                    drNew["condition"] = condition;
                                                    dtReturn.Rows.Add(drNew);
                                                    // Clearing the flag at the old level stops a later
                                                    // check at that level from writing a second endcheck
                                                    // for the block just closed.
                                                    checkold[intLevel] = "";
                                                }

                                            }






                                                // Element names are compared in lower case. Names
                                                // that match no case, such as parameter, exists or
                                                // notexists, add no row but still reach the level
                                                // update after the switch.
                                                switch (actionChild.Name.ToString().ToLower())
                                                {
                                                   

                                                    //create entry for sleep action.
                                                    case "sleep":
                                                        {
                                                            string command = "";
                                                            string seconds = "";
                                                    
                                                            // A sleep row stores the fixed command sleep and the
                                                            // trimmed seconds attribute as param; a missing
                                                            // attribute leaves param empty. Like each action
                                                            // case below, the row takes intLevelNew as its level
                                                            // and the current id of that level as conditionid,
                                                            // which groups it with the innermost block enclosing
                                                            // it.
                                                            command = "sleep";
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                              

                                                                // Attribute names are compared after lower-casing.
                                                                // If an element has two attributes that differ only
                                                                // in case, the later one in document order wins.
                                                                if (attrib.Name.ToString().ToLower() == "seconds")
                                                                {
                                                                    seconds = attrib.Value;
                                                                }

                                                            }

                                                            seconds = seconds.Trim();

                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "sleep";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = command;
                                                                drNew["param"] = seconds;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        
                                                        }
                                                        break;


                                                    //create entry for killprocess action.
                                                    case "killprocess":
                                                        {
                                                            string strName = "";
                                                            string strPid = "";
                                                         


                                                            // The name attribute becomes command and options is
                                                            // fixed to hidden; this loop reads no other
                                                            // attribute.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                              


                                                                if (attrib.Name.ToString().ToLower() == "name")
                                                                {
                                                                    strName = attrib.Value;
                                                                }

                                                            }



                                                            strPid = strPid.Trim();

                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "killprocess";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = strName;
                                                                drNew["param"] = strPid;
                                                                drNew["options"] = "hidden";
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;

                                               
                                                    case "removeexistingsoftware":
                                                        {
                                                            string uninstalltype = "";
                                                            string value = "";
                                                         


                                                            // The uninstalltype attribute becomes command and
                                                            // value becomes param, both passed through
                                                            // untrimmed.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "uninstalltype")
                                                                {
                                                                    uninstalltype = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    value = attrib.Value;
                                                                }
                                                            }



                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removeexistingsoftware";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = uninstalltype;
                                                                drNew["param"] = value;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;



                                                    case "msiexec":
                                                        {
                                                        string command = "";
                                                        string parameter = "";
                                                     
                                                          

                                                        // Walks each element named exactly parameter
                                                        // anywhere below msiexec, in document order, not
                                                        // just direct children. /i, /x, /p and any value
                                                        // starting with /f are taken as the command, and a
                                                        // later switch replaces an earlier one. Every other
                                                        // value is appended to parameter followed by a
                                                        // space.
                                                        foreach (XElement attrib in actionChild.Descendants("parameter"))
                                                        {
                                                            writeToLogFile("msiexec: parameter is " + attrib.Value.ToString(), false);

                                                            bool isMsiExecParameter = false;
                                                            if (attrib.Value.ToLower().Trim() == "/i")
                                                            {
                                                                command = "/i";
                                                                isMsiExecParameter = true;
                                                            }

                                                            if (attrib.Value.ToLower().Trim() == "/x")
                                                            {
                                                                command = "/x";
                                                                isMsiExecParameter = true;
                                                            }

                                                            if (attrib.Value.ToLower().Trim() == "/p")
                                                            {
                                                                command = "/p";
                                                                isMsiExecParameter = true;
                                                            }
                                                            // A value starting with /f is kept trimmed in its
                                                            // own casing with any suffix, for example /Fa stays
                                                            // /Fa. /i, /x and /p must match exactly after
                                                            // trimming and lower-casing and are stored in lower
                                                            // case.
                                                            if (attrib.Value.ToLower().Trim().StartsWith("/f"))
                                                            {
                                                                command = attrib.Value.Trim();
                                                                isMsiExecParameter = true;
                                                            }

                                                            if (!isMsiExecParameter)
                                                            {
                                                              parameter = parameter + attrib.Value.ToString() + " ";
                                                            }
                                                        }


                                                       

                                                        // Example: parameters /I, setup.msi and /qn give
                                                        // command /i and, after this trim, param setup.msi
                                                        // /qn. With no switch among the parameters, command
                                                        // stays empty.
                                                        parameter = parameter.Trim();

                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "msiexec";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = command;
                                                                drNew["param"] = parameter;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;

                                                    case "copyfile":
                                                        {
                                                            string source = "";
                                                            string destination = "";

                                                           
                                                            // The source attribute becomes command and
                                                            // destination becomes param.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "source")
                                                                {
                                                                    source = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "destination")
                                                                {
                                                                    destination = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "overwrite")
                                                                {
                                                                    string overwrite = attrib.Value;
                                                                }

                                                            }



                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "copyfile";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = source;
                                                                drNew["param"] = destination;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;


                                                    //add folder
                                                    case "addfolder":
                                                        {
                                                            string path = "";

                                                           
                                                            // Only command is set for addfolder. param is never
                                                            // assigned here, so it holds DBNull rather than the
                                                            // empty string that cases like removefolder write.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                            }

                                                        

                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "addfolder";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;


                                                        //removeshortcuts
                                                    case "removeshortcuts":
                                                        {
                                                            string path = "";
                                                            string shortcutname = "";

                                                            // The path attribute becomes command and the
                                                            // filename attribute becomes param.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "filename")
                                                                {
                                                                    shortcutname = attrib.Value;
                                                                }

                                                            }
                                                         



                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removeshortcuts";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = shortcutname;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;


                                                  
    

                                                //set variable
                                                case "setvariable":
                                                        {
                                                            string var = "";
                                                            string value = "";

                                                           
                                                            // The var attribute names the variable and goes to
                                                            // command; value goes to param unchanged.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "var")
                                                                {
                                                                    var = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    value = attrib.Value;
                                                                }



                                                            }


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "setvariable";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = var;
                                                                drNew["param"] = value;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;


                                                    case "getvariablefromregistry":
                                                        {
                                                            string var = "";
                                                            string path = "";
                                                            string name = "";

                                                            

                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "var")
                                                                {
                                                                    var = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "name")
                                                                {
                                                                    name = attrib.Value;
                                                                }

                                                            }
                                                           


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "getvariablefromregistry";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = var;
                                                                // command is the target variable, and param joins
                                                                // the path and name attributes with a pipe. For
                                                                // example, path Software\App and name Ver give
                                                                // Software\App|Ver.
                                                                drNew["param"] = path + "|" +  name;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;



                                                    case "expandfolder":
                                                        {

                                                            string source = "";
                                                            string destination = "";



                                                            // Same layout as copyfile: source goes to command
                                                            // and destination to param.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "source")
                                                                {
                                                                    source = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "destination")
                                                                {
                                                                    destination = attrib.Value;
                                                                }



                                                            }



                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "expandfolder";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = source;
                                                                drNew["param"] = destination;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;



                                                    // copyfolder             





                                                    case "copyfolder":
                                                        {

                                                            string source = "";
                                                            string destination = "";



                                                            // Same layout as copyfile: source goes to command
                                                            // and destination to param.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "source")
                                                                {
                                                                    source = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "destination")
                                                                {
                                                                    destination = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "overwrite")
                                                                {
                                                                    string overwrite = attrib.Value;
                                                                }

                                                            }



                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "copyfolder";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = source;
                                                                drNew["param"] = destination;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;


                                                        //removefile

                                                    case "removefile":
                                                        {
                                                            string path = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                            

                                                            }

                                                           


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removefile";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = "";
                                                                drNew["conditionid"] = checknew[intLevelNew];

                                                                bool isDelete = true;
                                                                // A removefile row whose path is exactly
                                                                // machvars.wms, ignoring case, is built but not
                                                                // added. intOrder was already incremented, so the
                                                                // skipped row leaves a gap in the order sequence,
                                                                // and consumers cannot assume consecutive numbers.
                                                                if (drNew["command"].ToString().ToLower() == "machvars.wms")
                                                                {
                                                                    isDelete = false;
                                                                }

                                                            if (isDelete)
                                                            {
                                                                dtReturn.Rows.Add(drNew);
                                                            }
                                                        }

                                                        }
                                                        break;


                                                    //removefolder

                                                    case "removefolder":
                                                        {
                                                            string path = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                               
                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                            }


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removefolder";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = "";
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }


                                                        }
                                                        break;



                                                    //add path
                                                    case "addpath":
                                                        {
                                                            string path = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {
                                                               
                                                                // The entry to add is read from the value attribute,
                                                                // not path; param is set to the empty string.
                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                            }


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "addpath";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = "";
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;


                                                    //removepath
                                                    case "removepath":
                                                        {
                                                            string path = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                
                                                                // As with addpath, the value attribute supplies
                                                                // command and param is empty.
                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                            }


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removepath";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = "";
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;



                                                    case "addregkey":
                                                        {
                                                            string path = "";
                                                            string name = "";
                                                            string value = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {
                                                              
                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "name")
                                                                {
                                                                    name = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    value = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "type")
                                                                {
                                                                    // The type attribute is stored in lsType, the
                                                                    // method's own parameter. The section lookup in the
                                                                    // outer foreach was evaluated before the walk began,
                                                                    // so this does not change which section is read, but
                                                                    // the new value remains for the elements that
                                                                    // follow.
                                                                    lsType = attrib.Value;
                                                                }



                                                            }
                                                           

                                                            // The row is written only when lsType is non-empty.
                                                            // command joins path and name, and param joins
                                                            // lsType and value, each with a pipe. For example,
                                                            // path HKLM\Software\X, name Ver, type string and
                                                            // value 1 give command HKLM\Software\X|Ver and param
                                                            // string|1.
                                                            if (lsType != "")
                                                            {


                                                                intOrder++;
                                                                {
                                                                    DataRow drNew = dtReturn.NewRow();
                                                                    drNew["id"] = Guid.NewGuid().ToString();
                                                                    drNew["actiontype"] = "addregkey";
                                                                    drNew["order"] = intOrder;
                                                                    drNew["level"] = intLevelNew;
                                                                    drNew["command"] = path + "|" + name;
                                                                    drNew["param"] = lsType + "|" + value;
                                                                    drNew["conditionid"] = checknew[intLevelNew];
                                                                    dtReturn.Rows.Add(drNew);
                                                                }
                                                            }

                                                        }
                                                        break;


                                                    // ABORT
                                                    case "abort":
                                                        {
                                                            // exitcode defaults to the text 0 when the attribute
                                                            // is absent and goes into command as a string.
                                                            string exitcode = "0";

                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "exitcode")
                                                                {
                                                                    exitcode = attrib.Value;
                                                                }
                                                            }

                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "abort";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = exitcode;
                                                                drNew["param"] = "";
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }
                                                        }
                                                        break;

                                                    case "removeregkey":
                                                        {
                                                            string path = "";
                                                            string name = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {
                                                               

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "name")
                                                                {
                                                                    name = attrib.Value;
                                                                }

                                                            }

                                                          
                                                            // command is path and name joined with a pipe, and
                                                            // param is empty. The row is written only when
                                                            // lsType, shared with the addregkey case above, is
                                                            // non-empty.
                                                            if (lsType != "")
                                                            {
                                                                intOrder++;
                                                                {
                                                                    DataRow drNew = dtReturn.NewRow();
                                                                    drNew["id"] = Guid.NewGuid().ToString();
                                                                    drNew["actiontype"] = "removeregkey";
                                                                    drNew["order"] = intOrder;
                                                                    drNew["level"] = intLevelNew;
                                                                    drNew["command"] = path + "|" + name;
                                                                    drNew["param"] = "";
                                                                    drNew["conditionid"] = checknew[intLevelNew];
                                                                    dtReturn.Rows.Add(drNew);
                                                                }
                                                            }


                                                        }
                                                        break;

                                                    case "addshortcut":
                                                        {
                                                            string path = "";
                                                            string destination = "";
                                                            string workdir = "";
                                                            string iconpath = "";
                                                            string iconindex = "0";
                                                            string description = "";
                                                            string arguments = "";

                                                    
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                               

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "destination")
                                                                {
                                                                    destination = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "workdir")
                                                                {
                                                                    workdir = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "iconpath")
                                                                {
                                                                    iconpath = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "iconindex")
                                                                {
                                                                    iconindex = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "description")
                                                                {
                                                                    description = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "arguments")
                                                                {
                                                                    arguments = attrib.Value;
                                                                }

                                                            }



                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "addshortcut";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;

                                                                writeToLogFile("addshortcut: workdir " + workdir, false);
                                                                writeToLogFile("addshortcut: iconpath " + iconpath, false);
                                                                writeToLogFile("addshortcut: arguments " + arguments, false);

                                                                string strParam = destination;
                                                                // param is just the destination unless a working
                                                                // directory, icon path or arguments were given; then
                                                                // six pipe-separated fields follow in a fixed order.
                                                                // A description or icon index alone does not trigger
                                                                // the long form. Example: destination
                                                                // C:\Tools\app.exe with arguments -q gives
                                                                // C:\Tools\app.exe|||0||-q, where 0 is the default
                                                                // icon index.
                                                                if (workdir != "" || iconpath != "" || arguments != "")
                                                                {
                                                                strParam = destination + "|" + workdir + "|" + iconpath + "|" + iconindex + "|" + description + "|" + arguments;
                                                                }

                                                            writeToLogFile("addshortcut: param " + strParam, false);

                                                            drNew["param"] = strParam;

                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }
                                                        }
                                                        break;

                                                    case "writeini":
                                                        {

                                                            string path = "";
                                                            string section = "";
                                                            string key = "";
                                                            string value = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {
                                                                // The target file comes from the inifile attribute,
                                                                // not path, and goes to command.
                                                                if (attrib.Name.ToString().ToLower() == "inifile")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "section")
                                                                {
                                                                    section = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "key")
                                                                {
                                                                    key = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    value = attrib.Value;
                                                                }

                                                            }


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "writeini";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                // param is section|key|value. For example, section
                                                                // Main, key Mode and value 2 give Main|Mode|2; a
                                                                // missing attribute leaves an empty field between
                                                                // the pipes.
                                                                drNew["param"] = section + "|" + key + "|" + value;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }
                                                        }
                                                        break;

                                                    case "addtext":
                                                        {

                                                            string path = "";
                                                            string value = "";



                                                            // The path attribute goes to command and value to
                                                            // param unchanged.
                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    value = attrib.Value;
                                                                }



                                                            }
                                                          


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "addtext";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = value;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }
                                                        }
                                                        break;

                                                    case "removetext":
                                                        {
                                                            string path = "";
                                                            string value = "";
                                                            // aggressive defaults to the text false and is
                                                            // appended after a pipe, so param always has two
                                                            // fields. For example, value abc with no aggressive
                                                            // attribute gives abc|false.
                                                            string aggressive = "false";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {
                                                               

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "value")
                                                                {
                                                                    value = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "aggressive")
                                                                {
                                                                    aggressive = attrib.Value;
                                                                }

                                                            }
                                                         

                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removetext";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                drNew["param"] = value + "|" + aggressive;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                           


                                                        }
                                                        break;


                                                    case "replacetext":
                                                        {

                                                            string path = "";
                                                            string source = "";
                                                            string destination = "";



                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {
                                                            

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "source")
                                                                {
                                                                    source = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "destination")
                                                                {
                                                                    destination = attrib.Value;
                                                                }



                                                            }
                                                           


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "replacetext";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                // path goes to command, and the source and
                                                                // destination attributes are joined with a pipe in
                                                                // param, for example a and b give a|b.
                                                                drNew["param"] = source + "|" + destination;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }
                                                        }
                                                        break;

                                                    case "addfilepermission":
                                                        {

                                                            string path = "";
                                                            string permission = "";
                                                            string account = "";
                                                            string replace = "";
                                                            string inherit = "";

                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "permission")
                                                                {
                                                                    permission = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "account")
                                                                {
                                                                    account = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "replace")
                                                                {
                                                                    replace = attrib.Value;
                                                                }

                                                                // The attribute is named inheritance, but its value
                                                                // is kept in inherit and becomes the last param
                                                                // field.
                                                                if (attrib.Name.ToString().ToLower() == "inheritance")
                                                                {
                                                                    inherit = attrib.Value;
                                                                }

                                                            }
                                                          


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "addfilepermission";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                // param has four pipe fields in the order
                                                                // permission, account, replace, inheritance, and a
                                                                // missing attribute leaves its field empty. For
                                                                // example, permission read and account Users alone
                                                                // give read|Users||.
                                                                drNew["param"] = permission + "|" + account + "|" + replace + "|" + inherit;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;


                                                    case "removefilepermission":
                                                        {

                                                            string path = "";
                                                            string permission = "";
                                                            string account = "";
                                                          
                                                            string inherit = "";

                                                            foreach (XAttribute attrib in actionChild.Attributes())
                                                            {

                                                                if (attrib.Name.ToString().ToLower() == "path")
                                                                {
                                                                    path = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "permission")
                                                                {
                                                                    permission = attrib.Value;
                                                                }

                                                                if (attrib.Name.ToString().ToLower() == "account")
                                                                {
                                                                    account = attrib.Value;
                                                                }

                                                              

                                                                if (attrib.Name.ToString().ToLower() == "inheritance")
                                                                {
                                                                    inherit = attrib.Value;
                                                                }

                                                            }
                                                          


                                                            intOrder++;
                                                            {
                                                                DataRow drNew = dtReturn.NewRow();
                                                                drNew["id"] = Guid.NewGuid().ToString();
                                                                drNew["actiontype"] = "removefilepermission";
                                                                drNew["order"] = intOrder;
                                                                drNew["level"] = intLevelNew;
                                                                drNew["command"] = path;
                                                                // Like addfilepermission but with three fields,
                                                                // permission|account|inheritance; no replace field
                                                                // is read or written.
                                                                drNew["param"] = permission + "|" + account + "|" + inherit;
                                                                drNew["conditionid"] = checknew[intLevelNew];
                                                                dtReturn.Rows.Add(drNew);
                                                            }

                                                        }
                                                        break;


                                    // checkregistry, checkfile and checkfolder open a new
                                    // conditional block at this level. They share one layout and
                                    // differ only in the actiontype taken from the element name.
                                    case "checkregistry":
                                    case "checkfile":
                                    case "checkfolder":
                                        {

                                        // A block already open at the same level is a sibling and
                                        // is closed first. The endcheck uses checknew before it is
                                        // replaced below, which is the previous block's id, and
                                        // records the new element's name in param.
                                        if (checkold[intLevelNew] != "")
                                        {
                                            intOrder++;
                                            // add an end of if condition
                                            {
                                                DataRow drNew = dtReturn.NewRow();
                                                drNew["id"] = Guid.NewGuid().ToString();
                                                drNew["actiontype"] = "endcheck";
                                                drNew["order"] = intOrder;
                                                drNew["level"] = intLevelNew;
                                                drNew["command"] = "";
                                                drNew["param"] = "based on " + actionChild.Name.ToString().ToLower();
                                                drNew["conditionid"] = checknew[intLevelNew];

                                                dtReturn.Rows.Add(drNew);
                                                checkold[intLevelNew] = "";
                                            }
                                        }


                                        try
                                        {
                                            // Remembers the id being replaced, for the close-out
                                            // loop after the walk.
                                            tblConditionIdtableold = checknew[intLevelNew];
                                        }
                                        catch { };
                                        // Fresh id for this block. The check row and each action
                                        // that follows at this level, until the next check or the
                                        // next endcheck written at the level, share it, which is
                                        // how the later passes pair rows with their endcheck.
                                        checknew[intLevelNew] = Guid.NewGuid().ToString();



                                        // The path, name, value and contentrequired attributes are
                                        // read in three separate loops, each comparing lower-cased
                                        // attribute names.
                                        string path = "";
                                        foreach (XAttribute attrib in actionChild.Attributes())
                                        {

                                            if (attrib.Name.ToString().ToLower() == "path")
                                            {
                                                path = attrib.Value;
                                            }

                                        }


                                        string name = "";
                                        foreach (XAttribute attrib in actionChild.Attributes())
                                        {

                                            if (attrib.Name.ToString().ToLower() == "name")
                                            {
                                                name = attrib.Value;
                                            }

                                        }


                                        string variablevalue = "";
                                        string servicecontentrequired = "";
                                        foreach (XAttribute attrib in actionChild.Attributes())
                                        {

                                            if (attrib.Name.ToString().ToLower() == "value")
                                            {
                                                variablevalue = attrib.Value;
                                            }
                                            if (attrib.Name.ToString().ToLower() == "contentrequired")
                                            {
                                                servicecontentrequired= attrib.Value;
                                            }
                                        }


                                        intOrder++;
                                        {
                                            DataRow drNew = dtReturn.NewRow();
                                            drNew["id"] = Guid.NewGuid().ToString();
                                            // actiontype keeps the element's own casing here.
                                            // value goes to command, name to param, path to the
                                            // path column and contentrequired to options.
                                            drNew["actiontype"] = actionChild.Name.ToString();
                                            drNew["order"] = intOrder;
                                            drNew["level"] = intLevelNew;
                                            drNew["command"] = variablevalue;
                                            drNew["param"] = name;
                                            drNew["path"] = path;
                                            drNew["options"] = servicecontentrequired;
                                         

                                            // string.Join over the child nodes concatenates their
                                            // XML text, so this tests the markup of the first
                                            // child: <exists> sets exists and <notexists> sets
                                            // notexists. The test is case-sensitive, and an empty
                                            // child serialises as <exists /> and matches neither,
                                            // leaving condition unset.
                                            if (string.Join("", actionChild.Nodes()).ToString().Trim().StartsWith("<exists>"))
                                            {
                                                drNew["condition"] = "exists";
                                            }

                                            if (string.Join("", actionChild.Nodes()).ToString().Trim().StartsWith("<notexists>"))
                                            {
                                                drNew["condition"] = "notexists";
                                            }

                                            drNew["conditionid"] = checknew[intLevelNew];
                                            dtReturn.Rows.Add(drNew);
                                        }

                                        // Marks the level as holding an open block, so the next
                                        // sibling check or a level drop writes its endcheck.
                                        checkold[intLevelNew] = actionChild.Name.ToString();
                                        }
                                        break;

                                    // Same open-and-close pattern as the file and registry checks.
                                    // The sibling endcheck's param also names the block being
                                    // closed, and the var and value attributes go to command and
                                    // param.
                                    case "checkvariable":
                                        {

                                        if (checkold[intLevelNew] != "")
                                        {
                                            intOrder++;
                                            // add an end of if condition
                                            {
                                                DataRow drNew = dtReturn.NewRow();
                                                drNew["id"] = Guid.NewGuid().ToString();
                                                drNew["actiontype"] = "endcheck";
                                                drNew["order"] = intOrder;
                                                drNew["level"] = intLevelNew;
                                                drNew["command"] = "";
                                                drNew["param"] = "based on " + actionChild.Name.ToString().ToLower() + " - " + checkold[intLevelNew];
                                                drNew["conditionid"] = checknew[intLevelNew];
                                                dtReturn.Rows.Add(drNew);
                                                checkold[intLevelNew] = "";
                                            }
                                        }


                                        string var = "";
                                        string value = "";
                                        foreach (XAttribute attrib in actionChild.Attributes())
                                        {
                                            if (attrib.Name.ToString().ToLower() == "var")
                                            {
                                                var = attrib.Value;
                                            }
                                            if (attrib.Name.ToString().ToLower() == "value")
                                            {
                                                value = attrib.Value;
                                            }
                                        }


                                        intOrder++;
                                        tblConditionIdtableold = checknew[intLevelNew];
                                        checknew[intLevelNew] = Guid.NewGuid().ToString();

                                        {
                                            DataRow drNew = dtReturn.NewRow();
                                            drNew["id"] = Guid.NewGuid().ToString();
                                            drNew["actiontype"] = actionChild.Name.ToString();
                                            drNew["order"] = intOrder;
                                            drNew["level"] = intLevelNew;
                                            drNew["command"] = var;
                                            drNew["param"] = value;
                                            drNew["path"] = "";

                                            // Here the child markup is lower-cased before the
                                            // test, so <Exists> also counts, unlike in the file
                                            // and registry checks.
                                            if (string.Join("", actionChild.Nodes()).ToString().ToLower().Trim().StartsWith("<exists>"))
                                            {
                                                drNew["condition"] = "exists";
                                            }

                                            if (string.Join("", actionChild.Nodes()).ToString().ToLower().Trim().StartsWith("<notexists>"))
                                            {
                                                drNew["condition"] = "notexists";
                                            }

                                            drNew["conditionid"] = checknew[intLevelNew];
                                            dtReturn.Rows.Add(drNew);
                                        }

                                        checkold[intLevelNew] = actionChild.Name.ToString();
                                        }
                                        break;

                                    //checkarchitecture
                                    case "x86":
                                    // Architecture blocks become checkarchitecture rows. command
                                    // keeps the element name as written and condition holds its
                                    // lower-case form, which the level-drop handling above copies
                                    // onto its endcheck.
                                    case "x64":
                                        {


                                            if (checkold[intLevelNew] != "")
                                            {
                                                intOrder++;
                                                // add an end of if condition
                                                {
                                                    DataRow drNew = dtReturn.NewRow();
                                                    drNew["id"] = Guid.NewGuid().ToString();
                                                    drNew["actiontype"] = "endcheck";
                                                    drNew["order"] = intOrder;
                                                    drNew["level"] = intLevelNew;
                                                    drNew["command"] = "";
                                                    drNew["param"] = "based on " + actionChild.Name.ToString().ToLower() + " - " + checkold[intLevelNew];
                                                    drNew["conditionid"] = checknew[intLevelNew];
                                                    // Besides the usual fields, this sibling endcheck
                                                    // copies the previous block's element name into
                                                    // condition.
                                                    drNew["condition"] = checkold[intLevelNew];
                                                    dtReturn.Rows.Add(drNew);
                                                    checkold[intLevelNew] = "";
                                                }
                                            }




                                            intOrder++;
                                            tblConditionIdtableold = checknew[intLevelNew];
                                            checknew[intLevelNew] = Guid.NewGuid().ToString();


                                            {
                                                DataRow drNew = dtReturn.NewRow();
                                                drNew["id"] = Guid.NewGuid().ToString();
                                                drNew["actiontype"] = "checkarchitecture";
                                                drNew["order"] = intOrder;
                                                drNew["level"] = intLevelNew;
                                                drNew["command"] = actionChild.Name.ToString();
                                                drNew["param"] = "";
                                                drNew["path"] = "";
                                                drNew["condition"] = actionChild.Name.ToString().ToLower();
                                                drNew["conditionid"] = checknew[intLevelNew];
                                                dtReturn.Rows.Add(drNew);

                                                checkold[intLevelNew] = actionChild.Name.ToString();
                                            }

                                        }
                                        break;


                                    // The value attribute goes to command. The row's actiontype is
                                    // checklanguagecode, which starts with check, so the endcheck
                                    // fix-up pass covers it like the other checks.
                                    case "languagecode":
                                        {


                                            if (checkold[intLevelNew] != "")
                                            {
                                                intOrder++;
                                                // add an end of if condition
                                                {
                                                    DataRow drNew = dtReturn.NewRow();
                                                    drNew["id"] = Guid.NewGuid().ToString();
                                                    drNew["actiontype"] = "endcheck";
                                                    drNew["order"] = intOrder;
                                                    drNew["level"] = intLevelNew;
                                                    drNew["command"] = "";
                                                    drNew["param"] = "based on " + actionChild.Name.ToString().ToLower() + " - " + checkold[intLevelNew];
                                                    drNew["conditionid"] = checknew[intLevelNew];
                                                    drNew["condition"] = checkold[intLevelNew];
                                                    dtReturn.Rows.Add(drNew);
                                                    checkold[intLevelNew] = "";
                                                }
                                            }


                                            string languagecode  = "";
                                            foreach (XAttribute attrib in actionChild.Attributes())
                                            {
                                                if (attrib.Name.ToString().ToLower() == "value")
                                                {
                                                    languagecode = attrib.Value;
                                                }
                                              

                                            }


                                            intOrder++;
                                            tblConditionIdtableold = checknew[intLevelNew];
                                            checknew[intLevelNew] = Guid.NewGuid().ToString();


                                            {
                                                DataRow drNew = dtReturn.NewRow();
                                                drNew["id"] = Guid.NewGuid().ToString();
                                                drNew["actiontype"] = "checklanguagecode";
                                                drNew["order"] = intOrder;
                                                drNew["level"] = intLevelNew;
                                                drNew["command"] = languagecode;
                                                drNew["param"] = "";
                                                drNew["path"] = "";
                                                drNew["condition"] = actionChild.Name.ToString().ToLower();
                                                drNew["conditionid"] = checknew[intLevelNew];
                                                dtReturn.Rows.Add(drNew);

                                                checkold[intLevelNew] = actionChild.Name.ToString();

                                            }

                                        }
                                        break;




                                    // execute and executenowait share one parsing path: path goes
                                    // to command and windowstyle to options, and the actiontype
                                    // chosen below tells them apart.
                                    case "executenowait":
                                    case "execute":
                                        {


                                            string path = "";
                                            string windowstyle = "";
                                            foreach (XAttribute attrib in actionChild.Attributes())
                                            {
                                                if (attrib.Name.ToString().ToLower() == "path")
                                                {
                                                    path = attrib.Value;
                                                }
                                                try
                                                {
                                                    if (attrib.Name.ToString().ToLower() == "windowstyle")
                                                    {
                                                        windowstyle = attrib.Value;
                                                    }
                                                }
                                                catch { };
                                            }

                                            string param = "";

                                            // Each element named parameter below this element is
                                            // joined with single spaces in document order, with
                                            // none of the switch handling msiexec applies. For
                                            // example, parameters -a and b give -a b.
                                            foreach (XElement attrib in actionChild.Descendants("parameter"))
                                            {
                                                param = param + attrib.Value.ToString() + " ";
                                            }
                                           

                                            
                                            param = param.Trim();



                                            intOrder++;
                                            {
                                                DataRow drNew = dtReturn.NewRow();
                                                drNew["id"] = Guid.NewGuid().ToString();
                                                // The name is compared in lower case, so any casing
                                                // of execute maps to LaunchProcess, and the other
                                                // name reaching this case, executenowait, maps to
                                                // LaunchProcessNoWait.
                                                if (actionChild.Name.ToString().ToLower() == "execute")
                                                {
                                                    drNew["actiontype"] = "LaunchProcess";
                                                }
                                                else
                                                {
                                                    drNew["actiontype"] = "LaunchProcessNoWait";
                                                }
                                                drNew["order"] = intOrder;
                                                drNew["level"] = intLevelNew;
                                                drNew["command"] = path;
                                                drNew["param"] = param;
                                                drNew["options"] = windowstyle;
                                                drNew["conditionid"] = checknew[intLevelNew];
                                                dtReturn.Rows.Add(drNew);


                                            }


                                        }
                                        break;



                                }


                              // Records this element's level for the next comparison. This runs
                              // for each element whose handling did not throw, including elements
                              // that matched no case.
                              intLevel = intLevelNew;
                              strPathOld = GetMyPath(actionChild);

                            }
                        
                        }
                        catch (Exception ex)
                        {
                            // The failure is logged and the walk moves on. intLevel keeps the
                            // previous element's value, so the next element is compared against
                            // that level.
                            writeToLogFile("convertxmldata: " + ex.Message, false);
                        }
                            break;  // Node.NodeType eq 1
                        // Comments whose text contains combined: start or combined: end become
                        // combinedsection markers carrying the full comment text; other comments
                        // and text nodes add nothing.
                        case XmlNodeType.Comment:
                            {

                                XComment x = ((XComment)node);

                              //  <!--#### combined: start:Calculator - 10.02.3|1####-->
                              //  <!--#### combined: end:Resource Kit Folder####-->

                                if (x.Value.Contains(" combined: start"))
                                {
                                    intOrder++;
                                    DataRow drNew = dtReturn.NewRow();
                                    drNew["id"] = Guid.NewGuid().ToString();
                                    drNew["actiontype"] = "combinedsection";
                                    drNew["order"] = intOrder;
                                    // Markers are level 0 with an empty conditionid, which keeps
                                    // them out of the level-drop lookup. Their actiontype does not
                                    // start with check, so the fix-up pass ignores them as well.
                                    drNew["level"] = 0; 
                                    drNew["command"] = "";
                                    drNew["param"] = x.Value;
                                    drNew["conditionid"] = ""; 
                                    dtReturn.Rows.Add(drNew);
                                }

                                // The two tests are independent, so a comment containing both
                                // phrases produces two markers.
                                if (x.Value.Contains(" combined: end"))
                                {
                                    intOrder++;
                                    DataRow drNew = dtReturn.NewRow();
                                    drNew["id"] = Guid.NewGuid().ToString();
                                    drNew["actiontype"] = "combinedsection";
                                    drNew["order"] = intOrder;
                                    drNew["level"] = 0; 
                                    drNew["command"] = "";
                                    drNew["param"] = x.Value;
                                    drNew["conditionid"] = ""; 
                                    dtReturn.Rows.Add(drNew);
                                }


                            }
                            break;
                    }
                    }


                    //add endcheck for all open sections
                    for (int i = intLevel; i > 0; i--)
                    {




                        // After the walk, each level from the last element's level down to 1 is
                        // tested, but always against the single id in tblConditionIdtableold. An
                        // endcheck is added only if that level still has an open block, no
                        // endcheck for the id exists yet and some row carries the id. Once one is
                        // added the later iterations find it, so this loop adds at most one row.
                        if (checkold[i] != "" && dtReturn.Select("actiontype='endcheck' and conditionid='" + tblConditionIdtableold + "'").Length == 0 && dtReturn.Select("conditionid='" + tblConditionIdtableold + "'").Length != 0)
                        {
                            intOrder++;
                           
                                DataRow drNew = dtReturn.NewRow();
                                drNew["id"] = Guid.NewGuid().ToString();
                                drNew["actiontype"] = "endcheck";
                                drNew["order"] = intOrder;
                                // The endcheck takes the level being iterated, not the level of
                                // the rows that carry the id; its param reads from level.
                                drNew["level"] = i;
                                drNew["command"] = "";
                                drNew["param"] = "from level";
                                drNew["conditionid"] = tblConditionIdtableold;
                                dtReturn.Rows.Add(drNew);

                            
                        }
                    


                    }
                    }
                }

                catch (Exception ex)
                {
                    // Catches parse errors and anything else outside the per-element handler. Rows
                    // built so far are kept, and the passes below still run over them.
                    writeToLogFile("convertxmldata: " + ex.Message, false);
                }


                //make sure all conditions have an endcheck
                writeToLogFile("now preparing endcheck...", false);

                // Repeats until a full scan adds nothing. Each scan adds at most one endcheck and
                // then leaves the foreach, because adding to dtReturn.Rows while enumerating it
                // would break the enumeration.
                bool isSomethingHappened = true;
                do
                {

                    int intOrder = 0;
                    try
                    {
                    // The next endcheck is numbered one past the current highest order, for
                    // example 43 when the largest order is 42. On an empty table Select returns no
                    // rows, indexing [0] throws, and the empty catch leaves intOrder at 0.
                    intOrder = Convert.ToInt32( dtReturn.Select("", "order desc")[0]["order"])+1;
                    }
                    catch
                    {
                    }

                    writeToLogFile("rows: " + dtReturn.Rows.Count.ToString(), false);

                    isSomethingHappened = false;
                    foreach (DataRow dr in dtReturn.Rows)
                    {
                        
                       

                        // Matches each row whose lower-cased actiontype starts with check: the
                        // file, folder, registry and variable checks, checkarchitecture and
                        // checklanguagecode. endcheck does not start with check and is skipped.
                        if (dr["actiontype"].ToString().ToLower().StartsWith("check"))
                        {
                            writeToLogFile("found command: " + dr["actiontype"].ToString().ToLower() + "width " + dr["conditionid"].ToString(), false);
                            writeToLogFile("actiontype='endcheck' and [conditionid]='" + dr["conditionid"].ToString() + "'" , false);
                            writeToLogFile(dtReturn.Select("actiontype='endcheck' and [conditionid]='" + dr["conditionid"].ToString() + "'").Length.ToString(), false);

                            // A check gets an endcheck here only when no endcheck anywhere in the
                            // table carries its conditionid; where an existing endcheck sits in
                            // order does not matter.
                            if (dtReturn.Select("actiontype='endcheck' and [conditionid]='" + dr["conditionid"].ToString() + "'").Length == 0)
                            {
                                writeToLogFile("missing endcheck for " + dr["conditionid"].ToString(), false);
                            
                                try
                                {
                                    DataRow drNew = dtReturn.NewRow();
                                    drNew["id"] = Guid.NewGuid().ToString();
                                    drNew["actiontype"] = "endcheck";
                                    drNew["order"] = intOrder;
                                    // The level is copied from the check row, and param fixed
                                    // marks rows added by this pass.
                                    drNew["level"] = Convert.ToInt32(dr["level"].ToString()); 
                                    drNew["command"] = "";
                                    drNew["param"] = "fixed";
                                    drNew["conditionid"] = dr["conditionid"].ToString();
                                    dtReturn.Rows.Add(drNew);
                                    isSomethingHappened = true;
                                    // Stops the scan after one addition; the do-while then starts
                                    // a fresh scan with a recomputed order number.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    // If building or adding the row fails, the message is logged,
                                    // the flag stays unset for it and the scan continues, so that
                                    // check can end up with no endcheck.
                                    writeToLogFile(ex.Message, false);
                                }
                            }
                        }
                    }
                } while (isSomethingHappened);

                writeToLogFile("end preparing endcheck...", false);


                //remove 6432Node is needed
                if (lbNotDeep)
                {
                    // Runs only when lbNotDeep is set. Each checkregistry row whose lower-cased
                    // path contains 6432node followed by a backslash has its block marked,
                    // together with related rows.
                    writeToLogFile("looking for 6432node", false);

                   
                    foreach (DataRow dr in dtReturn.Rows)
                    {
                        

                        if (dr["actiontype"].ToString().ToLower() == "checkregistry" && dr["path"].ToString().ToLower().Contains("6432node\\"))
                        {

                            writeToLogFile("deleting all 6432node: " + dr["conditionid"].ToString(), false);
                            // Each row sharing the check's conditionid is considered. Check rows
                            // and endchecks, whose actiontype contains check, are marked, and so
                            // are other rows at level 0 or 1; rows with the id at deeper levels
                            // are left alone.
                            foreach (DataRow dr1 in dtReturn.Select("conditionid='" + dr["conditionid"].ToString() + "'"))
                            {
                                if (dr1["actiontype"].ToString().ToLower().Contains("check") || Convert.ToInt32(dr1["level"])<=1)
                                {
                                    if (dr1["actiontype"].ToString().ToLower() == "endcheck")                                  {
                                    
                                        // An endcheck is marked only when no checkregistry row
                                        // still holds the id. Select compares without regard to
                                        // case by default, so a row that kept CheckRegistry casing
                                        // is still found.
                                        if (dtReturn.Select("actiontype='checkregistry' and conditionid='" + dr1["conditionid"].ToString() + "'").Length == 0)
                                        {

                                            writeToLogFile("deleted all 6432node: " + dr["actiontype"].ToString(), false);
                                            // Marking means setting conditionid to deleted. The
                                            // row itself stays in the returned table, so a
                                            // consumer has to filter on that value.
                                            dr1["conditionid"] = "deleted"; //delete this row
                                        }


                                    }
                                    else
                                    {
                                        writeToLogFile("deleted all 6432node: " + dr["actiontype"].ToString(), false);
                                        dr1["conditionid"] = "deleted"; //delete this row
                                    }
                                }
                            }


                        }
                    }

                    // AcceptChanges commits the edits and resets row states. It removes only rows
                    // already in the Deleted state, and none are deleted here, so the marked rows
                    // remain.
                    dtReturn.AcceptChanges();
                }



                writeToLogFile("final table: ", false);



                // Logs the finished table sorted by order, one line per row with order, level,
                // actiontype, command, param and conditionid.
                foreach (DataRow dr1 in dtReturn.Select("", "[order] ASC"))
                {
                    string strX = "";

                    strX = strX + dr1["order"].ToString() + ":" + dr1["level"].ToString() + "  "+ dr1["actiontype"].ToString() + "    " + dr1["command"].ToString() + "   -   " + dr1["param"].ToString() + "   " + dr1["conditionid"].ToString();

                    writeToLogFile(strX, false);


                }

                writeToLogFile("end final table", false);

            }
            else
            {
                // No matching section was found, so the table is returned with its columns but no
                // rows.
                writeToLogFile("could now find section " + lsType + " in xml", false);
            }

            // The same DataTable instance is returned on every path, whether it holds rows,
            // partial rows after an error, or none.
            return dtReturn;
        }



    }



}

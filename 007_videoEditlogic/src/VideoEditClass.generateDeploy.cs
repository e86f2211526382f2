/*
 * Turns the recorded high-level commands held in gl_Obj into two outputs: a parallel list of
 * editable docu entries and a deploy XML text. makeDeployCmds walks highlevelCmds in order and
 * keeps screenshot, text input and mouse commands. It drops those owned by a listed control
 * process. Between kept commands it writes sleep elements derived from their timestamps. For mouse
 * commands it first calls tranlsateCoordsForDeploy, which writes xD/yD/positiontype fields into
 * the shared command collection. loadXMLfile separately reads an XML file into one name-value
 * collection per matching node.
 */
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Xml;

namespace videoEdit.logic
{
    public partial class VideoEditClass
    {
        // ---------------------------------
        private void makeDocuCmds()
        {
            // Each call replaces the previous list, and entries are added in the same order as
            // highlevelCmds, so index i in both lists refers to the same command.
            gl_Obj.docuCmds = new List<NameValueCollection>(); //store for the edited docu commands

            for (int i = 0; i < gl_Obj.highlevelCmds.Count; i++) //make a copy of the docuCommands
            {
                NameValueCollection tmpDocuCommand = gl_Obj.highlevelCmds[i];

                // Every entry starts visible with an empty comment; only the id and crop rectangle
                // come from the source command.
                NameValueCollection val = new NameValueCollection {
                    { "id", tmpDocuCommand["id"] },
                    { "hidden", "false" },
                    { "comment", "" },
                    { "cropCoords", getCmdCropRectangle(tmpDocuCommand) }
                };

                gl_Obj.docuCmds.Add(val);
            }
        }

        // ----------------------------------------------
        private List<NameValueCollection> loadXMLfile(string file, string nodeName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            XmlElement root = doc.DocumentElement;

            List<NameValueCollection> result = new List<NameValueCollection>();

            XmlNodeList nodes;
            // nodeName is evaluated as an XPath relative to the document element, so a plain name
            // selects direct children; no match yields an empty list rather than null.
            nodes = root.SelectNodes(nodeName);
            foreach (XmlNode node in nodes)
                result.Add(xmlNode2nameValueCollection(node));

            return result;
        }
        // --------------------------------
        private string makeDeployCmds()
        {
            List<string> useCmdList = new List<string> { "videoscreenshot", "textinput", "mouse" };
            List<string> useCtrlProcList = new List<string> { "Deliveries_FastWrapper" };

            string endLine = Environment.NewLine;
            string tabs = "";
            string txt = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + endLine; //xml header
            txt += "<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>" + endLine; //Stylesheet
            txt += "<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">" + endLine; //parameters
            tabs += "    ";
            // The install, uninstall and repair sections each just abort with exit code 0; only
            // the testing section below carries real tasks.
            txt += tabs + "<metadata></metadata>" + endLine +
                tabs + "<install><tasks><abort exitcode=\"0\" /></tasks></install>" + endLine +
                tabs + "<uninstall><tasks><abort exitcode=\"0\" /></tasks></uninstall>" + endLine +
                tabs + "<repair><tasks><abort exitcode=\"0\" /></tasks></repair>" + endLine;

            txt += tabs + "<testing><tasks>" + endLine;
            tabs += "    ";

            List<NameValueCollection> cmds = gl_Obj.highlevelCmds;
            float lastTime = 0;
            // lastTime advances only for commands that pass the filters, so the gap of every
            // skipped command is folded into the next written sleep.
            for (int i = 0; i < cmds.Count; i++)
            {
                NameValueCollection cmd = cmds[i];

                // Filter the commands to be included into the xml
                if (!useCmdList.Contains(cmd["cmd"]))
                    continue;

                // Commands of the listed control processes are left out
                if (useCtrlProcList.Contains(cmd["ctrlProc"]))
                    continue;

                // write a sleep time
                float newTime = float.Parse(cmd["time"]);
                // Timestamps are divided by 1000 and rounded up, and the first kept command is
                // measured from 0: with lastTime 1200 and newTime 3500 the gap is 2.3, written as
                // 3 seconds.
                double sleepTime = Math.Ceiling((newTime - lastTime) / (1000));
                lastTime = newTime;
                txt += tabs + "<sleep seconds=\"" + sleepTime.ToString() + "\" />" + endLine;
                // The raw timestamp is kept as an XML comment so the output can be matched back to
                // the recording.
                txt += tabs + "<!-- videoTime=\"" + newTime.ToString() + "\" -->" + endLine;

                //-------------------------
                // write a screenshot
                if (cmd["cmd"] == "videoscreenshot")
                {
                    txt += tabs + "<videoscreenshot nr=\"" + cmd["nr"] + "\" cause=\"" + cmd["cause"] + "\" />" + endLine;
                }
                //-------------------------
                // write a textinput
                else if (cmd["cmd"] == "textinput")
                {
                    // The ctrlid attribute is emitted only when the command carries one.
                    txt += tabs + "<sendkeyboardcommand keys=\"" + cmd["text"] + "\" ctrlprocess=\"" + cmd["ctrlProc"] + "\" ";
                    if (cmd["ctrlID"] != null)
                        txt += "ctrlid=\"" + cmd["ctrlID"] + "\" ";
                    txt += "/>" + endLine;
                }
                //-------------------------
                //write a mouse command
                else if (cmd["cmd"] == "mouse")
                {
                    // NameValueCollection is a reference type, so the fields written here are
                    // added to the very entry stored in gl_Obj.highlevelCmds and stay there after
                    // this method.
                    tranlsateCoordsForDeploy(ref cmd);
                    
                    // Only mouse actions other than Drag produce an element; drag commands are
                    // translated but not written.
                    if (cmd["act"] != "Drag")
                    {
                        txt += tabs + "<sendmousecommand ";
                        // The command attribute is the button and action strings joined with
                        // nothing between them.
                        txt += "command=\"" + cmd["btn"] + cmd["act"] + "\" ";
                        if (cmd["ctrlProc"] != null)
                            txt += "ctrlprocess=\"" + cmd["ctrlProc"] + "\" ";
                        if (cmd["ctrlID"] != null)
                            txt += "ctrlid=\"" + cmd["ctrlID"] + "\" ";
                        txt += "x=\"" + cmd["xD"] + "\" ";
                        txt += "y=\"" + cmd["yD"] + "\" ";
                        if (cmd["act"] == "Drag")
                        {
                            txt += "xEnd=\"" + cmd["xDEnd"] + "\" ";
                            txt += "yEnd=\"" + cmd["yDEnd"] + "\" ";
                        }
                        // positiontype is "screen" or "window", as set by the translation step,
                        // and tells whether x/y are absolute or window-relative.
                        txt += "positiontype=\"" + cmd["positiontype"] + "\" ";
                        txt += " />" + endLine;
                    }
                }
            }

            txt += "    </tasks></testing>" + endLine;
            txt = txt + "</deploy>";
            return txt;
        }

        // -----------------------------------
        /// <summary>
        /// Calculate the new Mouse Coords 
        /// 
        /// For the same screen size it's not necessary
        /// </summary>
        private void tranlsateCoordsForDeploy(ref NameValueCollection cmd)
        {
            // Defaults are written first so that an early return still leaves valid screen
            // coordinates in xD/yD.
            cmd["positiontype"] = "screen";
            cmd["xD"] = cmd["x"];
            cmd["yD"] = cmd["y"];


            if (cmd["winCoords"] == null) //Can't be done without
                return;

            // x and y must be integer strings; anything else makes int.Parse throw.
            int xOri = int.Parse(cmd["x"]);
            int yOri = int.Parse(cmd["y"]);
            int xOriEnd = -1;
            int yOriend = -1;
            // End coordinates are optional; -1 is only a placeholder used when there is no end
            // point.
            if (cmd["xEnd"] != null)
            {
                cmd["xDEnd"] = cmd["xEnd"];
                cmd["yDEnd"] = cmd["yEnd"];
                xOriEnd = int.Parse(cmd["xEnd"]);
                yOriend = int.Parse(cmd["yEnd"]);
            }

            // winCoords must hold four comma-separated integers read as x, y, width, height.
            string[] tmpWinRect = cmd["winCoords"].Split(',');
            System.Drawing.Rectangle WinRect = new System.Drawing.Rectangle(
                    int.Parse(tmpWinRect[0]), int.Parse(tmpWinRect[1]), int.Parse(tmpWinRect[2]), int.Parse(tmpWinRect[3])
                );

            // Rectangle.Contains includes the left and top edges but not the right and bottom
            // ones. For window 100,50,800,600 a click at 150,80 becomes xD 50, yD 30.
            if (WinRect.Contains(new System.Drawing.Point(xOri, yOri)))
            {
                if (cmd["xEnd"] == null)
                {
                    cmd["xD"] = (xOri - WinRect.X).ToString();
                    cmd["yD"] = (yOri - WinRect.Y).ToString();
                    cmd["positiontype"] = "window";
                }
                else
                {
                    // A drag whose end lies outside the window keeps both points in screen
                    // coordinates, so start and end never mix coordinate systems.
                    if (WinRect.Contains(new System.Drawing.Point(xOriEnd, yOriend)))
                    {
                        cmd["xD"] = (xOri - WinRect.X).ToString();
                        cmd["yD"] = (yOri - WinRect.Y).ToString();

                        cmd["xDEnd"] = (xOriEnd - WinRect.X).ToString();
                        cmd["yDEnd"] = (yOriend - WinRect.Y).ToString();
                        cmd["positiontype"] = "window";
                    }
                }
            }
        }
    }
}

/*
 * Edits deployment XML held as strings, splits an msiexec-style command line into its parts,
 * copies folder trees, posts JSON commands to a web endpoint and wraps a resized image as a
 * one-entry ICO. The string-based XML methods load the text into an XmlDocument, change or inspect
 * child nodes, and return OuterXml; if parsing or editing throws, they log the message and return
 * the input string unchanged. The recursive node editors work on a document the caller already
 * holds, and HandleExitCodeOfExecute uses the instance field ciExitCode to number the abort exit
 * codes it writes. All logging goes through writeToLogFile, so static and instance members write
 * to the same log.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DotNetZip = Ionic.Zip;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using WelraNex;

namespace elements
{
    public partial class clsNextDeployment
    {

        /// <summary>
        /// Replaces the children of every direct child of the root whose name equals lsSection
        /// exactly (case-sensitive), not just the first. For example, root &lt;deploy&gt; with
        /// &lt;uninstall&gt;…&lt;/uninstall&gt; and new content "&lt;execute/&gt;" becomes
        /// &lt;uninstall&gt;&lt;execute/&gt;&lt;/uninstall&gt;. Deeper elements with that name are
        /// not touched.
        /// </summary>
        public string replacewholedeploysectionwithnewcontent(string lsDeployXMLContent, string lsSection, string lsNewContent)
        {
            var lsReturn = lsDeployXMLContent;
            writeToLogFile("replacewholedeploysectionwithnewcontent");
            try
            {
                // The result is re-serialized from OuterXml, so insignificant whitespace from the
                // input is dropped even when no section matched.
                var loDocument = new XmlDocument();
                loDocument.LoadXml(lsDeployXMLContent);

                foreach (XmlNode tasknode in loDocument.DocumentElement.ChildNodes)
                {
                    writeToLogFile("replacewholedeploysectionwithnewcontent childnode " + tasknode.Name);
                    if (tasknode.Name == lsSection)
                    {
                        writeToLogFile("replacewholedeploysectionwithnewcontent tasknode " + tasknode.InnerXml);
                        writeToLogFile("replacewholedeploysectionwithnewcontent newcontent " + lsNewContent);
                        // Setting InnerXml parses lsNewContent as a fragment. If it is not
                        // well-formed the setter throws before OuterXml is read, so the caller
                        // gets the original string back.
                        tasknode.InnerXml = lsNewContent;
                    }
                }
                lsReturn = loDocument.OuterXml;
            }
            catch (Exception e)
            {
                writeToLogFile("error is: " + e.Message);
            }
            return lsReturn;
        }

        /// <summary>
        /// Walks the action nodes of the uninstall and repair sections and logs those whose markup
        /// starts with an abort element. Nothing is removed or changed, so the return value is the
        /// input re-serialized, or the input itself if it does not parse.
        /// </summary>
        public string removeabortnodeswhenunnecessary(string lsDeployXMLContent)
        {
            var lsReturn = lsDeployXMLContent;
            try
            {
                var loDocument = new XmlDocument();
                loDocument.LoadXml(lsDeployXMLContent);

                foreach (XmlNode tasknode in loDocument.DocumentElement.ChildNodes)
                {
                    var lsSection = tasknode.Name;

                    if (lsSection == "uninstall" || lsSection == "repair")
                    {
                        foreach (XmlNode actionnode in tasknode.ChildNodes)
                        {
                            // The trailing space in the prefix means only an abort element with
                            // attributes matches; "<abort/>" or "<abort>" do not.
                            var liIgnoreExitcodes = actionnode.InnerXml.StartsWith("<abort ");
                            if (liIgnoreExitcodes)
                            {
                                writeToLogFile("found abort!!!");
                                writeToLogFile(actionnode.InnerXml);
                            }
                        }
                    }
                }
                lsReturn = loDocument.OuterXml;
            }
            catch (Exception e)
            {
                writeToLogFile("error is: " + e.Message);
            }
            return lsReturn;
        }

        /// <summary>
        /// Every message goes to ClueLog at INFO level with a log path under %temp%. fullLength is
        /// passed through unchanged.
        /// </summary>
        public static void writeToLogFile(string logMessage, bool fullLength = false)
        {
            ClueLog.log(logMessage, ClueLogLevel._2_INFO, @"%temp%\nextdeployment.log", "", fullLength);
        }

        /// <summary>
        /// Builds a backslash-separated path of element names from the root down to node. For
        /// &lt;a&gt;&lt;b&gt;&lt;c/&gt;&lt;/b&gt;&lt;/a&gt; called on c, it returns "a\b\c".
        /// XName.ToString includes a namespace in braces, so namespaced elements appear as
        /// "{ns}name".
        /// </summary>
        public static string GetMyPath(XElement node)
        {
            var lsPath = node.Name.ToString();
            var lsParent = node;

            while (lsParent.Parent != null)
            {
                lsParent = lsParent.Parent;
                lsPath = lsParent.Name + @"\" + lsPath;
            }

            return lsPath;
        }

        /// <summary>
        /// Scans lsLine one character at a time. The first occurrence of lsStart is fixed, and the
        /// first lsEnd after it ends the match. Trace for "x[abc]y", "[", "]": the start is found
        /// at index 1 and liStart jumps to 2. The end is found at 5, so it returns Substring(2, 3)
        /// = "abc". If nothing is found, or lsLine is empty, it returns "".
        /// </summary>
        string FindBetween(String lsLine, String lsStart, String lsEnd)
        {
            var liStart = 0;
            var liStart2 = 0;
            var lsPath = "";
            var foundme = false;
            if (lsLine.Length > 0)
            {
                do
                {
                    if (lsLine.Substring(liStart, lsStart.Length) == lsStart && !foundme)
                    {
                        liStart2 = liStart;
                        foundme = true;
                        liStart = liStart + lsStart.Length;
                    }

                    if (lsLine.Substring(liStart, lsEnd.Length) == lsEnd)
                    {
                        if (foundme)
                        {
                            // The length is measured from just past lsStart up to the current
                            // index. An end marker directly after the start marker therefore
                            // yields an empty string.
                            lsPath = lsLine.Substring(liStart2 + lsStart.Length, liStart - liStart2 - lsStart.Length);
                            break;
                        }
                        else foundme = false;
                    }

                    liStart++;
                } while (liStart < lsLine.Length - lsStart.Length);
            }
            return lsPath;
        }

        string csToolsDir = "";
        string csDeliveriesServer = "";
        string csLanguage = "";
        string csApplicationPath = "";
        string csMapPath = "";
        string csClientId = "";
        string csFastWrapperId = "";
        /// <summary>
        /// Starts at 8000 and rises by 10 each time HandleExitCodeOfExecute handles a matching node
        /// with exit codes "3010". The first such node on an instance gets abort exit code 8010,
        /// the next 8020.
        /// </summary>
        int ciExitCode = 8000;

        /// <summary>
        /// Splits lsParam with CommandLineToArgs and sorts each argument into the ref outputs. An
        /// output is assigned only when a matching argument appears, so callers' initial values
        /// survive otherwise. lsParameters is appended to, not replaced. Each unrecognised argument
        /// is added with a leading space.
        /// </summary>
        public static void GetMSIParameters(string lsParam, ref string lsProductCode, ref string lsMSIFile, ref string lsMSPFile, ref string lsMSTFile, ref string lsParameters, ref string lsSilent, ref string lsLog)
        {
            var lsKeepValue = "";
            writeToLogFile("commandlinetoargs: initialize - " + lsParam);
            foreach (var arg in CommandLineToArgs(lsParam))
            {
                var lbGotit = false;
                writeToLogFile("commandlinetoargs: " + arg);
                // A preceding "/l…" switch left its text in lsKeepValue, so this argument is taken
                // as the log path. For example, "/l*v" followed by "inst.log" gives lsLog "/l*v
                // inst.log". The same argument still passes through the tests below, but lbGotit
                // is already true, so it never reaches lsParameters.
                if (lsKeepValue != "")
                {
                    lsLog = lsKeepValue = lsKeepValue + " " + arg;
                    lsKeepValue = "";
                    lbGotit = true;
                }

                // These are case-insensitive substring tests, and one argument can satisfy several
                // of them. Only quotes are stripped, so an argument such as "PATCH=a.msp" is
                // stored whole.
                if (arg.ToLower().Contains(".msi"))
                {
                    lsMSIFile = arg;
                    lsMSIFile = lsMSIFile.Replace("\"", "");
                    lbGotit = true;
                }

                if (arg.ToLower().Contains(".msp"))
                {
                    lsMSPFile = arg;
                    lsMSPFile = lsMSPFile.Replace("\"", "");
                    lbGotit = true;
                }

                if (arg.ToLower().Contains(".mst"))
                {
                    lsMSTFile = arg;
                    // Removes the property name so that, for example, TRANSFORMS="a.mst" becomes
                    // a.mst.
                    lsMSTFile = lsMSTFile.Replace("TRANSFORMS=", "");
                    lsMSTFile = lsMSTFile.Replace("\"", "");
                    lbGotit = true;
                }

                if (arg.ToLower().StartsWith("/q"))
                {
                    lsSilent = arg;
                    lbGotit = true;
                }

                if (arg.ToLower().StartsWith("/l"))
                {
                    lsKeepValue = arg;
                    lbGotit = true;
                }

                // A REBOOT= argument is marked as handled but stored nowhere, so it is dropped
                // from the output.
                if (arg.ToLower().StartsWith("reboot="))
                {
                    lbGotit = true;
                }

                // Any argument with both braces counts as the product code and is trimmed to the
                // brace span. "/x{ABC-1}" becomes "{ABC-1}" after the leading part is cut at the
                // first "{".
                if (arg.Contains("{") && arg.Contains("}"))
                {
                    lsProductCode = arg;
                    try
                    {
                        if (!lsProductCode.StartsWith("{"))
                            lsProductCode = lsProductCode.Substring(lsProductCode.IndexOf("{"));
                    }
                    catch { }
                    try
                    {
                        if (!lsProductCode.EndsWith("}"))
                            lsProductCode = lsProductCode.Substring(0, lsProductCode.IndexOf("}") + 1);
                    }
                    catch { }
                    lbGotit = true;
                }

                writeToLogFile("commandlinetoargs lost: " + lbGotit + " " + arg);
                if (!lbGotit)
                {
                    // Only the first two '='-separated parts are used, and the value is wrapped in
                    // quotes. "INSTALLDIR=C:\App" appends INSTALLDIR="C:\App", and "A=b=c" appends
                    // A="b". An argument with an empty name, such as "=x", is appended as-is.
                    if (arg.Contains("="))
                    {
                        var lValue = "";
                        var lName = "";
                        try
                        {
                            lName = arg.Split(Convert.ToChar("="))[0].Trim();
                        }
                        catch { }
                        try
                        {
                            lValue = arg.Split(Convert.ToChar("="))[1].Trim();
                        }
                        catch { }
                        if (lName != "")
                        {
                            if (!lValue.StartsWith("\"")) lValue = "\"" + lValue;
                            if (!lValue.EndsWith("\"")) lValue = lValue + "\"";
                            lsParameters = lsParameters + " " + lName + "="+lValue;
                            writeToLogFile("adding nice: " + lName + "=" + lValue);
                        }
                        else
                        {
                            writeToLogFile("don't get it: " + arg);
                            lsParameters = lsParameters + " " + arg;
                        }
                    }
                    else
                    {
                        writeToLogFile("still don't get it: " + arg);
                        lsParameters = lsParameters + " " + arg;
                    }
                }
            }
        }

        /// <summary>
        /// Recreates sourceFolder's file tree under destFolder using the ZetaLongPaths helpers,
        /// creating destFolder first and recursing into each subfolder. Exceptions from a single
        /// file copy or a subfolder are swallowed, so the copy goes on with the remaining entries.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(destFolder))
                ZetaLongPaths.ZlpIOHelper.CreateDirectory(destFolder);
            var files = ZetaLongPaths.ZlpIOHelper.GetFiles(sourceFolder, "*.*");
            foreach (var file in files)
            {
                var name = file.Name;
                var dest = (destFolder + @"\" + name);
                try
                {
                    ZetaLongPaths.ZlpIOHelper.CopyFile(file.FullName, dest, false);
                }
                catch { }
            }
            var folders = ZetaLongPaths.ZlpIOHelper.GetDirectories(sourceFolder, "*");
            foreach (var folder in folders)
            {
                var name = Path.GetFileName(folder.FullName);
                var dest = destFolder + @"\" + name;
                try
                {
                    CopyFolder(folder.FullName, dest);
                }
                catch { }
            }
        }

        /// <summary>
        /// Posts one JSON command with the default Windows credentials and UTF-8 encoding, and
        /// returns the deserialized reply. A URL not ending in ".aspx" gets the fixed interface
        /// path appended.
        /// </summary>
        object _jsonExternal(string url, string cmd, string data)
        {
            using (var csharpcl = new WebClient())
            {
                var csharpsv = url;
                if (!csharpsv.EndsWith(".aspx"))
                    csharpsv += @"/aspwebforms/shared/interface/jsonbusiness.aspx";
                var csharpmode = "";

                if (csharpmode == "") csharpmode = "full";
                // The message is built by concatenation. cmd is placed inside quotes without
                // escaping, and data is inserted raw, so it must already be JSON text. For
                // example, cmd "getinfo" with data {"id":1} gives
                // {"cmd":"getinfo","data":{"id":1},"logmode":"full"}, since logmode is always
                // "full".
                var csharpmsg = "{" + "\"cmd\":\"" + cmd + "\",\"data\":" + data + ",\"logmode\":\"" + csharpmode + "\"}";
                writeToLogFile("_jsonExternal sendz: " + csharpmsg + " to " + csharpsv);
                writeToLogFile("_jsonExternal sendz: to " + csharpsv);

                var csharpresp = "";

                try
                {

                    csharpcl.UseDefaultCredentials = true;
                    csharpcl.Headers["ContentType"] = "application/json";
                    csharpcl.Encoding = System.Text.Encoding.UTF8;
                    csharpresp = csharpcl.UploadString(csharpsv, "POST", csharpmsg);
                }
                catch (Exception e)
                {
                    writeToLogFile("_jsonExternal error " + e.Message);
                }
                // If the request threw, csharpresp is still empty and that empty string is what
                // gets deserialized.
                return JsonConvert.DeserializeObject(csharpresp);
            }
        }

        private clsNextFastPackage coNextFastPackage = new clsNextFastPackage();
        private DataTable coPrereqTable = new DataTable();
        private DataTable coPackageInfoTable = new DataTable();
        private string csInternalPath = "";
        private string csDeploymentTemplatePath = "";

        /// <summary>
        /// Returns false when the lower-cased process string contains any of the listed tool names,
        /// and true otherwise. Because the tests are substring tests, a path such as
        /// "c:\tools\exchange.exe" also returns false through "change".
        /// </summary>
        public static bool CheckIfInternalFile(string lsMyProcess)
        {
            var liStart = true;
            if (lsMyProcess.ToLower().Contains("cmd"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("taskkill"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("cacls"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("msiexec"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("cscript"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("wscript"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("pnputil"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("setx"))
                liStart = false;
            if (lsMyProcess.ToLower().Contains("change"))
                liStart = false;
            return liStart;
        }

        /// <summary>
        /// Recurses depth-first through every descendant of node, but not node itself. Each
        /// descendant whose name starts with lsName gets lsAttribute set to lsValue, and the
        /// attribute is created if missing. New attributes must come from the owning document,
        /// which is why loDocument is passed in.
        /// </summary>
        void replaceInAttributeinAllSubnodes(ref XmlDocument loDocument, XmlNode node, string lsName, string lsAttribute, string lsValue)
        {
            foreach (XmlNode cnode in node.ChildNodes)
            {
                if (cnode.Name.StartsWith(lsName))
                {
                    if (cnode.Attributes[lsAttribute] != null) cnode.Attributes[lsAttribute].Value = lsValue;
                    else
                    {
                        var newAtt = loDocument.CreateAttribute(lsAttribute);
                        newAtt.Value = lsValue;
                        cnode.Attributes.Append(newAtt);
                    }
                }
                replaceInAttributeinAllSubnodes(ref loDocument, cnode, lsName, lsAttribute, lsValue);
            }
        }

        /// <summary>
        /// Appends a returnvalues element to every descendant whose name starts with lsName and
        /// whose markup does not already contain one, then recurses into it. The guard is a text
        /// test on InnerXml, so a returnvalues anywhere deeper inside also prevents the append.
        /// </summary>
        void HandleExitCodeOfExecute(ref XmlDocument loDocument, XmlNode node, string lsName, string lsExitCodes, bool lbContinue)
        {
            writeToLogFile("HandleExitCodeOfExecute " + lsExitCodes);
            foreach (XmlNode cnode in node.ChildNodes)
            {
                if (cnode.Name.StartsWith(lsName) && !cnode.InnerXml.ToString().Contains(@"<returnvalues>"))
                {
                    writeToLogFile("exitcode " + cnode.InnerXml);
                    var newNode = loDocument.CreateElement("returnvalues");


                    // Each non-empty entry of a pipe-separated list becomes a returnvalue whose
                    // value is that entry. "!0" gets an abort child with no exit code; any other
                    // entry gets a continue child carrying the same exit code. For "0|!0", 0
                    // continues and !0 aborts. A single code without a pipe, other than "3010",
                    // leaves the returnvalues element empty.
                    if (lsExitCodes.Contains("|"))
                    {
                        foreach (string lsExitCode in lsExitCodes.Split(Convert.ToChar("|")))
                        {
                            if (lsExitCode != "")
                            {
                                if (lsExitCode == "!0")
                                {
                                    var aborttv = loDocument.CreateElement("returnvalue");
                                    var abTValue = loDocument.CreateAttribute("value");
                                    abTValue.Value = lsExitCode;
                                    aborttv.Attributes.Append(abTValue);
                                    newNode.AppendChild(aborttv);

                                    var abort = loDocument.CreateElement("abort");
                                    aborttv.AppendChild(abort);
                                }
                                else
                                {
                                    var _continuetv = loDocument.CreateElement("returnvalue");
                                    var conTValue = loDocument.CreateAttribute("value");
                                    conTValue.Value = lsExitCode;
                                    _continuetv.Attributes.Append(conTValue);
                                    newNode.AppendChild(_continuetv);

                                    var _continue = loDocument.CreateElement("continue");
                                    var coTValue = loDocument.CreateAttribute("exitcode");
                                    coTValue.Value = lsExitCode;
                                    _continue.Attributes.Append(coTValue);
                                    _continuetv.AppendChild(_continue);
                                }
                            }
                        }
                    }

                    // For exactly "3010", two entries are written: value 3010 with a continue
                    // child, and value !0 with an abort child carrying the next ciExitCode. When
                    // lbContinue is false both returnvalue elements stay empty, but ciExitCode is
                    // still raised.
                    if (lsExitCodes == "3010")
                    {
                        var aborttv = loDocument.CreateElement("returnvalue");
                        var abTValue = loDocument.CreateAttribute("value");
                        abTValue.Value = "3010";
                        aborttv.Attributes.Append(abTValue);
                        newNode.AppendChild(aborttv);
                        if (lbContinue)
                        {
                            var abort = loDocument.CreateElement("continue");
                            var abtValue = loDocument.CreateAttribute("exitcode");
                            abtValue.Value = "3010";
                            abort.Attributes.Append(abtValue);
                            aborttv.AppendChild(abort);
                        }
                    }
                    if (lsExitCodes == "3010")
                    {
                        ciExitCode += 10;

                        var aborttv = loDocument.CreateElement("returnvalue");
                        var abTValue = loDocument.CreateAttribute("value");
                        abTValue.Value = "!0";
                        aborttv.Attributes.Append(abTValue);
                        newNode.AppendChild(aborttv);
                        if (lbContinue)
                        {
                            var abort = loDocument.CreateElement("abort");
                            var abtValue = loDocument.CreateAttribute("exitcode");
                            abtValue.Value = ciExitCode.ToString();
                            abort.Attributes.Append(abtValue);
                            aborttv.AppendChild(abort);
                        }
                    }
                    cnode.AppendChild(newNode);
                }
                HandleExitCodeOfExecute(ref loDocument, cnode, lsName, lsExitCodes, lbContinue);
            }
        }

        #region Nested type: DeploymentSolutionType

        /// <summary>
        /// Members take integer values from 0 in declaration order, so nothing is 0 and is the
        /// type's default. Inserting or reordering members changes the numeric value of any member
        /// that is stored or cast.
        /// </summary>
        public enum DeploymentSolutionType
        {
            nothing,
            deliveries,
            sccm,
            intune,
            intunewinoffline,
            appvserver,
            columbus,
            winget,
            msixappattach,
            msixweb,
            airwatch,
            baramundi,
            secunia,
            dsm,
            res,
            matrix42,
            clickonce,
            opsi,
            chocolatey,
            powershell,
            vbscript,
            appdeploy,
            bulktesting,
            netecm,
            dattormm,
            viclient,
            fslogixmask,
            defenderwhitelist
        }

        #endregion

        #region Nested type: PngIconConverter

        /// <summary>
        /// Produces an ICO file whose single image is stored as PNG data, a payload the ICO format
        /// allows.
        /// </summary>
        public static class PngIconConverter
        {
            /// <summary>
            /// Without keep_aspect_ratio the image is stretched to size×size. With it, width is
            /// size and height is scaled, so a 200×100 source at size 64 becomes 64×32.
            /// </summary>
            public static byte[] Convert(Stream input_stream, int size, bool keep_aspect_ratio = false)
            {
                byte[] output = null;
                var input_bit = (Bitmap)Image.FromStream(input_stream);

                if (input_bit != null)
                {
                    int width, height;
                    if (keep_aspect_ratio)
                    {
                        width = size;
                        height = input_bit.Height * size / input_bit.Width;
                    }
                    else
                    {
                        width = height = size;
                    }

                    var new_bit = new Bitmap(input_bit, new Size(width, height));

                    if (new_bit != null)
                    {
                        //create a png byte array from the stream
                        var bmp_bytes = new MemoryStream();
                        // The PNG is encoded first so its byte length is known for the directory
                        // entry's size field.
                        new_bit.Save(bmp_bytes, ImageFormat.Png);

                        var ico_file = new MemoryStream();
                        var ico_writer = new BinaryWriter(ico_file);

                        //Write the .ICO header
                        ico_writer.Write((byte)0);                  //idReserved field (low byte)
                        ico_writer.Write((byte)0);                  //idReserved field (high byte)
                        ico_writer.Write((short)1);                 //idType field
                        ico_writer.Write((short)1);                 //idCount field
                        // Width and height are cast to single bytes, so 256 wraps to 0, which the
                        // ICO format reads as 256. Larger sizes lose their high bits.
                        ico_writer.Write((byte)width);              //bWidth field
                        ico_writer.Write((byte)height);             //bHeight field
                        ico_writer.Write((byte)0);                  //bColorCount field
                        ico_writer.Write((byte)0);                  //bReserved field
                        ico_writer.Write((short)0);                 //wPlanes field
                        ico_writer.Write((short)32);                //wBitCount field
                        ico_writer.Write((int)bmp_bytes.Length);    //dwBytesInRes field (The length of the PNG data)
                        // 22 is the 6-byte file header plus the one 16-byte directory entry, so
                        // the PNG data starts right after them.
                        ico_writer.Write(22);                       //dwImageOffset field (The offset of the PNG data from the beginning of the ICO/CUR file) 

                        // Write the PNG data
                        ico_writer.Write(bmp_bytes.ToArray());
                        ico_writer.Flush();

                        output = ico_file.ToArray();
                    }

                    return output;
                }

                return output;
            }
        }

        #endregion
    }
}

/*
 * Prepares a deployment folder for shipping. Script files are signed, either through a remote JSON
 * service or through a local signing tool, and checksum entries in the shared Deploy XML document
 * are rebuilt. The folder is then archived with the 7-Zip command-line tool. All three methods
 * work on state held in NextFastPackage: DeployPath, the Deploy document, and the tool paths and
 * signing settings. Checksums record file contents at the time AddChecksumInformationToXML runs,
 * so signing afterwards would change the files they describe.
 */
namespace elements
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Windows.Forms;
    using System.Xml;

    public partial class clsNextDeployment
    {
        /// <summary>
        /// get all .ps1 and .vbs files, send them "out" in the internet, and sign them by cloud
        /// </summary>
        public void SignAllScriptFiles()
        {
            writeToLogFile("now signing ps1 and vbs files");
            // All files are listed recursively and then filtered by extension in the loop. The
            // check lowercases the path, so ".PS1" and ".Vbs" also match.
            string[] files = Directory.GetFiles(NextFastPackage.DeployPath, "*.*", SearchOption.AllDirectories);
            foreach (string file in files)
            {
                writeToLogFile("found file " + file);
                if (file.ToLower().EndsWith(".ps1") ||
                    file.ToLower().EndsWith(".vbs"))
                {
                    writeToLogFile("sign file " + file);
                    writeToLogFile("signingserver " + NextFastPackage.SigningServer);
                    // A non-empty SigningServer selects remote signing, and an empty one selects
                    // the local tool. A null value fails this comparison's equality to "" and so
                    // also takes the remote branch.
                    if (NextFastPackage.SigningServer != "")
                    {
                        // The whole file travels as base64 in the data property of a JSON object,
                        // beside its bare file name.
                        string lsData = Convert.ToBase64String(File.ReadAllBytes(file));

                        dynamic data = new JObject();
                        data.data = lsData;
                        data.filename = Path.GetFileName(file);
                        data.clientid = "YOUR_CLIENT_ID";
                        writeToLogFile("htmlresultz " + data.ToString(Newtonsoft.Json.Formatting.None));
                        try
                        {
                            // The signed file is expected back as base64 at data.data of the
                            // response. A failed call, a missing property or invalid base64 all
                            // land in the empty outer catch, and the file is left as it was.
                            dynamic publicShopSignFile = _jsonExternal(NextFastPackage.SigningServer, "publicShopSignFile", data.ToString(Newtonsoft.Json.Formatting.None));
                            writeToLogFile("htmlresultz " + publicShopSignFile.data.data.ToString());
                            // Decoding happens before the delete, so a malformed response never
                            // removes the original script.
                            byte[] signexeblock64 = (Convert.FromBase64String(publicShopSignFile.data.data.ToString()));
                            try
                            {
                                writeToLogFile("deleting " + file);
                                File.Delete(file);
                            }
                            catch { }
                            // The delete and the write are guarded separately, so a failed delete
                            // still lets the write overwrite the file in place.
                            try
                            {
                                writeToLogFile("writing " + file);
                                File.WriteAllBytes(file, signexeblock64);
                            }
                            catch { }
                            // The file is read back as text only to log what now sits on disk.
                            string lsNow = File.ReadAllText(file);
                            writeToLogFile("signed now: " + lsNow, true);
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        try
                        {
                            // Five certificate values and a timestamp server are passed to the
                            // signing tool. The file path is quoted so paths containing spaces
                            // stay one argument.
                            string parameters = "sign -kvu " + NextFastPackage.certificateKVU +
                                                   " -kvt " + NextFastPackage.certificateKVT +
                                                   " -kvi " + NextFastPackage.certificateKVI +
                                                   " -kvs " + NextFastPackage.certificateKVS +
                                                   " -kvc " + NextFastPackage.certificateKVC +
                                                   " -tr http://timestamp.digicert.com -v \"" + file + "\"";
                            writeToLogFile("executing: " + NextFastPackage.azuresignPath);
                            // The KVS value is masked in the log. The empty check is needed
                            // because string.Replace throws ArgumentException when the old value
                            // is empty.
                            writeToLogFile("parameters: " + (string.IsNullOrEmpty(NextFastPackage.certificateKVS) ? parameters : parameters.Replace(NextFastPackage.certificateKVS, "****")));
                            Process proc = new Process();
                            proc.StartInfo.FileName = NextFastPackage.azuresignPath;
                            proc.StartInfo.Arguments = parameters;
                            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            proc.StartInfo.RedirectStandardOutput = true;
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.CreateNoWindow = true;
                            proc.Start();
                            // Reading until the output stream ends keeps this loop here until the
                            // tool closes its output, so files are signed one after another.
                            while (!proc.StandardOutput.EndOfStream)
                            {
                                writeToLogFile(proc.StandardOutput.ReadLine());
                            }
                        }
                        catch (Exception ex1)
                        {

                        }
                    }
                }


            }
        }

        /// <summary>
        /// Removes every checksum entry from each configuration element of Deploy. Unless
        /// lbRemoveOnly is true, it then appends one config entry per hashed file, and logs the
        /// document before and after.
        /// </summary>
        public void AddChecksumInformationToXML(string lsFolder, bool lbRemoveOnly)
        {
            writeToLogFile("start checksum " + lsFolder);
            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);
            xw.Formatting = System.Xml.Formatting.Indented;
            NextFastPackage.Deploy.WriteTo(xw);
            writeToLogFile(sw.ToString());

            bool removed = false;

            // Removing a node while enumerating its parent's live child list can end that pass
            // before later siblings are seen. Passes therefore repeat until one removes nothing.
            do
            {
                removed = false;
                foreach (XmlNode xn in NextFastPackage.Deploy.DocumentElement.ChildNodes)
                {
                    if (xn.Name == "configuration")
                    {
                        foreach (XmlNode xnc in xn.ChildNodes)
                        {
                            // Every child of a configuration element must carry a type attribute;
                            // otherwise this throws, and no handler encloses this loop.
                            if (xnc.Attributes["type"].Value == "checksum")
                            {
                                xn.RemoveChild(xnc);
                                removed = true;
                            }
                        }
                    }
                }

            } while (removed == true);

            if (lbRemoveOnly == false)
            {
                try
                {
                    // The table must supply filename and hash columns. Every configuration element
                    // receives the full set, so 3 files and 2 configuration elements add 6
                    // entries.
                    DataTable dt = clsChecksum.GetDataTableFromFolder(lsFolder, true);
                    try
                    {
                        foreach (XmlNode xnc in NextFastPackage.Deploy.DocumentElement.ChildNodes)
                        {
                            if (xnc.Name == "configuration")
                            {
                                foreach (DataRow row in dt.Rows)
                                {
                                    XmlElement xe = NextFastPackage.Deploy.CreateElement("config");
                                    xe.SetAttribute("type", "checksum");
                                    xe.SetAttribute("name", row["filename"].ToString());
                                    xe.SetAttribute("value", row["hash"].ToString());
                                    xnc.AppendChild(xe);
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                catch
                {

                }
            }

            writeToLogFile("after: ");
            sw = new StringWriter();
            xw = new XmlTextWriter(sw);
            xw.Formatting = System.Xml.Formatting.Indented;
            NextFastPackage.Deploy.WriteTo(xw);
            writeToLogFile(sw.ToString(), true);
        }



        /// <summary>
        /// Builds a 7-Zip archive of the deploy folder's contents at lsoutputfile, with optional
        /// password and compression.
        /// </summary>
        public void BakePackage(string lsoutputfile, string lsDownloadPassword, bool lbEnableCompression)
        {
            string finaloutputfile = lsoutputfile;
            try
            {
                string lsext = Path.GetExtension(lsoutputfile).ToLower();
                // 7-Zip picks the format from the extension, so other names are first built as
                // .zip and renamed at the end. For example, pkg.exe is built as pkg.zip and then
                // moved to pkg.exe. A name with no extension makes Replace throw on the empty
                // string; the catch leaves the name unchanged.
                if ((lsext != ".zip") && (lsext != ".7z"))
                {
                    finaloutputfile = finaloutputfile.Replace(Path.GetExtension(lsoutputfile), ".zip");
                }
            }
            catch
            {

            }

            String s;
            // The "a" command adds files to the archive, and -mx=0 stores them uncompressed.
            s = "a \"" + finaloutputfile + "\"";
            if (lbEnableCompression == false)
            {
                //for speed - no compression on the server
                s = s + " -mx=0 ";
            }

            string passwordArgument = "";
            if (lsDownloadPassword != "")
            {
                // The -p switch is quoted with the password so spaces in it survive. The same
                // fragment is masked before logging.
                passwordArgument = " \"-p" + lsDownloadPassword + "\"";
                s = s + passwordArgument;
            }
            // The trailing \* archives the folder's contents rather than the folder itself.
            s = s + " \"" + NextFastPackage.DeployPath + "\\*\"";
            ProcessStartInfo info = new ProcessStartInfo() { Arguments = s, FileName = NextFastPackage.sevenzPath };
            Process process = new Process() { StartInfo = info };
            process.Start();
            // Waiting for exit ensures the archive is complete before the rename.
            process.WaitForExit();

            writeToLogFile("using zevenzip " + (passwordArgument != "" ? s.Replace(passwordArgument, " -p****") : s));
            if (finaloutputfile != lsoutputfile)
            {
                try
                {
                    // File.Move throws if lsoutputfile already exists, and that is swallowed,
                    // leaving the archive under its .zip name.
                    File.Move(finaloutputfile, lsoutputfile);
                }
                catch
                {

                }
            }
        }
    }
}

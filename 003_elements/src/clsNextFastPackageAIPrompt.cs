/*
 * Generates a package's deploy.xml with an AI model through clsOpenAI.GetXml, then rebuilds it
 * into the fixed deploy layout. CreateDeployXML either reloads a deploy_ai.xml already in TempPath
 * and aligns its manufacturer, product name and product code with the object's properties, or
 * composes a prompt from UploadParameter0, the known names and the uploaded file list and copies
 * those three values back from the reply. Both paths then cut out the install, uninstall and
 * userinstall sections as text and wrap them in fresh metadata. ModifyDeployXML revises the
 * current document from chat text, and DoesDeployXMLMakeSense tests whether it holds tasks beyond
 * detection keys.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Ionic.Zip;
using System.Security.Principal;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Net.Http;
using System.Security.Permissions;

using Newtonsoft.Json.Linq;


using System.Net.Http.Headers;
using System.Web.UI;
using System.Net;
using System.Drawing.Imaging;

namespace elements
{
    public class clsNextFastPackageAIPrompt : clsNextFastPackage
    {
        /// <summary>
        /// Returns true as soon as any element directly under an install/tasks element is something
        /// other than an addregkey into a CurrentVersion\Uninstall path, and it stays true for the
        /// rest of the loop. A document whose tasks only write those detection keys, that has no
        /// tasks, or that fails to parse (logged) gives false. Example: two Uninstall addregkey
        /// elements plus any other task element give true; the two addregkey alone give false.
        /// </summary>
        public bool DoesDeployXMLMakeSense()
        {
            bool lbReturn = false;
            try
            {
                foreach (XElement el in XDocument.Parse(DeployAsString).Descendants("install").Descendants("tasks").Elements())
                {
                    if (!el.Name.LocalName.Equals("addregkey", StringComparison.OrdinalIgnoreCase))
                    {
                      
                        lbReturn = true;
                    }
                    else
                    {
                        XAttribute attr1 = el.Attribute("path");
                        // The path is lowercased first, so Uninstall in any case counts; an
                        // addregkey without a path attribute counts as a real task.
                        if (attr1 == null || !attr1.Value.ToLower().Contains("currentversion\\uninstall"))
                        {
                            lbReturn = true;
                        }
                    }
                
                }
                
            }
            catch (Exception exc)
            {
                clsNextFastPackage.writeToLogFile("DoesDeployXMLMakeSense: " + exc.Message);

            }
                return lbReturn;
        }

        /// <summary>
        /// Sends the chat text together with the current deploy XML to the model and replaces
        /// Deploy only when the reply parses as XML. An empty or malformed reply, or any other
        /// exception, is swallowed and leaves Deploy unchanged.
        /// </summary>
        public void ModifyDeployXML(string lsChat)
        {
            try
            {
                string lsDeployXML = this.DeployAsString;
                clsOpenAI c = new clsOpenAI();
                lsDeployXML = c.GetXml("modify the deployxml based in those instructions: " + lsChat + ". The existing deployxml is " + this.DeployAsString, "gpt-5.2");
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(lsDeployXML);

                

                this.Deploy = xmlDoc;
            }
            catch
            {

            }
        }



        /// <summary>
        /// Builds Deploy in two stages: first it gets raw XML, either from deploy_ai.xml in
        /// TempPath or from a new model request, then it normalizes that XML into the fixed deploy
        /// layout with current metadata. The file check is repeated rather than using else, so a
        /// deploy_ai.xml that exists but fails to load does not trigger a new request.
        /// </summary>
        public override void CreateDeployXML()
        {
            StringBuilder lsb = new StringBuilder();
            clsNextFastPackage.writeToLogFile("looking for " + this.TempPath + @"\deploy_ai.xml");
            if (File.Exists(this.TempPath + @"\deploy_ai.xml"))
            {
                
                try // if there was already a generated deploy.xml
                {
                    clsNextFastPackage.writeToLogFile("found temppath");

                    lsb = new StringBuilder();

                    lsb.AppendLine(File.ReadAllText(this.TempPath + @"\deploy_ai.xml"));
                    clsNextFastPackage.writeToLogFile(this.TempPath + @"\deploy_ai.xml" + " is " + lsb.ToString());

                    this.Deploy = new XmlDocument();
                    this.Deploy.LoadXml(lsb.ToString());
                    clsNextFastPackage.writeToLogFile("read xml");

              
                    try
                    {
                        XmlNode loManufacturerNode = this.Deploy.SelectSingleNode("/deploy/metadata/manufacturer");
                        if (loManufacturerNode != null )
                        {
                            // Manufacturer is replaced only when the file holds a non-empty,
                            // different value; an empty manufacturer element in the file is left
                            // as it is.
                            if (loManufacturerNode.InnerText != this.Manufacturer && loManufacturerNode.InnerText != "")
                            {
                                clsNextFastPackage.writeToLogFile("change manufacturer from " + loManufacturerNode.InnerText + " to " + this.Manufacturer);
                                loManufacturerNode.InnerText = this.Manufacturer;
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        XmlNode loManufacturerNode = this.Deploy.SelectSingleNode("/deploy/metadata/productname");
                        if (loManufacturerNode != null)
                        {
                            // Here the guard is on the property instead: an empty Product keeps
                            // whatever the file says. The productcode block below follows the same
                            // rule with UninstallKey.
                            if (loManufacturerNode.InnerText != this.Product && this.Product != "")
                            {
                                loManufacturerNode.InnerText = this.Product;
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        XmlNode loManufacturerNode = this.Deploy.SelectSingleNode("/deploy/metadata/productcode");
                        if (loManufacturerNode != null)
                        {
                            if (loManufacturerNode.InnerText != this.UninstallKey && this.UninstallKey != "")
                            {
                                loManufacturerNode.InnerText = this.UninstallKey;
                            }
                        }
                    }
                    catch { }





                }
                catch (Exception exc)
                {
                    clsNextFastPackage.writeToLogFile("read from deployai error: " + exc.Message);

                }


            }


            if (!File.Exists(this.TempPath + @"\deploy_ai.xml")) // if this is the first generation
                {


                clsNextFastPackage.writeToLogFile("uploadparameter0 is " + UploadParameter0);

                string lsInstruction = "create a deploy.xml that copies the file instructions.pdf to c:\\program files\\instructions, create a shortcut in the startmenu";
           
                // A non-empty UploadParameter0 is used verbatim as the user's instruction;
                // otherwise a generic request for a deploy.xml over the uploaded files is sent.
                if (UploadParameter0 != "")
                {
                    lsInstruction = UploadParameter0;
                }
                else
                {
                    lsInstruction = "create a deploy.xml with the uploaded files. ";
                }

                // The detection keys requested here are the Uninstall entries that
                // DoesDeployXMLMakeSense disregards and whose key name the rebuild step later
                // replaces with UninstallKey.
                lsInstruction = lsInstruction + ". add registry keys for detection in HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\<productcode> , Publisher, Displayname, UninstallString, SystemComponent=1, remove the whole key during uninstall. always add all comments in english, ";

            // Known names are passed to the model. With no manufacturer, the model is asked to
            // make both names up, and the reply's values are taken over below.
            if (this.Manufacturer != "")
            {
                    lsInstruction = lsInstruction + "the manufacturer is " + this.Manufacturer + ", productname is " + this.Product;
            }
            else
                {
                    lsInstruction = lsInstruction + "always invent the Manufacturer and the Product automatically. ";
                }



            clsNextFastPackage.writeToLogFile("createdeployxmlai " + this.UploadedPath);

            string lsFileList = "";
            // File names are joined with a trailing comma, e.g. a.exe and b.ini give
            // "a.exe,b.ini,". Subfolders are not listed, and an unreadable folder leaves the list
            // empty, so the sentence is omitted.
            try
            {
                foreach (string lsFile in Directory.GetFiles(this.UploadedPath))
                {
                    lsFileList += Path.GetFileName(lsFile) + ",";
                  
                }
            }
            catch 
            { 
            
            }

            if (lsFileList != "") lsInstruction = lsInstruction + ". files inside the package are " + lsFileList;
                lsInstruction = lsInstruction + ". remove all comments.";


                try
                {
                    clsOpenAI c = new clsOpenAI();
                    string lsXML = c.GetXml(lsInstruction, "gpt-5.2");
                    clsNextFastPackage.writeToLogFile("xml is [" + lsXML + "]");

                    try
                    {
                        clsNextFastPackage.writeToLogFile("exiting generation loadxml");



                        clsNextFastPackage.writeToLogFile("exiting generation loadxml2");

                        XmlDocument lodoc = new XmlDocument();
                        clsNextFastPackage.writeToLogFile("exiting generation loadxml3");
                        try
                        {
                            // A reply that is not XML is ignored here: lodoc stays empty, every
                            // SelectSingleNode below returns null, and the three properties keep
                            // their values.
                            lodoc.LoadXml(lsXML);
                        }
                        catch { }

                        clsNextFastPackage.writeToLogFile("exiting generation loadxml4");
                        try
                        {
                            // Values found in the reply overwrite Manufacturer, Product and
                            // UninstallKey, even ones supplied before the request, so the rebuilt
                            // metadata uses the model's names.
                            XmlNode loNode = lodoc.SelectSingleNode("/deploy/metadata/manufacturer");


                            if (loNode != null)
                            {
                                this.Manufacturer = loNode.InnerText;
                            }
                        }
                        catch { }

                        try
                        {
                            XmlNode loNode = lodoc.SelectSingleNode("/deploy/metadata/productname");


                            if (loNode != null)
                            {
                                this.Product = loNode.InnerText;
                            }
                        }
                        catch { }

                        try
                        {
                            XmlNode loNode = lodoc.SelectSingleNode("/deploy/metadata/productcode");

                            if (loNode != null)
                            {
                                this.UninstallKey = loNode.InnerText;
                            }
                        }
                        catch { }

                        clsNextFastPackage.writeToLogFile("exiting generation manufacturer is [" + this.Manufacturer + "]");
                        clsNextFastPackage.writeToLogFile("exiting generation product is [" + this.Product + "]");
                        clsNextFastPackage.writeToLogFile("exiting generation productcode is [" + this.UninstallKey + "]");

                    }
                    catch (Exception exc)
                    {
                        clsNextFastPackage.writeToLogFile("exiting error " + exc.Message);
                    }
                    // With an empty reply, lsb stays the empty builder from the start of the
                    // method, so LoadXml below throws and Deploy is left as a new empty document.
                    if (lsXML != "")
                    {

                        lsb = new StringBuilder();
                        lsb.AppendLine(lsXML);



                    }

                    clsNextFastPackage.writeToLogFile("writing aiprompt " + lsb.ToString());





                    try
                        {
                            this.Deploy = new XmlDocument();
                            this.Deploy.LoadXml(lsb.ToString());
                       

                    }
                    catch { }
                }
                catch (Exception exc)
                {
                    clsNextFastPackage.writeToLogFile("error " + exc.Message);

                }



               
            }

                // Runs on both paths, after Deploy has been set and before DeployAsString is cut
                // into sections.
                this.RemoveCommentsFromXML();

                clsNextFastPackage.writeToLogFile("createdeployxml ai is " + this.DeployAsString);



                clsNextFastPackage.writeToLogFile("rebuilding deploy.xml");

                clsString lofunc = new clsString();
                // The sections are located as plain text, so they are found only when the tags are
                // written exactly as <install>, <uninstall> and <userinstall> without attributes.
                // The rebuild below writes the tags back around each extracted body.
                string lsinstallsection = lofunc.FindBetween(this.DeployAsString, "<install>", "</install>");
                string lsuninstallsection = lofunc.FindBetween(this.DeployAsString, "<uninstall>", "</uninstall>");
                string lsuserinstallsection = lofunc.FindBetween(this.DeployAsString, "<userinstall>", "</userinstall>");

                // Takes the key name between the Uninstall path and the closing quote of the
                // attribute, for example abc from Uninstall\abc" name=. When one is found, every
                // occurrence in the install and uninstall sections is renamed to UninstallKey.
                string lsoldkey = lofunc.FindBetween(lsinstallsection, @"\Windows\CurrentVersion\Uninstall\", "\" ");

                // This is a plain text replacement, so every occurrence of the old key string in
                // the two sections changes, not only the registry paths. The new key is escaped
                // because it lands inside raw XML text. The userinstall section keeps the old key.
                if (lsoldkey != "") lsinstallsection = lsinstallsection.Replace(lsoldkey, EscapeXml(this.UninstallKey));
                if (lsoldkey != "") lsuninstallsection = lsuninstallsection.Replace(lsoldkey, EscapeXml(this.UninstallKey));
                // delregkey elements become removeregkey, the element the AppLocker package also
                // writes for removing a registry key.
                lsinstallsection = lsinstallsection.Replace("<delregkey", "<removeregkey");
                lsinstallsection = lsinstallsection.Replace("</delregkey>", "</removeregkey>");
                lsuninstallsection = lsuninstallsection.Replace("<delregkey", "<removeregkey");
                lsuninstallsection = lsuninstallsection.Replace("</delregkey>", "</removeregkey>");

             

                lsb = new StringBuilder();
                clsNextFastPackage.writeToLogFile("rebuilding deploy.xml installsection " + lsinstallsection);
                clsNextFastPackage.writeToLogFile("rebuilding deploy.xml uninstallsection " + lsuninstallsection);
                // Metadata is rebuilt from properties rather than kept from the model: type is
                // always silent, creationdate is today in yyyy-MM-dd form, and optional elements
                // such as languages or maininstallexe appear only when their property is
                // non-empty.
                lsb.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                lsb.AppendLine(@"<?xml-stylesheet type=""text/xsl"" href=""deploy.xsl""?>");
                lsb.AppendLine(@"<deploy xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""deploy.xsd"">");
                lsb.AppendLine(@"<metadata>");
                lsb.AppendLine(@" <productname>" + EscapeXml(this.Product) + "</productname>");
                lsb.AppendLine(@" <productversion>" + EscapeXml(this.Version) + "</productversion>");
                lsb.AppendLine(@" <productcode>" + EscapeXml(this.UninstallKey) + "</productcode>");
                lsb.AppendLine(@" <manufacturer>" + EscapeXml(this.Manufacturer) + "</manufacturer>");
                lsb.AppendLine(@" <packager>fentatia</packager>");
                lsb.AppendLine(@" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
                lsb.AppendLine(@" <type>silent</type>");
                lsb.AppendLine(@" <releaseversion>" + EscapeXml(this.ReleaseName) + "</releaseversion>");
                if (this.Languages != "") lsb.AppendLine(@"    <languages>" + EscapeXml(this.Languages) + "</languages>");
                lsb.AppendLine(@" <architecture>" + EscapeXml(this.ArchitectureAsString) + "</architecture>");

                if (this.MainInstallFolderx86 != "") lsb.AppendLine(@"    <maininstallfolderx86>" + EscapeXml(this.MainInstallFolderx86) + "</maininstallfolderx86>");
                if (this.MainInstallFolderx64 != "") lsb.AppendLine(@"    <maininstallfolderx64>" + EscapeXml(this.MainInstallFolderx64) + "</maininstallfolderx64>");
                if (this.MainInstallExe != "") lsb.AppendLine(@"    <maininstallexe>" + EscapeXml(this.MainInstallExe) + "</maininstallexe>");

                lsb.AppendLine(@"</metadata>");
                lsb.AppendLine(@"  <install>");
                lsb.AppendLine(lsinstallsection);

                lsb.AppendLine(@"  </install>");
                lsb.AppendLine(@"  <uninstall>");
                lsb.AppendLine(lsuninstallsection);
                lsb.AppendLine(@"  </uninstall>");
                

                // The repair section is always a single abort with exit code 0, whatever the model
                // produced; userinstall is written only if one was found.
                lsb.AppendLine(@"<repair>");
                lsb.AppendLine(@"<tasks>");
                lsb.AppendLine(@"<abort exitcode=""0"" />");
                lsb.AppendLine(@"</tasks>");
                lsb.AppendLine(@"</repair>");
                if (lsuserinstallsection != "")
                {
                    lsb.AppendLine(@"<userinstall>");
                    lsb.AppendLine(lsuserinstallsection);
                    lsb.AppendLine(@"</userinstall>");
                }




                lsb.AppendLine(@"</deploy>");

                clsNextFastPackage.writeToLogFile("now exiting, deployxml rebuilt is " + lsb.ToString());
                // Round-tripping through XmlDocument drops insignificant whitespace, since
                // PreserveWhitespace defaults to false, and OuterXml serializes the result
                // compactly. If the rebuilt text does not parse, the unparsed text is kept, and
                // the final LoadXml fails and is logged.
                try
                {
                    XmlDocument loXmlDocument = new XmlDocument();
                    loXmlDocument.LoadXml(lsb.ToString());
                    lsb = new StringBuilder();
                    lsb.Append(loXmlDocument.OuterXml);
                }
                catch { }

                try
                {
                    this.Deploy = new XmlDocument();
                    this.Deploy.LoadXml(lsb.ToString());
                    
                }
                catch (Exception exc)
                {
                    clsNextFastPackage.writeToLogFile("error rebuilt " + exc.Message);
                }

            
        }

        public override void ReadAllMetaDataFromOnline()
        {
            System.Net.WebClient lowebclient = new WebClient();
            lowebclient.UseDefaultCredentials = true;

            // Everything from the first question mark onward is cut from UploadParameter0. Because
            // CreateDeployXML sends that value as the prompt, a prompt containing ? is shortened
            // if this method runs before it.
            if (this.UploadParameter0.Contains("?")) this.UploadParameter0 = this.UploadParameter0.Substring(0, this.UploadParameter0.IndexOf("?"));

            clsNextFastPackage.writeToLogFile("this is aiprompt readallmetadatafromonline()");


            clsString lofunc = new clsString();
            string lsProduct = "";
            string lsManufacturer = "";
            try
            {
                // The image folder is ExtractedPath with every occurrence of original replaced by
                // image; failures to create either folder are ignored.
                Directory.CreateDirectory(this.ExtractedPath.Replace("original", "image"));
            }
            catch { }

            try
            {
                Directory.CreateDirectory(this.ExtractedPath);
            }
            catch { }

            string lsReleaseName = "1.0.0.0";
            string lsDescription = "";
            lsDescription = "";
            clsNextFastPackage.writeToLogFile("manufacturer " + lsManufacturer);
            clsNextFastPackage.writeToLogFile("product: " + lsProduct);
            clsNextFastPackage.writeToLogFile("releasename " + lsReleaseName);

            

            clsNextFastPackage.writeToLogFile("description: " + lsDescription);

            
            this.ReleaseName = lsReleaseName;


            // Appends to the current value, so each call adds another \_logo.jpg segment.
            this.ImageLogoPath = this.ImageLogoPath + @"\_logo.jpg";
        
        }
     
        /// <summary>
        /// Reads nothing; metadata for this type is set by CreateDeployXML and
        /// ReadAllMetaDataFromOnline.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {

        }

        /// <summary>
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, double quotes and single quotes into
        /// entities, e.g. A&amp;B becomes A&amp;amp;B. Null is treated as empty, so a missing
        /// property produces an empty element.
        /// </summary>
        private static string EscapeXml(string lsValue)
        {
            return System.Security.SecurityElement.Escape(lsValue ?? "");
        }

    }
}

/*
 * Builds a font installer package from TrueType or OpenType files, either uploaded or downloaded
 * by family name from the Google Fonts web API. SaveToFile may first fetch the font through
 * GetGoogleFontSet, then copies an MSI template and writes Property, File, Component, Font,
 * Feature and Media rows into it through Windows Installer COM automation.
 * ReadAllMetaDataFromInstallerFile fills the product metadata, and CreateDeployXML writes the
 * matching install, uninstall and repair tasks. The product code shared by both the MSI and the
 * deploy XML is the per-instance csUninstallKey, so they only match when the same object does both
 * steps.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace elements
{
  /// <summary>
  /// package for fonts
  /// </summary>
  public class clsNextFastPackageFont : clsNextFastPackage
  {

    /// <summary>
    /// Each instance starts with its own new braced, upper-case GUID, so a package gets a fresh
    /// product code unless the setter replaces it.
    /// </summary>
    private string csUninstallKey = "{" + System.Guid.NewGuid().ToString().ToUpper() + "}";
    public override string UninstallKey
    {
      get
      {
        return csUninstallKey;
      }
      // An empty value is ignored, so the key can never be cleared to an empty product code.
      set
      {
        if (value != "")
        {
          csUninstallKey = value;
        }
      }
    }
    /// <summary>
    /// Downloads the web font list and flattens it into two tables: "font" gets one row per family,
    /// and "files" gets one row per variant with its family, variant name as title, and URL. A
    /// failed download throws to the caller, because it runs before the try block.
    /// </summary>
    public DataSet GetGoogleFontSet()
    {
      string jsonUrl = "https://www.googleapis.com/webfonts/v1/webfonts?key=YOUR_GOOGLE_FONTS_API_KEY";
      System.Net.WebClient oWC = new WebClient();
      oWC.UseDefaultCredentials = true;
      String jsonToOutput = oWC.DownloadString(jsonUrl);

      JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
      jsonSettings.Formatting = Newtonsoft.Json.Formatting.Indented;

      DataTable loResultFonts = new DataTable();
      loResultFonts.TableName = "font";
      loResultFonts.Columns.Add("id", typeof(string));
      loResultFonts.Columns.Add("family", typeof(string));
      DataTable loResultFiles = new DataTable();
      loResultFiles.TableName = "files";
      loResultFiles.Columns.Add("id", typeof(string));
      loResultFiles.Columns.Add("family", typeof(string));
      loResultFiles.Columns.Add("title", typeof(string));
      loResultFiles.Columns.Add("url", typeof(string));

      writeToLogFile("getgooglefontset", false);
      try
      {
        // On a parse error, the catch only logs, so the returned tables hold whatever rows were
        // added before the failure.
        dynamic jsonObj = JsonConvert.DeserializeObject(jsonToOutput, (jsonSettings));
        foreach (JProperty p in jsonObj)
        {
          if (p.Name == "items")
          {
            // Iterating the "items" property yields its array value, and iterating that array
            // yields each font object.
            foreach (dynamic o in p)
            {
              foreach (dynamic i in o)
              {
                var csName = "";
                foreach (JProperty ii in i)
                {
                  switch (ii.Name)
                  {
                    case "family":
                      DataRow oRow2 = loResultFonts.NewRow();
                      oRow2["id"] = System.Guid.NewGuid().ToString();
                      oRow2["family"] = ii.Value.ToString();
                      loResultFonts.Rows.Add(oRow2);
                      // csName is remembered so that the later "files" property of the same item
                      // can tag its rows; file rows get an empty family if "files" comes before
                      // "family" in the item.
                      csName = ii.Value.ToString();
                      break;
                    case "files":
                      // "files" maps variant name to URL, e.g. {"regular": u1, "700": u2} under
                      // family "Roboto" gives two rows, (Roboto, regular, u1) and (Roboto, 700,
                      // u2).
                      foreach (dynamic iii in ii)
                      {
                        foreach (JProperty iiii in iii)
                        {
                          DataRow oRow = loResultFiles.NewRow();
                          oRow["id"] = System.Guid.NewGuid().ToString();
                          oRow["family"] = csName;
                          oRow["title"] = iiii.Name.ToString();
                          oRow["url"] = iiii.Value.ToString();
                          loResultFiles.Rows.Add(oRow);
                        }

                      }
                      break;
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception err)
      {
        writeToLogFile("getJsonObj error: " + err.Message, false);
      }
      // Copies are returned so that the new DataSet can own the tables.
      return new DataSet { Tables = { loResultFonts.Copy(), loResultFiles.Copy() } };
    }

    /// <summary>
    /// Extracts every entry of the delivery zip except deploy.xml into FinalZipPath. Subfolders are
    /// flattened to the bare file name, and existing files are overwritten.
    /// </summary>
    public override void CopyAllFilesFromUploadedToFinalZip()
    {
      using (ZipFile lzip = ZipFile.Read(DeliveriesSetupPath))
      {
        foreach (ZipEntry e in lzip)
        {
          if (!e.FileName.ToLower().Contains("deploy.xml"))
          {

            try
            {
              writeToLogFile("adding file " + Path.GetFileName(e.FileName), false);
              System.IO.MemoryStream oMS = new System.IO.MemoryStream();
              // The entry goes through a memory stream rewound to the start, so CopyTo writes the
              // whole content. A failure on one entry is swallowed and the loop moves on.
              e.Extract(oMS);
              oMS.Seek(0, SeekOrigin.Begin);
              using (System.IO.FileStream output = new System.IO.FileStream(FinalZipPath + @"\" + Path.GetFileName(e.FileName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
              {
                oMS.CopyTo(output);
              }
            }
            catch
            {
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets the name and version from the first family in a private font collection, which grows
    /// with each .ttf or .otf file found. Errors while loading fonts are swallowed.
    /// </summary>
    public override void ReadAllMetaDataFromInstallerFile()
    {
      writeToLogFile("readallmetadatafrominstallerfile " + UploadParameter0, false);
      System.Drawing.Text.PrivateFontCollection fonts = new PrivateFontCollection();
      try
      {
        foreach (string fn in Directory.GetFiles(UploadedPath))
        {
          if (fn.ToLower().EndsWith(".ttf") || fn.ToLower().EndsWith(".otf"))
          {
            fonts.AddFontFile(fn);
            Manufacturer = fonts.Families[0].Name;
            Product = fonts.Families[0].Name;
            Version = "1";
            ReleaseName = "1.0.0.0";
          }
        }
      }
      catch { }
      // A non-empty UploadParameter0, which is the family name used for downloads, takes
      // precedence over the names read from the font files.
      if (UploadParameter0 != "")
      {
        Manufacturer = UploadParameter0;
        Product = UploadParameter0;
        Version = "1";
        ReleaseName = "1.0.0.0";
      }

    }

    /// <summary>
    /// Builds the deploy XML as text and parses it into Deploy. If the text fails to parse, Deploy
    /// stays a new empty document.
    /// </summary>
    public override void CreateDeployXML()
    {
      string lsMSI = "";
      // If several MSI files are present, the last one returned wins. If none are, lsMSI stays
      // empty and all three task lists are written empty.
      foreach (string fn in Directory.GetFiles(FinalZipPath, "*.msi"))
      {
        lsMSI = fn;
      }
      writeToLogFile("create deployxml for font");
      //create a string builder, which will hold the xml
      StringBuilder sb = new StringBuilder();
      // Append the information to the string builder.
      sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
      sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
      sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
      sb.AppendLine("<metadata>");
      sb.AppendLine(" <productname>" + Product + "</productname>");
      sb.AppendLine(" <productversion>" + Version + "</productversion>");
      sb.AppendLine(" <productcode>" + csUninstallKey + "</productcode>");
      sb.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
      sb.AppendLine(" <packager>fentatia</packager>");
      sb.AppendLine(" <creationdate>" + System.DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
      sb.AppendLine(" <type>font</type>");
      sb.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
      // Optional metadata elements are written only when their values are non-empty.
      if (Languages != "")
      {
        sb.AppendLine("    <languages>" + Languages + "</languages>");
      }
      sb.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");            // x86,x64," or "x64"
      if (MainInstallFolderx86 != "")
      {
        sb.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
      }
      if (MainInstallFolderx64 != "")
      {
        sb.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
      }
      if (MainInstallExe != "")
      {
        sb.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
      }
      sb.AppendLine("</metadata>");
      sb.AppendLine("  <install>");
      sb.AppendLine("    <tasks>");

      if (lsMSI.ToLower().EndsWith(".msi"))
      {
        // Install runs only when no product with this code is present. It calls msiexec /i on the
        // package file name and logs verbosely to a file named after the product code.
        sb.AppendLine("        <checkmsiinstallation package=\"" + UninstallKey + "\">");
        sb.AppendLine("        <notexists>"); // only if there is no exitsting product installed we install
        sb.AppendLine("        <msiexec>");
        sb.AppendLine("         <parameters>");
        sb.AppendLine("           <parameter>/i</parameter>");
        sb.AppendLine("           <parameter>\"" + Path.GetFileName(lsMSI) + "\"</parameter>");
        sb.AppendLine("           <parameter>/qb!-</parameter>");
        sb.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey + ".log\"</parameter>");
        sb.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
        sb.AppendLine("           <parameter>ALLUSERS=1</parameter>");
        sb.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
        sb.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
        sb.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
        sb.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
        sb.AppendLine("         </parameters>");
        sb.AppendLine("        </msiexec>");
        sb.AppendLine("        </notexists>");
        sb.AppendLine("        </checkmsiinstallation>");
      }
      sb.AppendLine("    </tasks>");
      sb.AppendLine("  </install>");

      sb.AppendLine("  <uninstall>");
      sb.AppendLine("    <tasks>");
      if (lsMSI.ToLower().EndsWith(".msi"))
      {
        // Uninstall and repair run only when the product exists, and they address it by product
        // code rather than by file name: /x removes it, /fvomus reinstalls it.
        sb.AppendLine("        <checkmsiinstallation package=\"" + UninstallKey + "\">");
        sb.AppendLine("        <exists>");
        sb.AppendLine("        <msiexec>");
        sb.AppendLine("         <parameters>");
        sb.AppendLine("           <parameter>/x</parameter>");
        sb.AppendLine("           <parameter>" + UninstallKey + "</parameter>");
        sb.AppendLine("           <parameter>/qb!-</parameter>");
        sb.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey + ".log\"</parameter>");
        sb.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
        sb.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
        sb.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
        sb.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
        sb.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
        sb.AppendLine("         </parameters>");
        sb.AppendLine("        </msiexec>");
        sb.AppendLine("        </exists>");
        sb.AppendLine("        </checkmsiinstallation>");
      }

      sb.AppendLine("    </tasks>");
      sb.AppendLine("  </uninstall>");
      sb.AppendLine("<repair>");
      sb.AppendLine("<tasks>");
      if (lsMSI.ToLower().EndsWith(".msi"))
      {
        sb.AppendLine("        <checkmsiinstallation package=\"" + UninstallKey + "\">");
        sb.AppendLine("        <exists>");
        sb.AppendLine("        <msiexec>");
        sb.AppendLine("         <parameters>");
        sb.AppendLine("           <parameter>/fvomus</parameter>");
        sb.AppendLine("           <parameter>" + UninstallKey + "</parameter>");
        sb.AppendLine("           <parameter>/qb!-</parameter>");
        sb.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + UninstallKey + ".log\"</parameter>");
        sb.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
        sb.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
        sb.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
        sb.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
        sb.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
        sb.AppendLine("         </parameters>");
        sb.AppendLine("        </msiexec>");
        sb.AppendLine("        </exists>");
        sb.AppendLine("        </checkmsiinstallation>");
      }

      sb.AppendLine("</tasks>");
      sb.AppendLine("</repair>");
      sb.AppendLine("</deploy>");
      // Create an instance of the XmlDocument class.
      try
      {
        Deploy = new XmlDocument();
        // Load the XML from the string builder.
        Deploy.LoadXml(sb.ToString());
      }
      catch { }
    }
    /// <summary>
    /// Creates the font MSI at lsTargetFile and copies it to FinalZipPath as setup.msi. It always
    /// returns true, because most steps swallow their own errors.
    /// </summary>
    public override bool SaveToFile(string lsTargetFile, DataTable loParamterTable)
    {
      writeToLogFile("savetofile " + UploadParameter0);
      if (UploadParameter0 != "")
      {
        writeToLogFile("must download " + UploadParameter0);
        var loGoogleFontSet = GetGoogleFontSet();
        writeToLogFile("font has " + loGoogleFontSet.Tables["font"].Rows.Count.ToString());
        writeToLogFile("files has " + loGoogleFontSet.Tables["files"].Rows.Count.ToString());
        try
        {
          Directory.CreateDirectory(UploadedPath);
        }
        catch { }
        string download = "";
        // Single quotes are doubled so that a family name such as O'Font still forms a valid
        // DataTable.Select filter.
        foreach (var loRow in loGoogleFontSet.Tables["files"].Select("family='" + (UploadParameter0 ?? "").Replace("'", "''") + "'"))
        {
          // With no variant requested, the first matching file is taken. Otherwise the last row
          // whose title equals UploadParameter1 is used, and download stays empty if there is
          // none.
          if (UploadParameter1=="")
          {
            download = loRow["url"].ToString();
            break;
          }
          else

          if (loRow["title"].ToString() == UploadParameter1)
          {
            download = loRow["url"].ToString();
          }
        }
        if (download != "")
        {
          writeToLogFile("download " + download);
          System.Net.WebClient oWC = new WebClient();
          oWC.UseDefaultCredentials = true;
          // The file is saved as the family name plus the URL's extension, e.g. family "Lato" with
          // a URL ending ".ttf" becomes Lato.ttf in UploadedPath.
          var fileToDownload = Path.Combine(UploadedPath, UploadParameter0 + Path.GetExtension(download));
          writeToLogFile("downlaod to " + fileToDownload);
          oWC.DownloadFile(download, fileToDownload);
        }
      }
      writeToLogFile("create font package");
      writeToLogFile("startup folder is " + lsTargetFile);
      try
      {
        // Any old target is removed, and msiTemplate is copied over it to give the starting
        // database that the steps below edit.
        System.IO.File.Delete(lsTargetFile);
      }
      catch { }
      try
      {
        System.IO.File.Copy(msiTemplate, lsTargetFile, true);
      }
      catch { }

      writeToLogFile("finalzippath is " + FinalZipPath);
      try
      {
        // Windows\Fonts mirrors where the fonts end up, and the font files are copied there before
        // the MSI is filled.
        Directory.CreateDirectory(FinalZipPath + @"\Windows");
      }
      catch { }
      try
      {
        Directory.CreateDirectory(FinalZipPath + @"\Windows\Fonts");
      }
      catch { }
      DataTable loTable = new DataTable();
      loTable.Columns.Add("file");
      loTable.Columns.Add("filename");
      loTable.Columns.Add("fullpath");
      loTable.Columns.Add("component");
      loTable.Columns.Add("fontname");

      // Subfolders are searched too, but the identifiers below use only the file name, so the
      // folder a file came from never affects them.
      foreach (String file in Directory.GetFiles(UploadedPath, "*.*", System.IO.SearchOption.AllDirectories))
      {

        if (file.ToLower().EndsWith(".ttf") || file.ToLower().EndsWith(".otf"))
        {
          try
          {
            System.IO.File.Copy(file, FinalZipPath + @"\Windows\Fonts" + @"\" + Path.GetFileName(file));
          }
          catch { }
          DataRow oRow = loTable.NewRow();


          PrivateFontCollection fonts = new PrivateFontCollection();
          fonts.AddFontFile(file);


          // File keys drop '-' and '.', e.g. "Roboto-Regular.ttf" gives file "filRobotoRegularttf"
          // and component "cmprobotoregularttf". The component key is also lower-cased.
          oRow["file"] = "fil" + GetIdentifier(Path.GetFileName(file));
          oRow["filename"] = Path.GetFileName(file);
          oRow["component"] = "cmp" + Path.GetFileName(file).Replace("-", "").Replace(".", "").ToLower();
          oRow["fullpath"] = file;
          // The family name is read from the font file itself through a fresh private collection.
          oRow["fontname"] = fonts.Families[0].Name;
          loTable.Rows.Add(oRow);
        }
      }

      // Use late binding to work with Windows Installer using WindowsInstaller.dll.
      dynamic installer = Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));
      // Mode 2 opens the database in direct mode, so changes are written without a separate
      // transaction.
      dynamic database = installer.OpenDatabase(lsTargetFile, 2);

      dynamic productVersion = database.SummaryInformation;
      // Summary property 9 is the revision number, which holds the package code, and property 2 is
      // the title. A new package code is given to each build.
      productVersion.Property[9] = "{" + System.Guid.NewGuid().ToString().ToUpper() + "}";
      productVersion.Property[2] = Product;
      productVersion.Persist();


      try
      {
        Marshal.FinalReleaseComObject(productVersion);
      }
      catch
      {
      }
      // Values that come from metadata are passed as record parameters, while fixed values and
      // fresh GUIDs are written directly into the SQL.
      ExecuteMSIStep("UPDATE `Property` SET `Value`=? WHERE `Property`='ProductCode'", ref database, CreateMSIRecord(installer, UninstallKey));
      ExecuteMSIStep("UPDATE `Property` SET `Value`='{" + System.Guid.NewGuid().ToString().ToUpper() + "}' WHERE `Property`='UpgradeCode'", ref database);
      ExecuteMSIStep("UPDATE `Property` SET `Value`='" + "fentatia" + "' WHERE `Property`='Manufacturer'", ref database);
      ExecuteMSIStep("UPDATE `Property` SET `Value`=? WHERE `Property`='ProductName'", ref database, CreateMSIRecord(installer, Product));
      ExecuteMSIStep("UPDATE `Property` SET `Value`=? WHERE `Property`='ProductVersion'", ref database, CreateMSIRecord(installer, ReleaseName));

      // counter is the File table Sequence, starting at 1 for each font.
      int counter = 1;
      foreach (DataRow loRow in loTable.Rows)
      {
        // An empty FontTitle lets Windows Installer read the title from the TrueType or OpenType
        // file.
        ExecuteMSIStep("INSERT INTO `Font` (`File_`, `FontTitle`) VALUES (?, '')", ref database, CreateMSIRecord(installer, loRow["file"].ToString()));
        // Attributes 8192 marks the file as not compressed, so it is read as a loose file next to
        // the MSI and not from a cabinet.
        ExecuteMSIStep("INSERT INTO `File` (`File`, `Component_`, `FileName`, `FileSize`, `Version`, `Language`, `Attributes`, `Sequence`) VALUES (?, ?, ?, '0', '1.0.0.0', '', '8192', '" + counter.ToString() + "')", ref database, CreateMSIRecord(installer, loRow["file"].ToString(), loRow["component"].ToString(), loRow["filename"].ToString()));
        // Each font gets its own component with a new GUID, installed to FontsFolder, with the
        // font file as its key path.
        ExecuteMSIStep("INSERT INTO `Component` (`Component`, `ComponentId`, `Directory_`, `Attributes`, `Condition`, `KeyPath`) VALUES (?, '" + "{" + System.Guid.NewGuid().ToString().ToUpper() + "}" + "', 'FontsFolder', '0', '', ?)", ref database, CreateMSIRecord(installer, loRow["component"].ToString(), loRow["file"].ToString()));

        ExecuteMSIStep("INSERT INTO `FeatureComponents` (`Feature_`, `Component_`) VALUES ('Complete', ?)", ref database, CreateMSIRecord(installer, loRow["component"].ToString()));
        counter++;

      }
      ExecuteMSIStep("INSERT INTO `Feature` (`Feature`, `Feature_Parent`, `Title`, `Description`, `Level`, `Directory_`, `Attributes`) VALUES ('Complete', '', '', '4', '1', 'TARGETDIR', '0')", ref database);
      // LastSequence must cover every File sequence: with three fonts the sequences are 1 to 3,
      // counter ends at 4, and 3 is written.
      ExecuteMSIStep("INSERT INTO `Media` (`DiskId`, `LastSequence`, `DiskPrompt`, `Cabinet`, `VolumeLabel`, `Source`) VALUES ('1', '" + (counter - 1).ToString() + "', '', '', '', '')", ref database);

      // Commit the changes to the database.
      database.Commit();

      // Clean up and release the handle on Windows Installer.
      try
      {
        Marshal.FinalReleaseComObject(database);
      }
      catch
      {
      }
      // The COM objects are released before the file copy, so the handle on the MSI is closed
      // before it is read.
      database = null;

      try
      {
        Marshal.FinalReleaseComObject(installer);
      }
      catch
      {
      }

      System.IO.File.Copy(lsTargetFile, FinalZipPath + @"\setup.msi");

      return true;
    } //procedure
    /// <summary>
    /// Installer records are 1-based, so values[0] goes into field 1. Null values become empty
    /// strings.
    /// </summary>
    private dynamic CreateMSIRecord(dynamic installer, params string[] values)
    {
      dynamic record = installer.CreateRecord(values.Length);
      for (int i = 0; i < values.Length; i++)
      {
        record.StringData[i + 1] = values[i] ?? "";
      }
      return record;
    }
    /// <summary>
    /// Runs one SQL statement through a view and commits right after it. Every failure is
    /// swallowed, so a failing statement leaves no trace and the steps after it still run.
    /// </summary>
    private void ExecuteMSIStep(string lsExecuteLine, ref dynamic database, dynamic record = null)
    {
      try
      {
        try
        {
          dynamic view = database.OpenView(lsExecuteLine);

          // A null record runs the statement without parameters.
          view.Execute(record);
          view.Close();

          try
          {
            Marshal.FinalReleaseComObject(view);
          }
          catch
          {
          }

        }
        catch
        {
        }
        try
        {
          database.Commit();
        }
        catch
        {
        }
      }
      catch
      {
      }

    }
    /// <summary>
    /// Only trims and strips '-' and '.', e.g. " a-b.ttf" gives "abttf". Other characters pass
    /// through unchanged.
    /// </summary>
    private string GetIdentifier(string lsValue)
    {
      return lsValue.ToString().Trim().Replace("-", "").Replace(".", "");
    }
  } // class
} // namespace

using System;
using System.Linq;
using System.Data;
using elements;

namespace elements
{
    public partial class clsNextDeployment
    {
        /// <summary>
        /// Saves the guideline images of the release named in the parameter table
        /// below the current internal path of the deploy path.
        /// </summary>
        /// <param name="loParameterTable">The database table with the relevant guideline parameters</param>
        public virtual void ApplyGuidelineParametersToImages(DataTable loParameterTable)
        {
            // Stays empty when no row is named "releaseid", and SaveImages is then still called
            // with the empty id.
            string releaseid = "";
            //get the release id from the table
            foreach(DataRow row in loParameterTable.Rows)
            {
                // The name match ignores case; if several rows match, the last one wins.
                if (row["name"].ToString().ToLower() == "releaseid")
                {
                    releaseid = row["value"].ToString();
                }
            }

            writeToLogFile("applyguidelineparameterstoimages: " + releaseid, false);
            writeToLogFile("applyguidelineparameterstoimages: " + NextFastPackage.ImageLogoPath, false);
            writeToLogFile("overlaypath: " + NextFastPackage.ImageOverlayPath, false);

            writeToLogFile("imagelogopath is: " + NextFastPackage.ImageLogoPath, false);

            // Any failure while listing, such as an unreachable network folder, is swallowed so
            // the images are still saved.
            try
            {
                // Only lists the PNG files already in the deploy folder; nothing is deleted here
                // despite the log text.
                foreach (string pngfile in System.IO.Directory.GetFiles(NextFastPackage.DeployPath, "*.png"))
            {
                    writeToLogFile("will delete " + pngfile, false);
            }
            }
            catch (Exception)
            {
                // ignore any problems and do nothing (just in a case this doesn't work across network locations)
            }

            //only save images within the current InternalPath of NextDeployment
            writeToLogFile("saving images to : " + NextFastPackage.DeployPath + InternalPath, false);
            // The target is plain string concatenation, so InternalPath must carry its own
            // separator.
            NextFastPackage.SaveImages(releaseid, NextFastPackage.DeployPath+ InternalPath);
            
            writeToLogFile("saving images done", false);
        }

    }
}

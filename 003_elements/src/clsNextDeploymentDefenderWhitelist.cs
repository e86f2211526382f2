/*
 * Prepares the deploy folder for a deployment that needs only one marker file. CopyDeploymentFiles
 * is overridden to do nothing, and AddDeploymentFiles replaces that marker file with fixed UTF-8
 * text. The parameter table is scanned, but the text written does not depend on it or on the
 * package fields.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Web;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace elements
{
    public class clsNextDeploymentDefenderWhitelist : clsNextDeployment
    {

        /// <summary>
        /// Left empty, so calling it copies nothing.
        /// </summary>
        public override void CopyDeploymentFiles(DataTable loParameterTable)
        {
        }

        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            StringBuilder loStringBuilder = new StringBuilder();
            string sManufacturer = this.NextFastPackage.Manufacturer;
            string sProduct = this.NextFastPackage.Product;
            string sArchitecture = this.NextFastPackage.ArchitectureAsString;
            string sReleaseName = this.NextFastPackage.ReleaseName;

            foreach (DataRow dr in loParameterTable.Rows)
            {
                // Names match exactly and case-sensitively; rows with other names are passed over.
                // The table must have "name" and "value" columns, or indexing throws.
                switch (dr["name"].ToString())
                {
                    case "Hersteller":
                        // Empty values are skipped here, while the PRGID case reads its value
                        // unconditionally.
                        if (dr["value"].ToString() != "")
                        {
                            string sParameter = dr["value"].ToString();
                        }
                        break;
                    case "Produkt-Name":
                        if (dr["value"].ToString() != "")
                        {
                            string sParameter = dr["value"].ToString();
                        }
                        break;
                    case "Architektur":
                        if (dr["value"].ToString() != "")
                        {
                            string sParameter = dr["value"].ToString();
                        }
                        break;
                    case "Sprache":
                        if (dr["value"].ToString() != "")
                        {
                            string sParameter = dr["value"].ToString();
                        }
                        break;
                    case "Version":
                        if (dr["value"].ToString() != "")
                        {
                            string sParameter = dr["value"].ToString();
                        }
                        break;
                    case "PRGID":
                        string sParameter2 = dr["value"].ToString();
                        break;
                }
            }
            // Any existing marker is removed first, and failures are ignored. WriteAllBytes below
            // would overwrite it anyway.
            try
            {
                File.Delete(this.NextFastPackage.DeployPath + "\\defender.vvv");
            }
            catch { }
            // No byte order mark is written, so the file holds exactly the bytes of the fixed
            // string.
            var utf8encoded = new UTF8Encoding(false);
            byte[] tagData = utf8encoded.GetBytes("hello world");
            File.WriteAllBytes(this.NextFastPackage.DeployPath + "\\defender.vvv", tagData);
        }
    }
}

/*
 * Builds a JSON scene description for a 3D view of one computer and its attached hardware, read
 * from a DataTable in which each row is one device told apart by its "type" column.
 * GetHTMLComputerImageInfo first picks a single computer model from the "pctype" and "computer"
 * rows. It then appends one glTF object entry per device, each with a model path, scale, position,
 * rotation, HTML info text and an onclick script that opens a dialog for that device. It finishes
 * with a list of plain cylinder objects. All escaping goes through the private helpers: ToInfoText
 * for display text and ToScriptText for values placed inside the onclick script, both built on
 * ToJsonText. Any exception raised while building is logged and turns the whole result into an
 * empty string, so a partial scene is never returned.
 */
using System;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a JSON object with the keys "gui", "floormirror", "camera", "GLTFObjects" and
        /// "objects", or an empty string if building it fails. The table must have the columns
        /// type, model, manufacturer and internal, and, for the matching row types, also ipaddress,
        /// zoll, size, name and virtual. lsClientId, lsComputerId and lsLanguage are echoed into
        /// every onclick script. No other input changes the output.
        /// </summary>
        public static string GetHTMLComputerImageInfo(DataTable loDataTable, string lsClientId, string lsComputerId, string lsLanguage, string lsApplicationPath)
        {
            // Holds the empty string until the very last step of the try block, so that on any
            // exception the caller gets an empty string rather than half-built JSON.
            string lsScript = "";
            string lsComputerObject = "";
            string lsComputerManufacturer = "";
            string lsComputerModel = "";
            string lsPcManufacturer = "";
            string lsPcModel = "";

            // Logs every row before any filtering. This loop sits outside the try block, so an
            // exception from a missing column here reaches the caller instead of being logged and
            // swallowed.
            foreach (DataRow loComputerHardwareRow in loDataTable.Rows)
            {
                writeToLogFile(loComputerHardwareRow["type"].ToString() + " [" + loComputerHardwareRow["model"].ToString() + "]  [" + loComputerHardwareRow["manufacturer"].ToString() + "] [" + loComputerHardwareRow["internal"].ToString() + "]",WelraNex.ClueLogLevel._2_INFO);
            }


            try
            {
                // Escapes the three ids once, up front. They are spliced into many single-quoted
                // literals inside JSON string values below. ToScriptText escapes them twice, once
                // for the script literal and once for the surrounding JSON string.
                lsClientId = ToScriptText(lsClientId);
                lsComputerId = ToScriptText(lsComputerId);
                lsLanguage = ToScriptText(lsLanguage);

                // When several "computer" rows exist, the loop leaves the values of the last one.
                // The info texts further down index the first "computer" row with [0] instead.
                foreach (DataRow loComputerHardwareRow in loDataTable.Select("type='computer'"))
                {
                    lsComputerManufacturer = loComputerHardwareRow["manufacturer"].ToString();
                    lsComputerModel = loComputerHardwareRow["model"].ToString();
                }
                // The "manufacturer" column of the last "pctype" row holds the form-factor word
                // that the switch below tests. Its "model" value is read but never used
                // afterwards.
                foreach (DataRow loComputerHardwareRow in loDataTable.Select("type='pctype'"))
                {
                    lsPcModel = loComputerHardwareRow["model"].ToString();
                    lsPcManufacturer = loComputerHardwareRow["manufacturer"].ToString();
                }
                // Only the computer manufacturer and model are lowercased, so all model substring
                // tests below are case-insensitive. The pctype manufacturer is left as is, so the
                // switch below matches only exact lowercase words: "Desktop" leaves
                // lsComputerObject empty and falls to the default model.
                lsComputerManufacturer = lsComputerManufacturer.ToLower();
                lsComputerModel = lsComputerModel.ToLower();

                // First picks a generic model key from the form factor. "tablet" and "notebook"
                // both map to the notebook model, and any unlisted value leaves the key empty. The
                // model-name tests that follow run afterwards, so they override this choice.
                switch (lsPcManufacturer)
                {
                    case "desktop":
                        lsComputerObject = "computerdesktop";
                        break;
                    case "virtual":
                        lsComputerObject = "computervirtual";
                        break;
                    case "tablet":
                        lsComputerObject = "computernotebook";
                        break;
                    case "iphone":
                        lsComputerObject = "computeriphone";
                        break;
                    case "server":
                        lsComputerObject = "computerserver";
                        break;
                    case "workstation":
                        lsComputerObject = "computerworkstation";
                        break;
                    case "notebook":
                        lsComputerObject = "computernotebook";
                        break;
                }
                // The substring tests run in sequence with no else, so the last test that matches
                // wins. For example, a model "iPhone 12 Surface" would end as "computeriphone",
                // because the iphone test comes last.
                if (lsComputerModel.Contains("surface"))
                {
                    lsComputerObject = "computersurface";
                }
                if (lsComputerModel.Contains("thinkcentre"))
                {
                    lsComputerObject = "computerthinkcentre";
                }
                if (lsComputerModel.Contains("optiplex"))
                {
                    lsComputerObject = "computeroptiplex";
                }
                if (lsComputerModel.Contains("probook"))
                {
                    lsComputerObject = "computerprobook";
                }
                if (lsComputerModel.Contains("elitebook"))
                {
                    lsComputerObject = "computerelitebook";
                }
                if (lsComputerModel.Contains("spectre"))
                {
                    lsComputerObject = "computerspectre";
                }
                if (lsComputerModel.Contains("raspb"))
                {
                    lsComputerObject = "computerraspberry";
                }
                // A model containing both "mac" and "mini" selects the mini model. For example,
                // "Mac mini" lowercases to "mac mini", which matches here but not the "book" test
                // below.
                if (lsComputerModel.ToLower().Contains("mac") && lsComputerModel.ToLower().Contains("mini"))
                {
                    lsComputerObject = "computermacmini";
                }
                // "MacBook Air" and also "MacBook Pro" both contain "mac" and "book", so both map
                // to the same "computermacbookair" key.
                if (lsComputerModel.ToLower().Contains("mac") && lsComputerModel.ToLower().Contains("book"))
                {
                    lsComputerObject = "computermacbookair";
                }
                if (lsComputerModel.ToLower().Contains("hololens"))
                {
                    lsComputerObject = "hololens";
                }
                // This test runs after the "mac" tests, so a model like "iMac" ends as "imac" even
                // though it also contains "mac". It matches neither "mini" nor "book", so nothing
                // earlier competes for it.
                if (lsComputerModel.ToLower().Contains("imac"))
                {
                    lsComputerObject = "imac";
                }
                if (lsComputerModel.ToLower().Contains("iphone"))
                {
                    lsComputerObject = "computeriphone";
                }
                string lsDisableControl = "";
                // This fragment, including its trailing comma and space, is spliced verbatim into
                // the camera object. It must remain a valid JSON member followed by a separator,
                // because "position" is appended straight after it.
                lsDisableControl = "\"disablecontrols\":false, ";

               


                if (lsApplicationPath != "" && !lsApplicationPath.EndsWith("/"))
                {
                    lsApplicationPath += "/";
                }



                // These strings are inserted raw into the camera JSON and must stay valid JSON
                // numbers. The resulting camera has "position" [3,3.5,6], "target" [1.5,1.5,2]
                // from lsZoomMin, lsZoomMax and lsNearMin, and "zoom" [2,8] from lsNearMax and
                // lsFarMax, whatever the variable names suggest.
                string lsX = "3";
                string lsY = "3.5";
                string lsZ = "6";
                string lsZoomMin = "1.5";
                string lsZoomMax ="1.5";
                string lsNearMin = "2";
                string lsNearMax = "2";
                string lsFarMax = "8";
                System.Random oRandom = new Random();
                int liRandom = oRandom.Next(0, 1000);
                string lsObjectType = "flower";
                if (liRandom > 400)
                {
                    lsObjectType = "cactus";

                }
                if (liRandom > 700)
                {
                    lsObjectType = "pencil";

                }

                // The builder writes the JSON as text, line by line, so every separator comma is
                // placed by hand. Every entry after the first in each array starts with its own
                // "," line, which only works because each array always gets a first entry.
                StringBuilder loStringBuilder = new  StringBuilder();
                loStringBuilder.AppendLine("        {");
                loStringBuilder.AppendLine("        \"gui\": false,");
                loStringBuilder.AppendLine("        \"floormirror\":{\"size\": 320, \"reflection\": 0.1 }, ");
                loStringBuilder.AppendLine("        \"camera\":{" + lsDisableControl + "\"position\":[" + lsX + "," + lsY + "," + lsZ + "], \"target\":[" + lsZoomMin + "," + lsZoomMax + "," + lsNearMin + "], \"zoom\":[" + lsNearMax + "," + lsFarMax + "]}, ");
                // The computer switch below always writes the first entry of this array, including
                // through its default branch. That guarantee is what lets every later device entry
                // begin with a comma.
                loStringBuilder.AppendLine("        \"GLTFObjects\": [");
















                // Exactly one case runs, and the default covers an empty or unknown key, so at
                // least one computer entry is always written. Each case differs only in model
                // path, scale, position, rotation and whether the IP address is shown.
                switch (lsComputerObject)
                {
                    case "computeriphone":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_iphone\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_iphone/scene.gltf\",");
                        // Reads the first "computer" row directly by index. If the table has no
                        // such row, [0] throws, the catch logs the message, and the method returns
                        // an empty string. The "<br />" separators are added after ToInfoText, so
                        // they stay markup while the data values are HTML-encoded.
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        // The script text is a JSON string value that holds a JavaScript call with
                        // single-quoted arguments. The ids were escaped twice earlier, so after
                        // the JSON is parsed they are still valid inside those single quotes. The
                        // computer entry passes no hardwaretype, unlike the peripheral entries
                        // below.
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.005,0.005,0.005],");
                        loStringBuilder.AppendLine("        \"position\":[0,0,-1.0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    // The server model is turned by -90 on its second rotation value and shifted
                    // to [-0.5,-0.5,-1]. The IP address line is included in its info.
                    case "computerserver":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_server\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_server/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.7,0.7,0.7],");
                        loStringBuilder.AppendLine("        \"position\":[-0.5,-0.5,-1],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,-90,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computermacmini":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_macmini\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_macmini/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [1.8,1.8,1.8],");
                        loStringBuilder.AppendLine("        \"position\":[0,0,-1.0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,180,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computerprobook":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_probook\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_probook/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [7,7,7],");
                        loStringBuilder.AppendLine("        \"position\":[-0.6,0,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computersurface":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_surface\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_surface/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [5.5,5.5,5.5],");
                        loStringBuilder.AppendLine("        \"position\":[-0.5,1.8,-1.9],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computerspectre":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_spectre\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_spectre/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.4,0.4,0.4],");
                        loStringBuilder.AppendLine("        \"position\":[0,0,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    // The virtual case writes two entries, separated by its own "," line: the
                    // computer model and a virtual monitor named "monitor0". An external monitor
                    // row later also starts numbering at "monitor0", so both entries can carry the
                    // same name.
                    case "computervirtual":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_virtual\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_virtual/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.1,0.1,0.1],");
                        loStringBuilder.AppendLine("        \"position\":[0,0.15,-0.5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        loStringBuilder.AppendLine("        ,");
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"monitor0\",");
                        loStringBuilder.AppendLine("        \"url\":\"monitor_virtual/scene.gltf\",");
                        // The virtual monitor's info shows only the manufacturer and model of the
                        // computer row, without the IP address.
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.07,0.07,0.07],");
                        loStringBuilder.AppendLine("        \"position\":[0,1.8,-2.5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computerworkstation":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_workstation\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_workstation/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.025,0.025,0.025],");
                        loStringBuilder.AppendLine("        \"position\":[0.1,0,-0.7],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    // Unlike the other cases, this entry has no "highlight" member. Its info and
                    // onclick match the other cases.
                    case "computerthinkcentre":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_thinkcentre\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_thinkcentre/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.003,0.003,0.003],");
                        loStringBuilder.AppendLine("        \"position\":[0,1.1,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,70,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computerraspberry":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_raspberry\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_raspberry/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.5,0.5,0.5],");
                        loStringBuilder.AppendLine("        \"position\":[-0.5,0.2,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computerelitebook":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_elitebook\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_elitebook/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.2,0.2,0.2],");
                        loStringBuilder.AppendLine("        \"position\":[-0.8,0.2,-0.5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    // The notebook key is reached by both "tablet" and "notebook" form factors.
                    // Its info omits the IP address line, as do the imac, hololens and default
                    // entries.
                    case "computernotebook":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_notebook\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_notebook/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.018,0.018,0.018],");
                        loStringBuilder.AppendLine("        \"position\":[-0.5,0,-0.6],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,-180,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computeroptiplex":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_optiplex\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_optiplex/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.1,0.1,0.1],");
                        loStringBuilder.AppendLine("        \"position\":[0,0,-0.5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "computermacbookair":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_macbookair\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_macbookair/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["ipaddress"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.8,0.8,0.8],");
                        loStringBuilder.AppendLine("        \"position\":[0,0,-1.0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    // The imac and hololens entries use the same scale [0.015,...] and position
                    // [-40,-3,-5] and differ only in name and model path.
                    case "imac":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"apple_imac\",");
                        loStringBuilder.AppendLine("        \"url\":\"apple_imac/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                        loStringBuilder.AppendLine("        \"position\":[-40,-3,-5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "hololens":
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_hololens\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_hololens/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                        loStringBuilder.AppendLine("        \"position\":[-40,-3,-5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    // Reached when neither the form factor nor any model substring set a key, for
                    // example a "pctype" row with an unlisted word and a model name with none of
                    // the tested substrings.
                    default:
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computer_prodeskmini\",");
                        loStringBuilder.AppendLine("        \"url\":\"computer_prodeskmini/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loDataTable.Select("type='computer'")[0]["manufacturer"]) + "<br />" + ToInfoText(loDataTable.Select("type='computer'")[0]["model"]) + "\",");
                        loStringBuilder.AppendLine("        \"highlight\":true,");
                        loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.1,0.1,0.1],");
                        loStringBuilder.AppendLine("        \"position\":[0,0.15,-0.5],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;

                }


                // liCounter numbers the monitor entry names and liPos sets their x offset. Both
                // advance once per external monitor.
                int liCounter = 0;
                int liPos = 0;
                writeToLogFile("now monitor" , WelraNex.ClueLogLevel._2_INFO);
                // Only rows that are type "monitor" with internal false are drawn. Monitors have
                // no virtual filter, unlike keyboard, mouse, camera and hdd.
                foreach (DataRow loMonitorRow in loDataTable.Select("type='monitor' and internal=false"))
                {
                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"monitor" + liCounter.ToString() + "\",");
                    loStringBuilder.AppendLine("        \"url\":\"monitor/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    // The size value from the "zoll" column is shown with the literal unit word "
                    // Zoll" appended after the escaped value.
                    loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loMonitorRow["manufacturer"]) + "<br />" + ToInfoText(loMonitorRow["model"]) + "<br />" + ToInfoText(loMonitorRow["zoll"]) + " Zoll\",");
                    // The monitor's model string is passed as "identifier", escaped twice like the
                    // ids, so quotes in a model name cannot end the script literal.
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'monitor','identifier':'" + ToScriptText(Convert.ToString(loMonitorRow["model"]))  + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"scale\": [0.07,0.07,0.07],");
                    loStringBuilder.AppendLine("        \"position\":[" + liPos.ToString() + ",1.8,-2.5],");
                    loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    // Places monitors side by side on the x axis. For example, three external
                    // monitors get x = 0, 4 and 8, all at y 1.8 and z -2.5, with names monitor0,
                    // monitor1 and monitor2.
                    liPos += 4;
                    liCounter++;
                }
                writeToLogFile("done monitor", WelraNex.ClueLogLevel._2_INFO);

                writeToLogFile("now keyboard", WelraNex.ClueLogLevel._2_INFO);
                // The filter needs a "virtual" column in the table. The break at the end of the
                // loop means that, of several matching keyboards, only the first is drawn.
                foreach (DataRow loKeyboardRow in loDataTable.Select("type='keyboard' and (internal=false and virtual=false)"))
                {

                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"keyboard\",");
                    loStringBuilder.AppendLine("        \"url\":\"keyboard/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loKeyboardRow["manufacturer"]) + "<br />" + ToInfoText(loKeyboardRow["model"]) + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'keyboard','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"scale\": [1.8,1.8,1.8],");
                    loStringBuilder.AppendLine("        \"position\":[-1.2,0.15,1.5],");
                    loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    // Stops after the first keyboard, so at most one keyboard entry is written.
                    break;
                }
                writeToLogFile("now mouse", WelraNex.ClueLogLevel._2_INFO);
                // As with the keyboard, only the first external, non-virtual mouse is drawn,
                // because the loop breaks after one entry.
                foreach (DataRow loMouseRow in loDataTable.Select("type='mouse' and (internal=false and virtual=false)"))
                {

                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"mouse\",");
                    loStringBuilder.AppendLine("        \"url\":\"mouse/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loMouseRow["manufacturer"]) + "<br />" + ToInfoText(loMouseRow["model"]) + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'mouse','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"scale\": [0.18,0.18,0.18],");
                    loStringBuilder.AppendLine("        \"position\":[1.5,0.2,1.5],");
                    loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");




                    break;
                }

                lsObjectType = "";
                switch (lsObjectType)
                {
                    case "pencil" :
                        loStringBuilder.AppendLine("        ,");
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computerfun_pencil_holder\",");
                        loStringBuilder.AppendLine("        \"url\":\"computerfun_pencil_holder/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"scale\": [8,8,8],");
                        loStringBuilder.AppendLine("        \"position\":[2,0,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "cactus" :
                        loStringBuilder.AppendLine("        ,");
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computerfun_cactus\",");
                        loStringBuilder.AppendLine("        \"url\":\"computerfun_cactus/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.05,0.05,0.05],");
                        loStringBuilder.AppendLine("        \"position\":[2,0,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                    case "flower":
                        loStringBuilder.AppendLine("        ,");
                        loStringBuilder.AppendLine("        {");
                        loStringBuilder.AppendLine("        \"name\":\"computerfun_flowervase\",");
                        loStringBuilder.AppendLine("        \"url\":\"computerfun_flowervase/scene.gltf\",");
                        loStringBuilder.AppendLine("        \"scale\": [0.1,0.1,0.1],");
                        loStringBuilder.AppendLine("        \"position\":[2,0,0],");
                        loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                        loStringBuilder.AppendLine("        }");
                        break;
                }





                // Unlike keyboard and mouse, this loop has no break, so every matching camera is
                // written. They all share the position [3,0,0] and the name "camera". The log line
                // is written once per camera row.
                foreach (DataRow loCameraRow in loDataTable.Select("type='camera' and (internal=false and virtual=false)"))
                {
                    writeToLogFile("now camera", WelraNex.ClueLogLevel._2_INFO);
                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"camera\",");
                    loStringBuilder.AppendLine("        \"url\":\"camera/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loCameraRow["manufacturer"]) + "<br />" + ToInfoText(loCameraRow["model"]) + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'camera','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"scale\": [0.1,0.1,0.1],");
                    loStringBuilder.AppendLine("        \"position\":[3,0,0],");
                    loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                }

                // Every external, non-virtual "hdd" row gets an entry. They all share the position
                // [3,0,1.5] and the name "hdd_external". The loop variable keeps its name although
                // the rows are disks.
                foreach (DataRow loWLanRow in loDataTable.Select("type='hdd' and (internal=false and virtual=false)"))
                {
                    // The raw "size" text is kept as a fallback for when the value cannot be
                    // converted to a 64-bit integer.
                    string lsSize = loWLanRow["size"].ToString();

                    // A conversion failure, for example a non-numeric or DBNull size, is swallowed
                    // here, so the raw text shown in the info line is the fallback and the scene
                    // is still built.
                    try
                    {
                        lsSize = clsString.GetSizeAsString(Convert.ToInt64(loWLanRow["size"]));
                    }
                    catch
                    {

                    }
                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"hdd_external\",");
                    loStringBuilder.AppendLine("        \"url\":\"hdd_external/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + ToInfoText(loWLanRow["manufacturer"]) + "<br />" + ToInfoText(loWLanRow["model"]) + "<br />" + ToInfoText(lsSize) + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'hdd','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"scale\": [10,10,10],");
                    loStringBuilder.AppendLine("        \"position\":[3,0,1.5],");
                    loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                }



                writeToLogFile("now printers", WelraNex.ClueLogLevel._2_INFO);
                // The network laser printers get numbered names (printer_laser0, printer_laser1,
                // and so on) and x positions stepping by 5 from -12. For example, three printers
                // land at x = -12, -7 and -2, all at y 1.5 and z -8.
                int liPrinterPos = 0;
                int liPrinterCounter = -12; 
                foreach (DataRow loPrinterRow in loDataTable.Select("type='networklaserprinter' and internal=false"))
                {
                    // The printer name is added as a third info line. The IP address becomes a
                    // fourth line only when that column's text is not empty, so a DBNull address
                    // also adds nothing.
                    string lsInfo = ToInfoText(loPrinterRow["manufacturer"]) + "<br />" + ToInfoText(loPrinterRow["model"]) + "<br />" + ToInfoText(loPrinterRow["name"]);
                    if (loPrinterRow["ipaddress"].ToString() != "")
                    {
                        lsInfo += "<br />" + ToInfoText(loPrinterRow["ipaddress"]);
                    }

                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"printer_laser" + liPrinterPos.ToString() + "\",");
                    loStringBuilder.AppendLine("        \"url\":\"printer_laser/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + lsInfo + "\",");
                    // The printer's "name" value, escaped twice, is the identifier passed to the
                    // dialog, so each network printer opens its own details.
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'networklaserprinter','identifier':'" + ToScriptText(Convert.ToString(loPrinterRow["name"])) + "','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"scale\": [1.5,1.5,1.5],");
                    loStringBuilder.AppendLine("        \"position\":[" + liPrinterCounter.ToString() + ",1.5,-8],");
                    loStringBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    liPrinterPos++;
                    liPrinterCounter += 5;
                }



                // Only the first local ink printer is drawn, at [-6,-0.1,-1.8], because the loop
                // breaks after one entry. Its onclick carries no identifier.
                foreach (DataRow loPrinterRow in loDataTable.Select("type='localinkprinter' and internal=false"))
                {
                    string lsInfo = ToInfoText(loPrinterRow["manufacturer"]) + "<br />" + ToInfoText(loPrinterRow["model"]) + "<br />" + ToInfoText(loPrinterRow["name"]);
                    if (loPrinterRow["ipaddress"].ToString() != "")
                    {
                        lsInfo += "<br />" + ToInfoText(loPrinterRow["ipaddress"]);
                    }
                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"printer_deskjet\",");
                    loStringBuilder.AppendLine("        \"url\":\"printer_deskjet/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                    loStringBuilder.AppendLine("        \"position\":[-6,-0.1,-1.8],");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + lsInfo + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'localinkprinter','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    break;
                }


                // Only the first external scanner is drawn, at [-8,-0.1,-1.8]. Its info follows
                // the same name and optional IP pattern as the printers.
                foreach (DataRow loScannerRow in loDataTable.Select("type='scanner' and internal=false"))
                {
                    string lsInfo = ToInfoText(loScannerRow["manufacturer"]) + "<br />" + ToInfoText(loScannerRow["model"]) + "<br />" + ToInfoText(loScannerRow["name"]);
                    if (loScannerRow["ipaddress"].ToString() != "")
                    {
                        lsInfo += "<br />" + ToInfoText(loScannerRow["ipaddress"]);
                    }
                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"scanner\",");
                    loStringBuilder.AppendLine("        \"url\":\"scanner/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"scale\": [5,5,5],");
                    loStringBuilder.AppendLine("        \"position\":[-8,-0.1,-1.8],");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + lsInfo + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'scanner','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    break;
                }

                // Only the first local laser printer is drawn. It shares x -6 and z -1.8 with the
                // local ink printer but sits at y 1.5 instead of -0.1.
                foreach (DataRow loPrinterRow in loDataTable.Select("type='localaserprinter' and internal=false"))
                {
                    string lsInfo = ToInfoText(loPrinterRow["manufacturer"]) + "<br />" + ToInfoText(loPrinterRow["model"]) + "<br />" + ToInfoText(loPrinterRow["name"]);
                    if (loPrinterRow["ipaddress"].ToString() != "")
                    {
                        lsInfo += "<br />" + ToInfoText(loPrinterRow["ipaddress"]);
                    }

                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"printer_laser\",");
                    loStringBuilder.AppendLine("        \"url\":\"printer_laser/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"scale\": [1.5,1.5,1.5],");
                    loStringBuilder.AppendLine("        \"position\":[-6,1.5,-1.8],");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + lsInfo + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'localaserprinter','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"rotation\":[0,20,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    
                    break;
                }

                // Rows are taken in descending order of the "zoll" column and the loop breaks
                // after one, so only the first row in that order is drawn. Its zoll value is shown
                // as a percentage after the network name.
                foreach (DataRow loPrinterRow in loDataTable.Select("type='wlan'", "zoll desc" ))
                {
                    // For wlan rows, the info text is the network name followed by the "zoll"
                    // value with a percent sign, for example "Home (80%)".
                    string lsInfo = ToInfoText(loPrinterRow["name"]) + " (" + ToInfoText(loPrinterRow["zoll"]) + "%)";

                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"wlan\",");
                    loStringBuilder.AppendLine("        \"url\":\"wlan/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"scale\": [15,15,15],");
                    loStringBuilder.AppendLine("        \"position\":[1,2.5,-5],");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + lsInfo + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'wlan','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"rotation\":[90,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    break;
                }


                // The router filter has no internal or virtual condition. Only the first router
                // row is drawn, and its "size" value is shown as a device count, for example
                // "Router (12 devices)".
                foreach (DataRow loPrinterRow in loDataTable.Select("type='router'"))
                {
                    string lsInfo = ToInfoText(loPrinterRow["name"]) + " (" + ToInfoText(loPrinterRow["size"]) + " devices)";
                    loStringBuilder.AppendLine("        ,");
                    loStringBuilder.AppendLine("        {");
                    loStringBuilder.AppendLine("        \"name\":\"router\",");
                    loStringBuilder.AppendLine("        \"url\":\"network_router/scene.gltf\",");
                    loStringBuilder.AppendLine("        \"scale\": [20,20,20],");
                    loStringBuilder.AppendLine("        \"position\":[1.5,0,-2.2],");
                    loStringBuilder.AppendLine("        \"highlight\":true,");
                    loStringBuilder.AppendLine("        \"info\":\"" + lsInfo + "\",");
                    loStringBuilder.AppendLine("        \"onclick\":\"jsoncommondialog3d(event,{'clientid':'" + lsClientId + "','computerid':'" + lsComputerId + "','hardwaretype':'router','language':'" + lsLanguage + "'},'hardwareComputerInfoDialog',false)\",");
                    loStringBuilder.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    loStringBuilder.AppendLine("        }");
                    break;
                }
 


                writeToLogFile("printers done", WelraNex.ClueLogLevel._2_INFO);







                // Closes GLTFObjects. The array is never empty, because the computer entry was
                // always written first.
                loStringBuilder.AppendLine("        ]");





                // The plain "objects" array holds simple cylinders rather than glTF models. Its
                // first cylinder sits far off at x 100.5, so each conditional cylinder below can
                // start with ", " however many are added.
                loStringBuilder.AppendLine(",\"objects\": [");
                loStringBuilder.AppendLine("  {\"type\":\"cylinder\",\"color\":\"#ffffff\",\"size\":[0.01,0.01,0.1],\"position\":[100.5,0.01,0], \"rotation\":[90,0,0,\"YXZ\"]} "); //dummy item, in case no others exist

                // Each peripheral group below adds two thin dark cylinders when any row of that
                // type has internal false. These checks ignore the "virtual" column, so a virtual
                // external mouse still gets its cylinders even though no mouse model was drawn for
                // it.
                if (loDataTable.Select("type='mouse' and internal=false").Length > 0)
                {
                    loStringBuilder.AppendLine(", {\"type\":\"cylinder\",\"color\":\"#333333\",\"size\":[0.01,0.01,2.4],\"position\":[1.5,0.01,0], \"rotation\":[90,0,0,\"YXZ\"]} ");
                    loStringBuilder.AppendLine(", {\"type\":\"cylinder\",\"color\":\"#333333\",\"size\":[0.01,0.01,1],\"position\":[1,0.01,-1.2], \"rotation\":[90,0,90,\"YXZ\"]} ");
                }

                // The keyboard cylinders sit on the left, at x -2.4 and -1.4, mirroring the mouse
                // pair at x 1.5 and 1. The second cylinder of each pair is rotated 90 on its third
                // rotation value.
                if (loDataTable.Select("type='keyboard' and internal=false").Length > 0)
                {
                    loStringBuilder.AppendLine(", {\"type\":\"cylinder\",\"color\":\"#333333\",\"size\":[0.01,0.01,2.4],\"position\":[-2.4,0.01,0], \"rotation\":[90,0,0,\"YXZ\"]} ");
                    loStringBuilder.AppendLine(", {\"type\":\"cylinder\",\"color\":\"#333333\",\"size\":[0.01,0.01,2],\"position\":[-1.4,0.01,-1.2], \"rotation\":[90,0,90,\"YXZ\"]} ");
                }
                // The hdd pair sits at x 2.8 and 1.8. Like the other pairs, it is added once
                // however many hdd rows match.
                if (loDataTable.Select("type='hdd' and internal=false").Length > 0)
                {
                    loStringBuilder.AppendLine(", {\"type\":\"cylinder\",\"color\":\"#333333\",\"size\":[0.01,0.01,2.4],\"position\":[2.8,0.01,0], \"rotation\":[90,0,0,\"YXZ\"]} ");
                    loStringBuilder.AppendLine(", {\"type\":\"cylinder\",\"color\":\"#333333\",\"size\":[0.01,0.01,2],\"position\":[1.8,0.01,-1.2], \"rotation\":[90,0,90,\"YXZ\"]} ");
                }


                // Closes the objects array. The next line closes the top-level JSON object opened
                // at the start of the builder.
                loStringBuilder.AppendLine("] ");

             



            


                loStringBuilder.AppendLine("       }");



                // The text is copied to lsScript only after the whole JSON has been appended, so
                // lsScript is either complete or still empty.
                lsScript = loStringBuilder.ToString();
            }
            catch (Exception ex)
            {
                // Any failure inside the try, for example a missing "computer" row or a missing
                // column in a Select filter, is only logged. The method then returns the
                // still-empty lsScript.
                writeToLogFile(ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            return lsScript;
        }

        /// <summary>
        /// Serializes the string as a JSON string literal and strips its first and last characters,
        /// which are the surrounding double quotes. This leaves only the escaped content, ready to
        /// splice between quotes. For example, a"b becomes a\"b. A null input is treated as empty
        /// and returns an empty string.
        /// </summary>
        private static string ToJsonText(string lsValue)
        {
            string lsJson = new JavaScriptSerializer().Serialize(lsValue ?? "");
            return lsJson.Substring(1, lsJson.Length - 2);
        }

        /// <summary>
        /// First HTML-encodes the value so data shows as text beside the "&lt;br /&gt;" markup,
        /// then JSON-escapes it for the "info" string. For example, A&amp;B becomes A&amp;amp;B. A
        /// null or DBNull value becomes an empty string through Convert.ToString.
        /// </summary>
        private static string ToInfoText(object loValue)
        {
            return ToJsonText(WebUtility.HtmlEncode(Convert.ToString(loValue)));
        }

        /// <summary>
        /// Escapes twice: the inner pass makes the value safe inside a single-quoted literal in the
        /// onclick script, and the outer pass escapes that result again for the JSON string that
        /// holds the script. After JSON parsing, the script therefore still sees an escaped
        /// literal. For example, a"b becomes a\\\"b in the output text.
        /// </summary>
        private static string ToScriptText(string lsValue)
        {
            return ToJsonText(ToJsonText(lsValue));
        }



 

    }
}

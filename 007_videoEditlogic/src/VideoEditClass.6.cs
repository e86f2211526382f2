/*
 * Loads a capture XML file into the shared gl_Obj, filling its recording configuration and
 * recording command list.
 */
using System.Xml;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices; //MouseButton
using Microsoft.Win32; // for registerkey
using System.Diagnostics.Eventing.Reader; // retrieve eventlog entries
using System.Xml.XPath; // for implementing SelectSingleNode

namespace videoEdit.logic
{
    public partial class VideoEditClass
    {
        private void loadCaptureXML(string captureFile)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(captureFile);
            XmlElement xr = xd.DocumentElement;

            // The XPath is relative to the root element, so only a direct child named
            // recordingConf is matched.
            gl_Obj.recordingConf = xmlNode2nameValueCollection(xr.SelectSingleNode("recordingConf"));
            // The file is read again here by path, separately from the parsed document above.
            gl_Obj.recordingCmds = loadXMLfile(captureFile, "recordingCmd");
        }
    }
}

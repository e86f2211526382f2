/*
 * Converts absolute screen coordinates in a command, in place, to coordinates relative to the
 * configured video screen origin.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;
using static System.Windows.Forms.AxHost;
namespace videoEdit.logic
{
    public partial class VideoEditClass
    {
        private void cmdAbs2RelCoords(NameValueCollection cmd)
        {
            // Absent keys stay untouched; a present value that is not an integer makes int.Parse
            // throw.
            if (cmd["x"] != null)
            { cmd["x"] = (int.Parse(cmd["x"]) - int.Parse(gl_Obj.recordingConf["videoScreenLeft"])).ToString(); }
            if (cmd["y"] != null)
            { cmd["y"] = (int.Parse(cmd["y"]) - int.Parse(gl_Obj.recordingConf["videoScreenTop"])).ToString(); }


            if (cmd["winCoords"] != null)
            {
                string[] winCoords = cmd["winCoords"].Split(',');
                // Only the first two winCoords parts shift; with left 100 and top 50,
                // "500,300,200,100" becomes "400,250,200,100".
                cmd["winCoords"] = (int.Parse(winCoords[0]) - int.Parse(gl_Obj.recordingConf["videoScreenLeft"])).ToString() + ",";
                cmd["winCoords"] += (int.Parse(winCoords[1]) - int.Parse(gl_Obj.recordingConf["videoScreenTop"])).ToString()
                    + "," + winCoords[2] + "," + winCoords[3];
            }
        }
    }
}

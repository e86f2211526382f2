/*
 * Grabs one still frame from the video for each recorded high-level command, marks what the
 * command did on that frame and saves it as a JPEG named after the command id. makeImages first
 * builds an ffmpeg select filter from the command times and starts ffmpeg. While ffmpeg runs, it
 * can optionally rebuild the overlay images. It then waits for ffmpeg to exit before reading the
 * numbered frames in command order. Each frame is drawn on and re-saved, and the numbered frame is
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Text;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace videoEdit.logic
{
    public partial class VideoEditClass
    {

            public void makeImages(string myPath = "", bool makeOverlay = false)
            {
                System.Collections.Specialized.NameValueCollection tmpRow;
                if (myPath != "") imageDir = myPath;
                var cmdImagesDir = imageDir + "/cmdImages/";

                // Clears frames left by an earlier run; a missing directory makes Delete throw,
                // which is ignored.
                try { Directory.Delete(cmdImagesDir, true); } catch { }
                Directory.CreateDirectory(cmdImagesDir);
                string filterimgs = "";
                float fpsValue = float.Parse(gl_Obj.recordingConf["videoFps"]);

                foreach (dynamic key in gl_Obj.highlevelCmds)
                {
                    tmpRow = key;
                    // Picks the frame 0.2 s before the command, truncated to an int; e.g. time
                    // 1500 at 30 fps gives (1.5-0.2)*30 = 39, adding "eq(n\,39)+".
                    filterimgs = filterimgs + "eq(n\\," + ((int)(((float.Parse(tmpRow["time"]) / 1000f) - 0.2) * fpsValue)).ToString() + ")+";
                };
                // Drops the trailing '+'; with no commands the string is empty and Remove(-1)
                // throws.
                filterimgs = filterimgs.Remove(filterimgs.Length - 1);

                // ffmpeg numbers the selected frames action1.jpg, action2.jpg and so on in frame
                // order, which the second loop relies on to match the nth command.
                string args = "-i \"" + videoFile + "\" -vf select='" + filterimgs + "' -vsync 0 -q:v 2 \"" + cmdImagesDir + "action%d.jpg\"";
                var proc = makeFfmpegProc(args);
                proc.Start();
                // Overlay images are built while ffmpeg is still running.
                if (makeOverlay)
                {
                    string overlayDir = imageDir + "/overlayImages/";
                    try { Directory.Delete(overlayDir, true); } catch { }
                    Directory.CreateDirectory(overlayDir);
                    makeOverlayImages(overlayDir);
                }
                // Frames must be complete before they are opened below.
                proc.WaitForExit();
                var myEncoderParameters = new EncoderParameters(1);
                myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, Int64.Parse("60"));
                int imgNr = 1;

                foreach (dynamic row in gl_Obj.highlevelCmds)
                {
                    tmpRow = row;
                    var imgpath = cmdImagesDir + "action" + imgNr + ".jpg";
                    if (!File.Exists(imgpath)) continue;
                    using (var bmp = new System.Drawing.Bitmap(imgpath))
                    {
                        var g = System.Drawing.Graphics.FromImage(bmp);
                        var color = System.Drawing.Color.FromArgb(150, 0, 255, 255);
                        if (tmpRow["cmd"] == "mouse")
                        {
                            // Only commands with xEnd get the two extra slots that Drag reads.
                            var cordinates = new int[tmpRow["xEnd"] != null ? 4 : 2];
                            cordinates[0] = Int32.Parse(tmpRow["x"]);
                            cordinates[1] = Int32.Parse(tmpRow["y"]);
                            if (tmpRow["xEnd"] != null)
                            {
                                cordinates[2] = Int32.Parse(tmpRow["xEnd"]);
                                cordinates[3] = Int32.Parse(tmpRow["yEnd"]);
                            };
                            // Right-button actions are drawn red instead of translucent cyan.
                            if (tmpRow["btn"] == "Right")
                            {
                                color = System.Drawing.Color.FromArgb(150, 255, 0, 0);
                            };
                            if (tmpRow["act"] == "Click")
                            {
                                drawClick(g, cordinates[0], cordinates[1], 50, color);
                            }
                            else if (tmpRow["act"] == "Doubleclick")
                            {
                                drawDblClick(g, cordinates[0], cordinates[1], 50, color);
                            }
                            else if (tmpRow["act"] == "Drag")
                            {
                                drawDrag(g, cordinates[0], cordinates[1], cordinates[2], cordinates[3], 50, color);
                            };
                        }
                        else if (tmpRow["cmd"] == "textinput")
                        {
                            drawTextinput(g, tmpRow["text"], color);
                        };
                        // Saved at JPEG quality 60 under the command id.
                        bmp.Save(cmdImagesDir + tmpRow["id"] + ".jpg", GetEncoder(System.Drawing.Imaging.ImageFormat.Jpeg), myEncoderParameters);
                        g.Dispose();
                    };
                    // Runs after the using block so the bitmap no longer holds the file open.
                    File.Delete(cmdImagesDir + "action" + imgNr + ".jpg");
                    imgNr++;
                }
            }
        }
    
}

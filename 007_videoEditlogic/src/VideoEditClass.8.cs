/*
 * Draws one transparent PNG overlay per recorded high-level command, marking clicks,
 * double-clicks, drags and text input at screen-size coordinates, and builds the ffmpeg filter
 * arguments that remove cut segments from a video. The drawing helpers all paint onto one shared
 * Graphics supplied by makeOverlayImages. Screen size comes from gl_Obj.recordingConf, commands
 * from gl_Obj.highlevelCmds and gl_Obj.cutCmds, and ffmpeg.exe is found under toolsDir.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Linq;
using System.Globalization;

namespace videoEdit.logic
{
    public partial class VideoEditClass
    {

        private void makeOverlayImages(string overlayImgsFolder)
        {
            //recording conf includes screensize
            int screenWidth = Int32.Parse(gl_Obj.recordingConf["videoScreenWidth"]);
            int screenHeight = Int32.Parse(gl_Obj.recordingConf["videoScreenHeight"]);

            //make images with the correct width and height
            Bitmap bmp = new Bitmap(screenWidth, screenHeight);
            Graphics gfx = Graphics.FromImage(bmp);
            gfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        
            // One bitmap is reused for every command and cleared after each save, so each PNG
            // shows only its own command's marks. A command that is neither mouse nor textinput
            // still saves an image with nothing drawn on it.
            foreach(var e in gl_Obj.highlevelCmds)
            {
                NameValueCollection eCol = (NameValueCollection)e;
                // The default is semi-transparent cyan at alpha 150. A right-button mouse command
                // switches it to red.
                Color col = Color.FromArgb(150, 0, 255, 255);   //for textinput and click
                if (eCol["cmd"] == "mouse")
                {
                    int[] coords;
                    if (eCol["xEnd"] != null)
                    {
                        coords = new int[4] { Int32.Parse(eCol["x"]), Int32.Parse(eCol["y"]), Int32.Parse(eCol["xEnd"]), Int32.Parse(eCol["yEnd"]) };
                    }
                    else
                    {
                        coords = new int[2] { Int32.Parse(eCol["x"]), Int32.Parse(eCol["y"]) };
                    }
                    //color by button.  
                    if(eCol["btn"]=="Right")
                        col = Color.FromArgb(150, 255, 0, 0);

                    
                    //draw for action. 

                    if (eCol["act"] == "Click")
                    {
                        drawClick(gfx, coords[0], coords[1],50,col);
                    }
                    else if (eCol["act"] == "Doubleclick")
                    {
                        drawDblClick(gfx, coords[0], coords[1], 50, col);
                    }
                    else if (eCol["act"] == "Drag")
                    {
                        drawDrag(gfx, coords[0], coords[1], coords[2], coords[3], 50, col);
                    }
                }
                else if (eCol["cmd"] == "textinput")
                {
                    drawTextinput(gfx, eCol["text"], col);
                }

        
                //save image
                bmp.Save(overlayImgsFolder + eCol["id"] + ".png", System.Drawing.Imaging.ImageFormat.Png);
                gfx.Clear(Color.Transparent);
            }
        }

        private void drawClick(Graphics gfx, int x, int y, int rad, Color col)
        {
            Pen pen = new Pen(Color.Black, 3);
            SolidBrush brush = new SolidBrush(col);
            // The circle is centred on (x, y). With rad 50 the bounding box is (x-50, y-50, 100,
            // 100). The 3 px outline is drawn over the fill, and a 20 px black crosshair marks the
            // exact point.
            gfx.FillEllipse(brush, x - rad, y - rad, 2 * rad, 2 * rad);
            gfx.DrawEllipse(pen, x - rad, y - rad, 2 * rad, 2 * rad);
            pen = new Pen(Color.Black, 1);
            gfx.DrawLine(pen, x - 10, y, x + 10, y);
            gfx.DrawLine(pen, x, y - 10, x, y + 10);
        }

        private void drawDblClick(Graphics gfx, int x, int y, int rad, Color col)
        {
            drawClick(gfx, x, y, rad, col);
            Pen pen = new Pen(Color.Black, 3);
            // This adds an inner ring of radius rad/2 to the normal click mark, which is 25 px for
            // rad 50.
            gfx.DrawEllipse(pen, x - rad / 2, y - rad / 2, rad, rad);
        }

        private void drawDrag(Graphics gfx, int startX, int startY, int endX, int endY, int rad, Color col)
        {
            // The drop point gets the full-size mark and the start point a half-size one. The
            // connecting line is drawn last, so it lies on top of both marks.
            drawClick(gfx, endX, endY, rad, col);
            drawClick(gfx, startX, startY, rad / 2, col);
            Pen pen = new Pen(Color.Black, 3);
            gfx.DrawLine(pen, startX, startY, endX, endY);
        }

        private void drawTextinput(Graphics gfx, string txt, Color col)
        {
            int x = 300;
            int y = 50;
            int h = 360;
            int w = 150;
            // Here h is the box width and w its height. For a 1920 px screen, x = (1920 - 360) / 2
            // = 780, which centres the 360x150 box, 50 px from the top.
            x = (Int32.Parse(gl_Obj.recordingConf["videoScreenWidth"]) - h) / 2;

            Pen pen = new Pen(Color.Black, 3);
            SolidBrush brush = new SolidBrush(col);
            gfx.FillRectangle(brush, x, y, h, w);
            gfx.DrawRectangle(pen, x, y, h, w);

            Font drawFont = new Font("Arial", 12);
            SolidBrush drawBrush = new SolidBrush(Color.Black);
            gfx.DrawString("Textinput", drawFont, drawBrush, x + 150, y + 5);

            brush = new SolidBrush(Color.White);
            pen = new Pen(Color.Black, 1);
            // The white text field is inset 10 px on each side and starts 30 px below the box top,
            // leaving room for the label.
            gfx.FillRectangle(brush, x + 10, y + 30, h - 20, w - 40);
            gfx.DrawRectangle(pen, x + 10, y + 30, h - 20, w - 40);

            drawFont = new Font("Arial", 14);
            gfx.DrawString(txt, drawFont, drawBrush, new Rectangle(x + 20, y + 35, h - 30, w - 50));
        }

        private string getFfmpegCutArgs()
        {
            string outputEnd = "";
            string lastOut = "1";
            string cmd = " -filter_complex \"[0:v]trim=start=0";

            //since output frame needs consecutive. start with 1
            int outputIndex = 1;
            foreach (var e in gl_Obj.cutCmds)
            {
                NameValueCollection eCol = (NameValueCollection)e;
                // The time and dur values are divided by 1000 to give seconds. Each cut closes the
                // current segment at its start and opens the next segment at its end.
                float startTime = float.Parse(eCol["time"]) / 1000;
                float endTime = startTime + float.Parse(eCol["dur"]) / 1000;
                // Invariant culture keeps a decimal point in the numbers. setpts resets each
                // trimmed segment's timestamps to start at zero.
                cmd = cmd + ":end=" + startTime.ToString(CultureInfo.InvariantCulture) + ",setpts=PTS-STARTPTS[" + outputIndex + "]; [0:v]trim=start=" + endTime.ToString(CultureInfo.InvariantCulture);
                // The segments are chained pairwise. For cuts (2000, 1000) and (5000, 500) the
                // trims are 0-2 s [1], 3-5 s [2] and 5.5 s to the end [3], giving
                // [1][2]concat[o1];[o1][3]concat[o2].
                outputEnd = outputEnd + "[" + lastOut + "][" + (outputIndex + 1) + "]concat[o" + outputIndex + "];";
                lastOut = "o" + outputIndex;
                outputIndex++;
            }
            cmd = cmd + ",setpts=PTS-STARTPTS[" + outputIndex + "];";
            // This drops the trailing semicolon, closes the quoted filter graph, and maps only the
            // last concat output.
            outputEnd = outputEnd.Remove(outputEnd.Length - 1);
            outputEnd = outputEnd + "\" -map [" + lastOut + "]";

            return cmd + outputEnd;

        }

        private Process makeFfmpegProc(string args)
        {
            // The process is returned without being started, so the caller must start it. toolsDir
            // must end with a path separator.
            Process proc = new Process();
            proc.StartInfo.FileName = toolsDir + @"ffmpeg.exe";
            proc.StartInfo.Arguments = args;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            return proc;
        }

        private string capitalizeFirstLetter(string str)
        {
            // Only the first character is uppercased, using the current culture, so "word" becomes
            // "Word". An empty string makes First() throw.
            string capped = char.ToUpper(str.First()) + str.Substring(1);

            return capped;
        }

    }
}

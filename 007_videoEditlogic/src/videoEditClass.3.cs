/*
 * Builds and runs an ffmpeg command that burns one PNG overlay per recorded action onto the video.
 * Each qualifying high-level command adds an image input and a timed overlay filter, chained
 * through a [tmp] label. When the video has been cut, the graph from getFfmpegCutArgs is placed
 * ahead of the overlays. The method blocks until ffmpeg exits.
 */
using System; 
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace videoEdit.logic {
    public partial class VideoEditClass {
        public void burnInActions(string outputFile = "") {
            // The default output name inserts "Burn" before ".mp4", so clip.mp4 becomes
            // clipBurn.mp4.
            if (outputFile == "")
                outputFile = videoFile.Replace(".mp4", "Burn.mp4");

            string overlayImgsFolder = gl_Obj.videoPath + "overlayImages/";
            if (imageDir != null)
                overlayImgsFolder = imageDir + "/overlayImages/";

            if (!Directory.Exists(overlayImgsFolder))
                throw new ArgumentException("overlayImgsFolder not found:" + overlayImgsFolder);


            string inputArgs = @"-y -i """ + videoFile + @""" ";

            //overlay=enable='between(t,3,9)'[tmp];[tmp]... of -filter_complex
            string overlays = "";

            float FPS = Single.Parse(gl_Obj.recordingConf["videoFps"]);

            foreach (NameValueCollection cmd in gl_Obj.highlevelCmds) {
                if (cmd["isCut"] == "true")
                    continue;

                // Commands whose matching documentation entry is marked hidden get no image input
                // and no overlay.
                NameValueCollection docuCmd = collectionFromList(gl_Obj.docuCmds, "id", cmd["id"]);
                if (docuCmd["hidden"] == "true")
                    continue;

                inputArgs += @" -i """ + overlayImgsFolder + cmd["id"] + ".png\" ";
                
                // Times are in milliseconds, so a time of 4500 shows the overlay from 4.5 to 5.5
                // s, or to 6.5 s for textinput.
                float startSec = Single.Parse(cmd["time"]) / 1000f;
                float endSec = startSec + 1;
                if (cmd["cmd"] == "textinput") endSec++;
                overlays += @"overlay=enable='between(t," + startSec + "," + endSec + ")'[tmp];[tmp]";
            }
            // Removing the final separator lets the last overlay feed the graph output. If no
            // command qualifies, the string is shorter than the suffix and Remove throws.
            overlays = overlays.Remove(overlays.Length - @"[tmp];[tmp]".Length);


            if (!gl_Obj.isVideoCut) {
                overlays = @"-filter_complex """ + overlays;
            }
            else {
                string ffmpegCutArgs = getFfmpegCutArgs();
                ffmpegCutArgs = ffmpegCutArgs.Remove(ffmpegCutArgs.Length - @"[tmp];[tmp]".Length);
                ffmpegCutArgs = ffmpegCutArgs + ";" + ffmpegCutArgs.Substring(ffmpegCutArgs.Length - 4); //last [tmpXX] to final name

                overlays = ffmpegCutArgs + overlays;
            }


            string burnArgs = inputArgs + overlays;

            Process ffmpegProc;
            // The leading quote closes the -filter_complex argument that was opened earlier.
            burnArgs += @""" -vcodec libx264 -crf 40 -preset slow -tune zerolatency -pix_fmt yuv420p """;


            burnArgs += outputFile+"\"";
            ffmpegProc = makeFfmpegProc(burnArgs);
            ffmpegProc.Start();
            ffmpegProc.WaitForExit();
        }
    }
}

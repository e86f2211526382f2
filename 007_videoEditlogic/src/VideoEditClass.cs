/*
 * Prepares an editing session by checking that the video file and a tools directory containing
 * ffmpeg.exe exist, then deriving sibling file paths by replacing ".mp4" in the video path. It
 * loads the capture XML, then loads or generates the highlevel, documentation and deploy files.
 * Generated files are saved, so later runs load them instead of rebuilding them. Results go into
 * the shared gl_Obj state.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;

namespace videoEdit.logic
{
    public partial class VideoEditClass
    {
        public string videoFile;
        public string captureFile;
        public string docuFile;
        public string highlevelFile;
        public string deployFile;
        public string imageDir;
        public string toolsDir;
        static Int64 lastStopwatch = 0;

        //---------- init()
        public void init(string myVideoFile = "")
        {
            // An empty argument keeps any videoFile already assigned through the public field.
            if (myVideoFile != "")
                this.videoFile = myVideoFile;
            if (videoFile == null)
                throw new ArgumentException("videoFile not defined");
            if (!File.Exists(videoFile))
                throw new ArgumentException("videoFile not found:"+videoFile);
            gl_Obj.videoPath = Path.GetDirectoryName(videoFile);
            // GetDirectoryName gives "" for a bare file name, so the slash is added only when
            // there is a directory: "clips/a.mp4" gives imageDir "clips/images", while "a.mp4"
            // gives "images".
            if (gl_Obj.videoPath != "")
            {
                gl_Obj.videoPath += "/";
            }
            this.imageDir = gl_Obj.videoPath + "images";
            gl_Obj.isVideoCut = false;
            if (toolsDir == null)
                throw new ArgumentException("toolsDir not defined");
            // The trailing slash keeps later string joins with toolsDir consistent.
            if (toolsDir[(toolsDir.Length - 1)] != '/')
                toolsDir += "/";
            if (!Directory.Exists(toolsDir))
                throw new ArgumentException("toolsDir not found:" + toolsDir);
            string ffmpeg = Path.Combine(toolsDir, "ffmpeg.exe");
            if (!File.Exists(ffmpeg))
                throw new ArgumentException("ffmpeg not found:" + ffmpeg);

            //------ load captureFile
            if (captureFile == null) captureFile = videoFile.Replace(".mp4", ".capture");
            if (!File.Exists(captureFile))
                throw new ArgumentException("captureFile not found:" + captureFile);
            this.loadCaptureXML(captureFile);

            if (highlevelFile == null) highlevelFile = videoFile.Replace(".mp4", ".highlevel");
            if (File.Exists(highlevelFile))
            {
                gl_Obj.highlevelCmds = this.loadXMLfile(highlevelFile, "highlevelCmd");
            }
            else
            {
                // geneate .highlevelCmd
                this.makeHighlevelCmds();

                // save .highlevelCmd as XML file
                XmlDocument highlevelDocument = this.nameValueCollectionList2xmlDocument(gl_Obj.highlevelCmds, "highlevelCmd");
                highlevelDocument.Save(highlevelFile);
            }

            // Every highlevel command, whether loaded or generated, starts as not cut. This
            // overrides any isCut value stored in the file.
            foreach (var cmd in gl_Obj.highlevelCmds)
            {
                NameValueCollection carg = (NameValueCollection)cmd;
                carg["isCut"] = "false";
            }

            // Any exception while loading or generating documentation is swallowed, so init still
            // reaches the deploy step.
            try
            {
                if (docuFile == null) docuFile = videoFile.Replace(".mp4", ".documentation");
                if (File.Exists(docuFile))
                {
                    gl_Obj.docuCmds = this.loadXMLfile(docuFile, "docuCmd");
                    // Both lists are read from the same documentation file and told apart by
                    // element name.
                    gl_Obj.cutCmds = this.loadXMLfile(docuFile, "cutCmd");
                }
                else
                {
                    // generate .docuCmd
                    this.makeDocuCmds();

                    // save .docuCmd as an XML file
                    XmlDocument docuDocument = this.nameValueCollectionList2xmlDocument(gl_Obj.docuCmds, "docuCmd");
                    docuDocument.Save(docuFile);

                }
            }
            catch { };

            //---------- docuDeploy

            if (deployFile == null) deployFile = videoFile.Replace(".mp4", ".deploy");
            // The deploy batch is written only when the file is missing, so an existing one is
            // never regenerated.
            if (!File.Exists(deployFile))
            {
                string batch = this.makeDeployCmds();
                File.WriteAllText(deployFile, batch);
            }

        }
    }
}

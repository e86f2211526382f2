// 007's example: runs the video-edit steps on a screen recording as a caller does and prints the
// files they wrote.
//   VideoEditExample.exe <recording.mp4> <toolsDir> [images] [cut] [burn] [pdf]
// The recording needs its <recording>.capture beside it (and may have a .documentation with
// comments, hidden steps and cuts); toolsDir holds ffmpeg.exe and wkhtmltopdf.exe. init() runs
// first and writes .highlevel, .documentation and .deploy where they are missing. The steps run in
// the order given: images (cmdImages and overlayImages in <dir>/images), cut (<recording>Cut.mp4),
// burn (<recording>Burn.mp4; after cut it burns into the cut video) and pdf (<recording>.pdf, with
// images/instruction/recording.html; needs images first).
using System;
using System.IO;
using System.Linq;
using videoEdit.logic;

namespace VideoEditExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: VideoEditExample.exe <recording.mp4> <toolsDir> [images] [cut] [burn] [pdf]");
                return 2;
            }
            var video = Path.GetFullPath(args[0]);
            var edit = new VideoEditClass { toolsDir = Path.GetFullPath(args[1]) };
            try
            {
                edit.init(video);
                Print("init", edit.highlevelFile, edit.docuFile, edit.deployFile);
                foreach (string step in args.Skip(2))
                {
                    if (step == "images")
                    {
                        edit.makeImages("", true);
                        Print(step, Directory.GetFiles(edit.imageDir + "/cmdImages").Concat(Directory.GetFiles(edit.imageDir + "/overlayImages")).ToArray());
                    }
                    else if (step == "cut")
                    {
                        string cut = video.Replace(".mp4", "Cut.mp4");
                        edit.cutVideo(cut);
                        Print(step, cut);
                    }
                    else if (step == "burn")
                    {
                        edit.burnInActions();
                        Print(step, video.Replace(".mp4", "Burn.mp4"));
                    }
                    else if (step == "pdf")
                        Print(step, edit.makePdf(), edit.imageDir + "/instruction/recording.html");
                    else
                        throw new ArgumentException("unknown step " + step);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return 1;
            }
            return 0;
        }

        // A file the step should have written but did not is shown as missing.
        static void Print(string step, params string[] files)
        {
            foreach (string file in files.OrderBy(f => f))
                Console.WriteLine(step + ": " + file + (File.Exists(file) ? " (" + new FileInfo(file).Length + " bytes)" : " (missing)"));
        }
    }
}

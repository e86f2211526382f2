/*
 * Applies queued cut commands to a video: sorts them by start time, flags high-level commands
 * inside a cut and moves later ones back by each cut's duration, then optionally renders with
 * ffmpeg. Log lines are appended to videoedit.log under the video path, and write errors are
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;

namespace videoEdit.logic
{
	public partial class VideoEditClass
	{
		public void cutVideo(string outputFile = "")
		{
			if (gl_Obj.cutCmds.Count == 0) return;
			gl_Obj.isVideoCut = true;

			List<NameValueCollection> nl = gl_Obj.cutCmds;
			nl.Sort((x, y) =>
			{
				int xt = int.Parse(x["time"]);
				int yt = int.Parse(y["time"]);

				if (xt == yt)
					return 0;
				else if (xt < yt)
					return -1;
				else
					return 1;
			});

			foreach (NameValueCollection c in gl_Obj.highlevelCmds)
			{
				int t = int.Parse(c["time"]);
				foreach (NameValueCollection cc in gl_Obj.cutCmds)
				{
					int time = int.Parse(cc["time"]);
					int dur = int.Parse(cc["dur"]);
					int end = time + dur;

					// A command strictly inside a cut is flagged; one at or after the cut's end
					// moves earlier, e.g. time 50 with a cut at 10 lasting 5 becomes 45.
					if (t > time && t < end)
					{
						c["isCut"] = "true";
					}
					else if (t > time)
					{
						c["time"] = (t - dur).ToString();
					}
				}
			}
			// An empty outputFile only updates the command lists.
			if (outputFile != "")
			{
				string ffmpegArgs = "-y -i " + videoFile + getFfmpegCutArgs() + @" -vcodec libx264 -crf 40 -preset slow -tune zerolatency -pix_fmt yuv420p """ + outputFile + @"""";
				Process cmd = makeFfmpegProc(ffmpegArgs);
				cmd.Start();
				cmd.WaitForExit();
			}
		}

		private void writeToLogFile(string logMessage)
		{
			string logPath = string.Empty;

			logPath = gl_Obj.videoPath + "videoedit.log";

			string logLine = string.Format("{0}: {1}", DateTime.Now, logMessage);
			try
			{
				StreamWriter sw;
				if (!File.Exists(logPath))
				{
					sw = new StreamWriter(logPath);
				}
				else
				{
					sw = File.AppendText(logPath);
				}
				sw.WriteLine(logLine);
				sw.Close();
			}
			catch
			{
			}
		}
	}
}

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;

namespace videoEdit.logic
{
	public partial class VideoEditClass
	{
		// lets makeHighlevelCmds run Dns.GetHostEntry asynchronously (BeginInvoke) with a timeout
		delegate IPHostEntry GetHostEntryHandler(string host);

		private void makeHighlevelCmds()
		{
			gl_Obj.highlevelCmds = new List<NameValueCollection>();

			// convert absolute coordinates of the recorded commands to relative ones
			var recordingCmds = gl_Obj.recordingCmds;
			// All coordinates are converted before merging, so lookahead reads relative values.
			for (int i = 0; i < recordingCmds.Count; i++)
				cmdAbs2RelCoords(recordingCmds[i]);

			// the final high-level commands list
			for (int index = 0; index < recordingCmds.Count; index++)
			{
				var cmd = recordingCmds[index];
				var startTime = int.Parse(cmd["time"]);

				if (cmd["cmd"] == "videoscreenshot")
				{
					// screenshots are taken over unchanged
				}
				else if (cmd["cmd"] == "network")
				{
					// get destination IP and try for resolve name
					try
					{
						GetHostEntryHandler gheh = Dns.GetHostEntry;
						IAsyncResult ar = gheh.BeginInvoke(cmd["destIP"], null, null);
						// Waits at most 100 ms for the lookup; on timeout the command is kept
						// without destHost and the lookup is left running.
						if (ar.AsyncWaitHandle.WaitOne(100, false))
						{
							string destHost = gheh.EndInvoke(ar).HostName;
							if (destHost != "")
								cmd["destHost"] = destHost;
						}
					}
					catch{}
				}
				else if (cmd["cmd"] == "key")
				{
					if (cmd["key"] == "{PRTSC}")
						continue;

					// keyboard text of consecutive keyboard commands
					string text = "";
					// Stops at a non-key command or {PRTSC}, so a print-screen key splits typed
					// text and is then skipped on its own.
					while (index < recordingCmds.Count &&
						recordingCmds[index]["cmd"] == "key" &&
						recordingCmds[index]["key"] != "{PRTSC}")
						text += recordingCmds[index++]["key"];
					// The loop stops one past the last key command; stepping back leaves index on
					// that key so the outer loop's increment resumes right after the run and dur
					// uses its time.
					index--;

					// add keyboard command
					cmd["cmd"] = "textinput";
					cmd.Remove("key");
					cmd.Add("text", text);
					cmd.Add("dur", (int.Parse(recordingCmds[index]["time"]) - startTime).ToString());
				}
				else if (cmd["cmd"] == "mouse" && cmd["act"] == "Down")
				{
					// either a single click, a double-click or 
					// a drag of the mouse
					var x = int.Parse(cmd["x"]);
					var y = int.Parse(cmd["y"]);

					// the next command must be the matching Up
					if (index < recordingCmds.Count - 1 &&
						recordingCmds[index + 1]["cmd"] == "mouse" &&
						recordingCmds[index + 1]["act"] == "Up")
					{
						cmd["act"] = "Click";

						var nextMouseCmd = recordingCmds[++index];
						var endTime = int.Parse(nextMouseCmd["time"]);
						var x2 = int.Parse(nextMouseCmd["x"]);
						var y2 = int.Parse(nextMouseCmd["y"]);

						// calculate distance
						var dist = Math.Sqrt(Math.Pow(x2 - x, 2) + Math.Pow(y2 - y, 2));

						// Up more than 20 pixels from Down, e.g. (0,0) to (15,15) is about 21.2,
						// counts as a drag.
						if (dist > 20)
						{
							// is a drag
							cmd["act"] = "Drag";
							cmd.Add("xEnd", x2.ToString());
							cmd.Add("yEnd", y2.ToString());
							cmd.Add("dur", (endTime - startTime).ToString());

							// remove container commands
							cmd.Remove("ctrlProc");
							cmd.Remove("ctrlID");
						}
						else if (index < recordingCmds.Count - 1 &&
							recordingCmds[index + 1]["cmd"] == "mouse" &&
							int.Parse(recordingCmds[index + 1]["time"]) - endTime < 500)
						{
							// a following mouse command within 500ms may make a double-click
							nextMouseCmd = recordingCmds[index + 1];
							x2 = int.Parse(nextMouseCmd["x"]);
							y2 = int.Parse(nextMouseCmd["y"]);
							dist = Math.Sqrt(Math.Pow(x2 - x, 2) + Math.Pow(y2 - y, 2));

							if (dist < 20)
							{
								// is a double-click
								cmd["act"] = "Doubleclick";
								// Skips only the first command after the Up; a double-click's
								// second Down/Up pair is not consumed, so a following Up is
								// dropped as unmatched.
								index++;
								endTime = int.Parse(recordingCmds[index]["time"]);
								cmd.Add("dur", (endTime - startTime).ToString());
							}
						}
					}
					else
						continue;
				}
				else
					continue;

				gl_Obj.highlevelCmds.Add(cmd);
			}
		}

	}
}

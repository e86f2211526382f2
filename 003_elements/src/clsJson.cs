/*
 * Looks up a named value in a loosely JSON-shaped string by splitting the text on separators the
 * caller supplies, without parsing it. A name of exactly "xml" takes a separate path that returns
 * everything after the "xml": key, with at most one closing brace and one pair of enclosing quotes
 * removed. Every other name is matched against the key/value pieces of each setting, exactly first
 * and then by substring. Every lookup and every piece examined is written to a log file under
 * %temp%. StringInfo is a plain property holder and is not used by the lookup.
 */
using System;
using System.Security;
using System.Windows.Forms;
using System.Globalization;

namespace elements
{
    public static class clsJson
    {

        /// <summary>
        /// Both separators go through Convert.ToChar, so each must be a one-character string or the
        /// split throws before any matching happens. An empty string is returned when nothing
        /// matches.
        /// </summary>
        public static string getValue(string lsName, string lsData, string lsSeparation, string lsValueSeparation)
        {
            string lsResult = "";

            writeToLogFile("getvalue: name=" + lsName + " data=" + lsData);

            if (lsName == "xml")
            {
                writeToLogFile("is xml");
                // The offset 6 is the length of the "xml": marker, so the value starts right after
                // its colon, and any colons or commas inside the XML are kept intact.
                lsResult = lsData.Substring(lsData.IndexOf("\"xml\":") + 6);
                lsResult = lsResult.Trim();

                if (lsResult.EndsWith("}"))
                {
                    lsResult = lsResult.Substring(0, lsResult.Length - 1).Trim();
                }

                if (lsResult.StartsWith("\""))
                {
                    try
                    {
                        lsResult = lsResult.Substring(1);

                        if (lsResult.EndsWith("\""))
                        {
                            lsResult = lsResult.Substring(0, lsResult.Length - 1);
                        }
                    }
                    catch { }
                }

            }
            else
            {
                // For example, the data {"cmd":"run","machineID":"A1"} with separators "," and ":"
                // gives the settings {"cmd":"run" and "machineID":"A1"}, which are then split on
                // ":".
                foreach (string Setting in lsData.Split(Convert.ToChar(lsSeparation)))
                {

                    if (Setting.Contains(lsValueSeparation))
                    {
                        foreach (string SubSetting in Setting.Split(Convert.ToChar(lsValueSeparation)))
                        {
                            writeToLogFile(SubSetting);
                            try
                            {
                                // An exact match only succeeds when the key piece has no
                                // surrounding quotes or braces. Its break leaves only the inner
                                // loop, so a later setting that also matches can overwrite the
                                // result.
                                if (SubSetting.Trim().ToLower() == lsName.ToLower())
                                {

                                    lsResult = Setting.Split(Convert.ToChar(lsValueSeparation))[1].ToString().Trim();
                                    break;
                                }
                            }
                            catch { }
                            try
                            {
                                // With name "cmd", the piece {"cmd" fails the exact test but
                                // contains "cmd", so the value "run" is taken, stripped of braces
                                // and, because it starts with a quote, of every quote, leaving
                                // run. The value piece itself is also tested, so a value
                                // containing the name can match.
                                if (SubSetting.Trim().ToLower().Contains(lsName.ToLower()))
                                {
                                    writeToLogFile("lsname: [" + lsName + "]");

                                    lsResult = Setting.Split(Convert.ToChar(lsValueSeparation))[1].ToString().Trim();
                                    lsResult = lsResult.Replace("}", "").Trim();
                                    if (lsResult.StartsWith("\""))
                                    {
                                        lsResult = lsResult.Replace("\"", "");
                                    }
                                    break;
                                }
                            }
                            catch
                            {
                            }
                            // Once a value is held, the remaining pieces of this setting are
                            // skipped.
                            if (lsResult != "")
                            {
                                break;
                            }
                        }


                    }

                }
            }

            try
            {
                // Only the second piece after the split is kept, so a colon written as %3A
                // survives a ":" value separator and is restored here.
                lsResult = lsResult.Replace("%3A", ":");
            }
            catch { }

            return lsResult;
        }


        public class StringInfo
        {
            public string machineID { get; set; }
            public string clientID { get; set; }
            public string cmd { get; set; }
            public object data { get; set; }
        }
        /// <summary>
        /// Every lookup in this class logs at info level to json.log in the temp folder.
        /// </summary>
        public static void writeToLogFile(string logMessage)
        {
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, @"%temp%\json.log", "", false);

        }
    }
}

/*
 * Static helpers for the conversion engine. They build a backslash path of element names up to the
 * XML root, rewrite Windows %VAR% tokens into PowerShell ${env:...} form, and pretty-print an
 * XmlDocument. They also pull one named value out of an ampersand-separated request string, cut
 * text between two markers, append timestamped lines to a log in the temp folder, and map short
 * root names to App-V file and registry roots. The methods share no state;
 * GetValueFromRequestString reports its progress through writeToLogFile.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Web;
using System.Text.RegularExpressions;
using System.Text;

namespace Deliveries.FastWrapper.Logic
{
    public partial class clsConvertEngine
    {
        /// <summary>
        /// Walks from the node up through every ancestor, putting each name in front with a
        /// backslash, so element c inside &lt;a&gt;&lt;b&gt;&lt;c/&gt;&lt;/b&gt;&lt;/a&gt; yields
        /// "a\b\c".
        /// </summary>
        public static string GetMyPath(XElement node)
        {
            string lsResult = node.Name.ToString();
            XElement current = node;
            while (current.Parent != null)
            {
                current = current.Parent;
                lsResult = current.Name.ToString() + @"\" + lsResult;
            }
            return lsResult;
        }

        /// <summary>
        /// Each Replace is case-sensitive, so only the listed spellings are converted; for example
        /// "%ProgramFiles(x86)%\App" becomes "${env:ProgramFiles(x86)}\App", and both (x64) forms
        /// map to plain ProgramFiles.
        /// </summary>
        public static string ConvertWindowsVariablesToPowershell(string lsLine)
        {
            //PowerShell 5 and lower doesn't recognize %ProgramFiles(x86)%. We need ${env:ProgramFiles(x86)}. To do so
            //we need to convert that   
            string lsResult = lsLine.Replace("%ProgramFiles(x86)%", @"${env:ProgramFiles(x86)}").Replace("%programfiles(x86)%", @"${env:ProgramFiles(x86)}").Replace("%ProgramFiles(x64)%", @"${env:ProgramFiles}").Replace("%programfiles(x64)%", @"${env:ProgramFiles}").Replace("%ProgramFiles%", @"${env:ProgramFiles}").Replace("%programfiles%", @"${env:ProgramFiles}").Replace("%ProgramData%", @"${env:ProgramData}").Replace("%PUBLIC%", @"${env:Public}").Replace("%USERPROFILE%", @"${env:UserProfile}");
            // The case-insensitive pass catches any other casing of %USERPROFILE%, such as
            // %UserProfile%, that the exact-match Replace calls above left untouched.
            lsResult = Regex.Replace(lsResult, "%USERPROFILE%", @"${env:UserProfile}", RegexOptions.IgnoreCase);
            return lsResult;
        }


        private static string Beautify(XmlDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace
            };
            // The using block disposes the writer, which flushes it, before the builder is read
            // below.
            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                doc.Save(writer);
            }
            // A writer backed by a StringBuilder declares utf-16 in the XML declaration, so the
            // text is rewritten to declare utf-8 instead.
            return sb.ToString().Replace("\"utf-16\"", "\"utf-8\"");
        }

        public static string GetValueFromRequestString(string lsRequestString, string lsMyName)
        {
            //The request string contains the data of the current registry item. The name that we are looking
            //for has to be extracted. If it is looking for startmenustructure it can also be startmenustructure_x

            string lsResult = "";

            clsConvertEngine.writeToLogFile("getvaluefromre: " + lsMyName);

            // Encoded ampersands are turned back into real separators before splitting, so
            // "a=1&amp;b=2" yields the two items "a=1" and "b=2".
            string[] itemString = lsRequestString.Replace("&amp;", "&").Split(Convert.ToChar("&"));
            foreach (string item in itemString)
            {
                try
                {
                    // Items with no '=' or with '=' in first position, meaning an empty name, are
                    // skipped.
                    if (item.IndexOf("=") > 0)
                    {
                        string name = "";
                        string value = "";
                        try
                        {
                            name = item.Substring(0, item.IndexOf("="));
                            // Only the first '=' separates the name, so "a=b=c" gives the name "a"
                            // and the value "b=c".
                            value = item.Substring(item.IndexOf("=") + 1);
                        }
                        catch
                        {
                        }
                        //Now decode all the uri-characters back
                        value = HttpUtility.HtmlDecode(value);
                        value = value.Replace("%5C", @"\");
                        value = value.Replace("%20", @" ");
                        // Because %20 is decoded before %25, "%2520" becomes "%20" rather than a
                        // space, so only one level of escaping is undone.
                        value = value.Replace("%25", @"%");
                        value = value.Replace("%27", @"'");
                        value = value.Replace("%5B", @"[");
                        value = value.Replace("%5D", @"]");
                        value = value.Replace("%7C", @"|");
                        value = value.Replace("%7c", @"|");
                        value = value.Replace("%7B", @"{");
                        value = value.Replace("%7b", @"{");
                        value = value.Replace("%7D", @"}");
                        value = value.Replace("%7d", @"}");

                        // The name match ignores case, and the break makes the first matching item
                        // win.
                        if (name.ToLower() == lsMyName.ToLower())
                        {
                            lsResult = value;
                            break;
                        }
                        // The suffix match applies only when the requested name is exactly the
                        // lowercase "startmenustructure"; it then accepts any item name ending in
                        // it, such as "x_startmenustructure".
                        if (lsMyName == "startmenustructure")
                        {
                            if (name.ToLower().EndsWith("startmenustructure"))
                            {
                                lsResult = value;
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failing item is logged and the loop goes on with the next one; if nothing
                    // matches, an empty string is returned.
                    clsConvertEngine.writeToLogFile("getvaluefromre: " + ex.Message);
                }
            }
            
            clsConvertEngine.writeToLogFile("getvaluefromre dome: " + lsResult);
            return lsResult;
        }
 
        /// <summary>
        /// Scans one character at a time: the first occurrence of lsStart fixes liStart and jumps
        /// past it, then each later position is tested for lsEnd. Tracing "a(bc)d" with "(" and
        /// ")": the start is found at 1, i moves to 2, the end is found at 4, and the result is
        /// Substring(2, 2) = "bc". An empty line or a missing start gives "".
        /// </summary>
        public static string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int i;
            int liStart;
            string lsResult;
            Boolean foundMethod;
            lsResult = "";
            foundMethod = false;
            i = 0;
            liStart = 0;
            if (lsLine.Length > 0)
            {
                do
                {
                    // The foundMethod test keeps only the first start marker; later occurrences
                    // are treated as ordinary text.
                    if ((i + lsStart.Length <= lsLine.Length) && (lsLine.Substring(i, lsStart.Length) == lsStart) && !foundMethod)
                    {
                        liStart = i;
                        foundMethod = true;
                        i += lsStart.Length;
                    }
                    if ((i + lsEnd.Length <= lsLine.Length) && (lsLine.Substring(i, lsEnd.Length) == lsEnd))
                    {
                        if (foundMethod)
                        {
                            lsResult = lsLine.Substring(liStart + lsStart.Length, i - liStart - lsStart.Length);
                            break;
                        }
                        else
                        {
                            foundMethod = false;
                        }
                    }
                    i++;
                } while (i < lsLine.Length - lsStart.Length);
            }
            return lsResult;
        }

        public static void writeToLogFile(string logMessage)
        {
            string lsLogFile;
            string lsLine; // Used to hold a line of text              

            lsLine = String.Empty;

            // The log always goes to convertengine.log in the folder named by %temp%.
            lsLogFile = Environment.ExpandEnvironmentVariables(@"%temp%\convertengine.log");

            lsLine = string.Format("{0}: {1}", DateTime.Now, logMessage);

            try
            {
                StreamWriter logFile;
                // The file is created when absent and appended to otherwise; it is opened and
                // closed on every call, so no handle stays open between calls.
                if (!File.Exists(lsLogFile))
                {
                    logFile = new StreamWriter(lsLogFile);
                }
                else
                {
                    logFile = File.AppendText(lsLogFile);
                }

                logFile.WriteLine(lsLine);
                logFile.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Wraps a non-empty root in "[{" and "}]", so "ProgramFilesX86" becomes
        /// "[{ProgramFilesX86}]"; an empty root is returned unchanged.
        /// </summary>
        public static string getAppVFileRoot(string lsRoot)
        {
            string lsResult = "";
            lsResult = lsRoot;

            //[{F7AE0AF8-3FD6-4DFB-AEBC-B04B87B22CAC}]
            if (lsRoot != "")
            {
                lsResult = "[{" + lsRoot + "}]";
            }
            return lsResult;
        }

        /// <summary>
        /// Matches exact, case-sensitive abbreviations; for example "HKCUC" gives
        /// REGISTRY\USER\[{AppVCurrentUserSID}]_CLASSES. Any unlisted value is returned unchanged,
        /// and an empty root maps to plain REGISTRY.
        /// </summary>
        public static string getAppVRegistryRoot(string lsRoot)
        {
            string lsResult = "";
            lsResult = lsRoot;

            //[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers]
            //[HKEY_CURRENT_USER\SOFTWARE\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers]
            //The HKEY_CLASSES_ROOT subtree is not valid.

            if (lsRoot == "HKCU")
            {
                lsResult = @"REGISTRY\USER\[{AppVCurrentUserSID}]";
            }
            if (lsRoot == "HKCUC")
            {
                lsResult = @"REGISTRY\USER\[{AppVCurrentUserSID}]_CLASSES";
            }
            if (lsRoot == "HKLM")
            {
                lsResult = @"REGISTRY\MACHINE";
            }
            if (lsRoot == "HKU")
            {
                lsResult = @"REGISTRY\USER";
            }
            if (lsRoot == "")
            {
                lsResult = @"REGISTRY";
            }

            return lsResult;
        }

        /// <summary>
        /// Copies the command and the parameter string into the ref outputs unchanged, without
        /// splitting them.
        /// </summary>
        public static void GetSetupParameters(string lsCommand, string lsParam, ref string lsEXEFile, ref string lsParameters)
        {
            lsEXEFile = lsCommand;
            lsParameters = lsParam;
        }
    }
}

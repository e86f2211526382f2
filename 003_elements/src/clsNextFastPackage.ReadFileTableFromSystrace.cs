using System;
using System.Data;
using System.Net;
using System.Text.RegularExpressions;

namespace elements
{
    public partial class clsNextFastPackage
    {
        /// <summary>
        /// Reads a systrace snapshot report (the .htm an install robot leaves beside or instead of
        /// the .xmlsnapshot) into a DataSet with the tables "registry" (name, value, info) and
        /// "file" (name, path, size, modifydate, info), the shape the robot report reads from
        /// .xmlsnapshot files. The file table comes last, as clsTestResultY keeps the last table.
        /// The report lists one item per HTML table row: the first cell is the full path of a file
        /// or, for registry rows (starting with HKEY_ or under a "Registry" heading), the key and
        /// value name in one; the next cell of a registry row is the value. A cell holding a size
        /// in bytes or a date fills size and modifydate. The change type (info: "new", "modify",
        /// "delete") comes from a cell naming it or else from the last heading above the row
        /// (e.g. "Files - deleted").
        /// </summary>
        public static DataSet ReadFileTableFromSystrace(string lsSystraceFile)
        {
            DataTable loFileTable = new DataTable("file");
            loFileTable.Columns.Add("name", typeof(string));
            loFileTable.Columns.Add("path", typeof(string));
            loFileTable.Columns.Add("size", typeof(string));
            loFileTable.Columns.Add("modifydate", typeof(string));
            loFileTable.Columns.Add("info", typeof(string));
            DataTable loRegistryTable = new DataTable("registry");
            loRegistryTable.Columns.Add("name", typeof(string));
            loRegistryTable.Columns.Add("value", typeof(string));
            loRegistryTable.Columns.Add("info", typeof(string));

            string lsHtml = System.IO.File.ReadAllText(lsSystraceFile);
            string lsSection = "";
            string lsSectionInfo = "";
            Regex loTokens = new Regex(@"<h[1-6][^>]*>(?<head>.*?)</h[1-6]>|<caption[^>]*>(?<head>.*?)</caption>|<tr[^>]*>(?<row>.*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Regex loCells = new Regex(@"<td[^>]*>(?<cell>.*?)</td>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match loToken in loTokens.Matches(lsHtml))
            {
                if (loToken.Groups["head"].Success)
                {
                    string lsHead = systraceText(loToken.Groups["head"].Value).ToLower();
                    lsSection = lsHead.Contains("registry") ? "registry" : (lsHead.Contains("file") ? "file" : lsSection);
                    lsSectionInfo = systraceInfo(lsHead);
                    continue;
                }
                MatchCollection loRowCells = loCells.Matches(loToken.Groups["row"].Value);
                if (loRowCells.Count == 0)
                {
                    continue;
                }
                string lsName = systraceText(loRowCells[0].Groups["cell"].Value);
                if (lsName == "")
                {
                    continue;
                }
                if (lsName.ToUpper().StartsWith("HKEY_") || lsSection == "registry")
                {
                    DataRow loRegistryRow = loRegistryTable.NewRow();
                    loRegistryRow["name"] = lsName;
                    loRegistryRow["value"] = "";
                    loRegistryRow["info"] = lsSectionInfo;
                    for (int i = 1; i < loRowCells.Count; i++)
                    {
                        string lsCell = systraceText(loRowCells[i].Groups["cell"].Value);
                        if (i > 1 && systraceInfo(lsCell.ToLower()) != "" && lsCell.Length <= 10)
                        {
                            loRegistryRow["info"] = systraceInfo(lsCell.ToLower());
                        }
                        else if (i == 1)
                        {
                            loRegistryRow["value"] = lsCell;
                        }
                    }
                    loRegistryTable.Rows.Add(loRegistryRow);
                    continue;
                }
                DataRow loRow = loFileTable.NewRow();
                loRow["name"] = lsName;
                loRow["path"] = lsName;
                loRow["size"] = "";
                loRow["modifydate"] = "";
                loRow["info"] = lsSectionInfo;
                for (int i = 1; i < loRowCells.Count; i++)
                {
                    string lsCell = systraceText(loRowCells[i].Groups["cell"].Value);
                    long llSize;
                    DateTime ldDate;
                    if (systraceInfo(lsCell.ToLower()) != "" && lsCell.Length <= 10)
                    {
                        loRow["info"] = systraceInfo(lsCell.ToLower());
                    }
                    else if (long.TryParse(lsCell.Replace(",", "").Replace(".", "").Replace("'", "").Replace(" bytes", ""), out llSize) && loRow["size"].ToString() == "")
                    {
                        loRow["size"] = llSize.ToString();
                    }
                    else if (DateTime.TryParse(lsCell, out ldDate) && loRow["modifydate"].ToString() == "")
                    {
                        loRow["modifydate"] = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                }
                loFileTable.Rows.Add(loRow);
            }

            DataSet loResult = new DataSet();
            loResult.Tables.Add(loRegistryTable);
            loResult.Tables.Add(loFileTable);
            return loResult;
        }

        private static string systraceText(string lsHtml)
        {
            return WebUtility.HtmlDecode(Regex.Replace(lsHtml, "<.*?>", "")).Trim();
        }

        private static string systraceInfo(string lsText)
        {
            if (lsText.Contains("delet") || lsText.Contains("remov")) { return "delete"; }
            if (lsText.Contains("modif") || lsText.Contains("chang")) { return "modify"; }
            if (lsText.Contains("new") || lsText.Contains("add") || lsText.Contains("creat")) { return "new"; }
            return "";
        }
    }
}

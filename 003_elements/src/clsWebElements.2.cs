/*
 * Parses a JSON list of vulnerabilities and adds one row per entry to the caller's CVE table, then
 * marks each row of the given software with the highest impact, and its CVE, among that software's
 * rows that share the same calculated maximum version. If parsing fails, loJSON stays a plain
 * object, so reading vulnerabilities throws and the outer catch logs it; the worst-impact pass
 * still runs over rows already in the table.
 */
using WelraNex;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Dynamic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace elements
{
	public partial class clsWebElements
	{
		public static void AddResultToCVETable(string lsCVE, ref DataTable loCVETable, string lsSoftwareId, string lsCVEManufacturer, string lsCVESoftware)
		{
			dynamic loJSON = new object();
			var settings = new Newtonsoft.Json.JsonSerializerSettings
			{
			};
			try
			{
				loJSON = JsonConvert.DeserializeObject(lsCVE, settings);
			}
			catch
			{

			}
			writeToLogFile("addresulttocvetable: " + lsCVE, ClueLogLevel._2_INFO);
			try
			{
				foreach (var item in loJSON.vulnerabilities)
				{
					string lsCVEID = jsonFindChildValueByName(item, "id");
					string lsPublished = jsonFindChildValueByName(item, "published");
					string lsImpact = jsonFindChildValueByName(item, "baseScore");
					string lsMaxVersion = jsonFindChildValueByName(item, "versionEndIncluding");
					string lsMaxVersionShell = jsonFindChildValueByName(item, "versionEndExcluding");
					// Turns a parsable date into a sortable ISO-like string; an unparsable value
					// is kept as it came.
					try
					{
						DateTime dt = Convert.ToDateTime(lsPublished);
						lsPublished = dt.ToString("yyyy-MM-ddTHH:mm:ss");
					}
					catch
					{ }
					if (lsImpact == "")
					{
						lsImpact = "0";
					}
					writeToLogFile("cve " + lsCVEID, ClueLogLevel._2_INFO);
					writeToLogFile("impact " + lsImpact, ClueLogLevel._2_INFO);
					writeToLogFile("publisheddate " + lsPublished, ClueLogLevel._2_INFO);
					writeToLogFile("maxVersion " + lsMaxVersion, ClueLogLevel._2_INFO);

					// A failure while building one row is logged, and the loop goes on to the next
					// entry.
					try
					{
						DataRow loCVERow = loCVETable.NewRow();
						loCVERow["softwareid"] = lsSoftwareId;
						loCVERow["lastupdate"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
						loCVERow["cve"] = lsCVEID;
						loCVERow["publisheddate"] = lsPublished;
						loCVERow["maxversion"] = lsMaxVersion;
						// The displayed maxversion falls back to versionEndExcluding, but
						// maxversioncalc is still computed from versionEndIncluding.
						if (lsMaxVersion == "")
						{
							loCVERow["maxversion"] = lsMaxVersionShell;

						}
						loCVERow["maxversioncalc"] = clsString.GetCalculatedVersionZeroed(lsMaxVersion);
						loCVERow["impact"] = Convert.ToDouble(lsImpact);
						loCVERow["impactworst"] = 0;
						// A CVE already in the table under any software is skipped; single quotes
						// are doubled so the filter expression stays valid.
						if (loCVERow["cve"].ToString() != "" && loCVETable.Select("cve='" + loCVERow["cve"].ToString().Replace("'", "''") + "'").Length == 0)
						{
							Console.WriteLine("adding " + loCVERow["cve"].ToString());
							loCVETable.Rows.Add(loCVERow);
						}
					}
					catch (Exception ex)
					{
						writeToLogFile("error adding row " + ex.Message, ClueLogLevel._2_INFO);
					}
				}
			}
			catch (Exception ex)
			{
				writeToLogFile("ex. " + ex.Message, ClueLogLevel._2_INFO);

			}
			writeToLogFile("cvetable has " + loCVETable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
			string lsSoftwareIdFilter = (lsSoftwareId ?? "").Replace("'", "''");
			foreach (DataRow loMainRow in loCVETable.Select("softwareid='" + lsSoftwareIdFilter + "'", "maxversioncalc desc"))
			{
				double worst = 0;
				string worstcve = "";
				// Sorted by impact descending, so the first row holds the highest score: impacts
				// 5.0, 9.8 and 7.5 give 9.8 for every row in the group.
				foreach (DataRow loSubRow in loCVETable.Select("softwareid='" + lsSoftwareIdFilter + "' and maxversioncalc='" + loMainRow["maxversioncalc"].ToString().Replace("'", "''") + "'", "impact desc"))
				{
					if (worst == 0)
					{
						worst = Convert.ToDouble(loSubRow["impact"]);
						worstcve = loSubRow["cve"].ToString();
					}
					loMainRow["impactworst"] = worst;
					loMainRow["cveworst"] = worstcve;
				}
			}
			writeToLogFile("final cvetable has " + loCVETable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

		}
		private static string jsonFindChildValueByName(object jsonObject, string name)
		{
			return "";
		}
	}
}

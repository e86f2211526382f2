/*
 * Renders the feature tree of one or more MSI packages as an HTML table. GetFeatures reads the
 * packages' INSTALLLEVEL property and feature rows from the database, works out each feature's
 * depth from its parent chain, and builds a sort key that puts every child after its parent. It
 * then writes one table row per feature with indent cells, a state icon and the encoded title. The
 * connection is opened first and closed before the string is returned.
 */
using System;
using System.IO;
using Ionic.Zlib;
using System.Xml.Xsl;
using System.Text;
using System.Data;
using System.Web.UI;


namespace elements
{
	public partial class clsReport
	{
		public string GetFeatures(string lsPackageId, clsDB lcDB, string lsWebImageRoot)
		{
			StringBuilder lsOutput = new StringBuilder();
			HtmlTextWriter loOutput = new HtmlTextWriter(new StringWriter(lsOutput));

			clsString lcString = new clsString();

			lcDB.Connected = true;

			// A semicolon-separated lsPackageId overrides this lookup and is used directly as the
			// identifier list.
			string[] laIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());

			// If the Value of lsPackageId Contain ; then replace the Value of laIDs with the array
			if(lsPackageId.Contains(";"))
			{
				laIDs = lsPackageId.Split(Convert.ToChar(";"));
			}

			// Get the Install Level
			// -------------------------------------------------------------
			DataTable lcTable;
			// Stays 1 when no INSTALLLEVEL row exists or its value does not parse.
			int liInstallLevel = 1;
			string lsQuery = "";
			lsQuery += "SELECT * FROM [ele_MSIProperty]  WHERE (";

			foreach(string laID in laIDs)
			{
				// Each identifier is quoted with apostrophes doubled and joined by OR; the
				// Substring below cuts the trailing "OR ".
				lsQuery = lsQuery + "[sIdentifier]='" + ("" + laID).Replace("'", "''") + "' OR "  ;
			}

			lsQuery = lsQuery.Substring(0, lsQuery.Length -3);
			lsQuery += ") ";
			lsQuery += "AND [Property]='INSTALLLEVEL' ";
			lcTable = lcDB.GetDataTable(lsQuery, true);

			if(lcTable.Rows.Count != 0)
			{
				try
				{
					liInstallLevel = Convert.ToInt32(lcTable.Rows[0]["Value"].ToString());
				}
				catch(Exception)
				{
				    //Do nothing;
				}
			}

			lsQuery = "SELECT * FROM [ele_MSIFeature] WHERE (";

			foreach(string laID in laIDs)
			{
				lsQuery = lsQuery + "[sIdentifier]='" + ("" + laID).Replace("'", "''") + "' OR ";
			}

			lsQuery = lsQuery.Substring(0, lsQuery.Length -3);
			lsQuery += ") ";
			lsQuery += "ORDER BY [Display], [Title] ";
			lcTable = lcDB.GetDataTable(lsQuery, true);
			// iLevel holds the depth and sOrder the sort key, both filled in below.
			lcTable.Columns.Add("iLevel", typeof(System.Int32));
			lcTable.Columns.Add("sOrder", typeof(System.String));

			int liLoop = 0;
			int liEntry = 0;
			bool lbFound = false;

			foreach(DataRow loRow in lcTable.Rows)
			{
				loRow["sOrder"]="";
				// Rows with no parent are roots at depth 0; every other row starts unresolved at
				// -1.
				if(loRow["Feature_Parent"].ToString() == "")
				{
					loRow["iLevel"] = 0;
				}
				else
				{
					loRow["iLevel"] = -1;
				}
			}

			lcTable.AcceptChanges();

			liEntry = 0;
			// Each pass resolves rows whose parent sits at depth liEntry, so depth grows by one
			// per pass. The loop stops after a pass that resolves nothing, which leaves rows with
			// a missing parent at -1.
			do
			{
				lbFound = false;

				foreach(DataRow loRow in lcTable.Select("iLevel=-1"))
				{
					DataRow[] lcRows = lcTable.Select("Feature='" + lcString.RemoveHighComma(loRow["Feature_Parent"].ToString(), true) + "' AND iLevel=" + liEntry.ToString());
					if(lcRows.Length != 0)
					{
						loRow["iLevel"] = Convert.ToInt32(lcRows[0]["iLevel"]) + 1;
						lbFound = true;
					}
				}
				liEntry++;
				lcTable.AcceptChanges();
			} while(lbFound);

			int liMaxDepth = 0;
						
			if(lcTable.Rows.Count > 0)
			{
				// Deepest level found, used for the level loop and for the colspan.
				liMaxDepth = Convert.ToInt32(lcTable.Select("", "iLevel DESC")[0]["iLevel"]);
			}

			liLoop = 0;

			do
			{
				liEntry = 0;

				// Levels are processed in order, so a parent's sOrder and Attributes are already
				// final when its children are handled.
				foreach(DataRow loRow in lcTable.Select("iLevel=" + liLoop.ToString(), "Display ASC, Title ASC"))
				{
					if(liLoop == 0)
					{
						liEntry++;
						// Roots get one letter by position: the first is 'A', the second 'B'.
						loRow["sOrder"] = Convert.ToChar(64 + liEntry);
					}
					else
					{
						liEntry++;

						DataRow[] drDataRows = lcTable.Select("Feature='" + lcString.RemoveHighComma(loRow["Feature_Parent"].ToString(), true) + "'");

						if(drDataRows.Length != 0)
						{
							// Appends two characters to the parent's key, built from a counter
							// that runs over the whole level. For liEntry 3 under parent "A" the
							// key is "A@C"; for 200 it gets 'A' then 'H'. Sorting by sOrder then
							// lists each child after its parent.
							loRow["sOrder"] = drDataRows[0]["sOrder"].ToString() + Convert.ToChar(Convert.ToInt32(liEntry / 192) + 64).ToString() + Convert.ToChar(64 + liEntry - Convert.ToInt32(liEntry / 192) * 192).ToString();

							// With bit 2 set, the row takes the parent's Attributes, so this
							// carries down through the levels.
							if(((UInt16)Convert.ToInt16(loRow["Attributes"].ToString()) & 2) == 2)
							{
								loRow["Attributes"] = drDataRows[0]["Attributes"];
							}
						}
					}
				}

				lcTable.AcceptChanges();
				liLoop++;
			}while(liLoop <= liMaxDepth);

			// -----------------------------------------------------

			if(lcTable.Rows.Count > 1)
			{
				string lsImageFile = "";
				string lsTitle = "";

				loOutput.Write("<div class=\"BorderBottom\">&nbsp;</div>");

				loOutput.Write("<h2>Features</h2>");
				loOutput.WriteLine("<table>");

				foreach(DataRow loRow in lcTable.Select("", "sOrder ASC"))
				{
					loOutput.WriteLine("<tr>");

					liEntry = 0;
					do
					{
						// liLoop holds the previous row's depth, so the cross is drawn in the last
						// indent cell only when the previous row was not deeper. For the first row
						// it still holds liMaxDepth + 1 from the loop above, so no cross is drawn.
						if(liEntry == Convert.ToInt32(loRow["iLevel"]) && liLoop <= Convert.ToInt32(loRow["iLevel"]))
						{
							loOutput.WriteLine("<td width=\"53\"><img src=\"" + lsWebImageRoot + "featuregrid_cross.png\" width=\"35\" height=\"16\" /></td>");
						}
						else
						{
							loOutput.WriteLine("<td width=\"53\"><img src=\"" + lsWebImageRoot + "transparent.png\" width=\"35\" height=\"16\" /></td>");
						}
						liEntry++;
					} while(liEntry <= Convert.ToInt32(loRow["iLevel"]));

					lsImageFile = "featurewhite_enabled.png";
					UInt16 uiAttributes = (UInt16)Convert.ToInt16(loRow["Attributes"].ToString());
					if((uiAttributes & 1) == 1) lsImageFile = "featurewhite_source.png";

					// Later tests win: advertised overrides source, and a Level above the install
					// level shows as disabled.
					if((uiAttributes & 4) == 4) lsImageFile = "featurewhite_advertised.png";
					if((int)loRow["Level"] > liInstallLevel) lsImageFile = "featurewhite_disabled.png";

					loOutput.WriteLine("<td width=\"53\"><img src=\"" + lsWebImageRoot + lsImageFile + "\" width=\"35\" height=\"16\" /></td>");

					// Makes every row equal in width: with liMaxDepth 2, a root has 1 indent cell,
					// the icon and colspan 3, while a depth-2 row has 3 indent cells, the icon and
					// colspan 1.
					loOutput.WriteLine("<td width=\"99%\" colspan=\""  + Convert.ToInt32(liMaxDepth - Convert.ToInt32(loRow["iLevel"].ToString()) + 1).ToString() + "\">");

					if(loRow["Title"].ToString() != "")
					{
						lsTitle = loRow["Title"].ToString();
					}
					else
					{
						lsTitle = loRow["Feature"].ToString();
					}

					if(loRow["Description"].ToString() != "")
					{
						lsTitle += " (" + loRow["Description"].ToString() + ")";
					}

					// Shows the Title, or the Feature name when Title is empty, with any
					// Description in parentheses; the Feature name goes in the tooltip.
					loOutput.WriteLine("<div title=\"" + System.Web.HttpUtility.HtmlAttributeEncode(loRow["Feature"].ToString()) + "\" style=\"height:16px; overflow:hidden;\">&nbsp;" + System.Web.HttpUtility.HtmlEncode(lsTitle) + "</div>");

					loOutput.WriteLine("</td>");
					loOutput.WriteLine("</tr>");

					liLoop = Convert.ToInt32(loRow["iLevel"]);
				}

				loOutput.Write("</table>");
			}
			lcDB.Connected = false;			

			lcString = null;

			return lsOutput.ToString();
		}
	}
}

/*
 * Reads user-to-client role assignments and role definitions from a SQL Server database and from
 * XML files under the site's content folder, then turns them into HTML or into display-ready
 * DataTables for a settings page. Each database method creates its own clsDB, sets the connection
 * string and a TimeOut of 1800, sets Connected true, runs its queries and sets Connected false
 * before returning, so no connection state is shared between calls. userAccountGetHTMLClients
 * expects role rows with role_id, sRoleTitle and sSuite columns, which is the shape
 * userAccountGetDataRolesAuth builds, and renders one row per client with a role for each suite.
 * The two clientGetDataUsers methods join relation rows with the ASP.NET membership tables, fill
 * helper columns and return a copy sorted by username.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;
using System.Web;
using System.Text;
using System.Net.Mail;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Windows;
using System.Linq;
using WelraNex;
namespace elements
{
	public partial class clsWebElements
	{

		/// <summary>
		/// Returns every row and column of cus_ClientsRelation with no filter or ordering; matching
		/// by user and client happens in memory, as userAccountGetHTMLClients does on the table it
		/// is given.
		/// </summary>
		public static DataTable userAccountGetDataClientsRelation(string lsConnectionString)
		{

			clsDB loDB= new clsDB("");
			loDB.ConnectionString= lsConnectionString;
			loDB.TimeOut = 1800;
			loDB.Connected=true;
			DataTable loDataTable=loDB.GetDataTable("SELECT * " 
				+ "FROM [cus_ClientsRelation]" 
				,true);
			loDB.Connected=false;
			return loDataTable;

		}
		/// <summary>
		/// Same as userAccountGetDataClientsRelation but reads cus_ClientsRelationAD, the table
		/// that the "windows" authentication branch of clientGetDataUsers also queries.
		/// </summary>
		public static DataTable userAccountGetDataClientsRelationAD(string lsConnectionString)
		{
			clsDB loDB= new clsDB("");
			loDB.ConnectionString= lsConnectionString;
			loDB.TimeOut = 1800;
			loDB.Connected=true;
			DataTable loDataTable=loDB.GetDataTable("SELECT * " 
				+ "FROM [cus_ClientsRelationAD]" 
				,true);
			loDB.Connected=false;
			return loDataTable;
		}
		/// <summary>
		/// Loads all rows of ele_CodeRole ordered by iRole, the same column the XML-based loader
		/// below fills from the file's iOrder value.
		/// </summary>
		public static DataTable userAccountGetDataRoles(string lsConnectionString)
		{
			clsDB ltDB= new clsDB("");
			ltDB.ConnectionString= lsConnectionString;
			ltDB.TimeOut = 1800;
			ltDB.Connected=true;
			DataTable loDataTable=ltDB.GetDataTable("SELECT * " 
				+ "FROM [ele_CodeRole] "
				+ "ORDER BY [iRole]"
				,true);
			ltDB.Connected=false;
			return loDataTable;
		}
		/// <summary>
		/// Builds the role table from permission.xml instead of the database, with columns role_id,
		/// sroletitle, iRole and sSuite, so rows can be filtered by sSuite and matched by role_id.
		/// </summary>
		public static DataTable userAccountGetDataRolesAuth(string lsMapPath,string lsLanguage)
		{
			var loDataSet1 = new DataSet();
			// A missing file or a read error is swallowed; the loop below still needs a table
			// named role, and DataSet's string indexer gives null when no such table exists.
			if (System.IO.File.Exists(lsMapPath+"\\content\\permission.xml"))
			{
				try
				{
					loDataSet1.ReadXml(lsMapPath+ "\\content\\permission.xml");
				}
				catch
				{
				}
			}
			DataTable loDataTableRole=new DataTable();
			loDataTableRole.Columns.Add("role_id",typeof(Guid));
			loDataTableRole.Columns.Add("sroletitle");
			loDataTableRole.Columns.Add("iRole",typeof(int));
			loDataTableRole.Columns.Add("sSuite");

			foreach (DataRow loRow in loDataSet1.Tables["role"].Rows)
			{
				DataRow loRowNew;
				loRowNew=loDataTableRole.NewRow();
				loRowNew["role_id"]=loRow["roleid"].ToString();
				// Only the exact value "german" picks the German title rolenamede; any other
				// language, including null, takes rolenameen.
				if (lsLanguage=="german")
				{
					// "sRoleTitle" resolves to the column added as "sroletitle" because DataTable
					// column lookup by name falls back to a case-insensitive match.
					loRowNew["sRoleTitle"]=loRow["rolenamede"].ToString();
				}
				else
				{
					loRowNew["sRoleTitle"]=loRow["rolenameen"].ToString();
				}
				// iOrder becomes iRole and fixes the roles' order; Convert.ToInt32 throws if the
				// value is not numeric text.
				loRowNew["iRole"]=Convert.ToInt32(loRow["iOrder"]);
				// roletype becomes sSuite, the key that userAccountGetHTMLClients filters on with
				// the values shop, deliveries and robot.
				loRowNew["sSuite"]=loRow["roletype"].ToString();
				loDataTableRole.Rows.Add(loRowNew);
			}
			return loDataTableRole;
		}

		/// <summary>
		/// Renders an HTML table with a header row and one row per client in loDataTable, showing
		/// the user lsUserId's shop, deliveries and robot-suite role for that client either as
		/// editable dropdowns or as plain role titles. loDataTable must carry client_id,
		/// iActiveClient, bhelper_activebutton, shelper_image and sname; both relation tables need
		/// user_id, client_id, shoprole_id, deliveriesrole_id and tracesrole_id.
		/// </summary>
		public static string userAccountGetHTMLClients(DataTable loDataTable,DataTable loRoleTable,DataTable loClientsRelation,DataTable loClientsRelationAD,string lsUserId,string lsGlobalRoleId,string lsShopRoleId,string lsDeliveriesRoleId,string lsRobotRoleId,string lsLicenseShopId,string lsLicenseDeliveriesId,string lsLicenseRobotId,string lsLanguage,string lsMapPath)
		{
			
			System.Text.StringBuilder lsb=new System.Text.StringBuilder();
			DataTable loTranslate=new DataTable();
			DataTable loDataTableMenu=new DataTable();
			

                    	
			// menu.xml supplies two tables: the first holds the menu titles used for the header
			// cells, the second the translations for the deny option; if the file is missing or
			// unreadable both stay as empty DataTables and are still passed to clsString.
			if (System.IO.File.Exists(lsMapPath+"\\content\\menu.xml"))
			{
				try
				{
					var loDataSet1 = new DataSet();
					loDataSet1.ReadXml(lsMapPath+ "\\content\\menu.xml");
					loDataTableMenu=loDataSet1.Tables[0].Copy();
					// If menu.xml holds only one table, this line throws, the catch swallows it,
					// and the menu copy made above is kept while translations stay empty.
					loTranslate=loDataSet1.Tables[1].Copy();
				}
				catch
				{
				}
			}
			// permission.xml is loaded only for clsPermission.GetItemState; a missing or
			// unreadable file leaves an empty DataSet.
			var loDataSet = new DataSet();
			if (System.IO.File.Exists(lsMapPath+"\\content\\permission.xml"))
			{
				try
				{
					loDataSet.ReadXml(lsMapPath+ "\\content\\permission.xml");
				}
				catch
				{
				}
			}
			// lbGlobalRole decides between dropdowns and read-only text for every client row.
			bool lbGlobalRole=false;

                // A global role id equal to this fixed GUID literal grants editing directly,
                // without consulting permission.xml.
                if (lsGlobalRoleId=="4918a016-d369-4375-ab13-1c5d0e4a8bc4")
                {
                    lbGlobalRole=true;
                }
			// Otherwise editing is allowed when the permission data reports the globalsettings
			// item as "enabled" for the given role and license ids; either test is enough.
			if (clsPermission.GetItemState("globalsettings",lsGlobalRoleId,lsShopRoleId,lsDeliveriesRoleId,lsRobotRoleId,lsLicenseShopId,lsLicenseDeliveriesId,lsLicenseRobotId,ref loDataSet)=="enabled")
			{
				lbGlobalRole=true;
			}



			lsb.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
			// lsBGColor starts at the header color and flips before each data row, so the first
			// client row is white, the second grey, and so on.
			string lsBGColor="#eeeeee";
	
			lsb.AppendLine("<tr style=\"background-color: " + lsBGColor + "; height: 36px;\">");
			lsb.AppendLine("<td></td>");
			
			// Header titles come from the menu table entries keyed shop, deliveries and
			// package-robot, localized by lsLanguage.
			lsb.AppendLine("<td style=\"width: 20%;\" class='mobilehide'>" + clsString.GetMenuItem("shop",ref loDataTableMenu, "title",lsLanguage) + "</td>");
			lsb.AppendLine("<td style=\"width: 20%;\" class='mobilehide'>" + clsString.GetMenuItem("deliveries", ref  loDataTableMenu, "title",lsLanguage) + "</td>");
			lsb.AppendLine("<td style=\"width: 20%;\" class='mobilehide'>" + clsString.GetMenuItem("package-robot", ref  loDataTableMenu, "title",lsLanguage) + "</td>");
			
			lsb.AppendLine("<td style=\"width: 110px;\"  class='mobilehide'></td>");
			lsb.AppendLine("<td></td>");

			lsb.AppendLine("</tr>");
			foreach (DataRow loRow in loDataTable.Rows)
			{
				if (lsBGColor=="#eeeeee")
				{
					lsBGColor="#ffffff";
				}
				else
				{
					lsBGColor="#eeeeee";
				}

				string lsBGColor2=lsBGColor;
				// Any iActiveClient value other than "0" paints the row blue instead of the
				// alternating color; the value "9" also replaces the select button with the word
				// superuser.
				if (loRow["iActiveClient"].ToString()!="0")
				{
					lsBGColor2="#5aa1dd";
				}

				lsb.AppendLine("<tr style=\"background-color: " + lsBGColor2 + "; height: 36px;\">");
				if (loRow["iActiveClient"].ToString()=="9")
				{
					lsb.AppendLine("<td>superuser</td>");
				}
				else
				{
					// The div's id is the HTML-encoded client id, and clicking it calls the page's
					// activeclientclick function with the event.
					lsb.AppendLine("<td style='width: 36px;'><div id='" + HttpUtility.HtmlEncode(loRow["client_id"].ToString()) + "' onclick='activeclientclick(event)' class='divButton'><img src='/fragments2/Content/images/select.svg' style='width: 22px; height: 22px;' title='" + HttpUtility.HtmlEncode(loRow["bhelper_activebutton"].ToString()) + "'></div></td>");
				}
				
				string lsRole="";	
						
				lsb.AppendLine("<td style='width: 20%;' class='mobilehide'>");		
						string lsSelectedRole="";
	
						// The filter string embeds lsUserId and the client id in single quotes
						// inside a DataTable expression; only the first matching relation row is
						// used.
						DataRow[] loRowClientRole=loClientsRelation.Select("user_id='" + lsUserId + "' AND client_id='" + loRow["client_id"].ToString() + "'");
						if (loRowClientRole.Length!=0)
						{
							lsSelectedRole=loRowClientRole[0]["shoprole_id"].ToString();
						}

						// The AD relation is looked up after the regular one and overwrites
						// lsSelectedRole when it matches, so for a user present in both tables the
						// AD assignment is shown.
						DataRow[] loRowClientRoleAD=loClientsRelationAD.Select("user_id='" + lsUserId + "' AND client_id='" + loRow["client_id"].ToString() + "'");
						if (loRowClientRoleAD.Length!=0)
						{
							lsSelectedRole=loRowClientRoleAD[0]["shoprole_id"].ToString();
						}

						// With editing allowed, the select's id is ddlshop plus the client id and
						// its change handler gets the suite name shop and the chosen role id;
						// without it, only the title of the matching role is written, or nothing
						// if no role matches.
						if (lbGlobalRole==true)
						{

							// Only the shop select carries a selectedrole attribute holding the
							// assigned role id.
							lsb.AppendLine("<select id='ddlshop" + HttpUtility.HtmlEncode(loRow["client_id"].ToString()) + "' onchange='rolechange(event,\"shop\",this.value)' class='chosen' style='width: 90%;' selectedrole='" + HttpUtility.HtmlEncode(lsSelectedRole) + "'>");


							// The first option has an empty value and the translated "deny" label,
							// and is what the browser shows when no role option is marked
							// selected.
							lsb.AppendLine("<option value=''>" + clsString.TranslateItem("deny","deliveries.patching",lsLanguage,ref loTranslate) + "</option>");

							foreach (DataRow loRow1 in loRoleTable.Select("sSuite='shop'"))
							{
								string lsSelected=" ";
								// Role ids are compared as strings, so the relation's id text must
								// match the role table's text exactly, including letter case.
								if (loRow1["role_id"].ToString()==lsSelectedRole)
								{
									lsSelected=" selected ";
								}


								lsb.AppendLine("<option " + lsSelected + " value='" + HttpUtility.HtmlEncode(loRow1["role_id"].ToString()) +"'>" + HttpUtility.HtmlEncode(loRow1["sRoleTitle"].ToString()) + "</option>");
							}
							lsb.AppendLine("</select>");
						}
						else
						{
							foreach (DataRow loRow1 in loRoleTable.Select("sSuite='shop'"))
							{
								if (loRow1["role_id"].ToString()==lsSelectedRole)
								{
									lsb.AppendLine(HttpUtility.HtmlEncode(loRow1["sRoleTitle"].ToString()));
								}
							}
						}
				lsb.AppendLine("</td>");
				lsb.AppendLine("<td style='width: 20%;' class='mobilehide'>");		
						// The deliveries column repeats the shop logic with deliveriesrole_id and
						// roles whose sSuite is deliveries.
						string lsSelectedRole2="";
	
						DataRow[] loRowClientRole2=loClientsRelation.Select("user_id='" + lsUserId + "' AND client_id='" + loRow["client_id"].ToString() + "'");
						if (loRowClientRole2.Length!=0)
						{
							lsSelectedRole2=loRowClientRole2[0]["deliveriesrole_id"].ToString();
						}

						DataRow[] loRowClientRole2AD=loClientsRelationAD.Select("user_id='" + lsUserId + "' AND client_id='" + loRow["client_id"].ToString() + "'");
						if (loRowClientRole2AD.Length!=0)
						{
							lsSelectedRole2=loRowClientRole2AD[0]["deliveriesrole_id"].ToString();
						}

						if (lbGlobalRole==true)
						{
							lsb.AppendLine("<select id='ddldeliveries" + HttpUtility.HtmlEncode(loRow["client_id"].ToString()) + "'  onchange='rolechange(event,\"deliveries\",this.value)'  class='chosen' style='width: 90%;'>");
							lsb.AppendLine("<option value=''>" + clsString.TranslateItem("deny","deliveries.patching",lsLanguage,ref loTranslate) + "</option>");
							foreach (DataRow loRow2 in loRoleTable.Select("sSuite='deliveries'"))
							{
								string lsSelected=" ";
								if (loRow2["role_id"].ToString()==lsSelectedRole2)
								{
									lsSelected=" selected ";
								}

								lsb.AppendLine("<option " + lsSelected + " value='" + HttpUtility.HtmlEncode(loRow2["role_id"].ToString()) +"'>" + HttpUtility.HtmlEncode(loRow2["sRoleTitle"].ToString()) + "</option>");
							}
							lsb.AppendLine("</select>");

						}
						else
						{
							foreach (DataRow loRow2 in loRoleTable.Select("sSuite='deliveries'"))
							{
								if (loRow2["role_id"].ToString()==lsSelectedRole2)
								{
									lsb.AppendLine(HttpUtility.HtmlEncode(loRow2["sRoleTitle"].ToString()));
								}
							}

						}
						lsb.AppendLine("</td>");
				lsb.AppendLine("<td style='width: 20%;' class='mobilehide'>");		
						// The third column reads tracesrole_id against roles of sSuite robot; its
						// select is ddlrobot plus the client id but reports the suite name
						// "fragments" to rolechange.
						string lsSelectedRole3="";
	
						DataRow[] loRowClientRole3=loClientsRelation.Select("user_id='" + lsUserId + "' AND client_id='" + loRow["client_id"].ToString() + "'");
						if (loRowClientRole3.Length!=0)
						{
							lsSelectedRole3=loRowClientRole3[0]["tracesrole_id"].ToString();
						}

						DataRow[] loRowClientRoleAD3=loClientsRelationAD.Select("user_id='" + lsUserId + "' AND client_id='" + loRow["client_id"].ToString() + "'");
						if (loRowClientRoleAD3.Length!=0)
						{
							lsSelectedRole3=loRowClientRoleAD3[0]["tracesrole_id"].ToString();
						}

						if (lbGlobalRole==true)
						{
							lsb.AppendLine("<select  id='ddlrobot" + HttpUtility.HtmlEncode(loRow["client_id"].ToString()) + "' onchange='rolechange(event,\"fragments\",this.value)' class='chosen' style='width: 90%;'>");
							lsb.AppendLine("<option value=''>" + clsString.TranslateItem("deny","deliveries.patching",lsLanguage,ref loTranslate) + "</option>");

							foreach (DataRow loRow3 in loRoleTable.Select("sSuite='robot'"))
							{
								string lsSelected=" ";
								if (loRow3["role_id"].ToString()==lsSelectedRole3)
								{
									lsSelected=" selected ";
								}

								lsb.AppendLine("<option " + lsSelected + " value='" + HttpUtility.HtmlEncode(loRow3["role_id"].ToString()) +"'>" + HttpUtility.HtmlEncode(loRow3["sRoleTitle"].ToString()) + "</option>");
							}
							lsb.AppendLine("</select>");

						}
						else
						{
							foreach (DataRow loRow3 in loRoleTable.Select("sSuite='robot'"))
							{
								if (loRow3["role_id"].ToString()==lsSelectedRole3)
								{
									lsb.AppendLine(HttpUtility.HtmlEncode(loRow3["sRoleTitle"].ToString()));
								}
							}
						}
						lsb.AppendLine("</td>");



					// shelper_image is used as the image URL and sname as the client label, both
					// HTML-encoded.
					lsb.AppendLine("<td style='width: 110px;' class='mobilehide'><div style='float: left; padding-left: 5px;'><img src='" + HttpUtility.HtmlEncode(loRow["shelper_image"].ToString()) + "' style='width: 100px; height: 45px;' /></div></td>");
					lsb.AppendLine("<td>" + lsRole + "<div style='float: left; padding-left: 5px;'>" + HttpUtility.HtmlEncode(loRow["sname"].ToString()) + "</div></td>");
				lsb.AppendLine("</tr>");

			}

			lsb.AppendLine("</table>");
			lsb.AppendLine("x");
			return lsb.ToString();

		}
		/// <summary>
		/// Returns the users assigned to one client with their four role titles resolved, a display
		/// name, a lock status and an edit link, sorted by username. The "windows" authentication
		/// mode reads cus_ClientsRelationAD; any other value reads cus_ClientsRelation and matches
		/// users against the ASP.NET membership tables. Errors inside the main block are only
		/// logged, so the caller may get an empty table or a partly built one.
		/// </summary>
		public static DataTable clientGetDataUsers(
			string lsClientId,
			string lsAuthenticationMode,
			string lsRole,
			string lsConnectionString,
			string lsLanguage,
			string lsApplicationPath,
			string lsMapPath)
		{

			writeToLogFile("clientGetDataUsers", ClueLogLevel._2_INFO);

                    	DataTable loDataTableMenu=new DataTable();
                    	DataTable loTranslate=new DataTable();
			// Only the translation table from menu.xml is used here, for fallback role titles; a
			// missing file leaves it empty.
			if (System.IO.File.Exists(lsMapPath+"\\content\\menu.xml"))
			{
				try
				{
					var loDataSet1 = new DataSet();
					loDataSet1.ReadXml(lsMapPath+ "\\content\\menu.xml");
					loDataTableMenu=loDataSet1.Tables[0].Copy();
					loTranslate=loDataSet1.Tables[1].Copy();
				}
				catch
				{
				}
			}



			clsDB ltDB= new clsDB("");
			ltDB.ConnectionString= lsConnectionString;
			ltDB.TimeOut = 1800;
			ltDB.Connected=true;
			// Switches the session to READ UNCOMMITTED so the following reads do not wait on locks
			// held by other transactions and may see uncommitted rows; the level is set back to
			// READ COMMITTED before disconnecting.
			ltDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			DataTable loDataTable1=new DataTable();
			DataTable loSortedDataTable=new DataTable();

			// All membership users are loaded once, before the branch, and scanned for each
			// relation row below.
			DataTable loDataTablex=ltDB.GetDataTable("select * from aspnet_Users join aspnet_membership on aspnet_users.userid=aspnet_membership.userid ",true);

			try
			{
				if (lsAuthenticationMode!="windows")
				{
					
					string lsSQL="";
					// The four correlated subqueries pick one role title each for role_id,
					// deliveriesrole_id, tracesrole_id and shoprole_id; a role id with no
					// ele_CodeRole row yields NULL. An empty sLogin column is added to every row.
					lsSQL+="SELECT *, '' [sLogin], " 
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelation].[role_id]=[ele_CodeRole].[role_id]) [sFragmentsRoleTitle], "
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelation].[deliveriesrole_id]=[ele_CodeRole].[role_id]) [sDeliveriesRoleTitle], "
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelation].[tracesrole_id]=[ele_CodeRole].[role_id]) [sTracesRoleTitle], "
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelation].[shoprole_id]=[ele_CodeRole].[role_id]) [sShopRoleTitle] "
					+"FROM [cus_ClientsRelation] ";
					// The client id is quoted with single quotes doubled, and a null id is treated
					// as an empty string.
					lsSQL=lsSQL + "WHERE [client_id]='" + (lsClientId ?? "").Replace("'","''") + "'";
					loDataTable1=ltDB.GetDataTable(lsSQL,true);
					// These helper columns are added after the query with no type given, so they
					// hold strings and start as DBNull for every row.
					loDataTable1.Columns.Add("shelper_image");
					loDataTable1.Columns.Add("username");
					loDataTable1.Columns.Add("shelper_target");
					loDataTable1.Columns.Add("shelper_imagedelete");

                                        loDataTable1.Columns.Add("shelper_status");

                                        loDataTable1.Columns.Add("shelper_fragmentsroletitle");
                                        loDataTable1.Columns.Add("shelper_deliveriesroletitle");
                                        loDataTable1.Columns.Add("shelper_tracesroletitle");
                                        loDataTable1.Columns.Add("shelper_shoproletitle");

					foreach (DataRow loRow in loDataTable1.Rows)
					{
                                                // The indexer matches sFragmentsRoleTitle
                                                // case-insensitively; a NULL title reads as ""
                                                // through ToString, so unmatched role ids get the
                                                // translated fallback text instead.
                                                loRow["shelper_fragmentsroletitle"]=loRow["sfragmentsroletitle"].ToString();
						if (loRow["sFragmentsRoleTitle"].ToString()=="")
						{
								loRow["shelper_fragmentsroletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

                                                loRow["shelper_deliveriesroletitle"]=loRow["sdeliveriesroletitle"].ToString();
						if (loRow["sDeliveriesRoleTitle"].ToString()=="")
						{
								loRow["shelper_deliveriesroletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

                                                loRow["shelper_tracesroletitle"]=loRow["stracesroletitle"].ToString();
						if (loRow["sTracesRoleTitle"].ToString()=="")
						{
								loRow["shelper_tracesroletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

                                                loRow["shelper_shoproletitle"]=loRow["sshoproletitle"].ToString();
						if (loRow["sshopRoleTitle"].ToString()=="")
						{
								loRow["shelper_shoproletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

						// Username defaults to a localized "unknown" and is replaced only when a
						// membership user has the same id.
						if (lsLanguage=="german")
						{
							loRow["username"]="(unbekannt)";
						}
						else
						{
							loRow["username"]="(unknown)";
						}
						// Every membership row is checked for every relation row; ids are compared
						// case-insensitively as text, and if several match, the last one's values
						// remain.
						foreach (DataRow loRowx in loDataTablex.Rows)
						{
							
							string lslowercaserowidshort=loRowx["userid"].ToString();
							if (lslowercaserowidshort.ToLower()==loRow["user_id"].ToString().ToLower())
							{
                                                            	String strlock=loRowx["islockedout"].ToString();
                                                            	Boolean blResult = true;
                                                            	// The lock flag is compared as text with
                                                            	// true.ToString(), which is "True"; any other text,
                                                            	// including an empty value, leaves the status blank.
                                                            	if(strlock == blResult.ToString())
                                                            	{ //row is locked
		                                                       loRow["shelper_status"]="(locked)";
                                                            	}
                                                            	else
                                                            	{ 
		                                                      loRow["shelper_status"]="";
                                                            	}
								loRow["username"]=loRowx["username"].ToString();
								// The edit link and trash icon path are built from
								// lsApplicationPath and the membership user id only for matched
								// users; unmatched rows keep DBNull in these columns.
								loRow["shelper_target"]="<a href=\"" + lsApplicationPath + "/Shared/Settings/UserAccount?user_id=" + lslowercaserowidshort + "\"><img src=\"" + lsApplicationPath + "/Content/images/icon_edit_16px.png\" border=\"0\"></a>";
								loRow["shelper_imagedelete"]=lsApplicationPath + "/Content/images/trash.svg";
							}
							
						}
					}
                                       		// A second pass copies the superuser title from the
                                       		// fragments role to the other three suites, then
                                       		// AcceptChanges marks that row Unchanged.
                                       		foreach (DataRow loRow in loDataTable1.Rows)
                                            		{
                                            			if (loRow["shelper_fragmentsroletitle"].ToString()=="superuser")
                                            			{
                                                			loRow["shelper_deliveriesroletitle"]="superuser";
                                                    			loRow["shelper_tracesroletitle"]="superuser";
                                                    			loRow["shelper_shoproletitle"]="superuser";
                                                    			loRow.AcceptChanges();
                                            			}
                                            		}

						// Clone copies only the schema; Select with an empty filter and "username
						// ASC" returns every row in username order, and each value is copied
						// column by column into a new row of the clone.
						loSortedDataTable=loDataTable1.Clone();

						foreach (DataRow foundRow in loDataTable1.Select("","username ASC"))
						{
							DataRow loNewRow=loSortedDataTable.NewRow();
							foreach (DataColumn loColumn in loDataTable1.Columns)
							{
								loNewRow[loColumn.ColumnName] =  foundRow[loColumn.ColumnName];
							}
							bool lbAdd=true;
							// Rows whose deliveries title is superuser, including those set by the
							// pass above, are kept only when lsRole is "9"; for example with
							// lsRole "2" a superuser row is left out of the result.
							if (loNewRow["shelper_deliveriesroletitle"].ToString()=="superuser")
							{
								lbAdd=false;
								if (lsRole=="9")
								{
									lbAdd=true;
								}
							}
							if (lbAdd==true)
							{
								loSortedDataTable.Rows.Add(loNewRow);
							}
						}
					// The count logged is taken after the superuser filter.
					writeToLogFile("returning losortedtable " + loSortedDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
				}
				else
				{
					// Here sLogin is read from cus_ClientsRelationAD itself; the login-based edit
					// link below needs it.
					string lsSQL="";
					lsSQL+="SELECT *, " 
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelationAD].[role_id]=[ele_CodeRole].[role_id]) [sFragmentsRoleTitle], "
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelationAD].[deliveriesrole_id]=[ele_CodeRole].[role_id]) [sDeliveriesRoleTitle], "
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelationAD].[tracesrole_id]=[ele_CodeRole].[role_id]) [sTracesRoleTitle], "
					+"(SELECT TOP(1) [sRoleTitle] FROM [ele_CodeRole] WHERE [cus_ClientsRelationAD].[shoprole_id]=[ele_CodeRole].[role_id]) [sShopRoleTitle] "
					+"FROM [cus_ClientsRelationAD] ";
					lsSQL=lsSQL + "WHERE [client_id]='" + (lsClientId ?? "").Replace("'","''") + "'";
					loDataTable1=ltDB.GetDataTable(lsSQL,true);
					loDataTable1.Columns.Add("shelper_image");
					loDataTable1.Columns.Add("username");
					loDataTable1.Columns.Add("shelper_target");
					loDataTable1.Columns.Add("shelper_imagedelete");
                                        loDataTable1.Columns.Add("shelper_fragmentsroletitle");
                                        loDataTable1.Columns.Add("shelper_deliveriesroletitle");
                                        loDataTable1.Columns.Add("shelper_tracesroletitle");
                                        loDataTable1.Columns.Add("shelper_shoproletitle");
                                        loDataTable1.Columns.Add("shelper_status");
					// Rows here are not matched against membership users: status is always empty
					// and display data comes from the relation row.
					foreach (DataRow loRow in loDataTable1.Rows)
					{
						loRow["shelper_status"]="";
						// iLoginType "0" gives a person icon and a link keyed on user_id; any
						// other value gets a transparent icon and a link keyed on sLogin. Both ids
						// are URL-encoded and then HTML-encoded because they sit inside an href
						// attribute.
						if (loRow["iLoginType"].ToString()=="0")
						{
							loRow["shelper_image"]="<img src=\"" + lsApplicationPath + "/Content/images/person_blue_16.png\" border=\"0\" />";

							loRow["shelper_target"]="<a href=\"" + lsApplicationPath +  "/Shared/Settings/UserAccount?user_id=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(loRow["user_id"].ToString())) + "\"><img src=\"" + lsApplicationPath + "/Content/images/icon_edit_16px.png\" border=\"0\" /></a>";
						}
						else
						{
							loRow["shelper_image"]="<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" border=\"0\" />";

							loRow["shelper_target"]="<a href=\"" + lsApplicationPath +  "/Shared/Settings/UserAccount?login=" + HttpUtility.HtmlEncode(HttpUtility.UrlEncode(loRow["sLogin"].ToString())) + "\"><img src=\"" + lsApplicationPath + "/Content/images/icon_edit_16px.png\" border=\"0\" /></a>";
						}



                                                loRow["shelper_fragmentsroletitle"]=loRow["sfragmentsroletitle"].ToString();
						if (loRow["sFragmentsRoleTitle"].ToString()=="")
						{
								loRow["shelper_fragmentsroletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

                                                loRow["shelper_deliveriesroletitle"]=loRow["sdeliveriesroletitle"].ToString();
						if (loRow["sDeliveriesRoleTitle"].ToString()=="")
						{
								loRow["shelper_deliveriesroletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

                                                loRow["shelper_tracesroletitle"]=loRow["stracesroletitle"].ToString();
						if (loRow["sTracesRoleTitle"].ToString()=="")
						{
								loRow["shelper_tracesroletitle"]=clsString.TranslateItem("backuptypeitem1","deliveries.backup",lsLanguage,ref loTranslate);

						}

                                                loRow["shelper_shoproletitle"]=loRow["sshoproletitle"].ToString();
						// The shop title fallback here is a fixed "(gesperrt)" or "(deny)" rather
						// than the translated text used for the other three suites.
						if (loRow["sshopRoleTitle"].ToString()=="")
						{
                                                        if (lsLanguage=="german")
                                                        	{
                                                                	loRow["shelper_shoproletitle"]="(gesperrt)";
                                                        	}
                                                        	else
                                                        	{
                                                                	loRow["shelper_shoproletitle"]="(deny)";
                                                        	}

						}

						// The try keeps the loop running if sLogin cannot be read, leaving
						// username unset for that row.
						try
						{
							loRow["username"]=loRow["sLogin"].ToString();
						}
						catch
						{
						}
					}

					foreach (DataRow loRow in loDataTable1.Rows)
                                            {
                                              if (loRow["shelper_fragmentsroletitle"].ToString()=="superuser")
                                              {
                                                loRow["shelper_deliveriesroletitle"]="superuser";
                                                loRow["shelper_tracesroletitle"]="superuser";
                                                loRow["shelper_shoproletitle"]="superuser";
                                                loRow.AcceptChanges();
                                              }
                                            }


					// Unlike the other branch, every row is copied into the sorted result with no
					// superuser filter.
					loSortedDataTable=loDataTable1.Clone();
					foreach (DataRow foundRow in loDataTable1.Select("","username ASC"))
					{
						DataRow loNewRow=loSortedDataTable.NewRow();
						foreach (DataColumn loColumn in loDataTable1.Columns)
						{
							loNewRow[loColumn.ColumnName] =  foundRow[loColumn.ColumnName];
						}
						loSortedDataTable.Rows.Add(loNewRow);
					}
				}
			}
			catch(Exception exttttt)
			{
				// Failures are only logged at info level with the exception message; execution
				// continues to the isolation reset and the return.
				writeToLogFile("ex" + exttttt.Message, ClueLogLevel._2_INFO);
			}

			ltDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");


			ltDB.Connected=false;
			ltDB=null;
			return loSortedDataTable;
		}
		/// <summary>
		/// Lists a client's users from cus_ClientsRelation with display name, lock status, edit
		/// link and trash icon path, sorted by username, without looking up role titles.
		/// </summary>
		public static DataTable clientGetDataUsersAuth(
			string lsClientId,
			string lsUserId,
			string lsConnectionString,
			string lsLanguage,
			string lsApplicationPath,
			string lsMapPath)
		{

			writeToLogFile("clientGetDataUsers", ClueLogLevel._2_INFO);
                    	DataTable loDataTableMenu=new DataTable();
                    	DataTable loTranslate=new DataTable();
			if (System.IO.File.Exists(lsMapPath+"\\content\\menu.xml"))
			{
				try
				{
					var loDataSet1 = new DataSet();
					loDataSet1.ReadXml(lsMapPath+ "\\content\\menu.xml");
					loDataTableMenu=loDataSet1.Tables[0].Copy();
					loTranslate=loDataSet1.Tables[1].Copy();
				}
				catch
				{
				}
			}

			var loDataSet = new DataSet();
			if (System.IO.File.Exists(lsMapPath+"\\content\\permission.xml"))
			{
				try
				{
					loDataSet.ReadXml(lsMapPath+ "\\content\\permission.xml");
				}
				catch
				{
				}
			}

			DataTable loDataTable1=new DataTable();
			DataTable loSortedDataTable=new DataTable();

			writeToLogFile("clientgetdatausersauth ", ClueLogLevel._2_INFO);
                	clsDB ltDB= new clsDB("");
                	ltDB.ConnectionString= lsConnectionString;
                	ltDB.TimeOut = 1800;
                	ltDB.Connected=true;
                	// Dirty reads are enabled for the two queries below and reset to READ
                	// COMMITTED after the try block.
                	ltDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

			DataTable loDataTablex=ltDB.GetDataTable("select * from aspnet_Users join aspnet_membership on aspnet_users.userid=aspnet_membership.userid ",true);

			try
			{
				string lsSQL="";
					lsSQL+="SELECT *, '' [sLogin] " 
					+"FROM [cus_ClientsRelation] ";
					// The client id is quoted with single quotes doubled, and a null id becomes an
					// empty string.
					lsSQL=lsSQL + "WHERE [client_id]='" + (lsClientId ?? "").Replace("'","''") + "'";
				loDataTable1=ltDB.GetDataTable(lsSQL,true);
				loDataTable1.Columns.Add("shelper_image");
				loDataTable1.Columns.Add("username");
				loDataTable1.Columns.Add("shelper_target");
				loDataTable1.Columns.Add("shelper_imagedelete");
                                loDataTable1.Columns.Add("shelper_status");
                                loDataTable1.Columns.Add("shelper_fragmentsroletitle");
                                loDataTable1.Columns.Add("shelper_deliveriesroletitle");
                                loDataTable1.Columns.Add("shelper_tracesroletitle");
                                loDataTable1.Columns.Add("shelper_shoproletitle");
				// Each relation row gets a localized unknown name, then the membership scan fills
				// name, lock status, edit link and trash path for the matching user, comparing ids
				// case-insensitively.
				foreach (DataRow loRow in loDataTable1.Rows)
				{

                                    
						if (lsLanguage=="german")
						{
							loRow["username"]="(unbekannt)";
						}
						else
						{
							loRow["username"]="(unknown)";
						}
						foreach (DataRow loRowx in loDataTablex.Rows)
						{
							
							string lslowercaserowidshort=loRowx["userid"].ToString();
							if (lslowercaserowidshort.ToLower()==loRow["user_id"].ToString().ToLower())
							{
                                                            	String strlock=loRowx["islockedout"].ToString();
                                                            	Boolean blResult = true;
                                                            	if(strlock == blResult.ToString())
                                                            	{ //row is locked
		                                                       loRow["shelper_status"]="(locked)";
                                                            	}
                                                            	else
                                                            	{ 
		                                                      loRow["shelper_status"]="";
                                                            	}
								loRow["username"]=loRowx["username"].ToString();
								loRow["shelper_target"]="<a href=\"" + lsApplicationPath + "/Shared/Settings/UserAccount?user_id=" + lslowercaserowidshort + "\"><img src=\"" + lsApplicationPath + "/Content/images/icon_edit_16px.png\" border=\"0\"></a>"; 
								loRow["shelper_imagedelete"]=lsApplicationPath + "/Content/images/trash.svg";
							}
							
						}
						
				}

						// The first sorted copy keeps every row, because lbAdd ends true whether
						// or not the deliveries title is superuser; its count is what the log line
						// reports.
						loSortedDataTable=loDataTable1.Clone();

						foreach (DataRow foundRow in loDataTable1.Select("","username ASC"))
						{
							DataRow loNewRow=loSortedDataTable.NewRow();
							foreach (DataColumn loColumn in loDataTable1.Columns)
							{
								loNewRow[loColumn.ColumnName] =  foundRow[loColumn.ColumnName];
							}
							bool lbAdd=true;
							if (loNewRow["shelper_deliveriesroletitle"].ToString()=="superuser")
							{
								lbAdd=false;
								lbAdd=true;
							}
							if (lbAdd==true)
							{
								loSortedDataTable.Rows.Add(loNewRow);
							}
						}
					writeToLogFile("returning losortedtable " + loSortedDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
						// The result is rebuilt from scratch as a plain username-ordered copy of
						// all rows, and this second copy is what the method returns.
						loSortedDataTable=loDataTable1.Clone();

						foreach (DataRow foundRow in loDataTable1.Select("","username ASC"))
						{
							DataRow loNewRow=loSortedDataTable.NewRow();
							foreach (DataColumn loColumn in loDataTable1.Columns)
							{
								loNewRow[loColumn.ColumnName] =  foundRow[loColumn.ColumnName];
							}
							loSortedDataTable.Rows.Add(loNewRow);
						}
			}
			catch(Exception exttttt)
			{
				writeToLogFile("ex" + exttttt.Message, ClueLogLevel._2_INFO);
			}

			ltDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");


			ltDB.Connected=false;
			ltDB=null;
			// On failure the returned table may have no columns or be only partly filled.
			return loSortedDataTable;
		}
	}
}

/*
 * Builds peer-to-peer delivery and staging reports for one or more clients from a SQL database
 * reached through clsDB. reportP2PGetDataPicture takes the recently pinged computers, groups them
 * by address prefix, gives each a status and colour, and lays them out on a grid of 8-unit cells.
 * It returns a DataSet whose "computer" and "legends" tables reportP2PGetPictureAsBinary turns
 * into a PNG. reportP2PGetDataTransportList and reportStagingGetDataHistory each produce a table
 * that the matching HTML method renders. The methods that take several clients split the id string
 * on ';' and merge the rows of every client into one table, whose columns come from the first
 * client.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.CSharp;
using System.Windows.Forms;
using Ionic.Zip;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using Microsoft.Win32;
using System.Web.Configuration;
using System.Web.Mail;
using System.Drawing.Text;
using System.Web.UI;
using System.Security.Policy;
using System.Web.Hosting;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Security.Cryptography.Xml;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using TracesAndDeliveries;


namespace elements
{
    public partial class clsWebElements
    {

        // P2P ////////////////////////////

        public static System.Data.DataSet reportP2PGetDataPicture(string lsMultiClientId, string lsConnectionString)
        {
            // One connection is opened here and reused for every client in the loop. The session
            // temp table created below is only visible on this connection.
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            writeToLogFile("p2pgetdatapicture start", WelraNex.ClueLogLevel._2_INFO);

            // These tables start with no columns. They get their schema by cloning the first
            // client's layout and legend tables, then collect the rows of every client.
            System.Data.DataTable loListDataTable = new System.Data.DataTable();
            System.Data.DataTable loClientDataTable = new System.Data.DataTable();

            // Each ';'-separated segment is handled on its own. An empty segment, such as one from
            // a trailing ';', still runs every query. It finds no computers but still adds one
            // legend row with text " (0)".
            foreach (String lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                // Doubling single quotes lets the id sit inside the quoted SQL literals of every
                // query below.
                string lsSafeClientId = lsClientId.Replace("'", "''");

                // The '#' prefix makes a SQL Server session temp table. The dash-free GUID keeps
                // the name unique for each client pass.
                var tempTableName = "#tmp" + Guid.NewGuid().ToString().Replace("-", "");
                // Computerid is the primary key, so each computer appears at most once. Address
                // holds the shortened address used for grouping.
                var lsSQL = "CREATE TABLE " + "[" + tempTableName + "] " +
                       "([Computerid] [uniqueidentifier] NOT NULL PRIMARY KEY, [Address] VARCHAR(255) ) ";
                loDB.ExecuteCommand(lsSQL);

                // The default is 90 days unless cus_General holds a 'hostdeaddays' value for the
                // client. If several rows match, the last one read wins. The value must parse as
                // an integer for Convert.ToInt32 below.
                var lsDeadDays = "90";
                foreach (System.Data.DataRow loDR in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsSafeClientId + "' AND [sName]='hostdeaddays'").Rows)
                {
                    lsDeadDays = loDR["sValue"].ToString();
                }

                writeToLogFile("hostdeaddays is " + lsDeadDays, WelraNex.ClueLogLevel._2_INFO);
                
                lsSQL = "INSERT INTO [" + tempTableName + "] " +

                            "select trc_Computer.Id [ComputerId], " +
                            "(select top(1) " +
                            "SUBSTRING(pe_NetworkInterfaceIpAddress.Address,0,12) from pe_NetworkInterfaceIpAddress join pe_NetworkInterface " +
                            "on pe_NetworkInterface.Id=pe_NetworkInterfaceIpAddress.NetworkInterfaceId where pe_NetworkInterface.ComputerId=trc_Computer.Id and pe_NetworkInterfaceIpAddress.IsV6='false' and pe_NetworkInterface.OperationalStatus='Up' and pe_NetworkInterface.Type='ethernet'" +
                            ") [Address] " + // to cut octect 4 from the output

                            "from trc_Computer " +
                            "WHERE [trc_computer].[ClientId]='" + lsSafeClientId + "'" +
                            " and " +
                            " trc_computer.lastpingdate>'" + DateTime.Now.AddDays(-Convert.ToInt32(lsDeadDays)).ToString("yyyy-MM-ddTHH:mm:ss") + "' " +
                            "";


                loDB.ExecuteCommand(lsSQL);

                writeToLogFile("temptable " + lsSQL, WelraNex.ClueLogLevel._2_INFO);
                // Runs an extra query only to log the row count.
                writeToLogFile("temptable has " + loDB.GetDataTable("Select * from [" + tempTableName + "]").Rows.Count, WelraNex.ClueLogLevel._2_INFO);

                // The index on Address supports the GROUP BY queries on the temp table below.
                lsSQL = "CREATE NONCLUSTERED INDEX IX_Address ON [" + tempTableName + "] " +
                    "( " +
                    "Address " +
                    ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                loDB.ExecuteCommand(lsSQL);


                // Computers with no matching interface get NULL Address. Turning it into '' lets
                // them group together and be matched later by DataTable.Select("address=''"),
                // which a NULL would not match.
                loDB.ExecuteCommand("UPDATE [" + tempTableName + "] SET [address]='' WHERE [address] IS NULL");

                // Package-part rows finished in the last 3000 seconds (50 minutes), taken for all
                // clients. They mark each computer's download source below. Rows with NULL
                // FinishedDate give a NULL DATEDIFF and drop out.
                System.Data.DataTable loDownloadSourceDataTable = loDB.GetDataTable("select *, DATEDIFF(second,FinishedDate,GETDATE()) from pe_ComputerPackagePart where DATEDIFF(second,FinishedDate,GETDATE())<3000");

                // The join with the temp table limits the result to the recently pinged computers.
                // ClassGuid holds the fixed GUID when a raw driver of that class exists for the
                // computer, and NULL otherwise. The picture uses it to choose a filled or an
                // outlined square.
                lsSQL = "";
                lsSQL += "SELECT ";
                lsSQL += "*, ";
                lsSQL += "(SELECT TOP(1) [ClassGuid] FROM [trc_rawDriver] WHERE [trc_RawDriver].[ComputerId]=[trc_Computer].[Id] AND [ClassGuid]='{72631e54-78a4-11d0-bcf7-00aa00b7b32a}') [ClassGuid], ";
                lsSQL += "[PCManufacturer] ";
                lsSQL += "FROM [trc_Computer] JOIN [" + tempTableName + "] ON [" + tempTableName + "].[ComputerId]=[trc_Computer].[Id] WHERE [clientid]='" + lsSafeClientId + "'";
                System.Data.DataTable loPicDataTable = loDB.GetDataTable(lsSQL);

                System.Data.DataTable loRangesDataTable;

                writeToLogFile("range p2p: " + loDB.GetDataTable("SELECT [Address], COUNT([Address]) [Count], CONVERT(nchar(38),NEWID()) [Order] FROM [" + tempTableName + "] GROUP BY [Address] HAVING COUNT([Address])>1").Rows.Count, WelraNex.ClueLogLevel._2_INFO);


                // A range is an address shared by more than one computer. Computers whose address
                // is unique to them are in no range and so are never placed. Order is a random
                // NEWID string, so sorting by it shuffles the block order on each call.
                loRangesDataTable = loDB.GetDataTable("SELECT [Address], COUNT([Address]) [Count], CONVERT(nchar(38),NEWID()) [Order] FROM [" + tempTableName + "] GROUP BY [Address] HAVING COUNT([Address])>1");

                // When no address is shared, a single range with Address '' is added. Then only
                // computers without an address get placed, while Count holds the total computer
                // count.
                if (loRangesDataTable.Rows.Count==0)
                {
                    DataRow loRow = loRangesDataTable.NewRow();

                    loRow["Address"]="";
                    loRow["Count"] = loPicDataTable.Rows.Count;
                    loRow["Order"] = "";
                    loRangesDataTable.Rows.Add (loRow);
                }

                writeToLogFile("ranges: " + loRangesDataTable.Rows.Count, WelraNex.ClueLogLevel._2_INFO);

                // Labels are the client's cus_General rows whose sName starts with 'p2p'. Sites
                // come from pe_Building. Both feed the legend renaming loop below.
                System.Data.DataTable loLabelsDataTable = loDB.GetDataTable("SELECT * FROM cus_General where client_id='"+ lsSafeClientId + "' and sName like 'p2p%'");
                System.Data.DataTable loSitesDataTable = loDB.GetDataTable("SELECT * FROM pe_Building where client_id='" + lsSafeClientId + "'");

                // The temp table is dropped once every query that needs it has run. Everything
                // after this works on in-memory tables.
                loDB.ExecuteCommand("DROP TABLE [" + tempTableName + "]");

                writeToLogFile("p2pgetdatapicture has " + loPicDataTable.Rows.Count, WelraNex.ClueLogLevel._2_INFO);

                // A new time-seeded Random for each client, so positions differ from call to call.
                Random loRandom = new Random();


                // Flags are kept as the strings "true"/"false". The layout loop compares against
                // these exact strings.
                loPicDataTable.Columns.Add("online", typeof(string));
                loPicDataTable.Columns.Add("clouddownload", typeof(string));
                loPicDataTable.Columns.Add("p2pdownload", typeof(string));


                foreach (System.Data.DataRow loComputerDR in loPicDataTable.Rows)
                {
                    loComputerDR["online"] = "false";
                    loComputerDR["clouddownload"] = "false";
                    loComputerDR["p2pdownload"] = "false";

                    // A computer counts as online only if its last ping was within the past hour.
                    // Download flags are only looked at for online computers.
                    if (loComputerDR["lastpingdate"].ToString()!="")
                    {
                        DateTime ldDateTime = (DateTime)loComputerDR["lastpingdate"];

                        if (ldDateTime.AddHours(1) > DateTime.Now)
                        {
                            loComputerDR["online"] = "true";

                            // Only the first matching download row is checked. An empty
                            // othercomputerid means the part came from the cloud; any other value
                            // means it came from a peer.
                            System.Data.DataRow[] loComputerRows = loDownloadSourceDataTable.Select("computerid='" + loComputerDR["Id"].ToString() + "'");
                            if (loComputerRows.Length > 0)
                            {
                                if (loComputerRows[0]["othercomputerid"].ToString() == "")
                                {
                                    loComputerDR["clouddownload"] = "true";
                                }
                                else
                                {
                                    loComputerDR["p2pdownload"] = "true";
                                }
                            }

                            // serving other computers
                            if (loDownloadSourceDataTable.Select("othercomputerid='" + loComputerDR["Id"].ToString() + "'").Length > 0)
                            {
                                loComputerDR["p2pdownload"] = "true";
                            }
                        }
                    }

                }

                // One row per placed computer, with grid coordinates in 8-unit steps. The colour
                // is stored as a Color object, and reportP2PGetPictureAsBinary casts it back.
                System.Data.DataTable loComputerLocationDataTable = new System.Data.DataTable();

                loComputerLocationDataTable.Columns.Add("id", typeof(string));
                loComputerLocationDataTable.Columns.Add("name", typeof(string));
                loComputerLocationDataTable.Columns.Add("classguid", typeof(string));
                loComputerLocationDataTable.Columns.Add("color", typeof(System.Drawing.Color));
                loComputerLocationDataTable.Columns.Add("status", typeof(string));
                loComputerLocationDataTable.Columns.Add("x", typeof(int));
                loComputerLocationDataTable.Columns.Add("y", typeof(int));

                // One row per range, carrying the label position above the range's block and its
                // computer count.
                System.Data.DataTable loLegendDataTable = new System.Data.DataTable();

                loLegendDataTable.Columns.Add("id", typeof(string));
                loLegendDataTable.Columns.Add("x", typeof(int));
                loLegendDataTable.Columns.Add("y", typeof(int));
                loLegendDataTable.Columns.Add("text", typeof(string));
                loLegendDataTable.Columns.Add("address", typeof(string));
                loLegendDataTable.Columns.Add("count", typeof(int));

                int liLegendRow = 0;
                int liLegendPage = 0;

                // Next(12,14) returns 12 or 13, so the first block starts at x 96 or 104.
                // Next(10,12) gives y 80 or 88.
                int liStartX = loRandom.Next(12, 14) * 8;
                int liStartY = loRandom.Next(10, 12) * 8;


                foreach (System.Data.DataRow loRangesDR in loRangesDataTable.Select("", "[ORDER] ASC"))
                {

                    int liX = liStartX;
                    int liY = liStartY;

                    // Computers of one range fill rows of roughly the square root of their count,
                    // so each range forms a near-square block.
                    foreach (System.Data.DataRow loComputerDR in loPicDataTable.Select("address='"+loRangesDR["address"].ToString()+"'"))
                    {
                        // Later checks override earlier ones, giving the precedence p2pdownload,
                        // then clouddownload, then online, then offline.
                        string lsStatus = "offline";
                        System.Drawing.Color loAddressColor = System.Drawing.Color.FromArgb(64, 64, 64); // offline color

                        if (loComputerDR["online"].ToString() == "true")
                        {
                            loAddressColor = System.Drawing.Color.Green; // online
                            lsStatus = "online";
                        }
                        if (loComputerDR["clouddownload"].ToString() == "true")
                        {
                            loAddressColor = System.Drawing.Color.LightGreen; // download from cloud
                            lsStatus = "clouddownload";
                        }
                        if (loComputerDR["p2pdownload"].ToString() == "true")
                        {
                            loAddressColor = System.Drawing.Color.LightBlue; // online peer to peer
                            lsStatus = "p2pdownload";
                        }

                        System.Data.DataRow loDataRow = loComputerLocationDataTable.NewRow();

                        loDataRow["id"] = loComputerDR["id"].ToString();
                        loDataRow["name"] = loComputerDR["name"].ToString();
                        loDataRow["classguid"] = loComputerDR["classguid"].ToString();
                        loDataRow["color"] = loAddressColor;
                        loDataRow["status"] = lsStatus;
                        loDataRow["x"] = liX;
                        loDataRow["y"] = liY;

                        loComputerLocationDataTable.Rows.Add(loDataRow);

                        // The wrap limit is start + round(sqrt(n))*8 plus a jitter of -8, 0 or +8,
                        // drawn anew on every check. With n=9 and zero jitter, computers go to
                        // start, +8, +16 and +24. After the fourth, x is +32, which is over +24,
                        // so x resets to start (with its own jitter) and y moves down one cell.
                        liX = liX + 8;
                        if (liX > liStartX + Convert.ToInt32( Math.Sqrt(loPicDataTable.Select("address='" + loRangesDR["address"].ToString() + "'").Length)*8) + loRandom.Next(-1, 2) * 8)
                        {
                            liX = liStartX + loRandom.Next(-1, 2) * 8;
                            liY = liY + 8;
                        }
                    }

                    // Shifts each column of the block up or down by -8, 0 or +8. The Select
                    // matches x over the whole layout table, so computers of earlier ranges of
                    // this client at the same x are shifted too.
                    for (int i = liStartX; i < Convert.ToInt32(Math.Sqrt(loPicDataTable.Select("address='" + loRangesDR["address"].ToString() + "'").Length) * 8) + liStartX; i = i + 8)
                    {
                        int liScew = loRandom.Next(-1, 2) * 8;

                        foreach (DataRow loComputerRow in loComputerLocationDataTable.Select("x=" + (i).ToString() + ""))
                        {
                            loComputerRow["y"] = (int)loComputerRow["y"] + liScew;
                        }
                    }


                    // The label sits 20 units above the block's starting corner.
                    System.Data.DataRow loLegendRow = loLegendDataTable.NewRow();

                    loLegendRow["id"] = Guid.NewGuid().ToString();
                    loLegendRow["x"] = liStartX;
                    loLegendRow["y"] = liStartY - 20;
                    // The default text is "address (count)", for example "192.168.100 (9)". The
                    // label loop below may replace it.
                    loLegendRow["text"] = loRangesDR["address"].ToString() + " (" + loPicDataTable.Select("address='" + loRangesDR["address"].ToString() + "'").Length + ")";
                    loLegendRow["address"] = loRangesDR["address"].ToString();
                    loLegendRow["count"] = loPicDataTable.Select("address='" + loRangesDR["address"].ToString() + "'").Length;

                    loLegendDataTable.Rows.Add(loLegendRow);

                    liLegendRow++;

                    // The next block moves right by round(sqrt(n))*8 + 32 + 24..72 (Next(3,10)
                    // gives 3–9, times 8). For n=9 that is 24 + 32 + 24..72, so 80 to 128 units.
                    liStartX = liStartX + Convert.ToInt32(Math.Sqrt(loPicDataTable.Select("address='" + loRangesDR["address"].ToString() + "'").Length)) * 8 + 32 + loRandom.Next(3, 10) * 8;

                    // Past x 860 the layout restarts at x 40–72 and moves to the next horizontal
                    // band.
                    if (liStartX >860)
                    {
                        liStartX = loRandom.Next(5, 10) * 8;
                        liLegendPage++;
                    }
                    // Every block gets a fresh y inside its band: cells 3–8 plus 18 per band. For
                    // example, band 0 gives y 24–64 and band 1 gives y 168–208.
                    liStartY = loRandom.Next(3 + liLegendPage*18, 9 + liLegendPage * 18) * 8;



                }

                // add names for gateways, buildings and sites

                foreach (DataRow loCollectorRow in loLegendDataTable.Rows)
                {

                    // A 'p2pgateway<station>' label whose value contains the range address,
                    // ignoring case, renames the legend to the station. A matching
                    // 'p2pbuilding<station>' row then renames it to its value. A pe_Building row
                    // whose building_id equals that value renames it to its description. Each
                    // later match overrides the earlier text, and the "(count)" suffix is kept. A
                    // legend with address '' matches every gateway label, because any string
                    // contains "".
                    foreach (DataRow loLabelRow in loLabelsDataTable.Rows)
                    {
                        if (loLabelRow["sname"].ToString().StartsWith("p2pgateway") && loLabelRow["svalue"].ToString().ToLower().Contains(loCollectorRow["address"].ToString().ToLower()))
                        {
                            string lsStation = loLabelRow["sname"].ToString().Replace("p2pgateway", "");

                            loCollectorRow["text"] = lsStation + " (" + loCollectorRow["count"].ToString() + ")";

                            foreach (DataRow loBuildingRow in loLabelsDataTable.Select("sname='p2pbuilding" + lsStation + "'"))
                            {
                                loCollectorRow["text"] = loBuildingRow["svalue"].ToString() + " (" + loCollectorRow["count"].ToString() + ")";
                                foreach (DataRow loSiteRow in loSitesDataTable.Select("building_id='" + loBuildingRow["sValue"].ToString()+ "'"))
                                {
                                    loCollectorRow["text"] = loSiteRow["description"].ToString() + " (" + loCollectorRow["count"].ToString() + ")";
                                }
                            }
                        }
                    }
                }

                // The first client's layout table defines the columns. Rows of every client are
                // copied column by column by name.
                if (loClientDataTable.Columns.Count==0)
                { 
                    loClientDataTable = loComputerLocationDataTable.Clone(); 
                }

                foreach (System.Data.DataRow loComputerDR in loComputerLocationDataTable.Rows)
                {
                    DataRow loList_Row = loClientDataTable.NewRow();

                    foreach (DataColumn loColumn in loClientDataTable.Columns)
                    {
                        loList_Row[loColumn.ColumnName] = loComputerDR[loColumn.ColumnName];
                    }

                    loClientDataTable.Rows.Add(loList_Row);
                }

                if (loListDataTable.Columns.Count == 0)
                {
                    loListDataTable = loLegendDataTable.Clone();
                }

                foreach (System.Data.DataRow loLegendDR in loLegendDataTable.Rows)
                {
                    DataRow loList_Row = loListDataTable.NewRow();

                    foreach (DataColumn loColumn in loListDataTable.Columns)
                    {
                        loList_Row[loColumn.ColumnName] = loLegendDR[loColumn.ColumnName];
                    }

                    loListDataTable.Rows.Add(loList_Row);
                }
            }

            loDB.Connected = false;

            loDB = null;

            writeToLogFile("computerfinal: " + loClientDataTable.Rows.Count, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("legendsfinal: " + loListDataTable.Rows.Count, WelraNex.ClueLogLevel._2_INFO);

            // The order and names matter: reportP2PGetPictureAsBinary reads the computers from
            // Tables[0] and the legends from Tables[1].
            loClientDataTable.TableName = "computer";
            loListDataTable.TableName = "legends";

            return new System.Data.DataSet()
            { 
                Tables = {
                            loClientDataTable,
                            loListDataTable
                         }
            };

        }

        /// <summary>
        /// Renders the DataSet from reportP2PGetDataPicture as a PNG, drawing every layout unit as
        /// 4 pixels.
        /// </summary>
        public static byte[] reportP2PGetPictureAsBinary(System.Data.DataSet loDataSet, string lsClientId, string lsMapPath)
        {
            // Layout x reaches a little over 860 units before wrapping, which is about 3440 px at
            // scale 4, so the 3712 px width leaves room for the last block.
            System.Drawing.Bitmap loBitmap = new System.Drawing.Bitmap(3712, 1600, PixelFormat.Format32bppRgb);
            System.Drawing.Graphics loGraphics = System.Drawing.Graphics.FromImage(loBitmap);

            loGraphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            loGraphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
            loGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            // Draws 68 overlapping horizontal stripes 36 px apart and 80 px tall. Their grey
            // starts at 193 and brightens by 1 per stripe, capped at 255 for the last few. Each
            // stripe covers part of the one before, giving a gradient from top to bottom.
            int i = 192;
            for (int tY = -10; tY < 600; tY = tY + 9)
            {
                i=i+1;
                if (i>255)
                {
                    i=255;
                }
                loGraphics.FillRectangle(new SolidBrush(Color.FromArgb(i, i, i)), new Rectangle(-40, tY * 4, 4080, 80));
            }

            // Draws a light grey backing square behind each computer first, so no computer square
            // is hidden under another computer's backing. It is offset 3 units up and left and is
            // 48 px wide.
            foreach (System.Data.DataRow loComputerRow in loDataSet.Tables[0].Rows)
            {

                loGraphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.LightGray), new System.Drawing.Rectangle((((int)loComputerRow["x"] - 3) * 4), ((int)loComputerRow["y"] - 3) * 4, 8 * 4+16, 8 * 4 + 16));
            }

            // A computer without the driver class GUID gets a filled 24 px square. One with it
            // gets a 2 px outline inset by 4 px. The (int) and (Color) casts depend on the column
            // types set in the layout table.
            foreach (System.Data.DataRow loComputerRow in loDataSet.Tables[0].Rows)
            {
                if (loComputerRow["ClassGuid"].ToString()=="")
                {
                    loGraphics.FillRectangle(new System.Drawing.SolidBrush((System.Drawing.Color)loComputerRow["color"]), new System.Drawing.Rectangle(((int)loComputerRow["x"]) * 4, ((int)loComputerRow["y"]) * 4, 6*4, 6*4));
                }
                else
                {
                    loGraphics.DrawRectangle(new Pen((System.Drawing.Color)loComputerRow["color"], 2), new System.Drawing.Rectangle(((int)loComputerRow["x"]+1) * 4, ((int)loComputerRow["y"]+1) * 4, 6*4-8, 6*4-8));
                }
            }

            foreach (System.Data.DataRow loLegendRow in loDataSet.Tables[1].Rows)
            {
                loGraphics.DrawString(loLegendRow["text"].ToString(), new System.Drawing.Font("Verdana", 20), new System.Drawing.SolidBrush(System.Drawing.Color.Black), Convert.ToInt32((int)loLegendRow["x"]*4), Convert.ToInt32((int)loLegendRow["y"]*4));
            }

            // The timestamp uses the server's local time and current culture format.
            loGraphics.DrawString(DateTime.Now.ToString(), new System.Drawing.Font("Verdana", 24), new System.Drawing.SolidBrush(System.Drawing.Color.Black), 80, 40);

            // The colour key: each swatch sits 6 units below its text line, and each count comes
            // from matching the status strings set in the layout.
            loGraphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(64,64,64)), 10 * 4, (30 + 6) * 4, (8 - 4) * 4, 20);
            loGraphics.DrawString("offline: " + loDataSet.Tables[0].Select("status='offline'").Length.ToString(), new System.Drawing.Font("Verdana", 24), new System.Drawing.SolidBrush(System.Drawing.Color.Black), 16 * 4, 30 * 4);

            loGraphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.Green), 10 * 4, (30 + 16) * 4, (8 - 4) * 4, 20);
            loGraphics.DrawString("online: " + loDataSet.Tables[0].Select("status='online'").Length.ToString(), new System.Drawing.Font("Verdana", 24), new System.Drawing.SolidBrush(System.Drawing.Color.Black), 16 * 4, (30 + 10) * 4);

            loGraphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.LightBlue), 10 * 4, (30 + 26) * 4, (8 - 4) * 4, 20);
            loGraphics.DrawString("p2p: " + loDataSet.Tables[0].Select("status='p2pdownload'").Length.ToString(), new System.Drawing.Font("Verdana", 24), new System.Drawing.SolidBrush(System.Drawing.Color.Black), 16 * 4, (30 + 20) * 4);

            loGraphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.LightGreen), 10 * 4, (30 + 36) * 4, (8 - 4) * 4, 20);
            loGraphics.DrawString("cloud: " + loDataSet.Tables[0].Select("status='clouddownload'").Length.ToString(), new System.Drawing.Font("Verdana", 24), new System.Drawing.SolidBrush(System.Drawing.Color.Black), 16 * 4, (30 + 30) * 4);
            

            // The client logo is drawn only if the file exists. The delivery icon at top-left is
            // drawn only in that case too. Any load or draw error is swallowed, so the picture is
            // still returned.
            if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\logo.png"))
            {

                try
                {
                    System.Drawing.Image loImage = System.Drawing.Image.FromFile(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\logo.png");

                    // Places the logo bottom-right at 300×120 with a 16 px margin: x 3396, y 1464.
                    loGraphics.DrawImage(loImage, new System.Drawing.Rectangle(loBitmap.Width - 316, loBitmap.Height - 136, 300, 120));

                    loImage = System.Drawing.Image.FromFile(lsMapPath + "\\Content\\images\\deliveries_60.png");
                    loGraphics.DrawImage(loImage, new System.Drawing.Rectangle(4 * 4, 4 * 4, 16 * 4, 16 * 4));

                }
                catch { };
            }


            // The bitmap is encoded to PNG in memory and disposed before its bytes are returned.
            MemoryStream loMemoryStream = new MemoryStream();
            loBitmap.Save(loMemoryStream, System.Drawing.Imaging.ImageFormat.Png);
            loBitmap.Dispose();
            return loMemoryStream.ToArray();
        }

        /// <summary>
        /// Renders the table from reportP2PGetDataTransportList. It needs the columns
        /// shelper_client, shelper_server, packagename and finisheddate.
        /// </summary>
        public static string reportP2PGetHTMLTransportList(System.Data.DataTable loDataTable, int liHeight, string lsLanguage, string lsMapPath)
        {
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();

            System.Data.DataTable loDeliveriesMenuDataTable = new System.Data.DataTable();

            // The second table of menu.xml is used only to translate the product column header. If
            // the file is missing or unreadable, an empty table is passed to TranslateItem.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    System.Data.DataSet loMenu = new System.Data.DataSet();

                    loMenu.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loDeliveriesMenuDataTable = loMenu.Tables[1].Copy();
                }
                catch { }
            }
            // A positive height wraps the table in a scrolling div, and the closing tag below uses
            // the same test. A height of zero or less gives a bare table.
            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("<div style=\"height: " + liHeight + "px; overflow-y: scroll;\">");
            }


            loStringBuilder.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            // The header row uses #eeeeee. The colour flips before each data row, so the first
            // data row is white and rows alternate after that.
            string lsBackgroundColor = "#eeeeee";

            loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBackgroundColor + "; height: 36px;\">");
            loStringBuilder.AppendLine("<td style=\"width: 25%;\">Client</td>");
            loStringBuilder.AppendLine("<td style=\"width: 25%;\">Server</td>");
            loStringBuilder.AppendLine("<td style=\"width: 30%;\">" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loDeliveriesMenuDataTable) + " </td>");
            loStringBuilder.AppendLine("<td style=\"width: 20%;\">Time</td>");
            loStringBuilder.AppendLine("</tr>");

            foreach (System.Data.DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBackgroundColor + "; height: 36px;\">");

                // Cell values are HTML-encoded because they come from database text.
                loStringBuilder.AppendLine("<td style=\"width: 25%;\">" + HttpUtility.HtmlEncode(loDataRow["shelper_client"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style=\"width: 25%;\">" + HttpUtility.HtmlEncode(loDataRow["shelper_server"].ToString()) + "</td>");

                loStringBuilder.AppendLine("<td style=\"width: 30%;\">" + HttpUtility.HtmlEncode(loDataRow["packagename"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style=\"width: 20%;\">" + HttpUtility.HtmlEncode(loDataRow["finisheddate"].ToString()) + "</td>");

                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");
            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("</div>");
            }

            return loStringBuilder.ToString();
        }

        public static System.Data.DataTable reportP2PGetDataTransportList(string lsMultiClientId, string lsCollectionString)
        {

            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsCollectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // Reads run as READ UNCOMMITTED on this session, and the level is set back to READ
            // COMMITTED before the connection closes.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            System.Data.DataTable loTransportListDataTable = new System.Data.DataTable();

            foreach (String lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {

                string lsSQL = "";
                // For each client this returns up to 5000 groups. A group is one combination of
                // computer, its address, source computer and source address, with its earliest
                // finish time and the smallest package name (MIN). The left joins yield one group
                // per IPv4 address, so a computer with several addresses appears several times. A
                // part with no source computer has NULL othername.
                lsSQL += "select top(5000) trc_Computer.Name, pe_NetworkInterfaceIpAddress.Address, othercomputer.Name othername, otherNetworkInterfaceIpAddress.Address otheraddress, MIN(FinishedDate) FinishedDate, MIN(pe_ProductivePackage.Name) [PackageName] ";
                lsSQL += "from pe_ComputerPackagePart ";
                lsSQL += "left outer join trc_Computer on trc_Computer.Id=pe_ComputerPackagePart.ComputerId ";
                lsSQL += "left outer join trc_Computer othercomputer on othercomputer.Id=pe_ComputerPackagePart.OtherComputerId ";
                lsSQL += "left outer join pe_NetworkInterface on pe_NetworkInterface.ComputerId=trc_Computer.Id and pe_NetworkInterface.Type='Ethernet' and pe_NetworkInterface.OperationalStatus='Up' ";
                lsSQL += "left outer join pe_NetworkInterfaceIpAddress on pe_NetworkInterface.Id=pe_NetworkInterfaceIpAddress.NetworkInterfaceId and pe_NetworkInterfaceIpAddress.IsV6='false' ";
                lsSQL += "left outer join pe_NetworkInterface otherNetworkInterface on otherNetworkInterface.ComputerId=othercomputer.Id and otherNetworkInterface.Type='Ethernet' and otherNetworkInterface.OperationalStatus='Up' ";
                lsSQL += "left outer join pe_NetworkInterfaceIpAddress otherNetworkInterfaceIpAddress on otherNetworkInterface.Id=otherNetworkInterfaceIpAddress.NetworkInterfaceId and otherNetworkInterfaceIpAddress.IsV6='false' ";
                lsSQL += "join pe_ProductivePackagePart on pe_ComputerPackagePart.PackagePartId=pe_ProductivePackagePart.Id ";
                lsSQL += "join pe_ProductivePackage on pe_ProductivePackage.Id=pe_ProductivePackagePart.PackageId ";
                lsSQL += "where trc_computer.clientid='" + lsClientId.Replace("'", "''") + "' ";
                lsSQL += "group by trc_Computer.Name, pe_NetworkInterfaceIpAddress.Address, othercomputer.Name, otherNetworkInterfaceIpAddress.Address ";
                lsSQL += "order by FinishedDate desc ";

                System.Data.DataTable loClientDataTable = loDB.GetDataTable(lsSQL);

                loClientDataTable.Columns.Add("shelper_client", typeof(string));
                loClientDataTable.Columns.Add("shelper_server", typeof(string));


                foreach (System.Data.DataRow loRow in loClientDataTable.Rows)
                {
                    loRow["shelper_client"] = loRow["name"] + " (" + loRow["address"].ToString() + ")";

                    // No source computer means the part came from the cloud.
                    if (loRow["othername"].ToString() == "")
                    {
                        loRow["shelper_server"] = "CLOUD";
                    }
                    else
                    {
                        loRow["shelper_server"] = loRow["othername"] + " (" + loRow["otheraddress"].ToString() + ")";
                    }
                }



                // Same merge rule as in reportP2PGetDataPicture: the first client's table defines
                // the columns.
                if (loTransportListDataTable.Columns.Count == 0)
                {
                    loTransportListDataTable = loClientDataTable.Clone();
                }

                foreach (System.Data.DataRow loComputerDR in loClientDataTable.Rows)
                {
                    DataRow loList_Row = loTransportListDataTable.NewRow();

                    foreach (DataColumn loColumn in loTransportListDataTable.Columns)
                    {
                        loList_Row[loColumn.ColumnName] = loComputerDR[loColumn.ColumnName];
                    }

                    loTransportListDataTable.Rows.Add(loList_Row);
                }

            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            loDB = null;




            return loTransportListDataTable;
        }

        public static System.Data.DataTable reportStagingGetDataHistory(string lsClientId, string lsConnectionString)
        {
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsSQL = "";
            // Each 'status' meta row with Value '100' for the client is one finished run, and its
            // TimeWritten is the finish time. Started is the earliest 'statustext' entry of that
            // computer across all its history. Task, profile, OS and language come from any one
            // pe_schedule row of the computer. A computer with several such status rows appears
            // once per row.
            lsSQL += "select trc_computer.Id, trc_Computer.Name, [pcmanufacturer] + ' ' + [pcModel] [pcmodel], trc_ComputerMeta.TimeWritten [Finished], ";
            lsSQL += "(select top(1) sub.TimeWritten from trc_ComputerMeta sub where sub.ComputerId=trc_ComputerMeta.ComputerId and sub.Name='statustext' order by sub.TimeWritten asc) [Started], ";
            lsSQL += "(select top(1) taskname from pe_schedule join pe_task on pe_task.task_id=pe_schedule.task_id and pe_schedule.host_id=trc_Computer.Id) [taskname], ";
            lsSQL += "(select top(1) profiletitle from pe_schedule join pe_profile on pe_profile.profile_id=pe_schedule.profile_id and pe_schedule.host_id=trc_Computer.Id) profiletitle , ";
            lsSQL += "(select top(1) OSTitle from pe_schedule join pe_os on pe_os.os_id=pe_schedule.os_id and pe_schedule.host_id=trc_Computer.Id) OSTitle  ,";
            lsSQL += "(select top(1) Abbreviation from pe_schedule join pe_language on pe_language.language_id=pe_schedule.language_id and pe_schedule.host_id=trc_Computer.Id) Abbreviation  ";
            lsSQL += "from trc_ComputerMeta ";
            lsSQL += "join trc_computer on trc_computer.id=trc_computermeta.computerid ";
            // A null client id becomes an empty string before quoting.
            lsSQL += "where trc_computermeta.Name='status' and Value='100' and clientid='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            lsSQL += "order by TimeWritten desc";

            writeToLogFile("reportStagingGetDataHistory", WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile(lsSQL, WelraNex.ClueLogLevel._2_INFO);

            System.Data.DataTable loHistoryDataTable = loDB.GetDataTable(lsSQL);

            writeToLogFile(loHistoryDataTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);


            loHistoryDataTable.Columns.Add("duration", typeof(string));
            loHistoryDataTable.Columns.Add("shelper_groups", typeof(string));

            // Group memberships are loaded for all computers in one query and filtered in memory
            // by computer_id for each history row.
            System.Data.DataTable loHistoryGroupsDataTable = loDB.GetDataTable("SELECT * FROM [cus_trc_groupsRelation] JOIN [cus_trc_groups] ON [cus_trc_groups].[group_id]=[cus_trc_groupsRelation].[group_id]");

            foreach (System.Data.DataRow loDataRowDR in loHistoryDataTable.Rows)
            {
                try
                {
                    // Duration is written as hours:minutes. For example, a start of 08:05 and a
                    // finish of 09:47 give "1:42". TimeSpan.Hours leaves out whole days. If either
                    // date fails to convert, such as DBNull, the catch leaves duration empty.
                    System.DateTime loStarted = Convert.ToDateTime(loDataRowDR["Started"]);
                    System.DateTime loFinished = Convert.ToDateTime(loDataRowDR["Finished"]);

                    string lsMinutes = (loFinished - loStarted).Minutes.ToString();
                    
                    // Pads one-digit minutes, so 5 becomes "05".
                    if (lsMinutes.Length==1)
                    {
                        lsMinutes = "0" + lsMinutes;
                    }

                    loDataRowDR["duration"] = (loFinished - loStarted).Hours.ToString() + ":" + lsMinutes;
                }
                catch { }
                string lsGroups = "";
                // Each group, sorted by title, becomes a 10 px coloured block with its title as
                // tooltip. Title and colour are attribute-encoded because the HTML renderer
                // inserts this markup unencoded.
                foreach (System.Data.DataRow loHistoryGroupsDR in loHistoryGroupsDataTable.Select("computer_id='" + loDataRowDR["Id"].ToString() + "'", "[sGroupTitle] ASC"))
                {
                    lsGroups += "<div title=\"" + HttpUtility.HtmlAttributeEncode(loHistoryGroupsDR["sGroupTitle"].ToString()) + "\" style=\"float:left; width:10px; background-color:" + HttpUtility.HtmlAttributeEncode(loHistoryGroupsDR["sColor"].ToString()) + ";\">&nbsp;</div>";
                }
                loDataRowDR["shelper_groups"] = lsGroups;
            }


            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            loDB = null;

            return loHistoryDataTable;
        }

        /// <summary>
        /// Renders the table from reportStagingGetDataHistory. Column lookups such as "PCModel" and
        /// "ProfileTitle" match the lower-case SQL aliases because DataRow name lookup ignores case
        /// when no exact match exists.
        /// </summary>
        public static string reportStagingGetHTMLHistory(System.Data.DataTable loDataTable, string lsMapPath, int liHeight)
        {
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();

            System.Data.DataTable loDeliveriesMenuDataTable = new System.Data.DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    System.Data.DataSet loMenu = new System.Data.DataSet();

                    loMenu.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loDeliveriesMenuDataTable = loMenu.Tables[1].Copy();
                }
                catch { }
            }

            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("<div style=\"height: " + liHeight + "px; overflow-y: scroll;\">");
            }


            loStringBuilder.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            string lsBackgroundColor = "#eeeeee";

            loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBackgroundColor + "; height: 36px;\">");
            loStringBuilder.AppendLine("<td>Group</td>");
            loStringBuilder.AppendLine("<td style=\"width: 20%;\">Name</td>");
            loStringBuilder.AppendLine("<td style=\"width: 20%;\">Model</td>");
            loStringBuilder.AppendLine("<td style=\"width: 20%;\">OS</td>");
            loStringBuilder.AppendLine("<td>Language</td>");
            loStringBuilder.AppendLine("<td>Profil</td>");
            loStringBuilder.AppendLine("<td>Started</td>");
            loStringBuilder.AppendLine("<td>Finished</td>");
            loStringBuilder.AppendLine("<td>Duration</td>");
            loStringBuilder.AppendLine("</tr>");
            
            foreach (System.Data.DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBackgroundColor + "; height: 36px;\">");
                // Not encoded here, because shelper_groups is already HTML with its values encoded
                // in reportStagingGetDataHistory.
                loStringBuilder.AppendLine("<td>" + loDataRow["shelper_groups"].ToString() + "</td>");
                
                loStringBuilder.AppendLine("<td style=\"width: 20%;\">" + HttpUtility.HtmlEncode(loDataRow["Name"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style=\"width: 20%;\">" + HttpUtility.HtmlEncode(loDataRow["PCModel"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style=\"width: 20%;\">" + HttpUtility.HtmlEncode(loDataRow["OSTitle"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["Abbreviation"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["ProfileTitle"].ToString()) + "</td>");

                // Started shows date and time, while Finished shows the time only. The casts fail
                // on DBNull, and the catch then leaves the cell empty.
                string lsStarted = "";
                try
                {
                    lsStarted = ((System.DateTime)loDataRow["started"]).ToString("dd.MM.yy HH:mm");
                }
                catch { };
                string lsFinished = "";
                try
                {
                    lsFinished = ((System.DateTime)loDataRow["Finished"]).ToString("HH:mm");
                }
                catch { };

                loStringBuilder.AppendLine("<td>" + lsStarted + "</td>");
                loStringBuilder.AppendLine("<td>" + lsFinished + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["Duration"].ToString()) + "</td>");


                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");
            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("</div>");
            }

            return loStringBuilder.ToString();
        }
    }
}

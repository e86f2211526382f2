/*
 * Works out computer names, ticket owner and responsible lists, release verdict icons and robot
 * reservation rows for one client from the shared database through elements.clsDB. The DB-backed
 * methods either open their own connection from a connection string and close it before returning,
 * or, in GetRobotReservation, use a connection the caller already holds. GetPackageRobotState
 * reads only the in-memory history and test tables it is given. Most lookups run inside empty
 * catch blocks, so a failing query or a bad value leaves that part of the result at its default
 * instead of raising an error.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Text.RegularExpressions;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Builds the next computer name for a client from lsPattern, whose zeros mark the digit
        /// positions. lsCompletePattern holds one or more ';'-separated patterns whose existing
        /// numbers count as taken. lbFillEmptyNumbers returns the first unused number. Otherwise
        /// the result is one above the highest number found. lbAcceptDouble limits the check to
        /// lsPattern alone.
        /// </summary>
        public string GetNextFreePCName(string lsConnectionString, string lsClientId, string lsPattern, string lsCompletePattern, bool lbFillEmptyNumbers, bool lbAcceptDouble)
        {
            string lsReturn = "";
            elements.clsDB loDB = new elements.clsDB();
            loDB.ConnectionString = lsConnectionString;
            // The connection stays open for the whole search and is closed just before the return.
            loDB.Connected = true;
            
            //get the number of pattern indicators (0) from lcPattern
            string lsDigits = "";
            // Every '0' in the pattern, wherever it sits, adds one zero to a numeric format
            // string, so "PC-000" gives "000" and 7 is later written as "007".
            for (int p=0; p< lsPattern.Length; p++)
            {
                if(lsPattern.Substring(p, 1) == "0")
                {
                    lsDigits += "0";
                }
            }

            //create comparison variables
            int i = 1;
            // Both counters start at 1, so with no existing names the gap search yields 1 and the
            // highest-number search yields 2.
            int lnNoNumber = 1;
            int lnLastNumber = 1;
            bool lbNoNumberFound = false;
            
            //make shure Pattern has ii numeric characters, iterate trough all clients and return the first PC name which not exists
            if (lsDigits!="")
            {
                // With neither option set, the highest number is read from the sorted names in SQL
                // rather than by probing every number.
                if (!lbAcceptDouble && !lbFillEmptyNumbers)
                {
                    string lsENames = "";
                    // Each pattern part loses its zeros and becomes a prefix match, so
                    // "PC0000;NB000" gives "OR [Name] LIKE 'PC%' OR [Name] LIKE 'NB%' ".
                    foreach (string lsParts in lsCompletePattern.Split(';'))
                    {
                        lsENames += "OR [Name] LIKE '" + EscapeSqlValue(lsParts.Replace("0", "")) + "%' ";
                    }
                    if (lsENames != "")
                    {
                        // Substring(3) drops the leading "OR " so the clause starts at [Name].
                        // Split always returns at least one element, so for any non-null pattern
                        // this branch runs.
                        lsENames = lsENames.Substring(3);
                        WelraNex.ClueLog.log("SELECT * FROM [trc_Computer] WHERE [clientid]='" + EscapeSqlValue(lsClientId) + "' AND ([Deleted] IS NULL OR [Deleted]<>1) AND (" + lsENames + ") ORDER BY [Name] ASC", WelraNex.ClueLogLevel._2_INFO);
                    }
                    // Only computers of this client that are not marked deleted are read. The
                    // ascending name order matters: within one prefix the zero-padded names sort
                    // by number, so the last name of each group holds its highest number.
                    System.Data.DataTable loPCTable = loDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [clientid]='" + EscapeSqlValue(lsClientId) + "' AND ([Deleted] IS NULL OR [Deleted]<>1) AND (" + lsENames + ") ORDER BY [Name] ASC", true);
                    string lcPrefix = "";
                    string lcFound = "";
                    string lcPrevPrefix = "";
                    // lcFound trails one row behind the current row. When a row matches a prefix
                    // different from the previously matched one, lcFound still holds the last, and
                    // so highest, name of the previous group, and that number is taken.
                    foreach (DataRow loDR in loPCTable.Rows)
                    {
                        foreach (string lsParts in lsCompletePattern.Split(';'))
                        {
                            string lcPatternPrefix = lsParts.Replace("0", "");
                            // The stored name is upper-cased before the prefix test, while the
                            // prefix is compared exactly as written in the pattern.
                            if (loDR["name"].ToString().ToUpper().StartsWith(lcPatternPrefix))
                            {
                                if (lcPatternPrefix != lcPrevPrefix)
                                {
                                    //this is a new prefix found
                                    WelraNex.ClueLog.log("getnextfreepname: " + lcFound + "-" + loDR["name"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    int Found = 0;
                                    // Splitting on every non-digit leaves only digit runs, and
                                    // joining them concatenates all digits: "PC-007" gives "007",
                                    // so 7, while "PC2-015" gives 2015. On the first row lcFound
                                    // is still empty, Convert throws, and Found stays 0.
                                    try { Found = Convert.ToInt32(string.Join(null, System.Text.RegularExpressions.Regex.Split(lcFound, "[^\\d]"))); }
                                    catch { }
                                    if (Found > lnLastNumber)
                                    {
                                        lnLastNumber = Found;
                                    }
                                    WelraNex.ClueLog.log(Found.ToString(), WelraNex.ClueLogLevel._2_INFO);
                                }
                                lcPrevPrefix = lcPatternPrefix;
                            }
                        }
                        // Remembers this row so the next iteration can read it as the end of a
                        // group.
                        lcFound = loDR["name"].ToString();
                        lcPrefix = loDR["name"].ToString().ToUpper().Substring(0, lcPrefix.Length);
                    }
                    // The loop only takes a group's number when the next group starts, so the last
                    // row, which ends the final group, is parsed here. With no rows lcFound is
                    // empty and the value stays 0.
                    int Found3 = 0;
                    try { Found3 = Convert.ToInt32(string.Join(null, System.Text.RegularExpressions.Regex.Split(lcFound, "[^\\d]"))); }
                    catch { }
                    if (Found3 > lnLastNumber)
                    {
                        lnLastNumber = Found3;
                    }
                }
                else
                {
                    // Both option branches load every non-deleted computer of the client once and
                    // then probe candidate names in memory with DataTable.Select.
                    System.Data.DataTable loPCTable = loDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [clientid]='" + EscapeSqlValue(lsClientId) + "' AND ([Deleted] IS NULL OR [Deleted]<>1)", true);
                    // The bound "1" + lsDigits is converted on every pass. With ten or more zeros
                    // it exceeds Int32 and throws after the first pass, and the catch ends the
                    // scan while keeping what was found so far.
                    try
                    {
                        // Probes every number from 1 up to the largest that fits the digit count:
                        // "000" gives a bound of 1000, so 1 to 999. The scan does not stop at the
                        // first gap, because it also has to find the highest used number.
                        do
                        {
                            if (!lbAcceptDouble)
                            {
                                // Each part is formatted with its own count of zeros, so part
                                // "NB00" probed with i=5 checks "NB05" even when lsPattern has
                                // three zeros.
                                foreach (string lsParts in lsCompletePattern.Split(';'))
                                {
                                    string lcDigits1 = "";
                                    for (int p = 0; p < lsParts.Length; p++)
                                    {
                                        if (lsParts.Substring(p, 1) == "0")
                                        {
                                            lcDigits1 += "0";
                                        }
                                    }
                                    // A number counts as free when its name is missing under any
                                    // one part. It raises the highest number when the name exists
                                    // under a part. DataTable string comparisons are
                                    // case-insensitive by default.
                                    if (loPCTable.Select("name='" + lsParts.Replace("0", "") + i.ToString(lcDigits1) + "'").Length == 0)
                                    {
                                        // The first free number is kept.
                                        if (!lbNoNumberFound) lnNoNumber = i;
                                        lbNoNumberFound = true;
                                    }
                                    else if (i > lnLastNumber)
                                    {
                                        lnLastNumber = i;
                                    }
                                }

                            }
                            else
                            {
                                // Here only lsPattern is probed, so names built from the other
                                // parts of lsCompletePattern do not block a number.
                                if (loPCTable.Select("name='" + lsPattern.Replace("0", "") + i.ToString(lsDigits) + "'").Length == 0)
                                {
                                    if (!lbNoNumberFound) lnNoNumber = i;
                                    lbNoNumberFound = true;
                                }
                                else if (i > lnLastNumber)
                                {
                                    lnLastNumber = i;
                                }
                            }
                            i++;
                        }
                        while (i < Convert.ToInt32("1" + lsDigits));
                    }
                    catch { }
                }
            }
            // The result always uses the prefix and digit width of lsPattern, even when the
            // numbers were found under other parts. If no gap was found, lnNoNumber keeps its
            // starting value 1.
            if (lbFillEmptyNumbers)
            {
                lsReturn = lsPattern.Replace("0", "") + lnNoNumber.ToString(lsDigits);
            }
            else
            {
                // Pre-increment returns one above the highest number: with PC001 to PC005 present
                // and pattern "PC000", lnLastNumber is 5 and the result is "PC006". With no digits
                // in the pattern the format string is empty and the plain number is appended.
                lsReturn = lsPattern.Replace("0", "") + (++lnLastNumber).ToString(lsDigits);
            }
            loDB.Connected = false;
            loDB = null;
            return lsReturn;
        }
        /// <summary>
        /// Returns a text/value/image table listing each distinct non-blank owner login found on
        /// this client's tickets. It has the same columns as GetTicketResponsibles.
        /// </summary>
        public System.Data.DataTable GetTicketOwners(string lsClientId, string lsConnectionString)
        {
            elements.clsDB loDB = new elements.clsDB();
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;
            DataTable loOwners = new DataTable();
            loOwners.Columns.Add("text", typeof(string));
            loOwners.Columns.Add("value", typeof(string));
            loOwners.Columns.Add("image", typeof(string));
            // GROUP BY already yields one row per login, sorted ascending.
            System.Data.DataTable loAssigned = loDB.GetDataTable("SELECT [OwnerLogin] FROM tic_Ticket WHERE [ClientId]='" + EscapeSqlValue(lsClientId) + "' GROUP BY [OwnerLogin] ORDER BY [OwnerLogin] ASC", true);
            foreach (System.Data.DataRow loRow in loAssigned.Rows)
            {
                // DBNull and whitespace-only logins are skipped, since DBNull.ToString() is an
                // empty string.
                if (loRow["ownerlogin"].ToString().Trim() != "")
                {
                    // The Select check adds a login only if its value is not already present.
                    // Because DataTable comparisons ignore case by default, logins differing only
                    // in case keep just the first one.
                    if (loOwners.Select("value='" + loRow["ownerlogin"].ToString() + "'").Length==0)
                    {
                        System.Data.DataRow loR1 = loOwners.NewRow();
                        loR1["value"] = loRow["ownerlogin"].ToString();
                        loR1["text"] = loRow["ownerlogin"].ToString();
                        // Owners carry no icon, unlike the responsible persons list.
                        loR1["image"] = "";
                        loOwners.Rows.Add(loR1);
                    }
                }
            }
            loDB.Connected = false;
            loDB = null;
            return loOwners;
        }
        /// <summary>
        /// Merges three sources into one text/value/image table. First come users with the fixed
        /// shop role who are related to the client, then users with the fixed role from any client
        /// relation, and last the AD logins related to this client.
        /// </summary>
        public System.Data.DataTable GetTicketResponsibles(string lsClientId, string lsConnectionString)
        {
            elements.clsDB loDB = new elements.clsDB();
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;
            DataTable loOwners = new DataTable();
            loOwners.Columns.Add("text", typeof(string));
            loOwners.Columns.Add("value", typeof(string));
            loOwners.Columns.Add("image", typeof(string));
            // The outer WHERE filters relation rows by shop role, and the subquery only requires
            // the user to have some relation row for this client, so the two conditions may be met
            // by different relation rows.
            System.Data.DataTable loAssigned = loDB.GetDataTable("select UserId, UserName from cus_ClientsRelation join aspnet_Users on aspnet_Users.UserId=cus_ClientsRelation.user_id where shoprole_id='A753C113-4EEF-4F7E-BD55-1922F8AB91A9' AND (select top(1) user_id from cus_ClientsRelation where cus_ClientsRelation.user_id=aspnet_Users.UserId and cus_ClientsRelation.client_id='" + EscapeSqlValue(lsClientId) + "') is not null GROUP BY UserId, UserName ORDER BY UserName ASC", true);
            foreach (System.Data.DataRow loRow in loAssigned.Rows)
            {
                System.Data.DataRow loR1 = loOwners.NewRow();
                loR1["text"] = loRow["username"].ToString();
                loR1["value"] = loRow["userid"].ToString();
				loR1["image"] = "~/content/images/person_green.svg";
                loOwners.Rows.Add(loR1);
            }
            // Each later source has its own try block, so a failing query drops only that source
            // and keeps the rows already collected.
            try
            {
                // This query has no client filter, so every user holding this role in any relation
                // row is offered.
                System.Data.DataTable loAssigned2 = loDB.GetDataTable("select UserId, UserName from cus_ClientsRelation join aspnet_Users on aspnet_Users.UserId=cus_ClientsRelation.user_id where role_id='4918a016-d369-4375-ab13-1c5d0e4a8bc4' GROUP BY UserId, UserName ORDER BY UserName ASC", true);
                foreach (System.Data.DataRow loRow in loAssigned2.Rows)
                {
                    bool lbSkip = false;
                    foreach (System.Data.DataRow loR1 in loOwners.Rows)
                    {
                        //check if that person was already loaded
                        if (loR1["value"].ToString().ToLower() == loRow["userid"].ToString())
                        {
                            lbSkip = true;
                        }
                    }
                    if (!lbSkip)
                    {
                        System.Data.DataRow loR1 = loOwners.NewRow();
                        loR1["text"] = loRow["username"].ToString();
                        loR1["value"] = loRow["userid"].ToString();
                        loR1["image"] = "~/content/images/person_green.svg";
                        loOwners.Rows.Add(loR1);
                    }
                }
            }
            catch { }
            try
            {
                System.Data.DataTable loAssigned2 = loDB.GetDataTable("select UserId, UserName from cus_ClientsRelation join aspnet_Users on aspnet_Users.UserId=cus_ClientsRelation.user_id where role_id='4918a016-d369-4375-ab13-1c5d0e4a8bc4' GROUP BY UserId, UserName ORDER BY UserName ASC", true);
                foreach (System.Data.DataRow loRow in loAssigned2.Rows)
                {
                    bool lbSkip = false;
                    foreach (System.Data.DataRow loR1 in loOwners.Rows)
                    {
                        //check if that person was already loaded
                        if (loR1["value"].ToString().ToLower() == loRow["userid"].ToString())
                        {
                            lbSkip = true;
                        }
                    }
                    if (!lbSkip)
                    {
                        System.Data.DataRow loR1 = loOwners.NewRow();
                        loR1["text"] = loRow["username"].ToString();
                        loR1["value"] = loRow["userid"].ToString();
                        loR1["image"] = "~/content/images/person_green.svg";
                        loOwners.Rows.Add(loR1);
                    }
                }
            }
            catch { }
            // The AD query text and its row count are logged first, each by running the query
            // separately, before the rows are added.
            WelraNex.ClueLog.log("select [user_id], sLogin from cus_ClientsRelationAD where client_id='" + EscapeSqlValue(lsClientId) + "' ORDER BY sLogin ASC", WelraNex.ClueLogLevel._2_INFO);
            WelraNex.ClueLog.log(loDB.GetDataTable("select [user_id], sLogin from cus_ClientsRelationAD where client_id='" + EscapeSqlValue(lsClientId) + "' ORDER BY sLogin ASC", true).Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            try
            {
                // AD entries use sLogin as the display text and are added without a duplicate
                // check, so a user can appear both here and above.
                foreach (System.Data.DataRow loRow in loDB.GetDataTable("select [user_id], sLogin from cus_ClientsRelationAD where client_id='" + EscapeSqlValue(lsClientId) + "' ORDER BY sLogin ASC", true).Rows)
                {
                    System.Data.DataRow loR1 = loOwners.NewRow();
                    loR1["text"] = loRow["sLogin"].ToString();
                    loR1["value"] = loRow["user_id"].ToString();
					loR1["image"] = "~/content/images/person_green.svg";
					loOwners.Rows.Add(loR1);
                }
            }
            catch { }
            loDB.Connected = false;
            loDB = null;
            return loOwners;
        }
        /// <summary>
        /// Joins stage title and value with a colon, for example "testcenter" and "compatible" give
        /// "testcenter:compatible". Only the title "fragments" is shown as "admin studio", giving
        /// "admin studio:compatible".
        /// </summary>
        public string GetRobotVerdictTitle(string lsTitle, string lsValue)
        {
            string Val = lsTitle + ":" + lsValue;
            if (lsTitle == "fragments") { Val = "admin studio:" + lsValue; }
            return Val;
        }
        /// <summary>
        /// Works out the verdict value, title, icon and result text of one release from in-memory
        /// history and test tables, without database access. The newest history row sets a stage
        /// verdict, and a newest "management" row, when present, overrides it.
        /// </summary>
        public void GetPackageRobotState(string lsReleaseId, string lsProfile2, System.Data.DataTable loHistoryTable, System.Data.DataTable loTestTable, ref string lsVerdictValue, ref string lsVerdictTitle, ref string lsVerdictImage, ref string lsVerdictResult)
        {
            // These defaults are what the caller gets when the release has no history rows.
            lsVerdictValue = "unknown";
            lsVerdictTitle = "Unknown";
            lsVerdictResult = "unknown";
            lsVerdictImage = "~/Content/images/unknown_16.png";
            try
            {
                // A matching test row only changes the icon to the robot's unknown state. The
                // catch leaves the defaults if the filter fails, for example when the column is
                // absent.
                if (loTestTable.Select("ReleaseId='" + lsReleaseId + "'").Length > 0)
                {
                    lsVerdictImage = "~/Content/images/robot_unknown_16.png";
                }
            }
            catch { }
            DateTime dLastIncompatibleVerdict = DateTime.Now;
            dLastIncompatibleVerdict.AddYears(-100);
            {
                // Rows are sorted newest first. The break at the end of the loop body means only
                // the newest history row is ever examined.
                System.Data.DataRow[] loReleaseHistories = loHistoryTable.Select("ReleaseId='" + lsReleaseId + "'", "dDateTime DESC");
                for (int i = 0; i < loReleaseHistories.Length; i++)
                {
                    System.Data.DataRow loHistory = loReleaseHistories[i];
                    // Title and value are copied and the icon cleared before the switch. A title
                    // or value combination not listed keeps the transparent icon and leaves
                    // lsVerdictResult as it was, usually "unknown".
                    lsVerdictImage = "~/Content/images/transparent.png";
                    lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                    lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                        // Each stage title maps its values to an icon and a result text. The three
                        // "exclude because..." values of engineering all report "not compatible"
                        // with the issues icon.
                        switch (loHistory["sCompatibleTitle"].ToString())
                        {
                            case "engineering":

                                switch (loHistory["sCompatibleValue"].ToString())
                                {
                                    case "compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/person_green.svg";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible";
                                        break;
                                    case "not compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/person_green_error_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    case "exclude because not necessary anymore":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/person_green_issues_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    case "exclude because not testable":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/person_green_issues_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    case "exclude because driver":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/person_green_issues_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    default:
                                        break;
                                }

                                break;
                            case "manufacturer":

                                switch (loHistory["sCompatibleValue"].ToString())
                                {
                                    case "compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible";

                                        break;
                                    case "not compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30_error_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            case "fragments":
                                switch (loHistory["sCompatibleValue"].ToString())
                                {
                                    case "compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/fragments_black_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible";
                                        break;
                                    case "not compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/fragments_black_error_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    case "compatible with issues":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/fragments_black_issues_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible with issues";
                                        break;
                                    default:
                                        break;
                                }
                            break;

                            case "testcenter":
                                switch (loHistory["sCompatibleValue"].ToString())
                                {
                                    case "compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/robot_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible";
                                        break;
                                    case "compatible with issues":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/robot_issues_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible with issues";
                                        break;
                                    case "not compatible":
                                        //create icon
                                        lsVerdictImage = "~/Content/images/robot_error_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    default:
                                        break;
                                }
                            break;

                            case "uat":
                                switch (loHistory["sCompatibleValue"].ToString())
                                {
                                    case "ready for test":
                                        lsVerdictImage = "~/Content/images/person_woman.svg";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible";
                                        break;
                                    case "compatible":
                                        lsVerdictImage = "~/Content/images/person_woman.svg";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "compatible";
                                        break;
                                    case "not compatible":
                                        lsVerdictImage = "~/Content/images/person_woman_error_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "not compatible";
                                        break;
                                    case "compatible with issues":
                                        lsVerdictImage = "~/Content/images/person_woman_issues_16.png";
                                        lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                        lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                        lsVerdictResult = "looks compatible with issues";
                                        break;
                                    default:
                                        break;
                                }
                            break;

                            default:
                                break;

                        }
                    break;
                }
                //determine Releameanagement State:
                loReleaseHistories = loHistoryTable.Select("ReleaseId='" + lsReleaseId + "' and sCompatibleTitle='management'", "dDateTime DESC");
                // A management verdict, if any exists, replaces the stage verdict. Only its newest
                // row counts, because every branch of the switch returns.
                for (int i = 0; i < loReleaseHistories.Length; i++)
                {
                    System.Data.DataRow loHistory = loReleaseHistories[i];
                    // For a management value other than "compatible" or "not compatible" the
                    // method returns with the transparent icon and that row's title and value,
                    // while the result text is kept from the stage verdict.
                    lsVerdictImage = "~/Content/images/transparent.png";
                    lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                    lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                    if (loHistory["sCompatibleTitle"].ToString() == "management")
                    {
                        switch (loHistory["sCompatibleValue"].ToString())
                        {
                            case "compatible":
                                lsVerdictImage = "~/Content/images/person_manager_16.png";
                                lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                lsVerdictResult = "compatible";
                                return;
                            case "not compatible":
                                lsVerdictImage = "~/Content/images/person_manager_error_16.png";
                                lsVerdictTitle = loHistory["sCompatibleTitle"].ToString();
                                lsVerdictValue = loHistory["sCompatibleValue"].ToString();
                                lsVerdictResult = "not compatible";
                                return;
                            default:
                                return;
                        }
                        
                    }
                    else
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Uses the caller's open connection, passed by ref, and neither opens nor closes it.
        /// Returns one row per scheduled-date meta entry of the client's tickets, with display
        /// helper columns filled in.
        /// </summary>
        public System.Data.DataTable GetRobotReservation(string lsClientId, ref elements.clsDB lcDB)
        {
            System.Data.DataTable loPC = new System.Data.DataTable();
            // All computers of the client are loaded, deleted ones included, as a lookup from
            // computer id to name.
            loPC = lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [clientid]='" + EscapeSqlValue(lsClientId) + "'", true);
            System.Data.DataTable loTable = new System.Data.DataTable();
            string lsQuery = "";
            // Each row is a 'scheduleddate' meta entry. The correlated subqueries add that
            // ticket's computerid, scheduledtime and scheduleddate values as columns.
            lsQuery += "select *, ";
			lsQuery += "(SELECT TOP(1) [sValue] FROM [tic_ticketmeta] [sub] WHERE [sub].[ticketid]=[tic_TicketMeta].[ticketid] AND [sName]='computerid') [computerid], ";
			lsQuery += "(SELECT TOP(1) [sValue] FROM [tic_ticketmeta] [sub] WHERE [sub].[ticketid]=[tic_TicketMeta].[ticketid] AND [sName]='scheduledtime') [scheduledtime], ";
			lsQuery += "(SELECT TOP(1) [sValue] FROM [tic_ticketmeta] [sub] WHERE [sub].[ticketid]=[tic_TicketMeta].[ticketid] AND [sName]='scheduleddate') [scheduleddate] ";
			lsQuery += "from tic_ticketmeta join tic_ticket on tic_ticket.id=tic_TicketMeta.ticketId ";
            // DeployID is converted to text so it can be compared with the ticket's TargetValue.
            // The left outer joins keep tickets without a matching deployment, whose package,
            // software and manufacturer columns stay null.
            lsQuery += "left outer join pe_DeployXML ON CONVERT(nvarchar(36),pe_DeployXML.DeployID)=tic_ticket.TargetValue ";
            lsQuery += "left outer join pe_Release on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            lsQuery += "left outer join pe_Package on pe_Release.PackageID=pe_Package.PackageID ";
            lsQuery += "left outer join pe_Software on pe_Software.SoftwareId=pe_Package.SoftwareID ";
            lsQuery += "left outer join pe_Manufacturer on pe_Manufacturer.ManufacturerId=pe_Software.ManufacturerID ";
            lsQuery += "where sname='scheduleddate' and tic_Ticket.clientid='" + EscapeSqlValue(lsClientId) + "'";

            loTable = lcDB.GetDataTable(lsQuery, true);

            // Helper columns are added after loading so the caller can show formatted values next
            // to the raw meta strings.
            loTable.Columns.Add("dTicketFrom", typeof(DateTime));
            loTable.Columns.Add("dTicketEnd", typeof(DateTime));
            loTable.Columns.Add("shelper_from", typeof(string));
            loTable.Columns.Add("shelper_pc", typeof(string));
            loTable.Columns.Add("shelper_to", typeof(string));
            loTable.Columns.Add("shelper_subject", typeof(string));
            foreach (System.Data.DataRow loRow in loTable.Rows)
            {
                try
                {
                    // sValue is the scheduled date itself, since the WHERE clause keeps only
                    // 'scheduleddate' rows. It is parsed with the current culture, and a value
                    // that does not parse skips all helpers of that row through the outer catch.
                    loRow["dTicketFrom"] = Convert.ToDateTime(loRow["sValue"].ToString());
                    // Formatted as two-digit day, two-digit month and four-digit year, separated
                    // by dots.
                    loRow["shelper_from"] = ((DateTime)loRow["dTicketFrom"]).ToString("dd.MM.yyyy");
                    try
                    {
                        // When no computer has this id, indexing the empty Select result throws,
                        // the catch swallows it and shelper_pc stays null.
                        loRow["shelper_pc"] = loPC.Select("id='" + loRow["computerid"].ToString() + "'")[0]["name"].ToString();
                    }
                    catch { }
                    try
                    {
                        // Manufacturer, product, version and release name are joined with single
                        // spaces. Null parts become empty strings, so rows without a deployment
                        // get a subject of spaces only.
                        loRow["shelper_subject"] = loRow["ManufacturerTitle"].ToString() + " " + loRow["Product"].ToString() + " " + loRow["Version"].ToString() + " " + loRow["ReleaseName"].ToString();
                    }
                    catch { }
                }
                catch { }
            }
            // The returned table belongs to the caller. Rows whose date failed to parse are still
            // included, with empty helper columns.
            return loTable;
        }
    }
}

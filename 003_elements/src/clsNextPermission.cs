/*
 * Looks up a user's role ids for a client in the database and turns them into a numeric rank.
 * GetRolesFromDB fills four role ids through ref parameters, first from cus_ClientsRelation. When
 * that leaves all four empty, it repeats the lookup on cus_ClientsRelationAD. GetNumericRole then
 * maps those ids to iorder values in a role table supplied by the caller. It returns the higher of
 * the general rank and the rank for the requested area.
 */
using System;
using System.Data;

using WelraNex;

namespace elements
{
    public class clsNextPermission
    {


        /// <summary>
        /// When no row matches, the ref parameters keep whatever the caller passed in. The AD table
        /// is only tried when all four equal "" afterwards, so callers should start them as empty
        /// strings; a null start value skips that fallback.
        /// </summary>
        public static void GetRolesFromDB(string lsConnectionString, string lsUserId, string lsClientId, string lsAuthType, ref string lsRoleGeneralId, ref string lsRoleShopId, ref string lsRoleDeliveriesId, ref string lsRoleRobotId)
        {

            clsDB localDB = new clsDB("");
            localDB.ConnectionString = lsConnectionString;
            localDB.TimeOut = 1800;
            localDB.Connected = true;

            string lsSql;
            lsSql = "select * ";
            lsSql = lsSql + "from ";
            lsSql = lsSql + "cus_ClientsRelation ";
            lsSql = lsSql + "where cus_ClientsRelation.user_id='" + SqlQuote(lsUserId) + "' ";
            lsSql = lsSql + "and client_id='" + SqlQuote(lsClientId) + "'";

            writeToLogFile("getrolesfromdb " + lsSql);

            // Each returned row overwrites all four ids, so with several rows for this user and
            // client the last row wins.
            foreach (DataRow Row in localDB.GetDataTable(lsSql, true).Rows)
            {
                lsRoleGeneralId = Row["role_id"].ToString();
                lsRoleShopId = Row["shoprole_id"].ToString();
                lsRoleDeliveriesId = Row["deliveriesrole_id"].ToString();
                lsRoleRobotId = Row["tracesrole_id"].ToString();
            }

            lsSql = "select * ";
            lsSql = lsSql + "from ";
            lsSql = lsSql + "cus_ClientsRelation ";
            lsSql = lsSql + "where cus_ClientsRelation.user_id='" + SqlQuote(lsUserId) + "' ";
            // This query does not filter by client. It checks whether the user holds this fixed
            // role_id under any client, and a hit replaces only the general id, setting it to that
            // role_id.
            lsSql = lsSql + "and role_id='4918A016-D369-4375-AB13-1C5D0E4A8BC4'";

            writeToLogFile("getrolesfromdb2 " + lsSql);
            foreach (DataRow Row in localDB.GetDataTable(lsSql, true).Rows)
            {
                lsRoleGeneralId = Row["role_id"].ToString();
            }


            // The check sees the results of both queries above, so a hit on the fixed role alone
            // is enough to skip the AD table.
            if (lsRoleGeneralId == "" && lsRoleShopId == "" && lsRoleDeliveriesId == "" && lsRoleRobotId == "")
            {
                lsSql = "select * ";
                lsSql = lsSql + "from ";
                lsSql = lsSql + "cus_ClientsRelationAD ";
                lsSql = lsSql + "where cus_ClientsRelationAD.user_id='" + SqlQuote(lsUserId) + "' ";
                lsSql = lsSql + "and client_id='" + SqlQuote(lsClientId) + "'";

                writeToLogFile("secondpass getrolesfromdb " + lsSql);

                foreach (DataRow Row in localDB.GetDataTable(lsSql, true).Rows)
                {
                    lsRoleGeneralId = Row["role_id"].ToString();
                    lsRoleShopId = Row["shoprole_id"].ToString();
                    lsRoleDeliveriesId = Row["deliveriesrole_id"].ToString();
                    lsRoleRobotId = Row["tracesrole_id"].ToString();
                }

                lsSql = "select * ";
                lsSql = lsSql + "from ";
                lsSql = lsSql + "cus_ClientsRelationAD ";
                lsSql = lsSql + "where cus_ClientsRelationAD.user_id='" + SqlQuote(lsUserId) + "' ";
                lsSql = lsSql + "and role_id='4918A016-D369-4375-AB13-1C5D0E4A8BC4'";

                writeToLogFile("getrolesfromdb2 " + lsSql);
                foreach (DataRow Row in localDB.GetDataTable(lsSql, true).Rows)
                {
                    lsRoleGeneralId = Row["role_id"].ToString();
                }
            }

            writeToLogFile("returning " + lsRoleGeneralId + "-" + lsRoleShopId + "-" + lsRoleDeliveriesId + "-" + lsRoleRobotId);
            // The connection opened at the start is closed after the last query.
            localDB.Connected = false;
            localDB = null;

        }

        /// <summary>
        /// Each apostrophe is doubled so the value stays inside its SQL string literal, for example
        /// a'b becomes a''b; null becomes an empty string.
        /// </summary>
        private static string SqlQuote(string lsValue)
        {
            return (lsValue ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Each rank starts at -1. It is set from the iorder of a row whose lower-cased RoleId
        /// equals the id passed in, so ids must be given in lower case to match. The table needs
        /// RoleId and iorder columns and is not reassigned.
        /// </summary>
        public static int GetNumericRole(string lsRoleGeneralId, string lsRoleShopId, string lsRoleDeliveriesId, string lsRoleRobotId, string lsRoleType, ref DataTable loRoleTable)
        {

            int retValue = -1;
            int liRoleShop = -1;
            int liRoleDeliveries = -1;
            int liRoleRobot = -1;
            int liRoleGeneral = -1;

            foreach (DataRow row in loRoleTable.Rows)
            {

                // An iorder that Convert.ToInt32 cannot convert, such as DBNull, throws and is
                // caught. That rank then keeps its earlier value.
                if (row["RoleId"].ToString().ToLower() == lsRoleShopId)
                {
                    try
                    {
                        liRoleShop = Convert.ToInt32(row["iorder"]);
                    }
                    catch
                    {

                    }
                }

                if (row["RoleId"].ToString().ToLower() == lsRoleDeliveriesId)
                {
                    try
                    {
                        liRoleDeliveries = Convert.ToInt32(row["iorder"]);
                    }
                    catch
                    {

                    }
                }

                if (row["RoleId"].ToString().ToLower() == lsRoleRobotId)
                {
                    try
                    {
                        liRoleRobot = Convert.ToInt32(row["iorder"]);
                    }
                    catch
                    {

                    }
                }

                if (row["RoleId"].ToString().ToLower() == lsRoleGeneralId)
                {
                    try
                    {
                        liRoleGeneral = Convert.ToInt32(row["iorder"]);
                    }
                    catch
                    {

                    }
                }


            }

            // Only "shop", "deliveries" and "robot" select an area rank; any other type leaves
            // retValue at -1.
            switch (lsRoleType)
            {
                case "shop": { retValue = liRoleShop; break; }
                case "deliveries": { retValue = liRoleDeliveries; break; }
                case "robot": { retValue = liRoleRobot; break; }
            }

            // The result is the larger of the two ranks. For example, shop 3 with general 5 and
            // type "shop" gives 5, an unknown type with general 5 gives 5, and no matching rows
            // gives -1.
            if (liRoleGeneral > retValue)

            {
                retValue = liRoleGeneral;

            }


            return retValue;



        }

        public static void writeToLogFile(string logMessage)
        {
            // Every query text and the final role ids from GetRolesFromDB go to this one log at
            // info level.
            ClueLog.log(logMessage, ClueLogLevel._2_INFO, "%temp%\\nextpermission.log", "", false);
        }






    }





}

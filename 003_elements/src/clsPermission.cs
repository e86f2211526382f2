using System;
using System.Data;

namespace elements
{
    /// <summary>
    /// Evaluates one item of content\permission.xml for a user's roles and licences. The file
    /// holds the tables role (roleid, roletype, iorder, rolenameen, rolenamede), license
    /// (licenseid, licensetype, licensename), permission (permissionid, item, roletype,
    /// descriptionen, descriptionde), permissioncontent (roleid, permissionid, value) and
    /// licensecontent (licenseid, permissionid, value), as edited in permissionGetHTMLItems. A
    /// value starting with "e" enables, "h" or an empty cell hides.
    /// </summary>
    public class clsPermission
    {
        /// <summary>
        /// Returns "enabled" when a role and a licence of the user both enable the item, else
        /// "hidden". The ids come in the order getRolesAndLicensesFromDB returns them. A
        /// permission row of roletype "shop", "deliveries" or "robot" is checked against that
        /// role and licence; roletype "global" against all of them.
        /// </summary>
        public static string GetItemState(string lsItem, string lsGlobalRoleId, string lsShopRoleId, string lsDeliveriesRoleId, string lsRobotRoleId, string lsShopLicenseId, string lsDeliveriesLicenseId, string lsRobotLicenseId, ref DataSet loPermissions)
        {
            if (loPermissions == null || loPermissions.Tables["permission"] == null)
            {
                return "hidden";
            }
            foreach (DataRow loPermission in loPermissions.Tables["permission"].Select("item='" + (lsItem ?? "").Replace("'", "''") + "'"))
            {
                string[] lsRoles;
                string[] lsLicenses;
                switch (loPermission["roletype"].ToString().ToLower())
                {
                    case "shop":
                        lsRoles = new string[] { lsShopRoleId };
                        lsLicenses = new string[] { lsShopLicenseId };
                        break;
                    case "deliveries":
                        lsRoles = new string[] { lsDeliveriesRoleId };
                        lsLicenses = new string[] { lsDeliveriesLicenseId };
                        break;
                    case "robot":
                        lsRoles = new string[] { lsRobotRoleId };
                        lsLicenses = new string[] { lsRobotLicenseId };
                        break;
                    default:
                        lsRoles = new string[] { lsGlobalRoleId, lsShopRoleId, lsDeliveriesRoleId, lsRobotRoleId };
                        lsLicenses = new string[] { lsShopLicenseId, lsDeliveriesLicenseId, lsRobotLicenseId };
                        break;
                }
                string lsPermissionId = loPermission["permissionid"].ToString();
                if (IsEnabled(loPermissions.Tables["permissioncontent"], "roleid", lsRoles, lsPermissionId) &&
                    IsEnabled(loPermissions.Tables["licensecontent"], "licenseid", lsLicenses, lsPermissionId))
                {
                    return "enabled";
                }
            }
            return "hidden";
        }

        private static bool IsEnabled(DataTable loContent, string lsIdColumn, string[] lsIds, string lsPermissionId)
        {
            if (loContent == null)
            {
                return false;
            }
            foreach (string lsId in lsIds)
            {
                if (string.IsNullOrEmpty(lsId))
                {
                    continue;
                }
                foreach (DataRow loRow in loContent.Select(lsIdColumn + "='" + lsId.Replace("'", "''") + "' and permissionid='" + lsPermissionId.Replace("'", "''") + "'"))
                {
                    if (loRow["value"].ToString().StartsWith("e"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

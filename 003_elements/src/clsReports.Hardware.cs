/*
 * Supplies a fixed list of computer type names as a one-column DataTable, built fresh on each call
 * with its rows added in a set order.
 */
using System.Data;


namespace elements
{
    public partial class clsWebElements
    {
        public static DataTable reportHardwareGetDataTableComputerType()
        {
            // The table has a single string column, "name". Callers read each type through that
            // column name and get no key or id column.
            DataTable ldataTable = new DataTable()
            {
                Columns =
                {
                    { "name", typeof(string) }
                }
            };

            //'Desktop', 'Workstation', 'Notebook', 'Tablet', 'Server', 'AppleDesktop', 'AppleNotebook', 'Virtual', 'iPhone', 'iPad', 'Hololens'

            DataRow ldataRow = ldataTable.NewRow();
            // Rows are appended in the order shown, so Desktop is row 0 and Hololens is row 10.
            // Anything that binds the table sees them in that order.
            ldataRow["name"] = "Desktop";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "Workstation";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "Notebook";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "Tablet";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "Server";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "AppleDesktop";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "AppleNotebook";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "Virtual";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "iPhone";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "iPad";
            ldataTable.Rows.Add(ldataRow);

            ldataRow = ldataTable.NewRow();
            ldataRow["name"] = "Hololens";
            ldataTable.Rows.Add(ldataRow);

            // A new table is built on every call, so a caller can add or remove rows without
            // changing what the next caller receives.
            return ldataTable;
        }
    }
}

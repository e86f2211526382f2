using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using WelraNex;

namespace elements
{
	/// <summary>
	/// Class encapsulating specific database objects.
	/// </summary>
	public class clsDB
	{
		#region Variables

		/// <summary>
		/// Tracks whether Connected=true succeeded. It is set only by the Connected setter, never
		/// from the live SqlConnection state.
		/// </summary>
		private bool cbConnected;
		private string csServerName = "";
		private string csUser = "";
		private string csPassword = "";
		private string csDatabase = "";
		private string csCompactDatabase = "";
		/// <summary>
		/// Any value other than "compact" is treated as SQL Server throughout this class.
		/// </summary>
		private string csDatabaseType = "mssql"; // acceptable values -> "mssql", "compact"
		/// <summary>
		/// This one value is read two ways. CommandTimeout and BulkCopyTimeout take it as seconds,
		/// so 1800 is 30 minutes. Every retry window adds it as milliseconds, so 1800 is 1.8
		/// seconds.
		/// </summary>
		private int ciTimeout = 1800;
		/// <summary>
		/// Replaced by a fresh instance on each connect, because disconnecting disposes it.
		/// </summary>
		private SqlConnection coConnection = new SqlConnection();

        #endregion

        #region Constructor/Destructor
        /// <summary>
        /// Class constructor.
        /// </summary>
        public clsDB(string lsLog4NetConfigFile = "")
		{
            // we need something simple that does not log stuff
            if(lsLog4NetConfigFile != "")
            {
                // An empty path skips logging configuration. Clone relies on this to build a copy
                // without reconfiguring logging.
                WelraNex.ClueLog.config(lsLog4NetConfigFile);
            }

        }
		#endregion
		#region Properties

		/// <summary>
		/// Gets/sets the server name.
		/// </summary>
		public string ServerName
		{
			get
			{
				return csServerName;
			}

			set
			{
				csServerName = value;
			}
		}

		/// <summary>
		/// Gets/sets the database user.
		/// </summary>
		public string User
		{
			get
			{
				return csUser;
			}

			set
			{
				csUser = value;
			}
		}

		/// <summary>
		/// Gets/sets the user's password.
		/// </summary>
		public string Password
		{
			get
			{
				return csPassword;
			}

			set
			{
				csPassword = value;
			}
		}

		/// <summary>
		/// Gets/sets the database.
		/// </summary>
		public string Database
		{
			get
			{
				return csDatabase;
			}

			set
			{
				csDatabase = value;
			}
		}

        /// <summary>
        /// Gets/sets the compact database.
        /// </summary>
        public string CompactDatabase
		{
			get
			{
				return csCompactDatabase;
			}

			set
			{
				csCompactDatabase = value;
			}
		}


        public string DatabaseType
		{
			get
			{
				return csDatabaseType;
			}

			set
			{
				csDatabaseType = value;
			}
		}
		/// <summary>
		/// Get/sets the connection timeout in seconds.
		/// </summary>
		public int TimeOut
		{
			get
			{
				return ciTimeout;
			}

			set
			{
				ciTimeout = value;
			}
		}

		/// <summary>
		/// Gets/sets the connection string.
		/// </summary>
		public string ConnectionString
		{
			// Builds one of four shapes. "compact" uses only the file path. A server name
			// containing "tcp:" gets the Server=/Encrypt=True form. Other servers with a user get
			// SQL authentication with a pool of 20 to 100. An empty user gets Integrated Security.
			get
			{
				string lsConnectionString = "";
				if (csDatabaseType == "compact")
				{
					lsConnectionString = "Data Source=" + csCompactDatabase + ";Persist Security Info=False;";
				}
				else
				{
					if (csUser != "")
					{
						if (csServerName.Contains("tcp:"))
						{
							lsConnectionString = "";
							lsConnectionString += "Server=" + csServerName + ";Database=" + csDatabase + ";User ID=" + csUser + ";Password=" + csPassword + ";Trusted_Connection=False;Encrypt=True;";
						}
						else
						{
							lsConnectionString = "Data Source=" + csServerName + ";Initial Catalog=" + csDatabase + ";User Id=" + csUser + ";Password=" + csPassword + ";Pooling=true;Min Pool Size=" + 20 + ";Max Pool Size=" + 100;
						}
					}
					else
					{
						lsConnectionString = "Data Source=" + csServerName + ";Initial Catalog=" + csDatabase + ";Integrated Security=SSPI";
					}
				}

				return lsConnectionString;
			}

			// Reads only the Data Source, Initial Catalog, User Id and Password keys. A string in
			// the "Server=... User ID=" form leaves ServerName empty, because "Server" is not
			// searched. DatabaseType and CompactDatabase are untouched.
			set
			{
				// Populate the variables from the string provided
				csServerName = GetArgumentFromConnectionString(value, "Data Source");
				csDatabase = GetArgumentFromConnectionString(value, "Initial Catalog");
				csUser = GetArgumentFromConnectionString(value, "User Id");
				csPassword = GetArgumentFromConnectionString(value, "Password");
			}
		}

		/// <summary>
		/// Gets an argument value from the server's <paramref name="lsConnectionString"/> within <paramref name="lsArgument"/>.
		/// </summary>
		/// <param name="lsConnectionString">The connection string containing all arguments.</param>
		/// <param name="lsArgument">The argument to search.</param>
		/// <returns>
		/// If found, the portion of the <paramref name="lsConnectionString"/> containing the argument <paramref name="lsArgument"/>, empty string otherwise.
		/// </returns>
		private string GetArgumentFromConnectionString(string lsConnectionString, string lsArgument)
		{
			string lsRetVal = "";
			// The match ignores case and takes the first occurrence of the key anywhere in the
			// string.
			if (lsConnectionString.ToLower().IndexOf(lsArgument.ToLower(), 0) >= 0)
			{
				try
				{
					// Keeps everything from the key onward. For "Data Source=srv;Initial
					// Catalog=db" with "Data Source", this gives "Data Source=srv;Initial
					// Catalog=db".
					lsRetVal = lsConnectionString.Substring(lsConnectionString.ToLower().IndexOf(lsArgument.ToLower(), 0));
				}
				catch
				{
				}

				// Check for the "=" sign
				if (lsRetVal.IndexOf("=") > 0)
				{
					// Drops the key and "=". The example becomes "srv;Initial Catalog=db".
					lsRetVal = lsRetVal.Substring(lsRetVal.IndexOf("=") + 1);
				}

				// Check for the ";"
				if (lsRetVal.IndexOf(";") > 0)
				{
					// Cuts at the next ";". The example becomes "srv". A value that is the last
					// argument keeps its full tail.
					lsRetVal = lsRetVal.Substring(0, lsRetVal.IndexOf(";"));
				}
			}

			// Returns "" when the key is absent.
			return lsRetVal;
		}

		/// <summary>
		/// Gets/sets a value indicating whether the object is connected to the database.
		/// </summary>
		/// <remarks>
		/// If value is set to true, will try to connect with the database and return the result, false otherwise.
		/// If the value is set to false, it will disconnect from the database.
		/// </remarks>
		public bool Connected
		{
			// Get
			get
			{
				return cbConnected;
			}

			// Set
			set
			{
				// Check if connecting/disconnecting
				if (value)
				{
					// Check if already connected
					if (csDatabaseType != "compact")
					{
						// Connecting while already flagged as connected, or while the connection
						// is not Closed, does nothing.
						if (cbConnected == false)
						{
							if (coConnection.State == ConnectionState.Closed)
							{
								// Connect
								coConnection = new SqlConnection();
								coConnection.ConnectionString = ConnectionString;
								// try to connect for Timeout, before giving up
								DateTime startTime = DateTime.Now;
								// Retries Open every 500 ms until it succeeds or the window ends.
								// Open failures are swallowed here. The result is judged only by
								// State below.
								do
								{
									try
									{
										coConnection.Open();
									}
									catch (Exception e)
									{
										Thread.Sleep(500);
									}
								}
								while ((coConnection.State != ConnectionState.Open) && (!(startTime.AddMilliseconds(ciTimeout) < DateTime.Now)));

								// we can get here with connection not open and connect still running
								// so wait till timeout or open
								startTime = DateTime.Now;
								// A second window of the same length gives a connection that is
								// not yet open more time before it is given up.
								do
								{
									if (coConnection.State != ConnectionState.Open)
									{
										Thread.Sleep(500);
									}
								}
								while ((coConnection.State != ConnectionState.Open) && (!(startTime.AddMilliseconds(ciTimeout) < DateTime.Now)));

								if (coConnection.State == ConnectionState.Open)
								{
									cbConnected = true;
									// Runs after the flag is set, because ExecuteCommand runs
									// nothing while Connected is false.
									ExecuteCommand("SET NOCOUNT ON");
								}
								else
								{
									// Failing to connect throws nothing. Callers must read
									// Connected afterwards.
									cbConnected = false;
								}
							}
						}
					}

				}
				else if (csDatabaseType == "compact")
				{
					// For "compact" there is no real connection, so disconnecting only clears the
					// flag.
					if (cbConnected == true)
					{
						try
						{
							cbConnected = false;
						}
						catch (Exception ex)
						{
						}

						GC.Collect();
					}
				}
				else
				{
					// Disconnect
					try
					{
						coConnection.Close();
					}
					catch (Exception e)
					{
					}

					// Disposes the connection, so the next connect must build a new SqlConnection.
					try { coConnection.Dispose(); } catch { }
					GC.Collect();
					cbConnected = false;
				}
			}
		}
		#endregion
		#region Methods

		/// <summary>
		/// Executes the Stored Procedure, SQL or Text Command provided and returns a DataTable containing the values as placed by the query.
		/// </summary>
		/// <param name="lsSQL">String. SQL or Stored procedure</param>
		/// <param name="paramsDict">Dictionary collection of parameters</param>
		/// <returns>DataTable: DataTable containing the query results.</returns>
		public DataTable GetSecureDataTable(string lsSQL, Dictionary<string,string> paramsDict, bool lbEnableConstraints = true)
		{
			// When not connected, this returns an empty table with no columns and raises no error.
			DataTable loTable = new DataTable();

			// Check if connected
			if (cbConnected)
			{
				DataSet loDataSet = new DataSet("dummy");
				SqlCommand loCommand;
				bool lbOkToEnforce = true;
				if (lbEnableConstraints == false)
				{
					loDataSet.EnforceConstraints = false;
					lbOkToEnforce = false;

				}

				DateTime waitstart = DateTime.Now;
				bool gotData = false;
				do
				{
					try
					{
							loCommand = new SqlCommand();
							loCommand.Connection = coConnection;
							loCommand.CommandTimeout = ciTimeout;
							loCommand.CommandText = lsSQL;
							// Every value is passed as a string parameter, so SQL Server converts
							// it to the column type.
							foreach (KeyValuePair<string,string> kvp in paramsDict) {
									loCommand.Parameters.AddWithValue(kvp.Key, kvp.Value);
							}
							SqlDataAdapter loSqlDataAdapter = new SqlDataAdapter(loCommand);

							// FillSchema runs first so that the table gets its key and constraint
							// metadata before Fill. Fill then adds rows under that schema.
							loSqlDataAdapter.FillSchema(loDataSet, SchemaType.Source);
							loSqlDataAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;

							// Set again on each try, because a constraint failure on an earlier
							// try turns enforcement off for the retry.
							if (!lbOkToEnforce) { loDataSet.EnforceConstraints = false; }

							loSqlDataAdapter.Fill(loDataSet);
							gotData = true;

							loCommand.Dispose();
							loSqlDataAdapter.Dispose();

					}
					catch (Exception e)
					{
						bool allDone = false;
						// Sleeps on "is busy" or "not prepared", then retries the whole command
						// inside the time window.
						if (!allDone) { if (e.Message.Contains("is busy") || e.Message.Contains("not prepared")) { Thread.Sleep(500); allDone = true; }}

						// foreign key problems?
						if (!allDone) { if (e.Message.Contains("ailed to enable constraints")) { lbOkToEnforce = false; allDone= true; loDataSet = new DataSet("dummy"); } }
						// only with constraints will this occur
						if (!allDone)
						{
							// A closed connection is reopened and the query retried. If reopening
							// fails, it waits 500 ms and still retries.
							if (e.Message.Contains("current state is closed"))
							{

								try
								{
									coConnection.Open();
								}
								catch (Exception ex)
								{
									Thread.Sleep(500);
								}

								allDone = true;
								gotData = false;
							}
						}

						if (!allDone)
						{
							// log this one
							ClueLog.log(lsSQL, ClueLogLevel._2_INFO);
							ClueLog.log(e.Message, ClueLogLevel._2_INFO);
							// Any other error is logged and ends the loop. The caller receives
							// whatever was filled, possibly an empty table.
							break;
						}
					}
				}
				while ((waitstart.AddMilliseconds(ciTimeout) > DateTime.Now) && (gotData == false));

				// Guarantees Tables[0] exists, so an error or an empty result still yields an
				// empty table.
				if (loDataSet.Tables.Count == 0) { loDataSet.Tables.Add(new DataTable()); }

				try
				{
					// this can happen if data cannot be returned
					if (!lbOkToEnforce) { loDataSet.Tables[0].Constraints.Clear(); }
					// Returns a copy, so the table stays usable after the DataSet is disposed.
					loTable = loDataSet.Tables[0].Copy();
					
				}
				catch (Exception e)
				{
					// clear constraits
					loDataSet.Tables[0].Constraints.Clear();
					// If the copy fails, it is retried with all constraints removed.
					loTable = loDataSet.Tables[0].Copy();
					
				}
				loDataSet.Dispose();
			}

			return loTable;
		}


		/// <summary>
		/// Executes the Stored Procedure, SQL or Text Command provided and returns a DataTable containing
		/// the values as placed by the query.
		/// </summary>
		/// <param name="lsSQL">String. SQL or Stored procedure</param>
		/// <returns>DataTable: DataTable containing the query results.</returns>
		public DataTable GetDataTable(string lsSQL, bool lbEnableConstraints = true)
		{
			DataTable loTable = new DataTable();

			// Logs to the separate db.log file, not the ClueLog default.
			writeToLogFile("start getdatatable " + lsSQL);
			// Check if connected
			if (cbConnected)
			{
				DataSet loDataSet = new DataSet("dummy");
				SqlCommand loCommand;
				bool lbOkToEnforce = true;
				if (lbEnableConstraints == false)
				{
					loDataSet.EnforceConstraints = false;
					lbOkToEnforce = false;

				}

				DateTime waitstart = DateTime.Now;
				bool gotData = false;
				int tryCount = 0;
				do
				{
					if (tryCount > 0)
					{
						writeToLogFile("db count " + tryCount);
					}

					tryCount += 1;

					try
					{
						// For "compact", nothing is queried, so an empty table is returned.
						if (csDatabaseType != "compact")
						{
							loCommand = new SqlCommand();
							loCommand.Connection = coConnection;
							loCommand.CommandTimeout = ciTimeout;
							loCommand.CommandText = lsSQL;
							SqlDataAdapter loSqlDataAdapter = new SqlDataAdapter(loCommand);

							loSqlDataAdapter.FillSchema(loDataSet, SchemaType.Source);
							loSqlDataAdapter.MissingSchemaAction = MissingSchemaAction.AddWithKey;

							if (!lbOkToEnforce) { loDataSet.EnforceConstraints = false; }

							loSqlDataAdapter.Fill(loDataSet);
							gotData = true;

							loCommand.Dispose();
							loSqlDataAdapter.Dispose();

						}
					}
					catch (Exception e)
					{
						writeToLogFile("exception is " + e.Message);
						bool allDone = false;
						if (!allDone) {
							if ((e.Message.Contains("is busy")) || (e.Message.Contains("not prepared")))
							{
								Thread.Sleep(500); allDone = true;
							}
						}

						// foreign key problems?
						if (!allDone) { if (e.Message.Contains("ailed to enable constraints")) { lbOkToEnforce = false; allDone = true; loDataSet = new DataSet("dummy"); } }
						// only with constraints will this occur
						if (!allDone)
						{
							if (e.Message.Contains("current state is closed"))
							{

								try
								{
									if (csDatabaseType != "compact")
									{
										coConnection.Open();
									}
								}
								catch (Exception ex)
								{
									Thread.Sleep(500);
								}

								allDone = true;
								gotData = false;
							}
						}

						if (!allDone)
						{
							// log this one
							ClueLog.log(lsSQL, ClueLogLevel._2_INFO);
							ClueLog.log(e.Message, ClueLogLevel._2_INFO);
							// Errors that are not handled are logged to ClueLog and stop the
							// retries.
							break;
						}
					}
				}
				while ((waitstart.AddMilliseconds(ciTimeout) > DateTime.Now) && (gotData == false));

				if (loDataSet.Tables.Count == 0) { loDataSet.Tables.Add(new DataTable()); }

				try
				{
					// this can happen if data cannot be returned
					if (!lbOkToEnforce) { loDataSet.Tables[0].Constraints.Clear(); }
					loTable = loDataSet.Tables[0].Copy();

				}
				catch (Exception e)
				{
					// clear constraits
					loDataSet.Tables[0].Constraints.Clear();
					loTable = loDataSet.Tables[0].Copy();

				}
				loDataSet.Dispose();
			}

			// Logs the row count, which is 0 when not connected or on failure.
			writeToLogFile("end getdatatable " + loTable.Rows.Count);
			return loTable;
		}

		/// <summary>
		/// Executes the Stored Procedure, SQL or Text Command provided. Useful for INSERT, UPDATE, DELETE or other non-returning Commands.
		/// </summary>
		/// <param name="lsSQL">String. SQL or Stored procedure</param>
		/// <param name="paramsDict">Dictionary collection of parameters</param>
		public void ExecuteSecureCommand(string lsSQL, Dictionary<string,string> paramsDict)
		{
			// Reads the Connected getter, which only reports the flag and never reconnects.
			if (Connected)
			{
				// This DataSet is created and disposed but not used.
				DataSet ds = new DataSet("dummy");
				SqlCommand loCommand;

				loCommand = new SqlCommand();
				loCommand.CommandTimeout = ciTimeout;
				loCommand.Connection = coConnection;
				loCommand.CommandText = lsSQL;
				
				foreach (KeyValuePair<string,string> kvp in paramsDict) {
					loCommand.Parameters.AddWithValue(kvp.Key, kvp.Value);
				}
				DateTime waitstart = DateTime.Now;
				bool gotData = false;
				bool doWait = false;
				do
				{
					try
					{
							// The same command object is reused for each retry, and its parameters
							// stay attached.
							loCommand.ExecuteNonQuery();
							gotData = true;
					}
					catch (Exception e)
					{
						writeToLogFile("error wtih lsSQL " + lsSQL + " " + e.Message);
						// A timeout waits 4 seconds. With the default window of 1.8 seconds, no
						// retry follows.
						if (e.Message.Contains("Timeout expired."))
						{
							Thread.Sleep(4000);
							doWait = true;
							gotData = false;
						}
						if (e.Message.Contains("is busy"))
						{
							// have to wait and do it again
							Thread.Sleep(500);
							doWait = true;
						}
						// "already an object" and "truncated" errors are treated as success. The
						// loop stops and nothing is logged to ClueLog.
						if (e.Message.Contains("is already an object"))
						{
							doWait = true;
							gotData = true;
						}
						if (e.Message.Contains("truncated"))
						{
							doWait = true;
							gotData = true;
						}

						// For statements that mention ele_MSI, an unknown column is also treated
						// as success.
						if (e.Message.Contains("Invalid column name") && lsSQL.Contains("ele_MSI"))
						{
							doWait = true;
							gotData = true;
						}


						if (e.Message.Contains("current state is closed"))
						{

							try
							{
								coConnection.Open();
							}
							catch (Exception ex)
							{
								Thread.Sleep(500);
							}

							doWait = true;
							gotData = false;
						}

						if (!doWait)
						{
							// log this one
							ClueLog.log(lsSQL, ClueLogLevel._2_INFO);
							// Carriage returns are stripped so the message is logged on a single
							// line.
							ClueLog.log(e.Message.Replace("\r", ""), ClueLogLevel._2_INFO);
							break;
						}
					}
				}
				while ((waitstart.AddMilliseconds(ciTimeout) > DateTime.Now) && !gotData);

				loCommand.Dispose();
				ds.Dispose();
			}
		}



		/// <summary>
		/// Executes the Stored Procedure, SQL or Text Command provided. Useful for INSERT, UPDATE, DELETE or other non-returning Commands.
		/// </summary>
		/// <param name="lsSQL">String. SQL or Stored procedure</param>
		public void ExecuteCommand(string lsSQL)
		{
			if (Connected)
			{
				DataSet ds = new DataSet("dummy");
				SqlCommand loCommand;

				loCommand = new SqlCommand();
				loCommand.CommandTimeout = ciTimeout;
				loCommand.Connection = coConnection;
				loCommand.CommandText = lsSQL;

				

				DateTime waitstart = DateTime.Now;
				bool gotData = false;
				bool doWait = false;
				do
				{
					try
					{
						// For "compact", the command is skipped and treated as done.
						if (csDatabaseType == "compact")
						{
							gotData = true;
						}
						else
						{
							loCommand.ExecuteNonQuery();
							gotData = true;
						}
					}
					catch (Exception e)
					{
						// The same error handling as ExecuteSecureCommand, for commands without
						// parameters.
						if (e.Message.Contains("Timeout expired.")) { Thread.Sleep(4000); doWait = true; gotData = false;  }
						if (e.Message.Contains("is busy")) { Thread.Sleep(500); doWait = true; }
						if (e.Message.Contains("is already an object")) { doWait = true; gotData = true; }
						if (e.Message.Contains("truncated")) { doWait = true; gotData = true; }

						if (e.Message.Contains("Invalid column name") && lsSQL.Contains("ele_MSI")) { doWait = true; gotData = true; }


						if (e.Message.Contains("current state is closed"))
						{

							try
							{
								if (csDatabaseType != "compact")
								{
									coConnection.Open();
								}
							}
							catch (Exception ex)
							{
								Thread.Sleep(500);
							}

							doWait = true;
							gotData = false;
						}

						if (!doWait)
						{
							// log this one
							ClueLog.log(lsSQL, ClueLogLevel._2_INFO);
							ClueLog.log(e.Message.Replace("\r", ""), ClueLogLevel._2_INFO);
							break;
						}
					}
				}
				while ((waitstart.AddMilliseconds(ciTimeout) > DateTime.Now) && (gotData==false));

				loCommand.Dispose();
				ds.Dispose();
			}
		}
		/// <summary>
		/// DeleteRow
		/// </summary>
		/// <param name="loDataRow"></param>
		/// <param name="lsTableName"></param>
		/// <returns></returns>
		public bool DeleteRow(DataRow loDataRow, string lsTableName)
		{
			// can only implement this if primary keys have been defined
			DataColumn[] loPrimaryKeyColumns = loDataRow.Table.PrimaryKey;
			string lsSQL = "";
			List<DataColumn> loColumns = new List<DataColumn>();
			List<string> lsColumns = new List<string>();
			List<string> lsAutoKeyColumns = new List<string>();
			// get columns
			if (loPrimaryKeyColumns.Length > 0)
			{
				foreach (DataColumn lsKeyColumn in loPrimaryKeyColumns)
				{
					if (lsKeyColumn.AutoIncrement) { lsAutoKeyColumns.Add(lsKeyColumn.ColumnName.ToString()); }
					if (!lsKeyColumn.AutoIncrement) { lsColumns.Add(lsKeyColumn.ColumnName.ToString()); }
				}
			}

			// A random name with the dashes removed, so it is valid inside the brackets of
			// BEGIN/COMMIT TRANSACTION.
			Guid llTransactionGuid = Guid.NewGuid();
			string lsTransactionGuid = llTransactionGuid.ToString().Replace("-", "");

			ExecuteCommand("BEGIN TRANSACTION [" + lsTransactionGuid + "]");

			Dictionary<string, string> loParams = new Dictionary<string, string>();
			// Auto-increment keys come first, then the other keys, numbered by count. Keys (id,
			// code) with id auto give "[id]=@p0 AND [code]=@p1".
			lsSQL = "DELETE FROM [" + lsTableName + "] WHERE ";
			foreach (string lsColumn in lsAutoKeyColumns)
			{
				if (loParams.Count > 0) lsSQL += "AND ";
				string lsParam = "@p" + loParams.Count;
				lsSQL += "[" + lsColumn + "]=" + lsParam + " ";
				loParams.Add(lsParam, loDataRow[lsColumn].ToString());
			}
			foreach (string lsColumn in lsColumns)
			{
				if (loParams.Count > 0) lsSQL += "AND ";
				string lsParam = "@p" + loParams.Count;
				lsSQL += "[" + lsColumn + "]=" + lsParam + " ";
				loParams.Add(lsParam, loDataRow[lsColumn].ToString());
			}

			ExecuteSecureCommand(lsSQL, loParams);

			ExecuteCommand("COMMIT TRANSACTION [" + lsTransactionGuid + "]");

			// Returns true whatever the delete did.
			return true;
		}


		/// <summary>
		/// Opens its own connection from ConnectionString, so it does not depend on Connected.
		/// Errors are swallowed and the result is always true.
		/// </summary>
		public bool BulkCopy(DataTable loDataTable, string lsTargetTable, bool keepNulls)
		{

			if (csDatabaseType != "compact") {



				try
				{
					var mysqlBulkCopy = new SqlBulkCopy(this.ConnectionString)
					{
						DestinationTableName = lsTargetTable,
						BulkCopyTimeout = ciTimeout
					};

					

					mysqlBulkCopy.WriteToServer(loDataTable);
				}
				catch
				{
				}
			}

			return true;
		}

		/// <summary>
		/// ModifyRow - can only work on datarows with primary key
		/// </summary>
		/// <param name="loDataRow"></param>
		/// <param name="lsTableName"></param>
		/// <returns></returns>
		public bool ModifyRow(DataRow loDataRow, string lsTableName)
		{
			// can only implement this if primary keys have been defined

			List<DataColumn> loColumns = new List<DataColumn>();
			List<string> keyColumns = new List<string>();
			List<string> keyAutoColumns = new List<string>();
			
			string lsSQL = "";
			string lsValue = "";

			// get columns
			DataColumn[] loPrimaryKeyColumns = loDataRow.Table.PrimaryKey;
			if (loPrimaryKeyColumns.Length > 0) {
				foreach (DataColumn lsKeyColumn in loPrimaryKeyColumns) {

					if (lsKeyColumn.AutoIncrement) { keyAutoColumns.Add(lsKeyColumn.ColumnName.ToString()); }
					else { keyColumns.Add(lsKeyColumn.ColumnName.ToString()); }
				}
				
			}

			foreach (DataColumn lsColumn in loDataRow.Table.Columns)
			{
				loColumns.Add(lsColumn);
			}

			Guid llTransactionGuid = Guid.NewGuid();
			string lsTransactionGuid = llTransactionGuid.ToString().Replace("-", "");

			// Select the matching record
			Dictionary<string, string> loKeyParams = new Dictionary<string, string>();
			lsSQL = "SELECT * FROM [" + lsTableName + "] WHERE ";
			foreach (string column in keyAutoColumns)
			{
				if (loKeyParams.Count > 0) lsSQL += "AND ";
				string lsParam = "@p" + loKeyParams.Count;
				lsSQL += "[" + column + "]=" + lsParam + " ";
				loKeyParams.Add(lsParam, loDataRow[column].ToString());
			}
			foreach (string column in keyColumns)
			{
				if (loKeyParams.Count > 0) lsSQL += "AND ";
				string lsParam = "@p" + loKeyParams.Count;
				lsSQL += "[" + column + "]=" + lsParam + " ";
				loKeyParams.Add(lsParam, loDataRow[column].ToString());
			}

			DataTable loDataTable;
			// No key columns leave the WHERE empty, so a select that matches nothing is used
			// instead.
			if (lsSQL.EndsWith("WHERE ")) {
				loDataTable = GetDataTable("SELECT * FROM [" + lsTableName + "] WHERE 1=2",true);
			}
			else { 
			loDataTable = GetSecureDataTable(lsSQL, loKeyParams);
			}

			if (loDataTable.Rows.Count > 0)
			{
				// Matching row found - save its values
				DataRow loExistingRow = loDataTable.Rows[0];
				Dictionary<string, string> loParams = new Dictionary<string, string>();

				// Parameters are named @v0, @v1, ... by their order of addition. SET and WHERE
				// share one dictionary, so the numbers never repeat.
				lsSQL = "UPDATE [" + lsTableName + "] WITH (ROWLOCK) SET ";
				foreach (DataColumn lsColumn in loColumns)
				{
					// Only edit the non Key columns
					if (	!keyColumns.Contains(lsColumn.ColumnName.ToString()) & (!keyAutoColumns.Contains(lsColumn.ColumnName.ToString())))
					{
						switch (lsColumn.DataType.ToString())
						{
							case "System.Guid":
								{
									// An empty Guid, including DBNull, is written as SQL NULL, not
									// as an empty string.
									lsValue = "NULL";
									if (loDataRow[lsColumn.ColumnName].ToString() != "") { lsValue = "@v" + loParams.Count; loParams.Add(lsValue, loDataRow[lsColumn.ColumnName].ToString()); }
									lsSQL += "[" + lsColumn.ColumnName + "]=" + lsValue + ", ";
								}
								break;

							case "System.DateTime":
								DateTime ldDateTime;
								lsValue = "";
								try
								{
									// The value is parsed through its string form with the current
									// culture. Anything unparsable becomes NULL. A valid value is
									// sent in ISO form such as 2020-01-31T13:45:00, with the
									// seconds truncated.
									ldDateTime = Convert.ToDateTime(loDataRow[lsColumn.ColumnName].ToString());
									lsValue = "@v" + loParams.Count;
									loParams.Add(lsValue, ldDateTime.ToString("yyyy-MM-ddTHH:mm:ss"));
								}
								catch (Exception e)
								{
									lsValue = "NULL";
								}

								lsSQL += "[" + lsColumn.ColumnName + "]=" + lsValue + ", ";
								break;

							case "System.Int32":
								lsValue = "NULL";
								
								// An empty Int32 becomes NULL. Any other value is passed as its
								// string.
								if (loDataRow[lsColumn.ColumnName].ToString() != "") { lsValue = "@v" + loParams.Count; loParams.Add(lsValue, loDataRow[lsColumn.ColumnName].ToString()); }
								lsSQL += "[" + lsColumn.ColumnName + "]=" + lsValue + ", ";
								
								
								break;
							default:
								lsValue = "@v" + loParams.Count;
								// Newlines are removed from every other type before it is saved.
								loParams.Add(lsValue, loDataRow[lsColumn.ColumnName].ToString().Replace("\n", ""));
								lsSQL += "[" + lsColumn.ColumnName + "]=" + lsValue + ", ";
								break;
						}
					}
				}
				// Removes the last ", ". If no column remains outside the key, the statement is
				// left with an empty SET.
				if (lsSQL.EndsWith(", ")) lsSQL = lsSQL.Substring((0), lsSQL.Length - 2);

				// Where the primary keys are the same as before - lest the editor changed a primary key as well as other values
				lsSQL += " WHERE 1=1 AND ";
				foreach (DataColumn lsColumn in loColumns)
				{
					// Non-Guid keys are matched on the values read back from the database. Guid
					// keys are matched on the row's own values.
					if (keyColumns.Contains(lsColumn.ColumnName.ToString()) | (keyAutoColumns.Contains(lsColumn.ColumnName.ToString())))
					{
						if (lsColumn.DataType.ToString() == "System.Guid")
						{
							lsValue = "NULL";
							if (loDataRow[lsColumn.ColumnName].ToString() != "") { lsValue = "@v" + loParams.Count; loParams.Add(lsValue, loDataRow[lsColumn.ColumnName].ToString()); }
							lsSQL += "[" + lsColumn.ColumnName + "]=" + lsValue + " AND ";
						}
						else
						{
							lsValue = "@v" + loParams.Count;
							loParams.Add(lsValue, loExistingRow[lsColumn.ColumnName].ToString().Replace("\n", ""));
							lsSQL += "[" + lsColumn.ColumnName + "]=" + lsValue + " AND ";
						}
					}
				}
				// Removes the last "AND ". The leading "1=1 AND " keeps the clause valid.
				if (lsSQL.EndsWith("AND ")) lsSQL = lsSQL.Substring((0), lsSQL.Length - 4);
				writeToLogFile(lsSQL);
				ExecuteSecureCommand(lsSQL, loParams);
			} // end of update new row
			else
			{
				// No matching row found - create and populate a new one
				DataRow loNewDataRow = loDataTable.NewRow();

				// Rereads an empty schema. The INSERT below is built from this row's own columns,
				// not from that schema.
				lsSQL = "SELECT * FROM [" + lsTableName + "] WHERE 1=2";
				loDataTable = GetDataTable(lsSQL);

				lsSQL = "INSERT INTO [" + lsTableName + "] WITH (ROWLOCK) (";
				foreach (DataColumn lsColumn in loColumns)
				{
					// Auto-increment columns are left out, so the database generates them. The
					// VALUES loop below must skip the same columns to keep both lists aligned.
					if (keyAutoColumns.Contains(lsColumn.ColumnName.ToString()) == false)
					{
						
						
							lsSQL += "[" + lsColumn.ColumnName + "], ";
				
					}
				}
				if (lsSQL.EndsWith(", ")) lsSQL = lsSQL.Substring((0), lsSQL.Length - 2);

				Dictionary<string, string> loParams = new Dictionary<string, string>();
				lsSQL += ") VALUES (";
				
				foreach (DataColumn lsColumn in loColumns)
				{
					lsValue = "";

					if (!keyAutoColumns.Contains(lsColumn.ColumnName.ToString()) == true)
					{
	

						switch (lsColumn.DataType.ToString())
						{
							case "System.Guid":
								lsValue = "NULL";
								if (loDataRow[lsColumn.ColumnName].ToString() != "") { lsValue = "@v" + loParams.Count; loParams.Add(lsValue, loDataRow[lsColumn.ColumnName].ToString()); }
								break;

							case "System.DateTime":

								try
								{
									DateTime ldDateTime = Convert.ToDateTime(loDataRow[lsColumn.ColumnName].ToString());
									lsValue = "@v" + loParams.Count;
									loParams.Add(lsValue, ldDateTime.ToString("yyyy-MM-ddTHH:mm:ss"));
								}
								catch (Exception e)
								{
									lsValue  = "NULL";
								}


								break;
							default:
								lsValue = "@v" + loParams.Count;
								loParams.Add(lsValue, loDataRow[lsColumn.ColumnName].ToString().Replace("\n", ""));
								break;
						}

						lsSQL += lsValue + ", ";
					}
				}
				if (lsSQL.EndsWith(", ")) lsSQL = lsSQL.Substring((0), (lsSQL.Length - 2));
				lsSQL += ")";

				ExecuteSecureCommand(lsSQL, loParams);

			} // end of add new row

			return true;
		}

			

			/// <summary>
			/// Determines whether the specified column is present within the DataRow.
			/// </summary>
			/// <param name="loDataRow">DataRow that will provide the result.</param>
			/// <param name="lsColumnName">Name of the column to be searched.</param>
		private bool ColumnExists(DataRow loDataRow, string lsColumnName)
		{
			bool lbRetVal = false;

			foreach (DataColumn leColumn in loDataRow.Table.Columns)
			{
				if (leColumn.ColumnName.ToLower() == lsColumnName.ToLower())
				{
					lbRetVal = true;
					break;
				}
			}

			return lbRetVal;
		}

		/// <summary>
		/// Determines whether table exists in database.
		/// </summary>
		///<param name="lsTableName">string name of the datatable to test.</param>
		public bool TableExists(string lsTableName)
		{
			bool lbRetVal = false;
			if (Connected)
			{
				// A table is treated as existing when a select that returns no rows still has
				// columns. Any failure gives an empty table and so false.
				DataTable loDataTable = GetDataTable("SELECT * FROM [" + lsTableName + "] WHERE 0=1", true);
				if (loDataTable.Columns.Count > 0)
				{
					lbRetVal = true;
				}
			}
			return lbRetVal;
		}
    

		/// <summary>
		/// Determines whether the specified column is present within the DataTable.
		/// </summary>
		/// <param name="loDataTable">DataTable that will provide the result.</param>
		/// <param name="lsColumnName">Name of the column to be searched.</param>
		public bool ColumnExists(string lsColumnName, DataTable loDataTable)
		{
			bool lbRetVal = false;

			foreach (DataColumn leColumn in loDataTable.Columns)
			{
				if (leColumn.ColumnName.ToString().ToLower() == lsColumnName.ToLower())
				{
					lbRetVal = true;
					break;
				}
			}

			return lbRetVal;
		}

		/// <summary>
		/// RemoveHighComma
		/// </summary>
		/// <param name="lsString"></param>
		/// <returns></returns>
		private string RemoveHighComma(string lsString)
		{
			// Splits each apostrophe into a CHAR(39) concatenation, for example O'Brien becomes
			// O'+ CHAR(39) +'Brien. It also drops newlines.
			return lsString.Replace("'", "'+ CHAR(39) +'").Replace("'+ CHAR(39) +''", "'+ CHAR(39) ").Replace("\n","");
		}

		/// <summary>
		/// WriteSysLog
		/// </summary>
		/// <param name="lsClientId">Client the log entry belongs to.</param>
		/// <param name="liSeverity"></param>
		/// <param name="liFacility"></param>
		/// <param name="lsMessage"></param>
		/// <param name="lsSenderAccount"></param>
		/// <param name="lsTargetAccount"></param>
		public void WriteSysLog(string lsClientId, int liSeverity, int liFacility, string lsMessage, string lsSenderAccount, string lsTargetAccount)
		{

			String guid = Guid.NewGuid().ToString();


			try
			{

				// Inserts one row into log_Main, stamped with a new Guid and local time in ISO
				// form. Severity and facility are sent as strings. Errors are swallowed, so
				// logging never throws to the caller.
				ExecuteSecureCommand("INSERT INTO [log_Main] ([id], [clientid], [dDateTime], [severity], [facility], [message]) VALUES (@id, @clientid, @dDateTime, @severity, @facility, @message)", new Dictionary<string, string>
				{
					{ "@id", guid },
					{ "@clientid", lsClientId ?? "" },
					{ "@dDateTime", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") },
					{ "@severity", liSeverity.ToString() },
					{ "@facility", liFacility.ToString() },
					{ "@message", lsMessage.Replace("'", "") }
				});
			}
			catch
			{
			}
		}


		/// <summary>
        /// clone creates a new database object but with no connection
        /// </summary>
        /// <returns></returns>
        public clsDB Clone()
        {

            // Copies the settings only. The copy is not connected until Connected is set to true,
            // and logging is not reconfigured.
            clsDB toDB = new clsDB(""){
                Database = Database,
                Password = Password,
                ServerName = ServerName,
                TimeOut = TimeOut,
                User = User,
                DatabaseType = DatabaseType,
                CompactDatabase = CompactDatabase
            };

            return toDB;
        }


        public static void writeToLogFile(string logMessage)
        {


            // Writes to db.log under %temp% at INFO level.
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, "%temp%\\db.log");

        }
		#endregion
	}

}

/*
 * Wraps Microsoft Graph calls for one tenant. getAccessTokens picks a client id and secret by
 * tenant and device flag, obtains an app-only token through the OAuth 2.0 client-credentials
 * grant, and stores it with the tenant and cache folder in instance fields. getPermissions later
 * reads that stored token. The other methods build a Graph URL and, for writes, a hand-assembled
 * JSON body, then hand both to msgraph_request, and every write call passes FetchDataType.direct.
 * The operations cover groups and their members, administrative units, Intune mobile apps
 * (categories, dependencies, supersedence, assignments), users, devices and device sync, and every
 * string-returning method returns an empty string, so outcomes show up only in the log or as
 * escaping exceptions.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Web;
using elements;

namespace elements
{
    public partial class clsMSGraphAPI
    {
        /// <summary>
        /// Forwards each message at info level to the log path %temp%\msgraph.log; notrim is passed
        /// straight through to the logger.
        /// </summary>
        public static void writeToLogFile(string logMessage, bool notrim = false)
        {
            WelraNex.ClueLog.log(logMessage, WelraNex.ClueLogLevel._2_INFO, "%temp%\\msgraph.log", "", notrim);
        }

        /// <summary>
        /// Reads and writes the same field that getAccessTokens assigns, so a value set here before
        /// getAccessTokens is replaced by that call's credential choice; createGroup logs it.
        /// </summary>
        public string ApplicationId
        {
            get { return gl_clientIdLibrary; }
            set { gl_clientIdLibrary = value; }
        }

        /// <summary>
        /// Chooses credentials, fetches the token into gl_AccessTokenLibrary and records the cache
        /// folder; call it before getPermissions or anything relying on csCacheFolder.
        /// </summary>
        public void getAccessTokens(string tenant, string cacheFolder, bool useDeviceLibrary=false)
        {
            writeToLogFile("getAccessTokens is starting for " + tenant);
            writeToLogFile("useDeviceLibrary is " + useDeviceLibrary.ToString());

            // Credential choice is a chain of overrides where the last matching rule wins: the
            // default pair, then the device pair when useDeviceLibrary is set, then a device pair
            // for the first tenant, and finally the second tenant's pair, which applies whether or
            // not the device flag is set; e.g. the second tenant with useDeviceLibrary true still
            // ends with its own pair.
            gl_clientIdLibrary = "<CLIENT_ID>";
            gl_clientSecretLibrary = "<CLIENT_SECRET>";

            if (useDeviceLibrary)
            {
                gl_clientIdLibrary = "<DEVICE_CLIENT_ID>";
                gl_clientSecretLibrary = "<DEVICE_CLIENT_SECRET>";
            }
            if (tenant == "<TENANT_ID_1>")
            {
                if (useDeviceLibrary)
                {
                    gl_clientIdLibrary = "<TENANT_1_DEVICE_CLIENT_ID>";
                    gl_clientSecretLibrary = "<TENANT_1_DEVICE_CLIENT_SECRET>";
                }
            }

            if (tenant == "<TENANT_ID_2>"
                )
            {
                gl_clientIdLibrary = "<TENANT_2_CLIENT_ID>";
                gl_clientSecretLibrary = "<TENANT_2_CLIENT_SECRET>";
            }
            writeToLogFile("gl_clientIdLibrary: " + gl_clientIdLibrary);

            writeToLogFile("now get access token");

            try
            {
                // getAccessToken catches its own request errors and returns an empty string, which
                // is then stored; only an exception escaping it lands here, and then the token
                // field keeps its previous value.
                gl_AccessTokenLibrary = getAccessToken(tenant, gl_clientIdLibrary, gl_clientSecretLibrary);
            }
            catch (Exception ex)
            {
                writeToLogFile("ex" + ex.Message);
            }

            // Logs only whether a token exists, never the token itself.
            writeToLogFile((string.IsNullOrEmpty(gl_AccessTokenLibrary) ? "no access token" : "access token") + " is ");

            // An empty cacheFolder is stored as is and skips creation; a folder that cannot be
            // created is ignored, so the stored path may not exist afterward.
            csCacheFolder = cacheFolder;
            if (csCacheFolder != "")
            {
                try
                {
                    if (!Directory.Exists(csCacheFolder))
                    {
                        Directory.CreateDirectory(csCacheFolder);
                    }
                }
                catch
                {

                }
            }
            writeToLogFile("cachefolder is " + csCacheFolder);

        }

        /// <summary>
        /// Performs the client-credentials grant against csLoginBaseUrl/{tenant}/oauth2/v2.0/token
        /// and returns the access_token value, or an empty string when tenant is empty or the
        /// request or parsing fails.
        /// </summary>
        private string getAccessToken(string tenant, string lsclientId, string lsclientsecret)
        {
            string lsReturn = "";

            if (tenant != "")
            {
                writeToLogFile("getAccessToken for tenant:" + tenant);

                // Stores the tenant in gl_Tenant before the request, so it is set even if the
                // token request then fails.
                gl_Tenant = tenant;

                // ServicePointManager.SecurityProtocol is process-wide, so this setting affects
                // every later request made through it in the process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                // The .default scope requests all application permissions already granted to the
                // app instead of naming individual ones.
                var requestBody = @"
                scope=https://graph.microsoft.com/.default
                &client_id=" + lsclientId + @"
                &client_secret=" + lsclientsecret + @"
                &grant_type=client_credentials
            ";

                // Removing line breaks and pairs of spaces collapses the verbatim string's
                // indentation so the fields join into one form-encoded line of the shape
                // scope=...&client_id=...&client_secret=...&grant_type=client_credentials.
                requestBody = requestBody.Replace(Environment.NewLine, "").Replace("  ", "");

                writeToLogFile("POST " + csLoginBaseUrl + "/" + tenant + "/oauth2/v2.0/token");

                try
                {
                    var client = new WebClient();
                    // Lets WebClient answer server authentication challenges with the current
                    // Windows credentials; the grant itself is authenticated by client_id and
                    // client_secret in the body.
                    client.UseDefaultCredentials = true;
                    client.Headers["Content-type"] = @"application/x-www-form-urlencoded";
                    string response = client.UploadString(csLoginBaseUrl + "/" + tenant + "/oauth2/v2.0/token", "POST", requestBody);
                    // The response is read as a flat string dictionary; a missing access_token key
                    // throws KeyNotFoundException, which the catch below turns into a logged error
                    // and an empty result.
                    lsReturn = JsonConvert.DeserializeObject<Dictionary<string, string>>(response)["access_token"];
                    writeToLogFile("access_token payload:");
                    // Logs the decoded claims of the new token so the granted roles can be checked
                    // in the log.
                    prettyPrintJson(decryptToken(lsReturn).Payload, "white");
                }
                catch (Exception exc)
                {
                    writeToLogFile("error: " + exc.Message);
                }
            }
            return lsReturn;
        }

        /// <summary>
        /// Returns the application roles listed in the stored token's "roles" claim. An empty list
        /// covers no token, no roles claim and a decoding error alike; errors are only logged.
        /// </summary>
        public List<string> getPermissions()
        {
            List<string> roles = new List<string>();
            try
            {
                var tok = decryptToken(gl_AccessTokenLibrary);
                var payload = tok.Payload;

                // Check if the payload contains the "roles" claim
                if (payload != null && payload.ContainsKey("roles"))
                {
                    // Retrieve the roles as IEnumerable<object> and add them to the result list
                    if (payload["roles"] is IEnumerable<object> rolesClaim)
                    {
                        // Reached only when the claim is a collection of objects; a lone string
                        // fails the pattern above because a string is IEnumerable<char> and char
                        // is a value type, so it adds nothing.
                        foreach (var role in rolesClaim)
                        {
                            roles.Add(role.ToString());
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                writeToLogFile("getPermissions ERROR: " + exc.Message);
            }
            return roles;
        }


        /// <summary>
        /// Public entry for arbitrary Graph calls; it passes everything straight to msgraph_request
        /// and defaults to the cached mode, unlike the write helpers, which force direct.
        /// </summary>
        public Dictionary<string, object> request(string endpoint, string verb, string parameters, FetchDataType fetchdatatype = FetchDataType.cached)
        {
            return msgraph_request(endpoint, verb, parameters, fetchdatatype);
        }

        public string addMember(string lsGroupId, string lsMemberId)
        {
            var parameters = @"{
                ""members@odata.bind"": [ ""https://graph.microsoft.com/v1.0/directoryObjects/" + lsMemberId + @"""  ] 
            }";
            // Strips the literal's line break and doubled spaces so the body goes out on one line.
            parameters = parameters.Replace(Environment.NewLine, "").Replace("  ", "");

            writeToLogFile("addMember");
            writeToLogFile(msgraph_request("https://graph.microsoft.com/v1.0/groups/" + lsGroupId, "PATCH", parameters, FetchDataType.direct).ToString());
            return "";
        }

        /// <summary>
        /// Sends one DELETE of a category reference per row that getCategories(true) returns, keyed
        /// by each row's id; the $ref path removes only the link, not the category or the app.
        /// </summary>
        public string removeCategories(string lsAppId)
        {
            DataTable dtList = getCategories(true);
            foreach (DataRow row in dtList.Rows)
            {
                writeToLogFile("remove category");
                msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/categories/" + row["id"].ToString() + "/$ref", 
                    "DELETE", 
                    "", 
                    FetchDataType.direct);

            }
            
            return "";
        }

        public string addCategories(string lsAppId, string lsCategories)
        {


            string parameters = @"{ ""@odata.id"": ""https://graph.microsoft.com/beta/deviceAppManagement/mobileAppCategories/" + lsCategories + @""" }";
            writeToLogFile("add category");
            msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/categories/$ref", "POST", parameters, FetchDataType.direct);

            return "";
        }

        /// <summary>
        /// Posts one mobileAppDependency entry to the app's updateRelationships action, with
        /// lsRelatedAppId as targetId and lsType as dependencyType.
        /// </summary>
        public string createDependency(string lsAppId, string lsRelatedAppId, string lsType)
        {


            string parameters = @"{
            ""relationships"": [
                {
                    ""@odata.type"": ""#microsoft.graph.mobileAppDependency"",
                    ""targetId"": """ + lsRelatedAppId + @""",
                    ""dependencyType"": """ + lsType + @"""
                }
            ] 
            }";
            parameters = parameters.Replace(Environment.NewLine, "").Replace("  ", "");
            writeToLogFile("createDependency");
            // The flattened body is logged before the call so it can be compared with the Graph
            // response in the log.
            writeToLogFile("parameters " + parameters);
            writeToLogFile(msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/updateRelationships", "POST", parameters, FetchDataType.direct).ToString()); 
           
            return "";
        }

        /// <summary>
        /// Same shape as createDependency but posts a mobileAppSupersedence entry, with
        /// lsSupersededAppId as the target and lsType as supersedenceType.
        /// </summary>
        public string createSupersedence(string lsAppId, string lsSupersededAppId, string lsType)
        {


            string parameters = @"{
            ""relationships"": [
                {
                    ""@odata.type"": ""#microsoft.graph.mobileAppSupersedence"",
                    ""targetId"": """ + lsSupersededAppId + @""",
                    ""supersedenceType"": """ + lsType + @"""
                }
            ] 
            }";
            parameters = parameters.Replace(Environment.NewLine, "").Replace("  ", "");
            writeToLogFile("createSupersedence");
            writeToLogFile("parameters " + parameters);
            writeToLogFile(msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/updateRelationships", "POST", parameters, FetchDataType.direct).ToString());

            return "";
        }

        /// <summary>
        /// Creates an app assignment whose intent is lsType. A group id targets that group with the
        /// filter type "none"; the special value "allusers" replaces the whole body with an
        /// all-licensed-users target.
        /// </summary>
        public string createGroupAssignment(string lsAppId, string lsGroupId, string lsType)
        {


            string parameters = @"{            
                  ""intent"": """ + lsType + @""",
                  ""target"": {
                    ""@odata.type"": ""microsoft.graph.groupAssignmentTarget"", 
                    ""deviceAndAppManagementAssignmentFilterId"": null, 
                    ""deviceAndAppManagementAssignmentFilterType"": ""none"",
                    ""groupId"": """ + lsGroupId + @"""
                  },
                }";

            // The comparison is exact and case-sensitive, so "AllUsers" is sent as a group id.
            if (lsGroupId == "allusers")
            {
                parameters = @"{            
                  ""intent"": """ + lsType + @""",
                  ""target"": {
                    ""@odata.type"": ""microsoft.graph.allLicensedUsersAssignmentTarget""                  
                  },
                }";
            }

            parameters = parameters.Replace(Environment.NewLine, "").Replace("  ", "");
            writeToLogFile("createGroupAssignment " + parameters);
            writeToLogFile(msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/assignments",
                "POST",
                parameters,
                FetchDataType.direct).ToString());

            return "";
        }

        /// <summary>
        /// Deletes the group, then removes its reference from the administrative unit when one is
        /// given; an empty lsGroupId does nothing.
        /// </summary>
        public string deleteGroup(string lsGroupId, string lsAdminUnit)
        {
            writeToLogFile("deletegroup " + lsGroupId);

            if (lsGroupId != "")
            {
                try
                {
                    msgraph_request("https://graph.microsoft.com/v1.0/groups/" + lsGroupId,
                        "DELETE",
                        @"{}",
                        FetchDataType.direct);
                }
                catch
                {

                }
                // Runs even when the group delete failed, since that failure is swallowed; this
                // call has no catch, so any exception from it reaches the caller.
                if (lsAdminUnit != "")
                {
                    msgraph_request("https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + lsAdminUnit + "/members/" + lsGroupId + "/$ref",
                    "DELETE",
                    "{}",
                    FetchDataType.direct);

                }               
           
            }

            return "";
        }

        /// <summary>
        /// Tries two DELETE endpoints for the same relationship id, the relationship collection
        /// first and then the app's relationships path, each in its own try so a failure of one
        /// does not stop the other; both ids must be non-empty.
        /// </summary>
        public string deleteRelationShip(string lsAppId, string lsRelationShipId, string lsAdminUnit)
        {
            writeToLogFile("deleting deleteRelationShip " + lsAppId + ", assignmentid " + lsRelationShipId);

            if (lsAppId != "" && lsRelationShipId != "")
            {
                try
                {
                    writeToLogFile("https://graph.microsoft.com/beta/deviceAppManagement/mobileAppRelationships/" + lsRelationShipId);
                    writeToLogFile(msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileAppRelationships/" + lsRelationShipId,
                        "DELETE",
                        @"",
                        FetchDataType.direct).ToString());
                }
                catch
                {

                }
                try
                {
                    writeToLogFile("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/relationships/" + lsRelationShipId);

                    writeToLogFile(msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsAppId + "/relationships/" + lsRelationShipId,
                        "DELETE",
                        @"",
                        FetchDataType.direct).ToString());
                }
                catch
                {

                }               
            }

            return "";
        }

        /// <summary>
        /// Deletes one assignment through the v1.0 endpoint; nothing is sent unless both ids are
        /// non-empty, and any exception from the request reaches the caller.
        /// </summary>
        public string deleteAssignment(string lsAppId, string lsAssignmentId, string lsAdminUnit)
        {
            writeToLogFile("deleting app " + lsAppId + ", assignmentid " + lsAssignmentId);

            if (lsAppId != "" && lsAssignmentId != "")
            {
                writeToLogFile("https://graph.microsoft.com/v1.0/deviceAppManagement/mobileApps/" + lsAppId + "/assignments/" + lsAssignmentId);

                writeToLogFile(msgraph_request("https://graph.microsoft.com/v1.0/deviceAppManagement/mobileApps/" + lsAppId + "/assignments/" + lsAssignmentId,
                    "DELETE",
                    @"",
                    FetchDataType.direct).ToString());                
            }

            return "";
        }
        /// <summary>
        /// Creates a group unless one with the same display name is among getGroup's rows. Without
        /// an administrative unit it posts a Microsoft 365 (Unified) group that is neither mail-
        /// nor security-enabled; with one it creates a security group inside the unit by posting it
        /// to the unit's members collection. An empty name does nothing.
        /// </summary>
        public string createGroup(string lsGroupName, string lsDescription, string lsMailNickname, string lsAdminUnit)
        {
            writeToLogFile("create group " + lsGroupName);

            // lsAdminUnit is passed to getGroup, and the duplicate check below sees only the rows
            // it returns.
            DataTable dt = getGroup("",false,lsAdminUnit,true);
            writeToLogFile("found groups " + dt.Rows.Count.ToString());

            // This loop only logs a match; the skip decision is made by the Select calls below.
            foreach (DataRow row in dt.Rows)
            {
                if (row["displayName"].ToString() == lsGroupName)
                {
                    writeToLogFile("found existing group" + row["displayName"].ToString());
                }
            }


            if (lsGroupName != "")
            {
                // Single quotes in the name are doubled for the DataTable.Select filter, so Team's
                // becomes displayName='Team''s'.
                if (lsAdminUnit == "" && dt.Select("displayName='" + lsGroupName.Replace("'", "''") + "'").Length == 0)
                {
                    // mailNickname is sent as given on this path, even when empty.
                    var parameters = "{ \"description\": \"" + lsDescription + "\", \"displayName\": \"" + lsGroupName + "\", \"groupTypes\": [ \"Unified\" ], \"mailEnabled\": false, \"mailNickname\": \"" + lsMailNickname + "\", \"securityEnabled\": false }";
                    parameters = parameters.Replace(Environment.NewLine, "").Replace("  ", "");

                    writeToLogFile("createGroup");
                    writeToLogFile("parameters " + parameters);
                    writeToLogFile("appid " + ApplicationId);

                    writeToLogFile(msgraph_request("https://graph.microsoft.com/beta/groups", "POST", parameters, FetchDataType.direct).ToString());
                }

                // The body is built step by step so optional fields are added only when non-empty,
                // each prefixed with a comma after the leading @odata.type entry.
                if (lsAdminUnit != "" && dt.Select("displayName='" + lsGroupName.Replace("'", "''") + "'").Length == 0)
                {
                    string parameters = "";
                    parameters = "{ ";

                    parameters = parameters + "\"@odata.type\": \"#microsoft.graph.group\" ";

                    parameters = parameters + ",\"displayName\": \"" + lsGroupName + "\"";

                    parameters = parameters + ",\"groupTypes\": [ ]";
                    parameters = parameters + ",\"mailEnabled\": false";

                    parameters = parameters + ",\"securityEnabled\": true";

                    if (lsMailNickname != "")
                    {
                        parameters = parameters + ",\"mailNickname\": \"" + lsMailNickname + "\"";
                    }

                    else
                    {
                        // With no nickname the display name is reused, cut to its first 64
                        // characters: Substring(0, 64) throws on a shorter name and the empty
                        // catch keeps the whole name, so a 70-character name yields 64 characters
                        // and a 20-character name stays 20.
                        lsMailNickname = lsGroupName;

                        try
                        {
                            lsMailNickname = lsMailNickname.Substring(0, 64); // max length is set to 64 chars
                        }
                        catch
                        {

                        }
                        parameters = parameters + ",\"mailNickname\": \"" + lsMailNickname + "\"";
                    }

                    if (lsDescription != "")
                    {
                        parameters = parameters + ",\"description\": \"" + lsDescription + "\"";
                    }

                    parameters = parameters + "}";
                    writeToLogFile("parameters is " + parameters);

                    writeToLogFile("https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + lsAdminUnit + "/members POST");

                    // Posting a group object with @odata.type to the unit's members collection
                    // creates the group and its unit membership in one call.
                    var returns = msgraph_request("https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + lsAdminUnit + "/members", 
                        "POST", 
                        parameters, 
                        FetchDataType.direct);
                    writeToLogFile("return is " + JsonConvert.SerializeObject(returns));

                }
            }

            return "";
        }

        /// <summary>
        /// Sets one group field to a string value through the administrative unit's members path;
        /// with an empty lsAdminUnit nothing is sent. The group lookup only logs whether lsItemId
        /// exists and does not gate the patch, and every error is swallowed.
        /// </summary>
        public string patchGroup(string lsItemId, string lsFieldName, string lsValue, string lsAdminUnit)
        {
            writeToLogFile("patch group " + lsItemId);
            writeToLogFile("patch field " + lsFieldName);
            writeToLogFile("patch value " + lsValue);

            DataTable dt = getGroup("", true, lsAdminUnit, true);
            writeToLogFile("found groups " + dt.Rows.Count.ToString());

            foreach (DataRow row in dt.Rows)
            {
                if (row["id"].ToString() == lsItemId)
                {
                    writeToLogFile("found existing group" + row["displayName"].ToString());
                }
            }


            if (lsAdminUnit != "")
            {
                // Builds a one-property body, e.g. field "description" and value "HR staff" give
                // {"description": "HR staff"}; the value is always written as a JSON string.
                var parameters = @"{""" + lsFieldName + @""": """ + lsValue + @"""}";
                parameters = parameters.Replace(Environment.NewLine, "").Replace("  ", "");
                writeToLogFile("patchGroup " + parameters);

                if (lsAdminUnit != "")
                {
                    try
                    {
                        var returns = msgraph_request("https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + lsAdminUnit + "/members/" + lsItemId, 
                            "PATCH", 
                            parameters, 
                            FetchDataType.direct);
                        try
                        {
                            writeToLogFile(returns.ToString());

                        }
                        catch
                        {

                        }
                    }
                    catch
                    {

                    }
                }                
                    }

            return "";
        }

        /// <summary>
        /// Lists users, optionally narrowed by a $search on mail, and merges pages into one
        /// DataTable whose columns come from the first page.
        /// </summary>
        public DataTable getUsers(string lsGroupId, string lsFilter, bool lbAllItems)
        {
            string endpoint = "https://graph.microsoft.com/v1.0/users";
            if (lsFilter != "")
            {
                // The filter goes into the quoted search expression after "mail%3A+", the
                // URL-encoded "mail:" and a space; e.g. filter "sales" gives
                // ?$search="mail%3A+sales".
                endpoint = endpoint + "?$search=\"mail%3A+" + lsFilter + "\"";
            }

            writeToLogFile("list members");
            var results = msgraph_request(endpoint, "GET", "{}", FetchDataType.direct);
            // Serializing the value array back to JSON and reading it as a DataTable lets Json.NET
            // infer columns from the page; a response without a value key throws
            // KeyNotFoundException.
            string jsonString = JsonConvert.SerializeObject(results["value"]);
            DataTable loResults = JsonConvert.DeserializeObject<DataTable>(jsonString);
            while (results.ContainsKey("@odata.nextLink"))
            {
                results = msgraph_request(results["@odata.nextLink"], "GET", "{}");
                jsonString = JsonConvert.SerializeObject(results["value"]);
                try
                {
                    // Later pages are copied into the first page's schema: a column a page lacks
                    // makes the row lookup throw, and the empty catch leaves that cell empty;
                    // columns that only later pages have are dropped.
                    foreach (DataRow row in JsonConvert.DeserializeObject<DataTable>(jsonString).Rows)
                    {
                        DataRow newRow = loResults.NewRow();
                        foreach (DataColumn column in loResults.Columns)
                        {
                            try
                            {
                                newRow[column.ColumnName] = row[column.ColumnName];
                            }
                            catch
                            {

                            }
                        }
                        loResults.Rows.Add(newRow);
                    }
                }
                catch
                {
                    // A page that cannot be turned into a table is logged with its JSON and
                    // skipped, and paging continues.
                    writeToLogFile("error converting jsonString to DataTable: " + jsonString);
                }
                // With lbAllItems false the loop stops after merging one extra page, so at most
                // two pages are returned; true follows every next link.
                if (lbAllItems == false)
                {
                    break;
                }
            }

            return loResults;
        }

        /// <summary>
        /// Lists devices from the beta endpoint in cached mode, logs every column of every
        /// first-page row, then appends later pages into the first page's columns.
        /// </summary>
        public DataTable getDevices()
        {
            writeToLogFile("list devices");
            var results = msgraph_request("https://graph.microsoft.com/beta/devices", "GET", "{}", FetchDataType.cached);
            DataTable loResults = ConvertJsonToDataTable(results);

            foreach (DataRow row in loResults.Rows)
            {
                writeToLogFile("**********");
                foreach (DataColumn column in loResults.Columns)
                {
                    writeToLogFile(column.ColumnName + ": " + row[column.ColumnName].ToString());
                }
            }
            // Each pass reads the next link from the latest response, defaulting to empty when the
            // key is missing, and the loop ends after the pass in which no link was found.
            string nextlink = "";
            do
            {
                nextlink = "";
                try
                {
                    nextlink = results["@odata.nextLink"].ToString();
                }
                catch
                {

                }
                writeToLogFile("nextlink is: " + nextlink);
                results = msgraph_request(nextlink, "GET", "{}",FetchDataType.cached);
                try
                {
                    // Same copy rule as getUsers: unknown columns are dropped, missing ones left
                    // empty, and a page that cannot be converted is skipped without logging.
                    DataTable loResults1 = ConvertJsonToDataTable(results);
                    foreach (DataRow row in loResults1.Rows)
                    {
                        DataRow newRow = loResults.NewRow();
                        foreach (DataColumn column in loResults.Columns)
                        {
                            try
                            {
                                newRow[column.ColumnName] = row[column.ColumnName];
                            }
                            catch
                            {

                            }
                        }
                        loResults.Rows.Add(newRow);
                    }
                }
                catch
                {

                }
                
            }
            while (nextlink != "");
            return loResults;


        }


        public DataTable getMembers(string lsGroupId)
        {
            writeToLogFile("list members");
            var results =msgraph_request("https://graph.microsoft.com/v1.0/groups/" + lsGroupId+"/members", "GET", "{}",FetchDataType.cached);
            DataTable loResults = ConvertJsonToDataTable(results);

            foreach (DataRow row in loResults.Rows)
            {
                writeToLogFile("**********");
                foreach (DataColumn column in loResults.Columns)
                {
                    writeToLogFile(column.ColumnName + ": " + row[column.ColumnName].ToString());
                }
            }
                

            return loResults;


        }

        /// <summary>
        /// Deletes the membership link through members/{id}/$ref; the group and the member object
        /// remain.
        /// </summary>
        public string removeMember(string lsGroupId, string lsMemberId)
        {

            writeToLogFile("removeMember");
            writeToLogFile(msgraph_request("https://graph.microsoft.com/v1.0/groups/" + lsGroupId+"/members/"+ lsMemberId+"/$ref", "DELETE", "{}",FetchDataType.direct).ToString());
            return "";
        }

        /// <summary>
        /// Triggers the Intune syncDevice action for one managed device; lsComputerId is the
        /// managed device id, and the response is discarded.
        /// </summary>
        public string SyncDevice(string lsComputerId)
        {

            writeToLogFile("start sync");
            msgraph_request("https://graph.microsoft.com/beta/deviceManagement/managedDevices/" + lsComputerId + "/syncDevice", "POST", "{}",FetchDataType.direct);
            return "";
        }
    }
}

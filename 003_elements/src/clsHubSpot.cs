/*
 * Wraps HubSpot's REST API for contacts, companies, tickets and forms. Each public method builds a
 * URL from csHubSpotBaseUrl (except the form submission host), serializes an anonymous object to
 * JSON, and passes it to ApiRequest. ApiRequest sends the request with a bearer token and returns
 * the parsed response as dynamic JSON, or null when the request raises a WebException. List
 * methods copy the response's results array into a List<object>. Update-style methods report
 * success as a non-null response, and create methods return the new record's id.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Text;

namespace elements
{
    public class clsHubSpot
    {
        // Base address of HubSpot's API. The appSettings key HubSpotBaseUrl (or a caller setting
        // this field) points it elsewhere; every api.hubapi.com call builds its URL from it.
        public static string csHubSpotBaseUrl = ConfigurationManager.AppSettings["HubSpotBaseUrl"] ?? "https://api.hubapi.com";

        /// <summary>
        /// Follows HubSpot's cursor paging until the response has no paging block, collecting up to
        /// 100 contacts per request. For example, the first call sends after=0; if the response has
        /// paging.next.after "100", the next call sends after=100, and so on until paging is
        /// absent.
        /// </summary>
        public static List<object> ContactsLoadAll()
        {
            var results = new List<object>();
            // The URL ends in "after=" so the cursor can be appended directly on each pass.
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/contacts?properties=firstname,lastname,email,auth_id,auth_email,auth_origin&limit=100&after=";
            string after = "0";
            while (after != null)
            {
                var res = ApiRequest(url + after);
                results.AddRange(res.results);
                if (res.paging != null)
                {
                    // The cursor comes back as a JSON token and is cast to string so it can be
                    // appended to the URL.
                    after = (string)res.paging.next.after;
                }
                else
                {
                    after = null;
                }
            }
            return results;
        }

        /// <summary>
        /// Runs a free-text search and returns at most the first 100 matches, because only one
        /// request is sent and no paging cursor is followed.
        /// </summary>
        public static List<object> ContactsSearch(string query)
        {
            var results = new List<object>();
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/contacts/search";
            var data = JsonConvert.SerializeObject(new
            {
                query = query,
                limit = 100,
                properties = new string[]
                {
                    "firstname",
                    "lastname",
                    "email",
                    "auth_id",
                    "auth_email"
                }
            });
            var res = ApiRequest(url, "POST", data);
            foreach (var item in res.results)
            {
                results.Add(item);
            }
            return results;
        }

        /// <summary>
        /// Sends one filter group holding a single EQ filter, so only contacts whose property
        /// exactly equals propertyValue match. As with search, only the first page of up to 100
        /// results is returned.
        /// </summary>
        public static List<object> ContactsFilter(string propertyName, string propertyValue)
        {

            var results = new List<object>();
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/contacts/search";
            var data = JsonConvert.SerializeObject(new
            {
                filterGroups = new[]{
                    new
                    {
                        filters = new[]{
                            new{propertyName=propertyName , @operator="EQ" , value=propertyValue}
                        }
                    }
                },
                limit = 100,
                properties = new string[]
                {
                    "firstname",
                    "lastname",
                    "email",
                    "auth_id",
                    "auth_email"
                }
            });
            var res = ApiRequest(url, "POST", data);
            foreach (var item in res.results)
            {
                results.Add(item);
            }
            return results;
        }

        /// <summary>
        /// Updates one property through PATCH, which leaves the contact's other properties as they
        /// are. The method returns true whenever ApiRequest gives back a non-null response,
        /// including an empty body, which ApiRequest turns into "{}".
        /// </summary>
        public static bool ContactSetProperty(string contactId, string propertyName, string propertyValue)
        {
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/contacts/" + contactId;
            var data = JsonConvert.SerializeObject(new
            {
                properties = new Dictionary<string, string>()
                {
                    { propertyName , propertyValue }
                }
            });
            var res = ApiRequest(url, "PATCH", data);
            var rc = res != null;
            return rc;
        }

        /// <summary>
        /// Creates a contact with auth_origin fixed to "auth" and auth_email copied from email,
        /// then returns the id HubSpot assigned. If ApiRequest returns null, reading id from it
        /// throws a runtime binder exception instead of returning a value.
        /// </summary>
        public static string ContactCreate(string email, string firstName, string lastName)
        {
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/contacts";
            var data = JsonConvert.SerializeObject(new
            {
                properties = new Dictionary<string, string>()
                {
                    { "email" , email },
                    { "firstname" , firstName },
                    { "lastname" , lastName },
                    { "auth_origin" , "auth" },
                    { "auth_email" ,email },
                }
            });
            var res = ApiRequest(url, "POST", data);
            return (string)res.id;
        }
        /// <summary>
        /// Associates a contact with a company through a PUT with an empty body on the
        /// contact_to_company association path. The URL and the response are echoed to the console.
        /// </summary>
        public static bool ContactSetCompany(string contactId, string companyId)
        {
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/contacts/" + contactId + "/associations/companies/" + companyId + "/contact_to_company";
            Console.WriteLine(url);
            var res = ApiRequest(url, "PUT", "");
            Console.WriteLine("response: " + (res != null ? res.ToString() : ""));
            var rc = res != null;
            return rc;
        }







        /// <summary>
        /// Free-text company search that returns at most the first 100 matches from a single
        /// request.
        /// </summary>
        public static List<object> CompanySearch(string query)
        {
            var results = new List<object>();
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/companies/search";
            var data = JsonConvert.SerializeObject(new
            {
                query = query,
                limit = 100,
                properties = new string[]
                {
                    "name",
                    "domain",
                    "auth_clientid",
                    "auth_origin"
                }
            });
            var res = ApiRequest(url, "POST", data);
            foreach (var item in res.results)
            {
                results.Add(item);
            }
            return results;
        }

        /// <summary>
        /// Company counterpart of ContactsLoadAll, using the same after-cursor loop that starts at
        /// "0" and ends when the response has no paging block.
        /// </summary>
        public static List<object> CompanyLoadAll()
        {
            var results = new List<object>();
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/companies?properties=name,domain,auth_clientid,auth_origin&limit=100&after=";
            string after = "0";
            while (after != null)
            {
                var res = ApiRequest(url + after);
                results.AddRange(res.results);
                if (res.paging != null)
                {
                    after = (string)res.paging.next.after;
                }
                else
                {
                    after = null;
                }
            }
            return results;
        }

        /// <summary>
        /// Exact-match company lookup using one EQ filter, returning the first page of up to 100
        /// results.
        /// </summary>
        public static List<object> CompanyFilter(string propertyName, string propertyValue)
        {

            var results = new List<object>();
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/companies/search";
            var data = JsonConvert.SerializeObject(new
            {
                filterGroups = new[]{
                    new
                    {
                        filters = new[]{
                            new{propertyName=propertyName , @operator="EQ" , value=propertyValue}
                        }
                    }
                },
                limit = 100,
                properties = new string[]
                {
                    "name",
                    "domain",
                    "auth_clientid",
                    "auth_origin"
                }
            });
            var res = ApiRequest(url, "POST", data);
            foreach (var item in res.results)
            {
                results.Add(item);
            }
            return results;
        }

        /// <summary>
        /// Creates a company tagged with auth_origin "auth" and the given client id, and returns
        /// HubSpot's id for it. A null response makes the id read throw.
        /// </summary>
        public static string CompanyCreate(string companyName, string clientid)
        {
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/companies";
            var data = JsonConvert.SerializeObject(new
            {
                properties = new Dictionary<string, string>()
                {
                    { "name" , companyName },
                    { "auth_clientid" , clientid },
                    { "auth_origin" , "auth" },
                }
            });
            var res = ApiRequest(url, "POST", data);
            return (string)res.id;
        }

        public static bool CompanySetProperty(string companyId, string propertyName, string propertyValue)
        {
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/companies/" + companyId;
            var data = JsonConvert.SerializeObject(new
            {
                properties = new Dictionary<string, string>()
                {
                    { propertyName , propertyValue }
                }
            });
            var res = ApiRequest(url, "PATCH", data);
            var rc = res != null;
            return rc;
        }

        /// <summary>
        /// Creates a ticket in pipeline "0" at stage "1". An ExpandoObject is used so the
        /// associations key exists only when hsUserId is given; Json.NET writes the expando as a
        /// plain JSON object, so no empty associations entry is sent otherwise.
        /// </summary>
        public static bool TicketCreate(string subject, string content, string hsUserId = "")
        {
            var url = csHubSpotBaseUrl + @"/crm/v3/objects/tickets";
            dynamic data = new System.Dynamic.ExpandoObject();
            data.properties = new
            {
                subject = subject,
                content = content,
                hs_pipeline = "0",
                hs_pipeline_stage = "1"
            };
            if (!String.IsNullOrEmpty(hsUserId))
            {
                // Links the new ticket to the record with id hsUserId, using the fixed category
                // and type id shown.
                data.associations = new[]{
                    new {
                        to = new {id = hsUserId},
                        types = new [] { new {associationCategory="HUBSPOT_DEFINED", associationTypeId=16} }
                    }
                };
            }
            string postdata = JsonConvert.SerializeObject(data);
            var res = ApiRequest(url, "POST", postdata);
            var rc = res != null;
            return rc;
        }









        /// <summary>
        /// Loads forms with a single GET, so only the first page the endpoint returns is collected.
        /// </summary>
        public static List<object> FormsLoadAll()
        {
            var results = new List<object>();
            var res = ApiRequest(csHubSpotBaseUrl + @"/marketing/v3/forms");
            results.AddRange(res.results);
            return results;
        }

        /// <summary>
        /// Returns the parsed form JSON, converted at runtime from the dynamic response to string.
        /// </summary>
        public static string FormLoad(string formid)
        {
            var res = ApiRequest(csHubSpotBaseUrl + @"/marketing/v3/forms/" + formid);
            return res;
        }
        /// <summary>
        /// Reads submissions from the v1 form-integrations endpoint, which returns one page per
        /// call.
        /// </summary>
        public static List<object> FormLoadSubmissions(string formid)
        {
            var results = new List<object>();
            var res = ApiRequest(csHubSpotBaseUrl + @"/form-integrations/v1/submissions/forms/" + formid);
            results.AddRange(res.results);
            return results;
        }

        /// <summary>
        /// Posts to the separate forms submission host instead of csHubSpotBaseUrl, sending a
        /// URL-encoded body rather than JSON. A null email becomes an empty value.
        /// </summary>
        public static bool FormSendSubmission(string formid, string email)
        {
            var url = @"https://api.hsforms.com/submissions/v2/post/upload/secure/YOUR_PORTAL_ID/" + formid;
            var data = "email=" + Uri.EscapeDataString(email ?? "");
            var res = ApiRequest(url, "POST", data , "application/x-www-form-urlencoded");
            var rc = res != null;
            return rc;
        }


        /// <summary>
        /// Central HTTP helper. GET uses DownloadString, and any other method uses UploadString
        /// with that verb and body. A successful response is parsed into dynamic JSON. A
        /// WebException leaves the result null, and callers use that null to detect failure; other
        /// exceptions, such as JSON parse errors, propagate.
        /// </summary>
        public static dynamic ApiRequest(string url, string method = "GET", string data = "", string contentType = "application/json")
        {
            dynamic res = null;
            var key = "YOUR_HUBSPOT_PRIVATE_APP_TOKEN";
            using (var client = new WebClient())
            {
                // Every request is sent with a bearer token and the caller's content type.
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                client.Encoding = Encoding.UTF8;
                try
                {
                    string result;
                    if (method == "GET")
                    {
                        result = client.DownloadString(url);
                    }
                    else
                    {
                        result = client.UploadString(url, method, data);
                    }
                    // Some calls return an empty body on success; turning it into "{}" gives
                    // callers a non-null object, so they count the call as successful.
                    if (result == "")
                    {
                        result = "{}";
                    }
                    res = JsonConvert.DeserializeObject(result) as dynamic;
                }
                catch (WebException ex)
                {
                    if (ex.Response != null)
                    {
                        var s = new System.IO.StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                    }
                }
            }
            return res;
        }



    }
}

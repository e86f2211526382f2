/*
 * Runs clsHubSpot's static contact and company calls against a local HubSpotServer whose
 * MaxPageSize of 1 puts one record on each page. The LoadAll calls therefore have to follow paging
 * to return both records, in creation order. The constructor starts the server and redirects the
 * static base URL, and Dispose restores the URL and stops the server. Records come back as
 * JObjects, and Prop reads one field of their properties object.
 */
using System;
using System.Linq;
using elements;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // HubSpot contacts and companies through clsHubSpot, against the HubSpot stand-in
    // (stubs/HubSpot) started on a free port of 127.0.0.1, answering one record a page.
    public class HubSpotTests : IDisposable
    {
        readonly HubSpot.HubSpotServer server = new HubSpot.HubSpotServer { MaxPageSize = 1 };
        readonly string baseUrl = clsHubSpot.csHubSpotBaseUrl;

        public HubSpotTests()
        {
            server.Start();
            clsHubSpot.csHubSpotBaseUrl = server.BaseUrl;
        }

        public void Dispose()
        {
            clsHubSpot.csHubSpotBaseUrl = baseUrl;
            server.Stop();
        }

        /// <summary>
        /// A missing property name gives null. A record without a properties object makes the
        /// second indexer throw a NullReferenceException.
        /// </summary>
        static string Prop(object record, string name) { return (string)((JObject)record)["properties"][name]; }

        [Fact]
        public void ContactsCreateFindLoadAllAndJoinCompany()
        {
            string anna = clsHubSpot.ContactCreate("anna@example.com", "Anna", "Berg");
            clsHubSpot.ContactCreate("bob@example.org", "Bob", "Stone");
            // "berg" must match only Anna's contact, although both contacts exist.
            Assert.Equal("anna@example.com", Prop(clsHubSpot.ContactsSearch("berg").Single(), "email"));
            Assert.True(clsHubSpot.ContactSetProperty(anna, "auth_id", "u-42"));
            Assert.Equal(anna, Prop(clsHubSpot.ContactsFilter("auth_id", "u-42").Single(), "hs_object_id"));
            Assert.Equal(new[] { "Anna", "Bob" }, clsHubSpot.ContactsLoadAll().Select(c => Prop(c, "firstname")));
            string company = clsHubSpot.CompanyCreate("Acme", "client-1");
            Assert.True(clsHubSpot.ContactSetCompany(anna, company));
            // The server reports each association as target id plus type label, so the company id
            // must be linked with the contact_to_company label.
            Assert.Equal(company + " contact_to_company", server.Associations("contacts", anna, "companies").Single());
        }

        [Fact]
        public void CompaniesCreateFindAndLoadAll()
        {
            string acme = clsHubSpot.CompanyCreate("Acme Tools", "client-1");
            clsHubSpot.CompanyCreate("Globex", "client-2");
            Assert.Equal("client-1", Prop(clsHubSpot.CompanySearch("acme").Single(), "auth_clientid"));
            Assert.True(clsHubSpot.CompanySetProperty(acme, "domain", "acme.example"));
            Assert.Equal("Acme Tools", Prop(clsHubSpot.CompanyFilter("domain", "acme.example").Single(), "name"));
            Assert.Equal(new[] { "Acme Tools", "Globex" }, clsHubSpot.CompanyLoadAll().Select(c => Prop(c, "name")));
        }
    }
}

/*
 * Checks clsReport's database reports and exports against the database behind RestDb. Each test
 * inserts its own rows, keyed by fresh GUIDs or GUID-suffixed names so that the rows can't collide
 * with data already there. It then calls one clsReport method with RestDb's connection string or
 * an opened clsDB. The result is checked as a DataTable, an HTML string, or an Excel workbook read
 * back with EPPlus.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using elements;
using OfficeOpenXml;
using Xunit;

namespace Tests
{
    public class ReportTests
    {
        [Fact]
        public void GetTracesPCByClientListsLiveDevicesWithOwnerAndLeavesDeadOnesOut()
        {
            // The GUID in the client name makes the shelper_product check match only this test's
            // client.
            string lsClientName = "inventory " + Guid.NewGuid();
            string lsClientId = RestDb.AddClient(lsClientName);
            string lsAliveId = RestDb.AddComputer(lsClientId, "PC-ALIVE", DateTime.Now);
            // PC-DEAD is dated 200 days back, and the report must leave it out, so only PC-ALIVE's
            // row remains.
            RestDb.AddComputer(lsClientId, "PC-DEAD", DateTime.Now.AddDays(-200));
            string lsLoginId = Guid.NewGuid().ToString();
            RestDb.Exec("INSERT INTO [pe_login] ([login_id], [sLogin], [sFriendlyName]) VALUES (@p0, 'anna', 'Anna Muster')", lsLoginId);
            // This relation links the login to the live computer, giving the row its sFriendlyName
            // "Anna Muster".
            RestDb.Exec("INSERT INTO [pe_loginrelation] ([table_id], [login_id], [host_id]) VALUES (@p0, @p1, @p2)", Guid.NewGuid().ToString(), lsLoginId, lsAliveId);

            DataTable loTable = new clsReport("").GetTracesPCByClient(RestDb.ConnectionString, "/fragments2", RestDb.MapPath(), lsClientId);

            DataRow loRow = Assert.Single(loTable.Rows.Cast<DataRow>());
            Assert.Equal("PC-ALIVE", loRow["Name"].ToString());
            Assert.Equal(lsClientName, loRow["shelper_product"].ToString());
            Assert.Equal("Anna Muster", loRow["sFriendlyName"].ToString());
            Assert.Equal("power_on.svg", loRow["simage_online"].ToString());
        }

        [Fact]
        public void ExportTracesComputersWritesAWorkbookWithOneRowPerDevice()
        {
            string lsClientName = "export " + Guid.NewGuid();
            string lsClientId = RestDb.AddClient(lsClientName);
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-XLS", DateTime.Now);
            // MemoryBytes = 16 * 1024^3 = 17179869184. The sheet is expected to show 16384, which
            // is that value divided by 1024 twice.
            RestDb.Exec("UPDATE [trc_Computer] SET [PCManufacturer]='Dell Inc.', [PCModel]='Latitude 7490', [MemoryBytes]=@p1 WHERE [Id]=@p0", lsComputerId, 16L * 1024 * 1024 * 1024);

            byte[] loBytes = new clsReport("").ExportTracesComputers(RestDb.ConnectionString, lsClientId, "", RestDb.MapPath());

            using (ExcelPackage loPackage = new ExcelPackage(new MemoryStream(loBytes)))
            {
                ExcelWorksheet loSheet = loPackage.Workbook.Worksheets["PC"];
                Assert.NotNull(loSheet);
                // Columns are found by their header text in row 1, not by fixed position. First
                // throws if a header is missing.
                int liName = Enumerable.Range(1, loSheet.Dimension.End.Column).First(c => loSheet.Cells[1, c].Text == "Name");
                int liMemory = Enumerable.Range(1, loSheet.Dimension.End.Column).First(c => loSheet.Cells[1, c].Text == "Memory");
                int liCustomer = Enumerable.Range(1, loSheet.Dimension.End.Column).First(c => loSheet.Cells[1, c].Text == "Customer");
                // End.Row 2 means the header plus exactly one device row.
                Assert.Equal(2, loSheet.Dimension.End.Row);
                Assert.Equal("PC-XLS", loSheet.Cells[2, liName].Text);
                Assert.Equal("16384", loSheet.Cells[2, liMemory].Text);
                Assert.Equal(lsClientName, loSheet.Cells[2, liCustomer].Text);
                // The Monitor sheet must exist even though no monitor rows were inserted.
                Assert.NotNull(loPackage.Workbook.Worksheets["Monitor"]);
            }
        }

        [Fact]
        public void ExportTracesNGSoftwareListsInstalledManualSoftware()
        {
            string lsClientId = RestDb.AddClient("ng export " + Guid.NewGuid());
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-NG", DateTime.Now);
            string lsManufacturer = "Maker " + Guid.NewGuid().ToString("N");
            clsDB lcDB = RestDb.Open();
            // lcDB is passed by ref and closed by setting Connected to false once the deploy id is
            // returned.
            string lsDeployId = clsRESTCommand.CreateManualSoftware(ref lcDB, lsClientId, lsManufacturer, "Tool", "1.0", "", "", "", "127.0.0.1", RestDb.MapPath());
            lcDB.Connected = false;
            string lsArchitectureId = "cb0cdbc3-c691-4374-b221-729c90461821";
            // The architecture id is fixed, so the row is inserted only when absent and runs can
            // repeat against the same database.
            if (RestDb.Count("SELECT COUNT(*) FROM [pe_Architecture] WHERE [ArchitectureID]=@p0", lsArchitectureId) == 0)
                RestDb.Exec("INSERT INTO [pe_Architecture] ([ArchitectureID], [Title]) VALUES (@p0, 'x64')", lsArchitectureId);
            // The cached row ties the computer and client to the new deploy id, giving the export
            // one installed entry.
            RestDb.Exec("INSERT INTO [trc_cached_InstalledSoftware] ([table_id], [ComputerId], [ClientId], [DeployId]) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid().ToString(), lsComputerId, lsClientId, lsDeployId);

            byte[] loBytes = new clsReport("").ExportTracesNGSoftware(RestDb.ConnectionString, lsClientId);

            using (ExcelPackage loPackage = new ExcelPackage(new MemoryStream(loBytes)))
            {
                ExcelWorksheet loSheet = loPackage.Workbook.Worksheets["Content"];
                Assert.Equal(2, loSheet.Dimension.End.Row);
                Assert.Equal("Managed", loSheet.Cells[2, 1].Text);
                Assert.Equal(lsManufacturer, loSheet.Cells[2, 2].Text);
                Assert.Equal("Tool", loSheet.Cells[2, 3].Text);
                Assert.Equal("1", loSheet.Cells[2, 5].Text);
            }
        }

        [Fact]
        public void GetNextFreePCNameFillsTheFirstGap()
        {
            string lsClientId = RestDb.AddClient("pc names " + Guid.NewGuid());
            foreach (string lsName in new[] { "BETA-001", "BETA-002", "BETA-004" })
                RestDb.AddComputer(lsClientId, lsName, DateTime.Now);

            // Existing names 001, 002 and 004 leave 003 as the first gap, which must be returned
            // ahead of 005.
            Assert.Equal("BETA-003", new clsReport("").GetNextFreePCName(RestDb.ConnectionString, lsClientId, "BETA-000", "BETA-000", true, false));
        }

        [Fact]
        public void GetFeaturesRendersTheFeatureTreeAsHtml()
        {
            string lsPackageId = Guid.NewGuid().ToString();
            RestDb.Exec("INSERT INTO [ele_SyncElements] ([sIdentifier], [sType]) VALUES (@p0, 'msi')", lsPackageId);
            RestDb.Exec("INSERT INTO [ele_MSIProperty] ([table_id], [sIdentifier], [Property], [Value]) VALUES (@p0, @p1, 'INSTALLLEVEL', '100')", Guid.NewGuid().ToString(), lsPackageId);
            // Main is top level with Level 1, and Docs is its child with Level 200. Against
            // INSTALLLEVEL 100, 1 <= 100 and 200 > 100, so the asserts expect Main's icon enabled
            // and Docs' disabled.
            RestDb.Exec("INSERT INTO [ele_MSIFeature] ([table_id], [sIdentifier], [Feature], [Feature_Parent], [Title], [Description], [Display], [Level], [Attributes]) VALUES (@p0, @p1, 'Main', '', 'Main program', '', 2, 1, 0)", Guid.NewGuid().ToString(), lsPackageId);
            RestDb.Exec("INSERT INTO [ele_MSIFeature] ([table_id], [sIdentifier], [Feature], [Feature_Parent], [Title], [Description], [Display], [Level], [Attributes]) VALUES (@p0, @p1, 'Docs', 'Main', 'Documentation', 'manuals', 4, 200, 0)", Guid.NewGuid().ToString(), lsPackageId);

            string lsHtml = new clsReport("").GetFeatures(lsPackageId, RestDb.Open(), "/img/");

            Assert.Contains("<h2>Features</h2>", lsHtml);
            int liMain = lsHtml.IndexOf("Main program");
            // The child's text is the title followed by its description in parentheses.
            int liDocs = lsHtml.IndexOf("Documentation (manuals)");
            Assert.True(liMain > 0 && liDocs > liMain);
            // Cutting the HTML at each title ties every icon to the feature that follows it.
            Assert.Contains("/img/featurewhite_enabled.png", lsHtml.Substring(0, liMain));
            Assert.Contains("/img/featurewhite_disabled.png", lsHtml.Substring(liMain, liDocs - liMain));
        }

        [Fact]
        public void GetWindowsVersionsJoinsTheStoredSystemsWithTheWindows10Builds()
        {
            string lsFamilyId = Guid.NewGuid().ToString();
            // The OS title gets a GUID fragment so the select below finds only this test's row.
            string lsTitle = "W7ENT " + Guid.NewGuid().ToString("N").Substring(0, 8);
            RestDb.Exec("INSERT INTO [pe_osfamily] ([osfamily_id], [sFamilyTitle]) VALUES (@p0, 'Windows 7')", lsFamilyId);
            RestDb.Exec("INSERT INTO [pe_os] ([os_id], [osfamily_id], [ostitle], [oslongtitle], [order]) VALUES (@p0, @p1, @p2, 'Windows 7 Enterprise', 1)", Guid.NewGuid().ToString(), lsFamilyId, lsTitle);

            DataTable loTable = new clsReport("").GetWindowsVersions(RestDb.Open());

            DataRow loRow = loTable.Select("os='" + lsTitle + "'").Single();
            Assert.Equal("Windows 7", loRow["osfamily"].ToString());
            Assert.Equal("6.1.7600.0", loRow["version"].ToString());
            // No Windows 10 row is inserted here, so this row and its version must come from the
            // method itself.
            Assert.Equal("10.0.16299.19", loTable.Select("ostitle='Windows 10 Professional x86 (1709)'").Single()["version"].ToString());
        }

        [Fact]
        public void GetExclusionListListsTheFilesAForbiddenRuleMatches()
        {
            string lsClientId = RestDb.AddClient("exclusion " + Guid.NewGuid());
            string lsPackageId = Guid.NewGuid().ToString(), lsDirectoryId = Guid.NewGuid().ToString();
            RestDb.Exec("INSERT INTO [ele_SyncElements] ([sIdentifier], [client_id], [sType]) VALUES (@p0, @p1, 'msi')", lsPackageId, lsClientId);
            // The directory gives the path [ProgramFilesFolder]\Tool\ for both files.
            RestDb.Exec("INSERT INTO [ele_vieDirectory] ([table_id], [package_id], [sRoot], [sPath]) VALUES (@p0, @p1, 'ProgramFilesFolder', 'Tool\\')", lsDirectoryId, lsPackageId);
            foreach (string lsName in new[] { "setup.log", "tool.exe" })
                RestDb.Exec("INSERT INTO [ele_vieFile] ([table_id], [package_id], [sFileName], [sDirectory], [iFileSize], [iInstalled], [iUninstalled]) VALUES (@p0, @p1, @p2, @p3, 10, 1, 0)", Guid.NewGuid().ToString(), lsPackageId, lsName, lsDirectoryId);
            // The forbidden rule's name pattern %.log matches setup.log but not tool.exe, so one
            // row is expected.
            RestDb.Exec("INSERT INTO [ele_CodeExclusionList] ([exclusion_id], [client_id], [sResource], [iIsForbidden], [sPatternRoot], [sPatternPath], [sPatternName]) VALUES (@p0, @p1, 'file', 1, '', '', '%.log')", Guid.NewGuid().ToString(), lsClientId);

            DataTable loTable = new clsReport("").GetExclusionList(lsPackageId, lsClientId, RestDb.Open(), "file", "/img/", false, 0);

            DataRow loRow = Assert.Single(loTable.Rows.Cast<DataRow>());
            Assert.Equal("[ProgramFilesFolder]\\Tool\\setup.log", loRow["shelper_text"].ToString());
        }

        [Fact]
        public void GetCompatibilityShimTableListsTheShimsOfBothSources()
        {
            string lsOSId = Guid.NewGuid().ToString(), lsClientId = Guid.NewGuid().ToString(), lsPackageId = Guid.NewGuid().ToString();
            RestDb.Exec("INSERT INTO [ele_SyncShimRelation] ([table_id], [client_id], [os_id], [sIdentifier]) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid().ToString(), lsClientId, lsOSId, lsPackageId);
            RestDb.Exec("INSERT INTO [ele_ShimExe] ([exe_id], [package_id], [sVendor], [sAppName], [iProblemSeverity]) VALUES (@p0, @p1, 'Contoso', 'Editor', 2)", Guid.NewGuid().ToString(), lsPackageId);
            RestDb.Exec("INSERT INTO [ele_ShimMSIPackage] ([exe_id], [package_id], [sVendor], [sAppName], [iProblemSeverity]) VALUES (@p0, @p1, 'Contoso', 'Editor Setup', 1)", Guid.NewGuid().ToString(), lsPackageId);

            // One relation links client, OS and package. Under that package, an EXE shim and an
            // MSI package shim both have vendor Contoso and an app name starting with Editor.
            DataTable loTable = new clsReport("").GetCompatibilityShimTable(RestDb.Open(), "Contoso", "Editor", lsOSId, lsClientId, "");

            // Each row's sValue joins vendor and app name, and sSourceTable names its source. The
            // EXE row must come first.
            Assert.Equal(new[] { "Contoso Editor|shimexe", "Contoso Editor Setup|shimmsipackage" }, loTable.Rows.Cast<DataRow>().Select(r => r["sValue"] + "|" + r["sSourceTable"]));
        }
    }
}

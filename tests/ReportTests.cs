/*
 * Runs the reporter's entry point and listing methods against farms written as XML into a
 * temporary file named by SHAREPOINT_FARM, and checks the console output they produce, including
 * its order. Farm wraps test XML in a farm element with a build version; Run sets the variable,
 * redirects Console.Out around one action, then restores the console and deletes the file even
 * when the action throws, leaving the variable set.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The farm file and the console are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharePointReports.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Namespace prefix completed in each Type attribute, so the stub farm builds the matching
        /// application subclass by reflection.
        /// </summary>
        const string Apps = "Microsoft.Office.Server.";

        // Points SHAREPOINT_FARM at a file holding the farm (null: no farm) and returns what the
        // action prints.
        internal static string Run(string farm, Action action)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, farm);
            // For a null farm the variable is cleared, so SPFarm.Local returns null whatever the
            // temporary file holds.
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm == null ? null : path);
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
                File.Delete(path);
            }
            return output.ToString();
        }

        internal static string Farm(string version, string body)
        {
            return "<Farm BuildVersion=\"" + version + "\">" + body + "</Farm>";
        }

        static string Start(string farm)
        {
            // Calls the entry point of the assembly holding ServiceAppReporter with an empty
            // argument array, so the whole report runs as from the command line.
            return Run(farm, () => typeof(ServiceAppReporter).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }));
        }

        [Fact]
        public void ServiceApplicationsListEachKindsDatabases()
        {
            // Three typed applications hold their databases in private properties, a list or
            // search stores; then come one plain application and six without any database, ten in
            // all, so the numbering reaches two digits.
            string farm = Farm("14.0.7015.1000", "<Service>"
                + "<Application Type=\"" + Apps + "Administration.UserProfileApplication\" Name=\"UP\">"
                + "<SocialDatabase Name=\"Social\"/><ProfileDatabase Name=\"Profile\"/><SynchronizationDatabase Name=\"Sync\"/></Application>"
                + "<Application Type=\"" + Apps + "WebAnalytics.Administration.WebAnalyticsServiceApplication\" Name=\"WA\">"
                + "<Databases Name=\"Staging\"/><Databases Name=\"Reporting\"/></Application>"
                + "<Application Type=\"" + Apps + "Search.Administration.SearchServiceApplication\" Name=\"Search\">"
                + "<SearchAdminDatabase Name=\"Admin\"/><CrawlStore Name=\"Crawl\"/><PropertyStore Name=\"Property\"/></Application>"
                + "<Application Name=\"Plain\"><Database Name=\"Metadata\"/></Application>"
                + string.Concat(Enumerable.Repeat("<Application Name=\"NoDatabase\"/>", 6)) + "</Service>");
            string output = Run(farm, ServiceAppReporter.GetSPServiceApplications);
            foreach (string db in new[] { "Social", "Profile", "Sync", "Staging", "Reporting", "Admin", "Crawl", "Property", "Metadata" })
            {
                Assert.Contains("Database                 : " + db + "  Status : Online", output);
            }
            // Only the nine databases print Database lines, and each of them, none with a
            // connection string, is reported as having no access.
            Assert.Equal(9, output.Split('\n').Count(l => l.Contains("Database                 :")));
            Assert.Equal(9, output.Split('\n').Count(l => l.Contains("has access : FALSE")));
            // A one-digit number takes a space before its colon so the columns line up with
            // two-digit numbers, as 9 and 10 show.
            Assert.Contains("\n     9 : Service Application Type : Microsoft.SharePoint.Administration.SPServiceApplication", output);
            Assert.Contains("\n     10: Service Application Type", output);
        }

        [Fact]
        public void ProxiesAreNumberedAcrossAllServiceProxies()
        {
            // C is the first proxy of the second ServiceProxy but numbered 3, so the count runs on
            // across proxies; its Status attribute gives Disabled, while A without one is Online.
            string farm = Farm("14.0.7015.1000", "<ServiceProxy><ApplicationProxy Name=\"A\"/><ApplicationProxy Name=\"B\"/></ServiceProxy>"
                + "<ServiceProxy><ApplicationProxy Name=\"C\" Status=\"Disabled\"/></ServiceProxy>");
            string output = Run(farm, ServiceAppReporter.GetServiceApplicationProxies);
            Assert.Contains("Service Application Proxy 1 : A  Status : Online", output);
            Assert.Contains("Service Application Proxy 3 : C  Status : Disabled", output);
        }

        [Fact]
        public void OnlyBuild12IsSharePoint2007()
        {
            // Build 12 counts as SharePoint 2007 and 14 does not; with no farm the check prints an
            // exception message and still answers false.
            Run(Farm("12.0.0.6600", ""), () => Assert.True(config.SharePointVersion.IsSP2007()));
            Run(Farm("14.0.7015.1000", ""), () => Assert.False(config.SharePointVersion.IsSP2007()));
            Assert.Contains("Exception in getting sharepoint version", Run(null, () => Assert.False(config.SharePointVersion.IsSP2007())));
        }

        [Fact]
        public void StartReportsContentDatabasesThenServiceApplications()
        {
            // 1572864 bytes are exactly 1.5 MB, 1572864 / 1048576; the database also enables
            // remote blob storage so the 2010 details print a line for it.
            string databases = "<WebApplication><ContentDatabase Name=\"WSS_Content\" DiskSizeRequired=\"1572864\" RemoteBlobStorageEnabled=\"true\"/></WebApplication>"
                + "<Service><Application Name=\"App\"/></Service><ServiceProxy><ApplicationProxy Name=\"Proxy\"/></ServiceProxy>";
            string output = Start(Farm("14.0.7015.1000", databases));
            string[] expected = { "Content Database : WSS_Content  Size : 1.5 MB", "  Remote Blob Storage Enabled : True",
                "Service Application details", "Service Application Name : App", "Service Application Proxy 1 : Proxy" };
            // Each expected line must appear after the one before it; a missing line gives -1 and
            // fails the check, and the output serves as the failure message.
            int[] at = expected.Select(e => output.IndexOf(e)).ToArray();
            Assert.True(at[0] >= 0 && at.Zip(at.Skip(1), (a, b) => a < b).All(inOrder => inOrder), output);
            // On build 12 only the size line is printed: no blob storage line, service
            // applications or proxies.
            Assert.Equal("Content Database : WSS_Content  Size : 1.5 MB" + Environment.NewLine, Start(Farm("12.0.0.6600", databases)));
            // Without a farm Main prints its one message and nothing else.
            Assert.Equal("No SharePoint farm on this machine." + Environment.NewLine, Start(null));
        }
    }
}

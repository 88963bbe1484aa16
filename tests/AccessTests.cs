using System.IO;
using Xunit;

namespace SharePointReports.Tests
{
    public class AccessTests
    {
        /// <summary>
        /// The password is left off so each call appends the right one or a wrong one.
        /// </summary>
        const string Server = "Data Source=127.0.0.1,14331;User ID=app;Connect Timeout=2;Password=";

        static AccessTests()
        {
            string data = Path.GetTempFileName();
            File.WriteAllLines(data, new[] { "login app secret", "database Mine app", "database Theirs other" });
            SqlServer.Program.Start(14331, data);
        }

        [Fact]
        public void AccessCheckAnswersFromTheServer()
        {
            Assert.Equal("TRUE", ServiceAppReporter.CheckServAppDBAccess(Server + "secret", "Mine"));
            Assert.Equal("FALSE", ServiceAppReporter.CheckServAppDBAccess(Server + "secret", "Theirs"));
            // A database missing from the data file is reported as FALSE too.
            Assert.Equal("FALSE", ServiceAppReporter.CheckServAppDBAccess(Server + "secret", "Unknown"));
            string result = null;
            // A failed login makes the check return an empty string and print the server's message
            // instead of throwing; a null farm just leaves Run capturing the console.
            string output = ReportTests.Run(null, () => result = ServiceAppReporter.CheckServAppDBAccess(Server + "wrong", "Mine"));
            Assert.Equal("", result);
            Assert.Contains(" Exception in talking to the database Mine Message : Login failed for user 'app'.", output);
        }

        [Fact]
        public void ListingShowsAccessReachedThroughTheServer()
        {
            string farm = ReportTests.Farm("14.0.7015.1000", "<Service><Application Name=\"App\"><Database Name=\"Mine\" ConnectionString=\"" + Server + "secret\"/></Application></Service>");
            Assert.Contains("has access : TRUE", ReportTests.Run(farm, ServiceAppReporter.GetSPServiceApplications));
        }
    }
}

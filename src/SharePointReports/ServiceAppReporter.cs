/*
 * Lists the local SharePoint farm's service applications and service application proxies on the
 * console, along with each application's databases and whether those databases can be reached.
 * GetSPServiceApplications walks every service and every application in it. It picks where to find
 * the databases by the application's runtime type name. Most lookups go through
 * GetPrivatePropertyValue, which reads properties by reflection; search applications use their
 * typed stores instead. Each database found is passed to CheckServAppDBAccess, which runs
 * HAS_DBACCESS over the database's own connection string. The result is printed next to the
 * process's Windows domain and user name. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint.Administration;
using System.Data.SqlClient;
using Microsoft.Office.Server.Search.Administration;
using System.Data;
using System.Data.Sql;
using System.Reflection;
using System.Web.UI.WebControls;
using System.Security.Cryptography;


namespace SharePointReports
{
    public class ServiceAppReporter
    {

        
        /// <summary>
        /// Returns "TRUE" when HAS_DBACCESS gives 1 and "FALSE" for any other value, including a
        /// null result. It returns an empty string when the query yields no rows or anything
        /// throws, such as a failed connection. Callers print that empty string as FALSE.
        /// </summary>
        public static string CheckServAppDBAccess(string connectionstring, string dbName)
        {
            string s = string.Empty;
            try
            {
                using (System.Data.SqlClient.SqlConnection cn = new System.Data.SqlClient.SqlConnection(connectionstring))
                {
                    cn.Open();

                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.Connection = cn;
                    cmd.CommandText = "SELECT HAS_DBACCESS(@dbName)";
                    // A null name is swapped for an empty string, so the parameter always carries
                    // a value.
                    cmd.Parameters.AddWithValue("@dbName", dbName ?? string.Empty);

                    System.Data.SqlClient.SqlDataAdapter da = new System.Data.SqlClient.SqlDataAdapter(cmd);
                    System.Data.DataSet ds = new System.Data.DataSet();

                    da.Fill(ds);

                    if (ds.Tables.Count > 0)
                    {
                        if (ds.Tables[0].Rows.Count > 0)
                        {
                            s = ds.Tables[0].Rows[0][0].ToString();

                            // The first cell is compared as text: a value of 1 becomes "1" and so
                            // "TRUE", while 0 becomes "0" and so "FALSE".
                            if (s == "1")
                            {
                                s = "TRUE";
                            }
                            else
                            {
                                s = "FALSE";
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(" Exception in talking to the database " + dbName + " Message : " + ex.Message);
                // Resetting here means a failure always ends in the empty string, whatever was
                // assigned before the exception.
                s = string.Empty;
            }
            return s;
        }

        /// <summary>
        /// Prints only the Remote Blob Storage enabled flag of the given content database.
        /// </summary>
        public static void GetContentDBDetailsforSP2010(SPContentDatabase contentDB)
        {
            // target for SP2010
            Microsoft.SharePoint.Administration.SPRemoteBlobStorageSettings rbsSettings = contentDB.RemoteBlobStorageSettings;
            System.Console.WriteLine("  Remote Blob Storage Enabled : " + rbsSettings.Enabled);

        }
        /// <summary>
        /// Numbers application proxies in one running count across all service proxies, so the
        /// numbering does not restart for each service. Any exception prints one message and ends
        /// the listing.
        /// </summary>
        public static void GetServiceApplicationProxies()
        {
            try
            {
                SPServiceProxyCollection proxyColl = SPFarm.Local.ServiceProxies;
                System.Console.WriteLine("Service Application Proxy details  \n");
                int cnt = 1;
                foreach (SPServiceProxy sp in proxyColl)
                {
                    SPServiceApplicationProxyCollection serviceApplicationProxies = sp.ApplicationProxies;
                    foreach (SPServiceApplicationProxy appProxy in serviceApplicationProxies)
                    {
                        System.Console.WriteLine("     Service Application Proxy " + cnt + " : " + appProxy.Name + "  Status : " + appProxy.Status.ToString());
                        cnt++;
                    }
                }
            }
            catch (Exception exp)
            {
                System.Console.WriteLine("*Exception caught in GetServiceApplicationProxies : " + exp.Message);
            }
        }

        /// <summary>
        /// Finds a public or non-public instance property by name. It returns null when the
        /// property is missing, because GetProperty gives null and the call on it throws. It also
        /// returns null when the instance is null, when the getter throws, or when the value itself
        /// is null.
        /// </summary>
        public static object GetPrivatePropertyValue(object instance, string name)
        {
            try
            {
                Type type = instance.GetType();
                System.Reflection.PropertyInfo property = type.GetProperty(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                return property.GetValue(instance, null);
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Reads the property named by dbNameLookup and prints nothing when it gives null. A value
        /// that is not an SPDatabase makes the cast throw, and that exception reaches the caller.
        /// </summary>
        public static void PrintServiceAppAndDB(SPServiceApplication serviceApp, string dbNameLookup)
        {
            SPDatabase db = (SPDatabase)ServiceAppReporter.GetPrivatePropertyValue(serviceApp, dbNameLookup);
            if (null != db)
            {
                System.Console.WriteLine("         Database                 : " + db.Name + "  Status : " + db.Status);
                string access = ServiceAppReporter.CheckServAppDBAccess(db.DatabaseConnectionString, db.Name);
                // An empty result means the access query failed, and it is reported as FALSE.
                if (access != string.Empty)
                {
                    System.Console.WriteLine("         Account " + System.Environment.UserDomainName + "\\" + System.Environment.UserName + " has access : " + access);
                }
                else
                {
                    System.Console.WriteLine("         Account " + System.Environment.UserDomainName + "\\" + System.Environment.UserName + " has access : FALSE");
                }
            }

        }

        /// <summary>
        /// Numbers applications in one count across all services. The single try around both loops
        /// means the first exception stops the rest of the listing.
        /// </summary>
        public static void GetSPServiceApplications()
        {
            try
            {
                SPServiceCollection services = SPFarm.Local.Services; 
                System.Console.WriteLine("Service Application details");
                int cnt = 1;
                foreach (SPService sp in services)
                {
                    foreach (SPServiceApplication serviceApp in sp.Applications)
                    {
                            // From 10 upward the space before the colon is dropped, so "9 : " and
                            // "10: " are the same width.
                            if (cnt > 9)
                            {
                                System.Console.WriteLine("\n     " + cnt + ": Service Application Type : " + serviceApp.GetType().ToString());
                            }
                            else
                            {
                                System.Console.WriteLine("\n     " + cnt + " : Service Application Type : " + serviceApp.GetType().ToString());
                            }
                            System.Console.WriteLine("         Service Application Name : " + serviceApp.Name + "  Status : " + serviceApp.Status.ToString());

                            // Exact full type names are compared as strings, so a derived type
                            // with a different name falls to the default case.
                            switch (serviceApp.GetType().ToString())
                            {
                                // User profile applications keep three separate database
                                // properties, each looked up by name.
                                case "Microsoft.Office.Server.Administration.UserProfileApplication":

                                    ServiceAppReporter.PrintServiceAppAndDB(serviceApp, "SocialDatabase");
                                    ServiceAppReporter.PrintServiceAppAndDB(serviceApp, "ProfileDatabase");
                                    ServiceAppReporter.PrintServiceAppAndDB(serviceApp, "SynchronizationDatabase");
		
                                    break;

                                case "Microsoft.Office.Server.WebAnalytics.Administration.WebAnalyticsServiceApplication":

                                    // A missing property gives null here, and the foreach then
                                    // throws into the outer catch.
                                    List<SPDatabase> dbCollect = (List<SPDatabase>)ServiceAppReporter.GetPrivatePropertyValue(serviceApp, "Databases");
                                    foreach (SPDatabase db in dbCollect)
                                    {
                                        // Null entries in the list are skipped.
                                        if (null != db)
                                        {
                                            System.Console.WriteLine("         Database                 : " + db.Name + "  Status : " + db.Status);
                                            string access = ServiceAppReporter.CheckServAppDBAccess(db.DatabaseConnectionString, db.Name);
                                            if (access != string.Empty)
                                            {
                                                System.Console.WriteLine("         Account " + System.Environment.UserDomainName + "\\" + System.Environment.UserName + " has access : " + access);
                                            }
                                            else
                                            {
                                                System.Console.WriteLine("         Account " + System.Environment.UserDomainName + "\\" + System.Environment.UserName + " has access : FALSE");
                                            }
                                        }
                                    }
                                    break;
		
                                case "Microsoft.Office.Server.Search.Administration.SearchServiceApplication":

                                    // The cast succeeds because the exact type name was just
                                    // matched.
                                    SearchServiceApplication searchServiceApp = serviceApp as SearchServiceApplication;
                                    // Databases are gathered in order: the admin database first,
                                    // then each crawl store's database, then each property store's
                                    // database.
                                    List<SPDatabase> dbSearchCollect = new List<SPDatabase>();
		                            // get the global managed databases
						            SPDatabase adminDB = searchServiceApp.SearchAdminDatabase;
						            if (null != adminDB)
						            {
							            dbSearchCollect.Add(adminDB);
		 				            }

		                            // gets the service application specified managed databases
        			                foreach (CrawlStore cs in searchServiceApp.CrawlStores)
							            if (null != cs.Database)
							            { 
								            dbSearchCollect.Add(cs.Database);
							            }
			
		                            foreach (PropertyStore ps in searchServiceApp.PropertyStores)
							            if (null != ps.Database)
							            { 
								            dbSearchCollect.Add(ps.Database);
							            }

						            // Each collected database is printed and checked the same way
						            // PrintServiceAppAndDB does it.
						            foreach (SPDatabase db in dbSearchCollect)
						            {
							            if (null != db)
							            {
								            System.Console.WriteLine("         Database                 : " + db.Name + "  Status : " + db.Status);
								            string access = ServiceAppReporter.CheckServAppDBAccess(db.DatabaseConnectionString, db.Name);
								            if (access != string.Empty)
								            {
									            System.Console.WriteLine("         Account " + System.Environment.UserDomainName + "\\" + System.Environment.UserName + " has access : " + access);
								            }
								            else
								            {
									            System.Console.WriteLine("         Account " + System.Environment.UserDomainName + "\\" + System.Environment.UserName + " has access : FALSE");
								            }
   							            }
						            }

                                    break;

                                default:
                                    // Other applications are expected to expose a "Database"
                                    // property. When they do not, only the name and status lines
                                    // appear for them.
                                    ServiceAppReporter.PrintServiceAppAndDB(serviceApp, "Database");
                                    break;
                            }
                        // The counter moves once per application, not once per service.
                        cnt++;
                    }
                }
            }
            catch (Exception exp)
            {
                // Only the exception message is printed, and the remaining services are not
                // listed.
                System.Console.WriteLine("*Exception caught in GetSPServiceApplications : " + exp.Message);
            }
        }
       

    }
}

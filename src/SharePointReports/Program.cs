/*
 * Prints a report of the local SharePoint farm: each content database of each web application with
 * its size in MB, then, unless the farm is detected as SharePoint 2007, that database's further
 * details, and at the end the service applications and their proxies. Without a farm it prints one
 * line and stops.
 */
using System;
using Microsoft.SharePoint.Administration;

namespace SharePointReports
{
    class Program
    {
        static void Main(string[] args)
        {
            if (SPFarm.Local == null)
            {
                System.Console.WriteLine("No SharePoint farm on this machine.");
                return;
            }
            // Read once before the loops, as it decides both the per-database details and the
            // closing sections.
            bool sp2007 = config.SharePointVersion.IsSP2007();
            foreach (SPWebApplication webApp in SPWebService.ContentService.WebApplications)
            {
                foreach (SPContentDatabase contentDB in webApp.ContentDatabases)
                {
                    System.Console.WriteLine("Content Database : " + contentDB.Name + "  Size : " + util.ByteUnits.ConvertBytesToMB(contentDB.DiskSizeRequired) + " MB");
                    if (!sp2007)
                    {
                        ServiceAppReporter.GetContentDBDetailsforSP2010(contentDB);
                    }
                }
            }
            // SharePoint 2007 has no service applications.
            if (!sp2007)
            {
                ServiceAppReporter.GetSPServiceApplications();
                ServiceAppReporter.GetServiceApplicationProxies();
            }
        }
    }
}

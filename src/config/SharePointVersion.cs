/*
 * Detects whether the local SharePoint farm's build has major version 12; any exception while
 * reading it is printed to the console and reported as false.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace config
{
    class SharePointVersion
    {
        public static bool IsSP2007()
        {
            try
            {
                // Compares the major number as text, so only a major of exactly 12 matches.
                if (Microsoft.SharePoint.Administration.SPFarm.Local.BuildVersion.Major.ToString() == "12") // 12 is the hardcoded value for 2007
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception ex)
            {
               
                System.Console.WriteLine("\n Exception in getting sharepoint version : " + ex.Message);
                return false;
            }
        }
    }
}

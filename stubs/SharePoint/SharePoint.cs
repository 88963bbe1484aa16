// Stand-in for SharePoint, not SharePoint: only the types and members that SharePointReports
// calls. The farm is read from the XML file that SHAREPOINT_FARM names, at each use of
// SPFarm.Local; with no such file there is no farm and SPFarm.Local is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus { Online, Disabled, Offline, Provisioning, Upgrading }

    public class SPPersistedObject
    {
        public string Name { get; set; }
        public SPObjectStatus Status { get; set; }

        internal virtual SPPersistedObject Read(XElement e)
        {
            Name = (string)e.Attribute("Name");
            Status = (SPObjectStatus)Enum.Parse(typeof(SPObjectStatus), (string)e.Attribute("Status") ?? "Online");
            return this;
        }
    }

    public class SPFarm
    {
        public Version BuildVersion { get; private set; }
        public SPServiceCollection Services { get; } = new SPServiceCollection();
        public SPServiceProxyCollection ServiceProxies { get; } = new SPServiceProxyCollection();
        internal List<SPWebApplication> WebApplications = new List<SPWebApplication>();

        public static SPFarm Local
        {
            get
            {
                // The farm comes from a file named by an environment variable and is parsed anew
                // at each read, so every use gives a new object; SharePoint reads the farm from
                // its configuration database.
                string path = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }
                XElement x = XElement.Load(path);
                SPFarm farm = new SPFarm { BuildVersion = new Version((string)x.Attribute("BuildVersion")) };
                foreach (XElement w in x.Elements("WebApplication"))
                {
                    SPWebApplication webApp = new SPWebApplication();
                    foreach (XElement c in w.Elements("ContentDatabase"))
                    {
                        SPContentDatabase db = (SPContentDatabase)new SPContentDatabase().Read(c);
                        db.DiskSizeRequired = (long)c.Attribute("DiskSizeRequired");
                        db.RemoteBlobStorageSettings.Enabled = (bool)c.Attribute("RemoteBlobStorageEnabled");
                        webApp.ContentDatabases.Add(db);
                    }
                    farm.WebApplications.Add(webApp);
                }
                foreach (XElement s in x.Elements("Service"))
                {
                    SPService service = new SPService();
                    foreach (XElement a in s.Elements("Application"))
                    {
                        string type = (string)a.Attribute("Type");
                        SPServiceApplication app = (SPServiceApplication)Activator.CreateInstance(type == null ? typeof(SPServiceApplication) : typeof(SPFarm).Assembly.GetType(type, true));
                        foreach (XElement d in a.Elements())
                        {
                            app.Add(d.Name.LocalName, (SPDatabase)new SPDatabase().Read(d));
                        }
                        app.Read(a);
                        service.Applications.Add(app);
                    }
                    farm.Services.Add(service);
                }
                foreach (XElement p in x.Elements("ServiceProxy"))
                {
                    SPServiceProxy proxy = new SPServiceProxy();
                    foreach (XElement a in p.Elements("ApplicationProxy"))
                    {
                        proxy.ApplicationProxies.Add((SPServiceApplicationProxy)new SPServiceApplicationProxy().Read(a));
                    }
                    farm.ServiceProxies.Add(proxy);
                }
                return farm;
            }
        }
    }

    public class SPWebService
    {
        /// <summary>
        /// A plain list here; in SharePoint this is an SPWebApplicationCollection.
        /// </summary>
        public List<SPWebApplication> WebApplications { get; private set; }
        public static SPWebService ContentService => new SPWebService { WebApplications = SPFarm.Local.WebApplications };
    }

    public class SPWebApplication
    {
        /// <summary>
        /// A plain list here; in SharePoint this is an SPContentDatabaseCollection.
        /// </summary>
        public List<SPContentDatabase> ContentDatabases { get; } = new List<SPContentDatabase>();
    }

    public class SPDatabase : SPPersistedObject
    {
        public string DatabaseConnectionString { get; private set; }

        internal override SPPersistedObject Read(XElement e)
        {
            DatabaseConnectionString = (string)e.Attribute("ConnectionString");
            return base.Read(e);
        }
    }

    public class SPContentDatabase : SPDatabase
    {
        public long DiskSizeRequired { get; set; }
        public SPRemoteBlobStorageSettings RemoteBlobStorageSettings { get; } = new SPRemoteBlobStorageSettings();
    }

    public class SPRemoteBlobStorageSettings
    {
        public bool Enabled { get; set; }
    }

    public class SPServiceCollection : List<SPService> { }

    public class SPService
    {
        public List<SPServiceApplication> Applications { get; } = new List<SPServiceApplication>();
    }

    public class SPServiceApplication : SPPersistedObject
    {
        internal SPDatabase Database { get; set; }

        // Each child element of an <Application> fills the property it is named after: a list
        // property gets one more database, any other is set.
        internal virtual void Add(string property, SPDatabase db)
        {
            PropertyInfo p = GetType().GetProperty(property, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            List<SPDatabase> list = p.GetValue(this, null) as List<SPDatabase>;
            if (list != null)
            {
                list.Add(db);
            }
            else
            {
                p.SetValue(this, db, null);
            }
        }
    }

    public class SPServiceProxyCollection : List<SPServiceProxy> { }

    public class SPServiceProxy
    {
        public SPServiceApplicationProxyCollection ApplicationProxies { get; } = new SPServiceApplicationProxyCollection();
    }

    public class SPServiceApplicationProxyCollection : List<SPServiceApplicationProxy> { }

    public class SPServiceApplicationProxy : SPPersistedObject { }
}

namespace Microsoft.Office.Server.Administration
{
    using Microsoft.SharePoint.Administration;

    public class UserProfileApplication : SPServiceApplication
    {
        private SPDatabase SocialDatabase { get; set; }
        private SPDatabase ProfileDatabase { get; set; }
        private SPDatabase SynchronizationDatabase { get; set; }
    }
}

namespace Microsoft.Office.Server.WebAnalytics.Administration
{
    using Microsoft.SharePoint.Administration;

    public class WebAnalyticsServiceApplication : SPServiceApplication
    {
        private List<SPDatabase> Databases { get; } = new List<SPDatabase>();
    }
}

namespace Microsoft.Office.Server.Search.Administration
{
    using Microsoft.SharePoint.Administration;

    public class SearchServiceApplication : SPServiceApplication
    {
        public SPDatabase SearchAdminDatabase { get; private set; }
        public List<CrawlStore> CrawlStores { get; } = new List<CrawlStore>();
        public List<PropertyStore> PropertyStores { get; } = new List<PropertyStore>();

        internal override void Add(string property, SPDatabase db)
        {
            if (property == "CrawlStore")
            {
                CrawlStores.Add(new CrawlStore { Database = db });
            }
            else if (property == "PropertyStore")
            {
                PropertyStores.Add(new PropertyStore { Database = db });
            }
            else
            {
                base.Add(property, db);
            }
        }
    }

    public class CrawlStore
    {
        public SPDatabase Database { get; set; }
    }

    public class PropertyStore
    {
        public SPDatabase Database { get; set; }
    }
}

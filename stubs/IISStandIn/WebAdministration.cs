/*
 * Stand-in for Microsoft.Web.Administration, which needs IIS and cannot run off Windows. It is a
 * view onto the IIS stand-in store: pools are the keys under W3SVC/AppPools, sites the IIsWebServer
 * keys by ServerComment, a site's applications its ROOT and the virtual directories under it that
 * have an AppPoolId, and a configuration section the key of that path, its child keys its
 * collection. Changes stay in memory until CommitChanges writes the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using IISStandIn;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly MetabaseStore store = MetabaseStore.Open();

        public IEnumerable<ApplicationPool> ApplicationPools
        {
            get { return store.Children("W3SVC/AppPools").Select(k => new ApplicationPool(store, k)).ToList(); }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(store); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(store);
        }

        public void CommitChanges()
        {
            store.Save();
        }

        public void Dispose()
        {
        }
    }

    public class ConfigurationElement
    {
        internal readonly MetabaseStore store;
        internal readonly MetabaseKey key;

        internal ConfigurationElement(MetabaseStore store, MetabaseKey key)
        {
            this.store = store;
            this.key = key;
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(store.Children(key.Path).Select(k => new ConfigurationElement(store, k)).ToList());
        }

        public object this[string attributeName]
        {
            get { return GetAttributeValue(attributeName); }
            set { SetAttributeValue(attributeName, value); }
        }

        public object GetAttributeValue(string attributeName)
        {
            return key.GetValue(attributeName);
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            key.SetValue(attributeName, value);
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(MetabaseStore store, MetabaseKey key) : base(store, key)
        {
        }

        public string Name
        {
            get { return key.Name; }
        }

        public ApplicationPoolRecycling Recycling
        {
            get { return new ApplicationPoolRecycling(key); }
        }
    }

    /// <summary>
    /// Also stands for its PeriodicRestart: the pool's PeriodicRestartTime and PeriodicRestartSchedule.
    /// </summary>
    public class ApplicationPoolRecycling
    {
        private readonly MetabaseKey key;

        internal ApplicationPoolRecycling(MetabaseKey key)
        {
            this.key = key;
        }

        public ApplicationPoolRecycling PeriodicRestart
        {
            get { return this; }
        }

        public TimeSpan Time
        {
            set { key.SetValue("PeriodicRestartTime", value); }
        }

        public ScheduleCollection Schedule
        {
            get { return new ScheduleCollection(key.Values("PeriodicRestartSchedule")); }
        }
    }

    public class ScheduleCollection
    {
        private readonly List<object> times;

        internal ScheduleCollection(List<object> times)
        {
            this.times = times;
        }

        public void Clear()
        {
            times.Clear();
        }

        public void Add(TimeSpan time)
        {
            times.Add(time);
        }
    }

    public class SiteCollection
    {
        private readonly MetabaseStore store;

        internal SiteCollection(MetabaseStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Null when no site has this name.
        /// </summary>
        public Site this[string name]
        {
            get
            {
                MetabaseKey key = store.Children("W3SVC").FirstOrDefault(k => k.SchemaClass == "IIsWebServer" && (string)k.GetValue("ServerComment") == name);
                return key == null ? null : new Site(store, key);
            }
        }
    }

    public class Site : ConfigurationElement
    {
        internal Site(MetabaseStore store, MetabaseKey key) : base(store, key)
        {
        }

        public IEnumerable<Application> Applications
        {
            get
            {
                string rootPath = key.Path + "/ROOT";
                return new[] { store.Find(rootPath) }.Concat(store.Descendants(rootPath))
                    .Where(k => k != null && k.GetValue("AppPoolId") != null)
                    .Select(k => new Application(store, k, "/" + k.Path.Substring(rootPath.Length).TrimStart('/'))).ToList();
            }
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(MetabaseStore store, MetabaseKey key, string path) : base(store, key)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string ApplicationPoolName
        {
            get { return (string)key.GetValue("AppPoolId"); }
        }
    }

    public class Configuration
    {
        private readonly MetabaseStore store;

        internal Configuration(MetabaseStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Null when the store has no key of this path.
        /// </summary>
        public ConfigurationElement GetSection(string sectionPath)
        {
            MetabaseKey key = store.Find(sectionPath);
            return key == null ? null : new ConfigurationElement(store, key);
        }
    }

    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        private readonly List<ConfigurationElement> elements;

        internal ConfigurationElementCollection(List<ConfigurationElement> elements)
        {
            this.elements = elements;
        }

        public IEnumerator<ConfigurationElement> GetEnumerator()
        {
            return elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

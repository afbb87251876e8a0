/*
 * Stand-in for the IIS configuration store, which cannot run off Windows. It keeps every IIS key in
 * one XML file, %windir%\System32\inetsrv\MetaBase.xml, read when opened and written on Save. A key
 * has a metabase path (W3SVC, W3SVC/AppPools/<pool>, W3SVC/<n>/ROOT/<vdir>, Services/<name>, ...),
 * a schema class and typed, multi-valued properties. Paths and property names are case-insensitive,
 * as in IIS.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace IISStandIn
{
    internal class MetabaseKey
    {
        public string Path;
        public string SchemaClass;
        public Dictionary<string, List<object>> Properties = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        public string Name
        {
            get { return Path.Substring(Path.LastIndexOf('/') + 1); }
        }

        public List<object> Values(string name)
        {
            List<object> values;
            if (!Properties.TryGetValue(name, out values))
            {
                values = new List<object>();
                Properties[name] = values;
            }
            return values;
        }

        public object GetValue(string name)
        {
            List<object> values;
            return Properties.TryGetValue(name, out values) && values.Count > 0 ? values[0] : null;
        }

        public void SetValue(string name, object value)
        {
            Properties[name] = new List<object> { value };
        }
    }

    internal class MetabaseStore
    {
        private readonly List<MetabaseKey> keys = new List<MetabaseKey>();

        private static string FilePath
        {
            get { return System.IO.Path.Combine(Environment.GetEnvironmentVariable("windir") ?? "", "System32", "inetsrv", "MetaBase.xml"); }
        }

        public static string NormalizePath(string path)
        {
            return path.Replace('\\', '/').Trim('/');
        }

        public static MetabaseStore Open()
        {
            MetabaseStore store = new MetabaseStore();
            foreach (XElement keyElement in XDocument.Load(FilePath).Root.Elements("Key"))
            {
                MetabaseKey key = store.Add((string)keyElement.Attribute("Path"), (string)keyElement.Attribute("Class"));
                foreach (XElement property in keyElement.Elements("Property"))
                {
                    TypeConverter converter = TypeDescriptor.GetConverter(Type.GetType((string)property.Attribute("Type") ?? "System.String"));
                    key.Properties[(string)property.Attribute("Name")] = property.Elements("Value")
                        .Select(v => converter.ConvertFromInvariantString(v.Value)).ToList();
                }
            }
            return store;
        }

        public void Save()
        {
            XElement root = new XElement("MetaBase", keys.Select(k => new XElement("Key",
                new XAttribute("Path", k.Path),
                k.SchemaClass == null ? null : new XAttribute("Class", k.SchemaClass),
                k.Properties.Where(p => p.Value.Count > 0).Select(p => new XElement("Property",
                    new XAttribute("Name", p.Key),
                    p.Value[0] is string ? null : new XAttribute("Type", p.Value[0].GetType().FullName),
                    p.Value.Select(v => new XElement("Value", TypeDescriptor.GetConverter(v).ConvertToInvariantString(v))))))));
            new XDocument(root).Save(FilePath);
        }

        public MetabaseKey Find(string path)
        {
            path = NormalizePath(path);
            return keys.FirstOrDefault(k => string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<MetabaseKey> Descendants(string path)
        {
            string prefix = NormalizePath(path) + "/";
            return keys.Where(k => k.Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<MetabaseKey> Children(string path)
        {
            int depth = NormalizePath(path).Split('/').Length + 1;
            return Descendants(path).Where(k => k.Path.Split('/').Length == depth);
        }

        public MetabaseKey Add(string path, string schemaClass)
        {
            MetabaseKey key = new MetabaseKey { Path = NormalizePath(path), SchemaClass = schemaClass };
            keys.Add(key);
            return key;
        }
    }
}

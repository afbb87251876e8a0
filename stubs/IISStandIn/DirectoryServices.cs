/*
 * Stand-in for System.DirectoryServices (ADSI), for IIS:// paths only: IIS and ADSI cannot run off
 * Windows. An entry reads its key from the IIS stand-in store when opened; CommitChanges writes the
 * properties changed through it back to that key, creating the key when it was added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using IISStandIn;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string path;
        private readonly MetabaseKey key;
        private readonly HashSet<string> changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public DirectoryEntry(string adsPath)
        {
            // "IIS://localhost/W3SVC/1/ROOT" names the key "W3SVC/1/ROOT".
            string rest = adsPath.Substring(adsPath.IndexOf("://", StringComparison.Ordinal) + 3);
            path = MetabaseStore.NormalizePath(rest.Substring(rest.IndexOf('/') + 1));
            key = MetabaseStore.Open().Find(path);
        }

        internal DirectoryEntry(MetabaseKey key)
        {
            path = key.Path;
            this.key = key;
        }

        private MetabaseKey Key
        {
            get
            {
                if (key == null)
                {
                    throw new COMException(string.Format("The system cannot find the path specified: {0}", path));
                }
                return key;
            }
        }

        public string Name
        {
            get { return Key.Name; }
        }

        public string SchemaClassName
        {
            get { return Key.SchemaClass; }
        }

        public PropertyCollection Properties
        {
            get { return new PropertyCollection(this); }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        internal string MetabasePath
        {
            get { return Key.Path; }
        }

        internal PropertyValueCollection GetProperty(string name)
        {
            return new PropertyValueCollection(Key.Values(name), () => changed.Add(name));
        }

        public void InvokeSet(string propertyName, params object[] args)
        {
            Properties[propertyName].Value = args.Length == 1 ? args[0] : args;
        }

        public object Invoke(string methodName, params object[] args)
        {
            switch (methodName)
            {
                case "Put":
                    Properties[(string)args[0]].Value = args[1];
                    break;
                case "SetInfo":
                    CommitChanges();
                    break;
                case "Start":
                    // MD_APPPOOL_STATE_STARTED; the stand-in has no worker process to launch.
                    Properties["AppPoolState"].Value = 2;
                    CommitChanges();
                    break;
                case "Recycle":
                    // Nothing runs in the stand-in, so there is no worker process to restart.
                    break;
                default:
                    throw new COMException(string.Format("Unknown name: {0}", methodName));
            }
            return null;
        }

        public void CommitChanges()
        {
            MetabaseStore store = MetabaseStore.Open();
            MetabaseKey stored = store.Find(Key.Path) ?? store.Add(Key.Path, Key.SchemaClass);
            foreach (string name in changed)
            {
                stored.Properties[name] = Key.Values(name).ToList();
            }
            store.Save();
            changed.Clear();
        }

        internal DirectoryEntry AddChild(string name, string schemaClassName)
        {
            return new DirectoryEntry(new MetabaseKey { Path = Key.Path + "/" + name, SchemaClass = schemaClassName });
        }

        public void Dispose()
        {
        }
    }

    public class DirectoryEntries : IEnumerable
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        public DirectoryEntry Add(string name, string schemaClassName)
        {
            return parent.AddChild(name, schemaClassName);
        }

        public DirectoryEntry Find(string name, string schemaClassName)
        {
            MetabaseKey child = MetabaseStore.Open().Find(parent.MetabasePath + "/" + name);
            if (child == null || (schemaClassName != null && !string.Equals(child.SchemaClass, schemaClassName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new COMException(string.Format("The system cannot find the path specified: {0}/{1}", parent.MetabasePath, name));
            }
            return new DirectoryEntry(child);
        }

        public IEnumerator GetEnumerator()
        {
            return MetabaseStore.Open().Children(parent.MetabasePath).Select(k => new DirectoryEntry(k)).GetEnumerator();
        }
    }

    public class PropertyCollection
    {
        private readonly DirectoryEntry entry;

        internal PropertyCollection(DirectoryEntry entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get { return entry.GetProperty(propertyName); }
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> values;
        private readonly Action changed;

        internal PropertyValueCollection(List<object> values, Action changed)
        {
            this.values = values;
            this.changed = changed;
        }

        public int Count
        {
            get { return values.Count; }
        }

        /// <summary>
        /// Null when empty, the value itself when single, an object[] when multi-valued.
        /// </summary>
        public object Value
        {
            get { return values.Count == 0 ? null : values.Count == 1 ? values[0] : values.ToArray(); }
            set
            {
                values.Clear();
                if (value is object[])
                {
                    values.AddRange((object[])value);
                }
                else if (value != null)
                {
                    values.Add(value);
                }
                changed();
            }
        }

        public object this[int index]
        {
            get { return values[index]; }
            set
            {
                // Setting the next free index, such as 0 of a property a new entry lacks, adds it.
                if (index == values.Count)
                {
                    values.Add(value);
                }
                else
                {
                    values[index] = value;
                }
                changed();
            }
        }

        public void Clear()
        {
            values.Clear();
            changed();
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }
    }
}

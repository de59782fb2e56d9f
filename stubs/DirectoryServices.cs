// Stand-in for System.DirectoryServices, compiled only where the host is not Windows: the
// "WinNT://" paths that Gui reads, over /etc/passwd and /etc/group. The computer's children are
// its users (disabled, bit 2 of UserFlags, when the shell is nologin or false); the group
// Administrators has root and the members of the sudo group.
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        readonly string path;

        // "WinNT://MACHINE,computer" or "WinNT://MACHINE/Group,group"
        public DirectoryEntry(string path)
        {
            this.path = path;
            Name = path.Substring(path.LastIndexOf('/') + 1).Split(',')[0];
            Children = new DirectoryEntries();
            Properties = new Dictionary<string, PropertyValueCollection>();
        }

        // A member that Invoke("Members") gave.
        public DirectoryEntry(object adsObject) : this(((DirectoryEntry)adsObject).path) { }

        public string Name { get; private set; }
        public DirectoryEntries Children { get; private set; }
        public Dictionary<string, PropertyValueCollection> Properties { get; private set; }

        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "Members" || !path.EndsWith("/Administrators,group"))
                throw new NotSupportedException(path + ": " + methodName);
            var members = new List<DirectoryEntry> { new DirectoryEntry("WinNT://root,user") };
            foreach (string line in File.ReadAllLines("/etc/group"))
            {
                string[] f = line.Split(':');
                if (f.Length > 3 && f[0] == "sudo")
                    foreach (string name in f[3].Split(','))
                        if (name.Length > 0) members.Add(new DirectoryEntry("WinNT://" + name + ",user"));
            }
            return members;
        }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        public readonly List<string> SchemaFilter = new List<string>();

        public IEnumerator GetEnumerator()
        {
            var users = new List<DirectoryEntry>();
            if (SchemaFilter.Count == 0 || SchemaFilter.Contains("user"))
                foreach (string line in File.ReadAllLines("/etc/passwd"))
                {
                    string[] f = line.Split(':');
                    if (f.Length < 7) continue;
                    var u = new DirectoryEntry("WinNT://" + f[0] + ",user");
                    bool disabled = f[6].EndsWith("/nologin") || f[6].EndsWith("/false");
                    u.Properties["UserFlags"] = new PropertyValueCollection { Value = disabled ? 0x202 : 0x200 };
                    users.Add(u);
                }
            return users.GetEnumerator();
        }
    }

    public class PropertyValueCollection
    {
        public object Value;
    }
}

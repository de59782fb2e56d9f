// Stand-in for NTAccount and SecurityIdentifier (System.Security.Principal), compiled only where the
// host is not Windows, where the framework's translate no account: the accounts are those of
// /etc/passwd, with or without a "MACHINE\" prefix, and S-1-5-32-544 is BUILTIN\Administrators.
using System.IO;

namespace System.Security.Principal
{
    public class NTAccount
    {
        public NTAccount(string name) { Value = name; }

        public string Value { get; private set; }

        public SecurityIdentifier Translate(Type targetType)
        {
            string name = Value.Substring(Value.IndexOf('\\') + 1);
            foreach (string line in File.ReadAllLines("/etc/passwd"))
            {
                string[] f = line.Split(':');
                // Windows account names ignore case. S-1-22-1-<uid> stands for a Unix user.
                if (f.Length > 2 && f[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                    return new SecurityIdentifier("S-1-22-1-" + f[2]);
            }
            throw new IdentityNotMappedException("Some or all identity references could not be translated.");
        }
    }

    public class SecurityIdentifier
    {
        public SecurityIdentifier(string sddlForm) { Value = sddlForm; }

        public string Value { get; private set; }

        public NTAccount Translate(Type targetType)
        {
            if (Value == "S-1-5-32-544") return new NTAccount("BUILTIN\\Administrators");
            throw new IdentityNotMappedException("Some or all identity references could not be translated.");
        }
    }
}

// Stand-in for the ImController utilities' settings containers
// (Evritra.Modern.Utilities.Services.SystemContext.Settings, ...Wrappers.Settings): a registry key
// named by its full path ("HKEY_CURRENT_USER\..."), read through Microsoft.Win32.Registry.
using Evritra.Modern.Utilities.Services.Wrappers.Settings;
using Microsoft.Win32;

namespace Evritra.Modern.Utilities.Services.Wrappers.Settings
{
    public interface IContainer
    {
        IContainerValue GetValue(string name);
    }

    public interface IContainerValue
    {
        string GetValueAsString();
    }
}

namespace Evritra.Modern.Utilities.Services.SystemContext.Settings
{
    public class SystemContextRegistrySystem
    {
        public IContainer LoadContainer(string keyPath)
        {
            int separator = keyPath.IndexOf('\\');
            RegistryKey root;
            switch (keyPath.Substring(0, separator))
            {
                case "HKEY_LOCAL_MACHINE":
                    root = Registry.LocalMachine;
                    break;
                case "HKEY_USERS":
                    root = Registry.Users;
                    break;
                default:
                    root = Registry.CurrentUser;
                    break;
            }

            RegistryKey key = root.OpenSubKey(keyPath.Substring(separator + 1));
            return key == null ? null : new RegistryContainer(key);
        }

        private class RegistryContainer : IContainer, IContainerValue
        {
            private readonly RegistryKey _key;
            private readonly object _value;

            public RegistryContainer(RegistryKey key, object value = null)
            {
                _key = key;
                _value = value;
            }

            public IContainerValue GetValue(string name)
            {
                object value = _key.GetValue(name);
                return value == null ? null : new RegistryContainer(_key, value);
            }

            public string GetValueAsString()
            {
                return _value.ToString();
            }
        }
    }
}

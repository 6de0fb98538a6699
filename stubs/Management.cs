// Stand-in for Windows' WMI (System.Management), which Mono lacks, compiled into the installer off
// Windows: only the Win32_Service members that the installer calls. Services are kept where Windows
// keeps them, under the registry key SYSTEM\CurrentControlSet\Services\<Name>, which the
// ServiceController stand-in reads too.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        internal const string Services = @"SYSTEM\CurrentControlSet\Services\";
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();

        public object this[string name]
        {
            get { object value; Properties.TryGetValue(name, out value); return value; }
            set { Properties[name] = value; }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject { }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        // Answers "SELECT fields FROM Win32_Service WHERE Name='name'" with the fields it names.
        public ManagementObjectCollection Get()
        {
            Match match = Regex.Match(query, @"^SELECT (.+) FROM Win32_Service WHERE Name='([^']+)'$", RegexOptions.IgnoreCase);
            if (!match.Success) throw new NotSupportedException(query);
            ManagementObjectCollection results = new ManagementObjectCollection();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ManagementBaseObject.Services + match.Groups[2].Value))
            {
                if (key == null) return results;
                ManagementObject service = new ManagementObject();
                foreach (string field in Regex.Split(match.Groups[1].Value.Trim(), @"\s*,\s*"))
                    service[field] = key.GetValue(field);
                // Create takes "Automatic", but Win32_Service reports that start mode as "Auto".
                if ("Automatic".Equals(service["StartMode"])) service["StartMode"] = "Auto";
                results.Add(service);
            }
            return results;
        }

        public void Dispose() { }
    }

    public class ManagementClass : ManagementBaseObject
    {
        public ManagementClass(string path)
        {
            if (path != "Win32_Service") throw new NotSupportedException(path);
        }

        public ManagementBaseObject GetMethodParameters(string method)
        {
            return new ManagementBaseObject();
        }

        // Create records its parameters; ReturnValue is 0, or 23 (the service exists) when the name is taken.
        public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject parameters, object options)
        {
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = 23u;
            string name = (string)parameters["Name"];
            using (RegistryKey services = Registry.LocalMachine.CreateSubKey(Services))
            {
                using (RegistryKey existing = services.OpenSubKey(name))
                    if (existing != null) return result;
                using (RegistryKey service = services.CreateSubKey(name))
                    foreach (KeyValuePair<string, object> parameter in parameters.Properties)
                        service.SetValue(parameter.Key, Convert.ToString(parameter.Value));
            }
            result["ReturnValue"] = 0u;
            return result;
        }
    }
}

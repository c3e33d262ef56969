/*
 * Adds, removes or checks a value in the current user's Windows Run key, named after the entry
 * assembly and pointing at its file path, so the program starts at logon. Every method swallows
 * all exceptions; a missing key makes OpenSubKey return null, and the calls then fail silently.
 */
using System;
using System.Linq;
using System.Reflection;

using DatevClient.Service.Api;

using Microsoft.Win32;

namespace DatevClient.Service.Bean
{
    internal class AutostartService : IAutostartService
    {
        private const string REGISTRY_KEY = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        public void SetAutostartOnLogon()
        {
            try
            {
                using RegistryKey registry = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true);
                Assembly assembly = Assembly.GetEntryAssembly();
                registry.SetValue(assembly.GetName().Name, assembly.Location);
            }
            catch (Exception)
            {
            }
        }

        public void UnsetAutostartOnLogon()
        {
            try
            {
                using RegistryKey registry = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true);
                Assembly assembly = Assembly.GetEntryAssembly();
                // DeleteValue throws when no such value exists, and the empty catch turns that
                // into a no-op.
                registry.DeleteValue(assembly.GetName().Name);
            }
            catch (Exception)
            {
            }
        }

        public bool IsAutostartOnLogonSet()
        {
            try
            {
                using RegistryKey registry = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true);
                Assembly assembly = Assembly.GetEntryAssembly();

                return registry.GetValueNames().Contains(assembly.GetName().Name);
            }
            catch (Exception)
            {
            }

            // Reached only when reading the key failed.
            return false;
        }
    }
}

// Stand-in for the host program's core library, written from the plug-in's calls.
using Microsoft.Win32;
using System;

namespace LegionArena.Core.Registry
{
    public interface IRegistry
    {
        bool Read<T>(RegistryHive hive, string path, string name, out T value);
        void Write<T>(RegistryHive hive, string path, string name, T value);
    }

    public class WindowsRegistry : IRegistry
    {
        private readonly RegistryView view;

        public WindowsRegistry(RegistryView view)
        {
            this.view = view;
        }

        public bool Read<T>(RegistryHive hive, string path, string name, out T value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.OpenSubKey(path))
            {
                var stored = key?.GetValue(name);
                value = stored == null ? default : (T)Convert.ChangeType(stored, typeof(T));
                return stored != null;
            }
        }

        public void Write<T>(RegistryHive hive, string path, string name, T value)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }
    }
}

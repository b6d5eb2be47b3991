// Stands in for IWshRuntimeLibrary (the Windows Script Host object model): WshShell shortcuts.
// Where the WScript.Shell COM object exists, shortcuts are real .lnk files written by it; elsewhere a
// shortcut is a small text file holding its target.

using System;
using System.IO;
using System.Reflection;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Only TargetPath and Save are declared in this stub, while the Windows Script Host shortcut
    /// object also exposes Arguments, WorkingDirectory, Description, IconLocation, Hotkey,
    /// WindowStyle and FullName.
    /// </summary>
    public interface IWshShortcut
    {
        string TargetPath { get; set; }

        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            var comType = OperatingSystem.IsWindows() ? Type.GetTypeFromProgID("WScript.Shell") : null;
            return comType != null
                ? new ComShortcut(Invoke(Activator.CreateInstance(comType), "CreateShortcut", BindingFlags.InvokeMethod, pathLink))
                : (object) new FileShortcut(pathLink);
        }

        internal static object Invoke(object target, string name, BindingFlags flags, params object[] args)
        {
            return target.GetType().InvokeMember(name, flags, null, target, args);
        }

        private sealed class ComShortcut : IWshShortcut
        {
            private readonly object _shortcut;

            public ComShortcut(object shortcut)
            {
                _shortcut = shortcut;
            }

            public string TargetPath
            {
                get => (string) Invoke(_shortcut, "TargetPath", BindingFlags.GetProperty);
                set => Invoke(_shortcut, "TargetPath", BindingFlags.SetProperty, value);
            }

            public void Save()
            {
                Invoke(_shortcut, "Save", BindingFlags.InvokeMethod);
            }
        }

        private sealed class FileShortcut : IWshShortcut
        {
            private const string TargetKey = "Target=";
            private readonly string _path;

            public FileShortcut(string path)
            {
                _path = path;
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        if (line.StartsWith(TargetKey, StringComparison.Ordinal))
                            TargetPath = line.Substring(TargetKey.Length);
                    }
                }
            }

            public string TargetPath { get; set; } = "";

            public void Save()
            {
                File.WriteAllText(_path, "[Shortcut]" + Environment.NewLine + TargetKey + TargetPath + Environment.NewLine);
            }
        }
    }

    public class WshShellClass : WshShell
    {
    }
}

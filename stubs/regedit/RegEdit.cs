// Stand-in for Windows' regedit.exe: `regedit.exe /s "<file.reg>"` imports the keys that the file
// holds into the registry through Microsoft.Win32.Registry, which Mono keeps in files
// (MONO_REGISTRY_PATH moves the machine hive). The project's .reg files hold keys of
// HKEY_LOCAL_MACHINE and no values, so that is all it reads.
using System;
using System.IO;
using Microsoft.Win32;

namespace RegEdit
{
    class Program
    {
        static int Main(string[] args)
        {
            foreach (string line in File.ReadAllLines(args[args.Length - 1].Replace('\\', '/')))
            {
                string text = line.Trim();
                if (!text.StartsWith("[") || !text.EndsWith("]"))
                {
                    continue;
                }
                string[] parts = text.Substring(1, text.Length - 2).Split(new char[] { '\\' }, 2);
                if (parts[0] != "HKEY_LOCAL_MACHINE")
                {
                    Console.Error.WriteLine("regedit stand-in: unsupported root key " + parts[0]);
                    return 1;
                }
                Registry.LocalMachine.CreateSubKey(parts[1]).Close();
            }
            return 0;
        }
    }
}

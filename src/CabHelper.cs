using System;
using System.Diagnostics;

namespace ACLMInstaller
{
    /// <summary>
    /// CabHelper - extract cab files with expand.exe
    /// </summary>
    class CabHelper
    {
        /// <summary>
        /// Extract - extract every file of the cab into destDir, throws when expand.exe fails
        /// </summary>
        internal static void Extract(string cabPath, string destDir)
        {
            // A quoted argument that ends in a backslash escapes its closing quote, so the
            // trailing backslash of the destination is trimmed first.
            Process proc = Process.Start("expand.exe", "\"" + cabPath + "\" -F:* \"" + destDir.TrimEnd('\\') + "\"");
            proc.WaitForExit();
            if (proc.ExitCode != 0)
            {
                throw new Exception("expand.exe exited with code " + proc.ExitCode);
            }
        }
    }
}

// Stand-in for fusion.dll's assembly cache, which does not exist under Mono: CreateAssemblyCache and
// the two IAssemblyCache members that DeployGAC calls. The work is handed on to Mono's gacutil, into
// the cache under $MONO_GAC_PREFIX when that is set, else Mono's own GAC. A failed gacutil run
// returns E_FAIL.
using System;
using System.Diagnostics;

namespace ACLMInstaller
{
    interface IAssemblyCache
    {
        int UninstallAssembly(int dwFlags, string pszAssemblyName, IntPtr pRefData, IntPtr pulDisposition);
        int InstallAssembly(int dwFlags, string pszManifestFilePath, IntPtr pRefData);
    }

    static class Fusion
    {
        internal static int CreateAssemblyCache(out IAssemblyCache ppAsmCache, int dwReserved)
        {
            ppAsmCache = new GacutilCache();
            return 0;
        }

        class GacutilCache : IAssemblyCache
        {
            public int UninstallAssembly(int dwFlags, string pszAssemblyName, IntPtr pRefData, IntPtr pulDisposition)
            {
                return RunGacutil("-u \"" + pszAssemblyName + "\"");
            }

            public int InstallAssembly(int dwFlags, string pszManifestFilePath, IntPtr pRefData)
            {
                return RunGacutil("-i \"" + pszManifestFilePath.Replace('\\', '/') + "\"");
            }

            static int RunGacutil(string args)
            {
                string prefix = Environment.GetEnvironmentVariable("MONO_GAC_PREFIX");
                if (!String.IsNullOrEmpty(prefix))
                {
                    args += " -root \"" + prefix + "/lib\"";
                }
                Process proc = Process.Start("gacutil", args);
                proc.WaitForExit();
                return proc.ExitCode == 0 ? 0 : unchecked((int)0x80004005);
            }
        }
    }
}

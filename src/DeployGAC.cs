using System;

namespace ACLMInstaller
{
    /// <summary>
    /// DeployGAC - install and remove assemblies in the Global Assembly Cache through fusion's assembly cache
    /// </summary>
    class DeployGAC
    {
        /// <summary>
        /// InstallFileToGac - install the assembly file at filePath into the GAC
        /// </summary>
        /// <returns>the number of problems, 0 or 1</returns>
        internal int InstallFileToGac(string filePath)
        {
            IAssemblyCache cache;
            int hr = Fusion.CreateAssemblyCache(out cache, 0);
            if (hr >= 0)
            {
                hr = cache.InstallAssembly(0, filePath, IntPtr.Zero);
            }
            return CountFailure(hr, "Error installing " + filePath + " to GAC");
        }

        /// <summary>
        /// UninstallFileFromGac - remove the assembly of that name (without .dll) from the GAC
        /// </summary>
        /// <returns>the number of problems, 0 or 1</returns>
        internal int UninstallFileFromGac(string assemblyName)
        {
            IAssemblyCache cache;
            int hr = Fusion.CreateAssemblyCache(out cache, 0);
            if (hr >= 0)
            {
                hr = cache.UninstallAssembly(0, assemblyName, IntPtr.Zero, IntPtr.Zero);
            }
            return CountFailure(hr, "Error removing " + assemblyName + " from GAC");
        }

        private static int CountFailure(int hr, string message)
        {
            if (hr < 0)
            {
                LogUtil.LogErr(message + " -- HRESULT 0x" + hr.ToString("X8"));
                return 1;
            }
            return 0;
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// The install folder and LogUtil's log file are shared, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACLMInstaller.Tests
{
    /// <summary>
    /// Runs ACLMInstaller.exe as the README starts it, each test in its own folders for the exe
    /// and 1.cab, the registry, the GAC, the DMI values and the log.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        static readonly string[] programFileNames = {
            "HPAsset.exe", "HPDObject.exe", "IXVEVO.ActiveCheckLocalMode.Ccl.dll",
            "IXVEVO.ActiveCheckLocalMode.SharedObjects.dll", "IXVEVO.ActiveCheckLocalMode.UpdateEngine.dll",
            "IXVEVO.ActiveCheckLocalMode.DetectEngine.dll", "ICSharpCode.SharpZipLib.dll", "zlibvc.dll",
            "DScan32.dll", "ActiveCheck.config", "XMLConfig_round2light.ini", "XMLConfig_SYSID.ini"
        };
        static readonly string[] gacNames = {
            "IXVEVO.ActiveCheckLocalMode.ServiceFacade", "IXVEVO.ActiveCheckLocalMode.SessionManager"
        };
        readonly string root = Path.Combine(Path.GetTempPath(), "aclm-test-" + Guid.NewGuid().ToString("N"));
        readonly string installDir = InstallUtils.programsFileDir.Replace('\\', '/');

        public InstallerTests()
        {
            foreach (string dir in new[] { "exe", "cab", "dmi", "log" })
            {
                Directory.CreateDirectory(Path.Combine(root, dir));
            }
            File.Copy(typeof(LogUtil).Assembly.Location, Path.Combine(root, "exe", "ACLMInstaller.exe"));
            File.WriteAllText(Path.Combine(root, "dmi", "product_family"), "103c_5336an XYZ\n");
            File.WriteAllText(Path.Combine(root, "dmi", "board_name"), "1589\n");
            DeleteInstallDir();
        }

        public void Dispose()
        {
            DeleteInstallDir();
            Directory.Delete(root, true);
        }

        [Fact]
        public void InstallWithoutCabLogsItAndCopiesNothing()
        {
            string log = Run("/i");

            Assert.Contains("Cab file does not exist", log);
            Assert.False(Directory.Exists(installDir) && Directory.EnumerateFileSystemEntries(installDir).Any());
        }

        string Run(string option)
        {
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "expand.exe")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "exe", "ACLMInstaller.exe") + "\" " + option);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            psi.EnvironmentVariables["MONO_GAC_PREFIX"] = Path.Combine(root, "gac");
            psi.EnvironmentVariables["DMI_ID_PATH"] = Path.Combine(root, "dmi");
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "log");
            using (Process proc = Process.Start(psi))
            {
                proc.WaitForExit();
            }
            return string.Concat(Directory.GetFiles(Path.Combine(root, "log")).OrderBy(f => f).Select(File.ReadAllText));
        }

        void DeleteInstallDir()
        {
            if (Directory.Exists(installDir))
            {
                Directory.Delete(installDir, true);
            }
        }
    }
}

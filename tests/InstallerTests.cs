/*
 * Starts the installer exe under Mono as a separate process to install and uninstall, then checks
 * the files, GAC entries, registry folders, log text and exit code it leaves. Run sends every
 * store the installer touches into a fresh temporary root through environment variables. MakeCab
 * must run before Run("/i") when a test needs a cab, and exitCode holds only the latest Run's
 * result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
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
        /// <summary>
        /// Plain text files packed into the cab; after install each must sit in the install folder
        /// with the text MakeCab wrote.
        /// </summary>
        static readonly string[] programFileNames = {
            "HPAsset.exe", "HPDObject.exe", "IXVEVO.ActiveCheckLocalMode.Ccl.dll",
            "IXVEVO.ActiveCheckLocalMode.SharedObjects.dll", "IXVEVO.ActiveCheckLocalMode.UpdateEngine.dll",
            "IXVEVO.ActiveCheckLocalMode.DetectEngine.dll", "ICSharpCode.SharpZipLib.dll", "zlibvc.dll",
            "DScan32.dll", "ActiveCheck.config", "XMLConfig_round2light.ini", "XMLConfig_SYSID.ini"
        };
        /// <summary>
        /// Strong-named assemblies that MakeCab builds; install must put both into the GAC and
        /// uninstall must remove them.
        /// </summary>
        static readonly string[] gacNames = {
            "IXVEVO.ActiveCheckLocalMode.ServiceFacade", "IXVEVO.ActiveCheckLocalMode.SessionManager"
        };
        readonly string root = Path.Combine(Path.GetTempPath(), "aclm-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Paths are built by appending file names straight to this, with backslashes turned to
        /// slashes for Linux.
        /// </summary>
        readonly string installDir = InstallUtils.programsFileDir.Replace('\\', '/');
        int exitCode;

        public InstallerTests()
        {
            foreach (string dir in new[] { "exe", "cab", "dmi", "log" })
            {
                Directory.CreateDirectory(Path.Combine(root, dir));
            }
            // LogUtil lives in the installer assembly, so its file is copied in as the exe to run;
            // 1.cab later goes beside it.
            File.Copy(typeof(LogUtil).Assembly.Location, Path.Combine(root, "exe", "ACLMInstaller.exe"));
            // The trailing newlines check that the values are trimmed when they are read.
            File.WriteAllText(Path.Combine(root, "dmi", "product_family"), "103c_5336an XYZ\n");
            File.WriteAllText(Path.Combine(root, "dmi", "board_name"), "1589\n");
            // The install folder lies outside root and is shared by all tests, so leftovers of an
            // earlier run are removed before each test.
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
            // Without MakeCab there is no 1.cab beside the exe, so install must stop before
            // copying or touching the registry, and exit with 1.
            string log = Run("/i");

            Assert.Contains("Cab file does not exist", log);
            Assert.False(Directory.Exists(installDir));
            Assert.DoesNotContain("Creating registry keys", log);
            Assert.EndsWith("Installation failed." + Environment.NewLine, log);
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void InstallCopiesFilesFillsGacAndSetsSysId()
        {
            MakeCab();
            string log = Run("/i");

            foreach (string name in programFileNames)
            {
                Assert.Equal("content of " + name, File.ReadAllText(installDir + name));
            }
            Assert.All(gacNames, name => Assert.True(InGac(name), name));
            // Mono's registry keeps a key's values in values.xml inside its folder; 1589 is the
            // board_name that the constructor wrote.
            Assert.Matches("name=\"SysID\"\\s+type=\"string\">1589<", File.ReadAllText(RegistryDir("activecheck/values.xml")));
            // No extraction folder may remain beside the exe once install ends.
            Assert.False(Directory.Exists(Path.Combine(root, "exe", "ACLMExtractedFiles")));
            Assert.EndsWith("Installation finished." + Environment.NewLine, log);
            Assert.Equal(0, exitCode);
            Assert.DoesNotContain("StackTrace is:", log);
        }

        [Fact]
        public void UninstallRemovesWhatInstallPut()
        {
            MakeCab();
            Run("/i");
            // The GAC is checked before uninstall, so the later false results show a removal
            // rather than a failed install.
            Assert.All(gacNames, name => Assert.True(InGac(name), name));
            string log = Run("/u");

            Assert.All(gacNames, name => Assert.False(InGac(name), name));
            Assert.False(Directory.Exists(installDir));
            // RegistryDir("") is the key folder itself, which uninstall must delete.
            Assert.False(Directory.Exists(RegistryDir("")));
            Assert.Contains("Uninstallation finished.", log);
        }

        string Run(string option)
        {
            // Walks up from the test output folder until it finds one that holds stubs/expand.exe.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "expand.exe")))
            {
                stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            }
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "exe", "ACLMInstaller.exe") + "\" " + option);
            psi.UseShellExecute = false;
            // Putting the stubs folder first in PATH makes the installer start the expand.exe
            // found there.
            psi.EnvironmentVariables["PATH"] = Path.Combine(stubs, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            // MONO_IOMAP lets Mono resolve the installer's Windows-style backslash paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Each of these variables points one store at this test's root: Mono's registry,
            // gacutil's -root, the DMI folder, and the temp folder where the log is written.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            psi.EnvironmentVariables["MONO_GAC_PREFIX"] = Path.Combine(root, "gac");
            psi.EnvironmentVariables["DMI_ID_PATH"] = Path.Combine(root, "dmi");
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(root, "log");
            using (Process proc = Process.Start(psi))
            {
                proc.WaitForExit();
                exitCode = proc.ExitCode;
            }
            // Every file in the log folder is joined in name order, so the result also holds any
            // rolled-over log.
            return string.Concat(Directory.GetFiles(Path.Combine(root, "log")).OrderBy(f => f).Select(File.ReadAllText));
        }

        void MakeCab()
        {
            string dir = Path.Combine(root, "cab");
            foreach (string name in programFileNames)
            {
                File.WriteAllText(Path.Combine(dir, name), "content of " + name);
            }
            foreach (string name in gacNames)
            {
                AssemblyName assemblyName = new AssemblyName(name);
                // gacutil installs only strong-named assemblies, so each one gets a fresh 1024-bit
                // RSA key pair and an empty module saved as a .dll in the cab folder.
                assemblyName.KeyPair = new StrongNameKeyPair(new RSACryptoServiceProvider(1024).ExportCspBlob(true));
                AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Save, dir);
                builder.DefineDynamicModule(name, name + ".dll");
                builder.Save(name + ".dll");
            }
            // gcab -c creates 1.cab beside the exe, -z compresses it and -n stores bare file names
            // without the folder.
            ProcessStartInfo psi = new ProcessStartInfo("gcab", "-c -z -n \"" + Path.Combine(root, "exe", "1.cab") + "\" "
                + string.Join(" ", Directory.GetFiles(dir).Select(f => "\"" + f + "\"")));
            psi.UseShellExecute = false;
            using (Process proc = Process.Start(psi))
            {
                proc.WaitForExit();
                // A failed cab build fails the test here rather than later, during the install.
                Assert.Equal(0, proc.ExitCode);
            }
        }

        bool InGac(string name)
        {
            // gacutil given -root <gac>/lib places assemblies under mono/gac there, in nested name
            // and version folders, hence the recursive search.
            return Directory.GetFiles(Path.Combine(root, "gac", "lib", "mono", "gac"), name + ".dll", SearchOption.AllDirectories).Any();
        }

        // Mono keeps HKEY_LOCAL_MACHINE in folders, one a key, under MONO_REGISTRY_PATH.
        string RegistryDir(string below)
        {
            return Path.Combine(root, "reg", "LocalMachine", "software", "mellador", "cpss8", below);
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

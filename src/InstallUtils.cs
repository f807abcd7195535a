/*
 * Runs the install and uninstall steps of a local-mode package, each as a method that logs its
 * progress, catches its own exceptions and reports success as a bool. Install data comes from a
 * 1.cab file beside the executable, which ExtractAllCab unpacks into extractedFilesDir.
 * CopyFilesProgramFiles, CopyFilesGac and ExtractRegistry then read from that folder, so
 * extraction has to come first and DeleteExtractedFiles last. The static paths and the is64Bit
 * check are shared by every step: they pick the Program Files folder and decide whether registry
 * paths go through Wow6432Node. Removal steps delete the GAC entries, the installed folder and the
 * vendor registry tree, and older releases can be uninstalled through msiexec.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Win32;

namespace ACLMInstaller
{
    /// <summary>
    /// InstallUtils is a utility class that handles all the business logic for installation
    /// </summary>
    class InstallUtils
    {
        //define variables needed for this class and install tasks
        static internal string tempDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// No separator is added between tempDir and the folder name, so the result is only a valid
        /// folder path when tempDir ends in one.
        /// </summary>
        static internal string extractedFilesDir = tempDir + @"ACLMExtractedFiles\";
        /// <summary>
        /// Ends with a backslash because CopyFilesProgramFiles appends bare file names to it. It is
        /// built once, at type initialization, from programFilesPath.
        /// </summary>
        static internal string programsFileDir = programFilesPath + @"\MellaDor\IXVEVO Support Solutions\Modules\ActiveCheck\";
        /// <summary>
        /// Static initializers run in textual order, so this null is assigned after programsFileDir
        /// has already read programFilesPath. The cache therefore starts empty again and fills on
        /// the next read.
        /// </summary>
        static string m_progFilesPath = null;
        static string m_str64RegPath = null;

        // Program Files(x86) path
        internal static string programFilesPath
        {
            get
            {
                if (m_progFilesPath == null)
                {
                    // Example: a ProgramFiles value of "C:\Program Files" becomes "C:\Program
                    // Files (x86)" when is64Bit is true, and is kept unchanged otherwise.
                    m_progFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + (is64Bit ? " (x86)" : "");
                }
                return m_progFilesPath;
            }
        }

        internal static string str64RegPath
        {
            get
            {
                // Cached after the first read. The trailing backslash lets this segment sit
                // between "SOFTWARE\" and the vendor key. That gives
                // "SOFTWARE\Wow6432Node\MellaDor\..." on 64-bit and "SOFTWARE\MellaDor\..."
                // otherwise.
                if (m_str64RegPath == null)
                {
                    m_str64RegPath = is64Bit ? "Wow6432Node\\" : "";
                }
                return m_str64RegPath;
            }
        }

        /// <summary>
        /// CopyFilesGac - copy files to Global assembly Cache
        /// </summary>
        /// <returns></returns>
        internal bool CopyFilesGac()
        {
            try
            {
                LogUtil.LogMsg("Copying files to GAC");
                DeployGAC dgac = new DeployGAC();
                // Each InstallFileToGac result is added here, and success needs a total below 1,
                // so any positive return from either call marks the whole step as failed.
                int issues = 0;
                // Both assemblies are attempted even when the first one reports a problem.
                issues += dgac.InstallFileToGac(extractedFilesDir + "IXVEVO.ActiveCheckLocalMode.ServiceFacade.dll");
                issues += dgac.InstallFileToGac(extractedFilesDir + "IXVEVO.ActiveCheckLocalMode.SessionManager.dll");
                

                if (issues < 1)
                {
                    LogUtil.LogMsg("Succesfully copied files to GAC");
                    return true;
                }
                else
                {
                    LogUtil.LogErr("Error copying files to GAC");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error copying files to GAC -- " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// DeleteFilesGac - delete previously installed dlls from the GAC
        /// </summary>
        /// <returns></returns>
        internal bool DeleteFilesGac()
        {
            try
            {
                LogUtil.LogMsg("Deleting files in GAC");
                DeployGAC dgac = new DeployGAC();
                // These are assembly names without the .dll extension, whereas CopyFilesGac passes
                // full file paths. The loop tries every name regardless of earlier results.
                string[] gacFileNames = { 
                    "IXVEVO.ActiveCheckLocalMode.ServiceFacade",
                    "IXVEVO.ActiveCheckLocalMode.SessionManager"
                };
                int issues = 0;

                foreach (string fileName in gacFileNames)
                {
                    issues += dgac.UninstallFileFromGac(fileName);
                }

                if (issues < 1)
                {
                    LogUtil.LogMsg("Succesfully deleted files in GAC");
                    return true;
                }
                else
                {
                    LogUtil.LogErr("Error deleting files in GAC");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error deleting files in GAC -- " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// CopyFilesProgramFiles - copy files under program files directory for local mode
        /// </summary>
        /// <returns></returns>
        internal bool CopyFilesProgramFiles()
        {
            try
            {
                // CreateDirectory also builds any missing parent folders along the path.
                if (!Directory.Exists(programsFileDir))
                {
                    Directory.CreateDirectory(programsFileDir);
                }
                LogUtil.LogMsg("Copying files to: " + programsFileDir);
                // Each name has to be present in extractedFilesDir, so ExtractAllCab must already
                // have unpacked the cab.
                string[] programFilesFileNames = { 
                    "HPAsset.exe",
                    "HPDObject.exe",
                    "IXVEVO.ActiveCheckLocalMode.Ccl.dll",
                    "IXVEVO.ActiveCheckLocalMode.SharedObjects.dll",
                    "IXVEVO.ActiveCheckLocalMode.UpdateEngine.dll",
                    "IXVEVO.ActiveCheckLocalMode.DetectEngine.dll",
                    "ICSharpCode.SharpZipLib.dll",
                    "zlibvc.dll",
                    "DScan32.dll",
                    "ActiveCheck.config",
                    "XMLConfig_round2light.ini",
                    "XMLConfig_SYSID.ini"
                                                         };

                for (int i = 0; i < programFilesFileNames.Length; i++)
                {
                    // Overwrite is on, so a reinstall replaces existing copies. The first missing
                    // or locked file throws, which ends the loop, leaves the files copied so far
                    // in place, and makes the method return false.
                    File.Copy(extractedFilesDir + programFilesFileNames[i], programsFileDir + programFilesFileNames[i], true);
                }
                LogUtil.LogMsg("Succesfully copied files to: " + programsFileDir);
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error copying files to: " + programsFileDir + " -- " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// DeleteProgramFiles - delete previously installed files
        /// </summary>
        /// <returns></returns>
        internal bool DeleteProgramFiles()
        {
            try
            {
                LogUtil.LogMsg("Deleting files in: " + programsFileDir);
                // A missing folder is treated as already removed and counts as success. Only the
                // leaf folder is deleted; its parent folders stay.
                if (Directory.Exists(programsFileDir))
                {
                    Directory.Delete(programsFileDir, true);
                }
                LogUtil.LogMsg("Succesfully deleted files in: " + programsFileDir);
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error deleting files in: " + programsFileDir + " -- " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// ExtractRegistry - extract registry values(reg file) to the destination folder, then use regedit.exe to create it in registry.
        /// </summary>
        /// <returns></returns>
        internal bool ExtractRegistry()
        {
            try
            {
                LogUtil.LogMsg("Creating registry keys");
                // First, write the appropriate resource to a local file
                String strResource;
                // The 64-bit or 32-bit reg file is picked by the same is64Bit check that decides
                // registry paths elsewhere.
                if (is64Bit)
                {
                    LogUtil.LogMsg("current system is 64-bit system, using the 64-bit reg file");
                    strResource = "ACLMInstaller.ACLMRegistry64.reg";
                }
                else
                {
                    LogUtil.LogMsg("current system is 32-bit system, using the 32-bit reg file");
                    strResource = "ACLMInstaller.ACLMRegistry32.reg";
                }
                // GetManifestResourceStream returns null when no resource has that name. The
                // StreamReader constructor then throws, and the method returns false.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(strResource))
                {
                    // The text is written into extractedFilesDir, so that folder must already
                    // exist from ExtractAllCab.
                    using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                    {
                        // write the resource to the specified folder
                        File.WriteAllText(extractedFilesDir + "ACLMRegistry.reg", reader.ReadToEnd());
                    }
                }
                // Use the Proc class to call regedit.exe
                // ...with the /s switch to bypass the GUI, etc.
                Process proc = Process.Start("regedit.exe", "/s " + "\"" + extractedFilesDir + "ACLMRegistry.reg" + "\"");
                // Waiting keeps SetRegistryValues from running before the import finishes. The
                // exit code is not read, so a true result means only that regedit started and
                // ended.
                proc.WaitForExit();
                LogUtil.LogMsg("Successfully created registry keys");
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error creating registry keys -- " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// SetRegistryValues - set the SysID registry value from WMI
        /// </summary>
        /// <returns></returns>
        internal bool SetRegistryValues()
        {
            try
            {
                SystemSettings ss = new SystemSettings();
                // A false result from the WMI lookup is returned directly, because
                // GetWMIProperties has already logged why.
                if (ss.GetWMIProperties())
                {
                    LogUtil.LogMsg("Setting registry key values for ProductLine and SysId");
                    // The key is opened writable and is expected to come from the reg import in
                    // ExtractRegistry. If it is absent, OpenSubKey returns null, the SetValue call
                    // throws, and the catch returns false. Only SysID is written.
                    using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + @"MellaDor\CPSS8\ActiveCheck", true))
                    {
                        //set registry values
                        regKey.SetValue("SysID", ss.SysId);
                    }
                    LogUtil.LogMsg("Successfully set registry key values for ProductLine and SysId");
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error setting registry key values for ProductLine and SysId -- " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// DeleteRegistry - delete registry values for version
        /// </summary>
        /// <returns></returns>
        internal bool DeleteRegistry()
        {
            try
            {
                LogUtil.LogMsg("Deleting registry keys");
                // The single-argument DeleteSubKeyTree throws when the key does not exist, so
                // running this with nothing installed logs an error and returns false.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + str64RegPath + @"MellaDor\CPSS8"); //delete registry keys (WOW included)
                LogUtil.LogMsg("Successfully deleted registry keys");
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error deleting registry keys -- " + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// ExtractAllCab - extract all cab files to extraction folder
        /// </summary>
        /// <returns></returns>
        internal bool ExtractAllCab()
        {
            try
            {
                LogUtil.LogMsg("Extracting cab file to: " + extractedFilesDir);
                // The cab is expected next to the executable. When it is missing, the method stops
                // before creating the extraction folder.
                if (!File.Exists(tempDir + @"\1.cab"))
                {
                    LogUtil.LogErr("Cab file does not exist: " + tempDir + @"\1.cab");
                    return false;
                }
                if (!Directory.Exists(extractedFilesDir))
                {
                    LogUtil.LogMsg("Creating extraction folder : " + extractedFilesDir);
                    Directory.CreateDirectory(extractedFilesDir);
                }
                // Files land directly in extractedFilesDir, where the later copy and registry
                // steps look for them.
                CabHelper.Extract(tempDir + @"\1.cab", extractedFilesDir);
                LogUtil.LogMsg("Success extracting cab file to: " + extractedFilesDir);
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("Error extracting cab file to: " + extractedFilesDir + " -- " + ex.Message);
                return false;
            }
            return true;
        }


        /// <summary>
        /// DeleteExtractedFiles - delete previously extracted files
        /// </summary>
        /// <returns></returns>
        internal bool DeleteExtractedFiles()
        {
            try
            {
                LogUtil.LogMsg("Deleting extracted files from 1.cab in: " + extractedFilesDir);
                if (Directory.Exists(extractedFilesDir))
                {
                    // The recursive delete also removes the reg file that ExtractRegistry wrote
                    // here. A missing folder counts as success.
                    Directory.Delete(extractedFilesDir, true);
                }
                LogUtil.LogMsg("Succesfully deleted files in: " + extractedFilesDir);
            }
            catch (Exception ex)
            {
                
                LogUtil.LogErr("Error deleting files in: " + extractedFilesDir + " -- " + ex.Message);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Quietly uninstalls one Windows Installer product by its code and waits for msiexec to
        /// end. Nothing is returned and the exit code is not read, so the caller sees no difference
        /// between a product that was never installed and one that was removed. Only a failure to
        /// start msiexec is logged.
        /// </summary>
        internal void remProduct(string strProductCode)
        {
            try
            {
                System.Diagnostics.Process remRegProcess = new System.Diagnostics.Process();
                ProcessStartInfo processInfo = new ProcessStartInfo();
                string sysWinDir = Environment.GetEnvironmentVariable("windir");  //get windows directory
                processInfo.FileName = sysWinDir + @"\system32\msiexec.exe";  //concatenate string locations
                processInfo.Arguments = "/x " + strProductCode + " /qn";  //append the product code and desired command parameters 
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;  //hide processing window
                processInfo.CreateNoWindow = true;   //create no processing window
                remRegProcess.StartInfo = processInfo;  //set properties from processInfo to remRegProcess process object
                remRegProcess.Start();  //start the special process  
                remRegProcess.WaitForExit();  //wait for process to end
            }
            catch (Exception ex)
            {
                LogUtil.LogErr(String.Format("Exception occurred when trying to remove product {0}, the exception message is {1}", strProductCode, ex.Message));
            }
        }

        internal bool RemoveOldAclmVersions()
        {
            try
            {
                // Each remProduct call waits for its msiexec run, so the four uninstalls happen
                // one after another. The registry cleanup follows them.
                LogUtil.LogMsg("Removing possible old version aclm");
                //remove all possible aclm versions in case there exists some product code
                remProduct("{669D4A35-146B-4314-89F1-1AC3D7B88367}");
                remProduct("{254C37AA-6B72-4300-84F6-98A82419187E}");
                remProduct("{228C6B46-64E2-404E-898A-EF0830603EF4}");
                remProduct("{6F340107-F9AA-47C6-B54C-C3A19F11553F}");

                //remove the possible remaining files/reg entries
                removeRemainingACLMFilesAndRegEntries();

                //remove the possible remaining installation registry entry
                RegistryKey productKey = Registry.ClassesRoot.OpenSubKey(@"Installer\Products", true);
                // OpenSubKey returns null when the key is absent, which skips the scan. The key is
                // opened writable because a subkey may be deleted from it.
                if (productKey != null)
                {
                    string[] productSubKeyNames = productKey.GetSubKeyNames();
                    if (productSubKeyNames != null && productSubKeyNames.Length > 0)
                    {
                        foreach (var subKeyName in productSubKeyNames)
                        {
                            // String.Compare with two arguments is case-sensitive, so only an
                            // exact match of this subkey name is removed.
                            if (String.Compare("701043F6AA9F6C745BC43C1AF91155F3", subKeyName) == 0)
                            {
                                // A failed delete is logged and the scan carries on, and it does
                                // not change the method's result.
                                try
                                {
                                    LogUtil.LogMsg("removing the left ACLM registry key 701043F6AA9F6C745BC43C1AF91155F3");
                                    productKey.DeleteSubKeyTree(subKeyName);
                                }
                                catch (Exception ex)
                                {
                                    LogUtil.LogErr("exception when trying to remove the ACLM left registry key: " + ex.Message);
                                }
                            }
                        }
                    }
                }

                // Reached whenever no exception escapes. Failed uninstalls are swallowed inside
                // remProduct, so true does not mean any old version was actually removed.
                return true;
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("exception in RemoveOldAclmVersions: " + ex.Message);
                return false;
            }
        }      

 
        /// <summary>
        /// Read by programFilesPath, str64RegPath and ExtractRegistry. Those two properties cache
        /// their first result, so they keep it even if this answer changes later.
        /// </summary>
        internal static bool is64Bit
        {
            get
            {
                // Recomputed on every read. The answer rests only on whether this file exists in
                // the Windows folder, on whichever drive that is.
                if (File.Exists(Environment.GetEnvironmentVariable("windir") + @"\syswow64\notepad.exe"))
                {
                    return true;
                }
                return false;
            }
        }


        /// <summary>
        /// Only the registry tree is removed, and any exception is logged rather than thrown.
        /// </summary>
        internal void removeRemainingACLMFilesAndRegEntries()
        {
            try
            {
                // The key is opened read-only just to test that it exists, since DeleteSubKeyTree
                // throws on a missing key. When the key is absent, nothing happens.
                RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\" + str64RegPath + @"MellaDor\CPSS8");
                if (regKey != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\" + str64RegPath + @"MellaDor\CPSS8");
                }
            }
            catch (Exception ex)
            {
                LogUtil.LogErr(String.Format("exception in method removeRemainingACLMFilesAndRegEntries: {0}",ex.Message));
            }
        }
        

        /// <summary>
        /// recursively delete all old installation files
        /// </summary>
        /// <param name="strPath"></param>
        internal static void deleteFilesRecursively(string strPath)
        {
            try
            {
                // Every error below is swallowed, so the caller gets no sign of what remained. A
                // path that does not exist makes GetFileSystemInfos throw, and the method returns
                // at once.
                DirectoryInfo folder = new DirectoryInfo(strPath);
                FileSystemInfo[] FileAndFolderList = folder.GetFileSystemInfos();
                try
                {
                    for (int i = 0; i < FileAndFolderList.Length; i++)
                    {
                        // Subfolders are emptied depth-first. The recursive call ends by deleting
                        // the subfolder itself, so the Delete that follows for that entry usually
                        // throws and falls into the silent retry.
                        if ((FileAndFolderList[i].Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                        {
                            deleteFilesRecursively(FileAndFolderList[i].FullName);
                        }
                        try
                        {
                            FileAndFolderList[i].Delete();
                        }
                        catch
                        {
                            try
                            {
                                // Clearing attributes such as read-only can let a second Delete
                                // succeed where the first one was refused.
                                File.SetAttributes(FileAndFolderList[i].FullName, FileAttributes.Normal);
                                FileAndFolderList[i].Delete();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch { }
                // The recursive delete removes whatever the per-entry loop could not. If an entry
                // is still locked, this throws and the error is ignored.
                folder.Delete(true);
            }
            catch { }
        }

        /// <summary>
        /// see if old cpqsetup registry exists
        /// </summary>
        /// <returns></returns>
        internal bool HPSAOldVersionInstalled()
        {
            bool ret = false;
            try
            {

                // Opened read-only under the same 32/64-bit path prefix as the other vendor keys.
                string regKeyPath = "Software\\" + str64RegPath + "MellaDor\\HPActiveSupport";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regKeyPath);
                if(key != null)
                {
                    //found old HPActiveSupport reg key, get version value
                    string strVer = (string)key.GetValue("Version", "");
                    if (!string.IsNullOrEmpty(strVer))
                    {
                        // Version needs at least major.minor. "7.2.1" gives Major 7 and a true
                        // result, and "8.0" gives false. A bare "8" throws FormatException, which
                        // is logged, and the method returns false.
                        Version ver = new Version(strVer);
                        if(ver.Major < 8)
                        {
                            LogUtil.LogMsg("old HPSA installed, the version is: " + ver);
                            ret = true;
                        }
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                LogUtil.LogErr("exception in HPSAOldVersionInstalled: " + ex.Message);
                return false;
            }
        } 
    }
}

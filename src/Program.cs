namespace ACLMInstaller
{
    class Program
    {
        static void Main(string[] args)
        {
            InstallUtils iu = new InstallUtils();
            string strOption = string.Empty;
            if (args.Length > 0)
            {
                strOption = args[0];
            }

            // Only an exact, case-sensitive "/i" or "/u" as the first argument does anything. Any
            // other input exits without logging.
            if (strOption == "/i")
            {
                bool ret = true;
                LogUtil.LogMsg("Installation starting.");
                // A step runs only when every step before it succeeded; the extracted files are
                // deleted either way. The break ends the loop after one pass and keeps the result.
                while (ret) //only run this once, to ease the installation exiting
                {
                    ret = iu.ExtractAllCab();
                    ret = ret && iu.CopyFilesProgramFiles();
                    ret = ret && iu.CopyFilesGac();
                    ret = ret && iu.ExtractRegistry();
                    ret = ret && iu.SetRegistryValues();
                    ret = iu.DeleteExtractedFiles() && ret;
                    break;
                }

                LogUtil.LogMsg(ret ? "Installation finished." : "Installation failed.");
                System.Environment.ExitCode = ret ? 0 : 1;
            }
            else if (strOption == "/u")
            {
                LogUtil.LogMsg("Uninstallation starting.");
                // Results are ignored, so every removal step runs whatever the earlier ones
                // return.
                iu.DeleteFilesGac();
                iu.DeleteProgramFiles();
                iu.DeleteRegistry();
                LogUtil.LogMsg("Uninstallation finished.");
            }
        }
    }
}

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
                // Each assignment replaces the last result, so every step runs even after a
                // failure. The final false ends the loop after one pass.
                while (ret) //only run this once, to ease the installation exiting
                {
                    ret = iu.ExtractAllCab();
                    ret = iu.CopyFilesProgramFiles();
                    ret = iu.CopyFilesGac();
                    ret = iu.ExtractRegistry();
                    ret = iu.SetRegistryValues();
                    ret = iu.DeleteExtractedFiles();
                    ret = false;
                }

                LogUtil.LogMsg("Installation finished.");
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

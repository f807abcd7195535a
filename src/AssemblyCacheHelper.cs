/*
 * Declares interop shapes for assembly cache calls: a struct whose path field marshals as a
 * wide-character string pointer, one cache flag, and the display-name flags.
 */
using System;
using System.Runtime.InteropServices;
 

namespace ACLMInstaller
{
    #region Structs

    struct AssemblyInfo
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public long assemblySizeInKB;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string currentAssemblyPath;
        public int cchBuf;
    }
    #endregion

    #region Flags

    [Flags]
    enum AssemblyCacheFlags
    {
        GAC = 2,
    }

    [Flags]
    enum AssemblyNameDisplayFlags
    {
        VERSION = 0x01,
        CULTURE = 0x02,
        PUBLIC_KEY_TOKEN = 0x04,
        PROCESSORARCHITECTURE = 0x20,
        RETARGETABLE = 0x80,
        /// <summary>
        /// Evaluates to 0xA7, which is 1 + 2 + 4 + 32 + 128.
        /// </summary>
        ALL = VERSION | CULTURE | PUBLIC_KEY_TOKEN | PROCESSORARCHITECTURE | RETARGETABLE
    }
    #endregion
}

/*
 * Calls SystemSettings and LogUtil inside the test process. The first test feeds DMI values from a
 * temporary folder named by DMI_ID_PATH, and the second grows the log past 1 MiB to force a
 * rollover.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace ACLMInstaller.Tests
{
    public class UnitTests
    {
        [Fact]
        public void GetWMIPropertiesCutsUpperCasesAndDefaultsTheProductLine()
        {
            string dmi = Path.Combine(Path.GetTempPath(), "aclm-dmi-" + Guid.NewGuid().ToString("N"));
            string family = Path.Combine(dmi, "product_family");
            Directory.CreateDirectory(dmi);
            File.WriteAllText(Path.Combine(dmi, "board_name"), "1589\n");
            // DMI_ID_PATH is process-wide, so it is cleared again in finally.
            Environment.SetEnvironmentVariable("DMI_ID_PATH", dmi);
            try
            {
                File.WriteAllText(family, "103c_5336an XYZ\n");
                SystemSettings ss = new SystemSettings();
                Assert.True(ss.GetWMIProperties());
                // The test expects the family cut at its space and upper-cased: 103c_5336an XYZ
                // gives 103C_5336AN.
                Assert.Equal("103C_5336AN", ss.ProductLine);
                Assert.Equal("1589", ss.SysId);

                // An unrecognised family is expected to fall back to 103C_5335KV.
                File.WriteAllText(family, "103C_9999ZZ");
                ss = new SystemSettings();
                Assert.True(ss.GetWMIProperties());
                Assert.Equal("103C_5335KV", ss.ProductLine);

                // With the folder present but product_family gone, SystemFamily reads as null and
                // GetWMIProperties returns false.
                File.Delete(family);
                Assert.False(new SystemSettings().GetWMIProperties());

                // With no folder the query returns no rows, yet GetWMIProperties still returns
                // true, with the default product line and an empty SysId.
                Environment.SetEnvironmentVariable("DMI_ID_PATH", Path.Combine(dmi, "absent"));
                ss = new SystemSettings();
                Assert.True(ss.GetWMIProperties());
                Assert.Equal("103C_5335KV", ss.ProductLine);
                Assert.Equal("", ss.SysId);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DMI_ID_PATH", null);
                Directory.Delete(dmi, true);
            }
        }

        [Fact]
        public void LogPastOneMiBMovesToFirstOldLogAndStartsANewOne()
        {
            // strFileName is LogUtil's private path of the current log; the rolled-over copy gets
            // _1 before the extension.
            string log = (string)typeof(LogUtil).GetField("strFileName", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string oldLog = Path.Combine(Path.GetDirectoryName(log), Path.GetFileNameWithoutExtension(log) + "_1" + Path.GetExtension(log));
            try
            {
                // The first message makes sure the log exists for FileMode.Open.
                LogUtil.LogMsg("before rollover");
                using (FileStream fs = new FileStream(log, FileMode.Open))
                {
                    // 1048577 bytes is one past 1 MiB (1048576), so the next message triggers the
                    // rollover.
                    fs.SetLength(1048577);
                }
                LogUtil.LogMsg("after rollover");

                // The old file keeps its full length, and the new log holds only the new line.
                Assert.Equal(1048577, new FileInfo(oldLog).Length);
                string[] lines = File.ReadAllLines(log);
                Assert.Single(lines);
                Assert.EndsWith(" - after rollover", lines[0]);
            }
            finally
            {
                File.Delete(log);
                File.Delete(oldLog);
            }
        }
    }
}

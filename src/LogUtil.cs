/*
 * Appends timestamped UTF-8 lines to a log file in the user's temp folder, and errors are followed
 * by a captured stack trace. LogMsg and LogErr both go through WriteMsg, which opens, writes and
 * closes the file on every call. WriteMsg swallows every failure, so logging never throws to
 * callers. Before a write, a file already over the size limit is rotated. StartNewLogFile uses
 * GetLogFileNumber to find the highest numbered backup, shifts the backups up by one and renames
 * the current file to _1, then WriteMsg starts an empty file under the same name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;


namespace ACLMInstaller
{
    public class LogUtil
    {
        /// <summary>
        /// Fixed at type initialization, so one run writes to a single name stamped with its start
        /// time in yyyyMMdd-HHmmss form. Rotated copies add _N before .txt.
        /// </summary>
        private static readonly string strFileName = Path.GetTempPath() + "\\ACLMInstallLog" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt";
        /// <summary>
        /// 1048576 bytes, which is 1024 × 1024.
        /// </summary>
        private static int MaxTraceFileSize = 1048576;

        public static void LogMsg(string message)
        {
            WriteMsg(message);
        }

        public static void LogErr(string message)
        {
            WriteMsg(BuildStackTrace(message));
        }

        private static void WriteMsg(string message)
        {
            FileStream fs = null;
            try
            {
                if (!Directory.Exists(Path.GetDirectoryName(strFileName)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(strFileName));
                }
                byte[] buf = Encoding.UTF8.GetBytes(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") + " - " + message + Environment.NewLine);
                
                fs = new FileStream(strFileName, FileMode.Append, FileAccess.Write);
                // The size is checked before writing, so a file can end up one message past the
                // limit before the next call rotates it.
                if (fs.Length > MaxTraceFileSize)
                {
                    fs.Close();
                    fs.Dispose();
                    StartNewLogFile();
                    // If StartNewLogFile could not move the old file, Create truncates it instead.
                    fs = new FileStream(strFileName, FileMode.Create, FileAccess.Write);
                }
                fs.Write(buf, 0, buf.Length);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        private static string BuildStackTrace(string message)
        {
            // Passing true asks for file and line details where symbols exist. The trace starts at
            // this method, so it also lists BuildStackTrace and LogErr above the caller's frame.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
            st.GetFrame(1);
            StringBuilder sb = new StringBuilder(message);
            sb.Append(Environment.NewLine);
            sb.Append("  StackTrace is: ");
            sb.Append(st.ToString());
            return sb.ToString();
        }

        /// <summary>
        /// Returns the highest N among files named like the log with _N before the extension. It
        /// returns 0 when the current log is missing or no numbered copy is found. For example, if
        /// _1 and _3 are present the result is 3. An empty \d* match fails TryParse and is skipped.
        /// </summary>
        private static int GetLogFileNumber()
        {
            int nLogNumber = 0;

            try
            {
                if (File.Exists(strFileName))
                {
                    //create directory if it doesn't exist.
                    string logsDir = Path.GetDirectoryName(strFileName);
                    if (!(Directory.Exists(logsDir)))
                    {
                        Directory.CreateDirectory(logsDir);
                    }

                    string name = Path.GetFileNameWithoutExtension(strFileName);
                    string extension = Path.GetExtension(strFileName);

                    string[] files = Directory.GetFiles(logsDir, name + "*");
                    Regex regex = new Regex(Regex.Escape(name) + @"_(\d*)" + Regex.Escape(extension), RegexOptions.Compiled);

                    foreach (string file in files)
                    {
                        Match matched = regex.Match(file);
                        if (matched != null && matched.Groups.Count >= 1)
                        {
                            int n;

                            if (int.TryParse(matched.Groups[1].Value, out n))
                            {
                                if (n >= nLogNumber)
                                {
                                    nLogNumber = n;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return nLogNumber;
        }

        /// <summary>
        /// Example with n = 3: _3 becomes _4, _2 becomes _3, _1 becomes _2, and the current log
        /// becomes _1. At n = 9 the _9 file is deleted first so that _8 can take its name, which
        /// caps the set at nine backups.
        /// </summary>
        private static void StartNewLogFile()
        {
            try
            {
                int n = GetLogFileNumber();

                string logsDir = Path.GetDirectoryName(strFileName);

                string name = Path.GetFileNameWithoutExtension(strFileName);
                string extension = Path.GetExtension(strFileName);

                if (n > 0)
                {
                    if (n >= 9)
                    {
                        if (File.Exists(Path.Combine(logsDir, name + "_" + n + extension)))
                        {
                            File.Delete(Path.Combine(logsDir, name + "_" + n + extension));
                        }
                    }

                    // Counting down frees each target name before the file below it moves in.
                    for (int i = 8; i > 0; i--)
                    {
                        string s = Path.Combine(logsDir, name + "_" + i + extension);
                        if (File.Exists(s))
                        {
                            File.Move(s, Path.Combine(logsDir, name + "_" + (i + 1) + extension));
                        }
                    }
                }

                if (File.Exists(strFileName))
                {
                    File.Move(strFileName, Path.Combine(logsDir, name + "_" + 1 + extension));
                }
            }
            catch
            {
            }
        }
    }
}

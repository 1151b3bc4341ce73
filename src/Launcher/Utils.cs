/*
 * Static helpers shared across the launcher: a lock-guarded logger, path and file helpers that log
 * failures and return a fallback instead of throwing, zip extraction with percentage progress,
 * starting the install and product scripts, and small conversions for hardware keys, timestamps,
 * JSON values, dialogs and bitmaps. Log lines reach a file only after InitializeLogger has set a
 * file name.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Ionic.Zip;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Quarevo.Tools;

namespace Launcher
{
    public static class Utils
    {
        /// <summary>
        /// Shared by InitializeLogger and Log, so a change of file name never lands in the middle
        /// of a write and lines from different threads are not interleaved.
        /// </summary>
        private static readonly object _logLock = new object();
        /// <summary>
        /// Null until InitializeLogger is called; while it is null, Log writes nothing to a file.
        /// </summary>
        private static string _logFileName;

        //
        // Logger
        //

        public static void InitializeLogger(string pLogFileName)
        {
            lock (_logLock)
            {
                _logFileName = pLogFileName;
            }
        }

        public static void LogInfo(string pMessage)
        {
            LogInfo(pMessage, false);
        }

        // With pConsole the line is also written to the console
        public static void LogInfo(string pMessage, bool pConsole)
        {
            Log("INFO", pMessage, pConsole);
        }

        public static void LogError(string pMessage)
        {
            Log("ERROR", pMessage, false);
        }

        private static void Log(string pLevel, string pMessage, bool pConsole)
        {
            lock (_logLock)
            {
                if (pConsole)
                {
                    Console.WriteLine(pMessage);
                }

                if (_logFileName != null)
                {
                    try
                    {
                        // Each call opens the file, appends one line and closes it. A line is the
                        // local time as "yyyy-MM-dd HH:mm:ss", then the level in brackets such as
                        // "[ERROR]", then the message.
                        File.AppendAllText(_logFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + pLevel + "] " + pMessage + Environment.NewLine);
                    }
                    catch (Exception)
                    {
                        // Logging must never stop the launcher
                    }
                }
            }
        }

        //
        // Paths and files
        //

        // The program's folder, ending with a separator
        public static string GetApplicationPath()
        {
            string lPath = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory may already end with a separator; adding one only when it is missing
            // keeps exactly one, so names can be appended straight after.
            return lPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? lPath : lPath + Path.DirectorySeparatorChar;
        }

        public static string GetPathFromApplication(string pRelativePath)
        {
            // Path.Combine returns pRelativePath unchanged when it is rooted, and GetFullPath
            // resolves ".." and '/' separators; "resources/icon.png" becomes the icon's full path
            // under the program folder.
            return Path.GetFullPath(Path.Combine(GetApplicationPath(), pRelativePath));
        }

        public static void CreateFolder(string pPath, bool pClean = false)
        {
            try
            {
                // With pClean the whole tree is deleted first. A failure in either step is only
                // logged, so callers cannot tell whether the folder exists.
                if (pClean && Directory.Exists(pPath))
                {
                    Directory.Delete(pPath, true);
                }
                Directory.CreateDirectory(pPath);
            }
            catch (Exception e)
            {
                LogError("Failed to create folder " + pPath + " (" + e.Message + ")");
            }
        }

        public static bool ExistsFile(string pFileName)
        {
            return File.Exists(pFileName);
        }

        public static bool ExistsFolder(string pPath)
        {
            return Directory.Exists(pPath);
        }

        public static void CopyFile(string pSrc, string pDst)
        {
            try
            {
                File.Copy(pSrc, pDst, true);
            }
            catch (Exception e)
            {
                LogError("Failed to copy " + pSrc + " to " + pDst + " (" + e.Message + ")");
            }
        }

        public static string ReadFileContent(string pFileName)
        {
            try
            {
                return File.ReadAllText(pFileName);
            }
            catch (Exception e)
            {
                LogError("Failed to read " + pFileName + " (" + e.Message + ")");
                // A failure returns the same empty string that an empty file would.
                return string.Empty;
            }
        }

        public static void WriteFileContent(string pFileName, string pContent)
        {
            try
            {
                File.WriteAllText(pFileName, pContent);
            }
            catch (Exception e)
            {
                LogError("Failed to write " + pFileName + " (" + e.Message + ")");
            }
        }

        public static bool ExtractZipFile(string pZipFileName, string pTargetPath, Action<int> pProgress)
        {
            try
            {
                using (ZipFile lZip = ZipFile.Read(pZipFileName))
                {
                    lZip.ExtractProgress += (pSender, pArgs) =>
                    {
                        if (pArgs.EventType == ZipProgressEventType.Extracting_AfterExtractEntry)
                        {
                            // Integer percent after each entry: with 3 of 8 entries extracted, 300
                            // / 8 gives 37.
                            pProgress(pArgs.EntriesExtracted * 100 / pArgs.EntriesTotal);
                        }
                    };
                    // Existing files are overwritten without asking. An exception at any point
                    // returns false, possibly after some entries have already been written.
                    lZip.ExtractAll(pTargetPath, ExtractExistingFileAction.OverwriteSilently);
                }
                return true;
            }
            catch (Exception e)
            {
                LogError("Failed to extract " + pZipFileName + " (" + e.Message + ")");
                return false;
            }
        }

        //
        // Scripts
        //

        // Runs the update's install script from the extracted update with the product path as argument
        public static void RunInstallScript(string pProductPath, string pUpdatePath, string pScriptName, int pMaxMs)
        {
            try
            {
                // The product path is wrapped in quotes so that a path with spaces stays one
                // argument; the script is taken from the update folder, runs in it and opens no
                // window.
                ProcessStartInfo lInfo = new ProcessStartInfo(Path.Combine(pUpdatePath, pScriptName), "\"" + pProductPath + "\"")
                {
                    WorkingDirectory = pUpdatePath,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process lProcess = Process.Start(lInfo))
                {
                    // Blocks the caller for up to pMaxMs. On timeout it only logs, and the script
                    // keeps running after the Process object is disposed.
                    if (lProcess.WaitForExit(pMaxMs))
                    {
                        LogInfo("Install script ended with code " + lProcess.ExitCode);
                    }
                    else
                    {
                        LogError("Install script still running after " + pMaxMs + " ms");
                    }
                }
            }
            catch (Exception e)
            {
                LogError("Failed to run install script (" + e.Message + ")");
            }
        }

        // Starts the product's run script in its folder without waiting
        public static void RunProductScript(string pScriptFileName)
        {
            try
            {
                // Returns as soon as the script starts; the working directory is the script's own
                // folder, so relative paths used by the script resolve there.
                Process.Start(new ProcessStartInfo(pScriptFileName)
                {
                    WorkingDirectory = Path.GetDirectoryName(pScriptFileName),
                    UseShellExecute = false
                });
            }
            catch (Exception e)
            {
                LogError("Failed to run product script " + pScriptFileName + " (" + e.Message + ")");
            }
        }

        //
        // Misc
        //

        public static string GetHardwareKey(bool pHMac)
        {
            // Takes the same flag as FingerPrint.Get: true gives the HMAC-SHA256 key, false the
            // plain SHA-256 one.
            return FingerPrint.Get(pHMac);
        }

        // Seconds since 1970 (UTC)
        public static int GetCurrentTimeStamp()
        {
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string ValidateString(JSONNode pNode)
        {
            // A missing node, which is also how JSON null is parsed, yields empty rather than
            // null.
            return pNode != null ? pNode.Value : string.Empty;
        }

        public static Task<MessageDialogResult> DisplayModal(MetroWindow pWindow, string pTitle, string pText, MessageDialogStyle pStyle, MetroDialogSettings pSettings = null)
        {
            // Dispatcher.Invoke runs ShowMessageAsync on the window's UI thread and returns its
            // task, so any thread can call this and await the result.
            return pWindow.Dispatcher.Invoke(() => DialogManager.ShowMessageAsync(pWindow, pTitle, pText, pStyle, pSettings));
        }

        public static BitmapImage Bitmap2BitmapImage(Bitmap pBitmap)
        {
            MemoryStream lStream = new MemoryStream();
            pBitmap.Save(lStream, ImageFormat.Png);
            // Rewound so BitmapImage reads the PNG from its start; OnLoad decodes it fully at
            // EndInit, and Freeze lets the image be used across threads.
            lStream.Position = 0;

            BitmapImage lImage = new BitmapImage();
            lImage.BeginInit();
            lImage.StreamSource = lStream;
            lImage.CacheOption = BitmapCacheOption.OnLoad;
            lImage.EndInit();
            lImage.Freeze();

            return lImage;
        }
    }
}

/*
 * Keeps local files in line with a server manifest. The constructor starts the server connection.
 * When management becomes ready, a manifest is requested. When it arrives, it is parsed on a
 * thread-pool worker, which keeps entries for this user group whose local copy is absent or
 * differs by MD5. The worker requests the kept files in batches grouped by extension and waits on
 * numberOfFilesReceived, which the file-received callback increments after writing each file.
 * Flags such as ManifestProcessed, ElevationRequired and RestartRequired carry the outcome to the
 * rest of the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace vStripsStart
{
    class NewUpdater : UpdaterBase
    {
        /// <summary>
        /// Event handlers are attached and Start is called in the constructor only when no restart
        /// user group is supplied; otherwise this connection is never started.
        /// </summary>
        private BuiltinServerComms.vStripsCommsHttp serverComms = new BuiltinServerComms.vStripsCommsHttp()
            {
                ConnectionType = BuiltinServerComms.TypeOfConnection.admin,
                ThisVersion = "0.0.0.0",
                UseRealHub = false,
            };

        /// <summary>
        /// Maps a manifest file name to its resolved local path. It is filled by the manifest
        /// worker and read by the file-received callback, and a name repeated in the manifest keeps
        /// its last path.
        /// </summary>
        private Dictionary<string, string> filesToBeDownloaded = new Dictionary<string, string>();
        private Form1 theForm;
        private bool espUpdateRequired = false;
        /// <summary>
        /// Decides whether an entry whose path code starts with INST can be installed here or
        /// forces elevation instead.
        /// </summary>
        private bool isAdmin;

        /// <summary>
        /// With a restartUserGroup, the instance only carries that group; no handlers are attached
        /// and nothing is downloaded.
        /// </summary>
        public NewUpdater(string uid, Form1 form, bool runningAsAdmin, string restartUserGroup)
        {
            theForm = form;
            isAdmin = runningAsAdmin;

            // Allow for possibility that our process is being elevated and these details given to us instead.
            //
            if (String.IsNullOrEmpty(restartUserGroup))
            {
                serverComms.UniqueId = uid;

                // CommsDebug is a static event, so Stop must detach it or the static event keeps
                // this instance reachable.
                BuiltinServerComms.vStripsCommsHttp.CommsDebug += ServerComms_CommsDebug;
                serverComms.ManagementReadyEvent += ServerComms_ManagementReadyEvent;
                serverComms.ManifestReceivedEvent += ServerComms_ManifestReceivedEvent;
                serverComms.FileReceivedEvent += ServerComms_FileReceivedEvent;
                serverComms.ControlFlagsChanged += ServerComms_ControlFlagsChanged;
                serverComms.Start();
            }
            else
            {
                UserGroup = restartUserGroup;
            }
        }

        private void ServerComms_CommsDebug(TraceLevel level, string message, List<string> messageList, [CallerMemberName] string caller = null)
        {
            Program.StartupTracer.WriteLine(level, message, caller);
        }

        private void ServerComms_ControlFlagsChanged(List<string> flags)
        {
            Program.SetTraceLevels(flags);
        }

        public override void Stop()
        {
            serverComms.Stop();

            BuiltinServerComms.vStripsCommsHttp.CommsDebug -= ServerComms_CommsDebug;
        }

        public override void SendTraceData(string traceId, string traceData)
        {
            serverComms.SendTraceData(traceId, traceData);
        }

        /// <summary>
        /// Only a true value starts the update; the trace listener sends trace output back through
        /// SendTraceData.
        /// </summary>
        private void ServerComms_ManagementReadyEvent(bool value)
        {
            if (value)
            {
                Program.SetTraceLevels(serverComms.ControlFlags);

                Trace.Listeners.Add(new TraceDataListener(Program.TraceId, this));

                Program.StartupTracer.WriteLine(TraceLevel.Info, "Requesting Manifest", "ServerComms_ManagementReadyEvent");

                ManifestRequested = true;
                serverComms.RequestManifest();
            }
        }

        private void ServerComms_ManifestReceivedEvent(string value)
        {
            Program.StartupTracer.WriteLine(TraceLevel.Info, "Manifest Received", "ServerComms_ManifestReceivedEvent");
            // Only the first '|' field is used, so "G1|G2" gives "G1". It is set before the worker
            // is queued, so the manifest filter sees it.
            UserGroup = serverComms.UserGroup.Split('|').First();

            // Process the manifest in a worker thread so that the server comms thread isn't blocked processing sockets.
            //
            ThreadPool.QueueUserWorkItem((o) =>
            {
                processServerManifest(value);
            });
        }

        /// <summary>
        /// Counts only files written without an exception; getFilesFromList waits for this to reach
        /// its batch target.
        /// </summary>
        private int numberOfFilesReceived = 0;

        private void ServerComms_FileReceivedEvent(string name, byte[] data)
        {
            Program.StartupTracer.WriteLine(TraceLevel.Info, string.Format("Processing Batch Data for {0} : {1} bytes", name, data.Length), "ServerComms_FileReceivedEvent");

            // Unexpected names are logged and not counted.
            if (filesToBeDownloaded.TryGetValue(name, out string localInstallPath))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(localInstallPath));

                    string bakName = localInstallPath + ".bak";

                    // File.Move fails if the destination exists, so any old backup is removed
                    // first.
                    try
                    {
                        File.Delete(bakName);
                    }
                    catch
                    {
                    }

                    if (File.Exists(localInstallPath))
                    {
                        File.Move(localInstallPath, bakName);
                    }
                    
                    File.WriteAllBytes(localInstallPath, data);
                    ++numberOfFilesReceived;
                    // The decrement happens only after a successful write; if an exception is
                    // thrown, neither counter changes.
                    --NumberOfFilesToGet;

                    try
                    {
                        File.Delete(bakName);
                    }
                    catch
                    {
                    }

                    // A file whose name starts with README. is opened with the shell after it is
                    // written, and a failure to open it is ignored.
                    if (name.StartsWith("README."))
                    {
                        try
                        {
                            Process.Start(localInstallPath);
                        }
                        catch
                        {

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Walks the InnerException chain so every nested message is logged.
                    for (Exception ex2 = ex; ex2 != null; ex2 = ex2.InnerException)
                    {
                        Program.StartupTracer.WriteLine(TraceLevel.Error, "EX : " + ex2.Message, "ServerComms_FileReceivedEvent");
                    }
                }
            }
            else
            {
                Program.StartupTracer.WriteLine(TraceLevel.Error, "File Name " + name + " not expected !", "ServerComms_FileReceivedEvent");
            }
        }

        private void processServerManifest(string serverManifest)
        {
            Program.StartupTracer.WriteLine(TraceLevel.Info, "Processing Manifest", "processServerManifest");

            // ManifestReceived is marked at once; the file count is replaced with the selected
            // total after parsing.
            NumberOfFilesToGet = 1;
            ManifestReceived = true;

            if (serverManifest.StartsWith("MANI:"))
            {
                serverManifest = serverManifest.Substring(5);
            }

            // Entries are comma-separated, each as name|length|encodedPath|md5hex, judging by the
            // indexes read below.
            var manifestLines = serverManifest.Split(',');

            foreach (string manifestLine in manifestLines)
            {
                var lineParts = manifestLine.Split('|');
                string fileName = lineParts.First();

                // Rules for deciding which files should be downloaded:
                //
                // Only public files are to be downloaded, or those for my usergroup.
                if (fileName.Contains(".") &&
                    ! fileName.Contains("." + UserGroup))
                {
                    continue;
                }

                // Files that don't match will be downloaded and updated.
                if (! isFileDownloadRequired(manifestLine))
                {
                    continue;
                }

                // A needed INST entry without admin rights drops every collected file and ends
                // parsing, so nothing downloads. START drops earlier entries and ends parsing, so
                // it downloads alone. VSCOMMS only flags a restart and parsing continues.
                if (lineParts[2].StartsWith("INST") && ! isAdmin)
                {
                    ElevationRequired = true;
                    filesToBeDownloaded.Clear();
                }
                else if (fileName == "START")
                {
                    RestartRequired = true;
                    filesToBeDownloaded.Clear();
                }
                else if (fileName.StartsWith("VSCOMMS."))
                {
                    RestartRequired = true;
                }

                else if (fileName.StartsWith("ESP."))
                {
                    espUpdateRequired = true;
                }

                if (! ElevationRequired)
                {
                    filesToBeDownloaded[fileName] = makeInstallPath(lineParts[2]);
                }

                if (ElevationRequired || fileName == "START")
                {
                    break;
                }
            }

            int totalFileCount = filesToBeDownloaded.Count;

            // Groups names by the extension of their local path. A group of exactly one is emptied
            // so that file falls into the other batch; for example, one .json file plus three .dll
            // files gives an empty json list.
            List<string>
            getFileListByExtension(string extension)
            {
                List<string> l = new List<string>();

                foreach (string fileName in filesToBeDownloaded.Keys)
                {
                    if (Path.GetExtension(filesToBeDownloaded[fileName]) == extension)
                    {
                        l.Add(fileName);
                    }
                }

                if (l.Count == 1)
                {
                    l.Clear();
                }

                return l;
            }

            void getFilesFromList(List<string> files, string extension)
            {
                // The target is files already received plus this batch. With 2 received and a
                // batch of 3, the loop waits until the counter reaches 5, polling every 100 ms on
                // the worker thread.
                int thisBatchCount = files.Count;

                if (UpdateCancelled || thisBatchCount == 0)
                {
                    return;
                }

                // Names the batch category so that a failure can be reported without a specific
                // file.
                FailedFileName = "A " + extension + " file";
                theForm.GettingFile(string.Format("{0} {1} files", thisBatchCount, extension), totalFileCount, thisBatchCount);
                thisBatchCount += numberOfFilesReceived;

                if (Program.UseGetFiles)
                {
                    serverComms.RequestFiles(files);
                }
                else
                {
                    serverComms.RequestBatchFiles(files);
                }

                while (numberOfFilesReceived != thisBatchCount && ! UpdateCancelled)
                {
                    Thread.Sleep(100);
                }
            }

            NumberOfFilesToGet = totalFileCount;

            // With elevation needed, parsing is marked done and nothing is requested.
            if (ElevationRequired)
            {
                ManifestProcessed = true;
                return;
            }

            if (espUpdateRequired)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("The Euroscope plugin needs to be updated,");
                sb.AppendLine("so please unload the plugin, or ensure that");
                sb.AppendLine("Euroscope is closed, then click OK ...");

                // The message box blocks the worker, so downloads start only after the user clicks
                // OK.
                MessageBox.Show(sb.ToString(), "Action Needed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            ManifestProcessed = true;

            List<string> configurationFilesToDownload = getFileListByExtension(".json");
            List<string> textFilesToDownload = getFileListByExtension(".txt");
            List<string> jpegFilesToDownload = getFileListByExtension(".jpg");
            List<string> bmpFilesToDownload = getFileListByExtension(".bmp");
            List<string> librariesToDownload = getFileListByExtension(".dll");

            List<string> otherFilesToDownload = new List<string>();

            // Collects every name not in a non-empty group, including singletons emptied above.
            foreach (var key in filesToBeDownloaded.Keys)
            {
                if (! configurationFilesToDownload.Contains(key) &&
                    ! textFilesToDownload.Contains(key) &&
                    ! jpegFilesToDownload.Contains(key) &&
                    ! bmpFilesToDownload.Contains(key) &&
                    ! librariesToDownload.Contains(key))
                {
                    otherFilesToDownload.Add(key);
                }
            }

            // Batches run in this order, one after another; UpdateCancelled stops the remaining
            // ones.
            getFilesFromList(configurationFilesToDownload, "configuration");
            getFilesFromList(textFilesToDownload, "text");
            getFilesFromList(jpegFilesToDownload, "jpg image");
            getFilesFromList(bmpFilesToDownload, "bmp image");
            getFilesFromList(librariesToDownload, "library");
            getFilesFromList(otherFilesToDownload, "other");
        }

        /// <summary>
        /// The first four characters select a folder from Program.vStripsFolders, and the fifth
        /// character is skipped. With ABCD mapped to F, "ABCD\sub\f.dll" becomes F\sub\f.dll, while
        /// an unknown code returns the whole string unchanged. A string under five characters
        /// throws at the Substring calls.
        /// </summary>
        private string makeInstallPath(string encodedPath)
        {
            // It is in the format "ABCD" followed by a separator character and the payload, where ABCD is a
            // code used to find a folder on the local file system.
            //
            string localInstallPath = encodedPath;
            string prefix = encodedPath.Substring(0, 4);
            encodedPath = encodedPath.Substring(5);

            if (Program.vStripsFolders.TryGetValue(prefix, out string folder))
            {
                localInstallPath = Path.Combine(folder, encodedPath);
            }

            return localInstallPath;
        }

        private bool isFileDownloadRequired(string manifestLine)
        {
            // A zero length or missing hash means the file should not exist: any local copy is
            // deleted and false is returned. Otherwise the result is true unless the local file's
            // lowercase hex MD5 equals field 3, and a failed read leaves it true.
            bool result = false;
            var lineParts = manifestLine.Split('|');
            string localInstallPath = makeInstallPath(lineParts[2]);

            // A non-numeric length throws here and is not caught in this method.
            int fileLength = int.Parse(lineParts[1]);

            if (fileLength == 0 || lineParts.Length < 4 || string.IsNullOrEmpty(lineParts[3]))
            {
                if (File.Exists(localInstallPath))
                {
                    try
                    {
                        File.Delete(localInstallPath);
                    }
                    catch
                    {

                    }
                }
            }
            else
            {
                result = true;

                if (File.Exists(localInstallPath))
                {
                    try
                    {
                        byte[] thisFile = File.ReadAllBytes(localInstallPath);

                        using (var md5 = System.Security.Cryptography.MD5.Create())
                        {
                            // The comparison is case-sensitive, so it matches only a lowercase
                            // manifest hash.
                            string localHash = BitConverter.ToString(md5.ComputeHash(thisFile)).Replace("-", string.Empty).ToLower();

                            result = localHash != lineParts[3];
                        }
                    }
                    catch
                    {

                    }
                }
            }

            return result;
        }
    }
}

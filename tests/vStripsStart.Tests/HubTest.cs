using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Hub;
using vStripsStart.BuiltinServerComms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace vStripsStart.Tests
{
    // Each test gets the hub stand-in in-process at the HubUrl of App.config, with its own data folder,
    // and the starter's folders in a folder of its own.
    public abstract class HubTest : IDisposable
    {
        protected const string HubUrl = "http://localhost:8811/";
        protected readonly string HubFolder = newFolder();
        protected HubServer Hub;
        private readonly List<vStripsCommsHttp> _clients = new List<vStripsCommsHttp>();

        // Windows Forms under Mono has one UI thread a process: every starter's window runs on this one.
        private static readonly BlockingCollection<Action> uiJobs = new BlockingCollection<Action>();

        static HubTest()
        {
            var ui = new Thread(() =>
            {
                foreach (var job in uiJobs.GetConsumingEnumerable())
                {
                    job();
                }
            }) { IsBackground = true };

            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
        }

        protected HubTest()
        {
            Hub = new HubServer(HubUrl, HubFolder);
            Hub.Start();
            Program.vStripsFolders["DATA"] = newFolder();
            Program.vStripsFolders["INST"] = newFolder();
        }

        public void Dispose()
        {
            _clients.ForEach(c => c.Stop());
            Thread.Sleep(200);
            Hub.Stop();
        }

        protected static string DataFile(string name)
        {
            return Path.Combine(Program.vStripsFolders["DATA"], name);
        }

        protected void Seed(string name, string installPath, string content)
        {
            File.WriteAllText(Path.Combine(HubFolder, name + ".txt"), content);
            File.AppendAllText(Path.Combine(HubFolder, "files.txt"), name + "|" + installPath + "|" + name + ".txt\n");
        }

        protected string TraceData(string traceId)
        {
            var file = Path.Combine(HubFolder, "trace", traceId + ".txt");

            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        protected static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);

            while (!condition() && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition(), "Timed out waiting for " + what);
        }

        protected vStripsCommsHttp Connect(string uid, string loginName = null, string realName = null)
        {
            var comms = new vStripsCommsHttp() { ConnectionType = TypeOfConnection.Live, RealName = realName };

            comms.UniqueId = uid;
            comms.ThisVersion = "1.0.0.0";
            comms.LoginName = loginName;
            comms.Start();
            _clients.Add(comms);

            return comms;
        }

        // Runs the starter's window for uid until it shows an end, then calls whileOpen and closes it,
        // as a user would; returns the status line it ended with.
        protected string RunStarter(string uid, bool runningAsAdmin, string traceId, Action whileOpen = null)
        {
            string text = null;
            var ended = new ManualResetEventSlim();

            Program.TraceId = traceId;
            uiJobs.Add(() =>
            {
                var form = new Form1(uid, runningAsAdmin, null);
                var timer = new System.Windows.Forms.Timer() { Interval = 200 };

                timer.Tick += (s, e) =>
                {
                    text = form.Controls.OfType<Label>().First().Text;

                    if (text.Contains("up to date") || text.Contains("needed"))
                    {
                        timer.Stop();
                        whileOpen?.Invoke();
                        form.Close();
                    }
                };
                form.Load += (s, e) => timer.Start();
                Application.Run(form);
                ended.Set();
            });

            Assert.True(ended.Wait(40000), "The starter did not end: " + text);

            return text;
        }

        private static string newFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vStripsStart.Tests", Guid.NewGuid().ToString("N"))).FullName;
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using vStripsStart.BuiltinServerComms;
using Xunit;

namespace vStripsStart.Tests
{
    public class AdminTests : HubTest
    {
        private readonly vStripsCommsHttp admin;
        private string users;

        public AdminTests()
        {
            bool ready = false;

            admin = Connect("admin");
            admin.ManagementReadyEvent += value => ready = value;
            admin.UsersReceivedEvent += value => users = value;
            WaitFor(() => ready, "the administrator to sign in");
        }

        [Fact]
        public void UsersChangeAsAskedAndTheGroupDecidesTheFiles()
        {
            Seed("STANDS.DEFAULT", "DATA/default.txt", "default stands");
            Seed("STANDS.EGKK", "DATA/egkk.txt", "egkk stands");
            Assert.Equal("vStrips is up to date", RunStarter("u1", true, "run1"));

            admin.RequestUsers();
            WaitFor(() => users != null && users.Contains("u1|DEFAULT|"), "u1 in the users");

            Assert.True(admin.ChangeUsersGroup(new[] { "u1" }, "EGKK").Result);
            File.Delete(DataFile("default.txt"));
            Assert.Equal("vStrips is up to date", RunStarter("u1", true, "run2"));
            Assert.True(File.Exists(DataFile("egkk.txt")));
            Assert.False(File.Exists(DataFile("default.txt")));

            Assert.True(admin.SetUserName("u1", "Ann").Result);
            Assert.True(admin.SetUserName("u1", "Anne").Result);
            Assert.True(admin.RemoveUserName("u1", "Ann").Result);
            Assert.True(admin.FixUserName("u1", "Anne B").Result);
            Assert.True(admin.SetUserPermission("u1", "ADMIN").Result);
            Assert.True(admin.ConsolidateUsers(new List<string>() { "admin", "u1" }).Result);
            Assert.Contains("u1|EGKK||Anne|Anne B|ADMIN|admin", users);
            Assert.True(admin.UnconsolidateUsers("u1").Result);
            Assert.Contains("u1|EGKK||Anne|Anne B|ADMIN|\n", users + "\n");

            Assert.True(admin.RemoveUser("u1").Result);
            Assert.DoesNotContain("u1|", users);
        }

        [Fact]
        public void ABlockedUserCannotSignInUntilUnblocked()
        {
            bool ready = false;
            var u2 = Connect("u2");

            u2.ManagementReadyEvent += value => ready = value;
            WaitFor(() => ready, "u2 to sign in");
            u2.Stop();
            admin.BlockUser("u2");
            WaitFor(() => users != null && users.Contains("u2|DEFAULT|BLOCKED|"), "u2 blocked");

            ready = false;
            u2.Start();
            Thread.Sleep(2000);
            Assert.False(ready);

            admin.UnblockUser("u2");
            WaitFor(() => ready, "u2 to sign in");
        }

        [Fact]
        public void FlagsSetTheTraceLevelAndTraceDataReachesTheObserver()
        {
            string allFlags = null;
            List<string> traceIds = null;
            var observed = new StringBuilder();

            admin.AllControlFlagsReceived += value => allFlags = value;
            admin.TraceFilesnamesReceived += value => traceIds = value;
            admin.vStripsMessageReceived += (message, e) => { lock (observed) observed.Append(message); };
            admin.ObserveTraceData("u3");
            Seed("NOTES", "DATA/notes.txt", "notes");

            RunStarter("u3", true, "run3", () =>
            {
                admin.AddDynamicControlFlag("u3", "Verbose");
                WaitFor(() => TraceData("run3").Contains(" Verbose "), "Verbose lines in the trace data");
            });

            WaitFor(() => { lock (observed) return observed.ToString().Contains(" Verbose "); }, "the trace data at the observer");
            Assert.Contains("Processing Batch Data for NOTES", observed.ToString());

            admin.RequestDynamicControlFlags();
            WaitFor(() => allFlags == "u3|Verbose", "the flags");
            admin.DeleteDynamicControlFlag("u3", "Verbose");
            WaitFor(() =>
            {
                admin.RequestDynamicControlFlags();
                Thread.Sleep(200);
                return allFlags == "u3|";
            }, "the flag deleted");

            admin.RequestTraceFilenames();
            WaitFor(() => traceIds != null && traceIds.Contains("run3"), "the trace names");

            admin.UnobserveTraceData();
            Thread.Sleep(500);
            lock (observed)
            {
                observed.Clear();
            }

            Assert.Equal("vStrips is up to date", RunStarter("u3", true, "run4"));
            Assert.Contains("Processing Manifest", TraceData("run4"));
            Assert.Equal(string.Empty, observed.ToString());
        }

        [Fact]
        public void FilesAreAddedModifiedRemovedAndReinstated()
        {
            Assert.True(admin.AddNewFile("EXTRA", "DATA/extra.txt", "new/extra.txt", Encoding.UTF8.GetBytes("one")).Result);
            RunStarter("u4", true, "run1");
            Assert.Equal("one", File.ReadAllText(DataFile("extra.txt")));

            Assert.True(admin.ModifyFile("EXTRA", Encoding.UTF8.GetBytes("two")).Result);
            RunStarter("u4", true, "run2");
            Assert.Equal("two", File.ReadAllText(DataFile("extra.txt")));

            Assert.True(admin.RemoveFile("EXTRA").Result);
            Assert.False(admin.ModifyFile("EXTRA", Encoding.UTF8.GetBytes("lost")).Result);
            RunStarter("u4", true, "run3");
            Assert.False(File.Exists(DataFile("extra.txt")));

            Assert.True(admin.ReinstateFile("EXTRA", "DATA/extra.txt", "new/extra.txt", Encoding.UTF8.GetBytes("three")).Result);
            RunStarter("u4", true, "run4");
            Assert.Equal("three", File.ReadAllText(DataFile("extra.txt")));
            Assert.Equal("EXTRA|DATA/extra.txt|new/extra.txt", File.ReadAllText(Path.Combine(HubFolder, "files.txt")).Trim());
        }
    }
}

/*
 * Runs the starter against a seeded hub and checks which files land in the local data and install
 * folders, what status text it returns and what is traced under each run name. The constructor
 * seeds every test the same way; each test then calls RunStarter and reads results through
 * DataFile and TraceData.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace vStripsStart.Tests
{
    public class UpdateTests : HubTest
    {
        public UpdateTests()
        {
            Seed("NOTES", "DATA/notes.txt", "public notes");
            Seed("STANDS.DEFAULT", "DATA/stands.txt", "stands of my group");
            Seed("STANDS.EGKK", "DATA/egkk.txt", "stands of another group");
            Seed("CURRENT", "DATA/current.json", "already current");
            // The local copy holds the same text the hub holds for CURRENT, which is why the first
            // test expects no processing of that entry.
            File.WriteAllText(DataFile("current.json"), "already current");
        }

        [Fact]
        public void FetchesPublicAndOwnGroupFilesInBatches_ThenNothing()
        {
            Assert.Equal("vStrips is up to date", RunStarter("u1", true, "run1"));

            Assert.Equal("public notes", File.ReadAllText(DataFile("notes.txt")));
            Assert.Equal("stands of my group", File.ReadAllText(DataFile("stands.txt")));
            // Only the DEFAULT-suffixed stands entry arrives; the EGKK one is on the hub but is
            // never written here.
            Assert.False(File.Exists(DataFile("egkk.txt")));
            Assert.Contains("Processing Batch Data for NOTES", TraceData("run1"));
            Assert.DoesNotContain("for CURRENT", TraceData("run1"));

            // Closed, the starter signs out: what it traces once that is done is refused by the hub.
            Thread.Sleep(1000);
            Program.StartupTracer.WriteLine(TraceLevel.Info, "after closing", "test");
            Thread.Sleep(1000);
            Assert.DoesNotContain("after closing", TraceData("run1"));

            // With nothing changed, a second run still processes the manifest but fetches no batch
            // data.
            Assert.Equal("vStrips is up to date", RunStarter("u1", true, "run2"));
            Assert.Contains("Processing Manifest", TraceData("run2"));
            Assert.DoesNotContain("Processing Batch Data", TraceData("run2"));
        }

        [Fact]
        public void GetFilesFetchesTheSameFilesOneByOne()
        {
            // UseGetFiles is a static switch, so the finally block resets it to keep it from
            // carrying into other tests.
            Program.UseGetFiles = true;

            try
            {
                Assert.Equal("vStrips is up to date", RunStarter("u1", true, "run1"));
            }
            finally
            {
                Program.UseGetFiles = false;
            }

            Assert.Equal("public notes", File.ReadAllText(DataFile("notes.txt")));
            Assert.Equal("stands of my group", File.ReadAllText(DataFile("stands.txt")));
            Assert.False(File.Exists(DataFile("egkk.txt")));
        }

        [Fact]
        public void EmptiedEntriesDelete_InstFilesNeedAnAdministrator_CommsNeedARestart()
        {
            // Rewriting files.txt leaves CURRENT with an empty last field, and the run then
            // removes current.json.
            File.WriteAllText(Path.Combine(HubFolder, "files.txt"), "CURRENT|DATA/current.json|\n");
            Seed("VSCOMMS.DEFAULT", "INST/vStripsComms.dll", "new comms");

            Assert.Equal("vStrips is up to date, restart needed", RunStarter("u1", true, "run1"));
            Assert.False(File.Exists(DataFile("current.json")));
            Assert.Equal("new comms", File.ReadAllText(Path.Combine(Program.vStripsFolders["INST"], "vStripsComms.dll")));

            Seed("START", "INST/vStripsStart.exe", "new starter");

            // Run with false as the second argument, the starter reports this status and does not
            // write the new starter into INST.
            Assert.Equal("Administrator needed to update vStrips", RunStarter("u1", false, "run2"));
            Assert.False(File.Exists(Path.Combine(Program.vStripsFolders["INST"], "vStripsStart.exe")));
        }
    }
}

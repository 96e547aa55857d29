using System;
using System.IO;
using Xunit;

namespace vStripsStart.Tests
{
    public class LibraryTesterTests
    {
        // The vStripsComms.dll beside the tests has the HTTP comms at file version 2.0.0.0; it is read
        // from wherever the starter is started.
        [Fact]
        public void HasHttpUpToTheLibrarysFileVersion()
        {
            var folder = Environment.CurrentDirectory;
            // Moving away from the test folder shows the library is not looked up from the current
            // directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                // Versions below or equal to the library's give true; one step above gives false.
                Assert.True(new LibraryTester().HasHttp(0x01FF0000));
                Assert.True(new LibraryTester().HasHttp(0x02000000));
                Assert.False(new LibraryTester().HasHttp(0x02000001));
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Hub;
using vStripsStart.BuiltinServerComms;
using Xunit;

namespace vStripsStart.Tests
{
    public class CommsTests : HubTest
    {
        private readonly vStripsCommsHttp a;
        private readonly vStripsCommsHttp b;
        private readonly List<string> receivedByB = new List<string>();

        public CommsTests()
        {
            a = Connect("uidA", "EGLL_TWR", "Alice");
            b = Connect("uidB", "EGLL_GND", "Bob");
            b.vStripsMessageReceived += (message, e) =>
            {
                lock (receivedByB)
                {
                    receivedByB.Add((string)message);
                }

                if ((string)message == "FAKE:boom")
                {
                    throw new InvalidOperationException("boom");
                }
            };
            WaitFor(() => a.ConnectionColour == ConnectionColour.Amber && b.ConnectionColour == ConnectionColour.Amber, "both clients to join");
        }

        [Fact]
        public void RelaysEverySendWordForWordAndInOrder_AndHandlerExceptionsAreRaised()
        {
            Exception raised = null;
            b.ExceptionRaised += (ex, s) => raised = ex;

            a.SendStrip("S1", "BAW1", "EGLL:KJFK:B77W");
            a.SendMove("BAW1", "S2");
            a.SendATIS("EGLL", "information A");
            a.SendCockState("BAW1", 2);
            a.SendFake("boom");

            WaitFor(() => receivedByB.Count == 5, "five messages at B");
            Assert.Equal(new[] { "STRIP:S1:BAW1:EGLL:KJFK:B77W", "MOVE?:BAW1:S2", "ATIS:EGLL:information A", "COCK:BAW1:2", "FAKE:boom" }, receivedByB);
            WaitFor(() => raised != null, "the handler's exception");
            Assert.Equal("boom", raised.Message);
        }

        [Fact]
        public void SeatsShowOnlineUntilTheyStop()
        {
            b.AddAddresses("TWR,APP");
            WaitFor(() => b.ConnectionsStatus.SequenceEqual(new[] { "+TWR", "-APP" }), "TWR online and APP not");

            b.DelAddress("APP");
            a.Stop();
            Assert.Equal(ConnectionColour.Red, a.ConnectionColour);
            WaitFor(() => b.ConnectionsStatus.SequenceEqual(new[] { "-TWR" }), "TWR gone");
        }

        [Fact]
        public void WhoIsAnsweredAndFlagsArrive()
        {
            string controllers = null;
            List<string> flags = null;

            a.ControllersReceivedEvent += value => controllers = value;
            b.ControlFlagsChanged += value => flags = value.ToList();

            a.RealName = "Alice Smith";
            a.ProcessMessage("WHO");
            WaitFor(() =>
            {
                a.RequestControllers();
                Thread.Sleep(200);
                return controllers != null && controllers.Contains("EGLL_TWR|Alice Smith|uidA");
            }, "the new name in the controllers");
            Assert.Contains("EGLL_GND|Bob|uidB", controllers);

            a.AddDynamicControlFlag("uidB", "Verbose");
            WaitFor(() => flags != null, "FLAGS at B");
            Assert.Equal(new[] { "Verbose" }, flags);
            Assert.Equal(new[] { "Verbose" }, b.ControlFlags);
        }

        [Fact]
        public void BothClientsSignInAgainAfterTheHubRestarts()
        {
            Hub.Stop();
            Hub = new HubServer(HubUrl, HubFolder);
            Hub.Start();

            WaitFor(() =>
            {
                a.SendStrip("S1", "BAW2", "again");
                Thread.Sleep(500);
                lock (receivedByB)
                {
                    return receivedByB.Contains("STRIP:S1:BAW2:again");
                }
            }, "a relay through the new hub", 30);
            Assert.Equal(ConnectionColour.Amber, a.ConnectionColour);
            Assert.Equal(ConnectionColour.Amber, b.ConnectionColour);
        }
    }
}

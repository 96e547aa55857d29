/*
 * Wraps an HTTP hub client in a connection state machine and a set of text commands. Start or
 * setting UniqueId builds the client and fires Start. From then on each async send method reports
 * its outcome back to the machine as a Passed or Failed trigger, moving it through two auth steps,
 * login and join; a Failed from a later state drops back to the first auth step. Outgoing strip
 * commands are colon-separated strings handed to SendMessage. Incoming text arrives through
 * ProcessMessage, which updates the shared seat tables or raises events, and management calls
 * forward to the client and republish its refreshed data through events on success.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using vStripsStart.StateMachine;
using System.Runtime.CompilerServices;

namespace vStripsStart.BuiltinServerComms
{
    public class vStripsCommsHttp
    {
        /// <summary>
        /// When the caller argument is omitted, C# fills in the calling member's name at each call
        /// site; ClientCommsDebug passes it explicitly so the original caller survives forwarding.
        /// </summary>
        public delegate void DebugDataHandler(TraceLevel level, string message, List<string> messageList, [CallerMemberName] string caller = null);
        /// <summary>
        /// Static, so one subscriber list serves every instance; failure messages include
        /// serverType so instances can be told apart.
        /// </summary>
        public static event DebugDataHandler CommsDebug = null;

        /// <summary>
        /// Red until a join succeeds, when LoginStateChanged(true) sets Amber; Stop and every new
        /// first-auth or join attempt set it back to Red.
        /// </summary>
        public ConnectionColour ConnectionColour = ConnectionColour.Red;
        /// <summary>
        /// Raised by ProcessMessage for any message it does not handle itself, with the message
        /// text as the sender and null event args.
        /// </summary>
        public event EventHandler vStripsMessageReceived;
        /// <summary>
        /// Raised with null sender and args after each colour assignment in LoginStateChanged and
        /// Stop; handlers read ConnectionColour for the new value.
        /// </summary>
        public event EventHandler ConnectionColourChanged;

        /// <summary>
        /// Inputs to the state machine: the Passed and Failed values are fired by the async send
        /// methods once the client's call completes, the rest by public methods and property
        /// setters.
        /// </summary>
        private enum trigger { Start, ReadyToPoll, ReadyToLogin, ReadyToJoin, Failed, PassedAuth1, PassedAuth2, PassedPoll, PassedLogin, PassedJoin, PassedDeauth, Stop, RequestManifest, PassedRequestManifest, RequestUsers, PassedRequestUsers };
        /// <summary>
        /// Starts empty; Start registers its transitions through initialiseStateMachine before
        /// firing the Start trigger.
        /// </summary>
        StateMachine.StateMachine myMachine = new StateMachine.StateMachine();
        /// <summary>
        /// Set while a poll request is outstanding so overlapping ReadyToPoll triggers skip the
        /// request instead of stacking; read and written only under pollLock.
        /// </summary>
        private bool pollInProgress = false;
        private object pollLock = new object();
        private HubClientHttp client = null;
        /// <summary>
        /// Code string chosen by Start from UseRealHub and ConnectionType, handed to the client
        /// constructor and embedded in every failure message.
        /// </summary>
        private string serverType = null;
        private string _loginName = null;
        private string _thisVersion = null;
        private string _uniqueId = null;
        /// <summary>
        /// Seats added through AddAddresses, keyed by trimmed name, each holding '+' when the
        /// server's latest seat list includes it and '-' otherwise.
        /// </summary>
        private Dictionary<string, char> _allSeats = new Dictionary<string, char>();
        /// <summary>
        /// Seat names from the server's most recent '?' message, minus the first occurrence of this
        /// user's own seat; rebuilt wholesale on each such message.
        /// </summary>
        private List<string> _serverSeats = new List<string>();

        public TypeOfConnection ConnectionType = TypeOfConnection.Live;
        /// <summary>
        /// Read only by Start, together with ConnectionType, to pick serverType; an existing client
        /// keeps the code it was constructed with.
        /// </summary>
        public bool UseRealHub = false;

        public delegate void ControlFlagsChangedHandler(List<string> flags);
        public delegate void TraceFilesnamesReceivedHandler(List<string> names);
        public delegate void AllControlFlagsReceivedHandler(string controlFlags);

        public event AllControlFlagsReceivedHandler AllControlFlagsReceived;

        public event ExceptionRaisedHandler ExceptionRaised;
        public delegate void ExceptionRaisedHandler(Exception ex, string s);
        public event ControlFlagsChangedHandler ControlFlagsChanged;
        public event TraceFilesnamesReceivedHandler TraceFilesnamesReceived;

        /// <summary>
        /// Lets code such as ProcessMessage's handler guard pass exceptions to ExceptionRaised
        /// subscribers; with no subscriber attached the exception goes nowhere.
        /// </summary>
        public void ReportException(Exception ex, string s)
        {
            ExceptionRaised?.Invoke(ex, s);
        }

        /// <summary>
        /// Static, so it serialises seat-table access across every instance; C# lock is re-entrant
        /// on the same thread, which lets AddAddresses hold it while addAddress takes it again.
        /// </summary>
        private static object _vStripSeatsLock = new object();

        /// <summary>
        /// Flag encoding used by the boolean Send methods: false gives "0", true gives "1"; e.g.
        /// SendGoAround("ABC1", true) sends "GOAROUND:ABC1:1".
        /// </summary>
        private string stateSuffix(bool state)
        {
            if (state == false)
                return "0";

            return "1";
        }

        /// <summary>
        /// With no argument the text sent is "BBMODE:?".
        /// </summary>
        public void SendBandBoxMode(string mode = "?")
        {
            SendMessage("BBMODE:" + mode);
        }

        /// <summary>
        /// Builds "BLOCK:&lt;container&gt;:1" or ":0"; like every Send method here it joins fields
        /// with ':' without escaping them.
        /// </summary>
        public void SendBlock(string container, bool on)
        {
            var s = on ? '1' : '0';

            SendMessage(string.Format("BLOCK:{0}:{1}", container, s));
        }

        /// <summary>
        /// Three-field form "CHECK:&lt;container&gt;:&lt;check&gt;:&lt;0|1&gt;"; SendGap uses the
        /// same shape with "GAP".
        /// </summary>
        public void SendCheck(string container, string checkName, bool on)
        {
            var s = on ? '1' : '0';

            SendMessage(string.Format("CHECK:{0}:{1}:{2}", container, checkName, s));
        }

        public void SendGap(string container, string checkName, bool on)
        {
            var s = on ? '1' : '0';

            SendMessage(string.Format("GAP:{0}:{1}:{2}", container, checkName, s));
        }

        /// <summary>
        /// force picks the verb: true sends "MOVE:cs:slot", false the "MOVE?:" form, e.g.
        /// SendMove("ABC1", "S2") gives "MOVE?:ABC1:S2".
        /// </summary>
        public void SendMove(string callsign, string toSlotName, bool force = false)
        {
            if (force)
                SendMessage("MOVE:" + callsign + ":" + toSlotName);
            else
                SendMessage("MOVE?:" + callsign + ":" + toSlotName);
        }

        /// <summary>
        /// A negative rank, including the default -1, sends the two-field "STAND:" form; rank 0 or
        /// more switches to "STAND?:" with the rank appended, e.g. rank 2 gives "STAND?:ABC1:B4:2".
        /// </summary>
        public void SendStand(string callsign, string stand, int rank = -1)
        {
            if (rank < 0)
            {
                SendMessage("STAND:" + callsign + ":" + stand);
            }
            else
            {
                SendMessage(string.Format("STAND?:{0}:{1}:{2}", callsign, stand, rank));
            }
        }

        public void SendDepart(string callsign)
        {
            SendMessage("DEPART:" + callsign);
        }

        public void SendATIS(String identifier, String atis)
        {
            SendMessage("ATIS:" + identifier + ":" + atis);
        }

        /// <summary>
        /// Fields go out as slot, callsign, strip data; stripData is last, so any colons inside it
        /// become trailing fields.
        /// </summary>
        public void SendStrip(String slotName, String callsign, String stripData)
        {
            SendMessage("STRIP:" + slotName + ":" + callsign + ":" + stripData);
        }

        public void SendOffered(String callsign, bool state)
        {
            SendMessage("OFFERED:" + callsign + ":" + stateSuffix(state));
        }

        public void SendTransferred(String callsign, bool state)
        {
            SendMessage("TRANSFERRED:" + callsign + ":" + stateSuffix(state));
        }

        public void SendStartRequired(String callsign)
        {
            SendMessage("STARTREQ:" + callsign);
        }

        public void SendStartApproved(String callsign)
        {
            SendMessage("STARTAPP:" + callsign);
        }

        public void SendGoAround(String callsign, bool state)
        {
            SendMessage("GOAROUND:" + callsign + ":" + stateSuffix(state));
        }

        /// <summary>
        /// cockState is written as its decimal integer, so any int value passes through as is.
        /// </summary>
        public void SendCockState(string callsign, int cockState)
        {
            SendMessage(string.Format("COCK:{0}:{1}", callsign, cockState));
        }

        public void SendGreyState(string callsign, bool state)
        {
            SendMessage("GREY:" + callsign + ":" + stateSuffix(state));
        }
        public void SendReadyForTaxiIn(string callsign)
        {
            SendMessage("TAXIIN:" + callsign);
        }

        public void SendETA(String callsign, String eta)
        {
            SendMessage("ETA:" + callsign + ":" + eta);
        }

        public void SendATA(String callsign, String ata)
        {
            SendMessage("ATA:" + callsign + ":" + ata);
        }

        public void SendAOBT(String callsign, String aobt)
        {
            SendMessage("AOBT:" + callsign + ":" + aobt);
        }

        public void SendQNH(String callsign)
        {
            SendMessage("QNH:" + callsign);
        }

        public void SendArrivalRunway(String callsign, String aRwy)
        {
            SendMessage("ARWY:" + callsign + ":" + aRwy);
        }

        public void SendDepartureRunway(String callsign, String dRwy)
        {
            SendMessage("DRWY:" + callsign + ":" + dRwy);
        }

        public void SendClearedForTakeoffState(String callsign, bool state)
        {
            SendMessage("CFTO:" + callsign + ":" + stateSuffix(state));
        }

        public void SendCrossingState(String callsign, bool state)
        {
            SendMessage("CROSS:" + callsign + ":" + stateSuffix(state));
        }

        public void SendClearanceLimit(String callsign, String clearanceLimit)
        {
            SendMessage("LIMIT:" + callsign + ":" + clearanceLimit);
        }

        public void SendATCRemark(String callsign, String atcRemark)
        {
            SendMessage("REMARK:" + callsign + ":" + atcRemark);
        }

        public void SendCTOT(String callsign, String ctot)
        {
            SendMessage("CTOT:" + callsign + ":" + ctot);
        }
        public void SendEventCTOT(String callsign, String ctot)
        {
            SendMessage("ECTOT:" + callsign + ":" + ctot);
        }

        public void SendEET(String callsign, String eet)
        {
            SendMessage("EET:" + callsign + ":" + eet);
        }

        public void SendPST(String callsign, String pst)
        {
            SendMessage("PST:" + callsign + ":" + pst);
        }

        public void SendServiceType(String callsign, String serviceType)
        {
            SendMessage("SERVICE:" + callsign + ":" + serviceType);
        }

        public void SendFrequency(String callsign, String frequency)
        {
            SendMessage("FREQ:" + callsign + ":" + frequency);
        }

        public void SendOnFrequency(String callsign, String onFrequency)
        {
            SendMessage("ONFREQ:" + callsign + ":" + onFrequency);
        }

        public void SendCircuitState(String callsign, bool state)
        {
            SendMessage("CCT:" + callsign + ":" + stateSuffix(state));
        }

        public void SendFake(String message)
        {
            SendMessage("FAKE:" + message);
        }

        public void SendPrivate(String message)
        {
            SendMessage("PRIVATE:" + message);
        }

        public void SendAcknowledgement(String recipient)
        {
            SendMessage("ACK:" + recipient);
        }

        /// <summary>
        /// Goes through the state machine rather than straight to the client; only the LoggedIn
        /// state registers a RequestManifest transition.
        /// </summary>
        public void RequestManifest()
        {
            myMachine.Trigger(trigger.RequestManifest);
        }

        /// <summary>
        /// Fire-and-forget download; the outcome arrives only as FileReceivedEvent or a CommsDebug
        /// error.
        /// </summary>
        public void RequestFile(string name)
        {
            requestFile(name);
        }

        /// <summary>
        /// Hands over the list itself; requestFiles removes each name as its download starts, so
        /// the caller's list ends up empty.
        /// </summary>
        public void RequestFiles(List<string> names)
        {
            requestFiles(names);
        }

        /// <summary>
        /// Fetches every name in one client request instead of up to three parallel ones.
        /// </summary>
        public void RequestBatchFiles(List<string> names)
        {
            requestBatchFiles(names);
        }

        /// <summary>
        /// As with RequestManifest, only LoggedIn registers a transition for this trigger.
        /// </summary>
        public void RequestUsers()
        {
            myMachine.Trigger(trigger.RequestUsers);
        }

        /// <summary>
        /// The returned task is discarded; results come through ControllersReceivedEvent.
        /// </summary>
        public void RequestControllers()
        {
            requestControllers();
        }

        public void BlockUser(string uid)
        {
            BlockUsers(new List<string>() { uid });
        }

        public void UnblockUser(string uid)
        {
            UnblockUsers(new List<string>() { uid });
        }

        /// <summary>
        /// Blocking is the "BLOCKED" user flag; the add task is not awaited, so success or failure
        /// shows only as UsersReceivedEvent or a CommsDebug warning.
        /// </summary>
        public void BlockUsers(IEnumerable<string> uids)
        {
            AddUserFlag(uids, "BLOCKED");
        }

        public void UnblockUsers(IEnumerable<string> uids)
        {
            RemoveUserFlag(uids, "BLOCKED");
        }

        public void AddDynamicControlFlag(string key, string flag)
        {
            AddControlFlag(key, flag);
        }

        public void DeleteDynamicControlFlag(string key, string flag)
        {
            DeleteControlFlag(key, flag);
        }

        public void RequestDynamicControlFlags()
        {
            RequestControlFlags();
        }

        public void SendTraceData(string traceId, string traceData)
        {
            sendTraceData(traceId, traceData);
        }

        public void RequestTraceFilenames()
        {
            requestTraceFilenames();
        }

        /// <summary>
        /// Passing null as the user id is how observation is ended.
        /// </summary>
        public void UnobserveTraceData()
        {
            observeTraceData(null);
        }

        public void ObserveTraceData(string userId)
        {
            observeTraceData(userId);
        }

        /// <summary>
        /// Builds the connection graph. Any Failed from Authenticated onwards runs stopPolling then
        /// sendAuth1, restarting at the first auth step; Failed during either auth step schedules a
        /// delayed retry; Stop from any non-initial state stops polling, deauthenticates and
        /// returns to Initial. Transitions given null as the target name run their action for a
        /// trigger without naming a new state.
        /// </summary>
        private void initialiseStateMachine()
        {
            var lastResortActions = new List<ActionHandler>()
            {
                stopPolling,
                sendAuth1,
            };
            var deathActions = new List<ActionHandler>()
            {
                stopPolling,
                sendDeauth,
            };

            // Start, PassedAuth1, PassedAuth2, ReadyToLogin, PassedLogin, ReadyToJoin and
            // PassedJoin lead from Initial through the auth, login and join states to Active; each
            // Passed trigger comes from the previous step's send method.
            myMachine.AddTransition(
                "Initial", "SendingAuth1", trigger.Start,
                sendAuth1);
            myMachine.AddTransition("SendingAuth1", null, trigger.Failed, sendDelayedAuth1);
            myMachine.AddTransition("SendingAuth1", "SendingAuth2", trigger.PassedAuth1, sendAuth2);
            myMachine.AddTransition("SendingAuth1", "Initial", trigger.Stop, deathActions);

            // A failed second auth step goes back to SendingAuth1 and retries from the first step
            // after the delay.
            myMachine.AddTransition("SendingAuth2", "SendingAuth1", trigger.Failed, sendDelayedAuth1);
            myMachine.AddTransition("SendingAuth2", "Authenticated", trigger.PassedAuth2, startPolling);
            myMachine.AddTransition("SendingAuth2", "Initial", trigger.Stop, deathActions);

            myMachine.AddTransition("Authenticated", "SendingAuth1", trigger.Failed, lastResortActions);
            // ReadyToPoll is accepted in Authenticated, LoggedIn and Active, so polling carries on
            // through login and join.
            myMachine.AddTransition("Authenticated", null, trigger.ReadyToPoll, sendPoll);
            myMachine.AddTransition("Authenticated", "SendingLogin", trigger.ReadyToLogin, sendLogin);
            myMachine.AddTransition("Authenticated", "Initial", trigger.Stop, deathActions);

            myMachine.AddTransition("SendingLogin", "SendingAuth1", trigger.Failed, lastResortActions);
            myMachine.AddTransition("SendingLogin", "LoggedIn", trigger.PassedLogin);
            myMachine.AddTransition("SendingLogin", "Initial", trigger.Stop, deathActions);

            myMachine.AddTransition("LoggedIn", "SendingAuth1", trigger.Failed, lastResortActions);
            myMachine.AddTransition("LoggedIn", null, trigger.ReadyToPoll, sendPoll);
            myMachine.AddTransition("LoggedIn", null, trigger.RequestManifest, requestManifest);
            myMachine.AddTransition("LoggedIn", null, trigger.RequestUsers, requestUsers);
            // ReadyToJoin is accepted in LoggedIn and also in Active, so a new LoginName can
            // rejoin without logging in again.
            myMachine.AddTransition("LoggedIn", "SendingJoin", trigger.ReadyToJoin, sendJoin);
            myMachine.AddTransition("LoggedIn", "Initial", trigger.Stop, deathActions);
            
            myMachine.AddTransition("SendingJoin", "SendingAuth1", trigger.Failed, lastResortActions);
            myMachine.AddTransition("SendingJoin", "Active", trigger.PassedJoin);
            myMachine.AddTransition("SendingJoin", "Initial", trigger.Stop, deathActions);

            myMachine.AddTransition("Active", "SendingAuth1", trigger.Failed, lastResortActions);
            myMachine.AddTransition("Active", null, trigger.ReadyToPoll, sendPoll);
            myMachine.AddTransition("Active", "SendingJoin", trigger.ReadyToJoin, sendJoin);
            myMachine.AddTransition("Active", "Initial", trigger.Stop, deathActions);
        }

        /// <summary>
        /// Adapters from the state machine's action signature (from, to, trigger) to the
        /// parameterless workers; the transition arguments are ignored.
        /// </summary>
        private void sendDeauth(String from, String to, Enum trigger)
        {
            sendDeauth();
        }

        private void sendAuth1(String from, String to, Enum trigger)
        {
            sendAuth1(false);
        }

        /// <summary>
        /// Used for Failed during auth: same as sendAuth1 but waits 5000 ms first, so repeated
        /// failures retry about every five seconds instead of in a tight loop.
        /// </summary>
        private void sendDelayedAuth1(String from, String to, Enum trigger)
        {
            sendAuth1(true);
        }

        private void sendAuth2(String from, String to, Enum trigger)
        {
            sendAuth2();
        }

        private void sendLogin(String from, String to, Enum trigger)
        {
            sendLogin();
        }

        private void sendJoin(String from, String to, Enum trigger)
        {
            sendJoin();
        }

        private void sendPoll(String from, String to, Enum trigger)
        {
            sendPoll();
        }

        private void startPolling(String from, String to, Enum trigger)
        {
            startPolling();
        }

        private void stopPolling(String from, String to, Enum trigger)
        {
            stopPolling();
        }

        private void requestManifest(String from, String to, Enum trigger)
        {
            requestManifest();
        }

        private void requestUsers(String from, String to, Enum trigger)
        {
            requestUsers();
        }

        /// <summary>
        /// Awaits the client's deauth, fires PassedDeauth or Failed, then always tells
        /// ManagementReadyEvent subscribers that management is no longer available.
        /// </summary>
        private async void sendDeauth()
        {
            var t = trigger.Failed;

            if (await client.SendDeauth())
            {
                t = trigger.PassedDeauth;
            }

            if (t == trigger.Failed)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            myMachine.Trigger(t);

            ManagementReadyEvent?.Invoke(false);
        }

        /// <summary>
        /// Sets the colour to Red before the first auth request, since any path into auth means no
        /// joined session; with delay true the request goes out 5000 ms later.
        /// </summary>
        private async void sendAuth1(bool delay)
        {
            LoginStateChanged(false);

            if (delay)
            {
                await Task.Delay(5000);
            }

            var t = trigger.Failed;

            if (await client.SendAuth1())
            {
                t = trigger.PassedAuth1;
            }

            if (t == trigger.Failed)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            myMachine.Trigger(t);
        }

        /// <summary>
        /// After PassedAuth2 moves the machine to Authenticated, login follows at once only if
        /// ThisVersion is already set; otherwise the ThisVersion setter fires ReadyToLogin later.
        /// The state check keeps a Failed result from starting login.
        /// </summary>
        private async void sendAuth2()
        {
            var t = trigger.Failed;

            if (await client.SendAuth2())
            {
                t = trigger.PassedAuth2;
            }

            if (t == trigger.Failed)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            myMachine.Trigger(t);

            if (myMachine.CurrentState == "Authenticated")
            {
                if (!string.IsNullOrEmpty(ThisVersion))
                {
                    myMachine.Trigger(trigger.ReadyToLogin);
                }
            }
        }

        /// <summary>
        /// On reaching LoggedIn, management features are reported ready and join follows only when
        /// LoginName is set; otherwise the LoginName setter fires ReadyToJoin once a name is
        /// assigned.
        /// </summary>
        private async void sendLogin()
        {
            var t = trigger.Failed;

            if (await client.SendLogin())
            {
                t = trigger.PassedLogin;
            }

            if (t == trigger.Failed)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            myMachine.Trigger(t);

            if (myMachine.CurrentState == "LoggedIn")
            {
                ManagementReadyEvent?.Invoke(true);

                if (string.IsNullOrEmpty(LoginName) == false)
                {
                    myMachine.Trigger(trigger.ReadyToJoin);
                }
            }
        }

        /// <summary>
        /// Guarded by pollInProgress so at most one poll runs at a time; a call arriving while one
        /// is in flight returns without firing any trigger. Unlike the other workers it blocks on
        /// task.Wait(), holding the calling thread until the client's poll finishes, and the flag
        /// is cleared only after the result has been fed to the machine.
        /// </summary>
        private async void sendPoll()
        {
            var doIt = false;

            lock (pollLock)
            {
                doIt = (pollInProgress == false);
                if (doIt)
                {
                    pollInProgress = true;
                }
            }

            var t = trigger.Failed;

            if (doIt)
            {
                var task = client.SendPoll();

                task.Wait();

                if (task.Result)
                {
                    t = trigger.PassedPoll;
                }

                if (t == trigger.Failed)
                {
                    CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
                }

                myMachine.Trigger(t);

                lock (pollLock)
                {
                    pollInProgress = false;
                }
            }
        }

        /// <summary>
        /// Colour goes Red while joining and becomes Amber only if PassedJoin leaves the machine in
        /// Active.
        /// </summary>
        private async void sendJoin()
        {
            LoginStateChanged(false);

            var t = trigger.Failed;

            if (await client.SendJoin())
            {
                t = trigger.PassedJoin;
            }

            if (t == trigger.Failed)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            myMachine.Trigger(t);

            if (myMachine.CurrentState == "Active")
            {
                LoginStateChanged(true);
            }
        }

        /// <summary>
        /// Run on PassedAuth2; stopped again by every Failed from Authenticated onwards and by
        /// every Stop.
        /// </summary>
        private async void startPolling()
        {
            await client.StartPoll();
        }

        private async void stopPolling()
        {
            await client.StopPoll();
        }

        /// <summary>
        /// Raises ManifestReceivedEvent with the client's ReceivedManifest only on success; a
        /// failure is just logged.
        /// </summary>
        private async void requestManifest()
        {
            var result = await client.RequestManifest();

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                ManifestReceivedEvent?.Invoke(client.ReceivedManifest);
            }
        }

        private async void requestUsers()
        {
            var result = await client.RequestUsers();

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }
        }


        /// <summary>
        /// Pattern shared by the user-management methods below: await the client, log a warning on
        /// failure, and on success republish client.ReceivedUsers through UsersReceivedEvent,
        /// returning the client's result unchanged.
        /// </summary>
        public async Task<bool> ChangeUsersGroup(IEnumerable<string> userIds, string newGroup)
        {
            bool result = await client.ChangeUsersGroup(userIds, newGroup);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }


        /// <summary>
        /// Returns its result for callers that await it; RequestControllers discards it.
        /// </summary>
        private async Task<bool> requestControllers()
        {
            var result = await client.RequestControllers();

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                ControllersReceivedEvent?.Invoke(client.Controllers);
            }

            return result;
        }

        public async Task<bool> AddUserFlag(IEnumerable<string> userIds, string flag)
        {
            var result = await client.AddUserFlag(userIds, flag);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        public async Task<bool> RemoveUserFlag(IEnumerable<string> userIds, string flag)
        {
            var result = await client.RemoveUserFlag(userIds, flag);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        /// <summary>
        /// Unlike the user methods, adding or deleting a control flag raises no event; callers use
        /// the returned result or RequestControlFlags to see the new set.
        /// </summary>
        public async Task<bool> AddControlFlag(string key, string flag)
        {
            var result = await client.AddDynamicFlag(key, flag);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            return result;
        }
        
        public async Task<bool> DeleteControlFlag(string key, string flag)
        {
            var result = await client.DeleteDynamicFlag(key, flag);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            return result;
        }
        
        /// <summary>
        /// On success passes the client's AllControlFlags string, unparsed, to
        /// AllControlFlagsReceived.
        /// </summary>
        public async Task<bool> RequestControlFlags()
        {
            var result = await client.RequestDynamicFlags();

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            else
                AllControlFlagsReceived?.Invoke(client.AllControlFlags);

            return result;
        }


        public async Task<bool> SetUserName(string userId, string name)
        {
            bool result = await client.SetUserName(userId, name);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }


        public async Task<bool> RemoveUserName(string userId, string name)
        {
            bool result = await client.RemoveUserName(userId, name);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }


        public async Task<bool> FixUserName(string userId, string name)
        {
            bool result = await client.FixUserName(userId, name);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }


        public async Task<bool> RemoveUser(string userId)
        {
            bool result = await client.RemoveUser(userId);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        public async Task<bool> RemoveUsers(IEnumerable<string> userIds)
        {
            bool result = await client.RemoveUsers(userIds);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        public async Task<bool> ConsolidateUsers(List<string> users)
        {
            bool result = await client.ConsolidateUsers(users);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        public async Task<bool> UnconsolidateUsers(string userId)
        {
            bool result = await client.UnconsolidateUsers(userId);

            if (result == false)
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        /// <summary>
        /// ConfigureAwait(false) lets the continuation, and so FileReceivedEvent, run on a
        /// thread-pool thread rather than the caller's context. A null or zero-length result is
        /// logged as an error and raises no event.
        /// </summary>
        private async void requestFile(string name)
        {
            byte[] data = await client.RequestFile(name).ConfigureAwait(false);

            if (data != null && data.Length != 0)
            {
                FileReceivedEvent?.Invoke(name, data);
            }

            else
            {
                CommsDebug?.Invoke(TraceLevel.Error, "Server " + serverType + " : No data received for file " + name, null);
            }
        }

        /// <summary>
        /// Downloads the names with at most three requests in flight: for five names three start,
        /// and each completion starts the next until both the queue and the in-flight list are
        /// empty. An empty list does nothing.
        /// </summary>
        private async void requestFiles(List<string> names)
        {
            var taskFiles = new List<string>();
            // taskFiles and tasks are parallel lists: index i of one names the download at index i
            // of the other, so both are added to and removed from at the same index.
            var tasks = new List<Task<byte[]>>();

            while (names.Count != 0 || tasks.Count != 0)
            {
                while (tasks.Count < 3 && names.Count != 0)
                {
                    var nextName = names[0];

                    names.RemoveAt(0);

                    taskFiles.Add(nextName);
                    tasks.Add(client.RequestFile(nextName));
                }

                // Task.WaitAny blocks this thread until one download finishes and gives its index;
                // the await that follows then only collects that finished result or rethrows its
                // exception.
                var completedTaskIndex = Task.WaitAny(tasks.ToArray());

                var data = await tasks[completedTaskIndex];
                var name = taskFiles[completedTaskIndex];

                tasks.RemoveAt(completedTaskIndex);
                taskFiles.RemoveAt(completedTaskIndex);

                if (data != null && data.Length != 0)
                {
                    // Each file event is queued to the thread pool so a slow handler does not hold
                    // up the next download; handlers may therefore run concurrently and in any
                    // order.
                    ThreadPool.QueueUserWorkItem(
                        new WaitCallback(
                            delegate (object o)
                            {
                                FileReceivedEvent?.Invoke(name, data);
                            }
                        )
                    );
                }
                else
                {
                    CommsDebug?.Invoke(TraceLevel.Error, "Server " + serverType + " : No data received for file " + name, null);
                }
            }
        }

        /// <summary>
        /// One batch request fetches every name; on success each entry of client.BatchData is
        /// delivered on a thread-pool thread and empty entries are logged. A failed request raises
        /// and logs nothing.
        /// </summary>
        private async void requestBatchFiles(List<string> names)
        {
            if (await client.RequestFiles(names).ConfigureAwait(false))
            {
                var dataStore = client.BatchData;

                foreach (var name in dataStore.Keys)
                {
                    var data = dataStore[name];

                    if (data != null && data.Length != 0)
                    {
                        ThreadPool.QueueUserWorkItem(
                            new WaitCallback(
                                delegate (object o)
                                {
                                    FileReceivedEvent?.Invoke(name, data);
                                }
                            )
                        );
                    }
                    else
                    {
                        CommsDebug?.Invoke(TraceLevel.Error, "Server " + serverType + " : No data received for file " + name, null);
                    }
                }
            }
        }

        /// <summary>
        /// File maintenance calls pass straight through to the client with no logging or events.
        /// </summary>
        public async Task<bool> AddNewFile(string name, string installPath, string remotePath, byte[] data)
        {
            return await client.AddNewFile(name, installPath, remotePath, data);
        }
        public async Task<bool> RemoveFile(string name)
        {
            return await client.RemoveFile(name);
        }
        public async Task<bool> ModifyFile(string name, byte[] data)
        {
            return await client.ModifyFile(name, data);
        }

        public async Task<bool> ReinstateFile(string name, string installPath, string remotePath, byte[] data)
        {
            return await client.ReinstateFile(name, installPath, remotePath, data);
        }


        /// <summary>
        /// Same as the other user methods except that a failure is not logged.
        /// </summary>
        public async Task<bool> SetUserPermission(string uid, string permission)
        {
            var result = await client.SetUserPermission(uid, permission);

            if (result)
            {
                UsersReceivedEvent?.Invoke(client.ReceivedUsers);
            }

            return result;
        }

        /// <summary>
        /// Raised by the management and file methods with data read from the client after a
        /// successful call.
        /// </summary>
        public event StringEventHandler ControllersReceivedEvent;
        public event StringEventHandler UsersReceivedEvent;
        public event StringEventHandler ManifestReceivedEvent;
        public event BoolEventHandler ManagementReadyEvent;
        public event NamedDataEventHandler FileReceivedEvent;

        public delegate void BoolEventHandler(bool value);
        public delegate void StringEventHandler(string value);
        public delegate void NamedDataEventHandler(string name, byte[] data);

        /// <summary>
        /// Accepted only in Authenticated, LoggedIn and Active; sendPoll drops calls that overlap a
        /// running poll.
        /// </summary>
        public void DoPoll()
        {
            myMachine.Trigger(trigger.ReadyToPoll);
        }

        /// <summary>
        /// Picks serverType, clears both seat tables, registers transitions and, only when UniqueId
        /// is set, builds the client if none exists and fires Start. Without a UniqueId it stops
        /// there; assigning UniqueId later creates the client and fires Start.
        /// </summary>
        public void Start()
        {
            if (UseRealHub)
            {
                // Four codes: with the real hub, "0" for Live and "1" otherwise; without it, "2"
                // and "3".
                serverType = (ConnectionType == TypeOfConnection.Live) ? "0" : "1";
            }
            else
            {
                serverType = (ConnectionType == TypeOfConnection.Live) ? "2" : "3";
            }

            _allSeats.Clear();
            _serverSeats.Clear();

            initialiseStateMachine();

            if (string.IsNullOrEmpty(UniqueId) == false)
            {
                if (client == null)
                {
                    client = new HubClientHttp(UniqueId, serverType, this);
                }

                myMachine.Trigger(trigger.Start);
            }
        }

        /// <summary>
        /// Changes only the colour, never the machine state: joined true gives Amber, false gives
        /// Red, and subscribers are notified even when the colour is unchanged.
        /// </summary>
        public void LoginStateChanged(bool joined)
        {
            ConnectionColour = joined ? ConnectionColour.Amber : ConnectionColour.Red;

            ConnectionColourChanged?.Invoke(null, null);
        }

        /// <summary>
        /// Fires Stop first so polling stops and deauth starts, then clears LoginName through its
        /// setter (which, when a name was set, empties the seats and reports Red), empties the
        /// seats again under the lock and forces Red.
        /// </summary>
        public void Stop()
        {
            myMachine.Trigger(trigger.Stop);

            LoginName = null;

            lock (_vStripSeatsLock)
            {
                _allSeats.Clear();
                _serverSeats.Clear();
            }

            ConnectionColour = ConnectionColour.Red;

            ConnectionColourChanged?.Invoke(null, null);
        }

        /// <summary>
        /// Assigning a different name, including null, clears both seat tables and reports Red; in
        /// LoggedIn or Active it then fires ReadyToJoin so the session rejoins under the new name.
        /// Assigning the same value does nothing.
        /// </summary>
        public string LoginName
        {
            get { return _loginName; }
            set
            {
                if (value != _loginName)
                {
                    _loginName = value;

                    lock (_vStripSeatsLock)
                    {
                        _allSeats.Clear();
                        _serverSeats.Clear();
                    }

                    LoginStateChanged(false);

                    String s = myMachine.CurrentState;

                    if (s == "Active" || s == "LoggedIn")
                    {
                        myMachine.Trigger(trigger.ReadyToJoin);
                    }
                }
            }
        }

        public String RealName
        {
            set;
            get;
        }

        /// <summary>
        /// A new version while Authenticated starts login; in any other state it fires Failed,
        /// which from SendingLogin onwards restarts authentication and during an auth step
        /// schedules a delayed retry.
        /// </summary>
        public String ThisVersion
        {
            get { return _thisVersion; }
            set
            {
                if (value != _thisVersion)
                {
                    _thisVersion = value;

                    if (myMachine.CurrentState == "Authenticated")
                    {
                        myMachine.Trigger(trigger.ReadyToLogin);
                    }
                    else
                    {
                        myMachine.Trigger(trigger.Failed);
                    }
                }
            }
        }

        /// <summary>
        /// Every assignment fires Start, even with the same value; the client is built here only if
        /// Start has already set serverType and none exists. The Start trigger is registered only
        /// from Initial.
        /// </summary>
        public string UniqueId
        {
            get { return _uniqueId; }
            set
            {
                _uniqueId = value;

                if (string.IsNullOrEmpty(serverType) == false && client == null)
                {
                    client = new HubClientHttp(_uniqueId, serverType, this);
                }

                myMachine.Trigger(trigger.Start);
            }
        }

        /// <summary>
        /// Both read through to the client, so they need Start or UniqueId to have created it
        /// first.
        /// </summary>
        public string UserGroup
        {
            get { return client.UserGroup; }
        }

        public List<string> ControlFlags
        {
            get { return client.ControlFlags; }
        }

        /// <summary>
        /// Takes comma-separated seat names and is ignored while no LoginName is set; each name is
        /// trimmed and stored by addAddress.
        /// </summary>
        public void AddAddresses(String names)
        {
            if (!string.IsNullOrEmpty(LoginName))
            {
                String[] nl = names.Split(',');

                lock (_vStripSeatsLock)
                {
                    foreach (String n in nl)
                    {
                        addAddress(n);
                    }
                }
            }
        }

        /// <summary>
        /// Removes only from _allSeats; a name also in _serverSeats is still listed by
        /// ConnectionsStatus with a '+' prefix.
        /// </summary>
        public void DelAddress(String name)
        {
            if (!string.IsNullOrEmpty(LoginName))
            {
                name = name.Trim();

                lock (_vStripSeatsLock)
                {
                    if (_allSeats.ContainsKey(name))
                    {
                        _allSeats.Remove(name);
                    }
                }
            }
        }

        /// <summary>
        /// async void, so callers cannot await the send and a failure shows only as a CommsDebug
        /// warning; every Send method funnels through here.
        /// </summary>
        public async void SendMessage(String message)
        {
            if (!await client.SendMessage(message))
            {
                CommsDebug?.Invoke(TraceLevel.Warning, "Server " + serverType + " : FAILED", null);
            }
        }

        private async Task<bool> sendTraceData(string traceId, string traceData)
        {
            return await client.SendTraceData(traceId, traceData);
        }

        private async Task<bool> requestTraceFilenames()
        {
            var result = await client.RequestTraceFilenames();

            if (result)
            {
                TraceFilesnamesReceived?.Invoke(client.TraceFilenames);
            }

            return result;
        }

        private async Task<bool> observeTraceData(string userId)
        {
            return await client.ObserveTraceData(userId);
        }


        /// <summary>
        /// Lists seat names, each prefixed by its status character: known seats as stored, then
        /// server seats not known locally with '+'. E.g. _allSeats {GND:'+', DEL:'-'} and
        /// _serverSeats [GND, APP] give "+GND", "-DEL", "+APP", the first part in dictionary order.
        /// With no LoginName the list is empty.
        /// </summary>
        public List<string> ConnectionsStatus
        {
            get
            {
                CommsDebug?.Invoke(TraceLevel.Verbose, "Start", null);

                List<String> cdList = new List<string>();
                List<String> nameList = new List<string>();

                if (!string.IsNullOrEmpty(LoginName))
                {
                    cdList.Add("  LoginName = '" + LoginName + "'");

                    lock (_vStripSeatsLock)
                    {
                        foreach (String s in _allSeats.Keys)
                        {
                            String n = string.Format("{0}{1}", _allSeats[s], s);

                            cdList.Add("  Adding from _allSeats '" + n + "'");

                            nameList.Add(n);
                        }

                        foreach (String s in _serverSeats)
                        {
                            String m = "  Checking _serverSeats '" + s + "'";

                            if (!_allSeats.ContainsKey(s))
                            {
                                cdList.Add(m + " Added");

                                nameList.Add("+" + s);
                            }
                            else
                            {
                                cdList.Add(m + " NOT Added");
                            }
                        }
                    }
                }

                // cdList starts with the LoginName line whenever it has entries, so more than one
                // entry means at least one seat line was produced.
                if (cdList.Count > 1)
                {
                    CommsDebug?.Invoke(TraceLevel.Info, null, cdList);
                }

                CommsDebug?.Invoke(TraceLevel.Verbose, "End", null);

                return nameList;
            }
        }

        /// <summary>
        /// Dispatches inbound text: '?' seat lists update the seat tables, "WHO" is answered with
        /// "IAM:" plus RealName, "FLAGS:" replaces the client's control flags, and everything else
        /// goes to vStripsMessageReceived. A "WHO" arriving while RealName is empty falls through
        /// to that last case.
        /// </summary>
        public void ProcessMessage(String message)
        {
            CommsDebug?.Invoke(TraceLevel.Verbose, "Start", null);
            CommsDebug?.Invoke(TraceLevel.Info, "Message \"" + message + "\"", null);

            if (message.StartsWith("?"))
            {
                lock (_vStripSeatsLock)
                {
                    List<String> ks = new List<String>();

                    ks.AddRange(_allSeats.Keys);

                    foreach (string s in ks)
                    {
                        _allSeats[s] = '-';
                    }

                    _serverSeats.Clear();

                    // Drops the '?' and then one more character, taken as a separator; a bare "?"
                    // leaves every known seat at '-' and no server seats.
                    message = message.Substring(1);

                    if (!string.IsNullOrEmpty(message))
                    {
                        message = message.Substring(1);
                    }

                    if (!string.IsNullOrEmpty(message))
                    {
                        String[] sa = message.Split(':');
                        bool markForAddition = false;

                        // Own seat is the LoginName text after its first '_', or the whole name
                        // when it has none, since IndexOf then gives -1. E.g. LoginName "EGLL_TWR"
                        // and message "?:GND:TWR:APP" give me "TWR"; GND and APP are stored and,
                        // if known, marked '+', while TWR is skipped.
                        string me = string.Empty;
                        var n = LoginName;

                        if (!string.IsNullOrEmpty(n))
                        {
                            me = n.Substring(n.IndexOf('_') + 1);
                        }

                        foreach (String a in sa)
                        {
                            // Only the first occurrence of the own seat is skipped;
                            // markForAddition lets any later repeat through.
                            if (a != me || markForAddition)
                            {
                                _serverSeats.Add(a);

                                if (_allSeats.ContainsKey(a))
                                {
                                    _allSeats[a] = '+';
                                }
                            }

                            if (a == me)
                            {
                                markForAddition = true;
                            }
                        }
                    }
                }
            }
            else if (message == "WHO" && !string.IsNullOrEmpty(RealName))
            {
                SendMessage("IAM:" + RealName);
            }
            else if (message.StartsWith("FLAGS:"))
            {
                // The client's list is cleared and refilled in place, so ControlFlagsChanged
                // receives the same object ControlFlags returns; "FLAGS:" alone leaves it empty.
                client.ControlFlags.Clear();

                String m = message.Substring(6);

                if (!string.IsNullOrEmpty(m))
                {
                    client.ControlFlags.AddRange(m.Split(','));
                }

                ControlFlagsChanged?.Invoke(client.ControlFlags);
            }
            else
            {
                // Handler exceptions are caught and passed to ReportException so they do not
                // escape ProcessMessage.
                try
                {
                    vStripsMessageReceived?.Invoke(message, null);
                }

                catch (Exception ex)
                {
                    ReportException(ex, "EXCEPTION : <> : ProcessMessage");
                }

            }
            CommsDebug?.Invoke(TraceLevel.Verbose, "End", null);
        }

        /// <summary>
        /// Names ending in "ATIS" are never stored, and a duplicate keeps its existing status; a
        /// new seat starts at '+' if the last server list already named it.
        /// </summary>
        private void addAddress(String name)
        {
            name = name.Trim();

            if (name.EndsWith("ATIS") == false)
            {
                lock (_vStripSeatsLock)
                {
                    if (!_allSeats.ContainsKey(name))
                    {
                        _allSeats.Add(name, _serverSeats.Contains(name) ? '+' : '-');
                    }
                }
            }
        }

        /// <summary>
        /// Lets the client report through the static CommsDebug event, passing caller explicitly so
        /// the original member name is kept rather than this method's.
        /// </summary>
        public void ClientCommsDebug(TraceLevel level, string message, [CallerMemberName] string caller = null)
        {
            CommsDebug?.Invoke(level, message, null, caller);
        }
    }
}

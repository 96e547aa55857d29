/*
 * Speaks the vStrips hub protocol over HTTP for its owner, one POST per command through a single
 * shared HttpClient. The session text that a successful SendAuth1 returns is carried in the URL of
 * every later request, and is empty before that. Replies are decoded and stored in the public
 * properties (user group, flags, manifest, users, controllers, trace names, batch files), which
 * the owner reads after a call returns true. StartPoll drives the owner's DoPoll once a second,
 * and SendPoll splits the hub's length-prefixed reply into separate messages for the owner.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace vStripsStart.BuiltinServerComms
{
    // The HTTP client of vStripsCommsHttp to the vStrips hub at the HubUrl setting. Every request is a POST
    // to <HubUrl><command> that names the server type, the uid and the session; a refusal or a failure is
    // told through the owner's ClientCommsDebug and returns false or null.
    public class HubClientHttp
    {
        /// <summary>
        /// One client is shared by every instance, so connections are reused rather than opened for
        /// each hub client.
        /// </summary>
        private static readonly HttpClient http = new HttpClient();

        private readonly string _uniqueId;
        private readonly string _serverType;
        private readonly vStripsCommsHttp _owner;
        /// <summary>
        /// A count of one lets only one SendMessage post at a time; the other commands do not take
        /// this lock.
        /// </summary>
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1);
        /// <summary>
        /// Put into the query of every request as it stands, without escaping; it stays empty until
        /// SendAuth1 succeeds.
        /// </summary>
        private string _session = string.Empty;
        /// <summary>
        /// Its callbacks run on pool threads, and a new one starts each second even while the
        /// previous one is still running.
        /// </summary>
        private Timer _pollTimer;

        public HubClientHttp(string uniqueId, string serverType, vStripsCommsHttp owner)
        {
            _uniqueId = uniqueId;
            _serverType = serverType;
            _owner = owner;
        }

        public string UserGroup { get; private set; }
        public List<string> ControlFlags { get; } = new List<string>();
        public string ReceivedManifest { get; private set; }
        public string ReceivedUsers { get; private set; }
        public string Controllers { get; private set; }
        public string AllControlFlags { get; private set; }
        public List<string> TraceFilenames { get; private set; }
        public Dictionary<string, byte[]> BatchData { get; private set; }

        public async Task<bool> SendAuth1()
        {
            var reply = await postText("auth1").ConfigureAwait(false);

            if (reply != null)
            {
                // The whole reply text becomes the session, with no trimming.
                _session = reply;
            }

            return reply != null;
        }

        public async Task<bool> SendAuth2()
        {
            return await postText("auth2").ConfigureAwait(false) != null;
        }

        public async Task<bool> SendLogin()
        {
            // The version and connection type travel as query arguments, and the body is empty.
            var reply = await postText("login", null, "version", _owner.ThisVersion, "connection", _owner.ConnectionType.ToString()).ConfigureAwait(false);

            if (reply != null)
            {
                // The reply holds the group on its first line and comma-separated flags on its
                // second, e.g. "admin\nA,,B" gives UserGroup "admin" and flags A and B, with the
                // empty entry dropped.
                var lines = reply.Split('\n');

                UserGroup = lines[0];
                // The list is cleared and refilled rather than replaced, so anyone holding it sees
                // the new flags.
                ControlFlags.Clear();
                ControlFlags.AddRange(lines[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            }

            return reply != null;
        }

        public async Task<bool> SendJoin()
        {
            return await postText("join", null, "name", _owner.LoginName, "value", _owner.RealName).ConfigureAwait(false) != null;
        }

        public async Task<bool> SendDeauth()
        {
            return await postText("deauth").ConfigureAwait(false) != null;
        }

        // The hub answers a poll with the messages waiting for this session, each as "<length>:<message>".
        public async Task<bool> SendPoll()
        {
            var reply = await postText("poll").ConfigureAwait(false);

            try
            {
                // Trace for "5:hello3:abc": at i=0 the colon is at 1, the length is 5, the message
                // is "hello" and i becomes 7; then the colon is at 8, the length is 3, the message
                // is "abc" and i becomes 12, which ends the loop. A null reply skips the loop.
                for (int i = 0; reply != null && i < reply.Length;)
                {
                    int colon = reply.IndexOf(':', i);
                    int length = int.Parse(reply.Substring(i, colon - i));

                    _owner.ProcessMessage(reply.Substring(colon + 1, length));
                    i = colon + 1 + length;
                }
            }
            catch (Exception ex)
            {
                // A bad length stops the parse; any messages before it have already been handed to
                // the owner.
                _owner.ReportException(ex, "EXCEPTION : <> : SendPoll");
            }

            // True means only that the hub answered, even if parsing stopped early.
            return reply != null;
        }

        public Task StartPoll()
        {
            // Stopping first keeps a second StartPoll from leaving an older timer running.
            StopPoll();
            // The first tick comes after one second. Each tick calls the owner's DoPoll, not
            // SendPoll directly.
            _pollTimer = new Timer(o => _owner.DoPoll(), null, 1000, 1000);

            return Task.CompletedTask;
        }

        public Task StopPoll()
        {
            _pollTimer?.Dispose();
            _pollTimer = null;

            return Task.CompletedTask;
        }

        // Messages go one at a time, so that the hub relays them in the order sent.
        public async Task<bool> SendMessage(string message)
        {
            // The wait comes before the try, so Release runs only after the lock has been taken.
            await _sendLock.WaitAsync().ConfigureAwait(false);

            try
            {
                return await postText("message", message).ConfigureAwait(false) != null;
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public async Task<bool> RequestManifest()
        {
            // On failure this is set to null, whereas the users reply keeps its previous value.
            ReceivedManifest = await postText("manifest").ConfigureAwait(false);

            return ReceivedManifest != null;
        }

        public async Task<byte[]> RequestFile(string name)
        {
            // Returns the raw bytes, not decoded as text, or null on failure.
            return await post("file", null, "name", name).ConfigureAwait(false);
        }

        // The hub answers a batch with a line a file: "<name>|<base64 content>".
        public async Task<bool> RequestFiles(List<string> names)
        {
            // The names go in the body, one per line.
            var reply = await postText("files", string.Join("\n", names)).ConfigureAwait(false);

            if (reply != null)
            {
                // For "a.txt|QUJD\nb.txt|", "a.txt" maps to the bytes of "ABC" and "b.txt" to an
                // empty array. A repeated name makes ToDictionary throw, and nothing here catches
                // it.
                BatchData = reply.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line.Split('|'))
                    .ToDictionary(parts => parts[0], parts => Convert.FromBase64String(parts[1]));
            }

            return reply != null;
        }

        public Task<bool> RequestUsers()
        {
            // With no ids and no value, the body is empty and the query ends in "value=".
            return usersRequest("users", new string[0]);
        }

        public Task<bool> ChangeUsersGroup(IEnumerable<string> userIds, string newGroup)
        {
            return usersRequest("usergroup", userIds, newGroup);
        }

        public Task<bool> AddUserFlag(IEnumerable<string> userIds, string flag)
        {
            return usersRequest("adduserflag", userIds, flag);
        }

        public Task<bool> RemoveUserFlag(IEnumerable<string> userIds, string flag)
        {
            return usersRequest("removeuserflag", userIds, flag);
        }

        public Task<bool> SetUserName(string userId, string name)
        {
            return usersRequest("addusername", new[] { userId }, name);
        }

        public Task<bool> RemoveUserName(string userId, string name)
        {
            return usersRequest("removeusername", new[] { userId }, name);
        }

        public Task<bool> FixUserName(string userId, string name)
        {
            return usersRequest("fixusername", new[] { userId }, name);
        }

        public Task<bool> RemoveUser(string userId)
        {
            // Sends the single id through the batch command.
            return RemoveUsers(new[] { userId });
        }

        public Task<bool> RemoveUsers(IEnumerable<string> userIds)
        {
            return usersRequest("removeusers", userIds);
        }

        public Task<bool> ConsolidateUsers(List<string> userIds)
        {
            return usersRequest("consolidate", userIds);
        }

        public Task<bool> UnconsolidateUsers(string userId)
        {
            return usersRequest("unconsolidate", new[] { userId });
        }

        public Task<bool> SetUserPermission(string userId, string permission)
        {
            return usersRequest("permission", new[] { userId }, permission);
        }

        public async Task<bool> RequestControllers()
        {
            // Set to null when the request fails.
            Controllers = await postText("controllers").ConfigureAwait(false);

            return Controllers != null;
        }

        public async Task<bool> AddDynamicFlag(string key, string flag)
        {
            return await postText("addflag", null, "name", key, "value", flag).ConfigureAwait(false) != null;
        }

        public async Task<bool> DeleteDynamicFlag(string key, string flag)
        {
            return await postText("deleteflag", null, "name", key, "value", flag).ConfigureAwait(false) != null;
        }

        public async Task<bool> RequestDynamicFlags()
        {
            AllControlFlags = await postText("flags").ConfigureAwait(false);

            return AllControlFlags != null;
        }

        public Task<bool> AddNewFile(string name, string installPath, string remotePath, byte[] data)
        {
            // Sends exactly the same command and arguments as ReinstateFile.
            return putFile(name, data, "path", installPath, "remote", remotePath);
        }

        public Task<bool> ReinstateFile(string name, string installPath, string remotePath, byte[] data)
        {
            return putFile(name, data, "path", installPath, "remote", remotePath);
        }

        public Task<bool> ModifyFile(string name, byte[] data)
        {
            // Only the name is sent, with no install or remote path.
            return putFile(name, data);
        }

        public async Task<bool> RemoveFile(string name)
        {
            return await postText("removefile", null, "name", name).ConfigureAwait(false) != null;
        }

        public async Task<bool> SendTraceData(string traceId, string traceData)
        {
            // The trace text is the body and the trace id is the "name" argument.
            return await postText("tracedata", traceData, "name", traceId).ConfigureAwait(false) != null;
        }

        public async Task<bool> RequestTraceFilenames()
        {
            var reply = await postText("tracenames").ConfigureAwait(false);

            if (reply != null)
            {
                // Replaced only on success; blank lines are dropped.
                TraceFilenames = reply.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }

            return reply != null;
        }

        public async Task<bool> ObserveTraceData(string userId)
        {
            return await postText("observe", null, "value", userId).ConfigureAwait(false) != null;
        }

        private async Task<bool> putFile(string name, byte[] data, params string[] arguments)
        {
            // The name pair goes first, giving a query such as "&name=x&path=p&remote=r" before
            // the content is posted.
            return await post("putfile", data, new[] { "name", name }.Concat(arguments).ToArray()).ConfigureAwait(false) != null;
        }

        // Every change to the users is answered with the whole list of users.
        private async Task<bool> usersRequest(string command, IEnumerable<string> userIds, string value = null)
        {
            // A null value is sent as an empty "value="; the reply is kept as raw text.
            var reply = await postText(command, string.Join("\n", userIds), "value", value).ConfigureAwait(false);

            if (reply != null)
            {
                ReceivedUsers = reply;
            }

            return reply != null;
        }

        private async Task<string> postText(string command, string body = null, params string[] arguments)
        {
            // A null body is posted as zero bytes, and the reply is decoded as UTF-8.
            var reply = await post(command, Encoding.UTF8.GetBytes(body ?? string.Empty), arguments).ConfigureAwait(false);

            return reply == null ? null : Encoding.UTF8.GetString(reply);
        }

        private async Task<byte[]> post(string command, byte[] body, params string[] arguments)
        {
            // The command is appended straight after HubUrl, so that setting has to end with its
            // own path separator. The uid is escaped, but the type and session are not.
            var url = new StringBuilder(ConfigurationManager.AppSettings["HubUrl"])
                .Append(command)
                .Append("?type=").Append(_serverType)
                .Append("&uid=").Append(Uri.EscapeDataString(_uniqueId))
                .Append("&session=").Append(_session);

            // Arguments are taken as name/value pairs, and a trailing name with no value is
            // dropped. For example ("name","x","value",null) adds "&name=x&value=".
            for (int i = 0; i + 1 < arguments.Length; i += 2)
            {
                url.Append('&').Append(arguments[i]).Append('=').Append(Uri.EscapeDataString(arguments[i + 1] ?? string.Empty));
            }

            string failure;

            try
            {
                // Disposing the response releases the connection whether the status is success or
                // not.
                using (var response = await http.PostAsync(url.ToString(), new ByteArrayContent(body ?? new byte[0])).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }

                    // A non-success status, e.g. 403, becomes "refused (403)".
                    failure = "refused (" + (int)response.StatusCode + ")";
                }
            }
            catch (Exception ex)
            {
                // Network and timeout exceptions become failure text and are not thrown to the
                // caller.
                failure = ex.Message;
            }

            // Trace data that fails is not traced again: that trace would be sent as trace data in turn.
            if (command != "tracedata")
            {
                // The command is passed a second time as the last argument, separate from the
                // text.
                _owner.ClientCommsDebug(TraceLevel.Warning, "Hub " + command + " : " + failure, command);
            }

            // Every failure, whether refused or thrown, comes back as null.
            return null;
        }
    }
}

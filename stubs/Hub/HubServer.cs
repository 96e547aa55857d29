// Stand-in for the vStrips hub server, which can't be had: a small HTTP server on HttpListener that answers
// vStripsStart's HubClientHttp. It signs clients in, relays the messages of joined clients of one server
// type to each other with their seat lists, keeps the users and the dynamic control flags (in memory), the
// files and their manifest (files.txt in its data folder: "name|installPath|remotePath" a line, the
// content at remotePath below that folder) and the trace data (trace/<traceId>.txt there).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Hub
{
    public class HubServer
    {
        public const string DefaultGroup = "DEFAULT";

        private static readonly TimeSpan sessionTimeout = TimeSpan.FromSeconds(15);
        private static readonly string[] fileCommands = { "manifest", "file", "files", "putfile", "removefile" };
        private static readonly string[] userCommands = { "users", "usergroup", "adduserflag", "removeuserflag", "addusername", "removeusername", "fixusername", "permission", "removeusers", "consolidate", "unconsolidate" };

        private class Session
        {
            public string Id, Uid, Type, LoginName, RealName, ObservedUid;
            public bool LoggedIn;
            public DateTime LastSeen = DateTime.UtcNow;
            public List<string> Messages = new List<string>();
        }

        private class User
        {
            public string Group = DefaultGroup, FixedName, Permission, ConsolidatedInto;
            public List<string> Flags = new List<string>(), Names = new List<string>();
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly List<Session> _seats = new List<Session>();
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly Dictionary<string, List<string>> _controlFlags = new Dictionary<string, List<string>>();

        public HubServer(string prefix, string folder)
        {
            _folder = folder;
            _listener.Prefixes.Add(prefix);
        }

        private string tablePath
        {
            get { return Path.Combine(_folder, "files.txt"); }
        }

        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "trace"));
            _listener.Start();
            Task.Run(listen);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task listen()
        {
            while (true)
            {
                HttpListenerContext context;

                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                var _ = Task.Run(() => answer(context));
            }
        }

        private void answer(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new MemoryStream();
            byte[] reply;

            request.InputStream.CopyTo(body);

            lock (_lock)
            {
                try
                {
                    reply = handle(request.Url.Segments.Last(), request.QueryString.AllKeys.ToDictionary(k => k, k => request.QueryString[k]), body.ToArray());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(request.Url + " : " + ex.Message);
                    reply = null;
                }
            }

            context.Response.StatusCode = reply == null ? 403 : 200;

            if (reply != null)
            {
                context.Response.OutputStream.Write(reply, 0, reply.Length);
            }

            context.Response.Close();
        }

        // Answers one request: null refuses it.
        private byte[] handle(string command, Dictionary<string, string> query, byte[] body)
        {
            string name, value, sessionId;
            Session session;

            query.TryGetValue("name", out name);
            query.TryGetValue("value", out value);
            query.TryGetValue("session", out sessionId);

            foreach (var old in _sessions.Values.Where(s => DateTime.UtcNow - s.LastSeen > sessionTimeout).ToList())
            {
                drop(old);
            }

            if (command == "auth1")
            {
                User blocked;

                if (_users.TryGetValue(query["uid"], out blocked) && blocked.Flags.Contains("BLOCKED"))
                {
                    return null;
                }

                session = new Session() { Id = Guid.NewGuid().ToString("N"), Uid = query["uid"], Type = query["type"] };
                _sessions[session.Id] = session;

                return Encoding.UTF8.GetBytes(session.Id);
            }

            if (sessionId == null || !_sessions.TryGetValue(sessionId, out session))
            {
                return null;
            }

            session.LastSeen = DateTime.UtcNow;

            var text = Encoding.UTF8.GetString(body);
            var lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var table = fileCommands.Contains(command) ? readTable() : null;
            var entry = table?.FirstOrDefault(e => e[0] == name);

            switch (command)
            {
                case "auth2":
                    return new byte[0];
                case "login":
                    session.LoggedIn = true;
                    return Encoding.UTF8.GetBytes(userOf(session.Uid).Group + "\n" + string.Join(",", controlFlagsOf(session.Uid)));
                case "join":
                    session.LoginName = name;
                    session.RealName = value;
                    session.Messages.Add("WHO");

                    if (!_seats.Contains(session))
                    {
                        _seats.Add(session);
                    }

                    sendSeats(session.Type);
                    return new byte[0];
                case "poll":
                    var messages = string.Concat(session.Messages.Select(m => m.Length + ":" + m));
                    session.Messages.Clear();
                    return Encoding.UTF8.GetBytes(messages);
                case "deauth":
                    drop(session);
                    return new byte[0];
                case "message":
                    if (text.StartsWith("IAM:"))
                    {
                        session.RealName = text.Substring(4);
                    }
                    else if (_seats.Contains(session))
                    {
                        _seats.Where(s => s != session && s.Type == session.Type).ToList().ForEach(s => s.Messages.Add(text));
                    }

                    return new byte[0];
                case "controllers":
                    return Encoding.UTF8.GetBytes(string.Join("\n", _seats.Select(s => s.LoginName + "|" + s.RealName + "|" + s.Uid)));
                case "addflag":
                case "deleteflag":
                    List<string> flags;

                    if (!_controlFlags.TryGetValue(name, out flags))
                    {
                        _controlFlags[name] = flags = new List<string>();
                    }

                    flags.Remove(value);

                    if (command == "addflag")
                    {
                        flags.Add(value);
                    }

                    foreach (var s in _sessions.Values.Where(s => s.LoggedIn && (s.Uid == name || userOf(s.Uid).Group == name)))
                    {
                        s.Messages.Add("FLAGS:" + string.Join(",", controlFlagsOf(s.Uid)));
                    }

                    return new byte[0];
                case "flags":
                    return Encoding.UTF8.GetBytes(string.Join("\n", _controlFlags.Select(f => f.Key + "|" + string.Join(",", f.Value))));
                case "manifest":
                    return Encoding.UTF8.GetBytes("MANI:" + string.Join(",", table.Select(e => manifestEntry(e))));
                case "file":
                    return contentOf(entry);
                case "files":
                    return Encoding.UTF8.GetBytes(string.Join("\n", lines.Select(n => n + "|" + Convert.ToBase64String(contentOf(table.FirstOrDefault(e => e[0] == n)) ?? new byte[0]))));
                case "putfile":
                    // With no paths given (ModifyFile) the file keeps those of its entry, which must not be removed.
                    var fresh = query.ContainsKey("remote") ? new[] { name, query["path"], query["remote"] } : entry;

                    if (fresh == null || fresh[2] == string.Empty)
                    {
                        return null;
                    }

                    var file = Path.Combine(_folder, fresh[2]);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, body);
                    writeTable(table, entry, fresh);
                    return new byte[0];
                case "removefile":
                    return entry == null ? null : writeTable(table, entry, new[] { name, entry[1], string.Empty });
                case "tracedata":
                    File.AppendAllText(Path.Combine(_folder, "trace", name + ".txt"), text);
                    _sessions.Values.Where(s => s.ObservedUid == session.Uid).ToList().ForEach(s => s.Messages.Add(text));
                    return new byte[0];
                case "tracenames":
                    return Encoding.UTF8.GetBytes(string.Join("\n", Directory.GetFiles(Path.Combine(_folder, "trace")).Select(Path.GetFileNameWithoutExtension)));
                case "observe":
                    session.ObservedUid = string.IsNullOrEmpty(value) ? null : value;
                    return new byte[0];
            }

            return userCommands.Contains(command) ? changeUsers(command, lines, value) : null;
        }

        private byte[] changeUsers(string command, string[] uids, string value)
        {
            foreach (var uid in uids.Where(u => _users.ContainsKey(u)))
            {
                var user = _users[uid];

                switch (command)
                {
                    case "usergroup":
                        user.Group = value;
                        break;
                    case "adduserflag":
                        user.Flags.Remove(value);
                        user.Flags.Add(value);
                        break;
                    case "removeuserflag":
                        user.Flags.Remove(value);
                        break;
                    case "addusername":
                        user.Names.Remove(value);
                        user.Names.Add(value);
                        break;
                    case "removeusername":
                        user.Names.Remove(value);
                        break;
                    case "fixusername":
                        user.FixedName = value;
                        break;
                    case "permission":
                        user.Permission = value;
                        break;
                    case "removeusers":
                        _users.Remove(uid);
                        break;
                    case "consolidate":
                        user.ConsolidatedInto = uid == uids[0] ? null : uids[0];
                        break;
                    case "unconsolidate":
                        user.ConsolidatedInto = null;
                        break;
                }
            }

            // A line a user: uid|group|flags|names|fixed name|permission|consolidated into
            return Encoding.UTF8.GetBytes(string.Join("\n", _users.Select(u => string.Join("|", u.Key, u.Value.Group, string.Join(",", u.Value.Flags), string.Join(",", u.Value.Names), u.Value.FixedName, u.Value.Permission, u.Value.ConsolidatedInto))));
        }

        private User userOf(string uid)
        {
            User user;

            if (!_users.TryGetValue(uid, out user))
            {
                _users[uid] = user = new User();
            }

            return user;
        }

        // A user's control flags are those under its uid and those under its group.
        private List<string> controlFlagsOf(string uid)
        {
            return _controlFlags.Where(f => f.Key == uid || f.Key == userOf(uid).Group).SelectMany(f => f.Value).Distinct().ToList();
        }

        // Every joined client of the type gets "?", a separator, and the seat names joined by ':'.
        private void sendSeats(string type)
        {
            var seats = _seats.Where(s => s.Type == type).ToList();
            var list = "?:" + string.Join(":", seats.Select(s => s.LoginName.Substring(s.LoginName.IndexOf('_') + 1)));

            seats.ForEach(s => s.Messages.Add(list));
        }

        private void drop(Session session)
        {
            _sessions.Remove(session.Id);

            if (_seats.Remove(session))
            {
                sendSeats(session.Type);
            }
        }

        private List<string[]> readTable()
        {
            if (!File.Exists(tablePath))
            {
                return new List<string[]>();
            }

            return File.ReadAllLines(tablePath).Where(l => l.Trim().Length != 0).Select(l => (l.Trim() + "||").Split('|').Take(3).ToArray()).ToList();
        }

        private byte[] writeTable(List<string[]> table, string[] entry, string[] fresh)
        {
            int index = table.IndexOf(entry);

            if (index < 0)
            {
                table.Add(fresh);
            }
            else
            {
                table[index] = fresh;
            }

            File.WriteAllLines(tablePath, table.Select(e => string.Join("|", e)));

            return new byte[0];
        }

        // The content of a file that the table lists and has not removed, else null.
        private byte[] contentOf(string[] entry)
        {
            var file = entry == null || entry[2] == string.Empty ? null : Path.Combine(_folder, entry[2]);

            return file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
        }

        // "name|length|installPath|md5": a removed file has length 0 and no MD5.
        private string manifestEntry(string[] entry)
        {
            var data = contentOf(entry) ?? new byte[0];
            var md5 = data.Length == 0 ? string.Empty : BitConverter.ToString(MD5.Create().ComputeHash(data)).Replace("-", string.Empty).ToLower();

            return string.Join("|", entry[0], data.Length, entry[1], md5);
        }
    }
}

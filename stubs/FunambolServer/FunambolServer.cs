// Stand-in for a Funambol data-sync server's media API (the "sapi" paths), for tests and local
// runs: a small working replacement that keeps users, sessions, media items (file, picture, video),
// their content, the storage quota and a change log in memory. It listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Serves the media, upload, login and profile/changes requests of the Funambol client on
    /// http://127.0.0.1:port/ until disposed.
    /// </summary>
    public class FunambolServer : IDisposable
    {
        private static readonly string[] Types = { "file", "picture", "video" };

        private readonly TcpListener _listener;
        private readonly int _port;
        private readonly IDictionary<string, string> _users;
        private readonly long _quota;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _sessions = new Dictionary<string, string>();
        private readonly Dictionary<long, Item> _items = new Dictionary<long, Item>();
        // One entry per change; an entry's sequence number is its index + 1, and the count is the
        // responsetime token.
        private readonly List<Change> _changes = new List<Change>();
        private long _lastId;

        /// <summary>
        /// A server for the given users (name to password), each with quota bytes of storage.
        /// </summary>
        public FunambolServer(int port, IDictionary<string, string> users, long quota)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _port = port;
            _users = users;
            _quota = quota;
        }

        /// <summary>
        /// Starts listening and serving requests in the background.
        /// </summary>
        public FunambolServer Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        // A plain HTTP/1.1 exchange, one request per connection. HttpListener is not used because
        // Mono's refuses a POST without Content-Length (411), which is what Mono's client sends for
        // an empty POST such as action=reset.
        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    string[] requestLine = ReadLine(stream).Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
                    {
                        int colon = line.IndexOf(':');
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    string value;
                    if (headers.TryGetValue("Expect", out value) && value == "100-continue")
                    {
                        Send(stream, "HTTP/1.1 100 Continue\r\n\r\n", new byte[0]);
                    }
                    // No Content-Length means no body.
                    var body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
                    // The body is read only by Content-Length, so a chunked request body, which an
                    // HTTP/1.1 server has to accept, comes out empty here and its bytes are left
                    // unread.
                    for (int read = 0, n; read < body.Length; read += n)
                    {
                        n = stream.Read(body, read, body.Length - read);
                        if (n == 0)
                        {
                            throw new EndOfStreamException();
                        }
                    }
                    Reply reply;
                    try
                    {
                        lock (_lock)
                        {
                            reply = Handle(requestLine[1], headers, body);
                        }
                    }
                    catch (Exception)
                    {
                        reply = new Reply { Status = 500 };
                    }
                    // The reason phrase is the HttpStatusCode enum name, so a 404 goes out as "404
                    // NotFound" and a 500 as "500 InternalServerError", not as the standard
                    // phrases "Not Found" and "Internal Server Error".
                    Send(stream, "HTTP/1.1 " + reply.Status + " " + (HttpStatusCode) reply.Status + "\r\n"
                                 + "Content-Type: " + reply.ContentType + "\r\n"
                                 + "Content-Length: " + reply.Body.Length + "\r\n"
                                 + (reply.SetCookie == null ? string.Empty : "Set-Cookie: " + reply.SetCookie + "\r\n")
                                 + "Connection: close\r\n\r\n", reply.Body);
                }
            }
            catch (Exception)
            {
                // A broken request or a client that went away: nothing to answer.
            }
        }

        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int c = stream.ReadByte(); c != '\n'; c = stream.ReadByte())
            {
                if (c < 0)
                {
                    throw new EndOfStreamException();
                }
                line.Append((char) c);
            }
            return line.ToString().TrimEnd('\r');
        }

        private static void Send(Stream stream, string head, byte[] body)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
        }

        private Reply Handle(string target, Dictionary<string, string> headers, byte[] body)
        {
            int q = target.IndexOf('?');
            // The client's base URL ends in a slash, so its paths begin with //sapi/.
            string path = (q < 0 ? target : target.Substring(0, q)).TrimStart('/');
            var query = ParseQuery(q < 0 ? string.Empty : target.Substring(q + 1));
            string action;
            query.TryGetValue("action", out action);

            if (path.StartsWith("download/"))
            {
                return Download(path);
            }
            if (path == "sapi/login" && action == "login")
            {
                return Login(ParseQuery(Encoding.UTF8.GetString(body)));
            }
            string session = SessionCookie(headers);
            string user;
            if (session == null || !_sessions.TryGetValue(session, out user))
            {
                return new Reply { Status = 401 };
            }
            JObject answer = Route(user, session, path, action, query, body, headers);
            return answer == null ? new Reply { Status = 404 } : Json(answer);
        }

        private static string SessionCookie(Dictionary<string, string> headers)
        {
            string cookies;
            if (headers.TryGetValue("Cookie", out cookies))
            {
                foreach (var cookie in cookies.Split(';').Select(c => c.Trim()))
                {
                    if (cookie.StartsWith("JSESSIONID="))
                    {
                        return cookie.Substring("JSESSIONID=".Length);
                    }
                }
            }
            return null;
        }

        private JObject Route(string user, string session, string path, string action,
                              Dictionary<string, string> query, byte[] body, Dictionary<string, string> headers)
        {
            string[] parts = path.Split('/');
            string type = parts.Length == 3 && parts[0] == "sapi" && Types.Contains(parts[2]) ? parts[2] : null;

            if (path == "sapi/login" && action == "logout")
            {
                _sessions.Remove(session);
                return new JObject(new JProperty("success", "Logged out"));
            }
            if (path == "sapi/media" && action == "get-storage-space")
            {
                return new JObject(new JProperty("data", new JObject(
                    new JProperty("quota", _quota),
                    new JProperty("free", _quota - UsedSpace(user)))));
            }
            if (path == "sapi/profile/changes" && action == "get")
            {
                return Changes(user, int.Parse(query["from"]));
            }
            if (type != null && parts[1] == "media")
            {
                switch (action)
                {
                    case "get": return Get(user, type, query);
                    case "delete": return Delete(user, type, JObject.Parse(Encoding.UTF8.GetString(body)));
                    case "reset":
                        foreach (var item in _items.Values.Where(i => i.User == user && i.Type == type).ToList())
                        {
                            Remove(item);
                        }
                        return new JObject(new JProperty("success", "Reset"));
                }
            }
            if (type != null && parts[1] == "upload")
            {
                switch (action)
                {
                    case "save-metadata": return SaveMetadata(user, type, JObject.Parse(Encoding.UTF8.GetString(body)));
                    case "save": return Save(user, type, long.Parse(headers["x-funambol-id"]), body);
                }
            }
            return null;
        }

        private Reply Login(Dictionary<string, string> form)
        {
            string name, password, expected;
            form.TryGetValue("login", out name);
            form.TryGetValue("password", out password);
            if (name == null || !_users.TryGetValue(name, out expected) || expected != password)
            {
                return new Reply { Status = 401 };
            }
            string token = Guid.NewGuid().ToString("N");
            _sessions[token] = name;
            var reply = Json(new JObject(new JProperty("data", new JObject(new JProperty("jsessionid", token)))));
            reply.SetCookie = "JSESSIONID=" + token + "; Path=/";
            return reply;
        }

        private JObject Get(string user, string type, Dictionary<string, string> query)
        {
            IEnumerable<Item> items = _items.Values.Where(i => i.User == user && i.Type == type).OrderBy(i => i.Id);
            string value;
            if (query.TryGetValue("id", out value))
            {
                var ids = JObject.Parse(value)["ids"].Select(i => (long) i).ToList();
                items = items.Where(i => ids.Contains(i.Id));
            }
            if (query.TryGetValue("from", out value))
            {
                long from = long.Parse(value);
                items = items.Where(i => i.Date >= from);
            }
            if (query.TryGetValue("offset", out value))
            {
                items = items.Skip(int.Parse(value));
            }
            if (query.TryGetValue("limit", out value))
            {
                items = items.Take(int.Parse(value));
            }
            return new JObject(
                new JProperty("data", new JObject(
                    new JProperty(type + "s", new JArray(items.Select(ToJson))),
                    new JProperty("mediaserverurl", "http://127.0.0.1:" + _port))),
                new JProperty("responsetime", Now()));
        }

        private static JObject ToJson(Item item)
        {
            return new JObject(
                new JProperty("id", item.Id),
                new JProperty("name", item.Name),
                new JProperty("contenttype", item.ContentType),
                new JProperty("date", item.Date),
                new JProperty("creationdate", item.CreationDate),
                new JProperty("modificationdate", item.ModificationDate),
                new JProperty("size", item.Size),
                new JProperty("url", "/download/" + item.Token + "/" + item.Id),
                new JProperty("mediatype", item.Type));
        }

        private JObject Delete(string user, string type, JObject body)
        {
            foreach (var id in body["data"][type + "s"].Select(i => (long) i))
            {
                Item item;
                if (_items.TryGetValue(id, out item) && item.User == user && item.Type == type)
                {
                    Remove(item);
                }
            }
            return new JObject(new JProperty("success", "Deleted"));
        }

        private JObject SaveMetadata(string user, string type, JObject body)
        {
            var data = (JObject) body["data"];
            // An id marks an update; without one a new item is created.
            bool create = data["id"] == null;
            Item item = null;
            if (!create && (!_items.TryGetValue((long) data["id"], out item) || item.User != user || item.Type != type))
            {
                return Error("MED-1005", "Unknown id " + data["id"]);
            }
            long size = data["size"] != null ? (long) data["size"] : create ? 0 : item.Size;
            if (UsedSpace(user) - (create ? 0 : item.Size) + size > _quota)
            {
                return Error("MED-1007", "Storage quota exceeded");
            }
            long now = Now();
            if (create)
            {
                item = new Item
                {
                    Id = ++_lastId, User = user, Type = type, Token = Guid.NewGuid().ToString("N"),
                    CreationDate = now, ModificationDate = now, Content = new byte[0],
                };
                _items.Add(item.Id, item);
            }
            item.Name = (string) data["name"] ?? item.Name;
            item.ContentType = (string) data["contenttype"] ?? item.ContentType;
            item.CreationDate = data["creationdate"] != null ? ParseDate(data["creationdate"]) : item.CreationDate;
            item.ModificationDate = data["modificationdate"] != null ? ParseDate(data["modificationdate"]) : item.ModificationDate;
            item.Size = size;
            item.Date = now;
            _changes.Add(new Change { User = user, Type = type, Kind = create ? "N" : "U", Id = item.Id });
            return new JObject(new JProperty("success", "Metadata saved"), new JProperty("id", item.Id.ToString()));
        }

        private JObject Save(string user, string type, long id, byte[] content)
        {
            Item item;
            if (!_items.TryGetValue(id, out item) || item.User != user || item.Type != type)
            {
                return Error("MED-1005", "Unknown id " + id);
            }
            if (UsedSpace(user) - item.Size + content.Length > _quota)
            {
                return Error("MED-1007", "Storage quota exceeded");
            }
            item.Content = content;
            item.Size = content.Length;
            item.Date = Now();
            return new JObject(new JProperty("success", "uploaded"), new JProperty("id", id.ToString()));
        }

        private JObject Changes(string user, int from)
        {
            var data = new JObject();
            foreach (var change in _changes.Skip(from).Where(c => c.User == user))
            {
                var byType = (JObject) data[change.Type];
                if (byType == null)
                {
                    data.Add(change.Type, byType = new JObject());
                }
                var ids = (JArray) byType[change.Kind];
                if (ids == null)
                {
                    byType.Add(change.Kind, ids = new JArray());
                }
                if (!ids.Any(i => (long) i == change.Id))
                {
                    ids.Add(change.Id);
                }
            }
            return new JObject(new JProperty("data", data), new JProperty("responsetime", _changes.Count));
        }

        private Reply Download(string path)
        {
            // download/<token>/<id>: the token in the URL authorises the read, no session needed.
            string[] parts = path.Split('/');
            Item item;
            long id;
            if (parts.Length != 3 || !long.TryParse(parts[2], out id) || !_items.TryGetValue(id, out item) || item.Token != parts[1])
            {
                return new Reply { Status = 404 };
            }
            return new Reply { ContentType = "application/octet-stream", Body = item.Content };
        }

        private void Remove(Item item)
        {
            _items.Remove(item.Id);
            _changes.Add(new Change { User = item.User, Type = item.Type, Kind = "D", Id = item.Id });
        }

        private long UsedSpace(string user)
        {
            return _items.Values.Where(i => i.User == user).Sum(i => i.Size);
        }

        private static Reply Json(JObject answer)
        {
            return new Reply { ContentType = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)) };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject(new JProperty("error", new JObject(
                new JProperty("code", code), new JProperty("message", message))));
        }

        private static long Now()
        {
            return (long) (DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        private static long ParseDate(JToken date)
        {
            // The client sends dates as yyyyMMddTHHmmssZ in UTC.
            var utc = DateTime.ParseExact((string) date, "yyyyMMdd'T'HHmmssK", CultureInfo.InvariantCulture,
                                          DateTimeStyles.AdjustToUniversal);
            return (long) (utc - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        private static Dictionary<string, string> ParseQuery(string text)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                // Uri.UnescapeDataString leaves '+' as a plus sign, unlike
                // application/x-www-form-urlencoded decoding, where '+' stands for a space, so a
                // login form value or a query value sent with '+' for spaces keeps the pluses
                // here.
                result[eq < 0 ? pair : pair.Substring(0, eq)] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return result;
        }

        private class Item
        {
            public long Id { get; set; }
            public string User { get; set; }
            public string Type { get; set; }
            public string Token { get; set; }
            public string Name { get; set; }
            public string ContentType { get; set; }
            public long Date { get; set; }
            public long CreationDate { get; set; }
            public long ModificationDate { get; set; }
            public long Size { get; set; }
            public byte[] Content { get; set; }
        }

        private class Reply
        {
            public int Status { get; set; } = 200;
            public string ContentType { get; set; } = "text/plain";
            public string SetCookie { get; set; }
            public byte[] Body { get; set; } = new byte[0];
        }

        private class Change
        {
            public string User { get; set; }
            public string Type { get; set; }
            public string Kind { get; set; }
            public long Id { get; set; }
        }
    }
}

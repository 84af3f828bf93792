// Stand-in for an ownCloud 4.5.x or 5.0.x server (see Program.cs): the HTTP exchanges and the
// in-memory state behind them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// An in-memory ownCloud server on http://127.0.0.1:port/. Application errors come back as
    /// ownCloud's do: HTTP 200 with "status":"error", the token-expired text for a missing session or
    /// request token, 404 for a missing file or folder.
    /// </summary>
    public class OwnCloudServer : IDisposable
    {
        /// <summary>
        /// Users left on the default quota get a fixed 10 GB limit here. In ownCloud the default
        /// quota is unlimited, bounded only by free space, unless an administrator sets one.
        /// </summary>
        private const long DefaultQuota = 10L * 1024 * 1024 * 1024;
        private const string TokenExpired = "Token expired. Please reload page.";
        private static readonly string[] Units = { "B", "KB", "MB", "GB" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly string _version;
        private readonly bool _v4;
        private readonly Dictionary<string, User> _users = new Dictionary<string, User>();
        private readonly SortedDictionary<string, SortedSet<string>> _groups = new SortedDictionary<string, SortedSet<string>>(StringComparer.Ordinal);
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<long, Node> _nodes = new Dictionary<long, Node>();
        private readonly List<Share> _shares = new List<Share>();
        private long _lastId;

        /// <summary>
        /// Answers as the given version (4.5.x or 5.0.x). Each user is "name:password", or
        /// "name:password:admin" for a member of the admin group.
        /// </summary>
        public OwnCloudServer(int port, string version, IEnumerable<string> users)
        {
            _version = version;
            _v4 = version.StartsWith("4.");
            _groups["admin"] = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var user in users)
            {
                var parts = user.Split(':');
                AddUser(parts[0], parts[1]);
                if (parts.Length > 2 && parts[2] == "admin")
                {
                    _groups["admin"].Add(parts[0]);
                }
            }
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        /// <summary>
        /// Starts listening; requests are served on pool threads, one at a time.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            Reply reply;
            try
            {
                var request = context.Request;
                var r = new Req { Method = request.HttpMethod, TokenHeader = request.Headers["requesttoken"] };
                int query = request.RawUrl.IndexOf('?');
                r.Path = query < 0 ? request.RawUrl : request.RawUrl.Substring(0, query);
                r.Query = ParseForm(query < 0 ? "" : request.RawUrl.Substring(query + 1));
                using (var body = new MemoryStream())
                {
                    request.InputStream.CopyTo(body);
                    var boundary = Regex.Match(request.ContentType ?? "", "multipart/form-data; *boundary=\"?([^\";]+)");
                    if (boundary.Success)
                    {
                        ParseMultipart(r, body.ToArray(), boundary.Groups[1].Value);
                    }
                    else
                    {
                        r.Form = ParseForm(Encoding.UTF8.GetString(body.ToArray()));
                    }
                }
                var cookie = request.Cookies["oc_session"];
                lock (_lock)
                {
                    if (cookie != null && _sessions.ContainsKey(cookie.Value))
                    {
                        r.SessionId = cookie.Value;
                        r.Session = _sessions[cookie.Value];
                    }
                    reply = Dispatch(r);
                }
            }
            catch (Exception e)
            {
                reply = new Reply { Status = 500, Body = Encoding.UTF8.GetBytes(e.Message) };
            }

            try
            {
                var response = context.Response;
                response.StatusCode = reply.Status;
                response.ContentType = reply.Type;
                if (reply.Location != null)
                {
                    response.RedirectLocation = reply.Location;
                }
                if (reply.Cookie != null)
                {
                    response.AddHeader("Set-Cookie", reply.Cookie);
                }
                response.ContentLength64 = reply.Body.Length;
                response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        /// <summary>
        /// Both versions' URLs are brought to one route: 5.0.x puts "/index.php" in front of every
        /// path, 4.5.x reaches the files app's ajax calls through "/?app=files&amp;getfile=ajax/x.php".
        /// </summary>
        private Reply Dispatch(Req r)
        {
            string route = r.Path;
            if (route == "/index.php")
            {
                route = "/";
            }
            else if (!_v4 && route.StartsWith("/index.php/"))
            {
                route = route.Substring("/index.php".Length);
            }
            if (_v4 && route == "/" && r.Q("getfile") != null)
            {
                route = "/apps/files/" + r.Q("getfile");
            }
            User u = r.Session == null ? null : r.Session.User;

            switch (r.Method + " " + route)
            {
                case "GET /status.php":
                    return Json(new { installed = "true", version = _version, versionstring = _version, edition = "" });
                case "POST /":
                    return Login(r);
                case "POST /core/lostpassword/index.php":
                case "POST /lostpassword/":
                    return ResetMail(r);
                case "GET /":
                case "GET /apps/files":
                    if (r.Q("logout") != null && u != null)
                    {
                        _sessions.Remove(r.SessionId);
                        u = null;
                    }
                    return u == null ? LoginPage(false) : FilesPage(r, u);
                case "GET /apps/files/ajax/download.php":
                    return u == null ? new Reply { Status = 403 } : Download(r, u);
                case "GET /settings/personal.php":
                case "GET /settings/personal":
                    return u == null ? LoginPage(false) : PersonalPage(u);
                case "GET /settings/users":
                    return u == null ? LoginPage(false) : UsersPage(u);
                // Both calls answer success at once and touch nothing. ownCloud's files app
                // rescans or upgrades the file cache behind these scripts.
                case "GET /apps/files/ajax/scan.php":
                case "GET /apps/files/ajax/upgrade.php":
                    return Ajax(r, () => Json(new { status = "success" }));
                case "POST /apps/files/ajax/upload.php":
                    return Ajax(r, () => Upload(r, u));
                case "POST /apps/files/ajax/newfolder.php":
                    return Ajax(r, () => NewFolder(r, u));
                case "POST /apps/files/ajax/delete.php":
                    return Ajax(r, () => Delete(r, u));
                case "POST /settings/ajax/changepassword.php":
                    return Ajax(r, () => ChangePassword(r, u));
                case "POST /settings/ajax/lostpassword.php":
                    return Ajax(r, () => SetEmail(r, u));
                case "GET /core/ajax/share.php":
                    return Ajax(r, () => ShareFetch(r, u));
                case "POST /core/ajax/share.php":
                    return Ajax(r, () => ShareAction(r, u));
                case "POST /settings/ajax/createuser.php":
                    return Admin(r, u, () => CreateUser(r));
                case "POST /settings/ajax/removeuser.php":
                    return Admin(r, u, () => RemoveUser(r, u));
                case "POST /settings/ajax/setquota.php":
                    return Admin(r, u, () => SetQuota(r));
                case "POST /settings/ajax/togglegroups.php":
                    return Admin(r, u, () => ToggleGroup(r, u));
                default:
                    return new Reply { Status = 404 };
            }
        }

        private Reply Ajax(Req r, Func<Reply> handler)
        {
            bool valid = r.Session != null && r.Session.Token == (r.TokenHeader ?? r.Field("requesttoken") ?? r.Q("requesttoken"));
            return valid ? handler() : Error(TokenExpired);
        }

        private Reply Admin(Req r, User u, Func<Reply> handler)
        {
            return Ajax(r, () => IsAdmin(u) ? handler() : Error("Authentication error"));
        }

        #region Login and pages

        private Reply Login(Req r)
        {
            User u;
            if (!_users.TryGetValue(r.Field("user") ?? "", out u) || u.Password != r.Field("password"))
            {
                return LoginPage(true);
            }
            string id = Guid.NewGuid().ToString("N");
            _sessions[id] = new Session { User = u, Token = Guid.NewGuid().ToString("N") };
            return new Reply { Status = 302, Location = _v4 ? "/" : "/index.php/apps/files", Cookie = "oc_session=" + id + "; path=/" };
        }

        private Reply LoginPage(bool failed)
        {
            return Html("<!DOCTYPE html>\n<html>\n<head><title>ownCloud</title></head>\n<body>\n<form method=\"post\">\n"
                + "<input type=\"text\" name=\"user\" id=\"user\" value=\"\" />\n<input type=\"password\" name=\"password\" id=\"password\" value=\"\" />\n"
                + (failed ? "<a href=\"" + (_v4 ? "/core/lostpassword/" : "/index.php/lostpassword/") + "\"><p class=\"warning\">Lost your password?</p></a>\n" : "")
                + "<input type=\"submit\" id=\"submit\" value=\"Log in\" />\n</form>\n</body>\n</html>\n");
        }

        /// <summary>
        /// The folder page: the request token (4.5.x in a script line, 5.0.x on the head tag), a
        /// breadcrumb link per path element and one row per entry, each opening tag on one line.
        /// </summary>
        private Reply FilesPage(Req r, User u)
        {
            string dir = r.Q("dir") ?? "/";
            Node folder = Resolve(u, dir);
            if (folder == null || !folder.IsDir)
            {
                return new Reply { Status = 404 };
            }

            var page = new StringBuilder("<!DOCTYPE html>\n<html>\n");
            page.Append(_v4
                ? "<head>\n<script type=\"text/javascript\">var oc_requesttoken = '" + r.Session.Token + "';</script>\n"
                : "<head data-user=\"" + u.Name + "\" data-requesttoken=\"" + r.Session.Token + "\">\n");
            page.Append("<title>ownCloud</title>\n</head>\n<body>\n");
            string crumb = "";
            foreach (var part in dir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                crumb += "/" + part;
                page.Append(_v4
                    ? "<div class=\"crumb\"><a href=\"/?app=files&dir=" + Uri.EscapeDataString(crumb)
                    : "<div class=\"crumb svg\" data-dir=\"" + crumb + "\"><a href=\"/index.php/apps/files?dir=" + Uri.EscapeDataString(crumb).Replace("%2F", "/"));
                page.Append("\">" + part + "</a></div>\n");
            }
            page.Append("<table id=\"filestable\"><tbody id=\"fileList\">\n");
            foreach (var n in ChildrenOf(u, folder))
            {
                page.AppendFormat("<tr data-id=\"{0}\" data-file=\"{1}\" data-type=\"{2}\" data-mime=\"{3}\" data-size=\"{4}\">\n"
                    + "<td class=\"date\"><span class=\"modified\" title=\"{5}\">{5}</span></td>\n</tr>\n",
                    n.Id, Uri.EscapeDataString(n.Name), n.IsDir ? "dir" : "file", SecurityElement.Escape(n.Mime), Size(n),
                    n.MTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            }
            page.Append("</tbody></table>\n</body>\n</html>\n");
            return Html(page.ToString());
        }

        /// <summary>
        /// The quota sentence (all figures in bytes; 4.5.x ends it with an opening strong tag, as
        /// ownCloud 4.5 did) and the e-mail field.
        /// </summary>
        private Reply PersonalPage(User u)
        {
            return Html("<!DOCTYPE html>\n<html>\n<head><title>ownCloud</title></head>\n<body>\n"
                + "<p id=\"quotatext\">You have used <strong>" + Size(u.Root) + " B</strong> of the available <strong>" + Quota(u) + " B" + (_v4 ? "<strong>" : "</strong>") + "</p>\n"
                + "<input type=\"text\" name=\"email\" id=\"email\" value=\"" + u.Email + "\" placeholder=\"Your email address\" /><span class=\"msg\"></span>\n"
                + "</body>\n</html>\n");
        }

        /// <summary>
        /// The administrator's user list; ownCloud sends anybody else to the files page.
        /// </summary>
        private Reply UsersPage(User u)
        {
            if (!IsAdmin(u))
            {
                return new Reply { Status = 302, Location = _v4 ? "/" : "/index.php/apps/files" };
            }

            var page = new StringBuilder("<!DOCTYPE html>\n<html>\n<head><title>ownCloud</title></head>\n<body>\n");
            page.Append("<table class=\"hascontrols\" data-groups=\"" + SecurityElement.Escape(string.Join(", ", _groups.Keys)) + "\">\n");
            foreach (var user in _users.Values.OrderBy(x => x.Name, StringComparer.Ordinal))
            {
                var groups = _groups.Where(g => g.Value.Contains(user.Name)).Select(g => g.Key).ToList();
                page.Append("<tr data-uid=\"" + user.Name + "\">\n<td class=\"groups\"><select class=\"groupsselect\" data-username=\"" + user.Name
                    + "\" data-user-groups=\"" + SecurityElement.Escape(string.Join(", ", groups)) + "\" multiple=\"multiple\">");
                foreach (var group in _groups.Keys)
                {
                    page.Append("<option value=\"" + SecurityElement.Escape(group) + "\"" + (groups.Contains(group) ? " selected=\"selected\"" : "") + ">" + SecurityElement.Escape(group) + "</option>");
                }
                page.Append("</select></td>\n<td class=\"quota\"><select class=\"quota-user\"><option value=\"default\"" + (user.Quota < 0 ? " selected=\"selected\"" : "") + ">Default</option>");
                if (user.Quota >= 0)
                {
                    page.Append("<option value=\"" + QuotaText(user.Quota) + "\" selected=\"selected\">" + QuotaText(user.Quota) + "</option>");
                }
                page.Append("<option value=\"other\" data-new>Other</option></select></td>\n</tr>\n");
            }
            page.Append("</table>\n</body>\n</html>\n");
            return Html(page.ToString());
        }

        #endregion

        #region Files

        private Reply Download(Req r, User u)
        {
            // Only one file comes back here: a folder or a list of names gives 404. ownCloud's
            // download.php sends a folder or several files together as a zip archive.
            Node n = Resolve(u, r.Q("dir") + "/" + r.Q("files"));
            return n == null || n.IsDir ? new Reply { Status = 404 } : new Reply { Type = n.Mime, Body = n.Data };
        }

        /// <summary>
        /// Stores the multipart file as dir/filename, in the owner's tree and against the owner's
        /// quota when dir lies in a folder shared with the caller.
        /// </summary>
        private Reply Upload(Req r, User u)
        {
            Node dir = Resolve(u, r.Field("dir") ?? "/");
            Node old = null;
            if (r.FileName == null || dir == null || !dir.IsDir || dir == u.Shared || !Allowed(u, dir, 4)
                || dir.Children.TryGetValue(r.FileName, out old) && old.IsDir)
            {
                return Error("Upload failed");
            }
            if (Size(dir.Owner.Root) - (old == null ? 0 : old.Data.Length) + r.FileData.Length > Quota(dir.Owner))
            {
                return Error("Not enough space available");
            }

            Node n = old ?? Add(dir, r.FileName, false);
            n.Data = r.FileData;
            // The stored type is whatever Content-Type the client gave its file part, or
            // application/octet-stream if it gave none. ownCloud works out a file's MIME type on
            // the server.
            n.Mime = r.FileType;
            n.MTime = DateTime.UtcNow;
            object id = _v4 ? (object)n.Id.ToString() : n.Id;
            return Json(new[] { new { status = "success", mime = n.Mime, size = n.Data.Length, id, name = n.Name, originalname = n.Name } });
        }

        private Reply NewFolder(Req r, User u)
        {
            Node dir = Resolve(u, r.Field("dir") ?? "/");
            string name = r.Field("foldername") ?? "";
            if (dir == null || !dir.IsDir || dir == u.Shared || !Allowed(u, dir, 4) || name.Trim() == "" || name.Contains("/"))
            {
                return Error("Could not create folder");
            }
            if (dir.Children.ContainsKey(name))
            {
                return Error("The name " + name + " is already used in the folder " + r.Field("dir") + ". Please choose a different name.");
            }

            Node n = Add(dir, name, true);
            return Json(new { data = new { id = _v4 ? (object)n.Id.ToString() : n.Id }, status = "success" });
        }

        /// <summary>
        /// Deletes the named entries of dir, folders with all they hold. An entry of the Shared
        /// folder is only taken out of the caller's view.
        /// </summary>
        private Reply Delete(Req r, User u)
        {
            string dirPath = r.Field("dir") ?? "/";
            Node dir = Resolve(u, dirPath);
            string files = r.Field("files") ?? "";
            var names = files.StartsWith("[") ? JArray.Parse(files).Select(t => (string)t).ToList() : new List<string> { files };
            var failed = new List<string>();
            foreach (var name in names)
            {
                Node n = dir == null ? null : ChildrenOf(u, dir).FirstOrDefault(c => c.Name == name);
                if (n != null && dir == u.Shared)
                {
                    foreach (var share in _shares.Where(s => s.Item == n && IsRecipient(u, s)))
                    {
                        share.HiddenFrom.Add(u.Name);
                    }
                }
                else if (n != null && n != u.Shared && Allowed(u, n, 8))
                {
                    // Entries are dropped from memory at once and cannot be restored. In ownCloud
                    // 5 with the trash bin app enabled, deleted files are kept for restoring.
                    n.Parent.Children.Remove(n.Name);
                    Forget(n);
                    _shares.RemoveAll(s => !_nodes.ContainsKey(s.Item.Id));
                }
                else
                {
                    failed.Add(name);
                }
            }
            return failed.Count == 0
                ? Json(new { data = new { dir = dirPath, files = names }, status = "success" })
                : Json(new { data = new { message = "Could not delete:\n" + string.Join("\n", failed), files = (object)null }, status = "error" });
        }

        #endregion

        #region Personal settings

        /// <summary>
        /// The personal change needs the old password; an administrator's reset names the user
        /// instead.
        /// </summary>
        private Reply ChangePassword(Req r, User u)
        {
            User target = null;
            string name = r.Field("username");
            if (name != null && IsAdmin(u))
            {
                _users.TryGetValue(name, out target);
            }
            else if ((name ?? u.Name) == u.Name && r.Field("oldpassword") == u.Password)
            {
                target = u;
            }
            if (target == null)
            {
                return Error("Authentication error");
            }
            if (string.IsNullOrEmpty(r.Field("password")))
            {
                return Error("Unable to change password");
            }
            target.Password = r.Field("password");
            return Json(new { status = "success" });
        }

        private Reply SetEmail(Req r, User u)
        {
            string email = (r.Field("email") ?? "").Trim();
            if (email == "")
            {
                return Error("Invalid email");
            }
            u.Email = email;
            return Json(new { data = new { message = "Email saved" }, status = "success" });
        }

        /// <summary>
        /// A reset mail can go only to a known user with an e-mail address; no mail leaves this
        /// stand-in.
        /// </summary>
        private Reply ResetMail(Req r)
        {
            User u;
            if (!_users.TryGetValue(r.Field("user") ?? "", out u) || u.Email == "")
            {
                return Html("<p class=\"error\">Couldn't send reset email. Please contact your administrator.</p>\n");
            }
            return Html(_v4 ? "<p>Password reset requested. You will receive a link to reset your password via Email.</p>\n" : "<p>Reset email send.</p>\n");
        }

        #endregion

        #region Sharing

        /// <summary>
        /// getShareWith lists users (not the caller) and groups by name prefix; getItem gives the
        /// share through which the caller received the item (false for its owner) and the owner's
        /// shares, keyed by id for a file and as an array for a folder.
        /// </summary>
        private Reply ShareFetch(Req r, User u)
        {
            if (r.Q("fetch") == "getShareWith")
            {
                string prefix = r.Q("search") ?? "";
                var users = _users.Keys.Where(name => name != u.Name && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(name => name, StringComparer.Ordinal)
                    .Select(name => new { label = name, value = new { shareType = 0, shareWith = name } });
                var groups = _groups.Keys.Where(g => g.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .Select(g => new { label = g + " (group)", value = new { shareType = 1, shareWith = g } });
                return Json(new { data = users.Concat(groups), status = "success" });
            }

            Node n = FindItem(r.Q("itemSource"));
            Share received = n == null || n.Owner == u ? null : ReceivedShare(u, n);
            var shares = _shares.Where(s => s.Item == n && n.Owner == u)
                .Select(s => new { id = s.Id, share_type = s.Type, share_with = s.With, permissions = s.Permissions, uid_owner = u.Name }).ToList();
            object reshare = received == null
                ? (object)false
                : new { id = received.Id, share_type = received.Type, uid_owner = received.Item.Owner.Name, permissions = received.Permissions };
            return Json(new { data = new { reshare, shares = r.Q("itemType") == "folder" ? (object)shares : shares.ToDictionary(s => s.id.ToString()) }, status = "success" });
        }

        /// <summary>
        /// share, unshare and setPermissions on an item of the caller's own tree.
        /// </summary>
        private Reply ShareAction(Req r, User u)
        {
            Node n = FindItem(r.Field("itemSource"));
            int type;
            int.TryParse(r.Field("shareType"), out type);
            string with = type == 3 ? null : r.Field("shareWith");
            string action = r.Field("action");
            // Only the item's owner may share, unshare or change permissions here. ownCloud also
            // lets a recipient reshare an item when the share they received grants the share
            // permission, which is why getItem reports a reshare.
            if (n == null || n.Owner != u)
            {
                return Error("Could not find item " + r.Field("itemSource"));
            }

            var share = _shares.FirstOrDefault(s => s.Item == n && s.Type == type && s.With == with);
            if (action == "share")
            {
                if (share != null)
                {
                    return Error("Sharing " + n.Name + " failed, because this item is already shared with " + with);
                }
                bool valid = type == 0 ? with != u.Name && _users.ContainsKey(with ?? "") : type == 1 ? _groups.ContainsKey(with ?? "") : type == 3;
                if (!valid)
                {
                    return Error("Sharing " + n.Name + " failed, because " + with + " is not a user or group it can be shared with");
                }
                // A link share (type 3) is recorded with no token and no password, and the reply
                // carries no token. ownCloud creates a token for the public link and returns it
                // when a link share is made.
                share = new Share { Id = ++_lastId, Item = n, Type = type, With = with };
                _shares.Add(share);
            }
            else if (share == null || action != "unshare" && action != "setPermissions")
            {
                return Error("Could not " + action + " " + n.Name + " with " + with);
            }

            if (action == "unshare")
            {
                _shares.Remove(share);
            }
            else
            {
                share.Permissions = int.Parse(r.Field("permissions") ?? "1");
            }
            return Json(new { status = "success" });
        }

        #endregion

        #region Administration

        private Reply CreateUser(Req r)
        {
            string name = r.Field("username") ?? "";
            if (!Regex.IsMatch(name, "^[a-zA-Z0-9_.@-]+$"))
            {
                return Error("Only the following characters are allowed in a username: \"a-z\", \"A-Z\", \"0-9\", and \"_.@-\"");
            }
            if (string.IsNullOrEmpty(r.Field("password")))
            {
                return Error("A valid password must be provided");
            }
            if (_users.ContainsKey(name))
            {
                return Error("The username is already being used");
            }

            AddUser(name, r.Field("password"));
            var groups = r.Form.Where(f => f.Key.StartsWith("groups[")).Select(f => f.Value).ToList();
            foreach (var group in groups)
            {
                Group(group).Add(name);
            }
            return Json(new { data = new { username = name, groups = string.Join(", ", groups) }, status = "success" });
        }

        /// <summary>
        /// Removes the user with their files, the shares on them and the shares with the user, and
        /// ends the user's sessions.
        /// </summary>
        private Reply RemoveUser(Req r, User u)
        {
            User target;
            if (!_users.TryGetValue(r.Field("username") ?? "", out target) || target == u)
            {
                return Error("Unable to delete user");
            }

            _users.Remove(target.Name);
            foreach (var members in _groups.Values)
            {
                members.Remove(target.Name);
            }
            foreach (var id in _sessions.Where(s => s.Value.User == target).Select(s => s.Key).ToList())
            {
                _sessions.Remove(id);
            }
            Forget(target.Root);
            _shares.RemoveAll(s => !_nodes.ContainsKey(s.Item.Id) || s.Type == 0 && s.With == target.Name);
            return Json(new { data = new { username = target.Name }, status = "success" });
        }

        /// <summary>
        /// Takes "default" or a whole number of B, KB, MB or GB ("5 GB", or "5+GB" as the client
        /// sends it).
        /// </summary>
        private Reply SetQuota(Req r)
        {
            User target;
            string quota = r.Field("quota") ?? "";
            var match = Regex.Match(quota, @"^\s*(\d+)\s*\+?\s*(B|KB|MB|GB)\s*$", RegexOptions.IgnoreCase);
            if (!_users.TryGetValue(r.Field("username") ?? "", out target) || !match.Success && !quota.Equals("default", StringComparison.OrdinalIgnoreCase))
            {
                return Error("Unable to set quota " + quota);
            }

            target.Quota = match.Success ? long.Parse(match.Groups[1].Value) << (10 * Array.IndexOf(Units, match.Groups[2].Value.ToUpper())) : -1;
            return Json(new { data = new { username = target.Name, quota = target.Quota < 0 ? "default" : QuotaText(target.Quota) }, status = "success" });
        }

        /// <summary>
        /// Creates the group if it is missing, then adds the user to it or removes them from it; a
        /// group left empty is deleted, except admin.
        /// </summary>
        private Reply ToggleGroup(Req r, User u)
        {
            User target;
            string group = r.Field("group") ?? "";
            if (!_users.TryGetValue(r.Field("username") ?? "", out target) || group == "")
            {
                return Error("Unable to add user to group " + group);
            }

            var members = Group(group);
            string action = members.Contains(target.Name) ? "remove" : "add";
            if (action == "add")
            {
                members.Add(target.Name);
            }
            else if (target == u && group == "admin")
            {
                return Error("Admins can't remove themself from the admin group");
            }
            else
            {
                members.Remove(target.Name);
                if (members.Count == 0 && group != "admin")
                {
                    _groups.Remove(group);
                }
            }
            return Json(new { data = new { username = target.Name, action, groupname = group }, status = "success" });
        }

        #endregion

        #region State

        private void AddUser(string name, string password)
        {
            var user = new User { Name = name, Password = password, Email = "", Quota = -1 };
            user.Root = new Node { Id = ++_lastId, Name = "", IsDir = true, Owner = user };
            user.Shared = new Node { Id = ++_lastId, Name = "Shared", IsDir = true, Owner = user, Mime = "httpd/unix-directory", MTime = DateTime.UtcNow };
            _users[name] = user;
        }

        private Node Add(Node parent, string name, bool isDir)
        {
            var n = new Node { Id = ++_lastId, Name = name, IsDir = isDir, Parent = parent, Owner = parent.Owner, Mime = "httpd/unix-directory", MTime = DateTime.UtcNow, Data = new byte[0] };
            parent.Children[name] = n;
            _nodes[n.Id] = n;
            return n;
        }

        private void Forget(Node n)
        {
            _nodes.Remove(n.Id);
            foreach (var child in n.Children.Values)
            {
                Forget(child);
            }
        }

        private Node FindItem(string id)
        {
            long value;
            Node n;
            return long.TryParse(id, out value) && _nodes.TryGetValue(value, out n) ? n : null;
        }

        private SortedSet<string> Group(string name)
        {
            SortedSet<string> members;
            if (!_groups.TryGetValue(name, out members))
            {
                _groups[name] = members = new SortedSet<string>(StringComparer.Ordinal);
            }
            return members;
        }

        private bool IsAdmin(User u)
        {
            return _groups["admin"].Contains(u.Name);
        }

        private static long Quota(User u)
        {
            return u.Quota < 0 ? DefaultQuota : u.Quota;
        }

        private static long Size(Node n)
        {
            return n.IsDir ? n.Children.Values.Sum(c => Size(c)) : n.Data.Length;
        }

        private static string QuotaText(long bytes)
        {
            int unit = 3;
            while (unit > 0 && bytes % (1L << (10 * unit)) != 0)
            {
                unit--;
            }
            return (bytes >> (10 * unit)) + " " + Units[unit];
        }

        /// <summary>
        /// The node at path in the user's view, where "/Shared" holds the items shared with the
        /// user; null if there is none.
        /// </summary>
        private Node Resolve(User u, string path)
        {
            Node n = u.Root;
            foreach (var part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                n = n == null ? null : ChildrenOf(u, n).FirstOrDefault(c => c.Name == part);
            }
            return n;
        }

        /// <summary>
        /// A folder's entries in the user's view; the root lists a Shared folder while anything is
        /// shared with the user.
        /// </summary>
        private List<Node> ChildrenOf(User u, Node n)
        {
            var received = _shares.Where(s => IsRecipient(u, s) && !s.HiddenFrom.Contains(u.Name)).Select(s => s.Item).Distinct().ToList();
            if (n == u.Shared)
            {
                return received;
            }
            var children = n.Children.Values.ToList();
            if (n == u.Root && received.Count > 0)
            {
                children.Add(u.Shared);
            }
            return children;
        }

        private bool IsRecipient(User u, Share s)
        {
            SortedSet<string> members;
            return s.Item.Owner != u
                && (s.Type == 0 && s.With == u.Name || s.Type == 1 && _groups.TryGetValue(s.With, out members) && members.Contains(u.Name));
        }

        /// <summary>
        /// The share of the node, or of a folder above it, through which the user received it.
        /// </summary>
        private Share ReceivedShare(User u, Node n)
        {
            for (; n != null; n = n.Parent)
            {
                var share = _shares.FirstOrDefault(s => s.Item == n && IsRecipient(u, s));
                if (share != null)
                {
                    return share;
                }
            }
            return null;
        }

        /// <summary>
        /// The owner may do anything; a recipient what the permission bits of the share allow
        /// (4 create, 8 delete).
        /// </summary>
        private bool Allowed(User u, Node n, int permission)
        {
            Share share = n.Owner == u ? null : ReceivedShare(u, n);
            return n.Owner == u || share != null && (share.Permissions & permission) != 0;
        }

        #endregion

        #region HTTP helpers

        private static Reply Html(string text)
        {
            return new Reply { Body = Encoding.UTF8.GetBytes(text) };
        }

        private static Reply Json(object value)
        {
            return new Reply { Type = "application/json; charset=utf-8", Body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value)) };
        }

        private static Reply Error(string message)
        {
            return Json(new { data = new { message }, status = "error" });
        }

        private static List<KeyValuePair<string, string>> ParseForm(string text)
        {
            return text.Split('&').Where(p => p != "").Select(p =>
            {
                int i = p.IndexOf('=');
                return new KeyValuePair<string, string>(WebUtility.UrlDecode(i < 0 ? p : p.Substring(0, i)), i < 0 ? "" : WebUtility.UrlDecode(p.Substring(i + 1)));
            }).ToList();
        }

        /// <summary>
        /// Text parts go to the form; the file part gives FileName, FileType and FileData.
        /// </summary>
        private static void ParseMultipart(Req r, byte[] body, string boundary)
        {
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n--" + boundary);
            int at = IndexOf(body, Encoding.ASCII.GetBytes("--" + boundary), 0);
            while (at >= 0)
            {
                int start = at + delimiter.Length - 2;
                int headEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), start);
                int next = headEnd < 0 ? -1 : IndexOf(body, delimiter, headEnd + 4);
                if (next < 0)
                {
                    return;
                }
                string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                var content = new byte[next - headEnd - 4];
                Array.Copy(body, headEnd + 4, content, 0, content.Length);
                var file = Regex.Match(head, "filename=\"([^\"]*)\"");
                if (file.Success)
                {
                    var type = Regex.Match(head, "Content-Type: *([^\r\n]+)", RegexOptions.IgnoreCase);
                    r.FileName = file.Groups[1].Value;
                    r.FileType = type.Success ? type.Groups[1].Value.Trim() : "application/octet-stream";
                    r.FileData = content;
                }
                else
                {
                    r.Form.Add(new KeyValuePair<string, string>(Regex.Match(head, "\\bname=\"([^\"]*)\"").Groups[1].Value, Encoding.UTF8.GetString(content)));
                }
                at = next + 2;
            }
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion

        #region Types

        private class Req
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public List<KeyValuePair<string, string>> Query { get; set; }
            public List<KeyValuePair<string, string>> Form { get; set; } = new List<KeyValuePair<string, string>>();
            public string TokenHeader { get; set; }
            public string SessionId { get; set; }
            public Session Session { get; set; }
            public string FileName { get; set; }
            public string FileType { get; set; }
            public byte[] FileData { get; set; }

            public string Q(string key)
            {
                return Query.Where(p => p.Key == key).Select(p => p.Value).FirstOrDefault();
            }

            public string Field(string key)
            {
                return Form.Where(p => p.Key == key).Select(p => p.Value).FirstOrDefault();
            }
        }

        private class Reply
        {
            public int Status { get; set; } = 200;
            public string Type { get; set; } = "text/html; charset=utf-8";
            public byte[] Body { get; set; } = new byte[0];
            public string Location { get; set; }
            public string Cookie { get; set; }
        }

        private class Session
        {
            public User User { get; set; }
            public string Token { get; set; }
        }

        private class User
        {
            public string Name { get; set; }
            public string Password { get; set; }
            public string Email { get; set; }
            /// <summary>
            /// In bytes; -1 for the default quota.
            /// </summary>
            public long Quota { get; set; }
            public Node Root { get; set; }
            /// <summary>
            /// The folder "/Shared" that lists the items shared with the user.
            /// </summary>
            public Node Shared { get; set; }
        }

        private class Node
        {
            public long Id { get; set; }
            public string Name { get; set; }
            public bool IsDir { get; set; }
            public byte[] Data { get; set; }
            public string Mime { get; set; }
            public DateTime MTime { get; set; }
            public Node Parent { get; set; }
            public User Owner { get; set; }
            public SortedDictionary<string, Node> Children { get; } = new SortedDictionary<string, Node>(StringComparer.Ordinal);
        }

        private class Share
        {
            public long Id { get; set; }
            public Node Item { get; set; }
            /// <summary>
            /// 0 user, 1 group, 3 link.
            /// </summary>
            public int Type { get; set; }
            public string With { get; set; }
            public int Permissions { get; set; }
            public HashSet<string> HiddenFrom { get; } = new HashSet<string>();
        }

        #endregion
    }
}

// Stand-in for the OneDrive (Microsoft Graph v1.0) and Microsoft sign-in services, which cannot
// be reached from this machine: an HttpListener on 127.0.0.1 that keeps the drive in a folder it
// is given. The drive part is served for real (folders, files, children in pages, upload sessions
// in slices, item ids that map back to paths); the sign-in part plainly: it issues fresh tokens
// and refuses any access or refresh token that it did not issue.
// Start: mono OneDriveService.exe FOLDER PORT, then set the two variables that it prints.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;

namespace OneDriveService
{
    public class OneDriveService : IDisposable
    {
        /// <summary> Children listed in one answer, as many as the real service gives by default </summary>
        private const int PageSize = 200;

        private readonly string folder;

        private readonly HttpListener listener = new HttpListener();

        /// <summary> Tokens issued, each with its kind: "access" or "refresh" </summary>
        private readonly ConcurrentDictionary<string, string> tokens = new ConcurrentDictionary<string, string>();

        /// <summary> Open upload sessions: the file's path below the folder and the bytes received </summary>
        private readonly ConcurrentDictionary<string, Tuple<string, MemoryStream>> sessions = new ConcurrentDictionary<string, Tuple<string, MemoryStream>>();

        public OneDriveService(string folder, int port)
        {
            this.folder = Path.GetFullPath(folder);
            this.BaseUrl = "http://127.0.0.1:" + port;
            this.listener.Prefixes.Add(this.BaseUrl + "/");
        }

        public string BaseUrl { get; private set; }

        /// <summary> The value for ONEDRIVE_GRAPH_URL </summary>
        public string GraphUrl
        {
            get { return this.BaseUrl + "/v1.0"; }
        }

        /// <summary> The value for ONEDRIVE_LOGIN_URL </summary>
        public string LoginUrl
        {
            get { return this.BaseUrl + "/oauth2"; }
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: OneDriveService.exe FOLDER PORT");
                Environment.Exit(2);
            }

            Directory.CreateDirectory(args[0]);
            var service = new OneDriveService(args[0], int.Parse(args[1]));
            service.Start();
            Console.WriteLine("export ONEDRIVE_GRAPH_URL=" + service.GraphUrl);
            Console.WriteLine("export ONEDRIVE_LOGIN_URL=" + service.LoginUrl);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            this.listener.Start();
            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            this.listener.Close();
        }

        /// <summary> Answers one request at a time until the listener is closed </summary>
        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    this.Handle(context.Request, context.Response);
                }
                catch (Exception e)
                {
                    Send(context.Response, 500, Error("internalServerError", e.Message));
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.RawUrl.Split('?')[0];

            if (path.StartsWith("/oauth2/"))
            {
                this.HandleSignIn(request, response, path.Substring("/oauth2".Length));
            }
            else if (path.StartsWith("/upload/"))
            {
                this.HandleUploadSlice(request, response, path.Substring("/upload/".Length));
            }
            else if (path.StartsWith("/v1.0/"))
            {
                string authorization = request.Headers["Authorization"] ?? string.Empty;
                string token = authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length) : null;
                string kind;
                if (token == null || !this.tokens.TryGetValue(token, out kind) || kind != "access")
                {
                    Send(response, 401, Error("InvalidAuthenticationToken", "Access token is not valid."));
                    return;
                }

                this.HandleDrive(request, response, path.Substring("/v1.0".Length));
            }
            else
            {
                Send(response, 404, Error("itemNotFound", path));
            }
        }

        private void HandleSignIn(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            if (request.HttpMethod == "GET" && path == "/v2.0/authorize")
            {
                // A code is issued at once, with no sign-in page and no check of the client id or
                // the redirect address. The real authorize endpoint makes the user sign in first.
                // The code is not stored here, so the token endpoint later accepts any non-empty
                // code.
                Redirect(response, request.QueryString["redirect_uri"] + "?code=" + NewToken());
            }
            else if (request.HttpMethod == "GET" && path == "/logout")
            {
                Redirect(response, request.QueryString["post_logout_redirect_uri"]);
            }
            else if (request.HttpMethod == "POST" && path == "/v2.0/token")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                var form = HttpUtility.ParseQueryString(body);
                string kind;
                bool granted = form["grant_type"] == "authorization_code"
                    ? !string.IsNullOrEmpty(form["code"])
                    : form["grant_type"] == "refresh_token" && form["refresh_token"] != null
                        && this.tokens.TryGetValue(form["refresh_token"], out kind) && kind == "refresh";
                if (!granted)
                {
                    Send(response, 400, new { error = "invalid_grant" });
                    return;
                }

                // Tokens issued here never expire, and the answer has no expires_in or scope,
                // unlike the answer of the real token endpoint.
                Send(response, 200, new { token_type = "Bearer", access_token = this.Issue("access"), refresh_token = this.Issue("refresh") });
            }
            else
            {
                Send(response, 404, new { error = "not_found" });
            }
        }

        /// <summary>
        /// The drive: /me/drive or /drive, then /root or /items/{id}, then :/path: and one of
        /// /children, /content or /createUploadSession.
        /// </summary>
        private void HandleDrive(HttpListenerRequest request, HttpListenerResponse response, string path)
        {
            string rest = path.StartsWith("/me/drive/") ? path.Substring("/me/drive".Length)
                : path.StartsWith("/drive/") ? path.Substring("/drive".Length) : null;
            string relative;

            if (rest != null && rest.StartsWith("/root"))
            {
                relative = string.Empty;
                rest = rest.Substring("/root".Length);
            }
            else if (rest != null && rest.StartsWith("/items/"))
            {
                rest = rest.Substring("/items/".Length);
                int end = rest.IndexOfAny(new[] { ':', '/' });
                end = end < 0 ? rest.Length : end;
                relative = PathOfId(Uri.UnescapeDataString(rest.Substring(0, end)));
                rest = rest.Substring(end);
            }
            else
            {
                Send(response, 400, Error("invalidRequest", path));
                return;
            }

            if (rest.StartsWith(":/"))
            {
                int end = rest.IndexOf(':', 2);
                end = end < 0 ? rest.Length : end;
                var segments = rest.Substring(2, end - 2).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
                if (segments.Any(s => s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                {
                    Send(response, 400, Error("invalidRequest", "Bad path."));
                    return;
                }

                relative = string.Join("/", new[] { relative }.Concat(segments).Where(s => s.Length > 0));
                rest = end < rest.Length ? rest.Substring(end + 1) : string.Empty;
            }

            string full = Path.Combine(this.folder, relative);
            string action = request.HttpMethod + " " + rest;

            if (action == "POST ")
            {
                Directory.CreateDirectory(full);
                Send(response, 201, this.Item(relative));
            }
            else if (action == "PUT /content")
            {
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                using (var file = System.IO.File.Create(full))
                {
                    request.InputStream.CopyTo(file);
                }

                Send(response, 201, this.Item(relative));
            }
            else if (action == "POST /createUploadSession")
            {
                string id = NewToken();
                this.sessions[id] = Tuple.Create(relative, new MemoryStream());
                // The answer holds only uploadUrl, while the real service also returns
                // expirationDateTime. A session here never lapses; it stays until its last slice
                // arrives or it is deleted.
                Send(response, 200, new { uploadUrl = this.BaseUrl + "/upload/" + id });
            }
            else if (!Directory.Exists(full) && !System.IO.File.Exists(full))
            {
                Send(response, 404, Error("itemNotFound", "The resource could not be found."));
            }
            else if (action == "GET ")
            {
                Send(response, 200, this.Item(relative));
            }
            else if (action == "GET /children" && Directory.Exists(full))
            {
                // Pages of PageSize items; a further page is asked for through the answer's next link.
                int skip;
                int.TryParse(request.QueryString["$skiptoken"], out skip);
                var entries = Directory.GetFileSystemEntries(full).OrderBy(e => e, StringComparer.Ordinal).ToArray();
                var children = entries.Skip(skip).Take(PageSize)
                    .Select(e => this.Item(string.Join("/", new[] { relative, Path.GetFileName(e) }.Where(s => s.Length > 0))));
                string nextLink = skip + PageSize < entries.Length ? this.BaseUrl + request.RawUrl.Split('?')[0] + "?$skiptoken=" + (skip + PageSize) : null;
                Send(response, 200, new Dictionary<string, object> { ["value"] = children, ["@odata.nextLink"] = nextLink });
            }
            else
            {
                Send(response, 400, Error("invalidRequest", action));
            }
        }

        /// <summary> One slice of an upload session (PUT with Content-Range), or its end (DELETE) </summary>
        private void HandleUploadSlice(HttpListenerRequest request, HttpListenerResponse response, string id)
        {
            Tuple<string, MemoryStream> session;
            if (!this.sessions.TryGetValue(id, out session))
            {
                Send(response, 404, Error("itemNotFound", "No such upload session."));
            }
            else if (request.HttpMethod == "DELETE")
            {
                this.sessions.TryRemove(id, out session);
                Send(response, 204, null);
            }
            else if (request.HttpMethod == "PUT")
            {
                var range = ContentRangeHeaderValue.Parse(request.Headers["Content-Range"]);
                session.Item2.Position = range.From.Value;
                request.InputStream.CopyTo(session.Item2);

                if (range.To.Value + 1 < range.Length.Value)
                {
                    Send(response, 202, new { nextExpectedRanges = new[] { (range.To.Value + 1) + "-" } });
                    return;
                }

                this.sessions.TryRemove(id, out session);
                string full = Path.Combine(this.folder, session.Item1);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                System.IO.File.WriteAllBytes(full, session.Item2.ToArray());
                Send(response, 201, this.Item(session.Item1));
            }
            else
            {
                Send(response, 405, Error("invalidRequest", request.HttpMethod));
            }
        }

        /// <summary> The DriveItem of a path below the folder ("" is the root) </summary>
        private object Item(string relative)
        {
            string name = relative.Length == 0 ? "root" : Path.GetFileName(relative);
            if (Directory.Exists(Path.Combine(this.folder, relative)))
            {
                // Items carry only an id, a name and an empty folder or file facet. Real drive
                // items also report size, dates and parentReference, and folders also report
                // childCount.
                return new { id = IdOfPath(relative), name = name, folder = new { } };
            }

            return new { id = IdOfPath(relative), name = name, file = new { } };
        }

        /// <summary>
        /// An id is the UTF-8 bytes of the path, written in hex after an "i". A renamed or moved
        /// item therefore gets a new id, and an id alone gives back its path, whereas ids on the
        /// real service stay with the item.
        /// </summary>
        private static string IdOfPath(string relative)
        {
            return "i" + string.Concat(Encoding.UTF8.GetBytes(relative).Select(b => b.ToString("x2")));
        }

        private static string PathOfId(string id)
        {
            var bytes = new byte[(id.Length - 1) / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(id.Substring(1 + (2 * i), 2), 16);
            }

            return Encoding.UTF8.GetString(bytes);
        }

        private string Issue(string kind)
        {
            string token = NewToken();
            this.tokens[token] = kind;
            return token;
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static object Error(string code, string message)
        {
            return new { error = new { code = code, message = message } };
        }

        private static void Redirect(HttpListenerResponse response, string location)
        {
            response.StatusCode = 302;
            response.RedirectLocation = location;
            response.Close();
        }

        private static void Send(HttpListenerResponse response, int status, object body)
        {
            response.StatusCode = status;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            response.Close();
        }
    }
}

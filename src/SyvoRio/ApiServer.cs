/*
 * Runs an HTTP API on HttpListener. Start stores the directory key in settings, opens the listener
 * and starts an accept loop on a background thread that hands each request to the thread pool.
 * Route parses /api/{endpoint}[/{name}], allows one method per endpoint and dispatches to
 * ADUsersController. Update and plain directory reads go through WriteString, which negotiates
 * JSON or XML and a charset from the Accept headers. Requests with ?format=json and POST control
 * get JSON from WriteDirectoryJson or GetControlJson, and ReadBody parses POST bodies into
 * SteamData by Content-Type. Handle turns any uncaught exception into a 500 and always closes the
 * response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using SyvoRio.API;

namespace SyvoRio
{
    // HTTP server that answers the Active Directory endpoints.
    internal sealed class ApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// One controller instance serves every request, including concurrent ones on thread-pool
        /// threads.
        /// </summary>
        private readonly ADUsersController _api = new ADUsersController();

        /// <summary>
        /// No BOM, so GetPreamble is empty and UTF-8 JSON bodies start directly with the quote.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Little-endian with a BOM, so a UTF-16 JSON body starts with the two preamble bytes FF
        /// FE.
        /// </summary>
        private static readonly Encoding Utf16 = new UnicodeEncoding(false, true);

        // Body charset of the directory list endpoints.
        private static readonly Encoding Win1254 = Encoding.GetEncoding(1254);

        // Media types grouped by rank: the JSON group before the XML group.
        private static readonly string[][] Formatters =
        {
            new[] { "application/json", "text/json" },
            new[] { "application/xml", "text/xml" },
        };

        /// <summary>
        /// LoadKey runs before the listener opens, so a key that passes the check is in settings
        /// before the first request is served. A missing key.txt makes Sha256Hex throw out of Start
        /// before anything is listening. The accept thread is a background thread, so it does not
        /// keep the process alive.
        /// </summary>
        public static ApiServer Start(string baseAddress)
        {
            LoadKey();
            var server = new ApiServer();
            server._listener.Prefixes.Add(baseAddress);
            server._listener.Start();
            new Thread(server.Loop) { IsBackground = true, Name = "ApiServer" }.Start();
            return server;
        }

        /// <summary>
        /// Closing the listener makes the pending GetContext in Loop throw with IsListening false,
        /// which ends the loop.
        /// </summary>
        public void Dispose() { _listener.Close(); }

        // The key is verified against khash before being trusted;
        // a mismatch keeps the previously saved key.
        private static void LoadKey()
        {
            var path = Common.InstallDir() + "parameter/key.txt";
            if (Common.Sha256Hex(path) == Common.RegValue("khash"))
            {
                Properties.Settings.Default.directoryKey = Common.ReadText(path).Trim();
                Properties.Settings.Default.Save();
            }
            else
            {
                Common.Log("key.txt does not match khash; keeping the previously saved key");
            }
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // ctx is declared inside the loop, so each queued lambda captures its own context.
                try { ctx = _listener.GetContext(); }
                catch (Exception ex)
                {
                    if (!_listener.IsListening) break; // listener closed -> stop
                    Common.Log("Error: " + ex);        // transient accept error -> keep serving
                    // The one-second pause keeps a repeating accept error from spinning the loop.
                    Thread.Sleep(1000);
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                Route(ctx.Request, ctx.Response);
            }
            catch (Exception ex)
            {
                Common.Log("Error: " + ex);
                // Setting the status can throw once headers are already sent, for example after a
                // body was written, so it is guarded separately.
                try { ctx.Response.StatusCode = 500; } catch { }
            }
            finally
            {
                // Closing in finally ends every response, including ones that return without a
                // body.
                try { ctx.Response.Close(); } catch { }
            }
        }

        private void Route(HttpListenerRequest req, HttpListenerResponse res)
        {
            // For example, "/api/update/box%201" becomes ["api","update","box 1"]. A doubled slash
            // yields an empty segment and a 404, and only 2 or 3 segments are accepted, so parts
            // has 1 or 2 entries.
            var raw = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (raw.Length < 2 || raw.Length > 3 || raw.Any(s => s == "") || !Is(raw[0], "api"))
            { Status(res, 404); return; }
            var parts = raw.Skip(1).ToArray();
            // A missing key header is passed on as an empty string, not null.
            var key = req.Headers["X-Api-Key"] ?? "";
            var ip = req.RemoteEndPoint == null ? "" : req.RemoteEndPoint.Address.ToString();

            // GET /api/update/{name}
            if (parts.Length == 2)
            {
                if (!Is(parts[0], "update")) { Status(res, 404); return; }
                if (OnlyMethod(req, res, "GET"))
                    WriteString(req, res, _api.GetUpdate(key, parts[1], ip), BoxCharset(parts[1]));
                return;
            }

            // POST /api/control checks the credentials in the body (User, Pass, Domain).
            // Without ?format the answer is plain text; with ?format=json it is JSON
            // and the HTTP status is the result code.
            if (Is(parts[0], "control"))
            {
                if (!OnlyMethod(req, res, "POST")) return;
                var format = req.QueryString["format"];
                ADUsersController.SteamData data;
                // The body is read before the format is checked. bodyOk is false only for an
                // unsupported Content-Type, and an empty or malformed body arrives here as data ==
                // null.
                var bodyOk = ReadBody(req, out data);
                if (format == null)
                {
                    if (!bodyOk) { Status(res, 415); return; }
                    Send(res, "text/plain; charset=utf-8", Utf8.GetBytes(_api.GetControl(key, data, ip)));
                    return;
                }
                if (!Is(format, "json"))
                { SendJson(res, 400, AdSnapshot.ErrorJson("unsupported format: " + format)); return; }
                if (!bodyOk)
                { SendJson(res, 415, AdSnapshot.ErrorJson("body must be JSON, form or XML")); return; }
                string json;
                // The status code returned by GetControlJson becomes the HTTP status.
                var status = ADUsersController.GetControlJson(key, data, ip, out json);
                SendJson(res, status, json);
                return;
            }

            // The delegate is chosen before the method check, so an unknown endpoint answers 404
            // even for a wrong method.
            Func<string, string, string> read;
            switch (parts[0].ToLowerInvariant())
            {
                case "activeusers": read = _api.GetActiveUsers; break;
                case "allusers": read = _api.GetAllUsers; break;
                case "allgroups": read = _api.GetAllGroups; break;
                case "groups": read = _api.GetGroups; break;
                case "groupmembers": read = _api.GetGroupMembers; break;
                default: Status(res, 404); return;
            }
            if (!OnlyMethod(req, res, "GET")) return;
            var dirFormat = req.QueryString["format"];
            var endpoint = parts[0].ToLowerInvariant();
            // Every read endpoint except "groups" honours ?format. For "groups" the parameter is
            // ignored and the normal negotiated answer is sent.
            if (dirFormat != null &&
                (endpoint == "allgroups" || endpoint == "groupmembers" || endpoint == "allusers" || endpoint == "activeusers"))
            {
                WriteDirectoryJson(res, endpoint, dirFormat, key, ip);
                return;
            }
            WriteString(req, res, read(key, ip), BoxCharset(endpoint));
        }

        // ?format=json on the directory endpoints: key check with lockout, then
        // the JSON read from the current AD snapshot.
        private static void WriteDirectoryJson(HttpListenerResponse res, string endpoint, string format, string key, string ip)
        {
            if (!Is(format, "json"))
            {
                SendJson(res, 400, AdSnapshot.ErrorJson("unsupported format: " + format));
                return;
            }
            // The lockout check comes before the key check, so a blocked address gets 429 even
            // with the correct key.
            if (ADUsersController.KeyBlocked(ip))
            {
                SendJson(res, 429, AdSnapshot.ErrorJson("too many wrong keys from this address, try again in 15 minutes"));
                return;
            }
            if (!ADUsersController.KeyOk(key, ip))
            {
                SendJson(res, 401, AdSnapshot.ErrorJson("wrong key"));
                return;
            }
            string json;
            try
            {
                var snapshot = AdSnapshot.Get();
                if (endpoint == "activeusers")
                {
                    DateTime written;
                    var output = ADUsersController.ReadVerified("output.txt", "uhash", out written);
                    json = snapshot.ActiveUsersJson(output, written);
                }
                else
                {
                    json = endpoint == "allgroups" ? snapshot.AllGroupsJson()
                         : endpoint == "groupmembers" ? snapshot.GroupMembersJson()
                         : snapshot.AllUsersJson();
                }
            }
            catch (Exception ex)
            {
                Common.Log("JSON " + endpoint + " failed: " + ex);
                // The exception message is passed to the client in the error JSON.
                SendJson(res, 503, AdSnapshot.ErrorJson(
                    (endpoint == "activeusers" ? "active users not available: " : "AD read failed: ") + ex.Message));
                return;
            }
            SendJson(res, 200, json);
        }

        private static void SendJson(HttpListenerResponse res, int status, string json)
        {
            var body = Utf8.GetBytes(json);
            res.StatusCode = status;
            if (status == 429) res.StatusDescription = "Too Many Requests";
            res.ContentType = "application/json; charset=utf-8";
            // Content-Length is set before writing so the listener sends a fixed-length body.
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }

        // HTTP POST bodies in JSON (application/json or text/json), form
        // (application/x-www-form-urlencoded) or XML (application/xml or text/xml);
        // the Content-Type decides how the bytes are parsed. Returns false only
        // for an unsupported type; an empty or malformed body returns true with
        // data left null.
        private static bool ReadBody(HttpListenerRequest req, out ADUsersController.SteamData data)
        {
            data = null;
            byte[] bytes;
            // The whole body is buffered before parsing.
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); bytes = ms.ToArray(); }

            var type = (req.ContentType ?? "").ToLowerInvariant();
            var mime = type.Split(';')[0].Trim();
            // This returns before the type switch, so an empty body counts as accepted with any
            // Content-Type, or none.
            if (bytes.Length == 0) return true;

            try
            {
                switch (mime)
                {
                    case "application/json":
                    case "text/json":
                        // Only a Content-Type mentioning utf-16 switches to little-endian UTF-16;
                        // any other charset is decoded as UTF-8. A leading BOM character is
                        // stripped so the parser sees the opening brace.
                        data = FromJson((type.Contains("utf-16") ? Utf16 : Utf8).GetString(bytes).TrimStart('\uFEFF'));
                        return true;
                    case "application/x-www-form-urlencoded":
                        // Form bodies are always decoded as UTF-8, whatever charset the header
                        // names.
                        data = FromForm(Utf8.GetString(bytes));
                        return true;
                    case "application/xml":
                    case "text/xml":
                        data = (ADUsersController.SteamData)new DataContractSerializer(typeof(ADUsersController.SteamData))
                            .ReadObject(new MemoryStream(bytes));
                        return true;
                    default:
                        return false;
                }
            }
            catch (Exception) { data = null; return true; } // malformed body
        }

        // JSON fields may be strings, numbers or booleans and travel as text;
        // a missing or null field stays null.
        private static ADUsersController.SteamData FromJson(string json)
        {
            // A JSON array or scalar does not deserialize to a dictionary, so the cast yields
            // null.
            var map = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (map == null) return null; // not a JSON object
            // Field names match case-insensitively, so "user" fills User. Two keys differing only
            // in case make this copy throw, and ReadBody then treats the body as malformed.
            var fields = new Dictionary<string, object>(map, StringComparer.OrdinalIgnoreCase);
            Func<string, string> text = name =>
            {
                object v;
                if (!fields.TryGetValue(name, out v) || v == null) return null;
                // For example, {"User":42} gives "42" and {"Pass":true} gives "True". A nested
                // object or array throws, and the body is rejected as malformed.
                if (v is string || v is bool || v is int || v is long || v is decimal || v is double)
                    return Convert.ToString(v, CultureInfo.InvariantCulture);
                throw new FormatException(name + " is not a JSON value");
            };
            return new ADUsersController.SteamData { User = text("User"), Pass = text("Pass"), Domain = text("Domain") };
        }

        private static ADUsersController.SteamData FromForm(string form)
        {
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in form.Split('&'))
            {
                var eq = pair.IndexOf('=');
                // Pairs without '=' or with an empty name (eq == 0) are skipped.
                if (eq <= 0) continue;
                var name = WebUtility.UrlDecode(pair.Substring(0, eq));
                var value = WebUtility.UrlDecode(pair.Substring(eq + 1));
                // Blank values are dropped so the field stays null, and a repeated name keeps its
                // last value. For example, "User=a%40b&Pass=&Domain=x" gives User "a@b", Pass
                // null, Domain "x"; '+' decodes to a space.
                if (!string.IsNullOrWhiteSpace(value)) fields[name] = value;
            }
            string user, pass, domain;
            fields.TryGetValue("User", out user);
            fields.TryGetValue("Pass", out pass);
            fields.TryGetValue("Domain", out domain);
            return new ADUsersController.SteamData { User = user, Pass = pass, Domain = domain };
        }

        private static bool Is(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        // Answers 405 with the Allow header when the request is not using the endpoint's method.
        private static bool OnlyMethod(HttpListenerRequest req, HttpListenerResponse res, string method)
        {
            // The comparison is case-sensitive, so a request method of "get" receives 405.
            if (req.HttpMethod == method) return true;
            res.AddHeader("Allow", method);
            Status(res, 405);
            return false;
        }

        // Bodiless answer: no Content-Type -> Content-Length is 0.
        private static void Status(HttpListenerResponse res, int code)
        {
            res.StatusCode = code;
            res.ContentLength64 = 0;
        }

        // 200 answer with a ready body: the caller guarantees the charset.
        private static void Send(HttpListenerResponse res, string contentType, byte[] body)
        {
            res.StatusCode = 200;
            res.ContentType = contentType;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }

        // The directory list endpoints answer in Windows-1254;
        // everything else negotiates.
        private static Encoding BoxCharset(string endpoint)
        {
            var p = endpoint.ToLowerInvariant();
            // null tells WriteString to pick the charset from Accept-Charset.
            return (p == "allusers" || p == "allgroups" || p == "groupmembers") ? Win1254 : null;
        }

        // Answers an endpoint value by content negotiation: the highest-q
        // supported media type wins (JSON before XML). The entity is always a
        // plain string in the given charset, else the one picked from
        // Accept-Charset (utf-8 when nothing matches). XML is written without
        // a declaration; JSON gets the charset's preamble followed by the
        // JsonString-escaped value. Encoding the text ourselves keeps the
        // Content-Length exact.
        private static void WriteString(HttpListenerRequest req, HttpListenerResponse res,
                                        string value, Encoding charset = null)
        {
            var media = Negotiate(req.Headers["Accept"]);
            var enc = charset ?? PickCharset(req.Headers["Accept-Charset"]);
            var body = new MemoryStream();
            // Both application/xml and text/xml end in "xml". DataContractSerializer writes the
            // value as a single string element, and CheckCharacters false keeps characters that
            // are invalid in XML from throwing.
            if (media.EndsWith("xml"))
            {
                var xs = new XmlWriterSettings { OmitXmlDeclaration = true, CloseOutput = false,
                                                 CheckCharacters = false, Encoding = enc };
                using (var xw = XmlWriter.Create(body, xs))
                    new DataContractSerializer(typeof(string)).WriteObject(xw, value);
            }
            else
            {
                var bom = enc.GetPreamble();
                body.Write(bom, 0, bom.Length);
                // For example, the value a"b becomes the bytes of "a\"b" including the surrounding
                // quotes.
                var raw = enc.GetBytes(JsonString(value));
                body.Write(raw, 0, raw.Length);
            }
            // For example, "application/json; charset=utf-8" or "text/xml; charset=windows-1254".
            Send(res, media + "; charset=" + enc.WebName, body.ToArray());
        }

        // RFC 7231 quality negotiation. The media types are grouped by rank
        // (Formatters, server-preference order): the best-q match per rank
        // serves, ties going to the higher rank; application/json is the default.
        private static string Negotiate(string accept)
        {
            var ranges = ParseQualityList(accept)
                .OrderByDescending(r => r.Value)                      // q descending
                .ThenByDescending(r => r.Key == "*/*" ? 0 : r.Key.EndsWith("/*") ? 1 : 2)  // specificity
                .ToList();
            var best = new KeyValuePair<string, double>?[3];
            foreach (var formatter in Formatters)
            {
                var matched = false;
                foreach (var range in ranges)
                {
                    foreach (var mt in formatter)
                    {
                        var rank = range.Key == mt ? 0 : range.Key == mt.Split('/')[0] + "/*" ? 1 : range.Key == "*/*" ? 2 : -1;
                        if (rank >= 0)
                        {
                            if (!best[rank].HasValue || range.Value > best[rank].Value.Value)
                                best[rank] = new KeyValuePair<string, double>(mt, range.Value);
                            matched = true;
                            break;
                        }
                    }
                    // Only the first matching range counts per formatter, so lower-q ranges cannot
                    // overwrite it.
                    if (matched) break;
                }
            }
            KeyValuePair<string, double>? winner = null;
            foreach (var b in best)
                if (b.HasValue && (!winner.HasValue || b.Value.Value > winner.Value.Value))
                    winner = b;
            return winner.HasValue ? winner.Value.Key : "application/json";
        }

        private static Encoding PickCharset(string acceptCharset)
        {
            // Only utf-8, utf-16 and * are recognized, and ties keep header order because
            // OrderByDescending is stable. For "iso-8859-1, utf-16;q=0.8" the result is UTF-16.
            foreach (var range in ParseQualityList(acceptCharset).OrderByDescending(c => c.Value))
            {
                if (range.Key == "*" || range.Key == "utf-8") return Utf8;
                if (range.Key == "utf-16") return Utf16;
            }
            return Utf8;
        }

        private static List<KeyValuePair<string, double>> ParseQualityList(string header)
        {
            var result = new List<KeyValuePair<string, double>>();
            if (string.IsNullOrEmpty(header)) return result;
            foreach (var part in header.Split(','))
            {
                var pieces = part.Split(';');
                var name = pieces[0].Trim().ToLowerInvariant();
                var q = 1.0;
                foreach (var param in pieces.Skip(1))
                {
                    var kv = param.Split('=');
                    if (kv.Length == 2 && kv[0].Trim().ToLowerInvariant() == "q")
                        double.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out q);
                }
                if (name != "" && q > 0) result.Add(new KeyValuePair<string, double>(name, q));
            }
            return result;
        }

        // RFC 7159 string escaping: quote, backslash and control characters are
        // mandatory escapes; '/' stays unescaped and U+0085/U+2028/U+2029 are escaped too.
        internal static string JsonString(string s)
        {
            var b = new StringBuilder(s.Length + 2).Append('"');
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\b': b.Append("\\b"); break;
                    case '\f': b.Append("\\f"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 32 || c == 0x85 || c == 0x2028 || c == 0x2029)
                            b.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            b.Append(c);
                        break;
                }
            }
            return b.Append('"').ToString();
        }
    }
}

// Stand-in for Exchange Online (the online service of the Exchange calendar part), on 127.0.0.1 over
// HTTPS: the EWS FindItem operation on the calendar folder, answered from a data file whose lines are
//   user <name> <password>
//   item <user> <start> <end> <subject>      (times in ISO 8601, UTC when no offset is given)
//   refresh-token <token> <user>
// with Basic credentials checked against that file, or a Bearer access token that its sign-in token
// endpoint (/<tenant>/oauth2/v2.0/token, the refresh-token grant) issued for a refresh token it knows.
// Mono's HttpListener reads its certificate from ~/.config/.mono/httplistener/<port>.cer and .pvk;
// the server makes a self-signed one with openssl when there is none.
// Start: mono Office365.exe <data file> <port>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using System.Xml.Linq;

namespace Office365
{
    public class ExchangeOnlineServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> refreshTokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> accessTokens = new ConcurrentDictionary<string, string>();
        private readonly List<(string User, DateTime Start, DateTime End, string Subject)> items = new List<(string, DateTime, DateTime, string)>();

        public ExchangeOnlineServer(string dataFile, int port)
        {
            foreach (var line in File.ReadAllLines(dataFile))
            {
                var fields = line.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 3 && fields[0] == "user")
                    passwords[fields[1]] = fields[2];
                else if (fields.Length == 3 && fields[0] == "refresh-token")
                    refreshTokens[fields[1]] = fields[2];
                else if (fields.Length == 5 && fields[0] == "item")
                    items.Add((fields[1], ParseTime(fields[2]), ParseTime(fields[3]), fields[4]));
            }

            EnsureCertificate(port);
            listener.Prefixes.Add($"https://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() => Serve());
        }

        public static void Main(string[] args)
        {
            using (new ExchangeOnlineServer(args[0], int.Parse(args[1])))
            {
                Console.WriteLine($"EWS at https://127.0.0.1:{args[1]}/ews/exchange.asmx, sign-in at https://127.0.0.1:{args[1]}/");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static DateTime ParseTime(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            using (var response = context.Response)
            {
                // Each answer closes its connection: a kept one is at times shut under the client reusing it.
                response.KeepAlive = false;
                if (context.Request.Url.AbsolutePath.EndsWith("/oauth2/v2.0/token", StringComparison.OrdinalIgnoreCase))
                {
                    Token(context.Request, response);
                    return;
                }

                if (!context.Request.Url.AbsolutePath.Equals("/ews/exchange.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 404;
                    return;
                }

                var user = Authenticate(context.Request.Headers["Authorization"]);
                if (user == null)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"127.0.0.1\"");
                    return;
                }

                Write(response, "text/xml; charset=utf-8", FindItem(user, Read(context.Request)).ToString());
            }
        }

        private void Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            var fields = HttpUtility.ParseQueryString(Read(request));
            string answer;
            // Only grant_type and refresh_token are read from the form, so client_id and scope are
            // ignored; the Microsoft identity platform, by contrast, requires a client_id in every
            // token request.
            if (fields["grant_type"] == "refresh_token" && fields["refresh_token"] != null && refreshTokens.TryGetValue(fields["refresh_token"], out var user))
            {
                // The tokens issued here are random hex strings, not the signed JWT access tokens
                // that the Microsoft identity platform issues for Exchange Online.
                var accessToken = Guid.NewGuid().ToString("N");
                var refreshToken = Guid.NewGuid().ToString("N");
                // The answer says the token lasts 3600 seconds, but this stub never expires an
                // access token it has issued; the Microsoft identity platform refuses one once
                // that lifetime has passed.
                accessTokens[accessToken] = user;
                refreshTokens[refreshToken] = user;
                answer = $"{{\"token_type\":\"Bearer\",\"expires_in\":3600,\"access_token\":\"{accessToken}\",\"refresh_token\":\"{refreshToken}\"}}";
            }
            else
            {
                response.StatusCode = 400;
                answer = "{\"error\":\"invalid_grant\",\"error_description\":\"The refresh token is not known.\"}";
            }

            Write(response, "application/json", answer);
        }

        private static string Read(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream))
                return reader.ReadToEnd();
        }

        private static void Write(HttpListenerResponse response, string contentType, string text)
        {
            var body = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }

        private string Authenticate(string authorization)
        {
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return accessTokens.TryGetValue(authorization.Substring(7).Trim(), out var user) ? user : null;
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
                return null;
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
            return credentials.Length == 2 && passwords.TryGetValue(credentials[0], out var password) && password == credentials[1] ? credentials[0] : null;
        }

        private XDocument FindItem(string user, string request)
        {
            XElement findItem;
            try
            {
                findItem = XDocument.Parse(request).Descendants(Messages + "FindItem").FirstOrDefault();
            }
            catch (XmlException)
            {
                findItem = null;
            }
            var view = findItem?.Element(Messages + "CalendarView");
            var folder = findItem?.Element(Messages + "ParentFolderIds")?.Element(Types + "DistinguishedFolderId");
            if (view == null || (string)folder?.Attribute("Id") != "calendar")
                return Response("Error", "ErrorInvalidRequest", "Only FindItem with a CalendarView of the calendar folder is answered.", null);

            var start = XmlConvert.ToDateTime((string)view.Attribute("StartDate"), XmlDateTimeSerializationMode.Utc);
            var end = XmlConvert.ToDateTime((string)view.Attribute("EndDate"), XmlDateTimeSerializationMode.Utc);
            if (end < start)
                return Response("Error", "ErrorCalendarEndDateIsEarlierThanStartDate", "EndDate is earlier than StartDate.", null);

            var inRange = items.Where(i => string.Equals(i.User, user, StringComparison.OrdinalIgnoreCase) && i.Start < end && i.End > start).OrderBy(i => i.Start).ToArray();
            var returned = inRange.Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue).ToArray();
            // Each calendar item carries only Subject, Start and End, whatever ItemShape the
            // request names; real EWS returns the properties that the ItemShape asks for, and
            // those always include the ItemId.
            return Response("Success", "NoError", null, new XElement(Messages + "RootFolder",
                new XAttribute("TotalItemsInView", inRange.Length),
                new XAttribute("IncludesLastItemInRange", returned.Length == inRange.Length ? "true" : "false"),
                new XElement(Types + "Items", returned.Select(i => new XElement(Types + "CalendarItem",
                    new XElement(Types + "Subject", i.Subject),
                    new XElement(Types + "Start", XmlConvert.ToString(i.Start, XmlDateTimeSerializationMode.Utc)),
                    new XElement(Types + "End", XmlConvert.ToString(i.End, XmlDateTimeSerializationMode.Utc)))))));
        }

        private static XDocument Response(string responseClass, string responseCode, string messageText, XElement rootFolder)
        {
            return new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItemResponse",
                        new XAttribute(XNamespace.Xmlns + "m", Messages),
                        new XAttribute(XNamespace.Xmlns + "t", Types),
                        new XElement(Messages + "ResponseMessages",
                            new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", responseClass),
                                messageText == null ? null : new XElement(Messages + "MessageText", messageText),
                                new XElement(Messages + "ResponseCode", responseCode),
                                rootFolder))))));
        }

        private static void EnsureCertificate(int port)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            var certificate = Path.Combine(folder, port + ".cer");
            if (File.Exists(certificate))
                return;
            Directory.CreateDirectory(folder);
            var keyPem = Path.Combine(folder, port + ".key.pem");
            var certificatePem = Path.Combine(folder, port + ".cert.pem");
            var key = Path.Combine(folder, port + ".pvk");
            do
            {
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -keyout \"{keyPem}\" -out \"{certificatePem}\" -days 3650 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1");
                OpenSsl($"rsa -in \"{keyPem}\" -outform PVK -pvk-none -out \"{key}\"");
            }
            while (HasLeadingZero(File.ReadAllBytes(key)));
            OpenSsl($"x509 -in \"{certificatePem}\" -outform DER -out \"{certificate}\"");
            File.Delete(keyPem);
            File.Delete(certificatePem);
        }

        // Mono's TLS refuses a key of which a number in the .pvk (little-endian, after its 44 bytes of
        // headers: the modulus, p, q, dp, dq, 1/q and d) has a zero high byte; such a key is made again.
        private static bool HasLeadingZero(byte[] key)
        {
            var end = 44;
            return new[] { 256, 128, 128, 128, 128, 128, 256 }.Any(size => key[(end += size) - 1] == 0);
        }

        private static void OpenSsl(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                var errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("openssl " + arguments + ": " + errors);
            }
        }
    }
}

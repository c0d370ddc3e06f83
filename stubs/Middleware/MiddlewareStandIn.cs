// Stand-in for the signing middleware, which can't be had here: a small HTTP server on this
// machine that serves one cashbox from memory, started as
//   dotnet run --project stubs/Middleware -- PORT CASHBOXID ACCESSTOKEN
// A request whose cashboxid or accesstoken header is not the one it was started with gets 401,
// a path or journal type it does not serve 404, a body it cannot read 400.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace jalrobex.Middleware.StandIn
{
    public class MiddlewareStandIn
    {
        private const string Version = "1.3.0.0";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _cashBoxId;
        private readonly string _accessToken;
        private readonly string _queueId = Guid.NewGuid().ToString();

        public MiddlewareStandIn(int port, string cashBoxId, string accessToken)
        {
            _cashBoxId = cashBoxId;
            _accessToken = accessToken;
            _listener.Prefixes.Add($"http://localhost:{port}/");
        }

        public static void Main(string[] args)
        {
            new MiddlewareStandIn(int.Parse(args[0]), args[1], args[2]).Start();
            Console.WriteLine($"Middleware stand-in listening on http://localhost:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try { Handle(_listener.GetContext()); }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            byte[] answer = null;
            var status = 200;
            if (!string.Equals(request.Headers["cashboxid"], _cashBoxId, StringComparison.OrdinalIgnoreCase) || request.Headers["accesstoken"] != _accessToken)
            {
                status = 401;
            }
            else
            {
                try
                {
                    lock (this)
                    {
                        answer = Answer(request.Url.AbsolutePath.TrimStart('/'), request.QueryString, body);
                    }
                    if (answer == null) status = 404;
                }
                catch (Exception)
                {
                    status = 400;
                }
            }
            context.Response.StatusCode = status;
            if (answer != null) context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private byte[] Answer(string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            switch (path)
            {
                case "json/echo":
                    return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(JsonConvert.DeserializeObject<string>(body)));
                case "xml/echo":
                    return Xml(FromXml<string>(body));
                case "json/journal":
                    return Journal(long.Parse(query["type"]), long.Parse(query["from"] ?? "0"));
                default:
                    return null;
            }
        }

        private byte[] Journal(long type, long from)
        {
            if (type == 0xFF)
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
                {
                    Version,
                    CashBoxList = new[] { new { ftCashBoxId = _cashBoxId } },
                    QueueFRList = new[] { new { ftQueueFRId = _queueId } },
                    SignaturCreationUnitFRList = new[] { new { Siret = "00000000000000" } }
                }, Formatting.Indented));
            }
            return null;
        }

        private static T FromXml<T>(string body)
        {
            return (T)new DataContractSerializer(typeof(T)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(body)));
        }

        private static byte[] Xml<T>(T value)
        {
            var memoryStream = new MemoryStream();
            new DataContractSerializer(typeof(T)).WriteObject(memoryStream, value);
            return memoryStream.ToArray();
        }
    }
}

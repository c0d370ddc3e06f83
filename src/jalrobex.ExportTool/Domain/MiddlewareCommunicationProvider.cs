/*
 * Talks to a middleware over HTTP POST, and every request carries the cash box id and access token
 * as headers. The constructor normalises the base URL so that endpoint paths such as json/sign can
 * be appended to it. Echo and Sign then dispatch on the format chosen at construction: "json"
 * selects JSON, and anything else selects XML. The JSON and XML variants follow one pattern:
 * serialise the payload, set ContentLength from the byte count, write the body, and read the reply
 * only when the status is OK. Journal fetches a journal as a buffered stream, which
 * DownloadJournalToFile writes to disk and GetMiddlewareVersion parses as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using jalrobex.ExportTool.Models;
using jalrobex.ifPOS.v0;
using Newtonsoft.Json;

namespace jalrobex.ExportTool.Domain
{
    public class MiddlewareCommunicationProvider
    {
        /// <summary>
        /// Base URL, which always ends in "/" after construction.
        /// </summary>
        private readonly string _url;
        private readonly Guid _cashBoxId;
        private readonly string _accessToken;
        /// <summary>
        /// Only the exact string "json" selects the JSON endpoints; any other value, including
        /// "JSON", routes to XML.
        /// </summary>
        private readonly string _format;

        public MiddlewareCommunicationProvider(string url, Guid cashBoxId, string accesstoken, string format = "json")
        {
            _url = url;
            if (!_url.EndsWith("/"))
            {
                _url += "/";
            }
            _cashBoxId = cashBoxId;
            _accessToken = accesstoken;
            _format = format;
        }

        public void Echo(string message = "Hello World")
        {
            if (_format == "json")
            {
                EchoJson(message);
            }
            else
            {
                EchoXml(message);
            }
        }

        public void EchoJson(string message = "Hello World")
        {
            var request = (HttpWebRequest) WebRequest.Create(_url + "json/echo");
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            request.Headers.Add("cashboxid", _cashBoxId.ToString());
            request.Headers.Add("accesstoken", _accessToken);

            // The message is sent as a JSON string literal, so Hello World goes out wrapped in
            // quotes, and the reply is parsed back as a string in the same way.
            var requestjson = JsonConvert.SerializeObject(message);
            var byteArray = Encoding.UTF8.GetBytes(requestjson);
            // ContentLength counts UTF-8 bytes, not characters: "Écho" is four characters but five
            // bytes.
            request.ContentLength = byteArray.Length;
            
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write (byteArray, 0, byteArray.Length);
            }
            var response = (HttpWebResponse) request.GetResponse ();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    var echo = JsonConvert.DeserializeObject<string>(sr.ReadToEnd());
                    Console.WriteLine($"\r\n\r\n");
                    Console.BackgroundColor = ConsoleColor.Green;
                    Console.Write("{0:G} Écho (echo):", DateTime.Now);
                    Console.BackgroundColor = ConsoleColor.Black;
                    Console.WriteLine($"  { echo }");
                }
            }
            else
            {
                // Non-OK replies are printed in red, and the foreground colour is then set to
                // white.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write($"\r\n  Erreur ! ");
                Console.WriteLine($"  {DateTime.Now:G}");
                Console.WriteLine($"{ response.StatusCode } : { response.StatusDescription }");
                Console.ForegroundColor = ConsoleColor.White;
            }
        }

        public void EchoXml(string message = "Hello World")
        {
            // The string is serialised up front so that the exact XML sent can be printed and its
            // length can be used as ContentLength.
            var memoryStream = new MemoryStream();
            var serializer = new DataContractSerializer(typeof(string));
            serializer.WriteObject(memoryStream, message);
            Console.WriteLine($"{DateTime.Now:G} Demande (Request) {Encoding.UTF8.GetString(memoryStream.ToArray())}");

            var request = (HttpWebRequest) WebRequest.Create(_url + "xml/echo");
            request.Method = "POST";
            request.ContentType = "application/xml;charset=utf-8";
            request.Headers.Add("cashboxid", _cashBoxId.ToString());
            request.Headers.Add("accesstoken", _accessToken);
            request.ContentLength = memoryStream.Length;
            using (var requestStream = request.GetRequestStream())
            {
                requestStream.Write (memoryStream.ToArray(), 0, (int)memoryStream.Length);
            }
            var response = (HttpWebResponse) request.GetResponse ();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                memoryStream = new MemoryStream();
                response.GetResponseStream().CopyTo(memoryStream);
                Console.WriteLine($"{DateTime.Now:G} Écho {Encoding.UTF8.GetString(memoryStream.ToArray())}");
                // CopyTo leaves the position at the end, so rewinding lets ReadObject parse the
                // echoed XML from the start.
                memoryStream.Position = 0;
                serializer.ReadObject(memoryStream);
            }
            else
            {
                Console.WriteLine($"{DateTime.Now:G} {response.StatusCode} {response.StatusDescription}");
            }
        }

        public ReceiptResponse Sign(ReceiptRequest request)
        {
            if (_format == "json")
            {
                return SignJson(request);
            }
            else
            {
                return SignXml(request);
            }
        }

        public ReceiptResponse SignJson(ReceiptRequest request)
        {
            // The same settings are used to write the request and to read the reply, so DateTime
            // values travel in the Microsoft /Date(...)/ form in both directions.
            var settings = new Newtonsoft.Json.JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat };

            var requestJson = JsonConvert.SerializeObject(request, settings);

            var httpRequest = (HttpWebRequest)WebRequest.Create(_url + "json/sign");

            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/json;charset=utf-8";
            httpRequest.Headers.Add("cashboxid", _cashBoxId.ToString());
            httpRequest.Headers.Add("accesstoken", _accessToken);

            var byteArray = Encoding.UTF8.GetBytes(requestJson);
            httpRequest.ContentLength = byteArray.Length;

            using (var requestStream = httpRequest.GetRequestStream())
            {
                requestStream.Write(byteArray, 0, byteArray.Length);
            }

            var response = (HttpWebResponse)httpRequest.GetResponse();

            if (response.StatusCode == HttpStatusCode.OK)
            {
                using (var streamReader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return JsonConvert.DeserializeObject<ReceiptResponse>(streamReader.ReadToEnd(), settings);
                }
            }
            // A non-OK status yields null, so callers of Sign must check the result for null.
            return null;
        }

        public ReceiptResponse SignXml(ReceiptRequest request)
        {
            var memoryStream = new MemoryStream();
            // Serialising into memory first gives the body length needed for ContentLength before
            // the request stream is opened.
            var requestSerializer = new DataContractSerializer(typeof(ReceiptRequest));
            requestSerializer.WriteObject(memoryStream, request);

            var httpRequest = (HttpWebRequest)WebRequest.Create(_url + "xml/sign");

            httpRequest.Method = "POST";
            httpRequest.ContentType = "application/xml;charset=utf-8";
            httpRequest.Headers.Add("cashboxid", _cashBoxId.ToString());
            httpRequest.Headers.Add("accesstoken", _accessToken);
            httpRequest.ContentLength = memoryStream.Length;

            using (var requestStream = httpRequest.GetRequestStream())
            {
                requestStream.Write(memoryStream.ToArray(), 0, (int)memoryStream.Length);
            }

            var response = (HttpWebResponse)httpRequest.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                var responseSerializer = new DataContractSerializer(typeof(ReceiptResponse));

                // The reply is buffered into a fresh MemoryStream and rewound before
                // deserialisation.
                memoryStream = new MemoryStream();
                response.GetResponseStream().CopyTo(memoryStream);

                memoryStream.Position = 0;

                return (ReceiptResponse)responseSerializer.ReadObject(memoryStream);
            }
            return null;
        }

        public Stream Journal(long ftJournalType, long from, long to)
        {
            // The journal type and the from and to bounds travel in the query string, and the body
            // is empty, hence ContentLength 0.
            var request = (HttpWebRequest)WebRequest.Create($"{_url}json/journal?type={ftJournalType}&from={from}&to={to}");
            request.Method = "POST";
            request.ContentType = "application/json;charset=utf-8";
            request.ContentLength = 0;

            // Timeout is in milliseconds, so 500000 allows 500 seconds, about 8 minutes 20
            // seconds.
            request.Timeout = 500000;

            request.Headers.Add("cashboxid", _cashBoxId.ToString());
            request.Headers.Add("accesstoken", _accessToken);
            var response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                using (var responseStream = response.GetResponseStream())
                {
                    // The reply is copied into memory so the returned stream stays readable after
                    // the response stream is disposed. The caller owns that stream and must
                    // dispose it.
                    var memoryStream = new MemoryStream();
                    responseStream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return memoryStream;
                }
            }

            // Non-OK replies give null, which the callers below pass straight on to CopyTo or
            // StreamReader.
            return null;
        }

        public void DownloadJournalToFile(string path, long ftJournalType, long from = 0, long to = 0)
        {
            // The request is made before the file is created, so a failed request leaves any
            // existing file as it was; a null stream makes CopyTo throw.
            using (var responseStream = Journal(ftJournalType, from, to))
            using (var fileStream = File.Open(path, FileMode.Create))
            {
                responseStream.CopyTo(fileStream);
            }
        }

        public MiddlewareVersion GetMiddlewareVersion()
        {
            // Asks for journal type 0xff over the range from 0 to the current UTC tick count and
            // parses the JSON reply as MiddlewareVersion. A null stream from Journal makes the
            // StreamReader constructor throw.
            using (var stream = Journal(0xff, 0, DateTime.UtcNow.Ticks))
            using (var reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<MiddlewareVersion>(reader.ReadToEnd());
            }
        }
    }
}

/*
 * Calls a local HTTP service on port 20310 through RestSharp. Each call builds a new RestClient
 * and blocks on .Result, so failures surface as AggregateException on the calling thread. Echo,
 * sign and journal calls come in JSON and XML variants. Responses are turned into objects through
 * ToResponse, ToObject and GetVersionfromXml, while the journal is returned as a raw stream.
 */
using System.Collections.Generic;
using System.IO;
using jalrobex.ExportTool.Models;
using jalrobex.ifPOS.v0;
using RestSharp;

namespace jalrobex.ExportTool.Domain
{
    public class MiddlewareCommunicationProvider
    {
        public void Echo(string message = "Hello World")
        {
            // Both responses are discarded, so this sends the two echoes without checking their
            // results.
            var jsonResponse = new RestClient("https://localhost:20310/json/echo").GetAsync(new RestRequest().AddJsonBody(message)).Result;
            var xmlResponse = new RestClient("https://localhost:20310/xml/echo").GetAsync(new RestRequest().AddXmlBody(message)).Result;
        }

        public void EchoJson(string message = "Hello World")
        {
            new RestClient("https://localhost:20310/json/echo").GetAsync(new RestRequest().AddJsonBody(message)).Result.EnsureSuccessful();
        }

        public void EchoXml(string message = "Hello World")
        {
            new RestClient("https://localhost:20310/xml/echo").GetAsync(new RestRequest().AddXmlBody(message)).Result.EnsureSuccessful();
        }

        public ReceiptResponse Sign(ReceiptRequest request)
        {
            // Plain Sign goes through the XML endpoint.
            return SignXml(request);
        }

        public ReceiptResponse SignJson(ReceiptRequest request)
        {
            return new RestClient("https://localhost:20310/json").PostAsync(new RestRequest().AddJsonBody(request)).Result.Content.ToResponse().ToObject<ReceiptResponse>();
        }

        public ReceiptResponse SignXml(ReceiptRequest request)
        {
            return new RestClient("https://localhost:20310/xml").PostAsync(new RestRequest().AddXmlBody(request)).Result.Content.ToResponse().ToObject<ReceiptResponse>();
        }

        public Stream Journal(long ftJournalType, long from, long to)
        {
            // The journal type goes into the query string as uppercase hex with no prefix, e.g.
            // 255 becomes "FF", while from and to stay decimal.
            return new RestClient($"https://localhost:20310/json/journal?ftJournalType={ftJournalType:X}&from={from}&to={to}").PostAsync(new RestRequest()).Result.Stream();
        }

        public void DownloadJournalToFile(string path, long ftJournalType, long from, long to)
        {
            var data = Journal(ftJournalType, from, to);

            using var file = File.Create(path);
            // Copies the whole response stream into a new file, and File.Create overwrites any
            // file already at that path.
            data.CopyTo(file);
        }

        public MiddlewareVersion GetMiddlewareVersion()
        {
            // The version endpoint answers in XML, which GetVersionfromXml reads before it is
            // mapped to MiddlewareVersion.
            return new RestClient($"https://localhost:20310/cert/Version").GetAsync(new RestRequest()).Result.Content.GetVersionfromXml().ToObject<MiddlewareVersion>();
        }
    }
}

// Stand-in for the signing middleware, which can't be had here: a small HTTP server on this
// machine that serves one cashbox from memory, started as
//   dotnet run --project stubs/Middleware -- PORT CASHBOXID ACCESSTOKEN
// It signs receipts for real, from what it receives, and records in memory for each one its
// queue item, receipt journal entry, action journal entry and the totals its items add; the
// journals it serves are made from those records. Hashes are computed here with the formulas and
// encodings that the program's HashingHelper checks.
// A request whose cashboxid or accesstoken header is not the one it was started with gets 401,
// a path or journal type it does not serve 404, a body it cannot read 400.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using CsvHelper;
using jalrobex.ifPOS.v0;
using Newtonsoft.Json;

namespace jalrobex.Middleware.StandIn
{
    public class MiddlewareStandIn
    {
        private const string Version = "1.3.2.7";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _cashBoxId;
        private readonly string _accessToken;
        private readonly string _queueId = Guid.NewGuid().ToString();
        private readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings { DateFormatHandling = DateFormatHandling.MicrosoftDateFormat };
        private readonly List<SignedReceipt> _receipts = new List<SignedReceipt>();
        // The queue's T* (ticket) and I* (invoice) totals, as the 0xFF document's QueueFRList shows them.
        private readonly Dictionary<string, object> _queueFR = new Dictionary<string, object>();
        // The last archive chain hash of each type sort order, and the archives by their receipt's queue row.
        private readonly Dictionary<long, string> _chainHashes = new Dictionary<long, string>();
        private readonly Dictionary<long, byte[]> _archives = new Dictionary<long, byte[]>();
        private int _archivedCount;

        public MiddlewareStandIn(int port, string cashBoxId, string accessToken)
        {
            _cashBoxId = cashBoxId;
            _accessToken = accessToken;
            _queueFR["ftQueueFRId"] = _queueId;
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
                    catch (Exception) { }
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
                case "json/sign":
                    return Encoding.UTF8.GetBytes(Sign(JsonConvert.DeserializeObject<ReceiptRequest>(body, _jsonSettings), body, true));
                case "xml/sign":
                    return Encoding.UTF8.GetBytes(Sign(FromXml<ReceiptRequest>(body), body, false));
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
                    QueueFRList = new[] { _queueFR },
                    SignaturCreationUnitFRList = new[] { new { Siret = "00000000000000" } }
                }, Formatting.Indented));
            }
            if (type == 0x4652_0000_0000_0000)
            {
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_queueFR, Formatting.Indented));
            }
            if (type == 0x4652_0000_0001_0010)
            {
                return _archives.GetValueOrDefault(from);
            }
            if (type == 1)
            {
                return Csv(_receipts.Select(r => r.ActionJournal));
            }
            if (type == 2)
            {
                return Csv(_receipts.Select(r => r.ReceiptJournal));
            }
            if (type == 3)
            {
                return Csv(_receipts.Select(r => r.QueueItem));
            }
            if (type >> 16 == 0x4652_0000_0000 && FrenchJournals.Contains(type & 0xFFFF))
            {
                return Csv(_receipts.Where(r => r.Chain.ReceiptTypeSortOrder == (type & 0xFFFF)).Select(r => r.ReceiptJournal));
            }
            return null;
        }

        private string Sign(ReceiptRequest request, string body, bool json)
        {
            var row = _receipts.Count + 1;
            var caseData = request.ftReceiptCaseData ?? "";
            var receipt = new SignedReceipt
            {
                QueueItem = new ftQueueItem { ftQueueItemId = Guid.NewGuid(), cbUser = request.cbTerminalID, request = body, requestHash = Base64Hash(body) },
                ReceiptJournal = new ftReceiptJournal { ftReceiptJournalId = Guid.NewGuid(), ftReceiptIdentification = $"ft{row:X}#", ftReceiptCaseData = caseData, TimeStamp = DateTime.UtcNow.Ticks }
            };
            var journal = receipt.ReceiptJournal;
            journal.ftQueueItemId = receipt.QueueItem.ftQueueItemId;
            // The receipt chain: hex SHA-256 of the previous receipt's hash and this receipt's values.
            journal.ftReceiptHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((_receipts.LastOrDefault()?.ReceiptJournal.ftReceiptHash ?? "") + caseData + journal.ftReceiptIdentification + journal.TimeStamp + receipt.QueueItem.cbUser)));
            receipt.ActionJournal = new ftActionJournal { ftActionJournalId = Guid.NewGuid(), ftQueueItemId = journal.ftQueueItemId, Moment = new DateTime(journal.TimeStamp), Message = $"Receipt {journal.ftReceiptIdentification} signed, case 0x{request.ftReceiptCase:X}" };
            // The archive chain: one chain a type sort order, Base64 SHA-256 as for the request and response.
            var sortOrder = JournalOf(request.ftReceiptCase);
            var previousHash = _chainHashes.GetValueOrDefault(sortOrder, "");
            receipt.Chain = new ChainItem { ReceiptIdentification = journal.ftReceiptIdentification, TimeStamp = journal.TimeStamp, ReceiptTypeSortOrder = sortOrder, Data = caseData, PreviousHash = previousHash, Hash = Base64Hash(previousHash + journal.ftReceiptIdentification + journal.TimeStamp + caseData) };
            _chainHashes[sortOrder] = receipt.Chain.Hash;

            var signatures = new List<SignaturItem> { new SignaturItem { ftSignatureFormat = 0x3, ftSignatureType = 0x4652_0000_0000_0001, Caption = "Chaînage", Data = journal.ftReceiptHash } };
            if (caseData != "")
            {
                signatures.Add(new SignaturItem { ftSignatureFormat = 0x8, ftSignatureType = 0x4652_0000_0000_0002, Caption = "Données", Data = caseData });
            }
            signatures.Add(new SignaturItem { ftSignatureFormat = 0x1, ftSignatureType = 0x4652_0000_0000_0003, Caption = "Identification", Data = $"{journal.ftReceiptIdentification} {new DateTime(journal.TimeStamp):O}" });
            var response = new ReceiptResponse
            {
                ftCashBoxID = request.ftCashBoxID,
                ftQueueID = _queueId,
                ftQueueItemID = journal.ftQueueItemId.ToString(),
                ftQueueRow = row,
                cbTerminalID = request.cbTerminalID,
                cbReceiptReference = request.cbReceiptReference,
                ftCashBoxIdentification = _queueId,
                ftReceiptIdentification = journal.ftReceiptIdentification,
                ftReceiptMoment = new DateTime(journal.TimeStamp, DateTimeKind.Utc),
                ftSignatures = signatures.ToArray()
            };
            receipt.QueueItem.response = json ? JsonConvert.SerializeObject(response, _jsonSettings) : Encoding.UTF8.GetString(Xml(response));
            receipt.QueueItem.responseHash = Base64Hash(receipt.QueueItem.response);

            // Charge items add to the charge totals by VAT rate, pay items to the pay totals by the
            // low bits of their case; an invoice adds to the I* totals, any other receipt to the T* ones.
            var prefix = sortOrder == 0x3 ? "I" : "T";
            foreach (var item in request.cbChargeItems ?? new ChargeItem[0])
            {
                AddTotal(prefix + "Totalizer", item.Amount);
                AddTotal(prefix + "CITotal" + (item.VATRate switch { 20m => "Normal", 10m => "Reduced1", 5.5m => "Reduced2", 2.1m => "ReducedS", 0m => "Zero", _ => "Unknown" }), item.Amount);
            }
            foreach (var item in request.cbPayItems ?? new PayItem[0])
            {
                AddTotal(prefix + "PITotal" + ((item.ftPayItemCase & 0xFFFF) switch { 1 => "Cash", 2 => "NonCash", 3 => "Internal", _ => "Unknown" }), item.Amount);
            }

            _receipts.Add(receipt);
            if (sortOrder == 0x8)
            {
                _archives[row] = Archive(_receipts.Skip(_archivedCount).ToList());
                _archivedCount = _receipts.Count;
            }
            return receipt.QueueItem.response;
        }

        // French journals 0x46520000000000NN: a receipt belongs to the one of its case's low 16 bits
        // (1 ticket, 2 payment prove, 3 invoice, 4 grand total, 7 bill, 8 archive, 9 log, 0xA copy,
        // 0xB training), the archive receipt 0x15 to 8, the other special receipts (0x0F, 0x13,
        // 0x14) to 9, any other case to 1. That number is also its type sort order in an archive.
        private static readonly long[] FrenchJournals = { 0x1, 0x2, 0x3, 0x4, 0x7, 0x8, 0x9, 0xA, 0xB };

        private static long JournalOf(long ftReceiptCase)
        {
            var receiptCase = ftReceiptCase & 0xFFFF;
            return receiptCase == 0x15 ? 0x8 : receiptCase is 0x0F or 0x13 or 0x14 ? 0x9 : FrenchJournals.Contains(receiptCase) ? receiptCase : 0x1;
        }

        private void AddTotal(string name, decimal amount)
        {
            _queueFR[name] = (decimal)_queueFR.GetValueOrDefault(name, 0m) + amount;
        }

        // The archive of the receipts since the previous one: their journal XML, the closing of the
        // period (the archive receipt), their queue items and the hash of each file by its name.
        private static byte[] Archive(List<SignedReceipt> receipts)
        {
            var files = new Dictionary<string, byte[]>
            {
                ["journalReceipt.xml"] = JournalXml("JournalReceipt", "Receipt", receipts),
                ["journalClosing.xml"] = JournalXml("JournalClosing", "Closing", receipts.Skip(receipts.Count - 1)),
                ["QueueItems.json"] = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(receipts.Select(r => r.QueueItem), Formatting.Indented))
            };
            files["FileHashes.txt"] = Encoding.UTF8.GetBytes(string.Join("\n", files.Select(f => f.Key + ";" + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(f.Key).Concat(f.Value).ToArray())))));
            var memoryStream = new MemoryStream();
            using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using var entry = zip.CreateEntry(file.Key).Open();
                    entry.Write(file.Value);
                }
            }
            return memoryStream.ToArray();
        }

        private static byte[] JournalXml(string root, string itemName, IEnumerable<SignedReceipt> receipts)
        {
            var items = receipts.Select(r => new XElement(itemName,
                new XElement("ReceiptIdentification", r.Chain.ReceiptIdentification),
                new XElement("TimeStamp", r.Chain.TimeStamp),
                new XElement("ReceiptTypeSortOrder", r.Chain.ReceiptTypeSortOrder),
                new XElement("Data", r.Chain.Data),
                new XElement("PreviousHash", r.Chain.PreviousHash),
                new XElement("Hash", r.Chain.Hash)));
            return Encoding.UTF8.GetBytes(new XElement(root, items).ToString());
        }

        private static string Base64Hash(string text)
        {
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        private static byte[] Csv<T>(IEnumerable<T> records)
        {
            var writer = new StringWriter();
            using (var csv = new CsvWriter(writer, CultureInfo.InvariantCulture))
            {
                csv.WriteRecords(records);
            }
            return Encoding.UTF8.GetBytes(writer.ToString());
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

    internal class SignedReceipt
    {
        public ftQueueItem QueueItem;
        public ftReceiptJournal ReceiptJournal;
        public ftActionJournal ActionJournal;
        public ChainItem Chain;
    }

    // The records as the middleware's journals hold them; the CSV headers are their property names.
    public class ftQueueItem
    {
        public Guid ftQueueItemId { get; set; }
        public string cbUser { get; set; }
        public string request { get; set; }
        public string requestHash { get; set; }
        public string response { get; set; }
        public string responseHash { get; set; }
    }

    public class ftReceiptJournal
    {
        public Guid ftReceiptJournalId { get; set; }
        public Guid ftQueueItemId { get; set; }
        public string ftReceiptIdentification { get; set; }
        public string ftReceiptCaseData { get; set; }
        public long TimeStamp { get; set; }
        public string ftReceiptHash { get; set; }
    }

    public class ftActionJournal
    {
        public Guid ftActionJournalId { get; set; }
        public Guid ftQueueItemId { get; set; }
        public DateTime Moment { get; set; }
        public string Message { get; set; }
    }

    internal class ChainItem
    {
        public string ReceiptIdentification;
        public long TimeStamp;
        public long ReceiptTypeSortOrder;
        public string Data;
        public string PreviousHash;
        public string Hash;
    }
}

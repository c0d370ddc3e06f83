/*
 * Loads receipt journals or queue items from an exported zip archive. Each method opens the file,
 * looks up one entry by the name ZipHelper supplies, converts it with ToArchiveItem and
 * deserializes that item's Json text into a list with Newtonsoft.Json; the two methods share no
 * state and can be called in any order.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using jalrobex.ExportTool.Models;
using Hdd.Models;
using Newtonsoft.Json;

namespace jalrobex.ExportTool.Data
{
    public static class MiddlewareDataRepository
    {
        public static List<ftReceiptJournal> GetReceiptJournalsFromFile(string file)
        {
            // The stream is disposed when the method returns, so the entry has to be read into its
            // Json string before then.
            using var fileStream = File.OpenRead(file);

            var archiveItem = new ZipArchive(fileStream, ZipArchiveMode.Read).GetEntry(ZipHelper.ArchiveReceiptJournalFileName).ToArchiveItem<ftReceiptJournal>();

            var receiptJournals = new JsonSerializer().Deserialize<List<ftReceiptJournal>>(new JsonTextReader(new StringReader(archiveItem.Json)));

            return receiptJournals;
        }


        public static List<ftQueueItem> GetQueueItemsFromFile(string file)
        {
            using var fileStream = File.OpenRead(file);

            var archiveItem = new ZipArchive(fileStream, ZipArchiveMode.Read).GetEntry(ZipHelper.ArchiveQueueItemFileName).ToArchiveItem<ftQueueItem>();

            // The same steps as GetReceiptJournalsFromFile, only with the queue item entry name
            // and element type.
            var queueItems = new JsonSerializer().Deserialize<List<ftQueueItem>>(new JsonTextReader(new StringReader(archiveItem.Json)));

            return queueItems;
        }
    }
}

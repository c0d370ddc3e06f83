/*
 * Reads CSV exports into typed lists: each method opens the given file, parses it with the
 * invariant culture, and maps each row to a ftReceiptJournal or ftQueueItem by its header names.
 */
using CsvHelper;
using CsvHelper.Configuration;
using jalrobex.ExportTool.Models;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace jalrobex.ExportTool.Data
{
    public static class MiddlewareDataRepository
    {
        public static List<ftReceiptJournal> GetReceiptJournalsFromFile(string file)
        {
            using (var reader = new StreamReader(file))
            using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { BadDataFound = null }))
            {
                // GetRecords yields rows lazily, so ToList must run here, before the reader and
                // file are disposed.
                return csv.GetRecords<ftReceiptJournal>().ToList();
            }
        }

        public static List<ftQueueItem> GetQueueItemsFromFile(string file)
        {
            using (var reader = new StreamReader(file))
            using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { BadDataFound = null }))
            {
                return csv.GetRecords<ftQueueItem>().ToList();
            }
        }
    }
}

/*
 * Loads an archive's journal XML and turns each child of the root element that has the given name
 * into a QueueItem, reading its six child elements by name. The two public methods differ only in
 * that name: Receipt for the receipt journal and Closing for the closing journal.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using jalrobex.ExportTool.Models;

namespace jalrobex.ExportTool.Extensions
{
    /// <summary>
    /// Reads the journal XML of an archive (MODAT_Receipt.xsd, MODAT_DailyClosing.xsd) into queue items.
    /// </summary>
    public static class ImportHelper
    {
        public static List<QueueItem> ParseJournalReceiptV2File(string path)
        {
            return ParseJournalFile(path, "Receipt");
        }

        public static List<QueueItem> ParseJournalClosingV2File(string path)
        {
            return ParseJournalFile(path, "Closing");
        }

        private static List<QueueItem> ParseJournalFile(string path, string itemName)
        {
            // Only direct children of the root are read, and elements with other names are
            // skipped. A missing string element gives null. A missing TimeStamp or
            // ReceiptTypeSortOrder makes the long or int cast throw, and so does a value that is
            // not a number.
            return XDocument.Load(path).Root.Elements(itemName).Select(e => new QueueItem
            {
                ReceiptIdentification = (string)e.Element("ReceiptIdentification"),
                TimeStamp = (long)e.Element("TimeStamp"),
                ReceiptTypeSortOrder = (int)e.Element("ReceiptTypeSortOrder"),
                Data = (string)e.Element("Data"),
                PreviousHash = (string)e.Element("PreviousHash"),
                Hash = (string)e.Element("Hash")
            }).ToList();
        }
    }
}

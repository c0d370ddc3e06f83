/*
 * Mirrors one receipt journal row. ftQueueItemId links it to its queue item, TimeStamp holds
 * DateTime ticks, and ftReceiptHash chains it to the previous row.
 */
using System;

namespace jalrobex.ExportTool.Models
{
    public class ftReceiptJournal
    {
        public Guid ftReceiptJournalId { get; set; }
        public Guid ftQueueItemId { get; set; }
        public string ftReceiptIdentification { get; set; }
        public string ftReceiptCaseData { get; set; }
        public long TimeStamp { get; set; }
        public string ftReceiptHash { get; set; }
    }
}

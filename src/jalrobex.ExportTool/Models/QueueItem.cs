namespace jalrobex.ExportTool.Models
{
    // One receipt or closing of an archive's journal XML, with its place in its chain.
    public class QueueItem
    {
        public string ReceiptIdentification { get; set; }
        public long TimeStamp { get; set; }
        public int ReceiptTypeSortOrder { get; set; }
        public string Data { get; set; }
        public string PreviousHash { get; set; }
        public string Hash { get; set; }
    }
}

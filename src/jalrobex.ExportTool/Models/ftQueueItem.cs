/*
 * One queue item, deserialized in lists by GetQueueItemsFromFile; the request and response texts
 * sit beside their hashes.
 */
using System;

namespace jalrobex.ExportTool.Models
{
    public class ftQueueItem
    {
        public Guid ftQueueItemId { get; set; }
        public string cbUser { get; set; }
        public string request { get; set; }
        public string requestHash { get; set; }
        public string response { get; set; }
        public string responseHash { get; set; }
    }
}

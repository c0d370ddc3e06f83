using System;
using System.Collections.Generic;
using jalrobex.ExportTool.Models;

namespace jalrobex.ExportTool.Domain
{
    public static partial class Chainer
    {
        public static (bool, string) CheckIfChainIsBroken(List<ftReceiptJournal> receiptJournals, Dictionary<Guid, ftQueueItem> queueItems)
        {
            return (false, "");
        }
    }
}

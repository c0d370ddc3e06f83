/*
 * Verifies hash chains over ordered receipt data. Each item's stored hash is recomputed from the
 * previous hash and the item's own fields, and the first mismatch is returned as (false, message)
 * naming the receipt. Callers must pass items already sorted, because order decides which hash
 * counts as "previous".
 */
using System;
using System.Collections.Generic;
using jalrobex.ExportTool.Models;

namespace jalrobex.ExportTool.Domain
{
    public static partial class Chainer
    {
        public static (bool, string) CheckIfChainIsBroken(List<ftReceiptJournal> receiptJournals, Dictionary<Guid, ftQueueItem> queueItems)
        {
            // The first journal is chained to an empty previous hash.
            var previousHash = "";
            foreach (var receiptJournal in receiptJournals)
            {
                // The indexer throws KeyNotFoundException when a journal's queue item id is
                // missing from the dictionary.
                if (!HashingHelper.CheckItemHash(previousHash, receiptJournal, queueItems[receiptJournal.ftQueueItemId]))
                {
                    return (false, $"Chain is broken at receipt '{receiptJournal.ftReceiptIdentification}'");
                }
                previousHash = receiptJournal.ftReceiptHash;
            }
            return (true, "");
        }

        /// <summary>
        /// The items come sorted by type sort order, then time; each type sort order is a chain of its own.
        /// </summary>
        public static (bool, string) CheckIfChainIsBroken(List<QueueItem> queueItems)
        {
            QueueItem previous = null;
            foreach (var item in queueItems)
            {
                // A link to the previous item is required only within the same sort order, so the
                // first item of each group is checked just against its own recomputed hash.
                if ((previous != null && previous.ReceiptTypeSortOrder == item.ReceiptTypeSortOrder && item.PreviousHash != previous.Hash)
                    || item.Hash != HashingHelper.GenerateHash(item.PreviousHash + item.ReceiptIdentification + item.TimeStamp + item.Data))
                {
                    return (false, $"Chain is broken at receipt '{item.ReceiptIdentification}'");
                }
                previous = item;
            }
            return (true, "");
        }
    }
}

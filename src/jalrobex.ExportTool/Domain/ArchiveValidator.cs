/*
 * Checks an exported archive zip. It first extracts the zip next to itself and then runs three
 * checks in a fixed order: file hashes listed in FileHashes.txt, request/response hashes of the
 * items in QueueItems.json, and XSD validation plus hash chaining of the journalReceipt files.
 * Each check prints its step through ConsoleHelper. On its first failure a check prints an error
 * and returns. Checks return nothing, so a failed check does not stop the later ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml.Schema;
using jalrobex.ExportTool.Data;
using jalrobex.ExportTool.Extensions;
using jalrobex.ExportTool.Models;
using Newtonsoft.Json;

namespace jalrobex.ExportTool.Domain
{
    public static class ArchiveValidator
    {
        public static void ValidateArchiveZipFile(string archiveZipFile)
        {
            ConsoleHelper.Loading("[1] - Extracting archive");

            // The target folder sits beside the zip and takes its name without extension, e.g.
            // "C:\exports\data.zip" extracts to "C:\exports\data".
            var archiveDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(archiveZipFile)), Path.GetFileNameWithoutExtension(archiveZipFile));
            // Overwrite is on, so a second run over the same zip replaces the files from the first
            // run instead of throwing.
            ZipFile.ExtractToDirectory(archiveZipFile, archiveDirectory, true);

            ValidateFileHashForArchive(archiveDirectory);
            ValidateRequestResponseHashes(archiveDirectory);
            ValidateChaining(archiveDirectory);
        }

        public static void ValidateFileHashForArchive(string archiveDirectory)
        {
            ConsoleHelper.Loading("[2.1] - Verifying file hashes");

            // GetFileHash hashes the path it is given, so each file is read by its name within the archive.
            var currentDirectory = Directory.GetCurrentDirectory();
            // The current directory applies to the whole process, so the finally block restores it
            // on every exit: normal completion, the early return on a mismatch, or an exception.
            Directory.SetCurrentDirectory(archiveDirectory);
            try
            {
                // Each line is "name;hash". A line without ';' makes fileHash[1] throw.
                foreach (var line in File.ReadAllLines("FileHashes.txt"))
                {
                    var fileHash = line.Split(';');
                    // Stops at the first mismatch, so at most one bad file is reported.
                    if (HashingHelper.GetFileHash(fileHash[0]) != fileHash[1])
                    {
                        ConsoleHelper.Error($"File hash of '{fileHash[0]}' is invalid");
                        return;
                    }
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(currentDirectory);
            }

            ConsoleHelper.Success($"File hash checks successful");
        }

        public static void ValidateRequestResponseHashes(string archiveDirectory)
        {
            ConsoleHelper.Loading("[2.2] - Verifying request/response hashes");

            var queueItems = JsonConvert.DeserializeObject<List<ftQueueItem>>(File.ReadAllText(Path.Combine(archiveDirectory, "QueueItems.json")));

            foreach (var queueItem in queueItems)
            {
                // Both stored hashes are Base64 SHA-256 of the request or response text. A
                // mismatch in either one fails the item.
                if (HashingHelper.GenerateHash(queueItem.request) != queueItem.requestHash || HashingHelper.GenerateHash(queueItem.response) != queueItem.responseHash)
                {
                    ConsoleHelper.Error($"Request/response hash of queue item '{queueItem.ftQueueItemId}' is invalid");
                    return;
                }
            }

            ConsoleHelper.Success($"Request/response hash checks successful");
        }

        public static void ValidateChaining(string archiveDirectory)
        {
            ConsoleHelper.Loading("[2.3] - Verifying chaining");

            var dirInfo = new DirectoryInfo(archiveDirectory);

            // The hash list and any ".copy" files are not journal data, so they are left out of
            // both validation and parsing.
            var files = dirInfo.GetFiles().Where(f => !(f.Name == "FileHashes.txt" || f.FullName.EndsWith(".copy"))).ToList();

            List<QueueItem> receiptItems = new List<QueueItem>();
            List<QueueItem> closingItems = new List<QueueItem>();

            foreach (var file in files)
            {
                // A fresh schema set is built per file, so each file is checked only against the
                // schema for its own name prefix.
                var xset = new XmlSchemaSet();
                if (file.Name.StartsWith("journalReceipt"))
                {
                    // Relative schema paths resolve against the process's current directory, which
                    // ValidateFileHashForArchive has restored by this point.
                    xset.Add(null, "MODAT_Receipt.xsd");
                }
                else if (file.Name.StartsWith("journalClosing"))
                {
                    xset.Add(null, "MODAT_DailyClosing.xsd");
                }
                else
                {
                    continue;
                }

                string error = null;
                // With a handler, Validate reports problems through the callback instead of
                // throwing, and ??= keeps only the first message.
                XDocument.Load(file.FullName).Validate(xset, (sender, e) => error ??= e.Message);
                if (error != null)
                {
                    ConsoleHelper.Error($"Could not validate '{file}': {error}");
                    return;
                }
            }

            // Parsing starts only after every journal file has passed its schema.
            foreach (var file in files)
            {
                if (file.Name.StartsWith("journalReceipt"))
                {
                    receiptItems.AddRange(ImportHelper.ParseJournalReceiptV2File(archiveDirectory + "/" + file.Name));

                }
            }

            foreach (var file in files)
            {
                if (file.Name.StartsWith("journalClosing"))
                {
                    closingItems.AddRange(ImportHelper.ParseJournalClosingV2File(archiveDirectory + "/" + file.Name));
                }
            }

            // The second OrderBy is stable, so items end up grouped by ReceiptTypeSortOrder and
            // ordered by TimeStamp within each group, e.g. (order 2, t1), (order 1, t3), (order 1,
            // t2) becomes (1, t2), (1, t3), (2, t1).
            receiptItems = receiptItems.OrderBy(i => i.TimeStamp).OrderBy(i => i.ReceiptTypeSortOrder).ToList();
            closingItems = closingItems.OrderBy(i => i.TimeStamp).ToList();

            (bool, string) isvalid = Chainer.CheckIfChainIsBroken(receiptItems);

            // Item1 false means the chain is broken, and Item2 holds the message naming the
            // receipt.
            if (!isvalid.Item1)
            {
                ConsoleHelper.Error(isvalid.Item2);
                return;
            }


            ConsoleHelper.Success($"Chaining checks successful");
        }
    }
}

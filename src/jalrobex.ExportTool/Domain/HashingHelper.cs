/*
 * Computes the SHA-256 values used to check archive integrity: Base64 hashes of strings and of
 * files, and a legacy uppercase-hex receipt journal hash that Chainer compares with the stored
 * ftReceiptHash.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using jalrobex.ExportTool.Models;

namespace jalrobex.ExportTool.Domain
{
    public static class HashingHelper
    {
        public static bool CheckItemHash(string previousHash, ftReceiptJournal receiptJournal, ftQueueItem queueItem)
        {
            var hashByteArray = HashingHelper.GenerateHash(previousHash, receiptJournal, queueItem);

            // BitConverter gives "AB-CD-..." and removing the dashes yields uppercase hex, the
            // form ftReceiptHash is compared in.
            var currenthash = BitConverter.ToString(hashByteArray).Replace("-", "");

            return currenthash == receiptJournal.ftReceiptHash;
        }

        public static string GetFileHash(string filePath)
        {
            using var sha256 = SHA256.Create();

            // The path bytes come before the file's bytes, so the same content under another path
            // hashes differently. That is why callers pass the name exactly as listed in
            // FileHashes.txt.
            var hashableByteArray = Encoding.UTF8.GetBytes(filePath).Concat(File.ReadAllBytes(filePath)).ToArray();
            var encodedValue = sha256.ComputeHash(hashableByteArray);

            return Convert.ToBase64String(encodedValue);
        }

        [Obsolete]
        public static byte[] GenerateHash(string previousHash, ftReceiptJournal receiptJournal, ftQueueItem queueItem)
        {
            using var sha256 = SHA256.Create();

            // The fields are joined without separators, and TimeStamp goes in through its default
            // string conversion.
            var hashableByteArray = Encoding.UTF8.GetBytes(previousHash + receiptJournal.ftReceiptCaseData + receiptJournal.ftReceiptIdentification + receiptJournal.TimeStamp + queueItem.cbUser);

            return sha256.ComputeHash(hashableByteArray);
        }

        public static string GenerateHash(string data)
        {
            using var sha256 = SHA256.Create();

            var hashableByteArray = Encoding.UTF8.GetBytes(data);

            byte[] encodedValue = sha256.ComputeHash(hashableByteArray);

            // A 32-byte digest always encodes to 44 Base64 characters.
            return Convert.ToBase64String(encodedValue);
        }
    }
}

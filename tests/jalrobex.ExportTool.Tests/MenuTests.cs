using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using jalrobex.ExportTool.Domain;
using jalrobex.ifPOS.v0;
using Xunit;
using ZXing;
using ZXing.Common;

namespace jalrobex.ExportTool.Tests
{
    // Each test types into the program, started as the README says, against the middleware stand-in.
    public class MenuTests : IClassFixture<MiddlewareFixture>
    {
        private readonly MiddlewareFixture _middleware;
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test writes into its own empty
        /// folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

        public MenuTests(MiddlewareFixture middleware)
        {
            _middleware = middleware;
        }

        [Fact]
        public void Menu1PrintsTheVersionReadAtStart()
        {
            var (_, output) = _middleware.RunProgram("1\nxexit\n");

            // The Replace folds a doubled carriage return into one, so the text matches the CRLF
            // breaks between the printed version parts of 1.3.2.7.
            Assert.Contains("Major : 1\r\n  Minor : 3\r\n  Revision : 7", output.Replace("\r\r", "\r"));
        }

        [Fact]
        public void Menu2EchoesTheMessageInJsonAndInXml()
        {
            var (_, json) = _middleware.RunProgram("2\nBonjour\nx2\n\nxexit\n");
            var (_, xml) = _middleware.RunProgram("2\nBonsoir\nxexit\n", $"--url {_middleware.Url} --cashboxid {_middleware.CashBoxId} --accesstoken {MiddlewareFixture.AccessToken} --json false");

            // The regex allows ANSI colour sequences between the label and the echoed text.
            Assert.Matches("Écho \\(echo\\):(\u001b\\[[0-9;]*m)*  Bonjour", json);
            // The second echo sends an empty line, which comes back as "Salut le monde !".
            Assert.Matches("Écho \\(echo\\):(\u001b\\[[0-9;]*m)*  Salut le monde !", json);
            Assert.Matches("Écho <string[^>]*>Bonsoir</string>", xml);
        }

        [Fact]
        public void Menus3And4SignZeroAndAuditReceiptsAndDrawTheirChainAsQR()
        {
            var (_, output) = _middleware.RunProgram("3\nxx4\nxxexit\n");

            // The expected case is interpolated as a decimal number, matching how the printed
            // request JSON writes a long.
            Assert.Contains($"\"ftReceiptCase\": {0x4652_0000_0000_000F}", output);
            Assert.Contains($"\"ftReceiptCase\": {0x4652_0000_0000_0013}", output);
            var chains = Regex.Matches(output, "Chaînage:(\\w+)").Select(m => m.Groups[1].Value).ToList();
            Assert.Equal(2, chains.Count);
            // The codes read back from the drawing must equal these hashes in the same order.
            Assert.Equal(chains, DrawnCodes(output));
        }

        [Fact]
        public void Menu5WrapsTheMessageAndDrawsItAsAztec()
        {
            var (_, output) = _middleware.RunProgram("5\nBonjour été\nxx5\n\nxxexit\n");

            // The typed message is wrapped as {"message": ...} in ftReceiptCaseData and appears
            // escaped inside the printed request JSON.
            Assert.Contains("\"ftReceiptCaseData\": \"{\\\"message\\\": \\\"Bonjour été\\\"}\"", output);
            Assert.Contains("\"ftReceiptCaseData\": \"\"", output);
            var codes = DrawnCodes(output);
            Assert.Equal(3, codes.Count);
            Assert.Equal("{\"message\": \"Bonjour été\"}", codes[1]);
        }

        [Fact]
        public void Menu6WritesTheArchiveOfTheArchiveReceiptIntoTheTypedFolder()
        {
            // The export subfolder does not exist beforehand, so the archive is only found there
            // if menu 6 creates the folder.
            var zip = DownloadArchive(Path.Combine(_folder, "export"));

            using var archive = ZipFile.OpenRead(zip);
            Assert.Contains("journalReceipt.xml", archive.Entries.Select(e => e.Name));
            Assert.Contains("FileHashes.txt", archive.Entries.Select(e => e.Name));
        }

        [Fact]
        public void Menu7ExportsTheFrenchJournalsThePerpetualTotalAndTheArchiveOfARow()
        {
            var provider = _middleware.Provider();
            var ticket = ReceiptRequests.ZeroReceiptRequest(1, _middleware.CashBoxId.ToString(), 0x4652_0000_0000_0001);
            ticket.cbChargeItems = new[] { new ChargeItem { Amount = 12.5m, VATRate = 20 }, new ChargeItem { Amount = 3m, VATRate = 5.5m } };
            ticket.cbPayItems = new[] { new PayItem { Amount = 15.5m, ftPayItemCase = 0x4652_0000_0000_0001 } };
            var signed = provider.Sign(ticket);
            var row = provider.Sign(ReceiptRequests.ZeroReceiptRequest(2, _middleware.CashBoxId.ToString(), 0x4652_0000_0000_0015)).ftQueueRow;

            // The first run answers the row prompt with abc, and the script goes on to two more
            // menu 7 runs. The exit code of 0 therefore shows that an invalid row does not end the
            // program.
            var (code, output) = _middleware.RunProgram($"7\n{_folder}\n14\nabc\n7\n{_folder}\n1\n7\n{_folder}\n14\n{row}\nexit\n");

            Assert.Equal(0, code);
            // Interpolating 15.5m uses the current culture, like the program's output, so the
            // expected text follows the machine's decimal separator.
            Assert.Contains($"Le total perpétuel est: {15.5m}", output);
            Assert.Equal(16, Directory.GetFiles(_folder).Length);
            Assert.Contains(signed.ftReceiptIdentification, File.ReadAllText(Directory.GetFiles(_folder, "*(Tickets)*").Single()));
            // The totalizer file is expected to be compact JSON, with no space after the colon.
            Assert.Contains("\"perpetualTotalizer\":15.5", File.ReadAllText(Directory.GetFiles(_folder, "*_totalizer_*").Single()));
            Assert.True(new FileInfo(Directory.GetFiles(_folder, "*_Archive_*.zip").Single()).Length > 0);
        }

        [Fact]
        public void Menu8ExportsTheActionReceiptAndQueueItemJournals()
        {
            // Signing one receipt first gives each of the three journals at least one row.
            _middleware.Provider().Sign(ReceiptRequests.ZeroReceiptRequest(1, _middleware.CashBoxId.ToString(), 0x4652_0000_0000_000F));

            _middleware.RunProgram($"8\n{_folder}\n1\nexit\n");

            // Each CSV opens with the header of its record type, whose first property names the
            // journal.
            Assert.StartsWith("ftActionJournalId,", File.ReadAllText(Directory.GetFiles(_folder, "*(ActionJournal)*").Single()));
            Assert.StartsWith("ftReceiptJournalId,", File.ReadAllText(Directory.GetFiles(_folder, "*(ReceiptJournal)*").Single()));
            Assert.StartsWith("ftQueueItemId,", File.ReadAllText(Directory.GetFiles(_folder, "*(QueueItemJournal)*").Single()));
        }

        [Fact]
        public void Menu9Option1ChecksADownloadedArchive()
        {
            var zip = DownloadArchive(_folder);

            var (_, output) = _middleware.RunProgram($"9\n1\n{zip}\nexit\n");

            Assert.Contains("File hash checks successful", output);
            Assert.Contains("Request/response hash checks successful", output);
            Assert.Contains("Chaining checks successful", output);
        }

        /// <summary>
        /// The download is extracted twice, so that the schema break and the hash and chain breaks
        /// are checked in separate folders.
        /// </summary>
        [Fact]
        public void Menu9Options2To4ReportATamperedFileHashChainOrSchemaInRed()
        {
            var folder = Path.Combine(_folder, "archive");
            var closingFolder = Path.Combine(_folder, "closing");
            var zip = DownloadArchive(_folder);
            ZipFile.ExtractToDirectory(zip, folder);
            ZipFile.ExtractToDirectory(zip, closingFolder);
            var closing = Path.Combine(closingFolder, "journalClosing.xml");
            // An added Note element before Data is something the closing schema does not allow.
            File.WriteAllText(closing, File.ReadAllText(closing).Replace("<Data>", "<Note /><Data>"));
            var journal = Path.Combine(folder, "journalReceipt.xml");
            // Each chain Hash covers the receipt's identification, so changing ft to fu breaks the
            // chain at the first receipt. It also changes the file's bytes, so they no longer
            // match FileHashes.txt.
            File.WriteAllText(journal, File.ReadAllText(journal).Replace("<ReceiptIdentification>ft", "<ReceiptIdentification>fu"));
            var queueItems = Path.Combine(folder, "QueueItems.json");
            // The first character of every responseHash is replaced, A becoming B and any other
            // character becoming A, so that no hash stays valid.
            File.WriteAllText(queueItems, Regex.Replace(File.ReadAllText(queueItems), "(\"responseHash\": \")(.)", m => m.Groups[1].Value + (m.Groups[2].Value == "A" ? "B" : "A")));

            var (_, output) = _middleware.RunProgram($"9\n2\n{folder}\n9\n3\n{folder}\n9\n4\n{folder}\n9\n4\n{closingFolder}\nexit\n");

            Assert.Matches("\u001b\\[31m[^\n]*File hash of 'journalReceipt.xml' is invalid", output);
            Assert.Matches("\u001b\\[31m[^\n]*Request/response hash of queue item '[-0-9a-f]+' is invalid", output);
            Assert.Matches("\u001b\\[31m[^\n]*Chain is broken at receipt 'fu", output);
            Assert.Matches("\u001b\\[31m[^\n]*Could not validate '[^']*journalClosing.xml'", output);
        }

        private string DownloadArchive(string folder)
        {
            _middleware.RunProgram($"6\nxx{folder}\nxexit\n");
            // The download is expected to leave exactly one archive_*.zip in the folder.
            return Directory.GetFiles(folder, "archive_*.zip").Single();
        }

        // Reads back each code that the program drew: a run of lines of block characters, two rows
        // of modules to a character, drawn light on dark.
        private static List<string> DrawnCodes(string output)
        {
            var codes = new List<string>();
            var lines = new List<string>();
            // The appended empty line ends the last run, so a code that closes the output is still
            // read.
            foreach (var line in output.Split('\n').Select(l => l.TrimEnd('\r')).Append(""))
            {
                // A line made only of block characters and spaces belongs to a code. An empty line
                // or any other text ends the run.
                if (line.Length > 0 && line.All(c => "█▀▄ ".Contains(c)))
                {
                    lines.Add(line);
                    continue;
                }
                if (lines.Count == 0) continue;
                // Each text line holds two module rows, so 10 lines give an image 20 pixels high.
                int width = lines.Max(l => l.Length), height = lines.Count * 2;
                var pixels = new byte[width * height];
                for (int y = 0; y < lines.Count; y++)
                    for (int x = 0; x < lines[y].Length; x++)
                    {
                        // A full or upper block lights the top pixel and a full or lower block the
                        // bottom one. Spaces and the part of the row past a short line stay 0,
                        // which is dark.
                        pixels[2 * y * width + x] = (byte)("█▀".Contains(lines[y][x]) ? 255 : 0);
                        pixels[(2 * y + 1) * width + x] = (byte)("█▄".Contains(lines[y][x]) ? 255 : 0);
                    }
                var bitmap = new BinaryBitmap(new HybridBinarizer(new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.Gray8)));
                // ZXing.Net returns null when it finds no code, so an unreadable drawing adds null
                // and later codes keep their index.
                codes.Add(new MultiFormatReader().decode(bitmap, new Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true })?.Text);
                lines.Clear();
            }
            return codes;
        }
    }
}

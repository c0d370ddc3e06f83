/*
 * Two test classes, each given its own middleware fixture, talk to it through the provider and the
 * program. SigningTests signs one zero receipt through the JSON provider and one through the XML
 * provider, then checks queue rows, references and signature formats. ChainTests signs three
 * receipts and runs the program with typed input to export journals into a temporary folder. It
 * reads the receipt and queue-item journals back and checks that Chainer accepts the whole chain
 * but reports a break when the first entry is dropped or the third is altered.
 */
using System.IO;
using System.Linq;
using jalrobex.ExportTool.Data;
using jalrobex.ExportTool.Domain;
using Xunit;

namespace jalrobex.ExportTool.Tests
{
    public class SigningTests : IClassFixture<MiddlewareFixture>
    {
        private readonly MiddlewareFixture _middleware;

        public SigningTests(MiddlewareFixture middleware)
        {
            _middleware = middleware;
        }

        [Fact]
        public void ReceiptsSignedInJsonAndXmlAreNumberedWithTheirReferenceAndSignatures()
        {
            // Only the JSON request carries the extra payload; it must come back unchanged as the
            // Data of the second signature.
            var first = _middleware.Provider().Sign(ReceiptRequests.ZeroReceiptRequest(1, _middleware.CashBoxId.ToString(), 0x4652_0000_0000_0014, "{\"message\": \"a\"}"));
            var second = _middleware.Provider("xml").Sign(ReceiptRequests.ZeroReceiptRequest(2, _middleware.CashBoxId.ToString(), 0x4652_0000_0000_000F));

            // Rows 1 and 2 hold because the fixture is created per class and this class has one
            // test, so these are the first receipts its middleware signs.
            Assert.Equal((1L, "1", 2L, "2"), (first.ftQueueRow, first.cbReceiptReference, second.ftQueueRow, second.cbReceiptReference));
            // The two receipts differ only in case value and format, yet get three signatures
            // against two.
            Assert.Equal(new long[] { 0x3, 0x8, 0x1 }, first.ftSignatures.Select(s => s.ftSignatureFormat));
            Assert.Equal("{\"message\": \"a\"}", first.ftSignatures[1].Data);
            Assert.Equal(new long[] { 0x3, 0x1 }, second.ftSignatures.Select(s => s.ftSignatureFormat));
        }
    }

    public class ChainTests : IClassFixture<MiddlewareFixture>
    {
        private readonly MiddlewareFixture _middleware;

        public ChainTests(MiddlewareFixture middleware)
        {
            _middleware = middleware;
        }

        [Fact]
        public void ExportedJournalsChainAndBreakAtAnAlteredOrMissingEntry()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            for (int n = 1; n <= 3; n++)
            {
                _middleware.Provider().Sign(ReceiptRequests.ZeroReceiptRequest(n, _middleware.CashBoxId.ToString(), 0x4652_0000_0000_000F));
            }
            // The program reads these lines in order at its prompts: a command, the export folder,
            // a further answer, then exit.
            _middleware.RunProgram($"8\n{folder}\n1\nexit\n");
            // Single throws unless exactly one exported file matches each pattern.
            var receiptJournals = MiddlewareDataRepository.GetReceiptJournalsFromFile(Directory.GetFiles(folder, "*(ReceiptJournal)*").Single());
            // Chainer looks queue items up by id; ToDictionary throws if an id repeats.
            var queueItems = MiddlewareDataRepository.GetQueueItemsFromFile(Directory.GetFiles(folder, "*(QueueItemJournal)*").Single()).ToDictionary(q => q.ftQueueItemId);

            Assert.Equal((true, ""), Chainer.CheckIfChainIsBroken(receiptJournals, queueItems));
            // Each chain value rests on the receipt before: without the first, the second breaks.
            Assert.Equal((false, "Chain is broken at receipt 'ft2#'"), Chainer.CheckIfChainIsBroken(receiptJournals.Skip(1).ToList(), queueItems));
            // Changing the case data of the third receipt changes what its chain value is computed
            // from, so the break is reported there.
            receiptJournals[2].ftReceiptCaseData = "x";
            Assert.Equal((false, "Chain is broken at receipt 'ft3#'"), Chainer.CheckIfChainIsBroken(receiptJournals, queueItems));
        }
    }
}

/*
 * Builds a test receipt request whose amounts are all zero. It has one charge item and one pay
 * item, and the caller's cash box id, receipt case and optional case data. The number n marks both
 * the terminal and the reference, so requests built with different n can be told apart.
 */
using System;
using System.Xml.Serialization;
using jalrobex.ifPOS.v0;
using jalrobex.ifPOS.v0.me;

namespace jalrobex.ExportTool.Domain
{
    public static class ReceiptRequests
    {
        public static ReceiptRequest ZeroReceiptRequest(int n, string cashBoxId, long ftReceiptCase, string msgReceiptCaseData = "")
        {
            // With n = 3, cbTerminalID is "3" and cbReceiptReference is "Beleg-3".
            return new ReceiptRequest()
            {
                ftCashBoxID = cashBoxId,
                ftPosSystemId = new Guid("00000000-0000-0000-0000-000000000000"),
                cbTerminalID = n.ToString(),
                cbReceiptReference = $"Beleg-{n}",
                cbReceiptMoment = DateTime.UtcNow,
                cbReceiptAmount = 0,
                ftReceiptCase = ftReceiptCase,
                cbChargeItems = new ChargeItem[]
                {
                    new ChargeItem()
                    {
                        // This charge item reads DateTime.UtcNow a second time, so Moment can be a
                        // little later than cbReceiptMoment.
                        Quantity = 1,
                        Description = "Description",
                        Amount = 0,
                        VATRate = 0,
                        VATAmount = 0,
                        ftChargeItemCase = 0x4154000000000065,
                        Moment = DateTime.UtcNow
                    }
                },
                cbPayItems = new[]
                {
                    new PayItem()
                    {
                        // Amount stays 0 to match the zero cbReceiptAmount and the zero charge
                        // item.
                        Quantity = 1,
                        Description = "Description",
                        Amount = 0,
                        ftPayItemCase = 0
                    }
                },
                ftReceiptCaseData = string.IsNullOrEmpty(msgReceiptCaseData) ? "" : msgReceiptCaseData,
            };
        }
    }
}

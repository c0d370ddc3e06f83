/*
 * Builds a minimal ReceiptRequest with empty charge and pay item arrays, terminal "1", the current
 * UTC time, and n as its reference; for example, n = 7 gives cbReceiptReference "7".
 */
using jalrobex.ifPOS.v0;
using System;

namespace jalrobex.ExportTool.Domain
{
    public static class ReceiptRequests
    {
        public static ReceiptRequest ZeroReceiptRequest(int n, string cashBoxId, long ftReceiptCase, string msgReceiptCaseData = "")
        {
            var request = new ReceiptRequest();
            request.ftCashBoxID = cashBoxId;
            request.cbTerminalID = "1";
            request.ftReceiptCase = ftReceiptCase;
            request.cbReceiptReference = $"{n}";
            request.cbReceiptMoment = DateTime.UtcNow;
            request.ftReceiptCaseData = msgReceiptCaseData;
            request.cbChargeItems = new ifPOS.v0.ChargeItem[0];
            request.cbPayItems = new ifPOS.v0.PayItem[0];
            return request;
        }
    }
}

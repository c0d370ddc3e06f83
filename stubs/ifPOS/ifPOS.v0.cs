// Stand-in for the middleware's interface package jalrobex.ifPOS.v0, which can't be had here:
// the request, response and item types with the members that the program and the middleware
// stand-in set or read. They travel as JSON (Newtonsoft) and through DataContractSerializer.
using System;

namespace jalrobex.ifPOS.v0
{
    public class ReceiptRequest
    {
        public string ftCashBoxID { get; set; }
        public Guid ftPosSystemId { get; set; }
        public string cbTerminalID { get; set; }
        public string cbReceiptReference { get; set; }
        public DateTime cbReceiptMoment { get; set; }
        public decimal? cbReceiptAmount { get; set; }
        public long ftReceiptCase { get; set; }
        public string ftReceiptCaseData { get; set; }
        public ChargeItem[] cbChargeItems { get; set; }
        public PayItem[] cbPayItems { get; set; }
    }

    public class ChargeItem
    {
        public decimal Quantity { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public decimal VATRate { get; set; }
        public decimal? VATAmount { get; set; }
        public long ftChargeItemCase { get; set; }
        public DateTime? Moment { get; set; }
    }

    public class PayItem
    {
        public decimal Quantity { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public long ftPayItemCase { get; set; }
    }

    public class ReceiptResponse
    {
        public string ftCashBoxID { get; set; }
        public string ftQueueID { get; set; }
        public string ftQueueItemID { get; set; }
        public long ftQueueRow { get; set; }
        public string cbTerminalID { get; set; }
        public string cbReceiptReference { get; set; }
        public string ftCashBoxIdentification { get; set; }
        public string ftReceiptIdentification { get; set; }
        public DateTime ftReceiptMoment { get; set; }
        public SignaturItem[] ftSignatures { get; set; }
        public long ftState { get; set; }
    }

    public class SignaturItem
    {
        public long ftSignatureFormat { get; set; }
        public long ftSignatureType { get; set; }
        public string Caption { get; set; }
        public string Data { get; set; }
    }
}

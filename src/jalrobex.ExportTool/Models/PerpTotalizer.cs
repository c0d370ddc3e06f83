namespace jalrobex.ExportTool.Models
{
  public class PerpTotalizer
  {
    public string ftCashboxId { get; set; }
    public string ftQueueId { get; set; }
    public string Siret { get; set; }
    /// <summary>
    /// In the menu 7 test, a ticket with charges of 12.5 and 3 leads to an exported
    /// perpetualTotalizer of 15.5.
    /// </summary>
    public decimal perpetualTotalizer { get; set; }
    public decimal perpetualCITotalNormal { get; set; }
    public decimal perpetualCITotalReduced1 { get; set; }
    public decimal perpetualCITotalReduced2 { get; set; }
    public decimal perpetualCITotalReducedS { get; set; }
    public decimal perpetualCITotalUnknown { get; set; }
    public decimal perpetualCITotalZero { get; set; }
    public decimal perpetualPITotalCash { get; set; }
    public decimal perpetualPITotalNonCash { get; set; }
    public decimal perpetualPITotalInternal { get; set; }
    public decimal perpetualPITotalUnknown { get; set; }
  }
}

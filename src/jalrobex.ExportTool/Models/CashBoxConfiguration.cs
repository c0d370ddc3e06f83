/*
 * Plain property classes for a configuration document that lists cashboxes, French queues with
 * their running totals, and signature creation units. None of them has logic, so a serializer
 * fills them by property name and leaves anything absent at its default.
 */
using System.Collections.Generic;

namespace jalrobex.ExportTool.Models
{
  public class CashBoxConfiguration
  {
    /// <summary>
    /// Each list stays null when the document lacks it, because nothing here creates an empty one.
    /// </summary>
    public List<ftCashBox> CashBoxList { get; set; }
    public List<ftQueueFR> QueueFRList { get; set; }
    public List<ftSignaturCreationUnitFR> SignaturCreationUnitFRList { get; set; }
  }

  public class ftCashBox
  {
    public string ftCashBoxId { get; set; }
  }

  // T* are the totals of tickets and I* those of invoices.
  public class ftQueueFR
  {
    public string ftQueueFRId { get; set; }
    public decimal TTotalizer { get; set; }
    /// <summary>
    /// The CI totals are kept in six buckets and the PI totals in four, and a total that is absent
    /// reads as 0.
    /// </summary>
    public decimal TCITotalNormal { get; set; }
    public decimal TCITotalReduced1 { get; set; }
    public decimal TCITotalReduced2 { get; set; }
    public decimal TCITotalReducedS { get; set; }
    public decimal TCITotalUnknown { get; set; }
    public decimal TCITotalZero { get; set; }
    public decimal TPITotalCash { get; set; }
    public decimal TPITotalNonCash { get; set; }
    public decimal TPITotalInternal { get; set; }
    public decimal TPITotalUnknown { get; set; }
    public decimal ITotalizer { get; set; }
    public decimal ICITotalNormal { get; set; }
    public decimal ICITotalReduced1 { get; set; }
    public decimal ICITotalReduced2 { get; set; }
    public decimal ICITotalReducedS { get; set; }
    public decimal ICITotalUnknown { get; set; }
    public decimal ICITotalZero { get; set; }
    public decimal IPITotalCash { get; set; }
    public decimal IPITotalNonCash { get; set; }
    public decimal IPITotalInternal { get; set; }
    public decimal IPITotalUnknown { get; set; }
  }

  public class ftSignaturCreationUnitFR
  {
    /// <summary>
    /// Kept as text, so leading zeros survive.
    /// </summary>
    public string Siret { get; set; }
  }
}

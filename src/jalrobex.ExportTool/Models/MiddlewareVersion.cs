/*
 * Wraps one System.Version, whose parts read as separate numbers.
 */
using System;

namespace jalrobex.ExportTool.Models
{
  public class MiddlewareVersion
  {
    public Version Version { get; set; }
  }
}

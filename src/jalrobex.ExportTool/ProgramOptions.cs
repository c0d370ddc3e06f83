using System;
using CommandLine;

namespace jalrobex.ExportTool
{
  internal class ProgramOptions
  {
    [Option("url", Required = true, HelpText = "Adresse du middleware")]
    public string url { get; set; }

    [Option("cashboxid", Required = true, HelpText = "CashBoxID")]
    public Guid cashboxid { get; set; }

    [Option("accesstoken", Required = true, HelpText = "AccessToken")]
    public string accesstoken { get; set; }

    [Option("json", Default = true, HelpText = "JSON (true) ou XML (false)")]
    public bool? json { get; set; }

    // A missing or invalid option, --help and --version print the parser's text and end the
    // process with status 1.
    public static ProgramOptions GetOptionsFromCommandLine(string[] args)
    {
      return Parser.Default.ParseArguments<ProgramOptions>(args).MapResult(o => o, errors =>
      {
        Environment.Exit(1);
        return null;
      });
    }
  }
}

/*
 * An interactive console client for a signing middleware. Main reads the command-line options,
 * builds one communication provider and caches the middleware version, then redraws the menu
 * forever. Each command either signs a special receipt and prints the response with its 2D codes,
 * or downloads journals and archives to local files, or passes a user-typed path to
 * ArchiveValidator. All commands share the static provider, cashbox id and receipt counter, which
 * Main sets before the first menu appears, so no other method works until Main has run.
 */
using System;
using System.IO;
using CommandLine;
using jalrobex.ifPOS;
using jalrobex.ifPOS.v0;
using Serilog;
using System.Reflection;
using Newtonsoft.Json;
using System.Collections.Generic;
using jalrobex.ExportTool.Models;
using jalrobex.ExportTool.Domain;

namespace jalrobex.ExportTool
{
  internal class Program
  {
    /// <summary>
    /// Pre-incremented by every receipt command (options 3 to 6), so the first request of a run
    /// gets 1, the next 2, and so on. It is never reset and restarts at 0 with each new process.
    /// </summary>
    static int receiptCounter = 0;
    /// <summary>
    /// Placeholder only; Main always overwrites it with the URL from the command line before it is
    /// used.
    /// </summary>
    static string url = "https://signaturcloud-sandbox.example/";
    static Guid cashboxid;
    static string accesstoken = "";
    /// <summary>
    /// Chooses the "json" or "xml" format string handed to the provider; it is set once in Main.
    /// </summary>
    static bool json = true;
    /// <summary>
    /// Fetched once at startup, so option 1 shows this cached value rather than asking the
    /// middleware again.
    /// </summary>
    private static MiddlewareVersion _middlewareVersion;
    /// <summary>
    /// The single channel to the middleware. Signing, echo and every journal download go through
    /// it.
    /// </summary>
    private static MiddlewareCommunicationProvider _middlewareCommunicationProvider;

    private static void Main(string[] args)
    {
      // Raises the per-host concurrent HTTP connection limit of ServicePointManager, and does so
      // before the provider below is created.
      System.Net.ServicePointManager.DefaultConnectionLimit = 65535;
      var options = ProgramOptions.GetOptionsFromCommandLine(args);
      Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();


      url = options.url;
      if (!url.EndsWith("/")) { url = url + "/"; }
      cashboxid = options.cashboxid;
      accesstoken = options.accesstoken;
      json = options.json.Value;


      // Later code always reuses this instance and never builds another; the last argument is the
      // literal "json" or "xml" chosen by the flag.
      _middlewareCommunicationProvider = new MiddlewareCommunicationProvider(url, cashboxid, accesstoken, json ? "json" : "xml");
      // This must follow the provider construction, and it runs before any menu is shown.
      _middlewareVersion = _middlewareCommunicationProvider.GetMiddlewareVersion();
      // Sends a fixed message as a connectivity check before the menu loop starts.
      _middlewareCommunicationProvider.Echo("Communication établie");

      // There is no loop exit; the program ends only through Environment.Exit in the "exit" branch
      // of Command.
      while (true)
        Menu();
    }

    /// <summary>
    /// Draws the banner and the numbered command list, then blocks on one console line and hands it
    /// to Command; Main calls it again after every command.
    /// </summary>
    private static void Menu()
    {
      Console.ForegroundColor = ConsoleColor.Blue;
      Console.Write("\n");
      // The version shown is that of this executable's assembly, not the middleware version from
      // option 1.
      Console.Write("    jalrobex.Exporter FR [" + Assembly.GetExecutingAssembly().GetName().Version + "]     \n");
      Console.Write("    CashBoxID : " + cashboxid + "]     \n");
      Console.Write("\n");
      Console.ForegroundColor = ConsoleColor.White;
      Console.WriteLine("\r\n   1 : Version du middleware");
      Console.WriteLine("   2 : echo             ");
      // The hex codes shown for options 3 to 6 are the same constants that Command passes to
      // ZeroReceiptRequest.
      Console.WriteLine("   3 : Zero Receipt     (0x465200000000000F)");
      Console.WriteLine("   4 : Audit Receipt    (0x4652000000000013)");
      Console.WriteLine("   5 : Protocol Receipt (0x4652000000000014)");
      Console.WriteLine("   6 : Archive          (0x4652000000000015)");
      Console.WriteLine("   7 : Journaux français");
      Console.WriteLine("   8 : Journaux");
      Console.WriteLine("   9 : Fonctionnalités d'audit");
      Console.WriteLine("exit : Fermer l'application");
      Console.WriteLine("");
      Console.Write("Commande : ");
      Command(Console.ReadLine());
    }

    /// <summary>
    /// Dispatches one typed line. "exit" is checked first, then the text must parse as an int; each
    /// number 1 to 9 has its own independent if, so any other number matches nothing and the menu
    /// is simply redrawn.
    /// </summary>
    private static void Command(string input)
    {
      int number;

      // Case-insensitive prefix test, so "EXIT" or "exit now" also quit. This check comes before
      // the numeric parse because "exit" would otherwise be reported as unrecognised.
      if (input.ToLower().StartsWith("exit"))
      {
        // Asks the provider for a journal with type 0xFF, 0 and the current UTC tick count, and
        // prints the stream as text before quitting.
        using (var journal = _middlewareCommunicationProvider.Journal(0xFF, 0, DateTime.UtcNow.Ticks))
        using (StreamReader journalContents = new StreamReader(journal))
        {
          Console.WriteLine("\r\n {0:G} ========== Journal par défaut ========== ", DateTime.Now);
          Console.WriteLine(journalContents.ReadToEnd());
          // The process terminates here, from inside the using blocks.
          Environment.Exit(0);
        }
      }
      if (!int.TryParse(input, out number))
      {
        // Line breaks are removed only so the echoed command fits on one error line.
        input = input.Replace("\r\n", "").Replace("\r", "").Replace("\n", "");
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Write("\r\n  Erreur ! \r\n");
        Console.Write("  {0:G} : commande \"{1}\" non reconnue !", DateTime.Now, input);
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine();
      }
      else
      {
        // e.g. input "1" prints the version cached at startup and waits for a key before the menu
        // returns.
        if (number == 1)
        {
          Console.WriteLine("\r\n\r\n");
          Console.ForegroundColor = ConsoleColor.Green;
          Console.Write(" {0:G} Demande de la version du jalrobex.Middleware : ", DateTime.Now);
          Console.ForegroundColor = ConsoleColor.White;
          Console.WriteLine("\r\n  Major : {0}\r\n  Minor : {1}\r\n  Revision : {2}\r\n\r\n", _middlewareVersion.Version.Major, _middlewareVersion.Version.Minor, _middlewareVersion.Version.Revision);
          Console.WriteLine("\r\nAppuyez sur n'importe quelle touche pour afficher le menu.");
          Console.ReadKey();
          Console.WriteLine("\r\n\r\n");
        }

        if (number == 2)
        {
          Console.Write("\r\nVeuillez entrer un message à envoyer : ");
          var message = Console.ReadLine();
          // An empty reply is replaced by a default greeting, so the echo always carries text.
          if (message == "") message = "Salut le monde !";
          _middlewareCommunicationProvider.Echo(message);
          Console.WriteLine("\r\nAppuyez sur n'importe quelle touche pour afficher le menu.");
          Console.ReadKey();
          Console.WriteLine("\r\n\r\n");
        }

        if (number == 3)
        {
          // Options 3 to 6 all use ZeroReceiptRequest and differ only in the case code and
          // payload; the request is printed as indented JSON before it is signed, and Response
          // then shows the reply.
          var request = ReceiptRequests.ZeroReceiptRequest(++receiptCounter, cashboxid.ToString(), 0x4652_0000_0000_000F, "");
          Console.WriteLine("\r\n\r\n");
          Console.ForegroundColor = ConsoleColor.Green;
          Console.Write(" {0:G} Demande de reçu zéro (zero receipt) : ", DateTime.Now);
          Console.ForegroundColor = ConsoleColor.White;
          Console.WriteLine("\r\n{0}\r\n", JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented));
          Response(_middlewareCommunicationProvider.Sign(request));
        }
        if (number == 4)
        {
          var request = ReceiptRequests.ZeroReceiptRequest(++receiptCounter, cashboxid.ToString(), 0x4652_0000_0000_0013, "");
          Console.WriteLine("\r\n\r\n");
          Console.ForegroundColor = ConsoleColor.Green;
          Console.WriteLine(" {0:G} Demande de reçu d'audit (audit receipt) : ", DateTime.Now);
          Console.ForegroundColor = ConsoleColor.White;
          Console.WriteLine("\r\n{0}\r\n", JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented));
          Response(_middlewareCommunicationProvider.Sign(request));
        }

        if (number == 5)
        {
          Console.WriteLine("\r\n\r\n");
          Console.ForegroundColor = ConsoleColor.Green;
          Console.Write(" {0:G} Demande de reçu protocole (protocol receipt) : ", DateTime.Now);
          Console.ForegroundColor = ConsoleColor.White;
          Console.Write("\r\nVeuillez entrer un message à envoyer : ");
          var message = Console.ReadLine();
          // A non-empty message is wrapped as a JSON object with the text serialised as an escaped
          // string, e.g. hello becomes {"message": "hello"}; an empty reply is sent as an empty
          // payload.
          if (message != "") message = "{\"message\": " + JsonConvert.SerializeObject(message) + "}";
          var request = ReceiptRequests.ZeroReceiptRequest(++receiptCounter, cashboxid.ToString(), 0x4652_0000_0000_0014, message);
          Console.WriteLine("\r\n{0}\r\n", JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented));
          Response(_middlewareCommunicationProvider.Sign(request));
        }

        if (number == 6)
        {
          Console.WriteLine("\r\n\r\n");
          Console.ForegroundColor = ConsoleColor.Green;
          Console.Write(" {0:G} Demande de reçu d'archive (archive receipt) : ", DateTime.Now);
          Console.ForegroundColor = ConsoleColor.White;
          var request = ReceiptRequests.ZeroReceiptRequest(++receiptCounter, cashboxid.ToString(), 0x4652_0000_0000_0015, "");
          Console.WriteLine("\r\n{0}\r\n", JsonConvert.SerializeObject(request, Newtonsoft.Json.Formatting.Indented));
          // The response is kept because its ftQueueRow selects which archive the journal download
          // below returns.
          var request_response = _middlewareCommunicationProvider.Sign(request);
          Response(request_response);

          string path = @"c:\export\";
          Console.Write("\r\n     Veuillez saisir le nom du dossier de destination à créer dans le répertoire local des exportations ({0}) : ", path);
          // The typed text replaces the default as the whole path; it is not appended under
          // c:\export\. Only an empty reply falls back to the default.
          path = Console.ReadLine();
          if (path == "") path = @"c:\export\";
          // Adds a separator so the file name can be concatenated directly, e.g. "d:\out" becomes
          // "d:\out\".
          if (!path.EndsWith(Path.DirectorySeparatorChar)) { path += Path.DirectorySeparatorChar; }
          if (!System.IO.Directory.Exists(path))
          {
            System.IO.Directory.CreateDirectory(path);
          }

          try
          {
            Console.Write("\r\n     L'archive est en cours de création ! ");
            string zipFilePath = string.Format("archive_{0}.zip", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            // Uses the same journal type as option 14 of the French journal menu, keyed by the
            // queue row of the archive receipt just signed. The zip name comes from local time,
            // e.g. archive_20240105_143000.zip.
            using (var stream = _middlewareCommunicationProvider.Journal(0x4652_0000_0001_0010, request_response.ftQueueRow, 0))
            using (System.IO.FileStream fileWriteStream = System.IO.File.Open(string.Format("{0}{1}", path, zipFilePath), System.IO.FileMode.Create))
            {
              stream.CopyTo(fileWriteStream);
            }
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("\r\n     {0:G} L'archive a été créée sous le nom de {1}.\r\n"+"\n", DateTime.Now, zipFilePath);
            Console.ForegroundColor = ConsoleColor.White;
          }
          catch (Exception ex)
          {
            // Any failure while downloading or writing the zip is reported and the program
            // continues; a partly written file may remain.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write("\r\n\r\n"+"{0:G} Erreur lors de la création de l'archive : \r\n{1}\r\n"+"\r\n", DateTime.Now, ex.Message);
            Console.ForegroundColor = ConsoleColor.White;
          }
          Console.WriteLine("\r\nAppuyez sur n'importe quelle touche pour continuer.");
          Console.ReadKey();

          

        }

        // Options 7 to 9 open submenus that return here after one choice.
        if(number == 7)
        {
          FRJournalMenu();
        }

        if (number == 8)
        {
          JournalMenu();
        }

        if (number == 9)
        {
          AuditMenu();
        }
      }
    }

    /// <summary>
    /// Asks for a destination folder and a journal number, then exports the chosen generic journals
    /// through ExportJournal. Option 1 exports all three, and 0 or any unparsable input exports
    /// nothing.
    /// </summary>
    private static void JournalMenu()
    {
      string path = @"c:\temp";

      Console.WriteLine("\r\n\r\n");
      Console.ForegroundColor = ConsoleColor.Green;
      Console.Write(" {0:G} Exporter tous les journaux (journals export) : ", DateTime.Now);
      Console.ForegroundColor = ConsoleColor.White;
      Console.Write("\r\n     Veuillez saisir le nom du dossier de destination à créer dans le répertoire local des exportations ({0}) : ", path);
      var user_input = Console.ReadLine();
      // Blank or whitespace-only input keeps c:\temp.
      if (!String.IsNullOrWhiteSpace(user_input))
      {
        path = user_input;
      }

      Console.WriteLine("\r\n\r\n     Liste des journaux disponibles :\r\n");
      Console.WriteLine("        1: Tous les journaux (all journals)");
      Console.WriteLine("        2: Journal des actions (ActionJournal)");
      Console.WriteLine("        3: Journal des reçus (ReceiptJournal)");
      Console.WriteLine("        4: Journal des reçu-items (QueueItemJournal)\r\n");
      Console.WriteLine("        0: Retour vers le menu principal");
      Console.Write("\r\n     Saisissez le numéro : ");
      int choose_export;
      // A failed parse leaves 0, which matches no branch and returns to the main menu.
      int.TryParse(Console.ReadLine(), out choose_export);

      // For option 1 the three ifs run in order, giving action, then receipt, then queue-item
      // journals.
      if (choose_export == 2 || choose_export == 1)
      {
        ExportJournal(path, 0x0000000000000001, "Journal des actions (ActionJournal)");
      }

      if (choose_export == 3 || choose_export == 1)
      {
        ExportJournal(path, 0x0000000000000002, "Journal des reçus (ReceiptJournal)");
      }

      if (choose_export == 4 || choose_export == 1)
      {
        ExportJournal(path, 0x0000000000000003, "Journal des reçu-items (QueueItemJournal)");
      }
    }

    /// <summary>
    /// The same flow as JournalMenu over the French journal types. Option 1 first exports the
    /// receipt and queue-item journals, then every type from 2 to 13 in order; option 14 is
    /// excluded from it because it needs a queue row number.
    /// </summary>
    private static void FRJournalMenu()
    {

      string path = @"c:\temp";

      Console.WriteLine("\r\n\r\n");
      Console.ForegroundColor = ConsoleColor.Green;
      Console.Write(" {0:G} Exporter tous les journaux de reçus (journals export) : ", DateTime.Now);
      Console.ForegroundColor = ConsoleColor.White;
      Console.Write("\r\n     Veuillez saisir le nom du dossier de destination à créer dans le répertoire local des exportations ({0}) : ", path);
      var user_input = Console.ReadLine();
      if (!String.IsNullOrWhiteSpace(user_input))
      {
        path = user_input;
      }

      Console.WriteLine("\r\n\r\n     Liste des journaux disponibles :\r\n");
      Console.WriteLine("        1: Tous les journaux (all journals)");
      Console.WriteLine("        2: Journal des actions (ActionJournal)");
      Console.WriteLine("        3: Journal des tickets (Ticket)");
      Console.WriteLine("        4: Journal des justificatifs de paiement (PaymentProve)");
      Console.WriteLine("        5: Journal des factures (Invoice)");
      Console.WriteLine("        6: Journal des notes (Bill)");
      Console.WriteLine("        7: Journal des duplicatas (Copy)");
      Console.WriteLine("        8: Journal de formation (Training)");
      Console.WriteLine("        9: Journal des grands totaux périodiques (GrandTotal periodic)");
      Console.WriteLine("       10: Journal d'archive (Archive)");
      Console.WriteLine("       11: JDC, Journal de capture de données (Log)");
      Console.WriteLine("       12: Grands totaux simples, perpétuels (Totalizer simplified)");
      Console.WriteLine("       13: Grands totaux perpétuels avec information sur la Queue (Perpetual totalizer with Queue information)");
      Console.WriteLine("       14: Archive Auditable\r\n");
      Console.WriteLine("        0: Retour vers le menu principal");
      Console.Write("\r\n     Saisissez le numéro du journal à exporter : ");
      string inputJournal = Console.ReadLine();
      // TryParse assigns 0 on failure, so non-numeric input behaves like 0 and exports nothing.
      int choose_export = -1;
      int.TryParse(inputJournal, out choose_export);

      if (choose_export == 1)
      {
        ExportJournal(path, 0x0000000000000002, "Journal des reçus (ReceiptJournal)");
      }

      if (choose_export == 1)
      {
        ExportJournal(path, 0x0000000000000003, "Journal des reçu-items (QueueItemJournal)");
      }

      if (choose_export == 2 || choose_export == 1)
      {
        ExportJournal(path, 0x0000000000000001, "journal des actions (ActionJournal)");
      }

      if (choose_export == 3 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0001, "journal des tickets (Tickets)");
      }

      if (choose_export == 4 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0002, "journal des justificatifs de paiement (PaymentProve)");
      }

      if (choose_export == 5 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0003, "journal des factures (Invoice)");
      }

      if (choose_export == 6 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0007, "journal des notes (Bill)");
      }

      if (choose_export == 7 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_000A, "journal des duplicatas (Copy)");
      }

      if (choose_export == 8 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_000B, "journal de formation (Training)");
      }

      if (choose_export == 9 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0004, "journal des grands totaux périodiques (GrandTotal periodic)");
      }

      if (choose_export == 10 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0008, "Journal d'archive (Archive)");
      }

      if (choose_export == 11 || choose_export == 1)
      {
        ExportJournal(path, 0x4652_0000_0000_0009, "journal de capture de données (Log)");
      }

      if (choose_export == 12 || choose_export == 1)
      {
        // This name contains "otalizer", so ExportJournal writes .json and calls GetTotalizers,
        // but it has no "Complet", so no totalizer file is produced.
        ExportJournal(path, 0x4652_0000_0000_0000, "journal des grands totaux simples (Totalizer simplified)");
      }

      if (choose_export == 13 || choose_export == 1)
      {
        // The "Complets" in this name puts "Complet" into the output path, which makes
        // GetTotalizers aggregate the downloaded configuration.
        ExportJournal(path, 0xFF, "journal des grands totaux Complets (Perpetual totalizer with Queue information)");
      }

      // Only an exact 14 reaches this branch.
      if (choose_export == 14)
      {
        Console.Write("\r\n     Saisissez le numéro ftQueueRow ArchiveRequest: ");
        string inputQueueRow = Console.ReadLine();
        // Non-numeric input exports nothing and goes back to the main menu.
        if (int.TryParse(inputQueueRow, out int iQueueRow))
        {
          ExportJournalByQueueRow(path, 0x4652_0000_0001_0010, "Archive", iQueueRow);
        }

      }
    }

    /// <summary>
    /// Reads one check number and then one path, and passes the path to the matching
    /// ArchiveValidator method. Option 1 expects a zip file and options 2 to 4 an extracted folder;
    /// any other number does nothing.
    /// </summary>
    private static void AuditMenu()
    {
      Console.WriteLine("\r\n\r\n     Sélectionnez le contrôle d'intégrité :\r\n");
      Console.WriteLine("        1: Vérification complète de l'archive");
      Console.WriteLine("        2: Vérification des hachages de fichiers");
      Console.WriteLine("        3: Vérification de la Request/Response (demande/réponse) de hachage");
      Console.WriteLine("        4: Vérification du chaînage");
      Console.WriteLine("        0: Retour vers le menu principal");
      Console.Write("\r\n     Saisissez le numéro : ");
      int choose_check;
      int.TryParse(Console.ReadLine(), out choose_check);

      if (choose_check == 1)
      {
        Console.WriteLine("\r\n\r\n");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.ForegroundColor = ConsoleColor.White;
        Console.Write("\r\n     Veuillez saisir le nom et le chemin d'accès à l'archive (format zip) : ");
        ArchiveValidator.ValidateArchiveZipFile(Console.ReadLine());
      }

      if (choose_check == 2)
      {
        Console.WriteLine("\r\n\r\n");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.ForegroundColor = ConsoleColor.White;
        Console.Write("\r\n     Veuillez entrer le chemin d'accès aux archives extraites du dossier zip : ");
        ArchiveValidator.ValidateFileHashForArchive(Console.ReadLine());
      }

      if (choose_check == 3)
      {
        Console.WriteLine("\r\n\r\n");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.ForegroundColor = ConsoleColor.White;
        Console.Write("\r\n     Veuillez entrer le chemin d'accès aux archives extraites du dossier zip : ");
        ArchiveValidator.ValidateRequestResponseHashes(Console.ReadLine());
      }

      if (choose_check == 4)
      {
        Console.WriteLine("\r\n\r\n");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.ForegroundColor = ConsoleColor.White;
        Console.Write("\r\n     Veuillez entrer le chemin d'accès aux archives extraites du dossier zip : ");
        ArchiveValidator.ValidateChaining(Console.ReadLine());
      }
    }


    /// <summary>
    /// Prints a signed response, and after a key press the reference line, then each signature.
    /// Signatures with format 0x3 are drawn by the QR routine and those with format 0x8 by the
    /// Aztec routine before their caption and data; other formats print only caption and data. A
    /// null response prints an error instead.
    /// </summary>
    internal static void Response(ReceiptResponse data)
    {
      if (data != null)
      {
        Console.WriteLine("\r\nAppuyez sur n'importe quelle touche pour obtenir la réponse.");
        Console.ReadKey();
        Console.WriteLine("\r\n\r\n");
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write("{0:G} Réponse:", DateTime.Now);
        Console.ForegroundColor = ConsoleColor.White;
        Console.WriteLine("\r\n{0}\r\n", JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented));
        Console.WriteLine("\r\nAppuyez sur n'importe quelle touche pour obtenir le code QR (si le reçu doit être signé).");
        Console.ReadKey();
        // Waits for a key first so the JSON response can be read before the codes scroll it away.
        Console.WriteLine("\r\n========== n: {0} CashBoxIdentification:{1} ReceiptIdentification:{2} ==========\r\n\r\n", data.cbReceiptReference, data.ftCashBoxIdentification, data.ftReceiptIdentification);
        foreach (var sig in data.ftSignatures)
        {
          // The second QR argument grows with the data length: at most 300 chars gives 80, 301 to
          // 800 gives 100, 801 to 1000 gives 125, 1001 to 1200 gives 150, and above that 200. E.g.
          // 950 chars gives 125.
          if (sig.ftSignatureFormat == 0x3)
          {
            if (sig.Data.Length <= 300)
            {
              TwoDCode.QR_TextChars(sig.Data, 80, true);
            }
            else
            if (sig.Data.Length > 300 && sig.Data.Length <= 800)
            {
              TwoDCode.QR_TextChars(sig.Data, 100, true);
            }
            else
            if (sig.Data.Length > 800 && sig.Data.Length <= 1000)
            {
              TwoDCode.QR_TextChars(sig.Data, 125, true);
            }
            else
            if (sig.Data.Length > 1000 && sig.Data.Length <= 1200)
            {
              TwoDCode.QR_TextChars(sig.Data, 150, true);
            }
            else
            if (sig.Data.Length > 1200)
            {
              TwoDCode.QR_TextChars(sig.Data, 200, true);
            }
          }
          else
          if (sig.ftSignatureFormat == 0x8)
          {
            // Aztec signatures always use 80, whatever their length.
            TwoDCode.AZTEC_TextChars(sig.Data, 80, true);
          }
          Console.WriteLine("{0}:{1}", sig.Caption, sig.Data);
        }
      }
      else
      {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.Write("\r\n  Erreur ! ");
        Console.WriteLine("  {0:G}\r\n{1}", DateTime.Now, "Résultat nul !");
        Console.ForegroundColor = ConsoleColor.White;
      }
    }

    /// <summary>
    /// Downloads one journal type to a file named cashboxid_name_ticks under path and prints its
    /// size; totalizer exports are then also aggregated by GetTotalizers.
    /// </summary>
    internal static void ExportJournal(string path, long type, string name)
    {
      string output = Path.Combine(path, string.Format("{0}_{1}_{2}.csv", cashboxid, name, DateTime.UtcNow.Ticks));

      // IndexOf must be above 0, so a match at the very start does not count. "Journal des reçus
      // (ReceiptJournal)" becomes .json through "ReceiptJournal", whereas "Journal d'archive
      // (Archive)" and the lowercase "journal des tickets (Tickets)" stay .csv.
      if (name.IndexOf("Journal") > 0 || name.IndexOf("otalizer") > 0)
      {
        output = Path.Combine(path, string.Format("{0}_{1}_{2}.json", cashboxid, name, DateTime.UtcNow.Ticks));
      }

      _middlewareCommunicationProvider.DownloadJournalToFile(output, type);
      // Size is shown in MiB, e.g. 3,145,728 bytes prints 3.00.
      Console.WriteLine(string.Format("  {0:G} : Le journal {1} a été exporté vers {2} ({3:0.00} MOctet)", DateTime.Now, name, output, (decimal)new FileInfo(output).Length / 1024 / 1024));

      // Gets the full output path, not the display name, so its "Complet" test also sees the
      // folder and cashbox id.
      if (name.IndexOf("otalizer") > 0)
      {
        GetTotalizers(output, path);
      }
    }


    /// <summary>
    /// Like ExportJournal but passes a queue row to the download and always names the file .zip,
    /// with no totalizer step.
    /// </summary>
    public static void ExportJournalByQueueRow(string path, long type, string name, int queueRow)
    {
      string output = Path.Combine(path, string.Format("{0}_{1}_{2}.zip", cashboxid, name, DateTime.UtcNow.Ticks));
      _middlewareCommunicationProvider.DownloadJournalToFile(output, type, queueRow);
      Console.WriteLine(string.Format("  {0:G} : Le journal {1} a été exporté vers {2} ({3:0.00} MOctet)", DateTime.Now, name, output, (decimal)new FileInfo(output).Length / 1024 / 1024));
    }



    internal static void GetTotalizers(string name, string path)
    {
      string output = Path.Combine(path, string.Format("{0}_totalizer_{1}.json", cashboxid, DateTime.UtcNow.Ticks));
      CashBoxConfiguration configuration;
      var result = new PerpTotalizer();
      string jsonAPI = File.ReadAllText(name);

      // As with ExportJournal, a match at index 0 would not count; in practice the path starts
      // with a folder, so the match lies further in.
      if (name.IndexOf("Complet") > 0)
      {
        configuration = JsonConvert.DeserializeObject<CashBoxConfiguration>(jsonAPI);
        // With an empty QueueFRList the loop never runs and a PerpTotalizer with only default
        // values is still written.
        for (int i = 0; i < configuration.QueueFRList.Count; i++)
        {
          // These identifiers are reassigned on every pass from the first cashbox and first
          // signature unit entries, so they end with the same values after one queue or many.
          result.ftCashboxId = configuration.CashBoxList[0].ftCashBoxId;
          result.ftQueueId = configuration.QueueFRList[i].ftQueueFRId;
          result.Siret = configuration.SignaturCreationUnitFRList[0].Siret;
          result.perpetualTotalizer += (configuration.QueueFRList[i].TTotalizer + configuration.QueueFRList[i].ITotalizer);
          result.perpetualCITotalNormal += (configuration.QueueFRList[i].TCITotalNormal + configuration.QueueFRList[i].ICITotalNormal);
          result.perpetualCITotalReduced1 += (configuration.QueueFRList[i].TCITotalReduced1 + configuration.QueueFRList[i].ICITotalReduced1);
          result.perpetualCITotalReduced2 += (configuration.QueueFRList[i].TCITotalReduced2 + configuration.QueueFRList[i].ICITotalReduced2);
          result.perpetualCITotalReducedS += (configuration.QueueFRList[i].TCITotalReducedS + configuration.QueueFRList[i].ICITotalReducedS);
          result.perpetualCITotalUnknown += (configuration.QueueFRList[i].TCITotalUnknown + configuration.QueueFRList[i].ICITotalUnknown);
          result.perpetualCITotalZero += (configuration.QueueFRList[i].TCITotalZero + configuration.QueueFRList[i].ICITotalZero);
          result.perpetualPITotalCash += (configuration.QueueFRList[i].TPITotalCash + configuration.QueueFRList[i].IPITotalCash);
          result.perpetualPITotalNonCash += (configuration.QueueFRList[i].TPITotalNonCash + configuration.QueueFRList[i].IPITotalNonCash);
          result.perpetualPITotalInternal += (configuration.QueueFRList[i].TPITotalInternal + configuration.QueueFRList[i].IPITotalInternal);
          result.perpetualPITotalUnknown += (configuration.QueueFRList[i].TPITotalUnknown + configuration.QueueFRList[i].IPITotalUnknown);
        }
        TextWriter tw = null;
        try
        {
          string json = JsonConvert.SerializeObject(result);
          // Opened in append mode, though the tick-based name makes an existing file unlikely.
          tw = new StreamWriter(output, true);
          tw.Write(json);
          Console.WriteLine(string.Format("  {0:G} : Les grands totaux ont été exportés vers {1}", DateTime.Now, output));
          Console.WriteLine(string.Format("  {0:G} : Le total perpétuel est: {1}", DateTime.Now, result.perpetualTotalizer));
        }
        finally
        {
          // Closing in finally releases the file even when serialisation or writing throws; the
          // exception still propagates.
          if (tw != null) { tw.Close(); }
        }
      }
    }
  }
}

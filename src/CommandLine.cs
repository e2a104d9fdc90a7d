/*
 * Runs a document-scanning tool from the command line. It picks one command from the first
 * argument, and it reports success as a single JSON line on standard output. Failures go to
 * standard error as a coded message, with an exit code. Run checks each option against the chosen
 * command before any work starts, then lowers the case of flags and builds a cancellation token,
 * which an optional cancel file can trigger. Commands read their settings through Value, Integer
 * and Positional, load pages through LoadInputs, and turn arguments or a saved profile into option
 * objects before handing pages to the PDF, project or image code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace WelsaTec.Scan;

internal static class CommandLine
{
    /// <summary>
    /// Options that use the next argument as their value. Positional uses this set to skip those
    /// values, and ValidateKnownOptions uses it to require a value. Matching ignores case.
    /// </summary>
    private static readonly HashSet<string> ValueOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "--language", "--password", "--owner-password", "--title", "--author", "--subject", "--keywords",
        "--annotation", "--annotation-mode", "--page-size", "--quality", "--cancel-file",
        "--name", "--device", "--source", "--dpi", "--color", "--output", "--max-pages",
        "--brightness", "--contrast"
    };
    /// <summary>
    /// Options that take no value. Run lowers their case, so that the exact args.Contains checks
    /// further down still match an input such as "--PDFA".
    /// </summary>
    private static readonly HashSet<string> FlagOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "--searchable", "--pdfa", "--duplex", "--deskew", "--crop", "--clean", "--remove-blank",
        "--remove-punch-holes", "--remove-borders", "--descreen", "--gray", "--bw", "--reverse", "--interleave", "--alt-interleave",
        "--deny-print", "--deny-copy", "--deny-modify", "--deny-annotations"
    };

    /// <summary>
    /// Exit codes are 0 on success, 4 on cancellation, 5 on I/O errors and 2 on everything else. A
    /// missing input raises FileNotFoundException, which is an IOException, so it prints "SCAN-E005
    /// SCAN-E011 Input was not found." and returns 5.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            // Runs before help or any error is printed, so all output goes through the UTF-8
            // writers.
            BindUtf8StandardStreams();
            // Help is recognised only in the first position and only in these exact spellings.
            if (args.Length is 0 || args[0] is "--help" or "-h")
            {
                Help();
                return 0;
            }

            // Runs before any file is touched or any timer starts, so a bad option fails with code
            // 2 and no side effects. This check lowers the case of the command, but the dispatch
            // below compares it exactly.
            ValidateKnownOptions(args);
            // Flags are accepted in any case above, so they are read in lower case below.
            args = args.Select((x, i) => i > 0 && FlagOptions.Contains(x) ? x.ToLowerInvariant() : x).ToArray();
            // The source and the polling timer are disposed when Run returns.
            using var cancellation = Cancellation(args, out Timer? timer);
            using var polling = timer;
            var token = cancellation.Token;
            // Three command names share one handler; Archive itself turns on searchable output for
            // --ocr.
            if (args[0] is "--images-to-pdf" or "--archive-pdf" or "--ocr")
                return Archive(args, token);
            if (args[0] == "--enhance")
                return Enhance(args, token);
            if (args[0] == "--list-scanners")
            {
                foreach (var value in WiaScanner.ListDevices()) Console.WriteLine(value);
                return 0;
            }

            if (args[0] == "--list-ocr-languages")
            {
                foreach (var value in OcrBridge.ListLanguages()) Console.WriteLine(value);
                return 0;
            }

            // The project and profile commands other than export receive no token, and validation
            // refuses --cancel-file for all of them.
            if (args[0] == "--project-create") return CreateProject(args);
            if (args[0] == "--project-export") return ExportProject(args, token);
            if (args[0] == "--project-organize") return OrganizeProject(args);
            if (args[0] == "--profile-save") return SaveProfile(args);
            if (args[0] == "--profile-copy") return CopyProfile(args);
            if (args[0] == "--profile-show") return ShowProfile(args);
            if (args[0] == "--scan") return Scan(args, token);
            // Reached only when no branch above matched the command exactly.
            throw new ArgumentException("SCAN-E001 Unknown command. Use --help.");
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("SCAN-E004 Operation cancelled; existing output was preserved.");
            return 4;
        }
        catch (IOException exception)
        {
            Console.Error.WriteLine("SCAN-E005 " + exception.Message);
            return 5;
        }
        catch (Exception exception)
        {
            // A message that already carries a SCAN-E code is printed unchanged; any other message
            // gets the generic SCAN-E002 prefix.
            Console.Error.WriteLine((exception.Message.StartsWith("SCAN-E", StringComparison.Ordinal)
                ? "" : "SCAN-E002 ") + exception.Message);
            return 2;
        }
    }

    /// <summary>
    /// The output path is taken from args[1] and every non-option argument after it is an input, so
    /// "out.pdf a.png b.pdf" gives two inputs.
    /// </summary>
    private static int Archive(string[] args, CancellationToken token)
    {
        // The third argument may itself be an option, so the real check for inputs is the count
        // below.
        if (args.Length < 3)
            throw new ArgumentException("SCAN-E001 Usage: --archive-pdf <output.pdf> <input...> [--searchable|--pdfa] [options]");
        var output = args[1];
        var inputs = Positional(args, 2);
        if (inputs.Count == 0)
            throw new ArgumentException("SCAN-E001 At least one image, TIFF, or PDF input is required.");

        // All inputs are loaded before writing starts, so a missing file stops the run before the
        // output is touched.
        var pages = LoadInputs(inputs, token);
        var options = PdfOptions(args);
        if (args[0] == "--ocr") options.Searchable = true;
        // Last cancellation check before the save; after this point cancellation relies on
        // PdfWriter.Save watching the token.
        token.ThrowIfCancellationRequested();
        PdfWriter.Save(output, pages, options, token);
        // Searchable is reported as true when PdfA is set, matching Profile, where --pdfa implies
        // searchable. Encrypted depends only on the user password, so an owner password alone
        // reports false.
        Console.WriteLine("{\"status\":\"saved\",\"pages\":" + pages.Count +
            ",\"output\":\"" + Json(Path.GetFullPath(output)) +
            "\",\"searchable\":" + Lower(options.Searchable || options.PdfA) +
            ",\"pdfa\":" + Lower(options.PdfA) +
            ",\"encrypted\":" + Lower(!string.IsNullOrEmpty(options.Password)) + "}");
        return 0;
    }

    private static int Enhance(string[] args, CancellationToken token)
    {
        // The existence check comes before the Bitmap constructor, so a wrong path gives the usage
        // message instead of a constructor error.
        if (args.Length < 3 || !File.Exists(args[1]))
            throw new ArgumentException("SCAN-E001 Usage: --enhance <input-image> <output.png> [filters]");
        var options = EnhanceOptions(args);
        using var bitmap = new Bitmap(args[1]);
        // Apply returns a separate bitmap, so both the input and the result are disposed on their
        // own.
        using var output = ImageProcessor.Apply(bitmap, options, token);
        // The PNG encoding is passed to AtomicFile.Write as a callback on its stream, with a final
        // cancellation check just before encoding.
        AtomicFile.Write(args[2], stream =>
        {
            token.ThrowIfCancellationRequested();
            output.Save(stream, ImageFormat.Png);
        });
        Console.WriteLine("{\"status\":\"saved\",\"output\":\"" + Json(Path.GetFullPath(args[2])) + "\"}");
        return 0;
    }

    /// <summary>
    /// Validation allows no options for this command, so every argument from index 2 on is an input
    /// path. The project is saved with a new, empty history.
    /// </summary>
    private static int CreateProject(string[] args)
    {
        if (args.Length < 3)
            throw new ArgumentException("SCAN-E001 Usage: --project-create <project.uvscan> <input...>");
        var pages = LoadInputs(Positional(args, 2), CancellationToken.None);
        ScanProject.Save(args[1], pages, new WorkspaceHistory());
        Console.WriteLine("{\"status\":\"saved\",\"pages\":" + pages.Count + "}");
        return 0;
    }

    /// <summary>
    /// The session's pages are written with PDF options read from the same arguments, so the PDF
    /// flags validated for this command apply here.
    /// </summary>
    private static int ExportProject(string[] args, CancellationToken token)
    {
        if (args.Length < 3)
            throw new ArgumentException("SCAN-E001 Usage: --project-export <project.uvscan> <output.pdf> [options]");
        var session = ScanProject.LoadSession(args[1]);
        PdfWriter.Save(args[2], session.Pages, PdfOptions(args), token);
        Console.WriteLine("{\"status\":\"saved\",\"pages\":" + session.Pages.Count + "}");
        return 0;
    }
    /// <summary>
    /// The current page order is recorded in the history before any reordering. --reverse wins over
    /// the others. Without it the pages are interleaved, even when the fourth argument is not an
    /// interleave flag.
    /// </summary>
    private static int OrganizeProject(string[] args)
    {
        if (args.Length < 4) throw new ArgumentException("SCAN-E001 Usage: --project-organize <input.uvscan> <output.uvscan> --reverse|--interleave|--alt-interleave");
        var session = ScanProject.LoadSession(args[1]);
        session.History.Checkpoint(session.Pages);
        if (args.Contains("--reverse")) session.Pages.Reverse();
        else
        {
            // Zero pages passes this check and produces an empty project.
            if (session.Pages.Count % 2 != 0) throw new InvalidOperationException("SCAN-E021 Interleave requires an even page count.");
            // Fronts are the first half and backs the second. For pages 1 to 6, interleave gives
            // 1,4,2,5,3,6, and --alt-interleave reverses the backs to give 1,6,2,5,3,4.
            var half = session.Pages.Count / 2;
            var fronts = session.Pages.Take(half).ToList();
            var backs = session.Pages.Skip(half).ToList();
            if (args.Contains("--alt-interleave")) backs.Reverse();
            session.Pages = Enumerable.Range(0, half).SelectMany(i => new[] { fronts[i], backs[i] }).ToList();
        }
        ScanProject.Save(args[2], session.Pages, session.History);
        Console.WriteLine("{\"status\":\"saved\",\"pages\":" + session.Pages.Count + "}");
        return 0;
    }
    /// <summary>
    /// args[1] is the destination path, and every other setting comes from Profile with its
    /// defaults.
    /// </summary>
    private static int SaveProfile(string[] args)
    {
        if (args.Length < 2) throw new ArgumentException("SCAN-E001 Usage: --profile-save <profile.uvprofile> [options]");
        var profile = Profile(args);
        profile.Save(args[1]);
        Console.WriteLine("{\"status\":\"saved\",\"name\":\"" + Json(profile.Name) + "\"}");
        return 0;
    }
    private static int CopyProfile(string[] args)
    {
        if (args.Length < 3) throw new ArgumentException("SCAN-E001 Usage: --profile-copy <source> <destination> [--name value]");
        // The copy's name defaults to the destination's file name without its extension, so
        // "out/Office.uvprofile" gives "Office". Nothing is printed on success.
        ScanProfile.Load(args[1]).Copy(Value(args, "--name") ?? Path.GetFileNameWithoutExtension(args[2])).Save(args[2]);
        return 0;
    }
    private static int ShowProfile(string[] args)
    {
        // Takes exactly one argument, because validation gives this command no allowed options.
        if (args.Length != 2) throw new ArgumentException("SCAN-E001 Usage: --profile-show <profile>");
        var p = ScanProfile.Load(args[1]);
        // Passwords are always written as "***"; only whether each one is set is revealed, through
        // hasPassword and hasOwnerPassword.
        Console.WriteLine("{\"schemaVersion\":1,\"name\":\"" + Json(p.Name) + "\",\"device\":\"" + Json(p.Device) + "\",\"source\":\"" + Json(p.Source) + "\",\"dpi\":" + p.Dpi + ",\"color\":\"" + Json(p.ColorMode) + "\",\"pageSize\":\"" + Json(p.PageSize) + "\",\"duplex\":" + Lower(p.Duplex) + ",\"maximumPages\":" + p.MaximumPages + ",\"ocrLanguage\":\"" + Json(p.OcrLanguage) + "\",\"searchable\":" + Lower(p.SearchablePdf) + ",\"pdfa\":" + Lower(p.PdfA) + ",\"output\":\"" + Json(p.OutputPath) + "\",\"jpegQuality\":" + p.JpegQuality + ",\"metadata\":{\"title\":\"" + Json(p.Title) + "\",\"author\":\"" + Json(p.Author) + "\",\"subject\":\"" + Json(p.Subject) + "\",\"keywords\":\"" + Json(p.Keywords) + "\"},\"secrets\":{\"password\":\"***\",\"ownerPassword\":\"***\",\"hasPassword\":" + Lower(!string.IsNullOrEmpty(p.Password)) + ",\"hasOwnerPassword\":" + Lower(!string.IsNullOrEmpty(p.OwnerPassword)) + "},\"annotation\":{\"text\":\"" + Json(p.AnnotationText) + "\",\"mode\":\"" + Json(p.AnnotationMode) + "\"},\"permissions\":{\"print\":" + Lower(p.AllowPrinting) + ",\"copy\":" + Lower(p.AllowCopying) + ",\"modify\":" + Lower(p.AllowModifying) + ",\"annotations\":" + Lower(p.AllowAnnotations) + "},\"filters\":{\"deskew\":" + Lower(p.Deskew) + ",\"crop\":" + Lower(p.CropWhite) + ",\"clean\":" + Lower(p.CleanBackground) + ",\"grayscale\":" + Lower(p.Grayscale) + ",\"blackWhite\":" + Lower(p.BlackWhite) + ",\"removeBlank\":" + Lower(p.RemoveBlank) + ",\"removePunchHoles\":" + Lower(p.RemovePunchHoles) + ",\"removeBorders\":" + Lower(p.RemoveBorders) + ",\"descreen\":" + Lower(p.Descreen) + ",\"brightness\":" + p.Brightness + ",\"contrast\":" + p.Contrast + "}}");
        return 0;
    }
    /// <summary>
    /// Acquires pages with the profile's settings, runs each through the profile's filters, and
    /// saves them as a project or a PDF depending on the output extension.
    /// </summary>
    private static int Scan(string[] args, CancellationToken token)
    {
        if (args.Length < 3 || !File.Exists(args[1])) throw new ArgumentException("SCAN-E001 Usage: --scan <profile.uvprofile> <output.pdf|project.uvscan>");
        var profile = ScanProfile.Load(args[1]);
        // Called outside the try, so if acquisition throws there is no file list to clean up.
        var files = WiaScanner.AcquireBatch(profile, token);
        try
        {
            // An empty batch ends in an error and writes no output file.
            if (files.Count == 0) throw new InvalidOperationException("SCAN-E031 The scanner returned no pages.");
            var loaded = LoadInputs(files, token);
            var options = FromProfile(profile);
            var pages = new List<PageDocument>();
            foreach (var page in loaded)
            {
                token.ThrowIfCancellationRequested();
                using var bitmap = page.OpenBitmap();
                using var processed = ImageProcessor.Apply(bitmap, options, token);
                var next = new PageDocument(processed, page.SourceName);
                // The blank test runs on the filtered image, so cropping or cleaning affects
                // whether a page counts as blank. Blank pages are dropped only when the profile
                // enables RemoveBlank.
                if (!profile.RemoveBlank || !ImageProcessor.IsBlank(processed, 0.0012)) pages.Add(next);
            }
            // The extension check ignores case; any other extension produces a PDF.
            if (args[2].EndsWith(".uvscan", StringComparison.OrdinalIgnoreCase))
                ScanProject.Save(args[2], pages, new WorkspaceHistory());
            else
                PdfWriter.Save(args[2], pages, new PdfOptions { JpegQuality = profile.JpegQuality,
                    PageSize = profile.PageSize, Title = profile.Title, Author = profile.Author,
                    Subject = profile.Subject, Keywords = profile.Keywords,
                    Password = profile.Password, OwnerPassword = profile.OwnerPassword,
                    AnnotationText = profile.AnnotationText, AnnotationMode = profile.AnnotationMode,
                    OcrLanguage = profile.OcrLanguage, Searchable = profile.SearchablePdf,
                    PdfA = profile.PdfA, AllowPrinting = profile.AllowPrinting,
                    AllowCopying = profile.AllowCopying, AllowModifying = profile.AllowModifying,
                    AllowAnnotations = profile.AllowAnnotations }, token);
            Console.WriteLine("{\"status\":\"saved\",\"pages\":" + pages.Count + "}");
            return 0;
        }
        finally
        {
            // The acquired files are deleted whether the save succeeds, fails or is cancelled.
            // Delete errors are ignored so that they do not hide the original result.
            foreach (var file in files) { try { File.Delete(file); } catch { } }
        }
    }
    /// <summary>
    /// Keeps the order of the input paths. A PDF can contribute several pages, and other files
    /// contribute whatever PageDocument.Load returns. Cancellation is checked between files.
    /// </summary>
    private static List<PageDocument> LoadInputs(IEnumerable<string> paths, CancellationToken token)
    {
        var result = new List<PageDocument>();
        foreach (var path in paths)
        {
            token.ThrowIfCancellationRequested();
            if (!File.Exists(path)) throw new FileNotFoundException("SCAN-E011 Input was not found.", path);
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) result.AddRange(PdfImportBroker.Import(path, token));
            else result.AddRange(PageDocument.Load(path));
        }
        return result;
    }
    /// <summary>
    /// Defaults are quality 82 within 30 to 100, and page size "Match", where a saved profile
    /// defaults to "A4". Permissions stay allowed unless a --deny flag is present.
    /// </summary>
    private static PdfOptions PdfOptions(string[] args) => new()
    {
        JpegQuality = Integer(args, "--quality", 82, 30, 100),
        PageSize = Value(args, "--page-size") ?? "Match",
        Title = Value(args, "--title") ?? "Scanned document",
        Author = Value(args, "--author") ?? "",
        Subject = Value(args, "--subject") ?? "",
        Keywords = Value(args, "--keywords") ?? "",
        Password = Value(args, "--password") ?? "",
        OwnerPassword = Value(args, "--owner-password") ?? "",
        AnnotationText = Value(args, "--annotation") ?? "",
        AnnotationMode = Value(args, "--annotation-mode") ?? "Text",
        Searchable = args.Contains("--searchable"),
        PdfA = args.Contains("--pdfa"),
        OcrLanguage = Value(args, "--language") ?? "en-US",
        AllowPrinting = !args.Contains("--deny-print"),
        AllowCopying = !args.Contains("--deny-copy"),
        AllowModifying = !args.Contains("--deny-modify"),
        AllowAnnotations = !args.Contains("--deny-annotations")
    };
    /// <summary>
    /// There is no blank-page removal here; --remove-blank is not accepted by --enhance. Brightness
    /// and contrast default to 0 within -100 to 100.
    /// </summary>
    private static EnhanceOptions EnhanceOptions(string[] args) => new()
    {
        Deskew = args.Contains("--deskew"),
        CropWhite = args.Contains("--crop"),
        CleanBackground = args.Contains("--clean"),
        Grayscale = args.Contains("--gray"),
        BlackWhite = args.Contains("--bw"),
        RemovePunchHoles = args.Contains("--remove-punch-holes"),
        RemoveBorders = args.Contains("--remove-borders"),
        Descreen = args.Contains("--descreen"),
        Brightness = Integer(args, "--brightness", 0, -100, 100),
        Contrast = Integer(args, "--contrast", 0, -100, 100)
    };
    /// <summary>
    /// Copies only the image filters; Scan applies the profile's RemoveBlank setting separately.
    /// </summary>
    private static EnhanceOptions FromProfile(ScanProfile p) => new()
    {
        Deskew = p.Deskew, CropWhite = p.CropWhite, CleanBackground = p.CleanBackground,
        Grayscale = p.Grayscale, BlackWhite = p.BlackWhite, RemovePunchHoles = p.RemovePunchHoles,
        RemoveBorders = p.RemoveBorders, Descreen = p.Descreen,
        Brightness = p.Brightness, Contrast = p.Contrast
    };
    /// <summary>
    /// --pdfa also turns on SearchablePdf. Dpi defaults to 300 within 75 to 1200, and page count
    /// defaults to 200 within 1 to 1000.
    /// </summary>
    private static ScanProfile Profile(string[] args) => new()
    {
        Name = Value(args, "--name") ?? "Document",
        Device = Value(args, "--device") ?? "",
        Source = Value(args, "--source") ?? "Flatbed",
        Dpi = Integer(args, "--dpi", 300, 75, 1200),
        ColorMode = Value(args, "--color") ?? "Color",
        Duplex = args.Contains("--duplex"),
        MaximumPages = Integer(args, "--max-pages", 200, 1, 1000),
        OcrLanguage = Value(args, "--language") ?? "en-US",
        SearchablePdf = args.Contains("--searchable") || args.Contains("--pdfa"),
        PdfA = args.Contains("--pdfa"),
        OutputPath = Value(args, "--output") ?? "",
        PageSize = Value(args, "--page-size") ?? "A4",
        JpegQuality = Integer(args, "--quality", 82, 30, 100),
        Title = Value(args, "--title") ?? "Scanned document",
        Author = Value(args, "--author") ?? "",
        Subject = Value(args, "--subject") ?? "",
        Keywords = Value(args, "--keywords") ?? "",
        Password = Value(args, "--password") ?? "",
        OwnerPassword = Value(args, "--owner-password") ?? "",
        AnnotationText = Value(args, "--annotation") ?? "",
        AnnotationMode = Value(args, "--annotation-mode") ?? "Text",
        AllowPrinting = !args.Contains("--deny-print"),
        AllowCopying = !args.Contains("--deny-copy"),
        AllowModifying = !args.Contains("--deny-modify"),
        AllowAnnotations = !args.Contains("--deny-annotations"),
        Deskew = args.Contains("--deskew"),
        CropWhite = args.Contains("--crop"),
        CleanBackground = args.Contains("--clean"),
        Grayscale = args.Contains("--gray"),
        BlackWhite = args.Contains("--bw"),
        RemoveBlank = args.Contains("--remove-blank"),
        RemovePunchHoles = args.Contains("--remove-punch-holes"),
        RemoveBorders = args.Contains("--remove-borders"),
        Descreen = args.Contains("--descreen"),
        Brightness = Integer(args, "--brightness", 0, -100, 100),
        Contrast = Integer(args, "--contrast", 0, -100, 100)
    };
    /// <summary>
    /// For "--title Report a.png --pdfa b.pdf", --title also consumes "Report", --pdfa is skipped
    /// alone, and the result is [a.png, b.pdf].
    /// </summary>
    private static List<string> Positional(string[] args, int start)
    {
        var result = new List<string>();
        for (int index = start; index < args.Length; index++)
        {
            if (args[index].StartsWith("--", StringComparison.Ordinal))
            {
                if (ValueOptions.Contains(args[index]) && index + 1 < args.Length) index++;
            }
            else result.Add(args[index]);
        }
        return result;
    }
    /// <summary>
    /// Uses the first matching key, ignoring case, and returns null when the key is absent or is
    /// the last argument.
    /// </summary>
    private static string? Value(string[] args, string key)
    {
        int index = Array.FindIndex(args, x => x.Equals(key, StringComparison.OrdinalIgnoreCase));
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }
    /// <summary>
    /// An absent key gives the fallback. A value that does not parse or is out of range throws:
    /// --quality 101 gives "SCAN-E003 --quality must be between 30 and 100."
    /// </summary>
    private static int Integer(string[] args, string key, int fallback, int minimum, int maximum)
    {
        string? raw = Value(args, key);
        if (raw is null) return fallback;
        if (!int.TryParse(raw, out int result) || result < minimum || result > maximum)
            throw new ArgumentException($"SCAN-E003 {key} must be between {minimum} and {maximum}.");
        return result;
    }
    /// <summary>
    /// Builds the allowed option set for the command. Any command without its own branch, including
    /// --project-create, --profile-show and unknown names, accepts no options at all.
    /// </summary>
    private static void ValidateKnownOptions(string[] args)
    {
        string command = args[0].ToLowerInvariant();
        HashSet<string> allowed;
        string[] pdfOptions = { "--language", "--password", "--owner-password", "--title", "--author", "--subject", "--keywords",
            "--annotation", "--annotation-mode", "--page-size", "--quality", "--cancel-file" };
        string[] pdfFlags = { "--searchable", "--pdfa", "--deny-print", "--deny-copy", "--deny-modify", "--deny-annotations" };
        if (command is "--archive-pdf" or "--images-to-pdf" or "--ocr" or "--project-export")
            allowed = new HashSet<string>(pdfOptions.Concat(pdfFlags), StringComparer.OrdinalIgnoreCase);
        else if (command == "--enhance")
            allowed = new HashSet<string>(new[] { "--brightness", "--contrast", "--cancel-file", "--deskew", "--crop", "--clean",
                "--remove-punch-holes", "--remove-borders", "--descreen", "--gray", "--bw" }, StringComparer.OrdinalIgnoreCase);
        else if (command == "--project-organize")
            allowed = new HashSet<string>(new[] { "--reverse", "--interleave", "--alt-interleave" }, StringComparer.OrdinalIgnoreCase);
        else if (command == "--profile-save")
            allowed = new HashSet<string>(ValueOptions.Concat(FlagOptions).Where(x => x != "--cancel-file" && x != "--reverse" && x != "--interleave" && x != "--alt-interleave"), StringComparer.OrdinalIgnoreCase);
        else if (command == "--profile-copy")
            allowed = new HashSet<string>(new[] { "--name" }, StringComparer.OrdinalIgnoreCase);
        else if (command == "--scan")
            allowed = new HashSet<string>(new[] { "--cancel-file" }, StringComparer.OrdinalIgnoreCase);
        else allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Arguments that do not start with "--" are not checked here, so paths and values pass
        // through.
        for (int index = 1; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal)) continue;
            if (!allowed.Contains(args[index])) throw new ArgumentException($"SCAN-E003 Option {args[index]} is not valid for {args[0]}.");
            if (ValueOptions.Contains(args[index]))
            {
                // A value may not start with "--", so a title such as "--draft" is rejected as
                // missing.
                if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"SCAN-E003 Missing value for {args[index]}.");
                // Skips the value so that it is not checked as an option itself.
                index++;
            }
        }
    }
    private static CancellationTokenSource Cancellation(string[] args, out Timer? timer)
    {
        var source = new CancellationTokenSource();
        timer = null;
        string? path = Value(args, "--cancel-file");
        // An absent or blank path turns off polling, and the token then cancels only if something
        // else cancels the source.
        if (!string.IsNullOrWhiteSpace(path))
        {
            // The cancel file is polled every 100 ms, starting immediately, so a file that already
            // exists at start cancels the run at once. The timer is disposed once cancellation
            // fires, or by the caller.
            timer = new Timer(_ => { if (File.Exists(path)) source.Cancel(); }, null, 0, 100);
            source.Token.Register(timer.Dispose);
        }
        return source;
    }
    /// <summary>
    /// Produces JSON boolean literals.
    /// </summary>
    private static string Lower(bool value) => value ? "true" : "false";
    private static void BindUtf8StandardStreams()
    {
        // UTF-8 without a byte-order mark keeps the first JSON line clean, and AutoFlush writes
        // each line at once. If rebinding fails, the previous writer stays in place.
        try { Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false), 4096) { AutoFlush = true }); } catch { }
        try { Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false), 4096) { AutoFlush = true }); } catch { }
    }

    private static string Json(string value)
    {
        var builder = new StringBuilder();
        foreach (char character in value ?? "")
        {
            if (character == '\\') builder.Append("\\\\");
            else if (character == '"') builder.Append("\\\"");
            else if (character == '\r') builder.Append("\\r");
            else if (character == '\n') builder.Append("\\n");
            else if (character == '\t') builder.Append("\\t");
            else if (character < ' ') builder.Append("\\u" + ((int)character).ToString("x4"));
            else builder.Append(character);
        }
        return builder.ToString();
    }
    private static void Help()
    {
        // Usage goes to standard output, and Run then returns 0.
        Console.WriteLine("""
WelsaTec Scan
  --archive-pdf <output.pdf> <image|tiff|pdf...> [--searchable|--pdfa] [--language tag] [--password value] [--title value] [--author value] [--subject value] [--keywords value] [--annotation text] [--annotation-mode Text|Highlight|Rectangle] [--cancel-file path]
  --enhance <input> <output.png> [--deskew --crop --clean --remove-punch-holes --remove-borders --descreen --gray --bw]
  --project-create <output.uvscan> <input...>
  --project-export <project.uvscan> <output.pdf> [PDF options]
  --project-organize <input.uvscan> <output.uvscan> --reverse|--interleave|--alt-interleave
  --profile-save|--profile-copy|--profile-show ...
  --scan <profile.uvprofile> <output.pdf|project.uvscan>
  --list-scanners
  --list-ocr-languages
""");
    }
}

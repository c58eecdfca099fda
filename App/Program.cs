/*
 * Command-line entry point that picks a running mode from the arguments, starts a host for
 * configuration, then checks network reachability and the destination directory before
 * dispatching. Import modes collect invoices from the configured sources into a dated folder tree.
 * The upload mode sends files from the current day's folder through the Saldeo client, and the
 * error mode mails a report built from the NIP repository. Culture, logging and settings are set
 * up once per run and passed down to each step.
 */
using System.Globalization;
using System.Reflection;
using Fakturator.Core;
using Fakturator.ConfigurationReader;
using Fakturator.Core.SettingsModels;
using Fakturator.SaldeoAdapter;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace App;

public class Fakturator
{
    public static async Task Main(string[] args)
    {
        var fakturator = new Fakturator();
        // A missing or unrecognised first argument falls back to ImportInvoices; parsing ignores
        // case.
        RunningMode runningMode = Enum.TryParse<RunningMode>(args.Length > 0 ? args[0] : string.Empty, true, out var mode) ? mode : RunningMode.ImportInvoices;
        DateTime? fromDate = null, toDate = null;

        if (runningMode == RunningMode.ImportBetweenDates)
        {
            // Dates are parsed with the process's starting culture, because the pl-PL defaults are
            // installed only later, inside Run.
            if (args.Length < 3 || !DateTime.TryParse(args[1], out var parsedFrom) || !DateTime.TryParse(args[2], out var parsedTo))
            {
                ConsoleLogger.Log("For 'ImportOnlyBetweenDates' mode, please provide valid 'from' and 'to' dates as the second and third arguments.");
                return;
            }
            if(parsedFrom > parsedTo)
            {
                ConsoleLogger.Log("'From' date cannot be later than 'to' date.");
                return;
            }
            fromDate = parsedFrom;
            // The upper bound moves one day later, so a date-only 'to' value reaches the next
            // midnight and takes in that whole day.
            toDate = parsedTo.AddDays(1);
        }

        var result = await fakturator.Run(runningMode, fromDate, toDate);
        if (!result)
        {
            // Reached only when Run returns false (missing destination directory or no sources
            // configured); failures that throw leave Main through the exception instead.
            ConsoleLogger.Log("Failed to run the application. Please check the configuration.");
        }
    }

    public IHost AppHost { get; set; }

    public Fakturator()
    {
        var builder = Host.CreateApplicationBuilder();
        // appsettings.json is required, so startup throws when it is missing; user secrets are
        // layered on top, and the whole configuration root binds to ApplicationSettings.
        builder.Configuration.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true).AddUserSecrets<Fakturator>();
        builder.Services.Configure<ApplicationSettings>(builder.Configuration);
        AppHost = builder.Build();
        AppHost.Start();
    }

    /// <summary>
    /// Culture is set first so that later formatting uses it, then settings and logger, then the
    /// network and directory checks that gate any work.
    /// </summary>
    private async Task<bool> Run(RunningMode runningMode, DateTime? fromDate, DateTime? toDate)
    {
        var startProgramDate = DateTime.Now;
        var cultureInfo = InitializeCulture();
        var settings = AppHost.Services.GetService<IOptions<ApplicationSettings>>()?.Value;

        string appDirectory = Path.GetDirectoryName(AppContext.BaseDirectory)
            ?? throw new InvalidOperationException("Could not determine application directory.");
        var logger = InitializeLogger(appDirectory, runningMode);

        var connectionsStatus = await NetworkHelper.CheckConnection(logger, settings!.InternetConnectionCheck);
        if (!connectionsStatus)
        {
            // A failed reachability check throws instead of returning false, so Main's failure
            // message is not printed for it.
            throw new Exception("Not all required connections could be established. Check logs for details.");
        }

        if (!Directory.Exists(settings.DestinationDirectory))
        {
            ConsoleLogger.Log($"Destination directory '{settings.DestinationDirectory}' does not exist.");
            return false;
        }

        // The same culture and logger go to the config manager, which also supplies the NIP
        // binding path for the repository below.
        var configManager = new ConfigFileManager(appDirectory, cultureInfo, logger) { SourcesFileName = settings.SourcesFileName };
        var nipRepository = new NipRepository(configManager.NipBindingPath);

        switch (runningMode)
        {
            // All three import modes share one routine, which reads the mode to choose missed-only
            // or between-dates behaviour.
            case RunningMode.ImportInvoices:
            case RunningMode.ImportInvoicesMissedOnly:
            case RunningMode.ImportBetweenDates:
                {
                    var isImported = await ImportInvoices(runningMode, fromDate, toDate, configManager, logger, settings);
                    if (!isImported)
                    {
                        return false;
                    }

                    break;
                }
            case RunningMode.UploadInvoices:
                // fromDate is set only in ImportBetweenDates mode, so an upload always works on
                // the current day's folder.
                await UploadInvoices(configManager, settings, fromDate, logger, nipRepository);
                break;
            case RunningMode.SendErrors:
                {
                    var sendErrors = new SendErrors(nipRepository, logger, settings.MailerSettings);
                    var message = sendErrors.GetMessage();
                    // An empty report sends no mail.
                    if (!string.IsNullOrEmpty(message))
                    {
                        sendErrors.Send(message);
                    }

                    break;
                }
            default:
                throw new ArgumentOutOfRangeException(nameof(runningMode), runningMode, "Unknown running mode.");
        }

        // Only successful runs log their duration.
        var runningTime = DateTime.Now - startProgramDate;
        logger.LogInformation("Czas działania aplikacji: {RunningTime}", runningTime);

        return true;
    }

    private static async Task UploadInvoices(ConfigFileManager configManager, ApplicationSettings settings, DateTime? fromDate, ILogger logger, NipRepository nipRepository)
    {
        var saldeoClient = await SaldeoClient.Initialize(configManager.SaldeoAuthenticationData, logger);

        // The NIP file is checked against the company list before processing so files can be
        // matched by NIP to companies.
        new SaldeoNipValidator(saldeoClient, nipRepository).ValidateNips();
        var saldeoService = new SaldeoService(nipRepository, saldeoClient, logger);

        var date = fromDate ?? DateTime.Now;
        // Folder layout is year/MM - month name/dd, with the month name taken from the current
        // culture, which must match the path ImportInvoices builds.
        var inputDirectory = Path.Combine(settings.DestinationDirectory, date.Year.ToString(),
            $"{date.Month:D2} - {date:MMMM}", $"{date.Day:D2}");
        // The processor gets two more folders: "gotowe" under the day folder for finished files,
        // and "NIEPRZETWORZONE" at the destination root for errors.
        var inputDirectoryFinished = Path.Combine(inputDirectory, "gotowe");
        var errorDirectory = Path.Combine(settings.DestinationDirectory, "NIEPRZETWORZONE");

        await new InvoiceProcessor(logger, saldeoService, inputDirectory, inputDirectoryFinished, errorDirectory, nipRepository).ProcessInvoices();
    }

    private static async Task<bool> ImportInvoices(RunningMode runningMode, DateTime? fromDate, DateTime? toDate, ConfigFileManager configManager, ILogger logger, ApplicationSettings settings)
    {
        // Without fromDate the target is the current day's folder, e.g. destination/year/MM -
        // month name/dd/zebrane.
        var date = fromDate ?? DateTime.Now;
        string destinationPath = Path.Combine(settings.DestinationDirectory, date.Year.ToString(),
            $"{date.Month:D2} - {date:MMMM}", $"{date.Day:D2}");
        var saveDirectoryPath = Path.Combine(destinationPath, "zebrane");
        var errorDirectory = Path.Combine(settings.DestinationDirectory, "NIEPRZETWORZONE");
        
        var importBetweenDates = runningMode == RunningMode.ImportBetweenDates;
        if (importBetweenDates)
        {
            // For a date range the save path climbs two levels, from dd/zebrane up to fromDate's
            // month folder, e.g. destination/year/MM - month name.
            saveDirectoryPath = Path.Combine(saveDirectoryPath, "..", "..");
        }

        var missedOnly = runningMode == RunningMode.ImportInvoicesMissedOnly;

        var sources = FileSourceInitializer.Initialize(configManager, logger);
        if (sources.Count == 0)
        {
            ConsoleLogger.Log("No invoice sources found in the configuration file.");
            return false;
        }
        // The destination root is passed alongside the save path, together with the missed-only
        // and between-dates flags.
        var invoiceDownloader = new InvoiceDownloader(logger, saveDirectoryPath, errorDirectory, missedOnly, settings.DestinationDirectory, importBetweenDates);

        await invoiceDownloader.RunAsync(sources, fromDate, toDate);
        return true;
    }

    /// <summary>
    /// Creates one log file per day and mode, e.g. logs/yyyy-MM-dd-UploadInvoices.log; repeated
    /// runs on the same day add to it because FileLogger appends.
    /// </summary>
    private static ILogger InitializeLogger(string appDirectory, RunningMode runningMode)
    {
        string logDirectory = Path.Combine(appDirectory, "logs");
        if (!Directory.Exists(logDirectory))
        {
            Directory.CreateDirectory(logDirectory);
        }
        var now = DateTime.Now;
        var logger = LoggingInitialization.Initialize(Path.Combine(logDirectory, $"{now:yyyy-MM-dd}-{runningMode}.log"));
        Version? version = Assembly.GetExecutingAssembly().GetName().Version;
        logger.LogInformation("-------------------- \n Uruchamianie aplikacji Fakturator, wersja: {Version}, tryb pracy: {RunningMode} \n---------------------", version, runningMode.ToString());
        return logger;
    }

    private static CultureInfo InitializeCulture()
    {
        // Polish culture with a dot decimal separator and dd.MM.yyyy date patterns, set as the
        // default for threads that have not chosen their own, so the MMMM month names in folder
        // paths come out in Polish.
        CultureInfo cultureInfo = new CultureInfo("pl-PL");
        cultureInfo.NumberFormat.NumberDecimalSeparator = ".";
        cultureInfo.DateTimeFormat.ShortDatePattern = "dd.MM.yyyy";
        cultureInfo.DateTimeFormat.LongDatePattern = "dd.MM.yyyy HH:mm:ss";
        cultureInfo.DateTimeFormat.DateSeparator = ".";
        CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
        CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
        return cultureInfo;
    }
}

/// <summary>
/// Only ImportBetweenDates reads date arguments; each value has its own case in Run's switch.
/// </summary>
public enum RunningMode
{
    ImportInvoices,
    ImportInvoicesMissedOnly,
    ImportBetweenDates,
    UploadInvoices,
    SendErrors
}

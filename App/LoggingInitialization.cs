/*
 * Builds a logger that writes to the console and, when a file name is given, also to that file,
 * with Microsoft and System categories limited to warnings and above; the logger's category is the
 * Fakturator type.
 */
using Microsoft.Extensions.Logging;

namespace App;

public static class LoggingInitialization
{
    public static ILogger Initialize(string? logsFileName)
    {
        using var loggerFactory = LoggerFactory.Create(builder =>
        {
            builder
                .AddFilter("Microsoft", LogLevel.Warning)
                .AddFilter("System", LogLevel.Warning)
                .AddFilter("App.Program", LogLevel.Debug)
                .AddConsole();
        });
        if (logsFileName != null)
        {
            loggerFactory.AddProvider(new FileLoggerProvider(logsFileName));
        }

        return loggerFactory.CreateLogger<Fakturator>();
    }
}

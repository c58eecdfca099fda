/*
 * Hands out a new FileLogger for the configured file on every request, ignoring the category name
 * and holding nothing to release.
 */
using Microsoft.Extensions.Logging;

namespace App;

public class FileLoggerProvider : ILoggerProvider
{
    private string _logsFilename;

    public FileLoggerProvider(string fileName)
    {
        _logsFilename = fileName;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(_logsFilename);
    }

    public void Dispose()
    {
    }
}

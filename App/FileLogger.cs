/*
 * Appends every log entry to one text file, as level, invariant-culture timestamp and formatted
 * message, then the exception's type, message and stack trace when one is given. No level is
 * filtered out and scopes are not supported.
 */
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace App;

public class FileLogger : ILogger
{
    /// <summary>
    /// Static, so all FileLogger instances, even ones writing different files, serialize their
    /// appends through this one lock.
    /// </summary>
    private static object _lock = new object();

    private string _logsFilename;

    public FileLogger(string fileName)
    {
        _logsFilename = fileName;
    }

    public IDisposable BeginScope<TState>(TState state) => null;

    public bool IsEnabled(LogLevel logLevel)
        => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (formatter == null)
        {
            return;
        }
        lock (_lock)
        {
            string lineTerminator = Environment.NewLine;
            string exceptionDetails = "";
            if (exception != null)
            {
                exceptionDetails = lineTerminator + exception.GetType() + ": "
                    + exception.Message + lineTerminator
                    + exception.StackTrace + lineTerminator;
            }

            File.AppendAllText(_logsFilename,
                logLevel.ToString() + ": "
                + DateTime.Now.ToString(CultureInfo.InvariantCulture) + " "
                + formatter(state, exception)  + lineTerminator
                + exceptionDetails);
        }
    }
}

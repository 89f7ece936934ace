/*
 * Provides the log sinks behind the static Logger: one writes to the console, one writes to a file
 * under the log folder, and one forwards each message to several others. The console and file
 * sinks share one line format of time of day, level and message, with any exception text on the
 * next line.
 */
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Core.Loggers
{
    public class ConsoleLogger : ILogger
    {
        private readonly bool _colored;

        public ConsoleLogger(bool colored)
        {
            _colored = colored;
        }

        public void Log(LoggingLevel level, string message, Exception? exception)
        {
            if (_colored)
            {
                // Errors are red, warnings are yellow and everything else is gray; the color is
                // reset after each line so later console output is unaffected.
                Console.ForegroundColor = level switch
                {
                    LoggingLevel.Error => ConsoleColor.Red,
                    LoggingLevel.Warning => ConsoleColor.Yellow,
                    _ => ConsoleColor.Gray
                };
            }

            Console.WriteLine(LogLine.Format(level, message, exception));

            if (_colored)
            {
                Console.ResetColor();
            }
        }

        public void Close()
        {
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Writes one log file a run into the log folder of the path service.
    /// </summary>
    public class FileLogger : ILogger
    {
        public enum FileLoggerMode
        {
            FileSystem
        }

        private readonly IFileService _fileService;
        private readonly IPathService _pathService;
        private FileHandle? _handle;
        private StreamWriter? _writer;

        public FileLogger(IFileService fileService, IPathService pathService, FileLoggerMode mode)
        {
            _fileService = fileService;
            _pathService = pathService;
        }

        public void Initialize()
        {
            // The time down to the millisecond plus the process ID keeps runs started close
            // together from sharing one file.
            var fileName = $"log_{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Environment.ProcessId}.txt";
            // Create makes the logs folder when it is missing and empties any file with the same
            // name.
            _handle = _fileService.Create(_pathService.GetLogFilePath(fileName));
            // AutoFlush pushes each line to the file as it is written, so little is lost if the
            // process ends abruptly.
            _writer = new StreamWriter(_handle.Stream) { AutoFlush = true };
        }

        public void Log(LoggingLevel level, string message, Exception? exception)
        {
            // Before Initialize, or after Close, the writer is null and messages are dropped.
            _writer?.WriteLine(LogLine.Format(level, message, exception));
        }

        public void Close()
        {
            // The writer is disposed first so that its buffered text is flushed before the stream
            // closes.
            _writer?.Dispose();
            _handle?.Dispose();
            _writer = null;
        }
    }

    public class CompoundLogger : ILogger
    {
        private readonly List<ILogger> _loggers = new List<ILogger>();

        public void AddLogger(ILogger logger)
        {
            _loggers.Add(logger);
        }

        public void Log(LoggingLevel level, string message, Exception? exception)
        {
            // Messages are forwarded in the order in which the loggers were added.
            foreach (var logger in _loggers)
            {
                logger.Log(level, message, exception);
            }
        }

        public void Close()
        {
            foreach (var logger in _loggers)
            {
                logger.Close();
            }
        }
    }

    internal static class LogLine
    {
        public static string Format(LoggingLevel level, string message, Exception? exception)
        {
            var line = $"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}";
            // The exception's ToString, which includes its type, message and stack trace, goes on
            // its own line after the message.
            return exception is null ? line : line + Environment.NewLine + exception;
        }
    }
}

/*
 * Routes every log message of the process through one replaceable ILogger held in a static class,
 * and filters by level before doing any other work. A lock serializes each call into the logger,
 * as well as replacing and shutting it down, so a logger is never swapped or closed in the middle
 * of a write. SynchronizedLogger<T> adds a type-name prefix and forwards to the same static
 * logger.
 */
namespace CalviTor.Patch.Core.Loggers
{
    /// <summary>
    /// Levels are ordered by their values, from Trace as the lowest to Error as the highest;
    /// filtering relies on that order.
    /// </summary>
    public enum LoggingLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error
    }

    public interface ILogger
    {
        void Log(LoggingLevel level, string message, Exception? exception);

        /// <summary>
        /// Flushes and releases whatever the logger writes to.
        /// </summary>
        void Close();
    }

    /// <summary>
    /// The process-wide logger; messages below the set level are dropped.
    /// </summary>
    public static class Logger
    {
        private static readonly object Lock = new object();
        private static ILogger? _logger;
        /// <summary>
        /// Info is the default, so Trace and Debug messages are dropped until the level is lowered.
        /// </summary>
        private static LoggingLevel _level = LoggingLevel.Info;

        public static void SetLogger(ILogger logger)
        {
            lock (Lock)
            {
                _logger = logger;
            }
        }

        public static void SetLevel(LoggingLevel level)
        {
            _level = level;
        }

        public static void Trace(string message, Exception? exception = null) => Log(LoggingLevel.Trace, message, exception);

        public static void Debug(string message, Exception? exception = null) => Log(LoggingLevel.Debug, message, exception);

        public static void Info(string message, Exception? exception = null) => Log(LoggingLevel.Info, message, exception);

        public static void Warning(string message, Exception? exception = null) => Log(LoggingLevel.Warning, message, exception);

        public static void Error(string message, Exception? exception = null) => Log(LoggingLevel.Error, message, exception);

        public static void Shutdown()
        {
            lock (Lock)
            {
                // After shutdown the logger is null, and later messages are dropped quietly until
                // a new logger is set.
                _logger?.Close();
                _logger = null;
            }
        }

        private static void Log(LoggingLevel level, string message, Exception? exception)
        {
            // Example: with the level at Warning, an Info message compares 2 < 3 and is dropped
            // before the lock is taken.
            if (level < _level)
            {
                return;
            }

            lock (Lock)
            {
                _logger?.Log(level, message, exception);
            }
        }
    }

    /// <summary>
    /// Logs through Logger with the name of T before each message.
    /// </summary>
    public static class SynchronizedLogger<T>
    {
        /// <summary>
        /// Built once for each T from the short type name, so FileService messages start with
        /// "[FileService] ".
        /// </summary>
        private static readonly string Prefix = "[" + typeof(T).Name + "] ";

        public static void Trace(string message, Exception? exception = null) => Logger.Trace(Prefix + message, exception);

        public static void Debug(string message, Exception? exception = null) => Logger.Debug(Prefix + message, exception);

        public static void Info(string message, Exception? exception = null) => Logger.Info(Prefix + message, exception);

        public static void Warning(string message, Exception? exception = null) => Logger.Warning(Prefix + message, exception);

        public static void Error(string message, Exception? exception = null) => Logger.Error(Prefix + message, exception);
    }
}

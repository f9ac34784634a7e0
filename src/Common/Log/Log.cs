using System;
using System.Diagnostics;

namespace gov.va.med.vbecs.Common.Log
{
    /// <summary>
    /// Writes the log lines of one type.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    /// <summary>
    /// The entry point of logging.
    /// </summary>
    public class LogManager
    {
        private static readonly LogManager _instance = new LogManager();

        public static LogManager Instance() { return _instance; }

        public LoggerLocator LoggerLocator { get; } = new LoggerLocator();
    }

    /// <summary>
    /// Hands out the logger of a type.
    /// </summary>
    public class LoggerLocator
    {
        public ILogger GetLogger(Type type) { return new TraceLogger(type); }
    }

    /// <summary>
    /// A logger that writes through System.Diagnostics.Trace, naming its type.
    /// </summary>
    class TraceLogger : ILogger
    {
        private readonly Type _type;

        public TraceLogger(Type type) { _type = type; }

        public void Debug(string message) { Trace.WriteLine($"DEBUG {_type.FullName}: {message}"); }

        public void Error(string message) { Trace.WriteLine($"ERROR {_type.FullName}: {message}"); }

        public void Error(string message, Exception exception) { Error($"{message}{Environment.NewLine}{exception}"); }
    }
}

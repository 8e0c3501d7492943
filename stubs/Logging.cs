// Replacement for the logging service (the MAP logging namespaces) that src/ imports: channels
// write their lines at or above the configured severity to "LogFile yyyy-MM-dd HH.mm.ss.fff.zlf"
// files in the configured folder, starting a new file once one passes the size limit.
using System;
using System.IO;
using Tecan.MAP.Contracts.Services.Logging;
using Tecan.MAP.Contracts.Services.Logging.Configuration;

namespace Tecan.MAP.Contracts.Services.Logging
{
    public enum Severity
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public interface ILoggingChannel
    {
        void Log(Severity severity, string text);
    }

    public interface ILoggingChannelFactory
    {
        ILoggingChannel CreateChannel(string name);
    }
}

namespace Tecan.MAP.Contracts.Services.Logging.Configuration
{
    public class LoggingConfiguration
    {
        public long MaxFileSize { get; }
        public string Folder { get; }
        public Severity Severity { get; }

        public LoggingConfiguration(long maxFileSize, string folder, Severity severity)
        {
            MaxFileSize = maxFileSize;
            Folder = folder;
            Severity = severity;
        }
    }
}

namespace Tecan.MAP.Services.Logging.Client.Channel
{
    public static class Logger
    {
        public static ILoggingChannelFactory Initialize(LoggingConfiguration configuration) => new FileLog(configuration);

        private sealed class FileLog : ILoggingChannelFactory
        {
            private readonly LoggingConfiguration _configuration;
            private readonly object _sync = new object();
            private string _file;

            public FileLog(LoggingConfiguration configuration)
            {
                _configuration = configuration;
            }

            public ILoggingChannel CreateChannel(string name) => new Channel(this, name);

            private void Write(Severity severity, string channel, string text)
            {
                if (severity < _configuration.Severity) return;
                lock (_sync)
                {
                    if (_file == null || new FileInfo(_file).Length > _configuration.MaxFileSize)
                    {
                        Directory.CreateDirectory(_configuration.Folder);
                        _file = Path.Combine(_configuration.Folder, $"LogFile {DateTime.Now:yyyy-MM-dd HH.mm.ss.fff}.zlf");
                    }
                    File.AppendAllText(_file, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff};{severity};{channel};{text}{Environment.NewLine}");
                }
            }

            private sealed class Channel : ILoggingChannel
            {
                private readonly FileLog _log;
                private readonly string _name;

                public Channel(FileLog log, string name)
                {
                    _log = log;
                    _name = name;
                }

                public void Log(Severity severity, string text) => _log.Write(severity, _name, text);
            }
        }
    }
}

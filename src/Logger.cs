/*
 * Carries log messages with their severity and sends them to one of two sinks, the console or a
 * text file. LogToFile keeps every accepted message in memory and rewrites the whole file from
 * that buffer on each call, so the file always holds the full history of one logger instance.
 */
using System;
using System.Linq;
using System.Text;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// Event data of a log message with its severity
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public LogSevertiy Severity { get; private set; }
        public string Message { get; private set; }

        public LogEventArgs(LogSevertiy severity, string message)
        {
            this.Severity = severity;
            this.Message = message;
        }
        public string SeverityString 
        {
            get
            {
                // The "G" format gives the enum member's name, for example "ProgressInfo".
                return Severity.ToString("G");
            }
        }
    }
    public class LogToConsole : ILog { 
        public void Log(System.Object sender, LogEventArgs e)
        { 
            Console.WriteLine(e.Message);
        }
    }
    public class LogToFile : ILog
    {
        public string FileName { get; private set; }
        public System.Text.StringBuilder builder { get; private set; }
        public LogType TypeToLog { get; private set; }
        public LogToFile(string fileName, LogType type)
        {
            FileName = fileName;
            TypeToLog = type;
            builder = new System.Text.StringBuilder();
        }
        public void Log(System.Object sender, LogEventArgs e)
        {
            // A Progress log keeps only progress messages, and a Text log keeps everything else,
            // each with a timestamp.
            if (e.Severity == LogSevertiy.ProgressInfo && TypeToLog == LogType.Progress)
            {
                builder.AppendLine(e.Message);
            }
            else if (e.Severity != LogSevertiy.ProgressInfo && TypeToLog == LogType.Text)
            {
                builder.AppendLine(DateTime.Now.ToString());
                builder.AppendLine(e.Message);
            }
            // The file is opened for overwrite on every call, even when the message was filtered
            // out, so it is rewritten with the whole buffer each time.
            using (var sw = new System.IO.StreamWriter(FileName))
            {
                sw.Write(builder.ToString());
            }
        }
    }
}

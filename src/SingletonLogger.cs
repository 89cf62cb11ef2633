using System;

namespace LANNOLOR.FloodMapping.Engine
{
    /// <summary>
    /// Singleton logger
    /// </summary>
    public sealed class SingletonLogger
    {
        /// <summary>
        /// log event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void LogEventHandler(object sender, LogEventArgs e);

        /// <summary>
        /// log event(publisher)
        /// </summary>
        public event LogEventHandler Log;

        /// <summary>
        /// Created once when the type is first used, with no locking needed.
        /// </summary>
        private static readonly SingletonLogger instance = new SingletonLogger();

        /// <summary>
        /// constructer
        /// </summary>
        private SingletonLogger()
        {
        }

        /// <summary>
        /// get singleton instance
        /// </summary>
        public static SingletonLogger Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// attach to the notifaction
        /// </summary>
        /// <param name="observer"></param>
        public void Attach(ILog observer)
        {
            // Each attach adds another handler, so attaching one observer twice delivers every
            // message twice.
            this.Log += observer.Log;
        }

        /// <summary>
        /// detach
        /// </summary>
        /// <param name="observer"></param>
        public void Detach(ILog observer)
        {
            // Detaching an observer never attached has no effect.
            this.Log -= observer.Log;
        }

        /// <summary>
        /// eventhandler
        /// </summary>
        /// <param name="e"></param>
        public void OnLog(LogEventArgs e)
        {
            // With no subscribers, messages are silently dropped.
            if (this.Log != null)
            {
                this.Log(this, e);
            }
        }

        /// <summary>
        /// error msg
        /// </summary>
        /// <param name="message"></param>
        public void Error(string message)
        {
            this.OnLog(new LogEventArgs(LogSevertiy.Error, message));
        }

        /// <summary>
        /// warning msg
        /// </summary>
        /// <param name="message"></param>
        public void Warning(string message)
        {
            this.OnLog(new LogEventArgs(LogSevertiy.Warning, message));
        }

        /// <summary>
        /// info msg
        /// </summary>
        /// <param name="message"></param>
        public void Info(string message)
        {
            this.OnLog(new LogEventArgs(LogSevertiy.Info, message));
        }

        /// <summary>
        /// progress msg
        /// </summary>
        /// <param name="message"></param>
        public void Progress(string message)
        {
            this.OnLog(new LogEventArgs(LogSevertiy.ProgressInfo, message));
        }
    }
}

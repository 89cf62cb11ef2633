/*
 * Log message kinds, severities ordered from Debug 0 up to Error 4, and the ILog sink that
 * receives sender and event arguments.
 */
using System;

namespace LANNOLOR.FloodMapping.Engine
{    
    public enum LogType : int
    {
        Text = 0,
        Progress = 1,
    }

    public enum LogSevertiy:int
    {
        Debug=0,
        ProgressInfo=1,
        Info=2,
        Warning=3,
        Error=4,
    }

    public interface ILog
    {
        void Log(object sender, LogEventArgs e);
    }
}

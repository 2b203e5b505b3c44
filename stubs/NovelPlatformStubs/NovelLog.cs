// Stand-in for the platform's logging library (NovelLogManagement): hands every entry on to
// log4net, written to the console and configured once on first use.
using System;
using log4net;
using log4net.Config;

namespace NovelLogManagement
{
    public enum Log4NetLevel
    {
        DEBUG,
        Info,
        ERROR,
        Error,
        Fatal
    }

    public static class NovelLog
    {
        private static readonly object lockObj = new object();
        private static bool configured = false;

        public static void SetConfig()
        {
            lock (lockObj)
            {
                if (!configured)
                {
                    BasicConfigurator.Configure();
                    configured = true;
                }
            }
        }

        public static void WriteLog(Log4NetLevel level, string module, string function, string format, params object[] args)
        {
            SetConfig();
            ILog log = LogManager.GetLogger(module);
            string message = function + ": " + (args == null || args.Length == 0 ? format : string.Format(format, args));
            switch (level)
            {
                case Log4NetLevel.DEBUG:
                    log.Debug(message);
                    break;
                case Log4NetLevel.Info:
                    log.Info(message);
                    break;
                case Log4NetLevel.Fatal:
                    log.Fatal(message);
                    break;
                default:
                    log.Error(message);
                    break;
            }
        }
    }
}

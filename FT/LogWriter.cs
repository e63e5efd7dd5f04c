using System;
using System.Configuration;
using System.IO;

namespace FT
{
    public static class LogWriter
    {
        private static readonly object objLock = new object();

        /// <summary>
        /// Appends a timestamped line to the day's log file of the folder, under LOG_FOLDER of Web.config
        /// </summary>
        public static void WriteLog(string strPage, string strMethod, string strMessage, string strFolder)
        {
            string strDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LOG_FOLDER"], strFolder);
            lock (objLock)
            {
                Directory.CreateDirectory(strDirectory);
                File.AppendAllText(Path.Combine(strDirectory, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + strPage + " | " + strMethod + " | " + strMessage + Environment.NewLine);
            }
        }
    }
}

namespace FT.PG
{
    public static class LogWriter
    {
        /// <summary>
        /// Writes to the PG log
        /// </summary>
        public static void WriteLog(string strPage, string strMethod, string strMessage)
        {
            FT.LogWriter.WriteLog(strPage, strMethod, strMessage, "PG");
        }
    }
}

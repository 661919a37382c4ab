/*
 * Stand-in for the maker's analytics client GoogleAnalysis.Shared, which can't be had. It sends
 * nothing over the network: Start and each SendExceptionTrack append one line (time, app name and
 * version, text) to AnalysisServices.log in the user's temp folder, so that a crash report can be
 * read after the app has exited.
 */
using System;
using System.IO;

namespace GoogleAnalysis.Shared
{
    public enum DataServicesPlatform
    {
        Tencent
    }

    public static class AnalysisServices
    {
        private static readonly object logLock = new object();
        private static string appName = "";
        private static string version = "";

        private static readonly string logPath = Path.Combine(Path.GetTempPath(), "AnalysisServices.log");

        public static void Init(string trackingId, string appName, string version, DataServicesPlatform platform)
        {
            AnalysisServices.appName = appName;
            AnalysisServices.version = version;
        }

        public static void Start()
        {
            Append("start");
        }

        public static void SendExceptionTrack(string text)
        {
            Append(text);
        }

        private static void Append(string text)
        {
            lock (logLock)
            {
                File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {appName} {version} {text}{Environment.NewLine}");
            }
        }
    }
}

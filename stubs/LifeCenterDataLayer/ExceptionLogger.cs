// Stand-in for the host application's exception log (LifeCenterDataLayer.Common.ExceptionLogger):
// appends each message, with the time, as one line to a log file under the user's local
// application data folder.
using System;
using System.IO;

namespace LifeCenterDataLayer.Common
{
    public static class ExceptionLogger
    {
        public static void AppendToLog(string message)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LifeCenter");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "ExceptionLog.txt"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine);
        }
    }
}

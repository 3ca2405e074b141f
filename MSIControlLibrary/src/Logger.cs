using System;
using System.IO;

namespace BriveriaWin32API.Logger
{
    public enum LOG_FLAG
    {
        FLAG_ALL = 0xFF
    }

    /// <summary>
    /// Appends one line per message to fileName.log in the given folder while a flag is enabled.
    /// </summary>
    public static class Logger
    {
        private static StreamWriter g_Writer = null;
        private static int g_Flags = 0;

        public static void init(string fileName, string folder)
        {
            Directory.CreateDirectory(folder);
            g_Writer = new StreamWriter(folder + @"\" + fileName + ".log", true);
        }

        public static void enable(int flags)
        {
            g_Flags |= flags;
        }

        public static void disable(int flags)
        {
            g_Flags &= ~flags;
        }

        public static void log_info(string message, string className, string methodName)
        {
            if (g_Flags != 0 && g_Writer != null)
            {
                g_Writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + className + "] [" + methodName + "] " + message);
                g_Writer.Flush();
            }
        }

        public static void close()
        {
            if (g_Writer != null)
            {
                g_Writer.Close();
                g_Writer = null;
            }
        }
    }
}

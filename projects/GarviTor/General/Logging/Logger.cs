using System;
using System.IO;

namespace GarviTor.General.Logging
{
    /// <summary>
    /// Writes time-stamped messages, each with its level, to a text writer (the console by default).
    /// </summary>
    public class Logger
    {
        private readonly TextWriter m_Writer;

        public Logger(TextWriter writer = null)
        {
            m_Writer = writer ?? Console.Out;
        }

        public void Info(string message) => Write("INFO", message);
        public void Warning(string message) => Write("WARNING", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            lock (m_Writer)
            {
                m_Writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level}: {message}");
            }
        }
    }
}

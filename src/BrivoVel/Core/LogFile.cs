/*
 * Appends an exception's message and stack trace, or plain text, to the file named by a public
 * static field, ending each entry with a blank line.
 */
using System;

namespace BrivoVel.Core
{
    public static class LogFile
    {
        public static string FileName = "log.txt";

        public static void Write(Exception exception)
        {
            System.IO.File.AppendAllText(FileName, exception.Message + "\r\n" + exception.StackTrace + "\r\n\r\n");
        }

        public static void Write(string text)
        {
            System.IO.File.AppendAllText(FileName, text + "\r\n\r\n");
        }
    }
}

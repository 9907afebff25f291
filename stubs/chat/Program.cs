// Stand-in for the outside chat program (TestingCupChat\chat.exe) that BrivoVel's Messages button
// starts. It only shows the arguments it was started with, in a message box and on standard output.
using System;
using System.Windows.Forms;

namespace Chat
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            string text = "Started with " + args.Length + " argument(s):";
            for (int i = 0; i < args.Length; i++)
            {
                text += Environment.NewLine + "[" + i + "] " + args[i];
            }

            Console.WriteLine(text);
            MessageBox.Show(text, "Chat (stand-in)");
        }
    }
}

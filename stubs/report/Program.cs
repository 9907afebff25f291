// Stand-in for the outside report program (TestingCupReport\TestingCupReport.exe) that BrivoVel's
// Run Reporter button starts. It only shows the arguments it was started with, in a message box and
// on standard output.
using System;
using System.Windows.Forms;

namespace TestingCupReport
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
            MessageBox.Show(text, "Report (stand-in)");
        }
    }
}

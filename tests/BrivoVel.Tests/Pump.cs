using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace BrivoVel.Tests
{
    /// <summary>
    /// Runs the WinForms message loop of the test's thread until a condition holds.
    /// </summary>
    internal static class Pump
    {
        public static bool Until(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}

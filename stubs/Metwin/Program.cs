// Stand-in for the application the launcher starts (another program, not this project):
// appends one line with the time to Metwin.log beside itself and exits.
using System;
using System.IO;

static class Program
{
    static void Main()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Metwin.log");
        File.AppendAllText(log, "Metwin started " + DateTime.Now.ToString("s") + Environment.NewLine);
    }
}

// Stand-in for the BSP's OSUpdate.exe, the device maker's OS updater, which can't be had here.
// It applies no update: it appends its arguments as one line to OSUpdate.log in its own folder.
using System;
using System.IO;

namespace OSUpdate
{
    static class Program
    {
        static void Main(string[] args)
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OSUpdate.log");
            File.AppendAllText(log, String.Join(" ", args) + Environment.NewLine);
        }
    }
}

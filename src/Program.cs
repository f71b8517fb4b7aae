/*
 * Joins all arguments with spaces into the BSP path, so an unquoted path containing spaces arrives
 * whole, then runs the form.
 */
using System;
using System.Windows.Forms;

namespace RunOSUpdate
{
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            Form1 frm = new Form1();
            
            if ((args != null) && (args.Length > 0))
                frm.BSPPath = String.Join(" ", args);

            Application.Run(frm);
        }
    }
}

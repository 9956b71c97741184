using System;
using System.Windows.Forms;

namespace MBus_Utility
{
    static class Program
    {
        // The program starts at the Startup window, which opens Main once connected
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new Startup());
        }
    }
}

using System;
using System.Windows.Forms;

namespace SampleExtendedProtocolApplication
{
    static class Program
    {
        // The main entry point for the application.
        [STAThread]
        static void Main()
        {
            // Run blocks until this form closes, and closing it ends the program.
            Application.Run(new SampleExtendedProtocolForm());
        }
    }
}

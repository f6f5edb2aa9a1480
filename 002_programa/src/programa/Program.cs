using System;
using System.Windows.Forms;

namespace CanOpenTester
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new CANopenMaster());
        }
    }
}

using System;
using System.Windows.Forms;

namespace LogBuddy
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Bei abgebrochener Anmeldung hat der Konstruktor das Fenster bereits geschlossen.
            LogBuddy form = new LogBuddy();
            if (!form.IsDisposed)
            {
                Application.Run(form);
            }
        }
    }
}

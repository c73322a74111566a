/*
 * Shows the setup window only when the process has administrator rights and no other instance
 * holds the named mutex. Without those rights, it relaunches its own executable with the "runas"
 * verb, passing on the command-line arguments, and exits.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using System.Threading;

namespace FkeySetup
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            Application.EnableVisualStyles();
            WindowsPrincipal principal = new WindowsPrincipal(identity);

            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                bool CreateNew;
                // With initiallyOwned true, this process owns the mutex only if it created it.
                // CreateNew is false when another instance already holds the name, so this copy
                // exits without showing the form.
                Mutex mutex = new Mutex(true, "FkeySetup_OnlyRunOncetime", out CreateNew);

                if (CreateNew == true)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new Form1());
                    // Application.Run returns after the main form closes, so the mutex blocks
                    // second instances for the form's whole lifetime.
                    mutex.ReleaseMutex();
                }

                else
                    Application.Exit();
            }

            else
            {
                ProcessStartInfo processInfo = new ProcessStartInfo();
                processInfo.FileName = Application.ExecutablePath;
                // Each argument is quoted, so one containing spaces reaches the elevated copy whole.
                processInfo.Arguments = string.Join(" ", args.Select(arg => "\"" + arg + "\""));
                // "runas" asks Windows to start the copy elevated, which shows the elevation
                // prompt.
                processInfo.Verb = "runas";
                try
                {
                    Process.Start(processInfo);
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // The user declined the prompt: nothing starts.
                }
                Application.Exit();
            }
        }
    }
}

using System.Diagnostics;

namespace AppService
{
    public static class WinAPI_Interop
    {
        // Starts the program at that path; throws where it cannot be started.
        public static void CreateProcess(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false }).Dispose();
        }
    }
}

using System;
using System.Linq;
using System.Text;
using System.Threading;
using WinExt.Pipe;

namespace PipeExample
{
    // Usage: PipeExample <pipe name> [message ...]
    // Connects to the pipe, sends each message, and prints what comes back until Enter is pressed.
    static class Program
    {
        static void Main(string[] args)
        {
            PipeClient client = new PipeClient();
            ManualResetEvent connected = new ManualResetEvent(false);
            client.OnConnected += (s, name) =>
            {
                Console.WriteLine("Connected: " + name);
                connected.Set();
            };
            client.OnReceived += (s, data) => Console.WriteLine("Received: " + Encoding.ASCII.GetString(data));
            client.OnDisconnected += (s, name) => Console.WriteLine("Disconnected: " + name);
            client.OnConnectTimeOut += (s, name) => Console.WriteLine("Connect timed out: " + name);
            client.OnException += (s, ex) => Console.WriteLine("Exception: " + ex.Message);
            client.Connect(args[0]);
            if (connected.WaitOne(1000))
            {
                foreach (string message in args.Skip(1))
                {
                    client.WriteAsync(Encoding.ASCII.GetBytes(message));
                    // A pause between messages, so that the server reads each on its own.
                    Thread.Sleep(200);
                }
            }
            Console.ReadLine();
            client.Close();
            client.Dispose();
        }
    }
}

/*
 * Tests PipeServer and PipeClient over a fresh pipe name for each test: messages in both
 * directions, a server serving a new client after the last one left, a client told of a server's
 * stop, and a connect that times out. The events arrive on other threads, so each handler only
 * adds to a BlockingCollection. The test thread then takes from it with a ten-second limit, and
 * the test fails when the limit passes.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using WinExt.Pipe;
using Xunit;

namespace Tests
{
    public class PipeTests
    {
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so tests never share a pipe name.
        /// </summary>
        static string NewName() { return "test_" + Guid.NewGuid().ToString("N"); }

        static BlockingCollection<string> Received(PipeClient client)
        {
            var received = new BlockingCollection<string>();
            // Only messages that arrive after this subscription are collected.
            client.OnReceived += (s, data) => received.Add(Encoding.ASCII.GetString(data));
            return received;
        }

        static string Take(BlockingCollection<string> from, string what = "")
        {
            string item;
            // TryTake returns false once Wait has passed, which turns a lost event into a failed
            // assertion.
            Assert.True(from.TryTake(out item, Wait), "nothing came within the wait " + what);
            return item;
        }

        // Connects a client that sends the message, and returns it once the server has the message.
        // Under Mono a client that comes while the server is still dropping its last client is
        // dropped too; a new client then tries again, within the wait.
        static PipeClient Send(string name, string message, BlockingCollection<string> atServer)
        {
            // One deadline covers every attempt, so the retries cannot go on past Wait.
            DateTime end = DateTime.Now + Wait;
            while (true)
            {
                Assert.True(DateTime.Now < end, message + " did not reach the server");
                var client = new PipeClient(name);
                bool dropped = false;
                // The message is written only from the connected event, so it never goes out
                // before the pipe is open.
                client.OnConnected += (s, n) => client.WriteAsync(Encoding.ASCII.GetBytes(message));
                client.OnConnectTimeOut += (s, n) => dropped = true;
                client.OnDisconnected += (s, n) => dropped = true;
                client.OnException += (s, e) => dropped = true;
                client.Connect();
                string got;
                // Polling in 100 ms steps lets a dropped attempt end the inner loop soon, and the
                // outer loop then starts with a new client.
                while (!dropped && DateTime.Now < end)
                {
                    if (atServer.TryTake(out got, 100))
                    {
                        // Any other message at the server fails the test instead of being skipped.
                        Assert.Equal(message, got);
                        return client;
                    }
                }
            }
        }

        [Fact]
        public void MessagesGoEachWayAndASecondClientIsServedAfterTheFirstLeaves()
        {
            string name = NewName();
            var server = new PipeServer(name);
            var atServer = new BlockingCollection<string>();
            server.OnReceived += (s, data) => atServer.Add(Encoding.ASCII.GetString(data));
            var restarting = new BlockingCollection<string>();
            server.OnException += (s, message) => restarting.Add(message);
            server.Start();
            try
            {
                // Send returns only after the server has "ping", so the client is connected by
                // then.
                var client = Send(name, "ping", atServer);
                // Subscribing this late loses nothing, since the server writes nothing until the
                // next steps.
                var atClient = Received(client);
                Assert.True(client.IsConnected);
                Assert.Equal(2, client.Status);
                server.WriteAsync(Encoding.ASCII.GetBytes("pong"));
                Assert.Equal("pong", Take(atClient, "pong"));

                client.Close();
                // The closed client shows at the server as this exception text, and the test waits
                // for it before the second client comes.
                Assert.Equal("Server Reading Exception!", Take(restarting, "restart"));
                Send(name, "second", atServer).Close();
            }
            finally
            {
                // The server is stopped even when an assertion fails.
                server.Stop();
                server.Dispose();
            }
        }

        [Fact]
        public void ClientIsToldWhenTheServerStops()
        {
            string name = NewName();
            var server = new PipeServer(name);
            var connected = new BlockingCollection<string>();
            server.OnConnected += (s, n) => connected.Add(n);
            server.Start();
            var client = new PipeClient();
            var disconnected = new BlockingCollection<string>();
            client.OnDisconnected += (s, n) => disconnected.Add(n);
            client.Connect(name);
            // The stop waits for the server's connected event, so the disconnect comes from a live
            // connection.
            Take(connected);

            server.Stop();
            Assert.Equal(name, Take(disconnected));
            Assert.False(client.IsConnected);
            client.Dispose();
        }

        [Fact]
        public void ConnectTimesOutWithNoServer()
        {
            string name = NewName();
            var client = new PipeClient();
            var timedOut = new BlockingCollection<string>();
            client.OnConnectTimeOut += (s, n) => timedOut.Add(n);
            client.Connect(name);
            // The timeout event carries the pipe name that was passed to Connect.
            Assert.Equal(name, Take(timedOut));
            Assert.False(client.IsConnected);
        }
    }
}

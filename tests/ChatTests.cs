/*
 * Integration tests for a chat program that runs as a TCP server on port 11000 or, given the
 * argument "client", as a client. Each test starts the built program as a child process through
 * Run, drives it by typing lines into its standard input, and waits for lines it prints. Raw
 * TcpClient connections act as clients where a test checks the bytes sent over the wire.
 * StartServer blocks until the listening line appears, so later connects don't race startup, and
 * Dispose ends the process so the port is free for the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EvleTro.Tests
{
    // All tests share one class, so xunit runs them one at a time: the port is fixed.
    public class ChatTests
    {
        // The built program, started with dotnet; its stdout and stderr lines are collected.
        class Run : IDisposable
        {
            public Process Process;
            List<string> lines = new List<string>();

            public Run(string args)
            {
                // An empty argument string starts the server, and "client" starts the client.
                var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "EvleTro.dll") + " " + args)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                Process = new Process { StartInfo = info };
                Process.OutputDataReceived += Collect;
                Process.ErrorDataReceived += Collect;
                Process.Start();
                // Lines then arrive on background threads through Collect, so every access to
                // lines takes its lock.
                Process.BeginOutputReadLine();
                Process.BeginErrorReadLine();
            }

            void Collect(object sender, DataReceivedEventArgs e)
            {
                lock (lines)
                {
                    // Null Data marks the end of a stream; it still pulses, so waiters wake and
                    // recheck the count.
                    if (e.Data != null)
                        lines.Add(e.Data);
                    Monitor.PulseAll(lines);
                }
            }

            public string Output
            {
                get { lock (lines) return string.Join("\n", lines); }
            }

            // Waits until the given line has been printed count times, at most 10 s for each new line.
            public void WaitFor(string line, int count = 1)
            {
                lock (lines)
                {
                    // Monitor.Wait releases the lock so Collect can add lines. Each wakeup
                    // recounts exact whole-line matches, and a false return fails with everything
                    // printed so far.
                    while (lines.FindAll(l => l == line).Count < count)
                        Assert.True(Monitor.Wait(lines, 10000), "Waited for \"" + line + "\" in:\n" + string.Join("\n", lines));
                }
            }

            public void Type(string line)
            {
                Process.StandardInput.WriteLine(line);
                // Flushing sends the line to the child now rather than leaving it in the writer's
                // buffer.
                Process.StandardInput.Flush();
            }

            public void Dispose()
            {
                // Kill(true) also ends processes started by the dotnet host, and waiting
                // afterwards makes sure port 11000 is released before the next test.
                if (!Process.HasExited)
                    Process.Kill(true);
                Process.WaitForExit();
            }
        }

        static Run StartServer()
        {
            var server = new Run("");
            server.WaitFor("Server listening on port 11000");
            return server;
        }

        static string Read(TcpClient client, int length)
        {
            client.ReceiveTimeout = 10000;
            var buffer = new byte[length];
            int read = 0;
            // A stream read may return fewer bytes than asked, so this loops until length bytes
            // arrive; ReceiveTimeout makes a stalled read throw after 10 s.
            while (read < length)
                read += client.GetStream().Read(buffer, read, length - read);
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public void ServerReceivesBroadcastsAndNoticesLeaving()
        {
            using (var server = StartServer())
            using (var first = new TcpClient("127.0.0.1", 11000))
            using (var second = new TcpClient("127.0.0.1", 11000))
            {
                // The count is 2 because each of the two connections prints the same line.
                server.WaitFor("Client connected.", 2);
                first.GetStream().Write(Encoding.ASCII.GetBytes("hi there"));
                server.WaitFor("Received from client: hi there");

                server.Type("hello all");
                // Reads exactly the 9 bytes of "hello all"; the second client must receive the
                // same broadcast.
                Assert.Equal("hello all", Read(first, 9));
                Assert.Equal("hello all", Read(second, 9));

                first.Close();
                server.WaitFor("Client disconnected.");
            }
        }

        [Fact]
        public void ServerKeepsRunningWhileClientsComeAndGoDuringBroadcasts()
        {
            using (var server = StartServer())
            {
                // Four threads connect and disconnect for 5 s while this thread keeps
                // broadcasting, so broadcasts meet clients that are mid-connect or already gone. A
                // refused connect is ignored; only the server exiting fails the test.
                DateTime until = DateTime.Now.AddSeconds(5);
                ThreadStart comeAndGo = () =>
                {
                    while (DateTime.Now < until)
                        try { new TcpClient("127.0.0.1", 11000).Close(); } catch (SocketException) { }
                };
                var comings = new[] { new Thread(comeAndGo), new Thread(comeAndGo), new Thread(comeAndGo), new Thread(comeAndGo) };
                foreach (Thread coming in comings)
                    coming.Start();
                while (DateTime.Now < until && !server.Process.HasExited)
                    server.Type("hello all");
                foreach (Thread coming in comings)
                    coming.Join();
                // On failure, only the last 1000 characters are shown; Math.Max keeps the start at
                // 0 when the output is shorter.
                Assert.False(server.Process.HasExited, server.Output.Substring(Math.Max(0, server.Output.Length - 1000)));
            }
        }

        [Fact]
        public void ClientChatsWithServer()
        {
            using (var server = StartServer())
            using (var client = new Run("client"))
            {
                client.WaitFor("Connected to server!");
                server.WaitFor("Client connected.");

                client.Type("ping");
                server.WaitFor("Received from client: ping");
                server.Type("pong");
                client.WaitFor("Message from server: pong");
            }
        }

        [Fact]
        public void ClientWithoutServerPrintsError()
        {
            using (var client = new Run("client"))
            {
                // With no server listening, the client must exit within 10 s. The untimed
                // WaitForExit then waits until redirected output is fully read, so Output is
                // complete.
                Assert.True(client.Process.WaitForExit(10000));
                client.Process.WaitForExit();
                Assert.StartsWith("Error: ", client.Output);
            }
        }

        [Fact]
        public void ExitStopsServerWithClientConnected()
        {
            using (var server = StartServer())
            using (var client = new TcpClient("127.0.0.1", 11000))
            {
                server.WaitFor("Client connected.");
                server.Type("exit");
                Assert.True(server.Process.WaitForExit(5000), server.Output);
                server.Process.WaitForExit();
                // Exit code 0 and no "Unhandled exception" text show that a connected client
                // doesn't make shutdown crash.
                Assert.Equal(0, server.Process.ExitCode);
                Assert.DoesNotContain("Unhandled exception", server.Output);
            }
        }
    }
}

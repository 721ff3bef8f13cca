/*
 * Runs a TCP text server on port 11000, or hands off to the client console when the first argument
 * is "client". Main binds the listener, starts a thread that accepts connections, then sends each
 * console line to every connected socket until "exit" is typed. Each accepted socket goes into a
 * shared list and gets its own background thread that prints what it receives and drops the socket
 * when the peer leaves. Every thread locks the list itself before touching it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EvleTro
{
    class Program
    {
        static List<Socket> clientSockets = new List<Socket>();
        static int port = 11000;
        static IPAddress localAddress = IPAddress.Any;
        static Socket listener = new Socket(localAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "client")
            {
                client.ClientMain(args);
                return;
            }

            try
            {
                listener.Bind(new IPEndPoint(localAddress, port));
                // Up to 10 connections may wait in the queue before Accept takes them.
                listener.Listen(10);
                Console.WriteLine("Server listening on port " + port);

                Thread acceptThread = new Thread(AcceptClients);
                // This thread is not a background thread, so the process stays alive until the
                // Close in the finally block makes Accept fail and its loop end.
                acceptThread.Start();

                while (true)
                {
                    string message = Console.ReadLine();
                    if (message == "exit")
                        break;

                    BroadcastMessage(message);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
            finally
            {
                listener.Close();
            }
        }

        static void AcceptClients()
        {
            while (true)
            {
                Socket clientSocket;
                try
                {
                    // Blocks until a client connects; closing the listener from Main surfaces here
                    // as either exception type, and both end the loop.
                    clientSocket = listener.Accept();
                }
                catch (SocketException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                lock (clientSockets)
                    clientSockets.Add(clientSocket);
                Console.WriteLine("Client connected.");
                // The socket variable is declared inside the loop, so each lambda captures its own
                // socket rather than the latest one.
                Thread clientThread = new Thread(() => HandleClient(clientSocket));
                // Background threads do not keep the process alive once Main and the accept thread
                // have finished.
                clientThread.IsBackground = true;
                clientThread.Start();
            }
        }

        static void HandleClient(Socket client)
        {
            while (true)
            {
                byte[] buffer = new byte[1024];
                int bytesRead;
                try
                {
                    // Returns up to 1024 bytes. Because TCP keeps no message boundaries, one read
                    // may hold part of one client send or several sends joined together.
                    bytesRead = client.Receive(buffer);
                }
                catch (SocketException)
                {
                    Console.WriteLine("Client disconnected.");
                    lock (clientSockets)
                        clientSockets.Remove(client);
                    client.Close();
                    break;
                }
                catch (ObjectDisposedException)
                {
                    Console.WriteLine("Client disconnected.");
                    break;
                }

                // A zero-byte read means the peer closed the connection in an orderly way.
                if (bytesRead == 0)
                {
                    Console.WriteLine("Client disconnected.");
                    lock (clientSockets)
                        clientSockets.Remove(client);
                    client.Close();
                    break;
                }

                string message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                Console.WriteLine("Received from client: " + message);
            }
        }

        static void BroadcastMessage(string message)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(message);
            Socket[] sockets;
            lock (clientSockets)
                sockets = clientSockets.ToArray();
            foreach (Socket clientSocket in sockets)
            {
                try
                {
                    clientSocket.Send(buffer);
                }
                catch (SocketException)
                {
                    // A failed send drops that client; closing it also ends that client's blocked
                    // Receive through one of its catch paths.
                    lock (clientSockets)
                        clientSockets.Remove(clientSocket);
                    clientSocket.Close();
                }
                catch (ObjectDisposedException)
                {
                    // The client left after the copy was taken; its own thread has closed and removed it.
                }
            }
        }
    }
}

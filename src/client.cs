/*
 * Connects to the server on the loopback address at port 11000 and sends each console line as
 * UTF-8 bytes. A background task prints whatever the server sends. Any exception from connecting
 * or sending ends ClientMain after printing its message.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace EvleTro
{
    class client
    {
        internal static void ClientMain(string[] args)
        {
            try
            {
                int port = 11000;
                IPAddress serverAddress = IPAddress.Parse("127.0.0.1");

                Socket client = new Socket(serverAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                client.Connect(new IPEndPoint(serverAddress, port));
                Console.WriteLine("Connected to server!");

                // Runs on the thread pool without being awaited, so receiving goes on while the
                // loop below blocks on console input.
                Task.Run(() => ReceiveMessages(client));

                while (true)
                {
                    string message = Console.ReadLine();
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    client.Send(data);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        static void ReceiveMessages(Socket client)
        {
            while (true)
            {
                byte[] buffer = new byte[1024];
                int bytesRead;
                try
                {
                    bytesRead = client.Receive(buffer);
                }
                catch (SocketException ex)
                {
                    Console.WriteLine("Error: " + ex.Message);
                    break;
                }
                // Zero bytes means the server closed the connection. Leaving this loop stops only
                // the receiving side, not the input loop in ClientMain.
                if (bytesRead == 0)
                    break;
                string message = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                Console.WriteLine("Message from server: " + message);
            }
        }
    }
}

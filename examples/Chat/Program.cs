/*
 * Runs a line-based console chat. The first argument chooses between listening on a port and
 * connecting to an address and port. Event handlers print the connection, each incoming string and
 * any background error. Each line typed on standard input is sent until input ends, and then the
 * connection is closed.
 */
using System;
using System.Net;
using Calsanix.Network;

namespace Chat
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Network Net = new Network();

            // Handlers are attached before Listen or Connect so that events raised as soon as a
            // connection starts are printed too.
            Net.Connected += (sender, e) => Console.WriteLine("Connected: " + Net.RemoteIP);
            Net.StringReceived += (sender, e) => Console.WriteLine(e.ReceivedString);
            Net.AsyncExceptionHappened += (sender, e) => Console.WriteLine(e.ErrorType + ": " + e.Message);

            try
            {
                if (args.Length == 2 && args[0] == "listen")
                {
                    IPAddress LocalAddress = Calsanix.Environment.LocalIPAddress;
                    Console.WriteLine("Calsanix " + Calsanix.Environment.CalsanixRuntimeVersion);
                    Console.WriteLine("Address: " + LocalAddress + ", private: " + Calsanix.Environment.IsPrivateIP(LocalAddress));

                    Net.LocalPort = int.Parse(args[1]);
                    Net.Listen();
                }
                else if (args.Length == 3 && args[0] == "connect")
                {
                    Net.RemoteIP = IPAddress.Parse(args[1]);
                    Net.RemotePort = int.Parse(args[2]);
                    Net.Connect();
                }
                else
                {
                    Console.Error.WriteLine("usage: Chat listen PORT | Chat connect ADDRESS PORT");
                    return 2;
                }

                string Line;
                // ReadLine returns null when standard input ends, which leaves the loop and closes
                // the connection.
                while ((Line = Console.ReadLine()) != null)
                {
                    Net.Send(Line);
                }
                Net.Close();
            }
            catch (Exception NetworkException) when (NetworkException is CouldNotConnectException || NetworkException is CouldNotSendException || NetworkException is CouldNotCloseException)
            {
                // Only the three Calsanix exception types are caught and turned into exit code 1;
                // any other exception, such as a parse failure, propagates.
                Console.Error.WriteLine(NetworkException.Message);
                return 1;
            }
            return 0;
        }
    }
}

/*
 * Runs one game as a TCP server: text messages of the form code_arg_arg arrive through
 * AnalyzeMessage, and only game-data messages are handled, by relaying their arguments to every
 * connected stream. Each new connection is greeted with the Success code, and all console output
 * is tagged with the server's port. A static pool of ports, shared by all game servers and filled
 * by Program at startup, hands ports out from the front and takes returned ports at the end.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace coolgameserver
{
    internal class GameServer : TCPServer
    {
        /// <summary>
        /// Shared by every game server; Program fills it with consecutive ports before the
        /// matchmaking server starts.
        /// </summary>
        public static List<int> ports = new List<int>();

        public GameServer(string id, int port, string globalIP, string map, List<Player> players)
            : base(port, globalIP)
        {
            this.id = id;
            this.map = map;
            this.players = players;
        }

        public string id { get; internal set; }
        public string map { get; set; }
        public List<Player> players = new List<Player>();

        /// <summary>
        /// Takes the first waiting port, so a pool of [5000, 5001] returns 5000 and leaves [5001];
        /// an empty pool returns 0, which callers must read as no port free.
        /// </summary>
        public static int GetFreePort()
        {
            if (ports.Count != 0)
            {
                int port = ports[0];
                ports.Remove(ports[0]);
                return port;
            }
            return 0;
        }
        /// <summary>
        /// Appends at the end, so a returned port is handed out again only after the ports already
        /// waiting; adding a port twice lets it be handed out twice.
        /// </summary>
        public static void MakePortAvailable(int port)
        {
            ports.Add(port);
        }

        public override void AnalyzeMessage(string data, IPEndPoint ep, NetworkStream stream)
        {
            int controlCode = 0;
            string[] argv = null;

            try
            {
                string[] args = data.Split('_');
                controlCode = int.Parse(args[0]);
                if (args.Length > 1)
                {
                    // Splits again the text after the first underscore, so "898_a_b" gives
                    // controlCode 898 and argv ["a", "b"], while "898" alone leaves argv null.
                    argv = data.Substring(args[0].Length + 1).Split('_');
                }
                else
                {
                    argv = null;
                }
            }
            catch (FormatException)
            {
                // A non-numeric code leaves controlCode at 0, which the switch below sends to its
                // default branch.
                PrintMessage("Receive unclear instructions from the " + ep.Address + ":" + ep.Port + ": " + data, MessageTypes.ClientError);
            }


            // The GameData case sends the arguments to every connected client, the sender
            // included.
            switch ((CCType)controlCode)
            {
                case CCType.GameData: // Broadcast data to all clients
                    RelayToClients((int)CCType.GameData, argv);
                    break;
                default:
                    PrintMessage("Receive unclear instructions from the " + ep.Address + ":" + ep.Port + ": " + data, MessageTypes.ClientError);
                    break;
            }

        }

        public override void OnConnect(NetworkStream stream, IPEndPoint ep)
        {
            PrintMessage("Player Connected on " + ep.Address + ":" + ep.Port, MessageTypes.Notification);

            // Each new connection first receives "100", the Success code with no arguments.
            SendToClient(stream, (int)CCStatus.Success);
        }

        public override void OnDisconnect(NetworkStream stream, IPEndPoint ep)
        {
            PrintMessage("Player Disconnected on " + ep.Address + ":" + ep.Port, MessageTypes.Notification);
        }

        /// <summary>
        /// Writes a gray-on-black port prefix, resets the color, then prints the message in a color
        /// and with a label chosen by its type.
        /// </summary>
        public override void PrintMessage(string message, MessageTypes type)
        {
            Console.BackgroundColor = ConsoleColor.Black;
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write("[Gameserver "+ port + "] ");
            Console.ResetColor();
            switch (type)
            {
                case MessageTypes.Notification:
                    // A notification keeps the default color set by the reset above and gets only
                    // a separating space.
                    message = " " + message;
                    break;
                case MessageTypes.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    message = " [Warning] " + message;
                    break;
                case MessageTypes.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    message = " [Error] " + message;
                    break;
                case MessageTypes.ClientError:
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    message = " [Client Error] " + message;
                    break;
                default:
                    break;
            }

            Console.WriteLine(message);
            Console.ResetColor();
        }


    }

}

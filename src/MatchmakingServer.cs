/*
 * Runs the matchmaking side of the TCP server. Each incoming message is parsed into a control code
 * and underscore-separated arguments, then dispatched to create, list, inspect, join or remove
 * advertised games. Advertisements live in the static list on Advertisement, and creating one also
 * picks a free port and starts a GameServer on its own thread. Removal, whether requested or
 * caused by a disconnect, frees the game server's port and stops it before dropping the
 * advertisement. Every request gets a reply through SendToClient with a status or type code, and
 * console logging goes through the overridden PrintMessage.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Linq;

namespace coolgameserver
{
    /// <summary>
    /// Connection handling, reading and sending come from TCPServer; this class overrides its hooks
    /// and supplies the matchmaking protocol.
    /// </summary>
    class MatchmakingServer : TCPServer
    {
        public MatchmakingServer(int port, string globalIP) : base(port, globalIP) { }

        /// <summary>
        /// When a client drops, the endpoint overload of RemoveAdvertisement removes any game it
        /// hosts that has no joined players, and removes its player entries from other games.
        /// </summary>
        public override void OnDisconnect(NetworkStream stream, IPEndPoint ep)
        {
            PrintMessage(string.Format("{0}:{1} disconnected!", ep.Address, ep.Port), MessageTypes.Notification);

            if (RemoveAdvertisement(ep))
            {
                PrintMessage(string.Format("Removed all games from {0}:{1}", ep.Address, ep.Port), MessageTypes.Notification);
            }
        }

        public override void OnConnect(NetworkStream stream, IPEndPoint ep)
        {
            PrintMessage(string.Format("New connection from: {0}:{1}", ep.Address, ep.Port), MessageTypes.Notification);
            // Greets every new connection with a bare success status before any request is read.
            SendToClient(stream, (int)CCStatus.Success, null);
        }

        /// <summary>
        /// A message is a numeric control code followed by optional arguments, all separated by
        /// underscores. For data "12_a_b", controlCode becomes 12 and argv becomes {"a", "b"},
        /// while "12" alone leaves argv null.
        /// </summary>
        public override void AnalyzeMessage(string data, IPEndPoint ep, NetworkStream stream)
        {
            int controlCode = 0;
            string[] argv = null;
            try
            {
                string[] splitData = data.Split('_');
                controlCode = Int32.Parse(splitData[0]);
                if (splitData.Length > 1)
                {
                    // Takes everything after the first underscore and splits it again, so "12_"
                    // yields argv {""} with length 1 rather than null.
                    argv = data.Substring(splitData[0].Length + 1).Split('_');
                }
                else
                {
                    argv = null;
                }
            } catch (FormatException)
            {
                // If the code isn't a number, controlCode stays 0 and argv stays null, and the
                // switch below still runs with those values.
                PrintMessage(string.Format("Receive unclear instructions from {0}:{1}: {2}", ep.Address, ep.Port, data), MessageTypes.ClientError);
            }
            
            
            switch ((CC)controlCode)
            {
                case CC.AdvertiseNewGame:
                    // Expects the map as argv[0] and the host's name as argv[1].
                    if (argv == null || argv.Length != 2)
                    {
                        SendToClient(stream, (int)CCStatus.Error, null);
                        PrintMessage(string.Format("Recieved none or unclear arguments from {0}:{1}: {2}", ep.Address, ep.Port, controlCode), MessageTypes.ClientError);
                    }
                    else
                    {
                        int port = GameServer.GetFreePort();
                        // A port of 0 means no port is free, which is reported as having no slots
                        // left.
                        if (port != 0)
                        {
                            Advertisement advertisement = new Advertisement(argv[0]);
                            Advertisement.advertisements.Add(advertisement);
                            Player newPlayer = new Player(ep.Address.ToString(), ep.Port, argv[1]);
                            // The host is recorded only in the host field, not in the players
                            // list, so a fresh game reports zero players.
                            advertisement.host = newPlayer;
                            // ToList gives the game server its own list, built from the
                            // advertisement's currently empty players; JoinGame later adds to both
                            // lists.
                            advertisement.gameServer = new GameServer(advertisement.id, port, globalIP, advertisement.map, advertisement.GetPlayers().ToList());
                            // Start runs on its own thread, so this handler can reply with the id
                            // without waiting on the game server.
                            Thread t = new Thread(advertisement.gameServer.Start);
                            t.Start();
                            SendToClient(stream, (int)CCStatus.Success, new string[] { advertisement.id });
                            PrintMessage(string.Format("Advertised new game from {0} on {1} with id: {2}", advertisement.host.name, advertisement.map, advertisement.id), MessageTypes.Notification);
                        }
                        else
                        {
                            SendToClient(stream, (int)CCStatus.Error, null);
                            PrintMessage(string.Format("Client tried to advertise a new game but no slots are left {0}:{1}", ep.Address, ep.Port), MessageTypes.Warning);
                        }
                    }
                    break;
                case CC.RemoveAdvertisement:
                    // With no argument, this removes every game tied to the caller's endpoint, the
                    // same cleanup a disconnect triggers.
                    if (argv == null)
                    {
                        bool success = RemoveAdvertisement(ep);
                        if (success)
                        {
                            SendToClient(stream, (int)CCStatus.Success, null);
                            PrintMessage(string.Format("Removed all games from {0}:{1}", ep.Address, ep.Port), MessageTypes.Notification);
                        } else
                        {
                            SendToClient(stream, (int)CCStatus.Error, null);
                        }
                    } else if (argv.Length == 1)
                    {
                        // With an id, only the host connection (same address and port) may remove
                        // the game; the && chain reaches RemoveAdvertisement only after that check
                        // passes.
                        Advertisement target = Advertisement.advertisements.Find(x => x.id == argv[0]);
                        bool success = target != null && target.host != null
                            && target.host.ip == ep.Address.ToString() && target.host.port == ep.Port
                            && RemoveAdvertisement(argv[0]);
                        if (success)
                        {
                            SendToClient(stream, (int)CCStatus.Success, null);
                            PrintMessage(string.Format("Removed game {0}", argv[0]), MessageTypes.Notification);
                        }
                        else
                        {
                            SendToClient(stream, (int)CCStatus.Error, null);
                        }
                    } else
                    {
                        SendToClient(stream, (int)CCStatus.Error, null);
                        PrintMessage(string.Format("Recieved unclear arguments from {0}:{1}: {2}", ep.Address, ep.Port, controlCode), MessageTypes.ClientError);
                    }
                    
                    break;
                case CC.GetAdvertisements:
                    // Listing takes no arguments, and any supplied argument is answered with an
                    // error.
                    if (argv == null)
                    {
                        
                            List<Advertisement> advList = Advertisement.advertisements;
                            string advData = "";
                            if (advList != null)
                            {
                                // entries look like "id;host;map_id;host;map"
                                for (int i = 0; i < advList.Count; i++)
                                {
                                    // Underscores go only between entries, so a single
                                    // advertisement produces no separator.
                                    if (i != 0)
                                    {
                                        advData += "_";
                                    }
                                    advData += advList[i].id + ";" + advList[i].host.name + ";" + advList[i].map;
                                }
                            }

                            // Replies with type GameList instead of a status code, carrying the
                            // entry count and the joined entries; with no advertisements the
                            // second field is empty.
                            SendToClient(stream, (int)CCType.GameList, new string[] { advList.Count.ToString(), advData });
 
                    } else
                    {
                        SendToClient(stream, (int)CCStatus.Error, null);
                        PrintMessage(string.Format("Received wrong arguments from {0}:{1}: {2}", ep.Address, ep.Port, controlCode), MessageTypes.ClientError);
                    }
                    break;
                case CC.JoinGame:
                    // argv[0] is the joining player's name and argv[1] is the game id.
                    if (argv == null || argv.Length != 2)
                    {
                        SendToClient(stream, (int)CCStatus.Error, null);
                        PrintMessage(string.Format("Recieved none or unclear arguments from {0}:{1}: {2}", ep.Address, ep.Port, controlCode), MessageTypes.ClientError);
                    }
                    else
                    {
                        if (Advertisement.advertisements.Exists(x => x.id == argv[1]))
                        {
                            Player newPlayer = new Player(ep.Address.ToString(), ep.Port, argv[0]);
                            Advertisement a = Advertisement.advertisements.Find(x => x.id == argv[1]);
                            // The player goes into both the advertisement's list and the game
                            // server's separate list, which keeps the two in step.
                            a.AddPlayer(newPlayer);
                            a.gameServer.players.Add(newPlayer);

                            // The reply carries the game server's global address and port for the
                            // client to connect to.
                            SendToClient(stream, (int)CCStatus.Success, new string[] { a.gameServer.globalIP, a.gameServer.port.ToString() });
                            PrintMessage(string.Format("{0} joined a game on {1}", newPlayer.name, a.map), MessageTypes.Notification);
                        } else
                        {
                            SendToClient(stream, (int)CCStatus.Error, null);
                            PrintMessage(string.Format("{0}:{1} tried to join a game that doesn't exist: {2}", ep.Address, ep.Port, argv[1]), MessageTypes.ClientError);
                        }
                    }
                    break;
                case CC.GetGameInfo:
                    if (argv == null || argv.Length != 1)
                    {
                        SendToClient(stream, (int)CCStatus.Error, null);
                        PrintMessage(string.Format("Recieved none or unclear arguments from {0}:{1}: {2}", ep.Address, ep.Port, controlCode), MessageTypes.ClientError);
                    } else
                    {
                        if (Advertisement.advertisements.Exists(x => x.id == argv[0]))
                        {
                            Advertisement a = Advertisement.advertisements.Find(x => x.id == argv[0]);
                            string players = "";
                            Player[] pList = a.GetPlayers();

                            // Builds a semicolon-separated list of joined players' names; players
                            // A and B give "A;B", and with no players the string stays empty.
                            for (int i = 0; i < pList.Length; i++)
                            {
                                if (i == 0)
                                {
                                    players = players + pList[i].name;
                                }
                                else
                                {
                                    players = players + ";" + pList[i].name;
                                }

                            }

                            // Reply fields are the player count, host name, map and player list,
                            // in that order.
                            SendToClient(stream, (int)CCStatus.Success, new string[] { a.GetPlayers().Length.ToString(), a.host.name, a.map, players });
                        } else
                        {
                            SendToClient(stream, (int)CCStatus.Error, null);
                            PrintMessage(string.Format("{0}:{1} tried to retreive game info of a game that doesn't exist: {2}", ep.Address, ep.Port, argv[0]), MessageTypes.ClientError);
                        }
                    }
                    break;
                default:
                    // Any code not handled above gets an error reply and is logged as a client
                    // error.
                    SendToClient(stream, (int)CCStatus.Error, null);
                    PrintMessage(string.Format("Received unknown control code from {0}:{1}: {2}", ep.Address, ep.Port, controlCode), MessageTypes.ClientError);
                    break;
            }
        }

        /// <summary>
        /// Removes the first advertisement with the given id, freeing its port and stopping its
        /// game server if one is attached; returns false when no id matches.
        /// </summary>
        bool RemoveAdvertisement(string id)
        {
            var advertisements = Advertisement.advertisements;
            if (advertisements.Count == 0)
            {
                return false;
            }

            foreach (Advertisement a in advertisements)
            {
                if (a.id == id)
                {
                    // Returning right after Remove ends the foreach, so the loop never continues
                    // over the modified list.
                    advertisements.Remove(a);
                    if (a.gameServer != null)
                    {
                        GameServer.MakePortAvailable(a.gameServer.port);
                        a.gameServer.Stop();
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes a game when the endpoint is its host and nobody has joined. It also removes the
        /// endpoint's player entries from every game and drops any game that leaves empty. Returns
        /// true only if some game was dropped; a player removed from a game that still has others
        /// does not count.
        /// </summary>
        bool RemoveAdvertisement(IPEndPoint ep)
        {
            var advertisements = Advertisement.advertisements;
            if (advertisements.Count == 0)
            {
                return false;
            }

            bool removed = false;
            List<Advertisement> toRemove = new List<Advertisement>();
            // Games are collected in toRemove and dropped after the loop, because removing from
            // advertisements while enumerating it would make the foreach throw.
            foreach (Advertisement a in advertisements)
            {
                if (a.host.ip == ep.Address.ToString() && a.host.port == ep.Port && a.GetPlayers().Length == 0)
                {
                    toRemove.Add(a);
                    removed = true;
                }

                // GetPlayers returns an array copy, so RemovePlayer inside this loop does not
                // disturb the enumeration.
                foreach (Player p in a.GetPlayers())
                {
                    if (p.ip == ep.Address.ToString() && p.port == ep.Port)
                    {
                        a.RemovePlayer(p);
                        if (a.GetPlayers().Length == 0)
                        {
                            toRemove.Add(a);
                            removed = true;
                        }
                    }
                }
            }

            if (removed)
            {
                // Each dropped game frees its port and stops its server before the advertisement
                // itself is removed.
                foreach (Advertisement a in toRemove)
                {
                    if (a.gameServer != null)
                    {
                        GameServer.MakePortAvailable(a.gameServer.port);
                        a.gameServer.Stop();
                    }
                    advertisements.Remove(a);
                }
            }

            return removed;
        }

        /// <summary>
        /// Prints a "[Matchmaking]" tag on gray, then colours the rest of the line by type: yellow
        /// for warnings, red for errors, magenta for client errors and the default colour for
        /// notifications.
        /// </summary>
        public override void PrintMessage(string message, MessageTypes type)
        {
            Console.BackgroundColor = ConsoleColor.Gray;
            Console.ForegroundColor = ConsoleColor.Black;
            Console.Write("[Matchmaking]");
            // Resetting here keeps the gray background from carrying into the message text.
            Console.ResetColor();

            string additionsToMessage = "";

            switch (type)
            {
                case MessageTypes.Notification:
                    // Notifications get a single space so the text still stands apart from the
                    // tag.
                    additionsToMessage = " ";
                    break;
                case MessageTypes.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    additionsToMessage = " [Warning] ";
                    break;
                case MessageTypes.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    additionsToMessage = " [Error] ";
                    break;
                case MessageTypes.ClientError:
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    additionsToMessage = " [Client Error] ";
                    break;
            }

            Console.WriteLine(additionsToMessage + message);
            Console.ResetColor();
        }
    }
}

/*
 * Reads four startup arguments, fills the shared game-server port pool with one port per allowed
 * game, and then starts the matchmaking server on the chosen port. Also declares the console
 * message types and the numeric control codes that open each message.
 */
using System;

namespace coolgameserver
{
    enum MessageTypes
    {
        Error,
        Notification,
        Warning,
        ClientError
    }

    static class Program
    {
        static int matchmakingPort, minGameserverPort, maxGames;
        static string globalIP;

        static void Main(string[] args)
        {
            Console.ResetColor();
            // Exactly four arguments are needed; any other count prints the usage and exits with
            // code 1, in red unless the count is one.
            if (args.Length == 4)
            {
                globalIP = args[0];
                // int.Parse throws on non-numeric text, which ends startup before any server runs.
                matchmakingPort = int.Parse(args[1]);
                minGameserverPort = int.Parse(args[2]);
                maxGames = int.Parse(args[3]);
            }
            else if (args.Length == 1)
            {
                Console.WriteLine("Please start the server with the following arguments: GlobalIP MatchmakingPort FirstGameServerPort MaxNumberOfGames");
                Environment.Exit(1);
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("[ERROR] Please start the server with the following arguments: GlobalIP MatchmakingPort FirstGameServerPort MaxNumberOfGames");
                Console.ResetColor();
                Environment.Exit(1);
            }
                

            // With a first port of 5000 and 3 games the pool holds 5000, 5001 and 5002, so at most
            // maxGames game servers can hold a port at once.
            for (int i = minGameserverPort; i < minGameserverPort + maxGames; i++)
            {
                GameServer.ports.Add(i);
            }

            MatchmakingServer server = new MatchmakingServer(matchmakingPort, globalIP);
            server.Start();
        }

        
        

    }
}

/// <summary>
/// Control codes travel as decimal text at the start of a message, before its first underscore.
/// </summary>
public enum CC
{
    AdvertiseNewGame = 999,
    GetAdvertisements = 998,
    RemoveAdvertisement = 997,
    JoinGame = 996,
    GetGameInfo = 995
}

public enum CCStatus
{
    Success = 100,
    Error = 600
}

public enum CCType
{
    GameList = 899,
    GameData = 898
}

/*
 * Describes one advertised game: its map, a random GUID string as id, the host, the game server
 * started for it, and the players who joined. The static list holds every live advertisement.
 */
using System;
using System.Collections.Generic;

namespace coolgameserver
{
    class Advertisement
    {
        public static List<Advertisement> advertisements = new List<Advertisement>();
        public GameServer gameServer;
        public Player host;
        public string map { get; }
        public string id { get; }
        List<Player> players = new List<Player>();
        public Advertisement(string map)
        {
            this.map = map;
            id = Guid.NewGuid().ToString();
        }

        public void AddPlayer(Player p)
        {
            players.Add(p);
        }

        public Player[] GetPlayers()
        {
            // Returns a copy, so callers can remove players while looping over the result.
            return players.ToArray();
        }

        public void RemovePlayer(Player p)
        {
            players.Remove(p);
        }
    }
}

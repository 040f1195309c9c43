/*
 * Holds a player's name, address and port as read-only values set once by the constructor.
 */
namespace coolgameserver
{
    class Player
    {
        public string name { get; }        
        public string ip { get; }
        public int port { get; }

        public Player(string ip, int port, string name)
        {
            this.name = name;
            this.ip = ip;
            this.port = port;
        }
    }
}

/*
 * Each test starts the server as its own process through ServerProcess, with a set number of game
 * ports, and talks to it over TCP through Client, so tests share no ports or server state.
 * Requests and replies are ASCII fields joined by underscores; the first field is a code, and
 * "600" is the error reply. Tests that depend on a closed or reset connection use Poll or a sleep,
 * since the test can't know when the server has noticed the close.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace coolgameserver.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Substring(4) drops the "100_" prefix, leaving the 36-character session id used in later
        /// requests.
        /// </summary>
        static string Id(string advertiseReply)
        {
            Assert.Matches("^100_[0-9a-f-]{36}$", advertiseReply);
            return advertiseReply.Substring(4);
        }

        [Fact]
        public void StartNeedsFourArgumentsThenGreets()
        {
            // Both argument sets are too short and must print the usage line and exit with code 1.
            foreach (string[] args in new[] { new string[0], new[] { "127.0.0.1" } })
            {
                using Process process = ServerProcess.Run(args);
                // Reading all output before WaitForExit keeps a full redirected output buffer from
                // stalling the child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("GlobalIP MatchmakingPort FirstGameServerPort MaxNumberOfGames", output);
            }
            using ServerProcess server = new ServerProcess(1);
            using Client client = server.Connect();
        }

        [Fact]
        public void AdvertiseStartsSessionOnGamePortUntilPortsRunOut()
        {
            using ServerProcess server = new ServerProcess(1);
            using Client host = server.Connect();
            // An advertise with a map but no host name is refused.
            Assert.Equal("600", host.Send("999_dust"));
            Id(host.Send("999_dust_alice"));
            using Client game = new Client(server.firstGamePort);
            // With maxGames 1 the only game port belongs to the first session, so a second
            // advertise is expected to be refused.
            Assert.Equal("600", host.Send("999_nuke_bob"));
        }

        [Fact]
        public void ListShowsEveryAdvertisement()
        {
            using ServerProcess server = new ServerProcess(2);
            using Client client = server.Connect();
            // An empty list is the count alone.
            Assert.Equal("899_0", client.Send("998"));
            string dust = Id(client.Send("999_dust_alice"));
            string nuke = Id(client.Send("999_nuke_bob"));
            // After the count, each entry is "id;name;map", entries are joined by underscores, and
            // they appear in the order they were advertised.
            Assert.Equal("899_2_" + dust + ";alice;dust_" + nuke + ";bob;nuke", client.Send("998"));
            Assert.Equal("600", client.Send("998_x"));
        }

        [Fact]
        public void JoinRepliesAddressAndGamePort()
        {
            using ServerProcess server = new ServerProcess(1);
            using Client host = server.Connect();
            using Client player = server.Connect();
            string id = Id(host.Send("999_dust_alice"));
            // The join reply holds the address the server was started with and the session's game
            // port.
            Assert.Equal("100_127.0.0.1_" + server.firstGamePort, player.Send("996_bob_" + id));
            Assert.Equal("600", player.Send("996_bob_unknown"));
        }

        [Fact]
        public void GameInfoListsJoinedPlayers()
        {
            using ServerProcess server = new ServerProcess(1);
            using Client host = server.Connect();
            using Client player = server.Connect();
            string id = Id(host.Send("999_dust_alice"));
            player.Send("996_bob_" + id);
            player.Send("996_carol_" + id);
            // The fields are player count, host name, map, then joined names split by ';'; the
            // host isn't counted, so alice with bob and carol gives 2.
            Assert.Equal("100_2_alice_dust_bob;carol", player.Send("995_" + id));
            Assert.Equal("600", player.Send("995"));
            Assert.Equal("600", player.Send("995_unknown"));
        }

        [Fact]
        public void RemoveOnlyByHostAndFreesPort()
        {
            using ServerProcess server = new ServerProcess(2);
            using Client host = server.Connect();
            using Client other = server.Connect();
            string dust = Id(host.Send("999_dust_alice"));
            string nuke = Id(host.Send("999_nuke_alice"));
            // Removing by id from a connection other than the advertiser is refused.
            Assert.Equal("600", other.Send("997_" + dust));
            Assert.Equal("100", host.Send("997_" + dust));
            Assert.Equal("899_1_" + nuke + ";alice;nuke", other.Send("998"));
            string mirage = Id(host.Send("999_mirage_alice"));
            // dust took firstGamePort and nuke the next one; once dust is removed, mirage is
            // expected to get firstGamePort again.
            Assert.Equal("100_127.0.0.1_" + server.firstGamePort, other.Send("996_bob_" + mirage));
            // Without an id, only the host's games that no player joined go.
            Assert.Equal("100", host.Send("997"));
            Assert.Equal("899_1_" + mirage + ";alice;mirage", other.Send("998"));
            // mirage has a player, so a second bare remove finds nothing and returns 600.
            Assert.Equal("600", host.Send("997"));
        }

        [Fact]
        public void GameLeavesListWhenHostOrLastPlayerCloses()
        {
            using ServerProcess server = new ServerProcess(2);
            using Client watcher = server.Connect();
            // The host closes normally right after advertising, and its game must leave the list.
            using (Client host = server.Connect())
            {
                Id(host.Send("999_dust_alice"));
            }
            Assert.Equal("899_0", watcher.Poll("998", "899_0"));
            using Client stayingHost = server.Connect();
            string id = Id(stayingHost.Send("999_nuke_bob"));
            using (Client player = server.Connect())
            {
                // The player closes after joining while the host stays connected, and the game
                // must still leave the list.
                player.Send("996_carol_" + id);
            }
            Assert.Equal("899_0", watcher.Poll("998", "899_0"));
            // Hosts that advertise and close at once, one after another: the server stays up.
            TcpClient[] quick = new TcpClient[100];
            // All 100 connections are opened before any greeting is read, so the server sees them
            // at about the same time.
            for (int i = 0; i < quick.Length; i++)
            {
                quick[i] = new TcpClient("127.0.0.1", server.matchmakingPort);
            }
            foreach (TcpClient tcp in quick)
            {
                using Client quickHost = new Client(tcp);
                quickHost.Send("999_dust_alice");
            }
            Assert.Equal("899_0", watcher.Poll("998", "899_0"));
        }

        [Fact]
        public void GameDataReachesEveryClientOfTheSession()
        {
            using ServerProcess server = new ServerProcess(1);
            using Client host = server.Connect();
            Id(host.Send("999_dust_alice"));
            using Client first = new Client(server.firstGamePort);
            using Client second = new Client(server.firstGamePort);
            using Client third = new Client(server.firstGamePort);
            first.Write("998");
            // The pause lets the server take first's write before second's message arrives.
            Thread.Sleep(300);
            // The sender gets its own message back, like every other client on the game port.
            Assert.Equal("898_go", second.Send("898_go"));
            Assert.Equal("898_go", first.Read());
            Assert.Equal("898_go", third.Read());
        }

        [Fact]
        public void UnknownCodeIsAnError()
        {
            using ServerProcess server = new ServerProcess(1);
            using Client client = server.Connect();
            Assert.Equal("600", client.Send("123"));
            Assert.Equal("600", client.Send("hello"));
        }

        [Fact]
        public void GameClientResetLeavesOthersPlaying()
        {
            using ServerProcess server = new ServerProcess(1);
            using Client host = server.Connect();
            Id(host.Send("999_dust_alice"));
            using Client first = new Client(server.firstGamePort);
            using Client second = new Client(server.firstGamePort);
            // A third game client reads its greeting and then drops with a reset, never closing
            // normally.
            new Client(server.firstGamePort).Reset();
            Thread.Sleep(500);
            Assert.Equal("898_go", first.Send("898_go"));
            Assert.Equal("898_go", second.Read());
            Assert.Equal("898_back", second.Send("898_back"));
            Assert.Equal("898_back", first.Read());
        }

        [Fact]
        public void HostResetDelistsItsGame()
        {
            using ServerProcess server = new ServerProcess(1);
            // No using here, because the connection is ended by Reset instead of Dispose.
            Client host = server.Connect();
            Id(host.Send("999_dust_alice"));
            host.Reset();
            using Client other = server.Connect();
            Assert.Equal("899_0", other.Poll("998", "899_0"));
        }
    }
}

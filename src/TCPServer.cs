using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace coolgameserver
{
    abstract class TCPServer
    {
        public int port { get; set; }
        public string globalIP;
        /// <summary>
        /// Listens on every local interface; globalIP is only the address reported to players.
        /// </summary>
        public IPAddress ip = IPAddress.Any;
        private TcpListener server = null;
        public bool running = false;
        bool stopped = false;

        List<NetworkStream> streams = new List<NetworkStream>();
        // AnalyzeMessage and OnDisconnect run one at a time, as they share the server's lists. The
        // streams lock, held only briefly, also orders the listener's start and Stop, so Stop never
        // waits for a relay.
        readonly object handlers = new object();

        public TCPServer(int port, string globalIP)
        {
            this.port = port;
            this.globalIP = globalIP;
        }

        public abstract void AnalyzeMessage(string data, IPEndPoint ep, NetworkStream stream);
        public abstract void OnConnect(NetworkStream stream, IPEndPoint endPoint);
        public abstract void OnDisconnect(NetworkStream stream, IPEndPoint endPoint);
        public abstract void PrintMessage(string message, MessageTypes type);

        public void Start() // Start TCP Listener
        {
            try
            {
                lock (streams)
                {
                    // A game removed before this thread runs never listens.
                    if (stopped)
                        return;
                    server = new TcpListener(ip, port);
                    server.Start();
                    PrintMessage(String.Format("Started TCP Server on Port {0}", port), MessageTypes.Notification);
                    running = true;
                }
                // Polls Pending every 100 ms so the loop can see running go false without blocking
                // in AcceptTcpClient.
                while (running) // start listener thread
                {
                    if (server.Pending())
                    {
                        TcpClient client = server.AcceptTcpClient();
                        // One thread per client; these threads share the streams list under its lock.
                        Thread t = new Thread(() => ClientThread(client));
                        t.Start();
                    }
                    else
                        Thread.Sleep(100);
                }
            }
            catch (SocketException ex)
            {
                PrintMessage(String.Format("Failed to start TCP Server: {0}", ex), MessageTypes.Error);
            }
            catch (InvalidOperationException) when (stopped)
            {
                // Stop closed the listener between the loop's check of running and its call.
            }
            finally
            {
                server?.Stop();
            }
        }
        public void Stop()
        {
            // Client threads remove their closed streams once Stop lets go of the lock.
            lock (streams)
            {
                running = false;
                stopped = true;
                foreach (NetworkStream stream in streams.ToArray())
                {
                    stream.Close();
                }
                server?.Stop();
            }
            PrintMessage(String.Format("Stopped server: {0}", port), MessageTypes.Notification);
        }
        private void ClientThread(TcpClient client) // start thread which listens for packages
        {
            IPEndPoint endPoint = client.Client.RemoteEndPoint as IPEndPoint;
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
                lock (streams)
                    streams.Add(stream);

                Byte[] bytes = new Byte[8192];
                int i;

                OnConnect(stream, endPoint);

                // A read of 0 bytes means the client closed its side; each read is handled as one
                // whole message, so messages split or joined by TCP are not separated.
                while (running && (i = stream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    string data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                    lock (handlers)
                        AnalyzeMessage(data, endPoint, stream);
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is System.IO.IOException || ex is ObjectDisposedException)
            {
                PrintMessage(String.Format("Failure while listening to client: {0}", ex), MessageTypes.Error);
            }
            finally
            {
                // A failed connection ends like a closed one, so its stream leaves the relay list.
                if (stream != null)
                {
                    // Leaves the list before it closes, so no relay writes to it once closed.
                    lock (handlers)
                    {
                        OnDisconnect(stream, endPoint);
                        lock (streams)
                            streams.Remove(stream);
                    }
                    stream.Close();
                }
                client.Close();
            }
        }

        protected void SendToClient(NetworkStream stream, int controlCode, string[] argv = null)
        {
            string toSend = "";
            if (argv != null)
            {
                for(int i = 0; i < argv.Length; i++)
                {
                    // Empty items are dropped, so the receiver cannot rely on argument positions
                    // when a value is empty.
                    if (argv[i] != "")
                        toSend += "_" + argv[i];
                }
            }
            byte[] msg = System.Text.Encoding.ASCII.GetBytes(controlCode + toSend);
            stream.Write(msg, 0, msg.Length);
        }

        protected void RelayToClients(int controlCode, string[] argv = null) // Send Game data to all clients in a game
        {
            // Includes the sender's own stream, so the sender also gets its data back. Runs within
            // AnalyzeMessage, under the handlers lock, so only Stop can close a stream meanwhile.
            NetworkStream[] open;
            lock (streams)
                open = streams.ToArray();
            foreach (NetworkStream stream in open)
            {
                SendToClient(stream, controlCode, argv);
            }

        }
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace coolgameserver.Tests
{
    /// <summary>
    /// Runs the real program in its own process on free ports, as a user starts it.
    /// </summary>
    public sealed class ServerProcess : IDisposable
    {
        public readonly int matchmakingPort;
        public readonly int firstGamePort;
        readonly Process process;

        public ServerProcess(int maxGames)
        {
            // One run of free ports, so the game ports can't take the matchmaking port.
            matchmakingPort = FreePorts(maxGames + 1);
            firstGamePort = matchmakingPort + 1;
            process = Run("127.0.0.1", matchmakingPort.ToString(), firstGamePort.ToString(), maxGames.ToString());
            process.BeginOutputReadLine();
        }

        public static Process Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "coolgameserver.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        public Client Connect()
        {
            return new Client(matchmakingPort);
        }

        // First port of a run of count ports that are free on every interface.
        static int FreePorts(int count)
        {
            while (true)
            {
                List<TcpListener> listeners = new List<TcpListener>();
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        int port = i == 0 ? 0 : ((IPEndPoint)listeners[0].LocalEndpoint).Port + i;
                        TcpListener listener = new TcpListener(IPAddress.Any, port);
                        listener.Start();
                        listeners.Add(listener);
                    }
                    return ((IPEndPoint)listeners[0].LocalEndpoint).Port;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    listeners.ForEach(l => l.Stop());
                }
            }
        }

        public void Dispose()
        {
            process.Kill(true);
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>
    /// A game client on one port of the server; it has read the greeting once connected.
    /// </summary>
    public sealed class Client : IDisposable
    {
        readonly TcpClient tcp;
        readonly NetworkStream stream;

        public Client(int port) : this(Open(port))
        {
        }

        // Takes a connection that is already open, so many can be opened before the greetings are read.
        public Client(TcpClient tcp)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
            stream.ReadTimeout = 5000;
            Assert.Equal("100", Read());
        }

        static TcpClient Open(int port)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", port);
                }
                catch (SocketException) when (tries < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Write(string message)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(message);
            stream.Write(bytes, 0, bytes.Length);
        }

        public string Read()
        {
            byte[] bytes = new byte[8192];
            return Encoding.ASCII.GetString(bytes, 0, stream.Read(bytes, 0, bytes.Length));
        }

        public string Send(string message)
        {
            Write(message);
            return Read();
        }

        // Sends message until the reply is expected or five seconds have passed; returns the last reply.
        public string Poll(string message, string expected)
        {
            string reply = Send(message);
            for (int i = 0; i < 50 && reply != expected; i++)
            {
                Thread.Sleep(100);
                reply = Send(message);
            }
            return reply;
        }

        // Drops the connection with a reset, as a client that crashes does.
        public void Reset()
        {
            tcp.Client.Close(0);
        }

        public void Dispose()
        {
            tcp.Dispose();
        }
    }
}

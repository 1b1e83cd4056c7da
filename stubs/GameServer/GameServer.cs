// Stand-in for the game's server, on 127.0.0.1 only: answers login requests and serves the message of
// the day over HTTP. Arguments: --port N, --http N, --message TEXT, --account LOGIN:PASSWORD, --closed.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MMO.Common.Operations;
using MMO.Common.Operations.Login;

namespace Stubs
{
    public class GameServer
    {
        // login -> password hash
        public readonly ConcurrentDictionary<string, string> m_accounts = new ConcurrentDictionary<string, string>();
        public bool m_closed;
        public string m_message = string.Empty;

        // An unknown login is created when the request asks for that.
        public ELoginType Login(Request request)
        {
            if (m_closed)
                return ELoginType.CLOSED;
            if (request.m_bCreate)
                m_accounts.TryAdd(request.m_login, request.m_password);
            return m_accounts.TryGetValue(request.m_login, out string password) && password == request.m_password
                ? ELoginType.SUCCESS : ELoginType.INVALID_LOGIN;
        }

        // Answers login requests on the port (0: a free one), several on one connection; returns the port.
        public int Listen(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Serve(client);
                }
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                    await writer.WriteLineAsync(new Response { m_eLoginType = Login(Request.Parse(line)) }.ToLine());
        }

        public void ServeMessages(int port)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    byte[] data = Encoding.UTF8.GetBytes(m_message);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
            });
        }

        public static void Main(string[] args)
        {
            var server = new GameServer();
            int port = 5041;
            int httpPort = 5080;
            for (int i = 0; i < args.Length; i++)
            {
                string[] account = args[i] == "--account" ? args[++i].Split(':', 2) : null;
                if (account != null)
                    server.m_accounts[account[0]] = MMO.Common.Utils.String.Hash(account[1]);
                else if (args[i] == "--closed")
                    server.m_closed = true;
                else if (args[i] == "--message")
                    server.m_message = args[++i];
                else if (args[i] == "--port")
                    port = int.Parse(args[++i]);
                else if (args[i] == "--http")
                    httpPort = int.Parse(args[++i]);
            }
            server.Listen(port);
            server.ServeMessages(httpPort);
            Console.WriteLine("Listening on 127.0.0.1:" + port + " and " + httpPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

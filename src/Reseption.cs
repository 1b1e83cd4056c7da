/*
 * Keeps one shared TCP connection to the reception server, created on first use of Instance.
 * Connect reports CONNECTING through OnChangeConnectState, then ESTABLISHED or, on a socket error,
 * DISCONNECT. The address comes from Settings.ServerAddress, with its host resolved by DNS.
 */
using System;
using System.Net;
using System.Net.Sockets;
using MMO.Client.Unity.Reseption;

namespace MMO.Client.Unity.Reseption
{
    public enum ERcConnectState
    {
        ESTABLISHED,
        DISCONNECT,
        CONNECTING,
    }
}

namespace Reseption
{
    // The client's connection to the reception server, where the player logs in.
    public class RcClient
    {
        public static class Settings
        {
            // host:port
            public static string ServerAddress { get; set; }

            // ServerAddress with its host resolved.
            public static string DeterminatedServerAddress
            {
                get
                {
                    string[] parts = ServerAddress.Split(':');
                    return new IPEndPoint(Dns.GetHostAddresses(parts[0])[0], int.Parse(parts[1])).ToString();
                }
            }
        }

        private static RcClient s_instance;

        public static RcClient Instance
        {
            // The setter lets another instance replace this one; setting null makes the next read
            // create a fresh one.
            get { return s_instance ?? (s_instance = new RcClient()); }
            set { s_instance = value; }
        }

        public event Action<ERcConnectState> OnChangeConnectState;
        public ERcConnectState ConnectState { get; private set; } = ERcConnectState.DISCONNECT;
        public TcpClient Rc { get; private set; }

        public bool Connect()
        {
            ChangeConnectState(ERcConnectState.CONNECTING);
            try
            {
                Rc = new TcpClient();
                Rc.Connect(IPEndPoint.Parse(Settings.DeterminatedServerAddress));
            }
            catch (SocketException)
            {
                // An unresolvable host also lands here, because Dns throws SocketException.
                Disconnect();
                return false;
            }
            ChangeConnectState(ERcConnectState.ESTABLISHED);
            return true;
        }

        public void Disconnect()
        {
            Rc?.Close();
            Rc = null;
            ChangeConnectState(ERcConnectState.DISCONNECT);
        }

        private void ChangeConnectState(ERcConnectState state)
        {
            ConnectState = state;
            // Raised on every call, even when the state does not change.
            OnChangeConnectState?.Invoke(state);
        }
    }
}

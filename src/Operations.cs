/*
 * Serializes the login request and response as single text lines and sends one request over an
 * open TCP connection. SendRequest writes the request's tab-separated line, blocks until one
 * response line arrives and parses it into the handler. It then calls the callback with SUCCESS,
 * or with FAILED on an I/O or connection-state error. String.Hash gives the lowercase SHA-256 hex
 * digest of a text.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MMO.Common;
using MMO.Common.Operations;
using MMO.Common.Operations.Login;

namespace MMO.Common
{
    public enum EOpRet
    {
        SUCCESS,
        FAILED,
    }

    public interface IOperationHandler
    {
    }
}

namespace MMO.Common.Utils
{
    public static class String
    {
        // Hex digest (SHA-256) of the text.
        public static string Hash(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }
    }
}

namespace MMO.Common.Operations
{
    public enum ELoginType
    {
        SUCCESS,
        INVALID_LOGIN,
        CLOSED,
    }
}

namespace MMO.Common.Operations.Login
{
    public enum ELoginFrom
    {
        FROM_DEVICE,
        FROM_LOGIN,
        FROM_REGISTER,
    }

    // The login request on the wire: one line, its fields separated by tabs.
    public class Request
    {
        public string m_login;
        public string m_password;
        public string m_email;
        public string m_param;
        public string m_deviceInfo;
        public ELoginFrom m_eLoginFrom;
        public bool m_bCreate;

        public Request(string login, string password, string email, string param, string deviceInfo, ELoginFrom eLoginFrom, bool bCreate)
        {
            m_login = login;
            m_password = password;
            m_email = email;
            m_param = param;
            m_deviceInfo = deviceInfo;
            m_eLoginFrom = eLoginFrom;
            m_bCreate = bCreate;
        }

        public string ToLine()
        {
            // Fields must not hold tabs or line breaks, which would shift or split the line. Null
            // fields become empty, the enum is written by name and the bool as True or False.
            return string.Join("\t", m_login, m_password, m_email, m_param, m_deviceInfo, m_eLoginFrom, m_bCreate);
        }

        public static Request Parse(string line)
        {
            string[] fields = line.Split('\t');
            // Fewer than seven fields throw IndexOutOfRangeException.
            return new Request(fields[0], fields[1], fields[2], fields[3], fields[4], Enum.Parse<ELoginFrom>(fields[5]), bool.Parse(fields[6]));
        }
    }

    // The login response on the wire: one line, the login type's name.
    public class Response
    {
        public ELoginType m_eLoginType;

        public string ToLine()
        {
            return m_eLoginType.ToString();
        }

        public static Response Parse(string line)
        {
            return new Response { m_eLoginType = Enum.Parse<ELoginType>(line) };
        }
    }
}

namespace MMO.Client.Unity.Operations
{
    public class Login
    {
        public class Handler : IOperationHandler
        {
            /// <summary>
            /// A fresh Response has m_eLoginType SUCCESS, the enum's first value, and keeps it when
            /// the request fails, so callers must check the EOpRet.
            /// </summary>
            public Response Response { get; internal set; } = new Response();
        }

        // Sends one login request on rc, reads its response and calls back.
        public static void SendRequest(TcpClient rc, string login, string password, string email, string param,
            string deviceInfo, ELoginFrom eLoginFrom, bool bCreate, Action<IOperationHandler, EOpRet> callback)
        {
            var request = new Request(login, password, email, param, deviceInfo, eLoginFrom, bCreate);
            var handler = new Handler();
            var retCode = EOpRet.SUCCESS;
            try
            {
                var stream = rc.GetStream();
                byte[] data = Encoding.UTF8.GetBytes(request.ToLine() + "\n");
                stream.Write(data, 0, data.Length);
                // leaveOpen is true, so disposing the reader leaves the connection's stream open
                // for later requests.
                using (var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true))
                    handler.Response = Response.Parse(reader.ReadLine() ?? throw new IOException("Connection closed"));
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                retCode = EOpRet.FAILED;
            }
            callback(handler, retCode);
        }
    }
}

// Stand-in for the Fleck WebSocket server (not served by NuGet here): the members that sollaVel's
// WebSocket.cs calls, with the protocol handed on to WebSocketSharp-netstandard.
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    /// <summary>
    /// Only Debug is defined in this stub, unlike Fleck's LogLevel, which also has Info, Warn and
    /// Error.
    /// </summary>
    public enum LogLevel
    {
        Debug = WebSocketSharp.LogLevel.Debug
    }

    public static class FleckLog
    {
        public static LogLevel Level { get; set; }
    }

    public interface IWebSocketConnectionInfo
    {
        string Origin { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }

        void Send(string message);
        void Close();
    }

    public class WebSocketServer
    {
        private readonly WebSocketSharp.Server.WebSocketServer server;

        /// <summary>
        /// supportDualStack is ignored in this stub, whereas Fleck uses it to listen for IPv4 and
        /// IPv6 on one socket.
        /// </summary>
        public WebSocketServer(string location, bool supportDualStack)
        {
            server = new WebSocketSharp.Server.WebSocketServer(location);
            server.Log.Level = (WebSocketSharp.LogLevel)FleckLog.Level;
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // Like Fleck, no extension is agreed: compressed, every answer after a connection's first
            // reached Node's client empty.
            server.AddWebSocketService<Connection>("/", connection => { connection.IgnoreExtensions = true; config(connection); });
            server.Start();
        }

        private class Connection : WebSocketBehavior, IWebSocketConnection, IWebSocketConnectionInfo
        {
            private Action onOpen = () => { };
            private Action onClose = () => { };
            private Action<string> onMessage = message => { };
            private Action<Exception> onError = exception => { };

            Action IWebSocketConnection.OnOpen { get => onOpen; set => onOpen = value; }
            Action IWebSocketConnection.OnClose { get => onClose; set => onClose = value; }
            Action<string> IWebSocketConnection.OnMessage { get => onMessage; set => onMessage = value; }
            Action<Exception> IWebSocketConnection.OnError { get => onError; set => onError = value; }
            IWebSocketConnectionInfo IWebSocketConnection.ConnectionInfo => this;
            string IWebSocketConnectionInfo.Origin => Context.Origin;

            void IWebSocketConnection.Send(string message)
            {
                Send(message);
            }

            void IWebSocketConnection.Close()
            {
                Context.WebSocket.Close();
            }

            protected override void OnOpen()
            {
                onOpen();
            }

            protected override void OnClose(CloseEventArgs e)
            {
                onClose();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                    onMessage(e.Data);
            }

            protected override void OnError(ErrorEventArgs e)
            {
                onError(e.Exception ?? new Exception(e.Message));
            }
        }
    }
}

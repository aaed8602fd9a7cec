using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORRARO.Shared.Config;
using NORRAROClient.Helpers;

namespace NORRAROClient.VRModeCommunication
{
    /// <summary>
    /// Hosts the VR channel on the loopback interface for one VR-mode app at a time. Each message
    /// travels as one line of UTF-8 JSON.
    /// </summary>
    class VRCTCPConnection : VRCCommunicationChannel
    {
        readonly object sync = new object();
        TcpListener listener;
        TcpClient client;
        StreamWriter writer;

        public override bool HasClient
        {
            get
            {
                lock (sync)
                    return client != null;
            }
        }

        /// <summary>
        /// Starts listening and returns at once; clients are accepted and read on a background thread.
        /// </summary>
        public override void RunHost()
        {
            lock (sync)
            {
                listener = new TcpListener(IPAddress.Loopback, Endpoints.VRClientServerPort);
                listener.Start();
                new Thread(Listen) {IsBackground = true, Name = "VR channel"}.Start(listener);
            }
        }

        void Listen(object state)
        {
            var hostListener = (TcpListener)state;
            while (true)
            {
                TcpClient accepted;
                try
                {
                    accepted = hostListener.AcceptTcpClient();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // The listener was stopped.
                    return;
                }

                lock (sync)
                {
                    client = accepted;
                    writer = new StreamWriter(accepted.GetStream(), new UTF8Encoding(false)) {AutoFlush = true};
                }
                Read(accepted);
            }
        }

        /// <summary>
        /// Raises MessageReceived for every line until the client disconnects. A message its
        /// handler fails on is logged and skipped.
        /// </summary>
        void Read(TcpClient connection)
        {
            try
            {
                var reader = new StreamReader(connection.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        OnMessageReceived(VRCMessage.Deserialize(line));
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // The connection was closed.
            }
            finally
            {
                Disconnect(connection);
            }
        }

        void Disconnect(TcpClient connection)
        {
            lock (sync)
            {
                if (client == connection)
                {
                    client = null;
                    writer = null;
                }
                connection.Close();
            }
        }

        /// <summary>
        /// A write that fails drops the client, so HasClient turns false.
        /// </summary>
        public override void Send(VRCMessage message)
        {
            lock (sync)
            {
                if (writer == null)
                    return;
                try
                {
                    writer.WriteLine(message.Serialize());
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Logger.Warning("VR client lost: " + ex.Message);
                    Disconnect(client);
                }
            }
        }

        public override void Stop()
        {
            lock (sync)
            {
                listener?.Stop();
                listener = null;
                if (client != null)
                    Disconnect(client);
            }
        }
    }
}

/*
 * Wraps the TCP connection to one registered phone. VridgeControlServer creates it after reading a
 * registration packet and answers the registration through it. Once the phone is accepted, the
 * server calls StartControlChannel, which starts two background threads. One thread sends a
 * keep-alive packet every second and closes the socket after repeated send failures. The other
 * reads packets with a 3-second timeout and runs the disconnect callback once more than three
 * reads in a row have failed. Every write goes through SendPacket, which locks the stream so that
 * bytes from two packets written by different threads never interleave.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Packets.Payloads;

namespace NORRAROClient.Vridge
{
    class PhoneClient
    {
        public string Name { get; private set; }
        public IPAddress Address { get; private set; }
        public bool IsConfirmed { get; set; }
        public TcpClient Socket { get; private set; }

        NetworkStream netStream;

        Action onDisconnect;

        VridgeControlServer parentServer;

        public PhoneClient(string name, TcpClient socket, VridgeControlServer parentServer)
        {
            this.parentServer = parentServer;
            this.Name = name;
            // The address is taken from the socket at construction; the server later uses it as
            // the target for MTU discovery.
            this.Address = ((IPEndPoint)socket.Client.RemoteEndPoint).Address;
            this.IsConfirmed = false;
            this.Socket = socket;
            netStream = this.Socket.GetStream();
            netStream.ReadTimeout = 3000;
        }

        public void RespondToPhoneRegistration(bool isAccepted)
        {
            
            SendPacket(isAccepted ? PacketType.PacketRegistryConnectionAccept : PacketType.PacketRegistryConnectionDeny); 
        }

        void SendPacket(Packet p)
        {
            byte[] outData = p.ToByteArray();
            // Both the ping thread and callers such as NotifyGameStarting write to this stream.
            // The lock keeps each packet's bytes contiguous on the wire.
            lock (netStream)
            {
                netStream.Write(outData, 0, outData.Length);
                netStream.Flush();
            }
        }

        void SendPacket(PacketType type)
        {
            SendPacket(new Packet(type, null));
        }

        public void Disconnect()
        {
            try
            {
                // Close(3) lets the socket spend up to 3 seconds sending queued data before it
                // closes. Exceptions, such as one from a socket that is already closed, are
                // swallowed, so calling Disconnect more than once does no harm.
                Socket.Client.Close(3);
            }
            catch (Exception)
            {
            }
        }

        public void StartControlChannel(Action onDisconnect)
        {
            this.onDisconnect = onDisconnect;
            KeepPinging();
            ReadPackets(onDisconnect);
        }

        void ReadPackets(Action onDisconnectCallback)
        {
            // The reader thread's lambda captures this counter. Every successful read resets it to
            // 0, and any exception, not only a timeout, counts as a miss. The loop ends on the
            // fourth consecutive failure, when the count reaches 4, which is greater than 3. With
            // pure timeouts that takes about 4 × 3000 ms. The callback then runs once, on this
            // reader thread.
            long timeoutsInRow = 0;

            var newThread = new Thread(() =>
            {
                while (timeoutsInRow <= 3)
                {
                    try
                    {
                        var packet = netStream.ReadPacket(3000);
                        timeoutsInRow = 0;
                        HandlePacket(packet);
                    }
                    catch (Exception)
                    {
                        timeoutsInRow++;
                    }
                }

                onDisconnectCallback();
            })
            {
                IsBackground = true
            };
            newThread.Start();
        }

        void KeepPinging()
        {
            long timeoutsInRow = 0;

            var newThread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // While the server is Streaming, a plain keep-alive poll is sent; in any
                        // other state the PacketKeepAlipePollWithDirectConnect type is sent
                        // instead.
                        SendPacket(parentServer.State == VridgeControlServer.ConnectionState.Streaming
                            ? PacketType.PacketKeepAlivePoll
                            : PacketType.PacketKeepAlipePollWithDirectConnect);
                        timeoutsInRow = 0;
                        Thread.Sleep(1000);
                    }
                    catch
                    {
                        // A failed send skips the 1-second sleep, so failures can pile up quickly.
                        // The fifth one in a row closes the socket. That makes the reader thread's
                        // reads fail too, which in turn leads to the disconnect callback.
                        timeoutsInRow++;
                        if (timeoutsInRow > 4)
                        {
                            Socket.Close();
                            break;
                        }
                    }
                }
            })
            {
                IsBackground = true
            };
            newThread.Start();
        }

        void HandlePacket(Packet packet)
        {
        }

        public void NotifyGameStarting(bool isReconnect)
        {
            try
            {
                // The game-starting packet carries a StreamInfo payload built from the encoder
                // settings file. If the file is still missing after CreateAndLoad, or cannot be
                // parsed, the same packet type is sent with no payload.
                var sendEmptyStreamInfo = false;

                var cfgExists = System.IO.File.Exists("Config/vridgeQuality.cfg");
                if (!cfgExists)
                {
                    // CreateAndLoad gets a chance to write the file, then its existence is checked
                    // again.
                    ViewModels.ViewVM.VridgeStreamSettingsVM.CreateAndLoad();
                    cfgExists = System.IO.File.Exists("Config/vridgeQuality.cfg");
                }

                if (cfgExists)
                {
                    try
                    {
                        var encSettings = JsonConvert.DeserializeObject<EncoderSettings>(System.IO.File.ReadAllText("Config/vridgeQuality.cfg"));
                        var si = new StreamInfo(encSettings.Width, encSettings.Height, encSettings.Framerate, encSettings.Codec, encSettings.BitrateMbps, false);
                        var packetGameStarting = new Packet(isReconnect ? PacketType.PacketGameStartingReconnect : PacketType.PacketGameStarting, Packet.CreatePayload(si));
                        SendPacket(packetGameStarting);
                    }
                    catch (Exception x)
                    {
                        Helpers.Logger.Warning("Failed to read VRidge config. Exception: " + x);
                        sendEmptyStreamInfo = true;
                    }
                }

                if (!cfgExists || sendEmptyStreamInfo)
                {
                    Helpers.Logger.Warning("Failed to read VRidge config. Skipping stream info data packet.");
                    SendPacket(isReconnect ? PacketType.PacketGameStartingReconnect : PacketType.PacketGameStarting);
                }
            }
            catch
            {
                // Any send failure here, including one from the fallback packet, is treated as a
                // lost connection. The stored callback runs before the exception is rethrown to
                // the caller. The callback is null until StartControlChannel has run.
                onDisconnect?.Invoke();
                throw;
            }
        }

        public void SendMTU(int value)
        {
            // The payload is the 4 bytes of the Int32 as produced by BitConverter in machine byte
            // order; for example, 1472 becomes 4 bytes.
            SendPacket(new Packet(PacketType.PacketMTU, BitConverter.GetBytes(value)));
        }

        public void ResetTracking()
        {
            // This packet is sent with a 1-byte zeroed payload rather than an empty one.
            SendPacket(new Packet(PacketType.PacketResetTracking, new byte[1]));
        }
    }
}

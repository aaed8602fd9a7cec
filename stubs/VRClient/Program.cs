// Stand-in for the VR mode app (VRClient.exe), which the client starts for VR mode and serves on its VR channel.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORRARO.Shared.Config;

namespace VRClient
{
    /// <summary>
    /// Asks for the store data and the owned games as the VR mode app does at start, then sends each
    /// console line "MessageType gameId" (for example "RunGame 12") as one VRCMessage. Prints every
    /// line the client sends and exits when the client closes the connection.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            using (var client = new TcpClient("127.0.0.1", Endpoints.VRClientServerPort))
            {
                var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) {AutoFlush = true};
                // VRCMessage as JSON; the client reads the message type by its name.
                writer.WriteLine("{\"Type\":\"Initialized\"}");
                writer.WriteLine("{\"Type\":\"OwnedGames\"}");

                new Thread(() =>
                {
                    string command;
                    while ((command = Console.ReadLine()) != null)
                    {
                        var parts = command.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                        int gameId;
                        if (parts.Length == 2 && int.TryParse(parts[1], out gameId))
                            writer.WriteLine("{\"Type\":\"" + parts[0] + "\",\"Body\":\"" + gameId + "\"}");
                    }
                }) {IsBackground = true}.Start();

                var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                    Console.WriteLine(line);
            }
        }
    }
}

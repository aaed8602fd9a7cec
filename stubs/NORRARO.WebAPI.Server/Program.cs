// Stand-in for the web API server: starts ApiServer as a console program.
namespace NORRARO.WebAPI.Server
{
    #region Using Directives

    using System;
    using System.Threading;
    using NORRARO.Shared.Config;

    #endregion

    public static class Program
    {
        /// <summary>
        /// Arguments: [port] [data file]. The port defaults to the client's default API address.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : new Uri(Endpoints.DefaultApiServerAddress).Port;
            var dataFile = args.Length > 1 ? args[1] : ApiServer.DefaultDataFile;

            using (var server = new ApiServer(dataFile, port))
            {
                server.Start();
                Console.WriteLine("Web API stand-in listening on " + server.Address + " (data: " + dataFile + "). Ctrl+C stops it.");

                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }
        }
    }
}

// Stand-in for CefSharp's Cef and CefSettings: no browser engine is started.
using System.Collections.Generic;

namespace CefSharp
{
    public class CefSettings
    {
        public string UserAgent { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class Cef
    {
        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }
}

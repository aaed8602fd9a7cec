namespace NORRARO.WebAPI.Contracts.DTO
{
    #region Using Directives

    using System;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// A crash of the client, written as JSON into the crashes folder and sent by the crash reporter.
    /// </summary>
    public class CrashData
    {
        /// <summary>
        /// Start of the name of every crash file.
        /// </summary>
        public const string CrashPrefix = "crash_";

        public string ExceptionMessage { get; set; }

        public string StackTrace { get; set; }

        public string CPUName { get; set; }

        public string GPUData { get; set; }

        public string SystemMemory { get; set; }

        public string OS { get; set; }

        public string GameName { get; set; }

        public DateTime DateHappend { get; set; }

        public string Tag { get; set; }

        public static CrashData FromJson(string json)
        {
            return JsonConvert.DeserializeObject<CrashData>(json);
        }

        /// <summary>
        /// Gives every line break of the text, whatever its kind, as Environment.NewLine.
        /// </summary>
        public string ReplaceNewLines(string text)
        {
            return text == null ? null : Regex.Replace(text, "\r\n|\r|\n", Environment.NewLine);
        }
    }
}

/*
 * Loads the crash reports left as text files in the user's application data folder, shows them as
 * indented JSON, and on Send submits them as Exceptionless events before closing. The constructor
 * fills the shared crash list, which the Send handler then reads; closing any other way submits
 * nothing.
 */
namespace NORRARO.CrashReporter {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows;
    using Exceptionless;
    using Exceptionless.Models;
    using Newtonsoft.Json;
    using WebAPI.Contracts.DTO;

    /// <summary>
    ///   Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        private List<CrashData> crashes;

        public MainWindow()
        {
            InitializeComponent();

            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyvoVex\\crashes");

            crashes = new List<CrashData>();

            // The crashes folder is missing until a crash file is written, so it is created here.
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.EnumerateFiles(dir, "*.txt"))
            {
                ProcessCrashFile(file);
            }

            // The JSON serializer writes each newline inside a string as the two characters
            // backslash and r followed by backslash and n, so these are turned back into real line
            // breaks for readable display.
            TxtCrashes.Text = JsonConvert.SerializeObject(crashes, Formatting.Indented).Replace("\\r\\n", Environment.NewLine);
        }


        private void ProcessCrashFile(string file)
        {
            // The prefix is matched anywhere in the full path, folder names included, and only
            // matching files are parsed.
            if (file.Contains(CrashData.CrashPrefix))
            {
                var crash = CrashData.FromJson(File.ReadAllText(file));
                // Each file is deleted as soon as it is read, so a report appears in only one
                // window session, whether or not it is later sent.
                File.Delete(file);
                crashes.Add(crash);
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnSend_OnClick(object sender, RoutedEventArgs e)
        {
            var maxCount = 50;

            foreach (var crash in crashes)
            {
                // Post-decrement compares the old value, so crashes at positions 0 through 50 get
                // submitted and the rest are left out.
                if (maxCount-- < 0) //protection against flooding our server with crashobjects
                    break;
                var lineEnd = crash.StackTrace.IndexOf(Environment.NewLine, StringComparison.Ordinal);
                // For example, the message "Null" with a stack trace "at A()" followed by a
                // newline and "at B()" gives the title "Null at at A()"; a trace without a newline
                // is used whole.
                var title = crash.ExceptionMessage + " at " + (lineEnd < 0 ? crash.StackTrace : crash.StackTrace.Substring(0, lineEnd));
                var ev = new Event { Type = "Crash", Message = title, Data = new DataDictionary(new List<KeyValuePair<string, object>>()) { { "CPU", crash.CPUName },
                    { "GPU", crash.ReplaceNewLines(crash.GPUData) }, { "RAM", crash.SystemMemory }, { "OS", crash.OS },
                    { "StackTrace", crash.ReplaceNewLines(crash.StackTrace) }, {"GameName", crash.GameName }, },
                    Date = crash.DateHappend };

                var tagset = new TagSet();
                if (!string.IsNullOrWhiteSpace(crash.Tag))
                    tagset.Add(crash.Tag);
                // Matching is done on an upper-cased copy, so the vendor text is found in any
                // letter case.
                if (crash.GPUData.ToUpper().Contains("NVIDIA"))
                    tagset.Add("NVIDIA");
                if (crash.GPUData.ToUpper().Contains("AMD RAD"))
                    tagset.Add("RADEON");
                if (tagset.Count > 0)
                    ev.Tags = tagset;

                ExceptionlessClient.Default.SubmitEvent(ev);
            }

            // Events are only queued by SubmitEvent; processing the queue here sends them before
            // the window closes.
            ExceptionlessClient.Default.ProcessQueue();

            Close();
        }
    }
}

using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NORRARO.ClientCommunication;
using NORRAROClient.Helpers;
using Xunit;

namespace NORRARO.Tests
{
    [Collection("Interprocess communication")]
    public class AdminTasksTests
    {
        [Fact]
        public void RegisterProtocoleRequestRegistersTheProtocolAndReleasesTheClient()
        {
            const string path = @"C:\Program Files\CyvoVex\NORRAROClient.exe";
            // The client opens the event and writes the request before it starts the helper.
            var executionLock = new EventWaitHandle(false, EventResetMode.ManualReset, "vreadminoperationlock");
            var client = (InterprocessCommunicationHelper)Activator.CreateInstance(typeof(InterprocessCommunicationHelper), true);
            var message = default(NorraroMessage);
            message.Type = MessageType.RegisterProtocole;
            message.Body = path;
            client.WriteManualStream(message);
            try
            {
                Assembly.Load("Cyvovex.AdminTasks").EntryPoint.Invoke(null, null);

                Assert.True(executionLock.WaitOne(0));
                using (var command = Registry.ClassesRoot.OpenSubKey(@"cyvovex\shell\open\command"))
                {
                    Assert.Equal("\"" + path + "\" \"%1\"", command.GetValue(string.Empty));
                }
                using (var root = Registry.ClassesRoot.OpenSubKey("cyvovex"))
                {
                    Assert.Equal(string.Empty, root.GetValue("URL Protocol"));
                }
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree("cyvovex", false);
                executionLock.Dispose();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ProtocolKeyWithoutItsOpenCommandIsRegisteredAgain(bool withCommandKey)
        {
            const string path = @"C:\Program Files\CyvoVex\NORRAROClient.exe";
            // A partial registration: the protocol key without the command key, or with it but empty.
            Registry.ClassesRoot.CreateSubKey(withCommandKey ? @"cyvovex\shell\open\command" : "cyvovex").Close();
            try
            {
                // The tests run as an administrator, so the client registers in its own process.
                AdminOperationsHelper.Instance.CheckProtocole(path);

                using (var command = Registry.ClassesRoot.OpenSubKey(@"cyvovex\shell\open\command"))
                {
                    Assert.Equal("\"" + path + "\" \"%1\"", command.GetValue(string.Empty));
                }
            }
            finally
            {
                Registry.ClassesRoot.DeleteSubKeyTree("cyvovex", false);
            }
        }

        [Fact]
        public void EachAdminOperationWaitsForTheHelper()
        {
            // Named events do not cross processes under Mono, so the started helper exits without
            // setting this event, and the wait ends when it has exited. The test leaves the event
            // set as a finished helper does.
            using (var executionLock = new EventWaitHandle(true, EventResetMode.ManualReset, "vreadminoperationlock"))
            {
                foreach (var operation in new[] { AdminOperations.RegisterProtocole, AdminOperations.SetPermissions })
                {
                    var done = Task.Factory.StartNew(() => AdminOperationsHelper.Instance.ExecuteOperation(operation, "client.exe"), TaskCreationOptions.LongRunning);
                    Assert.True(done.Wait(10000));
                    Assert.False(executionLock.WaitOne(0));
                    executionLock.Set();
                }
            }
            // The helper reads in its own process; here the same instance wrote last, so it is rewound.
            InterprocessCommunicationHelper.Instance.ReadManualStream();
        }
    }
}

using System.Threading;
using NORRARO.ClientCommunication;

namespace Cyvovex.AdminTasks
{
    /// <summary>
    /// Runs the operation the client wrote into the manual memory mapped file with administrator rights
    /// </summary>
    internal static class Program
    {
        private const string mutexName = "vreadminoperationlock";

        private static void Main()
        {
            NorraroMessage message = InterprocessCommunicationHelper.Instance.ReadManualStream();

            try
            {
                if (message.Type == MessageType.RegisterProtocole)
                {
                    new ProtocleRegistrationHelper().RegisterProtocole(message.Body);
                }
                else if (message.Type == MessageType.SetPermissions)
                {
                    Utilities.SetPermissions();
                }
            }
            finally
            {
                // The client waits on this event with no timeout, so it is set even when the operation fails
                using (var executionLock = new EventWaitHandle(false, EventResetMode.ManualReset, mutexName))
                {
                    executionLock.Set();
                }
            }
        }
    }
}

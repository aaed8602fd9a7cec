/*
 * Tests InterprocessCommunicationHelper by pairing its singleton Instance, which receives, with a
 * second instance made through the non-public constructor that plays the other process. Each test
 * attaches a handler and starts the receiver. A finally block then stops the receiver and detaches
 * the handler, so the shared Instance is left idle for the next test. The collection keeps these
 * tests from running in parallel with VRChannelTests, whose events would also reach this receiver.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using NORRARO.ClientCommunication;
using Xunit;

namespace NORRARO.Tests
{
    [Collection("Interprocess communication")]
    public class InterprocessCommunicationTests
    {
        [Fact]
        public void SentMessageReachesTheReceiverAndManualStreamHandsOver()
        {
            var helper = InterprocessCommunicationHelper.Instance;
            // A second instance opens the same named areas, as the other process does.
            var sender = (InterprocessCommunicationHelper)Activator.CreateInstance(typeof(InterprocessCommunicationHelper), true);
            var received = new ManualResetEventSlim();
            var got = default(NorraroMessage);
            // The message is stored before the event is set, so the assertions read it only after
            // delivery.
            OnMessageReceived handler = (s, e) => { got = e.Message; received.Set(); };
            helper.MessageReceived += handler;
            helper.StartReceiver();
            try
            {
                sender.SendMessage(new NorraroMessage(42, MessageType.StartGame) { Body = "cyvovex://rungame/42" });
                Assert.True(received.Wait(5000));
                Assert.Equal(MessageType.StartGame, got.Type);
                Assert.Equal(42, got.Parameter);
                Assert.Equal("cyvovex://rungame/42", got.Body);
            }
            finally
            {
                // The receiver is stopped first because the manual stream is read synchronously,
                // with no receiver involved.
                helper.StopReceiver();
                helper.MessageReceived -= handler;
            }

            sender.WriteManualStream(new NorraroMessage(MessageType.SetPermissions) { Body = "manual" });
            // Reads what the sender wrote through WriteManualStream, with no event raised.
            var manual = helper.ReadManualStream();
            Assert.Equal(MessageType.SetPermissions, manual.Type);
            Assert.Equal("manual", manual.Body);
        }

        [Fact]
        public void AnotherReceiverStoppingDoesNotDeliverTheLastMessageAgain()
        {
            var helper = InterprocessCommunicationHelper.Instance;
            var other = (InterprocessCommunicationHelper)Activator.CreateInstance(typeof(InterprocessCommunicationHelper), true);
            // A semaphore counts every delivery, so a repeated message would show up as a second
            // release.
            var received = new SemaphoreSlim(0);
            OnMessageReceived handler = (s, e) => received.Release();
            helper.MessageReceived += handler;
            helper.StartReceiver();
            try
            {
                other.SendMessage(new NorraroMessage(MessageType.ShowUp));
                Assert.True(received.Wait(5000));
                // The other process starts and stops its own receiver, as a copy that closes does.
                other.StartReceiver();
                other.StopReceiver();
                // A repeat of ShowUp would release the semaphore within this second.
                Assert.False(received.Wait(1000));
            }
            finally
            {
                helper.StopReceiver();
                helper.MessageReceived -= handler;
            }
        }

        [Fact]
        public void MessageSentWhileTheLastOneIsHandledIsDelivered()
        {
            var helper = InterprocessCommunicationHelper.Instance;
            var sender = (InterprocessCommunicationHelper)Activator.CreateInstance(typeof(InterprocessCommunicationHelper), true);
            var received = new BlockingCollection<int>();
            var handled = new ManualResetEventSlim();
            // The handler blocks for up to 5 seconds, holding the receiver busy until handled is
            // set.
            OnMessageReceived handler = (s, e) => { received.Add(e.Message.Parameter); handled.Wait(5000); };
            helper.MessageReceived += handler;
            helper.StartReceiver();
            try
            {
                int parameter;
                sender.SendMessage(new NorraroMessage(1, MessageType.StartGame));
                Assert.True(received.TryTake(out parameter, 5000));
                Assert.Equal(1, parameter);
                // The second message is written while the handler of the first still runs.
                sender.SendMessage(new NorraroMessage(2, MessageType.StartGame));
                // Releasing only after the second send proves the message was not lost while the
                // handler ran.
                handled.Set();
                Assert.True(received.TryTake(out parameter, 5000));
                Assert.Equal(2, parameter);
            }
            finally
            {
                helper.StopReceiver();
                helper.MessageReceived -= handler;
            }
        }
    }
}

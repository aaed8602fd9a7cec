using System;
using System.ComponentModel;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace NORRARO.ClientCommunication
{
    /// <summary>
    /// Helper class for the interprocess communication via the memory mapped file
    /// </summary>
    public class InterprocessCommunicationHelper
    {
        /// <summary>
        /// Reference to the current MemoryMappedFile
        /// </summary>
        private MemoryMappedFile communicationMmf;
        /// <summary>
        /// Reference to the current EventWaitHandle
        /// </summary>
        private EventWaitHandle messageWait;
        /// <summary>
        /// Wakes this process's receiver thread when it stops, without waking other processes
        /// </summary>
        private readonly ManualResetEvent stopWait = new ManualResetEvent(false);
        /// <summary>
        /// Reference to the current MemoryMappedViewStream
        /// </summary>
        private MemoryMappedViewStream mmStream;
        /// <summary>
        /// Reference of the current MemoryMappedFile used for manual communication
        /// </summary>
        private MemoryMappedFile manualCommunicationMmf;
        /// <summary>
        /// Reference to the current MemoryMappedViewStream used for manual communication
        /// </summary>
        private MemoryMappedViewStream manualStream;
        /// <summary>
        /// Reference to the current BackgroundWorker-Thread that waits for messages from other processes
        /// </summary>
        private BackgroundWorker receiver;
        /// <summary>
        /// The maximum number of messages to be stored in the MemoryMappedFile
        /// </summary>
        private const int mmfCapacity = 16;
        /// <summary>
        /// Indicates whether the receiver thread is running
        /// </summary>
        private bool isReceiverRunning = false;
        /// <summary>
        /// A List with the local messages
        /// </summary>
        private readonly List<NorraroMessage> localMessages;

        private static InterprocessCommunicationHelper instance;

        /// <summary>
        /// Returns the singleton instance of this class
        /// </summary>
        public static InterprocessCommunicationHelper Instance
        {
            // The first access opens the shared areas, and every later call reuses this one
            // instance.
            get { return instance ?? (instance = new InterprocessCommunicationHelper()); }
        }

        /// <summary>
        /// Provides the current local messages
        /// </summary>
        public List<NorraroMessage> LocalMessages { get { return localMessages; } }

        /// <summary>
        /// This event is fired when there is a new NorraroMessage
        /// </summary>
        public event OnMessageReceived MessageReceived;
        
        /// <summary>
        /// Constructor
        /// 
        /// Initiates the MemoryMappedFiles and the locake message cache
        /// </summary>
        private InterprocessCommunicationHelper()
        {
            // Both processes open the same names, so whichever starts first creates the areas and
            // the rest attach. The size is mmfCapacity * NorraroMessage.Size; for example, a Size
            // of 100 gives 1600 bytes.
            communicationMmf = MemoryMappedFile.CreateOrOpen("vremmfmessages", mmfCapacity * NorraroMessage.Size);
            // Manual reset keeps the named signal set until Reset is called, so every waiting
            // listener wakes, not just one.
            messageWait = new EventWaitHandle(false, EventResetMode.ManualReset, "norraroMessaging");
            manualCommunicationMmf = MemoryMappedFile.CreateOrOpen("vremanualmessages", 1);
            mmStream = communicationMmf.CreateViewStream();
            manualStream = manualCommunicationMmf.CreateViewStream();
            localMessages = new List<NorraroMessage>();
        }

        /// <summary>
        /// Starts the BackgroubdWorker-Thread that waits for messages from other processes
        /// </summary>
        public void StartReceiver()
        {
            // The guard keeps a second worker from reading the same stream.
            if (!isReceiverRunning)
            {
                receiver = new BackgroundWorker();
                receiver.DoWork += ReceiverOnDoWork;
                receiver.WorkerSupportsCancellation = true;
                // The flag is set before the worker starts, so its loop sees it set.
                isReceiverRunning = true;
                stopWait.Reset();
                receiver.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Stops the BackgroundWorker-Thread, that waits for messages from other processes
        /// </summary>
        public void StopReceiver()
        {
            if (isReceiverRunning)
            {
                receiver.CancelAsync();
                isReceiverRunning = false;
                // The flag is cleared before Set, so the worker blocked in WaitAny wakes, sees it
                // false and ends. The shared event is left alone, so no other receiver wakes.
                stopWait.Set();
            }
        }

        /// <summary>
        /// The method, that is called by the BackgroundWorker-Thread
        /// </summary>
        private void ReceiverOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            /* Buffer */
            var buffer = new byte[NorraroMessage.Size];

            /* Receiver Thread  */
            while (isReceiverRunning)
            {
                /* Don't reacte, if the memory mapped file is empty */
                WaitHandle.WaitAny(new WaitHandle[] { messageWait, stopWait });
                // The flag tells a StopReceiver wake-up apart from a real message, so stopping
                // neither reads the stream nor raises the event.
                if (!isReceiverRunning) return;
                // The signal stays set until it is reset here, before the read, so a message sent
                // while this one is read or handled sets it again and is delivered next.
                messageWait.Reset();
                
                /* Read from MemoryMappedFile-Stream */
                mmStream.Read(buffer, 0, NorraroMessage.Size);
                NorraroMessage message = FromBytes(buffer);
                if (MessageReceived != null)
                {
                    // Handlers run on the worker thread, so they must marshal any UI work
                    // themselves.
                    MessageReceived.Invoke(this, new MessageEventArgs(message));
                }
                // SendMessage always writes at offset 0, so the stream is rewound before the next
                // read.
                mmStream.Position = 0;
            }
        }

        /// <summary>
        /// Writes a message into the MemoryMappedFile-Stream
        /// </summary>
        public void SendMessage(NorraroMessage message)
        {
            byte[] buffer = GetBytes(message);
            // Each send overwrites the previous message at offset 0, so a message that has not
            // been read yet is replaced.
            mmStream.Position = 0;
            mmStream.Write(buffer, 0, buffer.Count());
            // The signal is raised only after the whole message has been written, so the listener
            // never wakes to half a message.
            messageWait.Set();
        }
        
        /// <summary>
        /// Gets a byte representation of any norraroMessage object.
        /// </summary>
        /// <param name="message">The norraroMessage object to be changed into a byte array</param>
        /// <returns>The byte array for the string</returns>
        public byte[] GetBytes(NorraroMessage message)
        {
            // This is the unmanaged layout size, and readers expect it to equal
            // NorraroMessage.Size.
            int size = Marshal.SizeOf(message);
            var arr = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(message, ptr, true);
            Marshal.Copy(ptr, arr, 0, size);
            Marshal.FreeHGlobal(ptr);
            return arr;
        }
        
        /// <summary>
        /// Converts an norraroMessage object from a byte-array representation
        /// </summary>
        /// <param name="arr">The byte-array representation of the norraroMessage object</param>
        /// <returns>The norraroMessage object</returns>
        public NorraroMessage FromBytes(byte[] arr)
        {
            NorraroMessage message = new NorraroMessage();
            int size = Marshal.SizeOf(message);
            IntPtr ptr = Marshal.AllocHGlobal(size);
            // arr must hold at least size bytes or the copy throws.
            Marshal.Copy(arr, 0, ptr, size);
            message = (NorraroMessage)Marshal.PtrToStructure(ptr, message.GetType());
            Marshal.FreeHGlobal(ptr);
            return message;
        }

        /// <summary>
        /// REads a message from the manual memory mapped file stream
        /// </summary>
        /// <returns>The encapsulated NorraroMessage</returns>
        public NorraroMessage ReadManualStream()
        {
            var buffer = new byte[NorraroMessage.Size];
            manualStream.Read(buffer, 0, NorraroMessage.Size);

            var message = FromBytes(buffer);

            // Reading does not clear the area, so every read returns the last written message
            // until it is overwritten.
            manualStream.Position = 0;

            return message;
        }

        /// <summary>
        /// Writes a message into the manual memory mapped file stream
        /// </summary>
        /// <param name="msg">The norraro message to be written</param>
        public void WriteManualStream(NorraroMessage msg)
        {
            var buffer = GetBytes(msg);
            manualStream.Position = 0;
            manualStream.Write(buffer, 0, buffer.Count());
        }

        /// <summary>
        /// Invokes the event MessageReceived with the given message
        /// </summary>
        /// <param name="message">The NorraroMessage that shhould be handed over with the event</param>
        public void InvokeMessageReceived(NorraroMessage message)
        {
            // The event is raised on the caller's thread without touching shared memory.
            if (MessageReceived != null)
            {
                MessageReceived.Invoke(this, new MessageEventArgs(message));
            }
        }
    }
}

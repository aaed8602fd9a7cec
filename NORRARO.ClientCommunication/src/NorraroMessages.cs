/*
 * Defines a sequential-layout message carrying a type code, an integer parameter and a fixed
 * 300-character text body, plus event arguments and a delegate for handing received messages to
 * listeners.
 */
using System;
using System.Runtime.InteropServices;

namespace NORRARO.ClientCommunication
{
    [StructLayout(LayoutKind.Sequential)]
    public struct NorraroMessage
    {
        /// <summary>
        /// Computed once from the marshalled layout, so it changes with field order or the Body
        /// length limit.
        /// </summary>
        public static int Size = Marshal.SizeOf(typeof(NorraroMessage));        
        public MessageType Type;
        public int Parameter;        
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=300)]
        public string Body;        
        /// <summary>
        /// Chaining to this() zero-fills every field first, leaving Body null.
        /// </summary>
        public NorraroMessage(int parameter, MessageType type) : this()
        {            
            this.Parameter = parameter;
            this.Type = type;
        }

        public NorraroMessage(MessageType type) : this()
        {            
            this.Type = type;
        }
    }    

    public class MessageEventArgs : EventArgs
    {
        private NorraroMessage message;
        
        public NorraroMessage Message
        {
            get { return message; }
        }

        public MessageEventArgs (NorraroMessage message)
        {
            this.message = message;
        }
    }    

    public enum MessageType
    {
        /// <summary>
        /// Codes follow declaration order, so inserting a member anywhere but the end shifts every
        /// later code.
        /// </summary>
        Empty,      // 0
        ShowUp,     // 1
        StartGame,  // 2
        RegisterProtocole, // 3
        UploadGame,  // 4
        SetPermissions, // 5
        RefreshLibrary, // 6
        RefreshPremiumServices, // 7
        RunSteamvr, // 8
        RunGameFailed // 9
    }

    public delegate void OnMessageReceived(object sender, MessageEventArgs e);
}

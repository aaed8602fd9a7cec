/*
 * Wraps one received VRCMessage so a channel can hand it to MessageReceived handlers through the
 * standard event pattern.
 */
using System;
using NORRAROClient.Utilities;
using NORRAROClient.ViewModels;

namespace NORRAROClient.VRModeCommunication
{
    public class VRCMessageEventArgs : EventArgs
    {
        public VRCMessage Message { get; private set; }

        public VRCMessageEventArgs(VRCMessage message)
        {
            Message = message;
        }
    }
}

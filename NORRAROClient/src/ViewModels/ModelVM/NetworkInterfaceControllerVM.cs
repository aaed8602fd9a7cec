/*
 * Backs one entry in the network adapter list, either a real adapter or the Automatic entry. The
 * constructor used decides whether Interface is set, and the Automatic entry leaves it null. The
 * type is either Automatic or taken from the adapter's type and description, and it drives the
 * name, description, icon key and listen address shown to the UI. Click makes this entry
 * VridgeVM.SelectedNIC. Broadcast sends the hello message by UDP to broadcast addresses that are
 * worked out on the first call. For one adapter they come from its own addresses and masks. For
 * Automatic they come from every adapter that is up, plus 255.255.255.255.
 */
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System;
using NORRAROClient.Helpers;
using System.Windows;
using NORRARO.Shared.Config;

namespace NORRAROClient.ViewModels.ModelVM
{
    /// <summary>
    /// One selectable network adapter, or the "Automatic" entry that covers every adapter that is
    /// up.
    /// </summary>
    public class NetworkInterfaceControllerVM
    {
        /// <summary>
        /// Null until the first Broadcast, which fills it through FindBroadcastAddresses and reuses
        /// it after that.
        /// </summary>
        List<IPAddress> broadcastAddresses;

        public VridgeVM VridgeVM { get; set; }
        public NetworkInterface Interface { get; set; }
        public NICType Type { get; private set; }

        public RelayCommand Click { get; private set; }

        /// <summary>
        /// Unlike Name, this checks for a null Interface, so the Automatic entry prints "Undefined
        /// interface" here rather than "Automatic".
        /// </summary>
        public override string ToString()
        {
            if (Interface == null || Interface.Name == null)
                return "Undefined interface";

            return Interface.Name;
        }

        public string Name
        {
            get
            {
                // The Automatic entry has no Interface, so members that use it must check Type
                // first.
                if (Type == NICType.Automatic)
                    return "Automatic";

                return Interface.Name;
            }
        }

        public string Description
        {
            get
            {
                if (Type == NICType.Automatic)
                    return "Search all online interfaces.";

                return Interface.Description;
            }
        }

        /// <summary>
        /// Ethernet, Wireless and any other value share the "Wifi" icon key; only USB and Automatic
        /// get their own.
        /// </summary>
        public string ConnectionIcon
        {
            get
            {
                switch (Type)
                {
                    case NICType.Ethernet:
                        return "Wifi";
                    case NICType.Wireless:
                        return "Wifi";
                    case NICType.USB:
                        return "Usb";
                    case NICType.Automatic:
                        return "Auto";
                    default:
                        return "Wifi";
                }
            }
        }

        public string ListenAdress
        {
            get
            {
                if (Type == NICType.Automatic)
                    return "all online interfaces";

                // Null when the adapter has no IPv4 address, because ListenIP is then null.
                return ListenIP?.ToString();
            }
        }

        /// <summary>
        /// Reads Interface, so for the Automatic entry only callers that check Type first, such as
        /// ListenAdress, avoid a null dereference.
        /// </summary>
        public IPAddress ListenIP
        {
            get
            {
                // The first IPv4 address the adapter reports, or null when it has none.
                return GetLocalIPAddress().FirstOrDefault();
            }
        }


        #region Constructor

        public NetworkInterfaceControllerVM(VridgeVM vridgeVM, NetworkInterface networkInterface)
        {
            VridgeVM = vridgeVM;
            Interface = networkInterface;

            // The order matters. Wi-Fi is decided by adapter type. A description holding both
            // "NDIS" and "SHARING", or holding "USB", means USB, because && binds tighter than ||.
            // Everything else counts as Ethernet. Example: "Remote NDIS Internet Sharing Device"
            // becomes USB.
            if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            {
                Type = NICType.Wireless;
            }
            else if (networkInterface.Description.ToUpper().Contains("NDIS") && networkInterface.Description.ToUpper().Contains("SHARING") || networkInterface.Description.ToUpper().Contains("USB"))
            {
                Type = NICType.USB;
            }
            else
            {
                Type = NICType.Ethernet;
            }

            // Both constructors call this, so Click exists for either kind of entry.
            BindCommands();
        }

        /// <summary>
        /// The Automatic entry; Interface stays null.
        /// </summary>
        public NetworkInterfaceControllerVM(VridgeVM vridgeVM)
        {
            Type = NICType.Automatic;

            VridgeVM = vridgeVM;

            BindCommands();
        }

        private void BindCommands()
        {
            // The lambda captures this instance, so each list entry selects itself.
            Click = new RelayCommand(() => {
                // Selection goes through the main window dispatcher because the command may be
                // fired off the UI thread.
                VridgeVM.MainWindowContext.MainWindow.Dispatcher.Invoke(() => 
                {
                    VridgeVM.SelectedNIC = this;
                });
            });
        }

        #endregion

        public void Broadcast()
        {
            // Addresses are worked out once per instance; later adapter changes are not picked up.
            if (broadcastAddresses == null) FindBroadcastAddresses();

            UdpClient broadcastClient = new UdpClient { EnableBroadcast = true };
            // ASCII encoding, so any non-ASCII character in the message becomes '?'.
            byte[] broadcastData = System.Text.Encoding.ASCII.GetBytes(Settings.CyvovexClientBroadcasstHelloMessage);

            foreach (IPAddress addr in broadcastAddresses)
            {
                // Every address gets the same port from Endpoints.
                IPEndPoint broadcastEndPoint = new IPEndPoint(addr, Endpoints.CyvovexClientBroadcastPort);
                // Sends one datagram per address on the same port.
                broadcastClient.Send(broadcastData, broadcastData.Length, broadcastEndPoint);
            }
            broadcastClient.Close();
        }

        private void FindBroadcastAddresses()
        {
            broadcastAddresses = new List<IPAddress>();

            if (this.Type == NICType.Automatic)
            {
                // The list built above is replaced wholesale by the adapter-wide result.
                broadcastAddresses = GetAllBroadcastAddress();
                // The limited broadcast address is added once, so the Automatic entry still sends
                // something when no adapter yields an address.
                if (!broadcastAddresses.Contains(IPAddress.Broadcast))
                    broadcastAddresses.Add(IPAddress.Broadcast);
            }
            else
            {
                foreach (var ipAddressInfo in Interface.GetIPProperties().UnicastAddresses)
                {
                    try
                    {
                        var ipAdressBytes = ipAddressInfo.Address.GetAddressBytes();
                        // IPv4Mask is not valid for IPv6 addresses, so they fail here or at the
                        // length check and are skipped.
                        var subnetMaskBytes = ipAddressInfo.IPv4Mask.GetAddressBytes();

                        // A mismatch is skipped silently here, while GetAllBroadcastAddress throws
                        // and catches it; both end with the address left out.
                        if (ipAdressBytes.Length != subnetMaskBytes.Length)
                            continue;

                        var broadcastAddress = new byte[ipAdressBytes.Length];
                        for (var i = 0; i < broadcastAddress.Length; i++)
                        {
                            broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
                        }
                        broadcastAddresses.Add(new IPAddress(broadcastAddress));
                    }
                    catch (Exception e)
                    {
                        // The failure is only logged, and the loop goes on with the adapter's next
                        // address.
                        Logger.Debug(Interface.Name + " - Can't calculate broadcast address: " + e);
                    }
                }
            }

            // The logged list may be empty, for example for an adapter with no IPv4 address, and
            // then Broadcast sends nothing.
            Logger.Debug("Broadcast addresses:");
            broadcastAddresses.ForEach((a) => Logger.Debug(a.ToString()));
        }

        private static List<IPAddress> GetAllBroadcastAddress()
        {
            var result = new List<IPAddress>();

            foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only adapters that are up are searched; duplicate broadcast addresses are kept
                // once.
                if (ni.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // BroadcastAddress = IPAddress | ~SubnetMask
                        IPAddress broadcast = null;
                        try
                        {
                            var ipAdressBytes = ip.Address.GetAddressBytes();
                            var subnetMaskBytes = ip.IPv4Mask.GetAddressBytes();

                            // Throwing sends control to the catch, which nulls broadcast so the
                            // finally block adds nothing.
                            if (ipAdressBytes.Length != subnetMaskBytes.Length)
                                throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

                            var broadcastAddress = new byte[ipAdressBytes.Length];
                            for (var i = 0; i < broadcastAddress.Length; i++)
                            {
                                broadcastAddress[i] = (byte)(ipAdressBytes[i] | (subnetMaskBytes[i] ^ 255));
                            }
                            broadcast = new IPAddress(broadcastAddress);
                        }
                        catch (Exception)
                        {
                            broadcast = null;
                        }
                        finally
                        {
                            // Runs after a failure too, so the null check is needed here.
                            if (!result.Contains(broadcast) && broadcast != null)
                                result.Add(broadcast);
                        }
                    }
                }
            }

            return result;
        }

        IList<IPAddress> GetLocalIPAddress()
        {
            // IPv4 only; the order is whatever the adapter reports.
            return Interface.GetIPProperties().UnicastAddresses.Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.Address).ToList();
        }

        /// <summary>
        /// Gathers IPv4 addresses from every adapter whatever its status, unlike
        /// GetAllBroadcastAddress, which looks only at adapters that are up.
        /// </summary>
        IList<IPAddress> GetAllIPAddresses()
        {
            List<IPAddress> addresses = new List<IPAddress>();
            foreach (var intf in NetworkInterface.GetAllNetworkInterfaces())
            {
                addresses.AddRange(intf.GetIPProperties().UnicastAddresses.Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork).Select(ip => ip.Address));
            }

            return addresses;
        }

        /// <summary>
        /// Automatic marks the entry built without an adapter; the other three come from the
        /// classification in the adapter constructor.
        /// </summary>
        public enum NICType
        {
            Ethernet,
            Wireless,
            USB,
            Automatic
        }
    }
}

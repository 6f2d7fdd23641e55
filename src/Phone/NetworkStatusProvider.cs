/*
 * Reports network state through three properties. IsConnected and IsConnectedToZune special-case
 * the emulator, and IsConnectedToZune also treats an attached debugger as not connected.
 */
using System;
using System.Diagnostics;
using Microsoft.Devices;
using System.Net.NetworkInformation;
using Microsoft.Phone.Net.NetworkInformation;

namespace Doubaner.Phone
{
    public class NetworkStatusProvider
    {
        public bool IsConnected
        {
            get
            {
                // The emulator always reports a connection, whatever the host network is doing.
                if (Microsoft.Devices.Environment.DeviceType == DeviceType.Emulator)
                {
                    return true;
                }

                return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
            }
        }

        public bool IsConnectedToWifi
        {
            get
            {
                // An Ethernet interface type counts as Wi-Fi here as well as Wireless80211.
                return (Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    || (Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
            }
        }

        public bool IsConnectedToZune
        {
            get
            {
                // The emulator and an attached debugger both short-circuit to false before the
                // interface type is read.
                if (Microsoft.Devices.Environment.DeviceType == DeviceType.Emulator)
                {
                    return false;
                }

                if (Debugger.IsAttached)
                {
                    return false;
                }

                // Outside those two cases, only an Ethernet interface type returns true.
                return Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet;
            }
        }
    }
}

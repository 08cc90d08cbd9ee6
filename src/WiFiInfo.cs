/*
 * Data holders: WiFi describes a wireless network by ESSID, Quality, Address, Password and State;
 * List_Network keeps one network row's ID, ssid, bssid and flags strings.
 */
namespace Pelbenor.Components.Core
{
    public class WiFi
    {
        public string ESSID { get; set; }

        public int Quality { get; set; }

        public string? Address { get; set; }

        public string? Password { get; set; }

        public string? State { get; set; }
    }

    public class List_Network
    {
        public string ID { get; set; } = null!;
        public string ssid { get; set; } = null!;
        public string bssid { get; set; } = null!;
        public string flags { get; set; } = null!;
    }

}

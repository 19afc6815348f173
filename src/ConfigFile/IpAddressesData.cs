/*
 * Plain data types for a list of IP address entries, each with an id, name, address, web port and
 * a Type of Main, Redundant or Sub.
 */
using System.Collections.Generic;

namespace RenvoLin.ConfigFile
{
    public class IpAddressData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public IpAddressesType Type { get; set; }

        public string IpAddress { get; set; }

        /// <summary>
        /// Any int is kept here, including zero or negative values.
        /// </summary>
        public int Webport { get; set; }
    }

    public enum IpAddressesType
    {
        Main,
        Redundant,
        Sub,
    }

    public class IpAddressesJson
    {
        public List<IpAddressData> IpAddresses { get; set; }
    }
}

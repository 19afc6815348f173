// Stand-in for the switch library (extremeVLAN), which talks SSH to a network switch. It simulates
// one switch from a JSON file of its own format, read by ReadFile and written back by SaveConfig:
// {"Vlans":[{"Number":1,"Id":10,"Name":"Office","Color":"#00ff00"}],
//  "Ports":[{"Number":1,"Vlan":"Office","Enabled":true}]}
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.SimplSharp;
using Newtonsoft.Json;

namespace extremeVLAN
{
    public class GenericEventArgs : EventArgs
    {
        public GenericEventArgs(string sValue)
        {
            SValue = sValue;
        }

        public string SValue { get; }
    }

    public class extremeSSH
    {
        private string filePath;
        private SwitchFile switchFile;

        public event EventHandler<GenericEventArgs> ToSimpl;

        public Action<ushort, ushort, SimplSharpString, SimplSharpString> vlanColorsParse { get; set; }

        public Action<ushort, SimplSharpString> portVlansParse { get; set; }

        public Action<ushort, ushort, SimplSharpString> getPortInfo { get; set; }

        public Action<ushort, ushort> ConnectionState { get; set; }

        /// <summary>While 1, each command carried out is raised through ToSimpl.</summary>
        public ushort debugEnable { get; set; }

        public void ReadFile(string path)
        {
            filePath = path;
            switchFile = JsonConvert.DeserializeObject<SwitchFile>(File.ReadAllText(path));
        }

        /// <summary>Reports the connection, each VLAN, and each port's state (0 for enabled) and VLAN.</summary>
        public void Connect()
        {
            Debug("connect");
            ConnectionState(1, 1);
            foreach (var vlan in switchFile.Vlans)
                vlanColorsParse(vlan.Number, vlan.Id, vlan.Name, vlan.Color);

            foreach (var port in switchFile.Ports)
            {
                getPortInfo(port.Number, (ushort)(port.Enabled ? 0 : 1), port.Vlan);
                if (port.Vlan != null)
                    portVlansParse(port.Number, port.Vlan);
            }
        }

        public void Disconnect()
        {
            Debug("disconnect");
            ConnectionState(0, 0);
        }

        /// <summary>Moves the port into the VLAN with that id; -1 takes it out of its VLAN.</summary>
        public void AssignPorts(int port, int vlanid)
        {
            Debug($"assign port {port} vlan {vlanid}");
            var entry = switchFile.Ports.First(p => p.Number == port);
            entry.Vlan = vlanid == -1 ? null : switchFile.Vlans.First(v => v.Id == vlanid).Name;
            if (entry.Vlan != null)
                portVlansParse(entry.Number, entry.Vlan);
        }

        public void SaveConfig()
        {
            Debug("save");
            File.WriteAllText(filePath, JsonConvert.SerializeObject(switchFile, Formatting.Indented));
        }

        private void Debug(string command)
        {
            if (debugEnable == 1)
                ToSimpl?.Invoke(this, new GenericEventArgs(command));
        }

        private class SwitchFile
        {
            public List<Vlan> Vlans { get; set; }

            public List<Port> Ports { get; set; }
        }

        private class Vlan
        {
            public ushort Number { get; set; }

            public ushort Id { get; set; }

            public string Name { get; set; }

            public string Color { get; set; }
        }

        private class Port
        {
            public ushort Number { get; set; }

            public string Vlan { get; set; }

            public bool Enabled { get; set; }
        }
    }
}

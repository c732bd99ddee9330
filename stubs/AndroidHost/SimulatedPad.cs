// Stand-in of the devices near the phone: two massage pads and one other device. A pad is not
// rebuilt; it answers as the app expects: "b{mode}{level}00" starts it (it notifies "OK", then ">"
// every second while working), "s0000" stops it; it prints each command that it gets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Bluetooth;

namespace AndroidHost
{
    public class SimulatedPad
    {
        public static readonly List<SimulatedPad> All = new List<SimulatedPad> {
            new SimulatedPad(1, "Pad1@TouchRob", "C0:00:00:00:00:01", 80),
            new SimulatedPad(2, "Pad2@TouchRob", "C0:00:00:00:00:02", 65),
            new SimulatedPad(0, "Headset-7", "C0:00:00:00:00:07", 0),
        };

        public readonly int number;
        internal readonly int battery;
        internal readonly BluetoothDevice device;
        BluetoothGatt link;
        bool onSkin = true;
        Timer beats;

        public bool Working { get; private set; }
        /// <summary>Out of range: not seen by scans, connections and a live link's answers wait.</summary>
        internal bool Away { get; private set; }

        SimulatedPad(int number, string name, string address, int battery)
        {
            this.number = number;
            this.battery = battery;
            device = new BluetoothDevice(name, address, this);
        }

        internal static IEnumerable<BluetoothDevice> Nearby
        {
            get { return All.Where(p => !p.Away).Select(p => p.device).ToArray(); }
        }

        public static SimulatedPad Get(int number) { return All.First(p => p.number == number); }

        /// <summary>A connection is answered after a moment, unless the pad is out of range.</summary>
        internal void Connect(BluetoothGatt gatt)
        {
            if (Away || !BluetoothAdapter.DefaultAdapter.IsEnabled) return;
            gatt.Answer(() => {
                lock (this) {
                    link = gatt;
                    gatt.connected = true;
                }
                gatt.callback.OnConnectionStateChange(gatt, GattStatus.Success, ProfileState.Connected);
            }, 500);
        }

        internal void Closed(BluetoothGatt gatt)
        {
            lock (this) {
                if (link != gatt) return;
                link = null;
                stop();
            }
        }

        internal void Receive(string command)
        {
            Console.WriteLine("[pad " + number + "] got " + command);
            lock (this) {
                if (command.StartsWith("b")) {
                    Working = true;
                    notify(onSkin ? "OK" : "DRP");
                    if (beats == null) beats = new Timer(_ => { lock (this) if (Working && onSkin) notify(">"); }, null, 1000, 1000);
                } else if (command.StartsWith("s")) {
                    stop();
                }
            }
        }

        void stop()
        {
            Working = false;
            if (beats != null) beats.Dispose();
            beats = null;
        }

        void notify(string text)
        {
            if (link != null && link.connected && link.notifying && !Away) link.Notify(text);
        }

        /// <summary>What the user does to the pad: the launcher's "pad N ..." command.</summary>
        public void Do(string action)
        {
            lock (this) {
                switch (action) {
                case "on-skin": onSkin = true; notify("OK"); break;
                case "off-skin": onSkin = false; notify("DRP"); break;
                case "away": Away = true; break;
                case "near": Away = false; break;
                case "drop":
                    if (link == null || !link.connected) break;
                    link.Lose();
                    link = null;
                    stop();
                    break;
                default: throw new ArgumentException("pad: on-skin, off-skin, drop, away or near");
                }
            }
            Console.WriteLine("[pad " + number + "] " + action);
        }
    }
}

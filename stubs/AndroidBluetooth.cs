// Stand-in for Android.Bluetooth: an adapter that is on, with the paired devices the host is
// given. An RFCOMM socket to a paired device connects and writes what it receives to
// <data>/bluetooth/<ADDRESS>.bin (replaced at each connection); one to any other address fails.
using JalvaTro.StandIn;

namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        public static BluetoothAdapter? DefaultAdapter { get; } = new();
        public bool IsEnabled => true;

        public ICollection<BluetoothDevice>? BondedDevices =>
            Device.Paired.Select(p => new BluetoothDevice(p.Address)).ToList();

        public BluetoothDevice? GetRemoteDevice(string address) =>
            System.Text.RegularExpressions.Regex.IsMatch(address, "^([0-9A-F]{2}:){5}[0-9A-F]{2}$")
                ? new BluetoothDevice(address)
                : throw new Java.Lang.IllegalArgumentException(address + " is not a valid Bluetooth address");

        public bool CancelDiscovery() => true;
    }

    public sealed class BluetoothDevice : Java.Lang.Object
    {
        internal BluetoothDevice(string address) { Address = address; }
        public string? Address { get; }
        public string? Name => Device.Paired.FirstOrDefault(p => p.Address == Address).Name;

        public BluetoothSocket? CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(this);
        public BluetoothSocket? CreateInsecureRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new(this);

        /// <summary>Hidden from the public API; reached through Java reflection.</summary>
        internal BluetoothSocket CreateRfcommSocket(int channel) => new(this);
    }

    public sealed class BluetoothSocket : Java.Lang.Object
    {
        readonly BluetoothDevice _device;
        FileStream? _output;
        string? _path;

        internal BluetoothSocket(BluetoothDevice device) { _device = device; }
        public bool IsConnected => _output is not null;
        public Stream? OutputStream => _output;

        public void Connect()
        {
            if (_device.Name is null || Interlocked.Decrement(ref Device.RefuseConnects) >= 0)
                throw new Java.IO.IOException($"{_device.Address}: no paired device answers");
            _path = Device.DataPath("bluetooth", _device.Address + ".bin");
            _output = File.Create(_path);
        }

        public void Close()
        {
            if (_output is null) return;
            _output.Dispose();
            _output = null;
            Device.Show($"printer {_device.Name} ({_device.Address}): {new FileInfo(_path!).Length} bytes -> {_path}");
        }
    }
}

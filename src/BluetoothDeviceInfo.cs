namespace JalvaTro;

/// <summary>A paired Bluetooth device as the printer picker sees it.</summary>
internal sealed record BluetoothDeviceInfo(string Name, string Address);

/*
 * Lists paired Bluetooth devices and sends a byte payload to one of them over an RFCOMM serial
 * socket. Each public call clears LastError first. On failure it leaves a message there and
 * returns an empty list or false. Print connects through ConnectSocket, which tries three ways of
 * opening a socket in turn, each run through TryConnect with a timeout on a worker thread. Once
 * connected, the payload is written in chunks, and the socket is closed on every path.
 */
using Android.Bluetooth;
using Java.Util;

namespace JalvaTro;

/// <summary>
/// Sends ESC/POS data to a paired classic Bluetooth (SPP) thermal printer.
/// </summary>
internal sealed class BluetoothEscPosPrinter
{
    /// <summary>Standard RFCOMM SPP UUID used by Bluetooth thermal printers.</summary>
    static readonly UUID SppUuid = UUID.FromString("00001101-0000-1000-8000-00805F9B34FB");

    /// <summary>
    /// A readable reason for the latest failure; null after a call that succeeded.
    /// </summary>
    public string? LastError { get; private set; }

    public IList<BluetoothDeviceInfo> GetBondedPrinters()
    {
        LastError = null;
        var list = new List<BluetoothDeviceInfo>();

        var adapter = BluetoothAdapter.DefaultAdapter;
        if (adapter is null)
        {
            LastError = "Bluetooth is not available on this device.";
            return list;
        }

        if (!adapter.IsEnabled)
        {
            LastError = "Bluetooth is turned off. Turn it on and try again.";
            return list;
        }

        var bonded = adapter.BondedDevices;
        if (bonded is null || bonded.Count == 0)
        {
            LastError = "No paired Bluetooth devices. Pair your printer in Android Bluetooth settings first.";
            return list;
        }

        // Entries without an address are skipped, and a device without a name is listed under its
        // address.
        foreach (var device in bonded)
        {
            if (device?.Address is null)
                continue;

            var name = device.Name ?? device.Address;
            list.Add(new BluetoothDeviceInfo(name, device.Address));
        }

        return list;
    }

    /// <summary>
    /// Blocks the calling thread. Each of up to three connection attempts may wait 8 s, so a
    /// printer that never answers costs about 24 s before false comes back.
    /// </summary>
    public bool Print(string printerAddress, byte[] payload)
    {
        LastError = null;

        if (string.IsNullOrWhiteSpace(printerAddress))
        {
            LastError = "No printer selected.";
            return false;
        }

        if (payload is null || payload.Length == 0)
        {
            LastError = "Nothing to print.";
            return false;
        }

        var adapter = BluetoothAdapter.DefaultAdapter;
        if (adapter is null || !adapter.IsEnabled)
        {
            LastError = "Bluetooth is not available or turned off.";
            return false;
        }

        BluetoothSocket? socket = null;
        try
        {
            var device = adapter.GetRemoteDevice(printerAddress);
            if (device is null)
            {
                LastError = "Printer device not found.";
                return false;
            }

            // Any running device discovery is cancelled before connecting, since discovery slows
            // down RFCOMM connections.
            adapter.CancelDiscovery();
            socket = ConnectSocket(device, TimeSpan.FromSeconds(8));

            if (socket is null || !socket.IsConnected)
            {
                if (LastError is null)
                    LastError = "Could not connect to printer over Bluetooth.";
                return false;
            }

            using var output = socket.OutputStream;
            if (output is null)
            {
                LastError = "Could not open printer stream.";
                return false;
            }

            // Writes 512 bytes at a time and flushes after each. A 1200-byte payload goes out as
            // 512, 512 and 176 bytes.
            const int chunk = 512;
            for (var offset = 0; offset < payload.Length; offset += chunk)
            {
                var count = Math.Min(chunk, payload.Length - offset);
                output.Write(payload, offset, count);
                output.Flush();
            }

            // Pauses 400 ms after the last flush, before the finally block closes the socket.
            Thread.Sleep(400);
            return true;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
            return false;
        }
        finally
        {
            try
            {
                socket?.Close();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Returns the first socket that connects and closes each failed one before trying the next. If
    /// all three fail, LastError takes the message of the last recorded failure, or a generic text
    /// when none was recorded.
    /// </summary>
    BluetoothSocket? ConnectSocket(BluetoothDevice device, TimeSpan timeout)
    {
        Exception? lastError = null;

        // Prefer service record (SPP), then insecure, then reflection fallbacks.
        try
        {
            var socket = device.CreateRfcommSocketToServiceRecord(SppUuid);
            if (TryConnect(socket, timeout, out lastError) && socket?.IsConnected == true)
                return socket;

            try
            {
                socket?.Close();
            }
            catch
            {
                // ignore
            }
        }
        catch (Exception ex)
        {
            lastError = ex;
        }

        try
        {
            var socket = device.CreateInsecureRfcommSocketToServiceRecord(SppUuid);
            if (TryConnect(socket, timeout, out lastError) && socket?.IsConnected == true)
                return socket;

            try
            {
                socket?.Close();
            }
            catch
            {
                // ignore
            }
        }
        catch (Exception ex)
        {
            lastError = ex;
        }

        try
        {
            // The last fallback calls the createRfcommSocket method by reflection with 1 as its
            // argument. Reflection errors are caught like those of the other attempts.
            var method = device.Class.GetMethod("createRfcommSocket", Java.Lang.Integer.Type);
            var reflected = method?.Invoke(device, new Java.Lang.Integer(1)) as BluetoothSocket;
            if (TryConnect(reflected, timeout, out lastError) && reflected?.IsConnected == true)
                return reflected;

            try
            {
                reflected?.Close();
            }
            catch
            {
                // ignore
            }
        }
        catch (Exception ex)
        {
            lastError = ex;
        }

        LastError = lastError?.Message ?? "Bluetooth SPP connection failed.";
        return null;
    }

    /// <summary>
    /// Socket.Connect blocks with no timeout of its own, so it runs on a background thread that
    /// Join waits for. On timeout the socket is closed, which makes the pending Connect fail so the
    /// thread can end. IsBackground keeps a stuck thread from holding the process open. The result
    /// is the socket's IsConnected state, and any thrown error is passed out and copied into
    /// LastError.
    /// </summary>
    bool TryConnect(BluetoothSocket? socket, TimeSpan timeout, out Exception? error)
    {
        error = null;
        if (socket is null)
        {
            error = new InvalidOperationException("Could not create Bluetooth socket.");
            return false;
        }

        Exception? connectError = null;
        var thread = new Thread(() =>
        {
            try
            {
                socket.Connect();
            }
            catch (Exception ex)
            {
                connectError = ex;
            }
        })
        {
            IsBackground = true,
        };

        thread.Start();
        if (!thread.Join(timeout))
        {
            try
            {
                socket.Close();
            }
            catch
            {
                // ignore
            }

            error = new TimeoutException("Printer connection timed out. Turn the printer on and try again.");
            LastError = error.Message;
            return false;
        }

        error = connectError;
        if (connectError is not null)
            LastError = connectError.Message;

        return socket.IsConnected;
    }
}

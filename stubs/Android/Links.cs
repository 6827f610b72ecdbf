// Stand-in for Android's USB host API and Bluetooth RFCOMM sockets, backed by the simulated nanoTymp
// (stubs/NanoTymp) that the host attaches. The user has granted the USB permission.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Dorvera.CommunicationLayer;
using NanoTymp;

namespace Android.Hardware.Usb
{
    public enum UsbAddressing { Out = 0, XferBulk = 2, In = 128 }

    public class UsbManager
    {
        private readonly Host host;

        internal UsbManager(Host host) { this.host = host; }

        public IDictionary<string, UsbDevice> DeviceList
        {
            get
            {
                var devices = new Dictionary<string, UsbDevice>();
                if (host.Tymp != null && !host.OverBluetooth && !host.Tymp.Unplugged)
                    devices["/dev/bus/usb/001/002"] = new UsbDevice(host.Tymp);
                return devices;
            }
        }

        /// <summary>
        /// Always true here, where Android's HasPermission reports whether the user has granted
        /// access to the device.
        /// </summary>
        public bool HasPermission(UsbDevice device) => true;

        public UsbDeviceConnection OpenDevice(UsbDevice device) => new UsbDeviceConnection(device.Tymp);
    }

    public class UsbDevice
    {
        internal UsbDevice(Tymp tymp) { Tymp = tymp; }

        internal Tymp Tymp { get; }
        public int VendorId => IDs.USB_VID;
        public int ProductId => IDs.PID_TYMP;
        public int InterfaceCount => 1;

        public UsbInterface GetInterface(int index) => new UsbInterface();
    }

    public class UsbInterface
    {
        public int EndpointCount => 2;

        public UsbEndpoint GetEndpoint(int index) => new UsbEndpoint(index == 0 ? UsbAddressing.In : UsbAddressing.Out);
    }

    public class UsbEndpoint
    {
        internal UsbEndpoint(UsbAddressing direction) { Direction = direction; }

        public UsbAddressing Type => UsbAddressing.XferBulk;
        public UsbAddressing Direction { get; }
        public int MaxPacketSize => Tymp.UsbReportSize - 1;
    }

    public class UsbDeviceConnection
    {
        private readonly Tymp tymp;
        private readonly BlockingCollection<byte[]> reports = new BlockingCollection<byte[]>();

        internal UsbDeviceConnection(Tymp tymp)
        {
            this.tymp = tymp;
            tymp.Open(reports.Add, false);
        }

        public string Serial => "nanoTymp";

        public bool ClaimInterface(UsbInterface usbInterface, bool force) => true;

        /// <summary>
        /// A whole report from the device; -1 when none came in time, and at once when it is unplugged.
        /// </summary>
        public int BulkTransfer(UsbEndpoint endpoint, byte[] buffer, int length, int timeout)
        {
            // Unlike Android's bulkTransfer, this stub ignores the endpoint and only reads; it
            // never writes the buffer for an OUT endpoint.
            if (tymp.Unplugged) return -1;
            if (!reports.TryTake(out var report, timeout)) return -1;
            var count = Math.Min(length, report.Length);
            Array.Copy(report, buffer, count);
            return count;
        }

        internal void Write(byte[] data)
        {
            if (!tymp.Unplugged) tymp.UsbCommand(data);
        }

        /// <summary>
        /// Returns null at once, where Android blocks until a queued request completes and returns
        /// that request.
        /// </summary>
        public UsbRequest RequestWait() => null;

        public void Close() => tymp.Close();
    }

    public class UsbRequest
    {
        private UsbDeviceConnection connection;

        public bool Initialize(UsbDeviceConnection connection, UsbEndpoint endpoint)
        {
            this.connection = connection;
            return true;
        }

        public bool Queue(Java.Nio.ByteBuffer buffer)
        {
            connection.Write(buffer.Array);
            return true;
        }

        /// <summary>
        /// The length is ignored and the whole backing array written, where Android queues only
        /// that many bytes.
        /// </summary>
        public bool Queue(Java.Nio.ByteBuffer buffer, int length) => Queue(buffer);

        public void Close() => connection = null;
    }
}

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        private readonly Host host;

        private BluetoothAdapter(Host host) { this.host = host; }

        public static BluetoothAdapter DefaultAdapter => Host.Current == null ? null : new BluetoothAdapter(Host.Current);

        /// <summary>
        /// Always true here, where Android's IsEnabled reports whether Bluetooth is turned on.
        /// </summary>
        public bool IsEnabled => true;

        public ICollection<BluetoothDevice> BondedDevices =>
            host.Tymp != null && host.OverBluetooth ? new[] { new BluetoothDevice(host.Tymp) } : new BluetoothDevice[0];
    }

    public class BluetoothDevice
    {
        private readonly Tymp tymp;

        internal BluetoothDevice(Tymp tymp) { this.tymp = tymp; }

        public string Name => "nanoTymp.BLUE-20417";

        public BluetoothSocket CreateRfcommSocketToServiceRecord(Java.Util.UUID uuid) => new BluetoothSocket(tymp);
    }

    public class BluetoothSocket
    {
        private readonly Tymp tymp;
        private readonly SerialStream input;

        internal BluetoothSocket(Tymp tymp)
        {
            this.tymp = tymp;
            input = new SerialStream(null);
            OutputStream = new SerialStream(tymp.BluetoothFrame);
        }

        public bool IsConnected { get; private set; }
        public Stream InputStream => input;
        public Stream OutputStream { get; }

        public void Connect()
        {
            if (tymp.Unplugged) throw new IOException("read failed, socket might closed or timeout");
            tymp.Open(input.Push, true);
            IsConnected = true;
        }

        public void Close()
        {
            IsConnected = false;
            tymp.Close();
            input.Close();
        }
    }

    /// <summary>
    /// One direction of the RFCOMM byte stream: reads return what has arrived, writes go to the device.
    /// </summary>
    internal class SerialStream : Stream
    {
        private readonly BlockingCollection<byte[]> chunks = new BlockingCollection<byte[]>();
        private readonly Action<byte[]> write;
        private byte[] pending;

        public SerialStream(Action<byte[]> write) { this.write = write; }

        public void Push(byte[] data)
        {
            try { chunks.Add(data); } catch (InvalidOperationException) { }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = 0;
            // After two seconds without data this stub throws, where a read on an Android
            // Bluetooth socket keeps blocking until data arrives or the socket closes.
            if (pending == null && !chunks.TryTake(out pending, 2000))
                throw new IOException("bt socket closed, read return: -1");
            while (pending != null && read + pending.Length <= count)
            {
                Array.Copy(pending, 0, buffer, offset + read, pending.Length);
                read += pending.Length;
                if (!chunks.TryTake(out pending)) pending = null;
            }
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            write(data);
        }

        protected override void Dispose(bool disposing)
        {
            chunks.CompleteAdding();
            base.Dispose(disposing);
        }

        public override bool CanRead => write == null;
        public override bool CanSeek => false;
        public override bool CanWrite => write != null;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

// Stand-in for the Windows-10-only Windows Runtime device API, which does not load under Mono:
// only the members ColorService uses. The pen is a device, so it is simulated: the folder named by
// the environment variable HID_DEVICES_DIR holds one file per attached HID device, named after its
// selector, and the file's bytes are the device's input report.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    public class DeviceInformation
    {
        public string Id { get; private set; }

        /// <summary>The device files whose names begin with the selector; none without the folder.</summary>
        public static Task<IReadOnlyList<DeviceInformation>> FindAllAsync(string selector)
        {
            var folder = Environment.GetEnvironmentVariable("HID_DEVICES_DIR");
            IReadOnlyList<DeviceInformation> found = string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
                ? new List<DeviceInformation>()
                : Directory.GetFiles(folder).Where(f => Path.GetFileName(f).StartsWith(selector, StringComparison.Ordinal))
                    .Select(f => new DeviceInformation { Id = f }).ToList();
            return Task.FromResult(found);
        }
    }
}

namespace Windows.Devices.HumanInterfaceDevice
{
    public class HidDevice
    {
        private readonly string path;

        private HidDevice(string path)
        {
            this.path = path;
        }

        public static string GetDeviceSelector(ushort usagePage, ushort usageId, ushort vendorId, ushort productId)
        {
            return $"HID_{usagePage:X4}_{usageId:X4}_{vendorId:X4}_{productId:X4}";
        }

        /// <summary>Null when the device's file is gone.</summary>
        public static Task<HidDevice> FromIdAsync(string deviceId, FileAccessMode accessMode)
        {
            return Task.FromResult(File.Exists(deviceId) ? new HidDevice(deviceId) : null);
        }

        /// <summary>The file's bytes as they are now; throws, as a lost device does, once it is removed.</summary>
        public Task<HidInputReport> GetInputReportAsync(ushort reportId)
        {
            return Task.FromResult(new HidInputReport { Data = new ByteBuffer(File.ReadAllBytes(path)) });
        }
    }

    public class HidInputReport
    {
        public IBuffer Data { get; internal set; }
    }
}

namespace Windows.Devices.Bluetooth
{
    public class BluetoothLEDevice
    {
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public class GattCharacteristic
    {
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }
}

namespace Windows.Storage
{
    public enum FileAccessMode
    {
        Read = 0,
        ReadWrite = 1,
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length => (uint)Bytes.Length;
    }

    public class DataReader
    {
        private readonly ByteBuffer buffer;

        private DataReader(ByteBuffer buffer)
        {
            this.buffer = buffer;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader((ByteBuffer)buffer);
        }

        /// <summary>Fills the array from the start of the buffer.</summary>
        public void ReadBytes(byte[] value)
        {
            Array.Copy(buffer.Bytes, value, value.Length);
        }
    }
}

namespace Windows.UI
{
    public struct Color
    {
        private byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public static bool operator ==(Color x, Color y) => x.A == y.A && x.R == y.R && x.G == y.G && x.B == y.B;

        public static bool operator !=(Color x, Color y) => !(x == y);

        public override bool Equals(object obj) => obj is Color other && this == other;

        public override int GetHashCode() => (A << 24) | (R << 16) | (G << 8) | B;
    }
}

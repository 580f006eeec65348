// Stand-in for WinRT's Windows.Foundation, Windows.Foundation.Metadata and Windows.Storage.Streams: only the
// members RENDAREN calls. Asynchronous operations are plain Tasks, because the callers only await them.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public sealed class Deferral
    {
        public void Complete() { }
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        // Whether this stand-in carries the property: the platform's answer for its own API surface.
        public static bool IsPropertyPresent(string typeName, string propertyName) =>
            typeof(ApiInformation).Assembly.GetType(typeName)?.GetProperty(propertyName) is not null;
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer(byte[] data) : IBuffer
    {
        public byte[] Data { get; } = data;
        public uint Length => (uint)Data.Length;
    }

    public sealed class DataReader : System.IDisposable
    {
        private readonly byte[] data;
        private int position;

        private DataReader(byte[] data) => this.data = data;

        public static DataReader FromBuffer(IBuffer buffer) => new(((Buffer)buffer).Data);

        public byte ReadByte() => position < data.Length ? data[position++] : throw new System.Exception("The end of the buffer was reached.");

        public void ReadBytes(byte[] value)
        {
            if (data.Length - position < value.Length) throw new System.Exception("The end of the buffer was reached.");
            System.Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Radios
{
    using System.Threading.Tasks;

    public enum RadioState { Unknown, On, Off, Disabled }

    public enum RadioAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

    // The radio is a device: with no adapter there is no Radio object to hand out.
    public sealed class Radio
    {
        private Radio() { }

        public RadioState State => RadioState.Unknown;

        public static Task<RadioAccessStatus> RequestAccessAsync() => Task.FromResult(RadioAccessStatus.Allowed);

        public Task<RadioAccessStatus> SetStateAsync(RadioState value) => Task.FromResult(RadioAccessStatus.DeniedBySystem);
    }
}

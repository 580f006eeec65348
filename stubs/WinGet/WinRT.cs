// Stand-in for the WinRT projection types (Windows.Foundation, WinRT) that the WinGet COM API hands out.
namespace Windows.Foundation
{
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        Task<TResult> AsTask(CancellationToken cancellationToken, IProgress<TProgress> progress);
    }
}

namespace WinRT
{
    public interface IWinRTObject { IObjectReference NativeObject { get; } }
    public sealed class IObjectReference { public IntPtr ThisPtr { get; } }
}

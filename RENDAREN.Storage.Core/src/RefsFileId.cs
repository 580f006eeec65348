/*
 * Holds a 128-bit file identifier as two 64-bit halves, Low and High.
 */
using Microsoft.Win32.SafeHandles;

namespace RENDAREN.Storage;

internal readonly record struct RefsFileId(ulong Low, ulong High);

/*
 * Records for local connection requests and transfer progress, where Current and Total default to
 * zero.
 */
namespace RENDAREN.Core;
using System.IO.Pipes;

public sealed record ServerConnectionRequest(int Version, string Operation, string? Code = null);
public sealed record ServerTransferState(string Phase, string? Detail = null, int Current = 0, int Total = 0);

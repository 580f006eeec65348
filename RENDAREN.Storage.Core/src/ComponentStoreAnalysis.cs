/*
 * Carries byte sizes, a last cleanup time, a reclaimable package count and a cleanup flag.
 */
using System;

namespace RENDAREN.Storage;

/// <summary>
/// Positional record with value equality over all seven members, any of which may be null.
/// </summary>
public sealed record ComponentStoreAnalysis(
    long? ActualBytes,
    long? SharedBytes,
    long? BackupsBytes,
    long? CacheBytes,
    DateTime? LastCleanup,
    int? ReclaimablePackages,
    bool? CleanupRecommended
);

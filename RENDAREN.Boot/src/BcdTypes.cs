namespace RENDAREN.Boot;

/// <summary>Well-known BCD object type identifiers (the on-disk catalog IDs).</summary>
/// <remarks>
/// <para>
/// A firmware entry doesn't have to be one of these — vendors ship their own as
/// <c>{fw…}</c> objects — so <see cref="KindOf"/> falls back to a class prefix for
/// those, and everything unrecognised is "other" rather than an error.
/// </para>
/// <para>
/// Element interpretation lives in <c>BcdElementCatalog</c>.
/// </para>
/// </remarks>
public static class BcdTypes
{
    public const uint FirmwareBootManagerType = 0x1010_0001;
    public const uint BootManagerType = 0x1010_0002;
    public const uint OsLoaderType = 0x1020_0003;
    public const uint ResumeType = 0x1020_0004;
    public const uint MemDiagType = 0x1020_0005;
    public const uint LegacyLoaderType = 0x1030_0006;
    public const uint BootSectorType = 0x1040_0008;
    public const uint FirmwareApplicationType = 0x101F_FFFF;

    /// <summary>The display kind for a raw <c>Type</c> field.</summary>
    public static BcdObjectKind KindOf(uint type)
    {
        if (type == FirmwareApplicationType)
            return BcdObjectKind.FirmwareApplication;

        return (type >> 28) switch
        {
            1 => (type & 0x000F_FFFF) switch
            {
                1 => BcdObjectKind.FirmwareBootManager,
                2 => BcdObjectKind.BootManager,
                3 => BcdObjectKind.OsLoader,
                4 => BcdObjectKind.Resume,
                5 => BcdObjectKind.MemoryDiagnostics,
                6 => BcdObjectKind.LegacyLoader,
                8 => BcdObjectKind.BootSector,
                _ => BcdObjectKind.OtherApplication
            },
            2 => BcdObjectKind.Inherited,
            3 => BcdObjectKind.DeviceOptions,
            _ => BcdObjectKind.Other
        };
    }

    /// <summary>Which element applicability class objects of this type carry.</summary>
    public static BcdElementScope ScopeOf(uint objectType)
    {
        var cls = objectType >> 28;
        if (cls == 2 && (objectType >> 20 & 0xF) != 2)
            return BcdElementScope.None;
        if (cls is not (1 or 2))
            return BcdElementScope.None;

        return (objectType & 0x000F_FFFF) switch
        {
            1 or 2 => BcdElementScope.BootManager,
            3 => BcdElementScope.OsLoader,
            4 => BcdElementScope.Resume,
            5 => BcdElementScope.MemDiag,
            _ => BcdElementScope.None
        };
    }

    public static string KindName(BcdObjectKind kind) => kind switch
    {
        BcdObjectKind.BootManager => Strings.Kind_BootManager,
        BcdObjectKind.FirmwareBootManager => Strings.Kind_FirmwareBootManager,
        BcdObjectKind.OsLoader => Strings.Kind_OsLoader,
        BcdObjectKind.Resume => Strings.Kind_Resume,
        BcdObjectKind.MemoryDiagnostics => Strings.Kind_MemoryDiagnostics,
        BcdObjectKind.LegacyLoader => Strings.Kind_LegacyLoader,
        BcdObjectKind.BootSector => Strings.Kind_BootSector,
        BcdObjectKind.FirmwareApplication => Strings.Kind_FirmwareApplication,
        BcdObjectKind.EfiApplication => Strings.Kind_EfiApplication,
        BcdObjectKind.Inherited => Strings.Kind_Inherited,
        BcdObjectKind.DeviceOptions => Strings.Kind_DeviceOptions,
        _ => Strings.Kind_Other
    };

    /// <summary>A human name for an object, preferring its description.</summary>
    public static string Title(BcdEntry entry)
    {
        if (entry.Description is { Length: > 0 } description)
            return description;

        return entry.Kind is BcdObjectKind.Inherited or BcdObjectKind.DeviceOptions or BcdObjectKind.Other
               && BcdIds.IsWellKnown(entry.Id)
            ? BcdIds.Alias(entry.Id)!
            : KindName(entry.Kind);
    }
}

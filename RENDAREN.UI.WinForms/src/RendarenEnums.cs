namespace RENDAREN.UI.WinForms;

public enum RendarenFindingLevel { Information, Notice, Problem }

public enum MemoryModuleForm { Unknown, Dimm, SoDimm, Generic }

public enum MemoryModuleTechnology { Unknown, Ddr3, Ddr4, Ddr5 }

/// <summary>The colour family a block kind is drawn in.</summary>
public enum RendarenBlockTone { Neutral, Accent, Success, Warning, Danger, Info }

public enum CpuContactStyle
{
    Unknown, LandGrid, PinGrid, BallGrid, Ball, MobileBall, EdgeConnector, SlotOne, PinRows, Soldered, SurfaceContacts,
}

public enum CpuPackageShape
{
    Unknown, Rectangular, SquareGrid, LgaGrid, LgaSquare, LgaXeon, LgaXeon3647, LgaXeon6, XeonScalable, XeonLarge, XeonMax,
    Am4Grid, Am5, EpycSp3, EpycSp5, EpycSp6, EpycTiled, Threadripper, ThreadripperH, ThreadripperTiled, MobileDie,
    CeramicPga, BgaCorners, NotchedQuad, Oval, Cartridge, EdgeCartridge, Pac418, Pac611, ItaniumPac418, ItaniumPac611,
    ItaniumLga, ItaniumLga1248,
}

/// <summary>A label/value row of a <see cref="RendarenFactList"/>; <paramref name="Status"/> adds a coloured dot.</summary>
public sealed record RendarenFact(string Label, string Value, Color? Status = null, bool Emphasis = false);

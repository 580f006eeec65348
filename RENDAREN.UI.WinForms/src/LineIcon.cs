/*
 * Lists the vector glyphs by name; icon-drawing code picks one by value.
 */
namespace RENDAREN.UI.WinForms;

/// <summary>The vector glyphs <see cref="LineIcons"/> draws.</summary>
public enum LineIcon
{
    /// <summary>
    /// First member, so it is 0, the default of any unset LineIcon.
    /// </summary>
    None,
    /// <summary>
    /// Values follow declared order; inserting or reordering shifts later values.
    /// </summary>
    Add, AppTool, ArrowLeft, ArrowRight, Back, Bluetooth, Browse, Calculator, Chip, Clock, Close, Closed, Copy, Cpu, Cut,
    Delete, DiskSpeed, DisplaySettings, Export, Feedback, Folder, Forward, Globe, Grid, Help, History, Home, Info, List,
    ListView, Lock, LockOpen, Maximize, Memory, Minimize, Monitor, Network, Opened, OperatingSystem, Overview, Package,
    Pane, Paste, Pin, Play, Port, Power, Processor, Pulse, Radar, Refresh, Restore, Route, Save, Search, Settings, Star,
    Stop, Storage, Terminal, Unlock, Up, Wifi, Windows,
}

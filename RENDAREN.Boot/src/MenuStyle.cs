namespace RENDAREN.Boot;

/// <summary>The boot menu's presentation.</summary>
public enum MenuStyle
{
    Standard,
    Legacy,
    Firmware
}

namespace RENDAREN.Boot;

/// <summary>What kind of value a boot setting holds.</summary>
public enum SettingKind
{
    Text,
    Boolean,
    Number,
    Choice,
    Entry,
    Once,
    SafeMode
}

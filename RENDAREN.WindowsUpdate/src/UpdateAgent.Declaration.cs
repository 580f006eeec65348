#pragma warning disable CS1591
namespace RENDAREN.WindowsUpdate;
public static partial class UpdateAgent
{
}

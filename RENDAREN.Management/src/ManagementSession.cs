/*
 * Bundles an Id and a SignIn into one immutable record compared by value.
 */
namespace RENDAREN.Management
{
    public readonly record struct ManagementSession(int Id, long SignIn);
}

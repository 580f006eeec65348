/*
 * Declares the two management roles and the contract for loading, saving and clearing stored
 * state.
 */
namespace RENDAREN.Management;

/// <summary>The roles in management: the issuer and the administrator.</summary>
public enum ManagementRole
{
    Issuer,
    Administrator
}

public interface IManagementStore
{
    bool Marked { get; }

    ManagementState Load();

    void Save(ManagementState state);

    void Clear();
}

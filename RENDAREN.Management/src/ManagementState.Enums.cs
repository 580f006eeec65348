/*
 * Outcome, error and issuer-kind enums shared by GUI and service. They travel as names, so
 * renaming a member changes the wire text.
 */
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace RENDAREN.Management;

public enum UnlockOutcome
{
    Unlocked,
    WrongCode,
    RateLimited,
    NotManaged,
    ServiceUnavailable,
    // Names the callers use for the same answers.
    Applied = Unlocked,
    Removed = Unlocked,
    Throttled = RateLimited,
    NotNecessary = NotManaged,
    NoService = ServiceUnavailable
}

public enum ImportOutcome
{
    Imported,
    Released,
    InvalidFile,
    UntrustedCertificate,
    CertificateExpired,
    OtherOrganisation,
    OutdatedGeneration,
    PasswordRequired,
    WrongPassword,
    AdministratorRequired,
    ServiceUnavailable,
    NotStored,
    Applied = Imported,
    AlreadyApplied = Released
}

/// <summary>
/// None is the zero member, so it is the default value.
/// </summary>
public enum ManagementFileError
{
    None,
    Invalid,
    UntrustedCertificate,
    CertificateExpired
}

public enum ManagementIssuerKind
{
    Systemhaus,
    Enterprise,
    Untrusted
}

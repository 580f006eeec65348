/*
 * Turns the localized resource texts plus status and contact details into the lines of the
 * suspension screen. The issuer kind decides between enterprise and other wording.
 */
using System;
using System.Linq;

namespace RENDAREN.Management;

/// <summary>
/// The suspension screen in plain words.
/// </summary>
public static class ManagementTexts
{
    public static string Heading => ManagementStrings.Heading;
    public static string Action => ManagementStrings.Action;
    public static string WrongCode => ManagementStrings.WrongCode;
    public static string NoService => ManagementStrings.NoService;
    public static string Done => ManagementStrings.Done;

    /// <summary>
    /// An Enterprise issuer reads as the IT department of the issuer name; any other kind shows the
    /// issuer name unchanged.
    /// </summary>
    public static string Manager(ManagementStatus status) =>
        status.IssuerKind == ManagementIssuerKind.Enterprise
            ? string.Format(ManagementStrings.ItDepartment, status.IssuerName)
            : status.IssuerName;

    public static string Holders(ManagementStatus status) =>
        status.IssuerKind == ManagementIssuerKind.Enterprise
            ? string.Format(ManagementStrings.HoldersEnterprise, status.IssuerName)
            : string.Format(
                ManagementStrings.HoldersSystemhaus, status.IssuerName, status.CustomerName);

    /// <summary>
    /// Phone, mail and web are joined with " · ", dropping blank parts; phone "123", blank mail and
    /// web "x" give "Phone: 123 · x", and all blank gives an empty string.
    /// </summary>
    public static string Contact(ManagementContact contact) =>
        string.Join(
            " · ",
            new[]
            {
                string.IsNullOrWhiteSpace(contact.Phone)
                    ? null
                    : string.Format(ManagementStrings.ContactPhone, contact.Phone),
                string.IsNullOrWhiteSpace(contact.Mail)
                    ? null
                    : string.Format(ManagementStrings.ContactMail, contact.Mail),
                contact.Web
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// The time is shifted to the local zone and printed in the current culture's short-time
    /// pattern.
    /// </summary>
    public static string Wait(DateTimeOffset until) =>
        string.Format(ManagementStrings.Wait, until.ToLocalTime().ToString("t"));
}

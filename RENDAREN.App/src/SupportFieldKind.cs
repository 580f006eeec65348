/*
 * Lists the kinds of support field: technical, identity and credential.
 */
using System.Text.Json;

namespace RENDAREN.App;

internal enum SupportFieldKind
{
    Technical,
    Identity,
    Credential,
}

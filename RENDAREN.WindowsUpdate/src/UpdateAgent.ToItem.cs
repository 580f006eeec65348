/*
 * Converts one late-bound update object into an UpdateItem, joining its KB IDs, classifications
 * and products into comma-separated strings.
 */
using System.Text.Json;
using RENDAREN.Cli;

namespace RENDAREN.WindowsUpdate;

public static partial class UpdateAgent
{
    private static UpdateItem ToItem(dynamic update)
    {
        var kbParts = new List<string>();
        // Each ID gets a "KB" prefix, so IDs 123 and 456 become "KB123, KB456"; with no IDs the
        // field is an empty string.
        for (int j = 0; j < update.KBArticleIDs.Count; j++)
            kbParts.Add("KB" + update.KBArticleIDs[j]);

        var categories = new List<string>();
        var products = new List<string>();
        for (int j = 0; j < update.Categories.Count; j++)
        {
            var cat = update.Categories[j];
            string catType = (string)cat.Type;
            // Only classification names go through Localized; product names are kept as given, and
            // categories of any other type are dropped.
            if (catType == "UpdateClassification")
                categories.Add(Localized((string)cat.Name));
            else if (catType == "Product")
                products.Add((string)cat.Name);
        }

        // A Type of 2 maps to the driver label and any other value to software; a null severity,
        // description or support URL becomes an empty string.
        return new UpdateItem(
            (string)update.Identity.UpdateID,
            (int)update.Identity.RevisionNumber,
            (string)update.Title,
            string.Join(", ", kbParts),
            string.Join(", ", categories),
            string.Join(", ", products),
            (int)update.Type == 2 ? Strings.Type_Driver : Strings.Type_Software,
            Convert.ToInt64(update.MaxDownloadSize),
            (bool)update.BrowseOnly,
            (bool)update.IsDownloaded,
            (bool)update.IsMandatory,
            (bool)update.EulaAccepted,
            (int)update.InstallationBehavior.RebootBehavior,
            (bool)update.InstallationBehavior.CanRequestUserInput,
            Localized((string)update.MsrcSeverity ?? ""),
            Utc(update.LastDeploymentChangeTime),
            (string)(update.Description ?? ""),
            (string)update.SupportUrl ?? ""
        );
    }
}

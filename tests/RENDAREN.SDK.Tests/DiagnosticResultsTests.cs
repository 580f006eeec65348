/*
 * Tests how RendarenDiagnosticResults.Present turns diagnostic data into the grid of a
 * RendarenResultTable and its notice line. Column captions, value formatting, column types and the
 * notice all come from Present, and the test reads them back from the DataTable behind the grid.
 */
using System.Data;
using System.Globalization;
using RENDAREN.ExternalTools;
using RENDAREN.UI.WinForms;
using Xunit;

namespace RENDAREN.SDK.Tests;

public sealed class DiagnosticResultsTests
{
    /// <summary>
    /// The grid's source is a DataView; the test reads its underlying table.
    /// </summary>
    static DataTable Shown(RendarenResultTable view) =>
        ((DataView)Ui.Descendants(view).OfType<DataGridView>().Single().DataSource).Table;

    [Fact]
    public void ResultsArePresentedAsATableWithLabelsAndReadableValues() => Ui.Run(() =>
    {
        // Sets an English UI culture so the captions and formatted values match the English text
        // asserted below.
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        var service = new DiagnosticObject("service", "Spooler", "Print Spooler");
        var data = new DiagnosticData("service-permissions", "accesschk", "6.15", DateTimeOffset.UtcNow, "partial",
            [new("accountname", "Account"), new("rights", "Rights"), new("count", "Count", DiagnosticValueKind.Integer)],
            [
                new(new Dictionary<string, object?> { ["accountname"] = "Users", ["rights"] = "0x00000014", ["count"] = 3L }, service),
                new(new Dictionary<string, object?> { ["accountname"] = "Guests", ["rights"] = "0x00000000", ["unknown"] = "x" }),
            ]);
        using var view = new RendarenResultTable();

        RendarenDiagnosticResults.Present(view, data);

        var table = Shown(view);
        Assert.Equal("Partial capture", view.Notice);
        // Captions come from Present, not from the labels in the data: "Account" becomes "Account
        // / group" and "Rights" becomes "Permissions".
        Assert.Equal(["Account / group", "Permissions", "Count"], table.Columns.Cast<DataColumn>().Take(3).Select(column => column.Caption));
        Assert.Equal(typeof(long), table.Columns["count"]!.DataType);
        // The rights mask is shown as text, the count stays a long, and the fourth cell holds the
        // row's diagnostic object.
        Assert.Equal(["Users", "Read status, Start", 3L, service], table.Rows[0].ItemArray);
        // A zero mask is shown as "–". The missing count and the missing object are DBNull, and
        // the unknown key gets no cell.
        Assert.Equal(["Guests", "–", DBNull.Value, DBNull.Value], table.Rows[1].ItemArray);

        // Coverage "partial" gave the notice "Partial capture"; coverage "captured" clears it.
        RendarenDiagnosticResults.Present(view, data with { Coverage = "captured" });
        Assert.Equal("", view.Notice);
    });
}

using RENDAREN.UI.WinForms;

namespace RENDAREN.MSInfo;

    /// <summary>
    /// Home-view system summary tile built on the suite-shared
    /// <see cref="RendarenSummaryCard"/> (title + value + description).
    /// </summary>
    public class SummaryCard : RendarenSummaryCard;

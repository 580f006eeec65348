using System.Windows.Forms;
using RENDAREN.MMC.Forms;

namespace RENDAREN.MMC.Hosting;

/// <summary>
/// The Link to Web Address snap-in. Its name and address come from the add wizard.
/// </summary>
internal sealed class BuiltInLink : BuiltInSnapIn
{
    public BuiltInLink(string name)
        : base(BuiltInSnapIns.LinkClsid, new Guid("C96401D2-0E17-11D3-885B-00C04F72C717"), name)
    {
    }

    public override bool RunAddWizard(IWin32Window owner)
    {
        using var wizard = new BuiltInSnapInWizard(BuiltInSnapInWizard.Kind.Link);
        if (wizard.ShowDialog(owner) != DialogResult.OK)
        {
            return false;
        }

        this.SetFromWizard(wizard.ChosenName, wizard.ChosenData);
        return true;
    }
}

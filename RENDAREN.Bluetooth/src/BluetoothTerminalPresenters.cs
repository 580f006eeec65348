namespace RENDAREN.Bluetooth;

using TextForms;
using TextForms.Presenters;
using RENDAREN.UI.WinForms;

/// <summary>The presenters RENDAREN.Bluetooth brings to any terminal whose presenter collection it adds to.</summary>
public static class BluetoothTerminalPresenters
{
    /// <summary>Registers for an exact control type, so derived controls still find their own presenters.</summary>
    public static void Register(PresenterCollection presenters) =>
        presenters.Register<BleRadar>(() => new RadarPresenter());

    sealed class RadarPresenter : RendarenItemsPresenter<BleRadar>
    {
        protected override IReadOnlyList<RendarenTerminalItem> Items(BleRadar control) =>
            control.TerminalItems.Select(item => new RendarenTerminalItem(
                item.Address,
                item.DisplayName ?? BleObservation.FormatAddress(item.Address),
                (item.LastRssi is { } rssi ? $"{rssi} dBm · " : "") + BleObservation.FormatAddress(item.Address))).ToArray();

        protected override object Selection(BleRadar control) => control.Selected?.Address;

        protected override void Select(BleRadar control, RendarenTerminalItem item) =>
            control.Selected = control.TerminalItems.First(value => value.Address == (ulong)item.Key);
    }
}

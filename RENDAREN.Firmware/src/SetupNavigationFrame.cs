/*
 * Pairs a setup presentation form with its selected item's index.
 */
namespace RENDAREN.Firmware;

internal sealed record SetupNavigationFrame(SetupPresentationForm Form, int SelectedIndex);

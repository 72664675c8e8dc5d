/*
 * Callback given a firmware selection by reference; returns whether an update matched.
 */
namespace Linear.AccessBase.FirmwareUpdate
{
    public delegate bool DelegateMatchFirmwareUpdateEventHandler(ref SelectedFirmwareUpdate selectedFirmwareUpdate);
}

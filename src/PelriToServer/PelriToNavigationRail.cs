/*
 * Converts logical pixel values to device pixels for the navigation rail and its nested row
 * through the shared compatibility helper, and gives the row's accessible object a constructor
 * that keeps its owning row.
 */
namespace PelriToServer;

internal sealed partial class PelriToNavigationRail
{
    private int LogicalToDeviceUnits(int value) => PelriTo.NetCompat.LogicalToDeviceUnits(this, value);

    private sealed partial class NavigationRow
    {
        private int LogicalToDeviceUnits(int value) => PelriTo.NetCompat.LogicalToDeviceUnits(this, value);

        private sealed partial class RowAccessibleObject
        {
            internal RowAccessibleObject(NavigationRow owner)
                : base(owner)
            {
                _owner = owner;
            }
        }
    }
}

/*
 * Holds the collision page state: a master enable flag and a fixed collection of box viewmodels,
 * all created in the constructor. Each box has change-notifying properties and a Snapshot/Restore
 * pair that round-trips its eight values through an object array in one fixed order.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dashboard.ViewModels.Config
{
    /// <summary>
    /// Collision page viewmodel: master enable plus a fixed set of boxes.
    /// </summary>
    public partial class CollisionTabViewModel : ObservableObject
    {
        public const int MaxBoxes = 2;

        [ObservableProperty]
        private bool _masterEnable;

        /// <summary>
        /// The collection instance never changes, so bindings see only its contents, which the
        /// constructor fills once.
        /// </summary>
        public ObservableCollection<CollisionBoxVm> Boxes { get; } =
            new ObservableCollection<CollisionBoxVm>();

        public CollisionTabViewModel()
        {
            // Indices start at 1, so with MaxBoxes = 2 the titles are Cockpit Box 1 and Cockpit
            // Box 2.
            for (int i = 0; i < MaxBoxes; i++)
                Boxes.Add(new CollisionBoxVm(i + 1));
        }
    }

    /// <summary>One collision box: enable, center (x/y/z), half dims, yaw.</summary>
    public partial class CollisionBoxVm : ObservableObject
    {
        [ObservableProperty] private bool _enable;
        [ObservableProperty] private decimal _cx;
        [ObservableProperty] private decimal _cy;
        [ObservableProperty] private decimal _cz;
        [ObservableProperty] private decimal _hx;
        [ObservableProperty] private decimal _hy;
        [ObservableProperty] private decimal _hz;
        [ObservableProperty] private decimal _yaw;

        public CollisionBoxVm(int index)
        {
            Index = index;
        }

        public int Index { get; }
        public string Title => $"Cockpit Box {Index}";

        /// <summary>Value order for snapshot/restore: enable, cx, cy, cz, hx, hy, hz, yaw.</summary>
        public object[] Snapshot() =>
            new object[] { Enable, Cx, Cy, Cz, Hx, Hy, Hz, Yaw };

        /// <summary>
        /// Expects at least eight items in Snapshot's order. Unboxing throws if, for example, a
        /// double sits where a decimal is expected.
        /// </summary>
        public void Restore(object[] s)
        {
            Enable = (bool)s[0];
            Cx = (decimal)s[1]; Cy = (decimal)s[2]; Cz = (decimal)s[3];
            Hx = (decimal)s[4]; Hy = (decimal)s[5]; Hz = (decimal)s[6];
            Yaw = (decimal)s[7];
        }
    }
}

/*
 * Code-behind for an Avalonia user control whose layout comes from AXAML markup.
 */
using Avalonia.Controls;

namespace Dashboard.Views.Skins
{
    public partial class CockpitSkin : UserControl
    {
        public CockpitSkin()
        {
            // Loads the AXAML content; without this call the control shows nothing.
            InitializeComponent();
        }
    }
}

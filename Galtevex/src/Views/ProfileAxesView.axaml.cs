/*
 * Avalonia user control whose only code loads its declared markup.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;

namespace Galtevex.Views
{
    public partial class ProfileAxesView : UserControl
    {
        public ProfileAxesView()
        {
            // Must run before any access to markup-defined child controls.
            InitializeComponent();
        }
    }
}

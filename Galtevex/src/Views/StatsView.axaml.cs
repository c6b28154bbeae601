/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace Galtevex.Views
{
    public partial class StatsView : UserControl
    {
        public StatsView()
        {
            // Builds the controls declared in the markup.
            InitializeComponent();
        }
    }
}

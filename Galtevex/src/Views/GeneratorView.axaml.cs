/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace Galtevex.Views {
    public partial class GeneratorView : UserControl {
        public GeneratorView() {
            // Builds the child controls declared in the paired AXAML file.
            InitializeComponent();
        }
    }
}

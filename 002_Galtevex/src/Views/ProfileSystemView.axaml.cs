using Avalonia.Controls;

namespace Galtevex.Views;

public class ProfileSystemView : UserControl
{
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.4.0")]
    internal UserControl Root;
    public ProfileSystemView()
    {
        InitializeComponent();
    }
    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.4.0")]
    [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        Root = (global::Avalonia.Controls.UserControl)this.FindNameScope()?.Find<global::Avalonia.Controls.UserControl>("Root")!;
    }
}

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace Galtevex.Views;

public partial class ProfileTuningView : UserControl
{
    private partial class ProfileTuningContentBuilder
    {
        /// <summary>
        /// Builds the part tree for a NumericUpDown template. The spinner and text box must keep
        /// the names PART_Spinner and PART_TextBox, because the control finds its parts by those
        /// names.
        /// </summary>
        public static object BuildSpinnerTemplate(IServiceProvider serviceProvider)
        {
            // Without a scope from the provider, the names go into a new scope that only this tree
            // uses.
            INameScope nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope ?? new NameScope();

            var buttonSpinner = new ButtonSpinner();
            // BeginInit and EndInit are nested: the text box ends initialization before its parent
            // spinner does.
            buttonSpinner.BeginInit();
            buttonSpinner.Name = "PART_Spinner";
            nameScope.Register("PART_Spinner", buttonSpinner);
            // If "MiniSpin" does not resolve to a ControlTheme, `as` yields null and the spinner
            // has no theme.
            buttonSpinner.Theme = new StaticResourceExtension("MiniSpin").ProvideValue(serviceProvider) as ControlTheme;
            buttonSpinner.Bind(TemplatedControl.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            buttonSpinner.Bind(TemplatedControl.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            buttonSpinner.Bind(TemplatedControl.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            buttonSpinner.Bind(TemplatedControl.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            buttonSpinner.Bind(TemplatedControl.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty));
            buttonSpinner.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty));
            buttonSpinner.Bind(ButtonSpinner.ShowButtonSpinnerProperty, new TemplateBinding(NumericUpDown.ShowButtonSpinnerProperty));
            buttonSpinner.Bind(ButtonSpinner.ButtonSpinnerLocationProperty, new TemplateBinding(NumericUpDown.ButtonSpinnerLocationProperty));

            var textBox = new TextBox();
            textBox.BeginInit();
            buttonSpinner.Content = textBox;
            textBox.Name = "PART_TextBox";
            nameScope.Register("PART_TextBox", textBox);
            // Template priority lets local values and style triggers override these defaults.
            textBox.SetValue(TemplatedControl.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0), BindingPriority.Template);
            textBox.SetValue(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(Colors.Transparent), BindingPriority.Template);
            textBox.SetValue(Layoutable.MinHeightProperty, 0.0, BindingPriority.Template);
            textBox.Bind(TemplatedControl.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            textBox.Bind(TemplatedControl.FontSizeProperty, new TemplateBinding(TemplatedControl.FontSizeProperty));
            textBox.SetValue(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            textBox.SetValue(TextBox.TextAlignmentProperty, TextAlignment.Center, BindingPriority.Template);
            textBox.Bind(TextBox.WatermarkProperty, new TemplateBinding(NumericUpDown.WatermarkProperty));
            textBox.Bind(TextBox.IsReadOnlyProperty, new TemplateBinding(NumericUpDown.IsReadOnlyProperty));
            textBox.EndInit();

            buttonSpinner.EndInit();
            return buttonSpinner;
        }

        public static object BuildItemTemplate(IServiceProvider serviceProvider)
        {
            var dataTemplate = new DataTemplate();
            // Content is a factory delegate rather than a built control.
            dataTemplate.Content = (Func<IServiceProvider, object>)BuildItemContent;
            return dataTemplate;
        }
    }
}

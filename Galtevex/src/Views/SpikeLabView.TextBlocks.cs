/*
 * Builds TextBlock controls whose Text is bound by property path, two to Name and one to Label;
 * each call returns a new control, and the service provider argument is never used.
 */
using System;
using Avalonia.Controls;
using Avalonia.Data;

namespace Galtevex.Views;

public partial class SpikeLabView : UserControl
{
    private static class ViewBuilder
    {
        public static object BuildNameTextBlock(IServiceProvider serviceProvider)
        {
            return CreateBoundTextBlock("Name");
        }

        public static object BuildLabelTextBlock(IServiceProvider serviceProvider)
        {
            return CreateBoundTextBlock("Label");
        }

        public static object BuildNameTextBlockAlt(IServiceProvider serviceProvider)
        {
            return CreateBoundTextBlock("Name");
        }

        private static TextBlock CreateBoundTextBlock(string path)
        {
            var textBlock = new TextBlock();
            // A Binding given only a path resolves against the TextBlock's DataContext, so the
            // text is empty until a context with that property is set.
            textBlock.Bind(TextBlock.TextProperty, new Binding(path));
            return textBlock;
        }
    }
}

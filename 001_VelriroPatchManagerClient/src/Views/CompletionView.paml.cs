/*
 * Code-behind for an Avalonia user control whose only logic is a constructor that builds its
 * content from markup by calling InitializeComponent.
 */
namespace Velriro.PatchManager.Client.Views;

using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Velriro.PatchManager.Client.ViewModels;

public partial class CompletionView : UserControl
{
    public CompletionView()
    {
        // Must run first in the constructor, because named child controls are unavailable until it
        // returns.
        InitializeComponent();
    }
}

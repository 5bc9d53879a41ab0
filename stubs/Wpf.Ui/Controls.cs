// Stand-in for the Wpf.Ui library (NuGet WPF-UI), which the package registry here does not serve:
// the controls TallaFen uses, on plain WPF.
using System.Globalization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Controls;

public enum WindowBackdropType { None, Mica }

public enum ControlAppearance { Secondary, Primary, Caution }

public enum SymbolRegular { ArrowSync24, FolderOpen24, Globe24, Cursor24 }

/// <summary>A window painted with the theme's background and text brushes.</summary>
public class FluentWindow : Window
{
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public WindowBackdropType WindowBackdropType { get; set; } = WindowBackdropType.Mica;

    /// <summary>The content takes the caption's place: the window keeps its resize border, its TitleBar is the caption.</summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => WindowChrome.GetWindowChrome(this) is not null;
        set => WindowChrome.SetWindowChrome(this, value
            ? new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(0, 0, 0, 1), UseAeroCaptionButtons = false }
            : null);
    }
}

/// <summary>A button with an optional icon before its content and an accent or caution look.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(Button), new PropertyMetadata(null, (d, _) => ((Button)d).ShowIcon()));

    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).Paint()));

    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    private void Paint()
    {
        switch (Appearance)
        {
            case ControlAppearance.Primary:
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                SetResourceReference(ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
                break;
            case ControlAppearance.Caution:
                SetResourceReference(BackgroundProperty, "SystemFillColorCautionBrush");
                SetResourceReference(ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
                break;
            default:
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
                break;
        }
    }

    // The icon stands left of the content: the content template gets an icon presenter before it.
    private void ShowIcon()
    {
        if (Icon is null)
        {
            ClearValue(ContentTemplateProperty);
            return;
        }
        var row = new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));
        row.SetValue(System.Windows.Controls.StackPanel.OrientationProperty, System.Windows.Controls.Orientation.Horizontal);
        var icon = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        icon.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty,
            new Binding(nameof(Icon)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        icon.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var text = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        text.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty, new Binding());
        text.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(icon);
        row.AppendChild(text);
        ContentTemplate = new DataTemplate { VisualTree = row };
    }
}

/// <summary>An on/off switch: a checkable button.</summary>
public class ToggleSwitch : ToggleButton
{
}

/// <summary>A text box that shows a grey hint while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata("", (d, _) => ((TextBox)d)._hint?.InvalidateVisual()));

    private Hint? _hint;
    private AdornerLayer? _layer;

    public TextBox()
    {
        // The hint is drawn by an adorner; it moves to the adorner layer of wherever the box is loaded.
        Loaded += (_, _) =>
        {
            _layer = AdornerLayer.GetAdornerLayer(this);
            _layer?.Add(_hint ??= new Hint(this));
        };
        Unloaded += (_, _) => _layer?.Remove(_hint);
    }

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }

    protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        _hint?.InvalidateVisual();
    }

    private sealed class Hint : Adorner
    {
        private readonly TextBox _box;

        public Hint(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_box.Text.Length > 0) return;
            var text = new FormattedText(_box.PlaceholderText, CultureInfo.CurrentUICulture, _box.FlowDirection,
                new Typeface(_box.FontFamily, _box.FontStyle, _box.FontWeight, _box.FontStretch), _box.FontSize,
                Brushes.Gray, VisualTreeHelper.GetDpi(_box).PixelsPerDip);
            dc.DrawText(text, new Point(_box.BorderThickness.Left + _box.Padding.Left + 2, (_box.ActualHeight - text.Height) / 2));
        }
    }
}

/// <summary>A glyph of the Segoe Fluent Icons font.</summary>
public class SymbolIcon : System.Windows.Controls.TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.ArrowSync24, (d, _) => ((SymbolIcon)d).Paint()));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        Paint();
    }

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    private void Paint() => Text = Symbol switch
    {
        SymbolRegular.ArrowSync24 => "\uE895",
        SymbolRegular.FolderOpen24 => "\uE838",
        SymbolRegular.Globe24 => "\uE774",
        _ => "\uE962",
    };
}

/// <summary>An icon that shows an image source.</summary>
public class ImageIcon : System.Windows.Controls.Image
{
}

/// <summary>A window's title bar: its icon and title, the content placed in it on the right, then minimise and close.</summary>
[ContentProperty(nameof(TrailingContent))]
public class TitleBar : System.Windows.Controls.DockPanel
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata("", (d, e) => ((TitleBar)d)._title.Text = (string)e.NewValue));

    private readonly System.Windows.Controls.TextBlock _title = new() { Margin = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.ContentPresenter _icon = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.ContentPresenter _trailing = new();

    public TitleBar()
    {
        // Right-docked children line up from the edge inwards: close, minimise, then the trailing content.
        Caption("\uE8BB", w => w.Close());
        Caption("\uE921", w => w.WindowState = WindowState.Minimized);
        SetDock(_trailing, System.Windows.Controls.Dock.Right);
        Children.Add(_trailing);
        SetDock(_icon, System.Windows.Controls.Dock.Left);
        Children.Add(_icon);
        Children.Add(_title);
        // Dragging the bar moves the window.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) Window.GetWindow(this)?.DragMove();
        };
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }

    public object? TrailingContent { get => _trailing.Content; set => _trailing.Content = value; }

    public object? Icon { get => _icon.Content; set => _icon.Content = value; }

    private void Caption(string glyph, Action<Window> action)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = glyph, Width = 46, FontSize = 10, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
        };
        button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextFillColorPrimaryBrush");
        button.Click += (_, _) => { if (Window.GetWindow(this) is { } window) action(window); };
        SetDock(button, System.Windows.Controls.Dock.Right);
        Children.Add(button);
    }
}

/// <summary>Wpf.Ui's message box window; TallaFen only names it.</summary>
public class MessageBox : Window
{
}

/*
 * Builds borderless WPF dialog windows on one shared base class. The base constructor assembles a
 * rounded frame with a draggable title bar above a `Body` grid, then each subclass fills `Body`
 * using the static helpers `Glyph`, `MakeButton`, `Banner` and `Text`. Dialogs report their
 * outcome by setting `DialogResult`, and the entry dialogs store parsed input in a property for
 * the caller to read afterwards. Input errors are shown in a nested `NoticeWindow` and leave the
 * dialog open. `PairWindow` adds a linked cancellation source that closes the dialog as declined
 * on cancellation or after a 90-second timeout.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Localka;

/// <summary>
/// Borderless dialogs for Localka: a rounded body, a draggable title bar with its own close
/// button and colours taken from the theme resources.
/// </summary>
public class ModernDialog : Window
{
    /// <summary>The draggable title-bar height.</summary>
    public const double TitleBarHeight = 44;

    /// <summary>
    /// Content area that subclasses fill; it sits in the second grid row, below the title bar, and
    /// the margin insets everything they add.
    /// </summary>
    protected readonly Grid Body = new()
    {
        Margin = new Thickness(26, 22, 26, 24),
    };

    public ModernDialog(Window owner, string title, double width, double height)
    {
        Owner = owner;
        Title = title;
        Width = width;
        Height = height;
        // Setting the minimum size to the requested size, together with NoResize, fixes the dialog
        // at its constructor dimensions.
        MinWidth = width;
        MinHeight = height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Looks up the implicit style keyed by the Window type, because subclasses would otherwise
        // search for a style keyed by their own type and find none.
        SetResourceReference(StyleProperty, typeof(Window));

        // Rounded edges.
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true,
        };
        // A resource reference rather than a fixed brush, so the border follows a change of theme
        // resources at runtime.
        frame.SetResourceReference(Border.BorderBrushProperty, "Line");

        var grid = new Grid();
        // Row 0 is the fixed 44-unit title bar; row 1 takes all remaining height for `Body`.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(TitleBarHeight) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Only the top corners are rounded, so the bar follows the frame's 12-unit corner radius.
        var titleBar = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0) };
        titleBar.SetResourceReference(BackgroundProperty, "Top");
        var titleGrid = new Grid();
        // Column 0 stretches to hold the caption, and column 1 is sized to the close button, which
        // keeps the button at the right edge.
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition());
        titleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Long titles are cut with an ellipsis instead of pushing the close button out of the bar.
        var caption = new TextBlock
        {
            Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(20, 0, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var close = new Button { Content = Glyph("\uE8BB", 10), ToolTip = "Закрыть" };
        close.SetResourceReference(StyleProperty, "CaptionClose");
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 1);

        titleGrid.Children.Add(caption);
        titleGrid.Children.Add(close);
        titleBar.Child = titleGrid;
        titleBar.MouseLeftButtonDown += (_, e) =>
        {
            // Drag starts only when the press lands on the bar, its grid or the caption, so
            // pressing the close button is never turned into a window move.
            if (e.OriginalSource == titleBar || e.OriginalSource == titleGrid
                || e.OriginalSource == caption)
            {
                DragMove();
            }
        };
        grid.Children.Add(titleBar);

        Grid.SetRow(Body, 1);
        grid.Children.Add(Body);
        frame.Child = grid;
        Content = frame;

        // Escape closes the dialog.
        PreviewKeyDown += (_, e) =>
        {
            // PreviewKeyDown tunnels from the window down, so Escape reaches this handler before a
            // focused TextBox can handle it.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                Close();
            }
        };
    }

    /// <summary>
    /// Renders a single icon character in the themed "IconFont" family, centred for use inside
    /// buttons and banners.
    /// </summary>
    internal static TextBlock Glyph(string glyph, double size = 14)
    {
        var block = new TextBlock
        {
            Text = glyph, FontSize = size, VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        block.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        return block;
    }

    /// <summary>A button with optional glyph before the text.</summary>
    internal static Button MakeButton(string text, RoutedEventHandler click, bool primary = false, string? glyph = null)
    {
        // The 8-unit right margin spaces buttons that are placed next to each other in horizontal
        // rows.
        var button = new Button { Margin = new Thickness(0, 0, 8, 0) };
        if (primary)
        {
            button.SetResourceReference(StyleProperty, "Primary");
        }
        // A glyph-less button gets the plain string as content and leaves all text colour to the
        // button style.
        if (glyph == null)
        {
            button.Content = text;
        }
        else
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = Glyph(glyph);
            if (primary)
            {
                // For primary buttons, the icon and the label are each set to white directly,
                // because these separate TextBlocks carry their own foreground.
                icon.Foreground = Brushes.White;
            }
            var label = new TextBlock
            {
                Text = text, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
            };
            if (primary)
            {
                label.Foreground = Brushes.White;
            }
            panel.Children.Add(icon);
            panel.Children.Add(label);
            button.Content = panel;
        }
        // The handler is attached here, so callers pass their click logic in rather than wiring
        // the button afterwards.
        button.Click += click;
        return button;
    }

    /// <summary>A warning note with a leading glyph.</summary>
    internal static Border Banner(string text, string glyph = "\uE7BA")
    {
        // The auto-width column holds the icon and the star column gives the message the rest of
        // the width to wrap in.
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Glyph(glyph, 16);
        // Top alignment with a 1-unit top margin keeps the icon level with the first line of a
        // message that wraps over several lines.
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 1, 12, 0);
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
        var message = new TextBlock { Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(message, 1);
        panel.Children.Add(icon);
        panel.Children.Add(message);
        var border = new Border
        {
            Child = panel, CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 16),
            BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(BackgroundProperty, "WarningSoft");
        border.SetResourceReference(Border.BorderBrushProperty, "WarningLine");
        return border;
    }

    /// <summary>
    /// Produces wrapping text with a 14-unit bottom gap, so blocks stacked in a StackPanel are
    /// spaced apart without extra margins.
    /// </summary>
    internal static TextBlock Text(string text, double size = 14, bool muted = false)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        };
        // Muted text takes its colour from the "Muted" resource; otherwise the inherited
        // foreground applies.
        if (muted)
        {
            block.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        }
        return block;
    }
}

/// <summary>
/// A message window with a single confirm button.
/// </summary>
public sealed class NoticeWindow : ModernDialog
{
    public NoticeWindow(Window owner, string message)
        : base(owner, "Локалка", 520, 310)
    {
        var grid = new Grid();
        // A RowDefinition with no height is star-sized, so the scroller fills whatever height the
        // auto-sized button row leaves.
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Long messages wrap and scroll rather than pushing the OK button off-screen.
        var scroll = new ScrollViewer { Content = Text(message), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        grid.Children.Add(scroll);
        // Setting DialogResult closes a window shown with ShowDialog and returns true to the
        // caller.
        var ok = MakeButton("Понятно", (_, _) => DialogResult = true, primary: true);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Margin = new Thickness(0, 16, 0, 0);
        // IsDefault lets Enter trigger the button from anywhere in the window.
        ok.IsDefault = true;
        Grid.SetRow(ok, 1);
        grid.Children.Add(ok);
        Body.Children.Add(grid);
    }
}

/// <summary>Manual address entry — connect to another computer by its address.</summary>
public sealed class AddressWindow : ModernDialog
{
    /// <summary>
    /// `Address` returns the raw text of this box, exactly as typed.
    /// </summary>
    private readonly TextBox input = new();
    public string Address => input.Text;

    /// <summary>
    /// The owner is the application's main window, not a caller-supplied window.
    /// </summary>
    public AddressWindow() : base(Application.Current.MainWindow, "Подключение по IP", 530, 300)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Адрес другого компьютера", 19));
        panel.Children.Add(Text("Он указан в настройках Локалки → «Сеть». Например: 192.168.1.5:45832", 13, muted: true));
        panel.Children.Add(input);

        var go = MakeButton("Продолжить", (_, _) =>
        {
            try
            {
                // Called only to validate the text; the parsed value is discarded and the caller
                // reads the unparsed `Address`.
                Lan.ParseAddress(input.Text);
                DialogResult = true;
            }
            catch (ArgumentException exception)
            {
                // An ArgumentException shows its message in a nested notice, and the dialog stays
                // open for correction; other exception types are not caught here.
                new NoticeWindow(this, exception.Message).ShowDialog();
            }
        }, primary: true);
        go.IsDefault = true;
        go.HorizontalAlignment = HorizontalAlignment.Left;
        go.Margin = new Thickness(0, 18, 0, 0);
        panel.Children.Add(go);

        Body.Children.Add(panel);
        // Focus is set on Loaded because the text box cannot take focus before the window is
        // shown.
        Loaded += (_, _) => input.Focus();
    }
}

/// <summary>
/// Paste an invite code to connect to another computer over the internet.
/// </summary>
public sealed class InviteEntryWindow : ModernDialog
{
    private readonly TextBox input;
    /// <summary>
    /// Stays null until `Connect` parses successfully, so it is meaningful only after the dialog
    /// returns true.
    /// </summary>
    public InviteCode Code { get; private set; } = null!;

    public InviteEntryWindow(Window owner) : base(owner, "Подключение по коду", 600, 400)
    {
        // With AcceptsReturn on, Enter inside the box inserts a line break instead of triggering
        // the default Connect button.
        input = new TextBox
        {
            TextWrapping = TextWrapping.Wrap, AcceptsReturn = true,
            MinHeight = 92, VerticalContentAlignment = VerticalAlignment.Top,
        };

        var panel = new StackPanel();
        panel.Children.Add(Text("Вставьте код приглашения", 19));
        panel.Children.Add(Text("Владелец другого компьютера создаёт код в настройках Локалки, на вкладке «Интернет», и присылает его вам. Код действует ограниченное время.", 13, muted: true));
        panel.Children.Add(input);

        // Both handlers are methods of this class; Connect is listed first in the row despite
        // being created second.
        var paste = MakeButton("Вставить из буфера", Paste, glyph: "\uE77F");
        var connect = MakeButton("Подключиться", Connect, primary: true, glyph: "\uE71B");
        connect.IsDefault = true;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        row.Children.Add(connect);
        row.Children.Add(paste);
        panel.Children.Add(row);

        Body.Children.Add(panel);
        Loaded += (_, _) => input.Focus();
    }

    private void Paste(object sender, RoutedEventArgs e)
    {
        try
        {
            // Text is replaced only when the clipboard holds text, so pasting an image or an empty
            // clipboard leaves the box unchanged.
            if (Clipboard.ContainsText())
            {
                input.Text = Clipboard.GetText();
            }
        }
        catch (Exception exception)
        {
            // Clipboard access can throw, so every exception is shown as a notice instead of
            // escaping the click handler.
            new NoticeWindow(this, exception.Message).ShowDialog();
        }
    }

    private void Connect(object sender, RoutedEventArgs e)
    {
        try
        {
            // `Code` is assigned only when parsing succeeds, and the dialog closes only in that
            // case.
            Code = InviteCode.Parse(input.Text);
            DialogResult = true;
        }
        catch (ArgumentException exception)
        {
            new NoticeWindow(this, exception.Message).ShowDialog();
        }
    }
}

/// <summary>Shows a freshly created invite code with a copy button.</summary>
public sealed class InviteCodeWindow : ModernDialog
{
    public InviteCodeWindow(Window owner, string code, InviteInfo info) : base(owner, "Код приглашения", 640, 520)
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Код готов", 21));
        panel.Children.Add(Banner("Кто угодно с этим кодом может запросить доступ к вашим общим папкам. Передавайте его лично или в личной переписке и не публикуйте."));

        var field = new TextBox
        {
            Text = code, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 96, FontFamily = new FontFamily("Consolas"),
            FontSize = 13, VerticalContentAlignment = VerticalAlignment.Top,
        };
        panel.Children.Add(field);
        // The expiry time is converted to local time and printed day-first with a 24-hour clock,
        // followed by the `Uses` count.
        panel.Children.Add(Text($"Действует до {info.Expires.ToLocalTime():dd.MM.yyyy HH:mm} · подключений: {info.Uses}", 12, muted: true));

        var copy = MakeButton("Скопировать код", (_, _) =>
        {
            try
            {
                // The copy is followed by selecting the field text, which shows that the whole
                // code was taken.
                Clipboard.SetText(code);
                field.SelectAll();
            }
            catch (Exception exception)
            {
                new NoticeWindow(this, exception.Message).ShowDialog();
            }
        }, primary: true, glyph: "\uE8C8");
        var done = MakeButton("Готово", (_, _) => DialogResult = true);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(copy);
        row.Children.Add(done);
        panel.Children.Add(row);
        panel.Children.Add(Text("Код показывается один раз. Если он потерялся — отзовите его и создайте новый.", 12, muted: true));

        Body.Children.Add(panel);
    }
}

/// <summary>The device pairing window: shows the code, invites the other side to verify it.</summary>
public sealed class PairWindow : ModernDialog
{
    /// <summary>
    /// Linked to the caller's token, so this source is cancelled by the caller, by the 90-second
    /// timer or by the Closed handler below.
    /// </summary>
    private readonly CancellationTokenSource stop;
    private readonly TextBlock state;
    private readonly Button accept;
    /// <summary>
    /// Set once a final result is chosen, so a late cancellation callback cannot override an
    /// accepted dialog.
    /// </summary>
    private bool finished;

    /// <summary>
    /// The constructor is private; `Incoming` and `Outgoing` choose the direction and supply the
    /// prompt.
    /// </summary>
    private PairWindow(Window owner, PairPrompt prompt, bool incoming, CancellationToken token)
        : base(owner, incoming ? "Запрос на подключение" : "Подтвердите устройство", 570, 490)
    {
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Don't let a stuck request keep the window on screen indefinitely.
        stop.CancelAfter(TimeSpan.FromSeconds(90));

        var panel = new StackPanel();
        panel.Children.Add(Text(incoming ? prompt.Name + " хочет подключиться" : "Подключение к «" + prompt.Name + "»", 21));
        // Remote prompts get an extra warning banner above the address text.
        if (prompt.Remote)
        {
            panel.Children.Add(Banner("Запрос пришёл из интернета, а не из вашей локальной сети. Подключайтесь только если вы сами отправили код приглашения этому человеку."));
        }
        panel.Children.Add(Text(incoming
            ? "Адрес: " + prompt.Address + ". Разрешение откроет все ваши общие папки для просмотра и скачивания на срок до 8 часов."
            : "На другом компьютере появился запрос. Попросите владельца сверить код и разрешить доступ.", 13, muted: true));

        var codePanel = new Border
        {
            CornerRadius = new CornerRadius(14), Padding = new Thickness(20),
            Margin = new Thickness(0, 8, 0, 20),
            Child = new TextBlock
            {
                Text = prompt.Code, FontFamily = new FontFamily("Consolas"), FontSize = 32,
                FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
            },
        };
        codePanel.SetResourceReference(BackgroundProperty, "Card");
        panel.Children.Add(codePanel);
        panel.Children.Add(Text("Код должен совпасть на ОБОИХ компьютерах. Если он отличается или вы не узнаёте запрос — отмените подключение.", 14));

        // `Outgoing` later rewrites this status line with the pairing result or an error.
        state = Text(incoming ? "Подтверждайте только после сверки кода." : "Ожидаем разрешение владельца…", 13, muted: true);
        panel.Children.Add(state);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        accept = MakeButton(incoming ? "Код совпадает · разрешить" : "Код совпадает · подключиться",
            (_, _) => { finished = true; DialogResult = true; }, primary: true, glyph: "\uE73E");
        // An incoming request can be accepted at once; for an outgoing one the button stays
        // disabled until `PairAsync` in `Outgoing` reports true.
        accept.IsEnabled = incoming;
        row.Children.Add(accept);
        // Declining only sets DialogResult to false; once the window closes, IsVisible turns false
        // and the cancellation callback then does nothing.
        row.Children.Add(MakeButton(incoming ? "Отклонить" : "Отмена", (_, _) => DialogResult = false));
        panel.Children.Add(row);

        Body.Children.Add(panel);

        // On cancellation or timeout, close the dialog as declined.
        var cancellation = stop.Token.Register(() => Dispatcher.BeginInvoke(() =>
        {
            // The IsVisible check skips windows that have already closed, and the `finished` check
            // leaves an accepted result in place.
            if (IsVisible && !finished)
            {
                finished = true;
                DialogResult = false;
            }
        }));
        // Cancelling on close stops a pending `PairAsync` in `Outgoing`, and disposing the
        // registration detaches the callback from the source.
        Closed += (_, _) => { stop.Cancel(); cancellation.Dispose(); };
    }

    /// <summary>Someone else asked to browse this computer's shares.</summary>
    public static PairWindow Incoming(Window owner, PairPrompt prompt, CancellationToken token)
    {
        return new PairWindow(owner, prompt, incoming: true, token);
    }

    /// <summary>This PC asked to browse another one's shares.</summary>
    public static PairWindow Outgoing(Window owner, PeerClient client, CancellationToken token)
    {
        // The prompt is built from the client: its name, the host and port (Authority) of its base
        // address, its code, and Remote set to false.
        var dialog = new PairWindow(owner,
            new PairPrompt(client.Info.Name, client.Http.BaseAddress.Authority, client.Code, false),
            incoming: false, token);
        // Pairing starts only once the window has loaded, that is, after the caller shows it.
        dialog.Loaded += async (_, _) =>
        {
            try
            {
                // Uses the dialog's own token, so closing the window, the 90-second timeout or the
                // caller's token each end the wait.
                var result = await client.PairAsync(dialog.stop.Token);
                // If the window closed while waiting, its controls are left untouched.
                if (!dialog.IsVisible)
                {
                    return;
                }
                // A false result keeps accept disabled, so the user can then only cancel.
                dialog.accept.IsEnabled = result;
                dialog.state.Text = result
                    ? "Владелец разрешил доступ. Подтвердите совпадение кода."
                    : "Запрос отклонён или истекло время ожидания.";
            }
            catch (Exception exception)
            {
                if (dialog.IsVisible)
                {
                    // An OperationCanceledException covers the timeout and the caller's
                    // cancellation and gets a fixed message; any other error shows its own
                    // message.
                    dialog.state.Text = exception is OperationCanceledException
                        ? "Время ожидания истекло." : exception.Message;
                }
            }
        };
        return dialog;
    }
}

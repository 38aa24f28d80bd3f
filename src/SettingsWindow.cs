/*
 * Builds a tabbed settings dialog covering theme, shared folders, download folder, access
 * sessions, internet invites and network addresses. Page adds each tab in creation order and
 * returns the panel to fill. Edits write into `main.Settings`, push live values to `main.Server`
 * where they apply, then call `main.SaveSettings`. The folder, session and invite lists are
 * cleared and rebuilt by their Refresh methods after every change. A two-second timer keeps the
 * session list current while the window is open. The static `OpenFolder` and `Reveal` helpers are
 * also called from the downloads window.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Localka;

public sealed class SettingsWindow : ModernDialog
{
    private readonly MainWindow main;
    private readonly TabControl tabs = new();
    private readonly StackPanel folderRows = new();
    private readonly StackPanel sessionRows = new();
    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so its handler can rebuild controls directly. The
    /// two-second interval lets expired or newly granted sessions appear without user action.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };
    private readonly TextBlock downloadFolderText = Text("", 13, true);
    /// <summary>
    /// These two controls are assigned in the constructor and read later by CreateInvite and
    /// RefreshInvites. The toggle's checked state decides whether invites are offered and listed.
    /// </summary>
    private readonly CheckBox internetToggle;
    private readonly TextBox publicAddress;
    private readonly StackPanel inviteRows = new();

    public SettingsWindow(MainWindow main) : base(main, "Настройки", 760, 590)
    {
        this.main = main;
        // Tabs are added before any Page call, and pages appear in call order. SelectTab indices
        // therefore run from 0 for appearance to 5 for network.
        Body.Children.Add(tabs);

        var appearance = Page("Оформление");
        appearance.Children.Add(Text("Внешний вид", 22));
        appearance.Children.Add(Text("Выберите тему. Изменения сразу применяются ко всем окнам и сохраняются после закрытия программы.", 13, true));
        var themes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 24) };
        themes.Children.Add(MakeButton("Тёмная тема", (_, _) => main.SetTheme(true), true, "\uE708"));
        themes.Children.Add(MakeButton("Светлая тема", (_, _) => main.SetTheme(false), glyph: "\uE706"));
        appearance.Children.Add(themes);
        appearance.Children.Add(Text("Локалка 2", 17));
        appearance.Children.Add(Text("Файлы рядом. Без облака и регистрации.\nНастройки, подключения и загрузки живут в отдельных окнах.", 13, true));

        var folders = Page("Общие папки");
        folders.Children.Add(Text("Чем вы делитесь", 22));
        folders.Children.Add(Text("Эти папки видны только пользователям, подключение которых вы разрешили. Их список сохраняется; разрешения на подключение — нет.", 13, true));
        folders.Children.Add(AlignLeft(MakeButton("Добавить папку", AddFolder, true, "\uE710")));
        folderRows.Margin = new Thickness(0, 20, 0, 0);
        folders.Children.Add(folderRows);

        var downloads = Page("Загрузки");
        downloads.Children.Add(Text("Куда сохранять файлы", 22));
        downloads.Children.Add(Text("Скачанный файл сохраняется под тем же именем, что и на другом компьютере. Если такой файл уже есть, к имени добавляется номер — ничего не перезаписывается.", 13, true));
        downloadFolderText.Margin = new Thickness(0, 0, 0, 12);
        downloads.Children.Add(downloadFolderText);
        var downloadButtons = new StackPanel { Orientation = Orientation.Horizontal };
        downloadButtons.Children.Add(MakeButton("Выбрать папку", ChooseDownloadFolder, true, "\uE8B7"));
        downloadButtons.Children.Add(MakeButton("Открыть папку", (_, _) => OpenFolder(main.Settings.ResolveDownloadFolder()), glyph: "\uE838"));
        // Clearing DownloadFolder hands the choice back to ResolveDownloadFolder, whose result is
        // then shown.
        downloadButtons.Children.Add(MakeButton("По умолчанию", (_, _) =>
        {
            main.Settings.DownloadFolder = null;
            main.SaveSettings();
            RefreshDownloadFolder();
        }));
        downloads.Children.Add(downloadButtons);

        var sharing = Page("Доступ");
        sharing.Children.Add(Text("Разрешённые подключения", 22));
        sharing.Children.Add(Text("Разрешение действует до 8 часов или до закрытия программы. Отзыв немедленно прерывает текущие передачи. Скачанные копии остаются у получателей.", 13, true));
        var accept = new CheckBox { Content = "Принимать новые запросы на подключение", IsChecked = main.Settings.AcceptRequests };
        // The checkbox updates the stored setting and the running server's access object before
        // persisting, so the change takes effect without a restart.
        accept.Click += (_, _) =>
        {
            main.Settings.AcceptRequests = accept.IsChecked == true;
            main.Server.Access.AcceptRequests = main.Settings.AcceptRequests;
            main.SaveSettings();
        };
        sharing.Children.Add(accept);
        sharing.Children.Add(AlignLeft(MakeButton("Отозвать все разрешения", (_, _) =>
        {
            // The list is rebuilt immediately rather than waiting up to two seconds for the timer.
            main.Server.Access.RevokeAll();
            RefreshSessions();
        }, glyph: "\uE72E")));
        sessionRows.Margin = new Thickness(0, 16, 0, 0);
        sharing.Children.Add(sessionRows);
        sharing.Children.Add(Text("HTTPS шифрует передачу. Сверка кода защищает первое подключение от подмены. Не подтверждайте незнакомые запросы. Абсолютной гарантии защиты от взлома нет.", 12, true));

        var internet = Page("Интернет");
        internet.Children.Add(Text("Доступ из интернета", 22));
        internet.Children.Add(Banner("Пока переключатель выключен, Локалка отвечает только компьютерам из вашей локальной сети. Включайте доступ, только если понимаете, что делаете.", glyph: "\uE7BA"));
        internet.Children.Add(Text("Включённый доступ сам по себе ничего не открывает: подключиться сможет лишь тот, кому вы отправили код приглашения. Каждое подключение всё так же подтверждается вами и сверяется по коду.", 13, true));
        internetToggle = new CheckBox { Content = "Разрешить подключения из интернета", IsChecked = main.Settings.AllowInternet };
        // Invites are refreshed because RefreshInvites shows only a disabled notice while the
        // toggle is off.
        internetToggle.Click += (_, _) =>
        {
            main.Settings.AllowInternet = internetToggle.IsChecked == true;
            main.Server.AllowInternet = main.Settings.AllowInternet;
            main.SaveSettings();
            RefreshInvites();
        };
        internet.Children.Add(internetToggle);
        internet.Children.Add(Text("Внешний адрес этого компьютера", 17));
        internet.Children.Add(Text("Адрес, по которому вас видно снаружи: белый IP или имя динамического DNS, и порт, проброшенный на роутере. Он попадает в код приглашения.", 13, true));
        publicAddress = new TextBox { Text = main.Settings.PublicAddress ?? "", Margin = new Thickness(0, 0, 0, 10) };
        // The trimmed address is saved when the box loses focus. CreateInvite also saves it itself
        // before building a code.
        publicAddress.LostFocus += (_, _) =>
        {
            main.Settings.PublicAddress = publicAddress.Text.Trim();
            main.SaveSettings();
        };
        internet.Children.Add(publicAddress);
        internet.Children.Add(AlignLeft(MakeButton("Создать код приглашения", CreateInvite, true, "\uE710")));
        inviteRows.Margin = new Thickness(0, 18, 0, 0);
        internet.Children.Add(inviteRows);
        internet.Children.Add(AlignLeft(MakeButton("Отозвать все приглашения", (_, _) =>
        {
            main.Server.Invites.RevokeAll();
            RefreshInvites();
        }, glyph: "\uE72E")));
        internet.Children.Add(Text("Как пробросить порт", 17));
        internet.Children.Add(Text("В настройках роутера направьте внешний TCP-порт на локальный адрес этого компьютера и порт 45832 (он указан на вкладке «Сеть»). Разрешите Локалке доступ в брандмауэре Windows. У некоторых провайдеров белого IP нет — тогда проброс не сработает и понадобится VPN между вашими сетями.", 13, true));
        internet.Children.Add(Text("Отзыв приглашения закрывает доступ новым подключениям, а уже выданные разрешения отзываются на вкладке «Доступ».", 12, true));

        var network = Page("Сеть");
        network.Children.Add(Text("Адрес этого компьютера", 22));
        // The address box is filled once from `main.Addresses` and is not updated while the window
        // stays open.
        var addressBox = new TextBox { Text = main.Addresses, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 16) };
        network.Children.Add(addressBox);
        network.Children.Add(AlignLeft(MakeButton("Скопировать адреса", (_, _) =>
        {
            // A clipboard failure is reported through Notice instead of escaping the click
            // handler.
            try { Clipboard.SetText(main.Addresses); }
            catch (Exception error) { main.Notice(error.Message); }
        }, glyph: "\uE8C8")));
        network.Children.Add(Text("Если устройства не находятся", 17));
        network.Children.Add(Text("Нажмите «Сканировать сеть» в списке устройств — Локалка опросит адреса вашей подсети по порту 45832.\n\nРазрешите Локалке доступ в частной сети в брандмауэре Windows. Автопоиск использует UDP 45831; файлы передаются по HTTPS на показанном порту.\n\nГостевая Wi-Fi-сеть, изоляция клиентов или VPN могут мешать обмену. Используйте «По IP-адресу» и убедитесь, что на обоих компьютерах стоит Локалка 2.", 13, true));

        // All four lists are filled once before the timer starts, so the session tab is not empty
        // for the first two seconds.
        RefreshFolders();
        RefreshSessions();
        RefreshDownloadFolder();
        RefreshInvites();
        timer.Tick += (_, _) => RefreshSessions();
        timer.Start();
        // Stopping the timer on close ends the periodic rebuilds of this window's session list.
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Sets the alignment in place and returns the same element, so it can wrap a control inline
    /// inside Children.Add.
    /// </summary>
    private static FrameworkElement AlignLeft(FrameworkElement element)
    {
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }

    /// <summary>
    /// Creates an invite only when internet access is checked; otherwise it explains why and stops.
    /// The invite gets a 24-hour span and a count argument of 3. The list is refreshed before the
    /// modal code window opens, so it is already current behind it. Any exception from creation is
    /// shown through Notice.
    /// </summary>
    private void CreateInvite(object sender, RoutedEventArgs e)
    {
        if (internetToggle.IsChecked != true)
        {
            main.Notice("Сначала включите доступ из интернета — иначе код работать не будет.");
            return;
        }
        main.Settings.PublicAddress = publicAddress.Text.Trim();
        main.SaveSettings();
        try
        {
            var (invite, code) = main.Server.CreateInvite("Приглашение", publicAddress.Text, TimeSpan.FromHours(24), 3);
            RefreshInvites();
            new InviteCodeWindow(this, code, invite).ShowDialog();
        }
        catch (Exception error)
        {
            main.Notice(error.Message);
        }
    }

    /// <summary>
    /// Rebuilds the invite cards from `main.Server.Invites`, with the earliest expiry first. Each
    /// Revoke button captures its own invite and rebuilds the list after revoking. The emptiness
    /// check after the loop works because, once the toggle is known to be on, only invite cards are
    /// added. When none were added, a message says no one can connect from outside.
    /// </summary>
    private void RefreshInvites()
    {
        inviteRows.Children.Clear();
        if (internetToggle.IsChecked != true)
        {
            inviteRows.Children.Add(Text("Доступ из интернета выключен. Коды приглашений не действуют.", 13, true));
            return;
        }
        foreach (var invite in main.Server.Invites.All().OrderBy(i => i.Expires))
        {
            var panel = new StackPanel();
            panel.Children.Add(Text(invite.Label + " · " + invite.Id, 15));
            // Expiry is stored in a form converted with ToLocalTime and shown as day.month plus
            // hours:minutes.
            panel.Children.Add(Text($"Действует до {invite.Expires.ToLocalTime():dd.MM HH:mm} · осталось подключений: {invite.Uses}", 12, true));
            panel.Children.Add(AlignLeft(MakeButton("Отозвать", (_, _) =>
            {
                main.Server.Invites.Revoke(invite.Id);
                RefreshInvites();
            }, glyph: "\uE8BB")));
            inviteRows.Children.Add(Card(panel));
        }
        if (inviteRows.Children.Count == 0)
        {
            inviteRows.Children.Add(Text("Активных приглашений нет — снаружи подключиться никто не может.", 13, true));
        }
    }

    private void RefreshDownloadFolder()
    {
        downloadFolderText.Text = "Текущая папка: " + main.Settings.ResolveDownloadFolder();
    }

    /// <summary>
    /// Cancelling the folder picker leaves the setting unchanged. The picker opens at the currently
    /// resolved folder.
    /// </summary>
    private void ChooseDownloadFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Куда сохранять скачанные файлы", Multiselect = false, InitialDirectory = main.Settings.ResolveDownloadFolder() };
        if (dialog.ShowDialog(this) != true) return;
        main.Settings.DownloadFolder = dialog.FolderName;
        main.SaveSettings();
        RefreshDownloadFolder();
    }

    /// <summary>
    /// Shell execution lets Windows open the path with its default handler, which opens a directory
    /// in Explorer. Win32, IO and invalid-operation failures are swallowed silently, and any other
    /// exception type propagates to the caller.
    /// </summary>
    internal static void OpenFolder(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or InvalidOperationException) { }
    }

    /// <summary>
    /// For an existing file, Explorer opens with that file selected, and the path is quoted so
    /// spaces survive. For a missing file, the containing folder opens instead: for example,
    /// C:\Dl\a.txt opens C:\Dl. When GetDirectoryName returns null, as for a root path, the path
    /// itself is used. ArgumentException is also swallowed here because GetDirectoryName can throw
    /// it for malformed paths.
    /// </summary>
    internal static void Reveal(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
            }
            else
            {
                OpenFolder(Path.GetDirectoryName(path) ?? path);
            }
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or IOException or ArgumentException or InvalidOperationException) { }
    }

    /// <summary>
    /// Each page sits inside its own ScrollViewer, so long tabs such as Internet scroll
    /// independently.
    /// </summary>
    private StackPanel Page(string name)
    {
        var panel = new StackPanel { Margin = new Thickness(2, 24, 12, 0) };
        tabs.Items.Add(new TabItem
        {
            Header = name,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        });
        return panel;
    }

    public void SelectTab(int tab)
    {
        tabs.SelectedIndex = tab;
    }

    /// <summary>
    /// As an async void handler, any exception would reach the dispatcher, so everything after the
    /// picker is caught and shown through Notice. The list is rebuilt before awaiting
    /// SharesChangedAsync, so the new folder appears even if that notification fails.
    /// </summary>
    private async void AddFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Выберите папку для общего доступа", Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            main.Store.Add(dialog.FolderName);
            RefreshFolders();
            await main.SharesChangedAsync();
        }
        catch (Exception error)
        {
            main.Notice(error.Message);
        }
    }

    /// <summary>
    /// Each "Закрыть доступ" button captures its folder's Id. It removes that folder, rebuilds the
    /// list, then awaits the share-change notification, reporting any failure through Notice.
    /// </summary>
    private void RefreshFolders()
    {
        folderRows.Children.Clear();
        var folders = main.Store.All();
        foreach (var folder in folders)
        {
            var panel = new StackPanel();
            panel.Children.Add(Text(folder.Name, 15));
            panel.Children.Add(Text(folder.Path, 12, true));
            panel.Children.Add(AlignLeft(MakeButton("Закрыть доступ", async (_, _) =>
            {
                try { main.Store.Remove(folder.Id); RefreshFolders(); await main.SharesChangedAsync(); }
                catch (Exception error) { main.Notice(error.Message); }
            }, glyph: "\uE8BB")));
            folderRows.Children.Add(Card(panel));
        }
        if (folderRows.Children.Count == 0) folderRows.Children.Add(Text("Пока нет общих папок. Ваши файлы никому не видны.", 14, true));
    }

    /// <summary>
    /// The timer runs this every two seconds as well as after revokes, so every session card and
    /// button is re-created on each call. Each revoke button captures its own session Id.
    /// </summary>
    private void RefreshSessions()
    {
        sessionRows.Children.Clear();
        foreach (var session in main.Server.Access.All())
        {
            var panel = new StackPanel();
            panel.Children.Add(Text(session.Name + " · " + session.Address, 15));
            // Only hours and minutes of the local expiry are shown, without the date.
            panel.Children.Add(Text("Разрешение до " + session.Expires.ToLocalTime().ToString("HH:mm"), 12, true));
            panel.Children.Add(AlignLeft(MakeButton("Отозвать разрешение", (_, _) =>
            {
                main.Server.Access.Revoke(session.Id);
                RefreshSessions();
            }, glyph: "\uE72E")));
            sessionRows.Children.Add(Card(panel));
        }
        if (sessionRows.Children.Count == 0) sessionRows.Children.Add(Text("Активных разрешений нет.", 14, true));
    }

    private static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12)
        };
        // A resource reference instead of a fixed brush lets the card background follow theme
        // switches while the window is open.
        card.SetResourceReference(Control.BackgroundProperty, "Panel");
        return card;
    }
}

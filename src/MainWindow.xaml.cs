using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Localka;

public partial class MainWindow : Window
{
    internal ObservableCollection<TransferRow> Transfers { get; } = [];
    internal readonly ShareStore Store;
    internal readonly AppSettings Settings;
    internal readonly FileServer Server;
    internal string Addresses { get; private set; } = "Сервер запускается…";
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Dictionary<string, Device> manual = [];
    private readonly Dictionary<string, InviteCode> invites = [];
    private readonly Dictionary<string, PeerClient> clients = [];
    private readonly HashSet<Task> downloads = [];
    private List<FileRow> allFiles = [];
    private DeviceRow selected = new("self", "Этот компьютер", "Ваши общие папки", null, false);
    private string relative = "";
    private RemoteShare? share;
    private Discovery? discovery;
    private CancellationTokenSource? listing;
    private readonly CancellationTokenSource lifetime = new();
    private int loadVersion;
    private bool updating;
    private bool pairing, scanning, closing, closed;
    private Task? startup;
    private SettingsWindow? settingsWindow;
    private DownloadsWindow? downloadsWindow;

    private readonly bool preview;
    public MainWindow(bool preview = false)
    {
        this.preview = preview;
        Settings = preview ? new AppSettings { Dark = Theme.Dark } : AppSettings.Load();
        Store = new(preview ? Path.Combine(Path.GetTempPath(), "localka-preview-no-shares.json") : Path.Combine(AppSettings.DirectoryPath, "shares.json"));
        Server = new(preview ? null : AppSettings.DirectoryPath);
        InitializeComponent();
        SetResourceReference(StyleProperty, typeof(Window));
        Server.Access.AcceptRequests = Settings.AcceptRequests;
        Server.AllowInternet = Settings.AllowInternet;
        Server.Access.ConfirmAsync=async(prompt,token)=>await Dispatcher.InvokeAsync(()=>
            {
                if (closing || token.IsCancellationRequested) return false;
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal; // a minimized owner hides its dialog
                return PairWindow.Incoming(this, prompt, token).ShowDialog()==true;
            });
        timer.Tick += (_, _) => RefreshDevices();
        UpdateThemeGlyph();
        Loaded += async (_, _) =>
        {
            if (preview) { PreviewData(); return; }
            startup = StartAsync();
            await startup;
        };
    }

    private async Task StartAsync()
    {
        try
        {
            try { await Server.StartAsync(Store, Lan.DefaultPort); }
            catch (IOException) { await Server.StopAsync(); await Server.StartAsync(Store, 0); }
            if (closing) return;
            Addresses = string.Join("\n", Lan.Interfaces().Select(a => $"{a.Address}:{Server.Port}").Distinct());
            if (Addresses.Length == 0) Addresses = "Нет подключения к локальной сети";
            try { discovery = new(Server.Id, Server.Port); StatusText.Text = "Готово · поиск устройств в локальной сети"; }
            catch (Exception e) { StatusText.Text = "Автопоиск недоступен: " + e.Message + ". Используйте IP-адрес."; }
            RefreshDevices();
            timer.Start();
            await LoadAsync();
            if (Store.LoadWarning != null) Notice(Store.LoadWarning);
        }
        catch (Exception e) { Notice("Не удалось запустить сервер: " + e.Message); }
    }

    private void RefreshDevices()
    {
        if (closing || preview) return;
        var found = (discovery?.Devices.Values ?? Enumerable.Empty<Device>()).Concat(manual.Values).GroupBy(d => d.Id).
            Select(g => g.First()).OrderBy(d => d.Name).ToList();
        if (selected.Device != null && found.All(d => d.Id != selected.Id)) found.Add(selected.Device);
        var rows = new List<DeviceRow> { new("self", "Этот компьютер", Environment.MachineName, null, false) };
        rows.AddRange(found.Select(d => new DeviceRow(d.Id, d.Name, clients.TryGetValue(d.Id, out var c) && c.Authorized
            ? (invites.ContainsKey(d.Id) ? "● Подключено через интернет" : "● Подключено")
            : (invites.ContainsKey(d.Id) ? "По коду приглашения" : DateTime.UtcNow - d.Seen > TimeSpan.FromSeconds(20)
                ? "Доступность неизвестна" : "В сети · запросить доступ"), d, invites.ContainsKey(d.Id))));
        if (DeviceList.ItemsSource is List<DeviceRow> old && old.Select(d => (d.Id, d.Description)).SequenceEqual(rows.Select(d => (d.Id, d.Description))))
            return;
        updating = true;
        DeviceList.ItemsSource = rows;
        DeviceList.SelectedItem = rows.FirstOrDefault(d => d.Id == selected.Id);
        updating = false;
    }

    private async void DeviceSelected(object? sender, SelectionChangedEventArgs e)
    {
        if (updating || DeviceList.SelectedItem is not DeviceRow row || preview) return;
        if (pairing)
        {
            updating = true;
            DeviceList.SelectedItem = DeviceList.Items.Cast<DeviceRow>().FirstOrDefault(d => d.Id == selected.Id);
            updating = false;
            return;
        }
        loadVersion++;
        listing?.Cancel();
        selected = row;
        share = null;
        relative = "";
        ClearFiles();
        FolderList.ItemsSource = null;
        DeviceTitle.Text = row.Name;
        FolderOwner.Text = row.Name;
        DeviceSubtitle.Text = row.Device == null ? "Папки, которыми вы делитесь" : "Доступ после подтверждения владельца";
        DisconnectButton.Visibility = Visibility.Collapsed;
        if (row.Device != null && !await EnsureConnectedAsync(row)) return;
        await LoadAsync();
    }

    private async Task<bool> EnsureConnectedAsync(DeviceRow row)
    {
        if (clients.TryGetValue(row.Id, out var existing) && existing.Authorized) return true;
        pairing = true;
        PeerClient? client = existing;
        try
        {
            EmptyTitle.Text = "Подключение к устройству";
            EmptyText.Text = "Потребуется разрешение владельца и сверка кода.";
            if (client == null)
            {
                client = invites.TryGetValue(row.Id, out var code) ? PeerClient.FromInvite(code) : new PeerClient(Lan.ParseAddress(row.Device!.Address));
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await client.ProbeAsync(timeout.Token);
                    if (client.Info.Id != row.Id)
                        throw new IOException("Устройство перезапущено или изменилось. Обновите список и подключитесь снова.");
                }
            }
            if (closing) return false;
            if (PairWindow.Outgoing(this, client, lifetime.Token).ShowDialog() != true)
            {
                await client.DisconnectAsync(); EmptyTitle.Text = "Доступ не открыт";
                EmptyText.Text = "Владелец должен разрешить подключение. Нажмите обновление, чтобы повторить.";
                return false;
            }
            client.ConfirmCode();
            clients[row.Id] = client; client = null;
            RefreshDevices();
            return true;
        }
        catch (Exception e)
        {
            if (!closing) { EmptyTitle.Text = "Не удалось подключиться"; EmptyText.Text = "Проверьте адрес, сеть и версию программы на другом компьютере."; Notice(e.Message); }
            return false;
        }
        finally { if (client != null) { if (clients.TryGetValue(row.Id, out var saved) && ReferenceEquals(saved, client)) clients.Remove(row.Id); client.Dispose(); } pairing = false; }
    }

    private async Task LoadAsync()
    {
        int version = ++loadVersion;
        listing?.Cancel();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        listing = timeout;
        var row = selected;
        var currentShare = share;
        var path = relative;
        ClearFiles();
        StatusText.Text = "Читаем папки…";
        try
        {
        List<FileRow> rows;
        RemoteShare[] shares; FileEntry[] entries;
        try
        {
        PeerClient? client = null;
        if (row.Device==null)
            shares=Store.All().Select(s=>new RemoteShare(s.Id,s.Name)).ToArray();
        else
        {
            if (!clients.TryGetValue(row.Id,out client) || !client.Authorized) return;
            shares=await client.Http.GetFromJsonAsync<RemoteShare[]>("/api/shares",timeout.Token)??[];
        }
        if (currentShare!=null && shares.All(s=>s.Id!=currentShare.Id)) { currentShare=null; path=""; }
        if (currentShare==null)
        {
            rows=shares.Select(s=>new FileRow(s.Name,"Общая папка",true,s)).ToList();
        }
        else
        {
            if (client!=null)
                entries=await client.Http.GetFromJsonAsync<FileEntry[]>("/api/list/"+Uri.EscapeDataString(currentShare.Id)+"?path="+Uri.EscapeDataString(path),timeout.Token)??[];
            else
                entries=await Task.Run(()=>Store.List(currentShare.Id,path,timeout.Token),timeout.Token);
            rows=entries.Select(f=>new FileRow(f.Name,f.IsDirectory?"Папка":FormatSize(f.Size),f.IsDirectory,f)).ToList();
        }
        if (version != loadVersion || closing) return;
        share = currentShare; relative = path; allFiles = rows;
        updating = true; FolderList.ItemsSource = shares; FolderList.SelectedItem = shares.FirstOrDefault(s => s.Id == share?.Id); updating = false;
        DeviceTitle.Text = row.Name; FolderOwner.Text = row.Name; DeviceSubtitle.Text = row.Device == null ? "Папки, которыми вы делитесь" : "Подключено · передача по HTTPS";
        Breadcrumb.Text = share == null ? "Все общие папки" : share.Name + (relative.Length == 0 ? "" : "  /  " + relative.Replace("/", "  /  "));
        BackButton.IsEnabled = share != null; DisconnectButton.Visibility = row.Device != null ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = share == null ? "Нет общих папок" : "Папка пуста";
        EmptyText.Text = row.Device == null ? "Добавьте папку через «Мои общие папки» слева." : "Владелец пока не открыл папки или в этом каталоге нет файлов.";
        FilterFiles();
        StatusText.Text = $"{row.Name} · {rows.Count} элементов";
        }
        catch (HttpRequestException e) when (e.StatusCode==System.Net.HttpStatusCode.Unauthorized)
        {
            if (version != loadVersion || closing) return;
            if (clients.Remove(row.Id,out var old)) old.Dispose();
            FolderList.ItemsSource=null; EmptyTitle.Text="Доступ завершён"; EmptyText.Text="Владелец отозвал разрешение или срок сеанса истёк. Подключитесь заново.";
            RefreshDevices();
            return;
        }
        catch (Exception e) { if (version == loadVersion && !closing) { EmptyTitle.Text="Папка недоступна"; EmptyText.Text="Устройство отключилось или доступ к папке закрыт. Нажмите «Обновить» или «Назад».";StatusText.Text = e is OperationCanceledException ? "Время ожидания истекло" : e.Message; } return; }
        }
        finally { if (ReferenceEquals(listing, timeout)) listing = null; }
    }

    private void ClearFiles() { allFiles.Clear(); FileList.ItemsSource = null; EmptyState.Visibility = Visibility.Visible; DownloadButton.IsEnabled = false; }
    private void FilterFiles()
    {
        if (FileList == null) return;
        var rows = allFiles.Where(f => f.Name.Contains(SearchBox.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        FileList.ItemsSource = rows; EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ItemCount.Text = $"{rows.Count} элементов"; SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    private void SearchChanged(object sender, TextChangedEventArgs e) => FilterFiles();

    private async void FolderSelected(object sender, SelectionChangedEventArgs e) { if (!updating && FolderList.SelectedItem is RemoteShare s) { share = s; relative = ""; SearchBox.Clear(); await LoadAsync(); } }
    private async void OpenSelected(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (FileList.SelectedItem is not FileRow row || preview) return;
        if (row.Source is RemoteShare s) { share = s; relative = ""; }
        else if (row.IsDirectory) relative = Join(relative, row.Name);
        else { await BeginDownloadAsync(); return; }
        SearchBox.Clear(); await LoadAsync();
    }
    private void FileSelected(object sender, SelectionChangedEventArgs e) => DownloadButton.IsEnabled = selected.Device != null && FileList.SelectedItem is FileRow r && !r.IsDirectory;
    private async void GoUp(object sender, RoutedEventArgs e)
    {
        if (relative.Length > 0) relative = relative.Contains('/') ? relative[..relative.LastIndexOf('/')] : "";
        else share = null;
        SearchBox.Clear(); await LoadAsync();
    }
    private async void RefreshClicked(object sender, RoutedEventArgs e)
    {
        if (preview || pairing) return;
        if (selected.Device != null && !await EnsureConnectedAsync(selected)) return;
        await LoadAsync();
    }

    private async void ScanNetwork(object sender, RoutedEventArgs e)
    {
        if (preview || pairing || scanning) return;
        scanning = true;
        ScanButton.IsEnabled = false;
        ScanButtonText.Text = "Идёт поиск…";
        try
        {
            var progress = new Progress<(int Checked, int Total, int Found)>(p =>
                ScanStatus.Text = $"Проверено {p.Checked} из {p.Total} адресов · найдено {p.Found}");
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            var found = await Task.Run(() => NetworkScanner.ScanAsync(Server.Id, Lan.DefaultPort, progress, timeout.Token), timeout.Token);
            if (closing) return;
            var added = 0;
            foreach (var device in found)
            {
                if (!manual.ContainsKey(device.Id)) added++;
                manual[device.Id] = device;
            }
            RefreshDevices();
            ScanStatus.Text = found.Count == 0
                ? "Ничего не найдено. Проверьте брандмауэр или подключитесь по IP-адресу."
                : $"Найдено устройств: {found.Count}" + (added > 0 ? $" · новых: {added}" : "");
            StatusText.Text = $"Сканирование завершено · {found.Count} устройств";
        }
        catch (OperationCanceledException) { if (!closing) ScanStatus.Text = "Поиск остановлен."; }
        catch (Exception ex)
        {
            if (!closing)
            {
                ScanStatus.Text = "Поиск не удался.";
                Notice("Не удалось просканировать сеть. " + ex.Message);
            }
        }
        finally
        {
            scanning = false;
            if (!closing)
            {
                ScanButton.IsEnabled = true;
                ScanButtonText.Text = "Сканировать сеть";
            }
        }
    }

    private async void ConnectByCode(object sender, RoutedEventArgs e)
    {
        if (pairing || preview) return;
        var entry = new InviteEntryWindow(this);
        if (entry.ShowDialog() != true) return;
        var code = entry.Code;
        PeerClient? client = null;
        try
        {
            client = PeerClient.FromInvite(code);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                await client.ProbeAsync(timeout.Token);
                if (client.Info.Id == Server.Id)
                { Notice("Это ваш собственный код. Отправьте его тому, кому открываете доступ."); return; }
                var device = new Device(client.Info.Id, client.Info.Name, code.Host, code.Port, DateTime.UtcNow);
                manual[device.Id] = device;
                invites[device.Id] = code;
                if (!clients.ContainsKey(device.Id)) { clients[device.Id] = client; client = null; }
                RefreshDevices();
                DeviceList.SelectedItem = DeviceList.Items.Cast<DeviceRow>().First(d => d.Id == device.Id);
            }
        }
        catch (Exception ex)
        {
            Notice("Не удалось подключиться по коду. " + ex.Message +
                   "\n\nПроверьте, что у владельца включён доступ из интернета, код ещё действует, а порт проброшен на роутере.");
        }
        finally { client?.Dispose(); }
    }

    private async void ConnectByIp(object sender, RoutedEventArgs e)
    {
        if (pairing || preview) return;
        var dialog = new AddressWindow { Owner = this };
        if (dialog.ShowDialog() != true) return;
        PeerClient? client = null;
        try
        {
            var uri = Lan.ParseAddress(dialog.Address);
            client = new PeerClient(uri);
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(10));
                await client.ProbeAsync(timeout.Token);
                if (client.Info.Id == Server.Id) { Notice("Это ваш компьютер. Выберите «Этот компьютер»."); return; }
                var device = new Device(client.Info.Id, client.Info.Name, uri.Host, uri.Port, DateTime.UtcNow);
                manual[device.Id] = device;
                if (!clients.ContainsKey(device.Id)) { clients[device.Id] = client; client = null; }
                RefreshDevices();
                DeviceList.SelectedItem = DeviceList.Items.Cast<DeviceRow>().First(d => d.Id == device.Id);
            }
        }
        catch (Exception ex) { Notice("Не удалось подключиться. " + ex.Message); }
        finally { client?.Dispose(); }
    }

    private async void DisconnectClicked(object sender, RoutedEventArgs e)
    {
        if (clients.Remove(selected.Id, out var client)) { await client.DisconnectAsync(); client.Dispose(); }
        share = null; relative = ""; FolderList.ItemsSource = null; ClearFiles();
        EmptyTitle.Text = "Вы отключились"; EmptyText.Text = "Для нового подключения снова потребуется разрешение.";
        DisconnectButton.Visibility = Visibility.Collapsed;
        RefreshDevices();
    }

    private async void DownloadSelected(object sender, RoutedEventArgs e) => await BeginDownloadAsync();

    private async Task BeginDownloadAsync()
    {
        if (FileList.SelectedItem is not FileRow row || row.Source is not FileEntry file || row.IsDirectory
            || share == null || !clients.TryGetValue(selected.Id, out var client)) return;
        if (downloads.Count >= 3)
        {
            Notice("Уже скачиваются три файла. Дождитесь завершения или отмените одну загрузку.");
            return;
        }
        var folder = Settings.ResolveDownloadFolder();
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Notice("Папка для загрузок недоступна: " + e.Message + "\nВыберите другую в настройках, вкладка «Загрузки».");
            return;
        }
        var expected = Download.Sanitize(file.Name, "Файл");
        var transfer = new TransferRow { Name = expected, Destination = Path.Combine(folder, expected) };
        Transfers.Insert(0, transfer);
        var url = "/api/file/" + Uri.EscapeDataString(share.Id) + "?path=" + Uri.EscapeDataString(Join(relative, file.Name));
        Task download = DownloadAsync(client, url, transfer, folder, expected);
        downloads.Add(download);
        ShowDownloads(this, new RoutedEventArgs());
        try { await download; } finally { downloads.Remove(download); }
    }

    private async Task DownloadAsync(PeerClient client, string url, TransferRow row, string folder, string expected)
    {
        string temp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".localka-part");
        try
        {
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(row.Cancel.Token, lifetime.Token);
            stall.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await client.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
            response.EnsureSuccessStatusCode();
            var reported = Download.Sanitize(Download.NameFrom(response.Content.Headers.ContentDisposition?.ToString()), expected);
            var length = response.Content.Headers.ContentLength;
            long received = 0;
            await using (var source = await response.Content.ReadAsStreamAsync(stall.Token))
            await using (var destination = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                var buffer = new byte[65536];
                var watch = Stopwatch.StartNew();
                while (true)
                {
                    stall.CancelAfter(TimeSpan.FromSeconds(30));
                    int count = await source.ReadAsync(buffer, stall.Token);
                    if (count == 0) break;
                    await destination.WriteAsync(buffer.AsMemory(0, count), stall.Token);
                    received += count;
                    if (watch.ElapsedMilliseconds > 100)
                    {
                        row.Percent = length > 0 ? received * 100d / length.Value : 0;
                        row.Status = FormatSize(received) + " из " + FormatSize(length ?? 0);
                        watch.Restart();
                    }
                }
            }
            if (length != null && received != length.Value) throw new IOException("Передача оборвалась.");
            stall.Token.ThrowIfCancellationRequested();
            var destinationPath = Download.UniquePath(folder, reported);
            File.Move(temp, destinationPath);
            row.Destination = destinationPath; row.Saved = true; row.Percent = 100; row.Status = "Готово · " + destinationPath;
        }
        catch (OperationCanceledException)
        {
            row.Status = row.Cancel.IsCancellationRequested || closing ? "Отменено" : "Устройство перестало отвечать";
        }
        catch (Exception e)
        {
            row.Status = "Не скачано · " + e.Message;
        }
        finally
        {
            row.Running = false;
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { row.Status += " · Не удалось удалить временный файл"; }
        }
    }

    internal async Task SharesChangedAsync() { if (selected.Device == null) await LoadAsync(); }
    internal void SaveSettings()
    {
        try { Settings.Save(); }
        catch (Exception e) { Notice("Не удалось сохранить настройки: " + e.Message); }
    }
    internal void SetTheme(bool dark)
    {
        Settings.Dark = dark;
        Theme.Apply(dark);
        UpdateThemeGlyph();
        if (!preview) SaveSettings();
    }
    private void UpdateThemeGlyph()
    {
        if (ThemeGlyph != null) ThemeGlyph.Text = Theme.Dark ? "\uE706" : "\uE708";
    }
    private void ToggleTheme(object sender, RoutedEventArgs e) => SetTheme(!Theme.Dark);
    private void ShowFiles(object sender, RoutedEventArgs e) => SearchBox.Focus();
    private void ShowSettings(object sender, RoutedEventArgs e) => OpenSettings(0);
    private void ShowShares(object sender, RoutedEventArgs e) => OpenSettings(1);
    internal void OpenSettings(int tab)
    {
        if (settingsWindow == null) { settingsWindow = new SettingsWindow(this); settingsWindow.Closed += (_, _) => settingsWindow = null; settingsWindow.Show(); }
        settingsWindow.SelectTab(tab); settingsWindow.Activate();
    }
    private void ShowDownloads(object sender, RoutedEventArgs e)
    {
        if (downloadsWindow == null) { downloadsWindow = new DownloadsWindow(this); downloadsWindow.Closed += (_, _) => downloadsWindow = null; downloadsWindow.Show(); }
        downloadsWindow.Activate();
    }
    internal void Notice(string message) { if (!closing) new NoticeWindow(this, message).ShowDialog(); }

    private void TitleDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not (TextBlock or Border or Grid)) return;
        if (e.ClickCount == 2) Maximize(sender, e);
        else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
    private void Minimize(object _, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Maximize(object _, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        var maximized = WindowState == WindowState.Maximized;
        MaximizeGlyph.Text = maximized ? "\uE923" : "\uE922";
        MaximizeButton.ToolTip = maximized ? "Восстановить" : "Развернуть";
    }
    private void CloseWindow(object _, RoutedEventArgs e) => Close();
    private async void OnClosing(object? _, System.ComponentModel.CancelEventArgs e)
    {
        if (closed || preview) return;
        e.Cancel = true;
        if (closing) return;
        closing = true;
        IsEnabled = false;
        lifetime.Cancel();
        listing?.Cancel();
        timer.Stop();
        discovery?.Dispose();
        try
        {
            if (startup != null) await startup;
            foreach (var transfer in Transfers.Where(t => t.Running)) transfer.Cancel.Cancel();
            await Task.WhenAll(clients.Values.Select(c => c.DisconnectAsync()));
            await Server.DisposeAsync();
            await Task.WhenAll(downloads.ToArray());
        }
        finally
        {
            foreach (var client in clients.Values) client.Dispose();
            closed = true;
            await Dispatcher.InvokeAsync(() => { try { Close(); } catch (InvalidOperationException) { } },
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private static string Join(string parent, string name) => parent.Length == 0 ? name : parent + "/" + name;
    internal static string FormatSize(long size)
    {
        if (size >= 1024L * 1024 * 1024) return $"{size / 1024.0 / 1024 / 1024:F1} ГБ";
        if (size >= 1024 * 1024) return $"{size / 1024.0 / 1024:F1} МБ";
        if (size >= 1024) return $"{size / 1024.0:F1} КБ";
        return $"{size} Б";
    }

    private void PreviewData()
    {
        DeviceTitle.Text = "Домашний компьютер"; DeviceSubtitle.Text = "Подключено · передача по HTTPS";
        FolderOwner.Text = "Домашний компьютер";
        updating = true;
        var folders = new[] { new RemoteShare("1", "Документы"), new RemoteShare("2", "Фотографии"), new RemoteShare("3", "Рабочие проекты"), new RemoteShare("4", "Музыка") };
        FolderList.ItemsSource = folders;
        allFiles = folders.Select(s => new FileRow(s.Name, "Общая папка", true, s)).ToList();
        allFiles.Add(new FileRow("Смета ремонта.xlsx", FormatSize(284160), false, new FileEntry("Смета ремонта.xlsx", false, 284160, DateTime.UtcNow)));
        allFiles.Add(new FileRow("Резервная копия.zip", FormatSize(1932735283), false, new FileEntry("Резервная копия.zip", false, 1932735283, DateTime.UtcNow)));
        var home = new Device("a", "Домашний компьютер", "192.168.1.24", Lan.DefaultPort, DateTime.UtcNow);
        var laptop = new Device("b", "Ноутбук", "192.168.1.31", Lan.DefaultPort, DateTime.UtcNow);
        DeviceList.ItemsSource = new[] { new DeviceRow("self", "Этот компьютер", "Мои общие папки", null, false), new DeviceRow("a", "Домашний компьютер", "● Подключено", home, false), new DeviceRow("b", "Ноутбук", "В сети · запросить доступ", laptop, false) };
        DeviceList.SelectedIndex = 1;
        updating = false;
        FilterFiles(); StatusText.Text = "Демонстрация интерфейса · пример содержимого";
        Transfers.Add(new TransferRow { Name = "Фотографии.zip", Status = "48 МБ из 120 МБ", Percent = 40 });
        Transfers.Add(new TransferRow { Name = "План проекта.pdf", Status = "Готово · пример загрузки", Percent = 100, Running = false });
    }
}

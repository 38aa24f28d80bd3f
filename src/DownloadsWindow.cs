/*
 * Shows the main window's transfer list as one card per item, using a data template parsed from
 * XAML at runtime. Each card's buttons carry their item in `Tag`. A single routed Click handler on
 * the list reads that item and either cancels the transfer or reveals the saved file. When the
 * list is empty at opening, a placeholder covers the list area until the collection first changes.
 * Its handler is detached when the window closes.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Localka;

public sealed class DownloadsWindow : ModernDialog
{
    public DownloadsWindow(MainWindow main) : base(main, "Загрузки", 690, 520)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        // The hint text has no row set, so it lands in row 0, the auto-sized row.
        grid.Children.Add(Text("Файлы сохраняются под своим исходным именем · до 3 загрузок одновременно", 13, true));
        var list = new ItemsControl { ItemsSource = main.Transfers };
        // The template binds Name, Percent, Status, Running and Saved on each item. The progress
        // bar expects Percent on a 0–100 scale. The reveal button stays collapsed until the
        // trigger sees Saved equal to true.
        list.ItemTemplate = (DataTemplate)XamlReader.Parse("""
            <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
              xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
              <Border Background="{DynamicResource Panel}" CornerRadius="12" Padding="18" Margin="0,0,0,12">
                <StackPanel>
                  <StackPanel Orientation="Horizontal">
                    <Border Width="34" Height="34" CornerRadius="9" Background="{DynamicResource Card}">
                      <TextBlock Text="&#xE896;" FontFamily="{DynamicResource IconFont}" FontSize="14"
                                 HorizontalAlignment="Center" VerticalAlignment="Center" Foreground="{DynamicResource Accent}"/>
                    </Border>
                    <TextBlock Text="{Binding Name}" FontSize="14" FontWeight="SemiBold" VerticalAlignment="Center"
                               Margin="12,0,0,0" TextTrimming="CharacterEllipsis"/>
                  </StackPanel>
                  <ProgressBar Value="{Binding Percent}" Maximum="100" Margin="0,14,0,12"/>
                  <TextBlock Text="{Binding Status}" Foreground="{DynamicResource Muted}" TextWrapping="Wrap" FontSize="12"/>
                  <StackPanel Orientation="Horizontal" Margin="0,12,0,0">
                    <Button Content="Отменить" IsEnabled="{Binding Running}" Tag="{Binding}" Margin="0,0,8,0"/>
                    <Button x:Name="Reveal" Content="Показать в папке" Tag="{Binding}" Visibility="Collapsed"/>
                  </StackPanel>
                </StackPanel>
              </Border>
              <DataTemplate.Triggers>
                <DataTrigger Binding="{Binding Saved}" Value="True">
                  <Setter TargetName="Reveal" Property="Visibility" Value="Visible"/>
                </DataTrigger>
              </DataTemplate.Triggers>
            </DataTemplate>
            """);
        // Button clicks bubble up from every card to this one handler, so the buttons need no
        // handlers of their own.
        list.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Clicks from anything other than a Button whose Tag is a TransferRow are ignored.
            if (e.OriginalSource is not Button { Tag: TransferRow row } button) return;
            // The two buttons are told apart by caption. Renaming "Отменить" in the template
            // without changing it here makes the cancel button act as reveal.
            if (Equals(button.Content, "Отменить")) row.Cancel.Cancel();
            else SettingsWindow.Reveal(row.Destination);
        }));
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        // The placeholder is added after the scroll viewer in the same row, so it draws on top of
        // the empty list.
        if (main.Transfers.Count == 0)
        {
            var empty = Text("Здесь появятся файлы, которые вы скачиваете.\nВыберите файл на другом устройстве и нажмите «Скачать».", 16, true);
            empty.Margin = new Thickness(0, 50, 0, 0);
            Grid.SetRow(empty, 1);
            grid.Children.Add(empty);
            // Any change, even a removal, drops the placeholder, and nothing puts it back if the
            // list empties again.
            NotifyCollectionChangedEventHandler refresh = (_, _) => grid.Children.Remove(empty);
            main.Transfers.CollectionChanged += refresh;
            // Unsubscribing on close keeps the long-lived collection from holding this window's
            // grid through the handler.
            Closed += (_, _) => main.Transfers.CollectionChanged -= refresh;
        }
        Body.Children.Add(grid);
    }
}

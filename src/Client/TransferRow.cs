/*
 * Holds the live state of one file transfer for a data-bound view. Each settable property stores
 * its value and then raises PropertyChanged with its own name, with no equality check, so every
 * assignment notifies even when the value is unchanged. Name is fixed at creation.
 */
using System.ComponentModel;
using System.Threading;

namespace Localka;

/// <summary>Строка прогресса передачи файла.</summary>
public sealed class TransferRow : INotifyPropertyChanged
{
    public string Destination
    {
        get => destination;
        set
        {
            destination = value;
            // The string must match the property name exactly, or bound views will not refresh.
            Notify("Destination");
        }
    }
    private string destination = "";

    public double Percent
    {
        get => percent;
        set
        {
            percent = value;
            Notify("Percent");
        }
    }
    private double percent;

    public string Status
    {
        get => status;
        set
        {
            status = value;
            Notify("Status");
        }
    }
    private string status = "Подключение…";

    public bool Running
    {
        get => running;
        set
        {
            running = value;
            Notify("Running");
        }
    }
    /// <summary>
    /// A new row starts as running and not saved.
    /// </summary>
    private bool running = true;

    public bool Saved
    {
        get => saved;
        set
        {
            saved = value;
            Notify("Saved");
        }
    }
    private bool saved = false;

    /// <summary>Имя файла.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Created once per row with no setter, so once cancelled it stays cancelled for this row.
    /// </summary>
    public CancellationTokenSource Cancel { get; } = new();

    /// <summary>
    /// With no subscribers the event is null and nothing is raised.
    /// </summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public event PropertyChangedEventHandler? PropertyChanged;
}

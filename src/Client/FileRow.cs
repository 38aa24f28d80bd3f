namespace Localka;

/// <summary>Строка файла или папки.</summary>
public record FileRow(string Name, string Subtitle, bool IsDirectory, object Source)
{
    /// <summary>Знак типа (папка / файл).</summary>
    public string Glyph => IsDirectory ? "\uE8B7" : "\uE8A5"; // папка / документ
}

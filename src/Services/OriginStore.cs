/*
 * Persists the one origin the window reconnects to at startup. The constructor fixes the file path
 * and creates its folder. Load returns null for a missing file, I/O or access errors, and JSON
 * that fails to parse; Save writes a side file and moves it into place; Clear deletes the file.
 */
using System.IO;
using System.Text.Json;

namespace FenmeTor.Windows.Services;

/// <summary>
/// Holds the single remembered origin as {"origin": "..."} in LocalAppData\FenmeTor\settings.json.
/// </summary>
public sealed class OriginStore
{
    private readonly string filePath;

    public OriginStore()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeTor");
        Directory.CreateDirectory(folder);
        filePath = Path.Combine(folder, "settings.json");
    }

    public string? Load()
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            // A missing origin property yields null, which OnLoaded treats as no saved Box.
            return document.RootElement.TryGetProperty("origin", out var origin) ? origin.GetString() : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save(string origin)
    {
        var temporaryPath = filePath + ".tmp";
        var payload = JsonSerializer.Serialize(new { origin });
        File.WriteAllText(temporaryPath, payload);
        // Writing to a side file first means an interrupted write leaves the previous file in
        // place rather than a partial one.
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    public void Clear()
    {
        if (File.Exists(filePath))
        {
            File.Delete(filePath);
        }
    }
}

using System.Text.Json;
using Dravifen.Core.Security;

namespace Dravifen.Core;

/// <summary>
/// The data folder: the snippet library in snippets.json and the account header of protected
/// snippets in vault.json.
/// </summary>
/// <param name="directory">The folder; it is created on the first save.</param>
public sealed class DataStore(string directory)
{
    /// <summary>How both files are read and written.</summary>
    public static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>The snippet library.</summary>
    public string SnippetsPath { get; } = Path.Combine(directory, "snippets.json");

    /// <summary>The account header protected snippets are opened with.</summary>
    public string VaultPath { get; } = Path.Combine(directory, "vault.json");

    /// <summary>Replace the snippet library.</summary>
    public void SaveSnippets(IReadOnlyList<Snippet> snippets) => Write(SnippetsPath, snippets);

    /// <summary>Replace the account header.</summary>
    public void SaveVault(VaultHeader vault) => Write(VaultPath, vault);

    /// <summary>Remove the account header, if there is one.</summary>
    public void DeleteVault() => File.Delete(VaultPath);

    private void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(path, JsonSerializer.Serialize(value, Options));
    }
}

namespace Dravifen.Core.Security;

/// <summary>
/// The account header protected snippets are opened with: the password's salt and iteration
/// count, and a verifier that tells a right password from a wrong one.
/// </summary>
public sealed record VaultHeader(string Salt, int Iterations, string Verifier);

/*
 * Maps saved access settings to a screen mode and back, and builds the address and MCP settings
 * snippet the user copies. ModeFrom turns PelriToAccessSettings into one of three modes.
 * TokenAddress and JsonSnippet format what is shown for a chosen mode. TrySave writes the user's
 * chosen mode and folder back through PelriToAccessSettings.Save.
 */
using System;
using PelriTo.Server.Services;

internal static class PelriToAccessUi
{
    internal const string WholeIndexName = "Whole index";
    internal const string FolderName = "Folder";
    internal const string FolderAndWholeIndexName = "Whole index + Folder";
    internal const string WholeIndexOffText = "Whole index is off";
    internal const string FolderOffText = "Folder is off";
    internal const string SetupWholeIndexAddressPendingSentence =
        "The whole-index address is made when you continue. Find it later in Settings > Access.";
    internal const string WholeIndexAddressPendingSentence =
        "This address appears once the folder is saved.";
    internal const string ConnectLinkText =
        "Paste this into your AI's MCP settings, or open the connect guide.";
    internal const string ConnectLinkPhrase = "open the connect guide";
    internal const string ConnectHelpUrl = "https://www.daldavex.example/PelriTo.html#connect";
    internal const string WholeIndexSideSentence =
        "PelriTo reads files for AI in your whole SelvaVel index.";
    internal const string FolderSideSentence =
        "PelriTo reads files for AI in just this folder.";

    /// <summary>
    /// A null or empty folder path always gives WholeIndex, whatever WholeIndexEnabled holds; with
    /// a folder set, that flag picks FolderAndWholeIndex over Folder.
    /// </summary>
    internal static PelriToAccessUiMode ModeFrom(PelriToAccessSettings settings)
    {
        if (string.IsNullOrEmpty(settings.FolderPath))
        {
            return PelriToAccessUiMode.WholeIndex;
        }

        return settings.WholeIndexEnabled
            ? PelriToAccessUiMode.FolderAndWholeIndex
            : PelriToAccessUiMode.Folder;
    }

    /// <summary>
    /// Returns empty when either part is null or empty. TrimEnd strips every trailing slash before
    /// one is added back, so "x/mcp//" with token "t" gives "x/mcp/t".
    /// </summary>
    internal static string TokenAddress(string publicMcpUrl, string token)
    {
        return string.IsNullOrEmpty(publicMcpUrl) || string.IsNullOrEmpty(token)
            ? string.Empty
            : publicMcpUrl.TrimEnd('/') + "/" + token;
    }

    /// <summary>
    /// Builds an mcpServers object with a single "PelriTo" entry whose url is the address as
    /// passed, one line per brace, joined with the platform newline.
    /// </summary>
    internal static string JsonSnippet(string address)
    {
        return "{" + Environment.NewLine +
            "  \"mcpServers\": {" + Environment.NewLine +
            "    \"PelriTo\": {" + Environment.NewLine +
            "      \"url\": \"" + address + "\"" + Environment.NewLine +
            "    }" + Environment.NewLine +
            "  }" + Environment.NewLine +
            "}";
    }

    /// <summary>
    /// WholeIndex mode saves a null folder with both flags false and ignores folder and
    /// regenerateToken. Other modes return false without saving when the folder is blank or
    /// NormalizeFolder throws ArgumentException. The third Save argument is true only for
    /// FolderAndWholeIndex.
    /// </summary>
    internal static bool TrySave(
        string configPath,
        PelriToAccessUiMode mode,
        string folder,
        bool regenerateToken = false)
    {
        if (mode == PelriToAccessUiMode.WholeIndex)
        {
            PelriToAccessSettings.Save(configPath, null, false, false);
            return true;
        }

        if (string.IsNullOrWhiteSpace(folder))
        {
            return false;
        }

        string normalized;
        try
        {
            normalized = PelriToAccessSettings.NormalizeFolder(folder);
        }
        catch (ArgumentException)
        {
            return false;
        }

        PelriToAccessSettings.Save(
            configPath,
            normalized,
            mode == PelriToAccessUiMode.FolderAndWholeIndex,
            regenerateToken);
        return true;
    }
}

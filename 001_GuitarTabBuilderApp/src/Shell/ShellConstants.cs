namespace GuitarTabBuilder.App.Shell;

/// <summary>
/// Public constants for shell registration and file association naming.
/// </summary>
public static class ShellConstants
{
    /// <summary>Application user model ID for taskbar grouping and icon overrides.</summary>
    public const string AppUserModelId = "Zaltalor.GuitarTabBuilder";

    /// <summary>Program ID for registry-based file association.</summary>
    public const string ProgId = "Zaltalor.GuitarTabBuilder.Score";

    /// <summary>Registry subpath under <c>HKEY_CURRENT_USER</c> for the Classes root.</summary>
    public const string ClassesRoot = @"Software\Classes";

    /// <summary>Registry subpath for the <c>DefaultIcon</c> value under a prog ID.</summary>
    public const string DefaultIconSubKey = @"DefaultIcon";

    /// <summary>Registry subpath for the <c>open</c> command under a prog ID.</summary>
    public const string OpenCommandSubKey = @"shell\open\command";

    /// <summary>Registry subpath for <c>OpenWithProgids</c> enumeration under an extension.</summary>
    public const string OpenWithProgIdsSubKey = @"OpenWithProgids";

    /// <summary>Icon index used for <c>DefaultIcon</c> registration (executable's first embedded icon).</summary>
    public const int DefaultIconIndex = 0;

    /// <summary>The <c>%1</c> token replaced by the Windows shell with the opened file path.</summary>
    public const string CommandFileArgumentToken = "%1";

    /// <summary>Shell change notification flag: an association has changed.</summary>
    public const int ShcneAssocChanged = 0x08000000;

    /// <summary>Hint flag selecting the ID-list shell notification mode.</summary>
    public const uint ShcnfIdList = 0x0000;
}

/*
 * Registers and removes the current user's association of .gtb files with the running executable
 * under HKCU class keys, and sets the process's explicit AppUserModelID through shell32. Register
 * writes the ProgId key with a localized type name, a default icon and a quoted open command. It
 * claims the extension's default only when that is empty and lists the ProgId under
 * OpenWithProgids; Unregister undoes these steps but keeps another program's default. Both methods
 * call SHChangeNotify in a finally block, so the shell is told of the change even when a registry
 * write throws partway. RegisteredExecutablePath reads the open command back and parses its
 * leading path, which IsRegisteredForThisExecutable compares with the current process path.
 */
using System;
using System.Runtime.InteropServices;
using GuitarTabBuilder.App.Diagnostics;
using GuitarTabBuilder.App.Localization;
using Microsoft.Win32;

namespace GuitarTabBuilder.App.Shell
{
    /// <summary>
    /// Process-wide Windows shell integration: taskbar identity and the current user's .gtb
    /// (file class) registration. Registration is per-user HKCU — no elevation required.
    /// </summary>
    public static class ShellIntegration
    {
        private const string FileTypeNameKey = "FileAssociation.FileTypeName";
        private const string AppUserModelId = ShellConstants.AppUserModelId;
        private const string ProgIdName = ShellConstants.ProgId;
        private const string Extension = ".gtb";
        private const int SHCNE_ASSOCCHANGED = ShellConstants.ShcneAssocChanged;
        private const uint SHCNF_IDLIST = ShellConstants.ShcnfIdList;

        /// <summary>
        /// Stamps the process with the stable AppUserModelID used by the taskbar and jump lists.
        /// </summary>
        public static void ApplyAppUserModelId()
        {
            // PreserveSig = false turns a failing HRESULT into an exception; it is logged and not
            // rethrown, so the caller goes on without the taskbar identity.
            try
            {
                SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
            }
            catch (Exception exception)
            {
                Log.Error("SetCurrentProcessExplicitAppUserModelID", exception);
            }
        }

        /// <summary>
        /// Empty when Environment.ProcessPath is null; Register throws rather than write an empty
        /// path into the command.
        /// </summary>
        public static string ExecutablePath => Environment.ProcessPath ?? string.Empty;

        /// <summary>Executable path registered in HKCU (extracted from 'open' verb), or null.</summary>
        public static string? RegisteredExecutablePath()
        {
            // Any registry exception is logged and ends in null, the same result as no
            // registration at all.
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(OpenCommandKeyPath);
                // GetValue(null) reads the key's default value, which holds the whole open command
                // line.
                if (key?.GetValue(null) is string defaultValue)
                {
                    return ExtractExecutablePath(defaultValue);
                }
            }
            catch (Exception exception)
            {
                Log.Error("ShellIntegration.RegisteredExecutablePath", exception);
            }

            return null;
        }

        public static bool IsRegisteredForThisExecutable()
        {
            string? registered = RegisteredExecutablePath();
            // Compared case-insensitively, so a path that differs only in letter case still counts
            // as this executable.
            return registered is not null
                && string.Equals(registered, ExecutablePath, StringComparison.OrdinalIgnoreCase);
        }

        public static void Register()
        {
            string exePath = ExecutablePath;
            if (exePath.Length == 0)
            {
                throw new InvalidOperationException("Executable path is unavailable.");
            }

            try
            {
                // CreateSubKey opens an existing key as well, so registering again overwrites the
                // same values instead of failing.
                using (RegistryKey progIdKey = Registry.CurrentUser.CreateSubKey(ProgIdKeyPath))
                {
                    progIdKey.SetValue(null, Strings.Get(FileTypeNameKey));
                    using (RegistryKey iconKey = progIdKey.CreateSubKey(ShellConstants.DefaultIconSubKey))
                    {
                        // The icon value takes the form "path,index".
                        iconKey.SetValue(null, $"{exePath},{ShellConstants.DefaultIconIndex}");
                    }

                    using (RegistryKey commandKey = progIdKey.CreateSubKey(ShellConstants.OpenCommandSubKey))
                    {
                        // The executable path is quoted so that spaces in it survive and
                        // ExtractExecutablePath can read it back.
                        commandKey.SetValue(null, $"\"{exePath}\" \"{ShellConstants.CommandFileArgumentToken}\"");
                    }
                }

                using RegistryKey extensionKey = Registry.CurrentUser.CreateSubKey(ExtensionKeyPath);
                string? currentDefault = extensionKey.GetValue(null) as string;
                // An existing default, which may name another program's ProgId, is left alone;
                // this build is still added to Open With below.
                if (string.IsNullOrEmpty(currentDefault))
                {
                    extensionKey.SetValue(null, ProgIdName);
                }

                using RegistryKey openWithKey = extensionKey.CreateSubKey(ShellConstants.OpenWithProgIdsSubKey);
                // The entry carries no data; only the value's name, the ProgId, lists this program
                // in Open With.
                openWithKey.SetValue(
                    ProgIdName,
                    Array.Empty<byte>(),
                    RegistryValueKind.None);
            }
            finally
            {
                NotifyAssociationChanged();
            }
        }

        public static void Unregister()
        {
            try
            {
                // Remove only this build's default and OpenWithProgids entry; leave another
                // app's default association intact.
                using (RegistryKey? extensionKey = Registry.CurrentUser.OpenSubKey(ExtensionKeyPath, writable: true))
                {
                    if (extensionKey is not null)
                    {
                        if (extensionKey.GetValue(null) is string currentDefault
                            && string.Equals(currentDefault, ProgIdName, StringComparison.Ordinal))
                        {
                            // Runs only when the default still names this ProgId; string.Empty
                            // addresses the key's default value.
                            extensionKey.DeleteValue(string.Empty, throwOnMissingValue: false);
                        }

                        using RegistryKey? openWithKey =
                            extensionKey.OpenSubKey(ShellConstants.OpenWithProgIdsSubKey, writable: true);
                        openWithKey?.DeleteValue(ProgIdName, throwOnMissingValue: false);
                    }
                }

                // With throwOnMissingSubKey false, Unregister does nothing here for a user who
                // never registered.
                Registry.CurrentUser.DeleteSubKeyTree(ProgIdKeyPath, throwOnMissingSubKey: false);
            }
            finally
            {
                NotifyAssociationChanged();
            }
        }

        private static void NotifyAssociationChanged()
        {
            // Both item pointers are zero because an association change refers to no single shell
            // item.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SetCurrentProcessExplicitAppUserModelID(
            [MarshalAs(UnmanagedType.LPWStr)] string appId);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        /// <summary>
        /// These paths are relative to Registry.CurrentUser, so every class key written here is
        /// per-user.
        /// </summary>
        private static string ProgIdKeyPath => $@"{ShellConstants.ClassesRoot}\{ProgIdName}";
        private static string OpenCommandKeyPath => $@"{ProgIdKeyPath}\{ShellConstants.OpenCommandSubKey}";
        private static string ExtensionKeyPath => $@"{ShellConstants.ClassesRoot}\{Extension}";

        private static string? ExtractExecutablePath(string command)
        {
            command = command.Trim();
            if (command.Length == 0)
            {
                return null;
            }

            if (command[0] == '"')
            {
                // The search starts after the opening quote. closing <= 1 covers a missing closing
                // quote (-1) and an empty quoted path (1). For "C:\x.exe" arg the closing quote is
                // at 9, so Substring(1, 8) gives C:\x.exe.
                int closing = command.IndexOf('"', 1);
                if (closing <= 1)
                {
                    return null;
                }

                return command.Substring(1, closing - 1);
            }

            // Unquoted fallback: take the first space-delimited token. Allows paths
            // without spaces to round-trip but cannot recover spaced paths, which is
            // acceptable as Register always emits a quoted path.
            int firstSpace = command.IndexOf(' ');
            // With no space the whole command is returned; for C:\x.exe arg the result is
            // C:\x.exe.
            return firstSpace <= 0 ? command : command.Substring(0, firstSpace);
        }
    }
}

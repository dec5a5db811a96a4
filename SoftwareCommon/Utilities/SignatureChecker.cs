using System.Reflection;
using System.Runtime.InteropServices;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Loads named native DLLs only when their Authenticode signature is valid.
/// </summary>
public static class SignatureChecker
{
    private static readonly Dictionary<Assembly, HashSet<string>> TrustedDllNames = [];

    /// <summary>
    /// Resolves the DllImports of <paramref name="assembly"/> to <paramref name="dllNames"/> from
    /// the application folder or the PATH, and only to a signed file; otherwise the import throws
    /// <see cref="DllNotFoundException"/>. Other imports load as usual. May be called more than once
    /// per assembly (the runtime takes one resolver per assembly).
    /// </summary>
    public static void ConfigureTrustedDllResolver(Assembly assembly, IEnumerable<string> dllNames)
    {
        lock (TrustedDllNames)
        {
            if (!TrustedDllNames.TryGetValue(assembly, out var names))
            {
                TrustedDllNames[assembly] = names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                NativeLibrary.SetDllImportResolver(assembly, (name, _, _) => IsTrustedName(names, name) ? LoadTrusted(name) : IntPtr.Zero);
            }

            names.UnionWith(dllNames);
        }
    }

    private static bool IsTrustedName(HashSet<string> names, string name)
    {
        lock (TrustedDllNames)
            return names.Contains(name);
    }

    private static IntPtr LoadTrusted(string dllName)
    {
        var searchFolders = new[] { AppContext.BaseDirectory }
            .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries));
        var path = searchFolders.Select(folder => Path.Combine(folder, dllName)).FirstOrDefault(File.Exists)
                   ?? throw new DllNotFoundException($"{dllName} was not found.");

        if (!IsSigned(path))
            throw new DllNotFoundException($"{path} is not signed by a trusted publisher.");

        return NativeLibrary.Load(path);
    }

    #region Authenticode (wintrust.dll)

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int StructSize;
        public string FilePath;
        public IntPtr File;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public int StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UiChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UiContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// WinVerifyTrust with the generic Authenticode policy, without UI. Off Windows no signature
    /// can be checked, so no file is trusted.
    /// </summary>
    private static bool IsSigned(string path)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        var fileInfo = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        var fileInfoPointer = Marshal.AllocHGlobal(fileInfo.StructSize);
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WinTrustData
            {
                StructSize = Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // WTD_UI_NONE
                UnionChoice = 1, // WTD_CHOICE_FILE
                FileInfo = fileInfoPointer,
            };
            var action = GenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    #endregion
}

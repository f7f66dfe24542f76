/*
 * Checks files and directories used by Unix extensions. Each must be owned by root or the
 * effective user, have no group or other write bits, and carry no macOS extended ACL.
 * ValidatePathCore lstats every component from the root, so a symbolic link fails the type check.
 * OpenManifest reopens the checked manifest and compares the descriptor and a second walk against
 * the first, so a swap in between throws. CreatePrivatePipeDirectory makes an mkdtemp directory
 * under a link-resolved temp path and records its status in PrivateDirectories, and
 * RemovePrivatePipeDirectory deletes only recorded directories and the two bridge sockets inside
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Text;

namespace DravaZo.Extensions;

internal static class ExtensionUnixFileTrust
{
    /// <summary>
    /// The type constants are compared against Mode &amp; TypeMask, so a link, socket, directory
    /// and regular file each yield exactly one of them.
    /// </summary>
    private const int TypeMask = 0xF000;
    private const int DirectoryType = 0x4000;
    private const int RegularFileType = 0x8000;
    private const int SymbolicLinkType = 0xA000;
    private const int SocketType = 0xC000;
    /// <summary>
    /// Any of these bits makes IsTrustedStatus reject, except for the sticky-directory exemption.
    /// </summary>
    private const int GroupOrOtherWrite = 0x12;
    private const int StickyBit = 0x200;
    private const int SetIdBits = 0xC00;
    private const int ExecuteBits = 0x49;
    /// <summary>
    /// The exact permission and special bits a pipe directory must have. It is compared against
    /// Mode &amp; PermissionAndSpecialBits, so any extra bit, sticky or set-id included, fails.
    /// </summary>
    private const int PrivateDirectoryMode = 0x1C0;
    private const int PermissionAndSpecialBits = 0xFFF;
    /// <summary>
    /// Limit for the UTF-8 length of directory plus "bridge.control", checked by
    /// RequirePipePathLength.
    /// </summary>
    private const int MaximumPipePathBytes = 100;
    private const int DarwinExtendedAcl = 0x100;
    private const int DarwinInvalidArgument = 22;
    /// <summary>
    /// No BOM, and invalid bytes throw instead of being replaced, so a generated name that is not
    /// valid UTF-8 fails rather than being altered.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Maps each created pipe directory to the status captured right after creation. It is guarded
    /// by locking the dictionary itself, and RemovePrivatePipeDirectory ignores any path not in it.
    /// </summary>
    private static readonly Dictionary<string, FileStatus> PrivateDirectories = new(StringComparer.Ordinal);

    /// <summary>
    /// Uses lstat semantics: a link reports itself, not its target, which is what lets component
    /// walks see links.
    /// </summary>
    [DllImport("System.Native", EntryPoint = "SystemNative_LStat", SetLastError = true)]
    private static extern int LStat([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out FileStatus status);

    [DllImport("System.Native", EntryPoint = "SystemNative_FStat", SetLastError = true)]
    private static extern int FStat(SafeFileHandle descriptor, out FileStatus status);

    [DllImport("System.Native", EntryPoint = "SystemNative_GetEUid")]
    private static extern uint GetEUid();

    [DllImport("System.Native", EntryPoint = "SystemNative_Open", SetLastError = true)]
    private static extern nint Open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, int mode);

    [DllImport("System.Native", EntryPoint = "SystemNative_MkdTemp", SetLastError = true)]
    private static extern nint MkdTemp([In, Out] byte[] pathTemplate);

    /// <summary>
    /// The macOS library imports are reached only behind OperatingSystem.IsMacOS checks.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "acl_get_file", SetLastError = true)]
    private static extern nint AclGetFile([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int type);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static extern nint AclGetFd(int descriptor, int type);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "acl_get_entry", SetLastError = true)]
    private static extern int AclGetEntry(nint acl, int entryId, out nint entry);

    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "acl_free", SetLastError = true)]
    private static extern int AclFree(nint acl);

    /// <summary>
    /// allowStickyAncestors is false, so a world-writable sticky ancestor fails here even though
    /// pipe directory checks accept one.
    /// </summary>
    internal static void ValidatePath(string path, bool directory = false, bool executable = false)
    {
        EnsureSupported();
        ValidatePathCore(CanonicalPath(path), directory, executable, false);
    }

    internal static FileStream OpenManifest(string path)
    {
        EnsureSupported();
        path = CanonicalPath(path);
        // Status from the path walk before opening, compared later against the opened descriptor.
        FileStatus before = ValidatePathCore(path, false, false, false);
        // The flag value is passed through unchanged; -1 signals failure.
        nint raw = NativeCall(() => Open(path, 0x210, 0));
        if (raw == new nint(-1))
            throw new IOException("The trusted Unix extension manifest could not be opened.");
        // From here the descriptor is owned by the handle, and any throw closes it in the finally
        // block.
        SafeFileHandle handle = new(raw, true);
        try
        {
            // The opened descriptor must itself pass the owner, type and permission rules, be the
            // same file as the walked path, and have no ACL. Then the path is walked again and
            // must still match.
            FileStatus fileStatus = ReadStatus(handle);
            RequireTrustedStatus(fileStatus, EffectiveUserId(), false, false, false);
            RequireSameFile(before, fileStatus);
            RequireNoExtendedAcl(handle);
            RequireSameFile(fileStatus, ValidatePathCore(path, false, false, false));
            FileStream result = new(handle, FileAccess.Read);
            // Clearing the local hands ownership to the FileStream, so the finally block does not
            // close the returned descriptor.
            handle = null!;
            return result;
        }
        finally
        {
            handle?.Dispose();
        }
    }

    internal static string CreatePrivatePipeDirectory()
    {
        EnsureSupported();
        // The temp path is resolved through links first because ValidatePathCore rejects any link
        // component.
        string temporary = ResolveTrustedTemporaryPath(Path.GetTempPath());
        // mkdtemp replaces the trailing XXXXXX in place, so the template already has the final
        // length and the length check is valid before creation.
        string template = Path.Combine(temporary, "is-ext-XXXXXX");
        RequirePipePathLength(template);
        // Null-terminated buffer written in place by MkdTemp; a zero return means failure.
        byte[] buffer = Utf8.GetBytes(template + "\0");
        if (NativeCall(() => MkdTemp(buffer)) == nint.Zero)
            throw new IOException("A private Unix extension pipe directory could not be created.");
        // The generated name is read back up to the first zero byte.
        string directory = Utf8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
        FileStatus status = ReadStatus(directory);
        uint owner = EffectiveUserId();
        // The new entry must be a directory owned by the effective user with exactly
        // PrivateDirectoryMode.
        if (status.Uid != owner || (status.Mode & TypeMask) != DirectoryType ||
            (status.Mode & PermissionAndSpecialBits) != PrivateDirectoryMode)
            throw new IOException("The Unix extension pipe directory is not private.");
        // Registered before the walk so the catch below can delete it; RemovePrivatePipeDirectory
        // ignores unregistered paths.
        lock (PrivateDirectories)
            PrivateDirectories.Add(directory, status);
        try
        {
            // Sticky ancestors are allowed because temp parents may be root-owned sticky
            // directories.
            RequireSameFile(status, ValidatePathCore(directory, true, false, true));
            RequirePipePathLength(directory);
            return directory;
        }
        catch
        {
            RemovePrivatePipeDirectory(directory);
            throw;
        }
    }

    internal static void RemovePrivatePipeDirectory(string? directory)
    {
        // The whole cleanup runs under the lock, so it cannot interleave with registration. A null
        // or unregistered directory returns without touching the disk.
        lock (PrivateDirectories)
        {
            if (directory is null || !PrivateDirectories.TryGetValue(directory, out FileStatus expected))
                return;
            try
            {
                VerifyPrivateDirectory(directory, expected);
                // Only these two names are removed. A missing one is skipped because TryReadStatus
                // returns false for error code 2. One that is not a socket or has another owner
                // stops cleanup and leaves the directory registered.
                foreach (string name in new[] { "bridge", "bridge.control" })
                {
                    string candidate = Path.Combine(directory, name);
                    if (!TryReadStatus(candidate, out FileStatus status)) continue;
                    if ((status.Mode & TypeMask) != SocketType || status.Uid != expected.Uid) return;
                    // Re-verified before each delete, so a directory replaced between steps throws
                    // instead of losing a file elsewhere.
                    VerifyPrivateDirectory(directory, expected);
                    File.Delete(candidate);
                }
                VerifyPrivateDirectory(directory, expected);
                // The delete is non-recursive, so leftover entries make it throw.
                Directory.Delete(directory, false);
                PrivateDirectories.Remove(directory);
            }
            catch (Exception exception) when
                (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    private static void VerifyPrivateDirectory(string directory, FileStatus expected)
    {
        // The walk must return the same file recorded at creation, still owned by the effective
        // user with exactly PrivateDirectoryMode.
        FileStatus actual = ValidatePathCore(directory, true, false, true);
        RequireSameFile(expected, actual);
        if (actual.Uid != EffectiveUserId() ||
            (actual.Mode & PermissionAndSpecialBits) != PrivateDirectoryMode)
            throw new IOException("The Unix extension pipe directory changed before cleanup.");
    }

    /// <summary>
    /// Walks from "/" and returns the final component's status. For "/opt/ext/tool" with executable
    /// set, "/", "/opt" and "/opt/ext" must be directories, and "tool" must be a regular file with
    /// an execute bit and no set-id bits. Every step also runs the ACL check.
    /// </summary>
    private static FileStatus ValidatePathCore(string path, bool directory, bool executable, bool allowStickyAncestors)
    {
        uint effectiveUser = EffectiveUserId();
        string current = "/";
        FileStatus status = ReadStatus(current);
        RequireTrustedStatus(status, effectiveUser, true, false, allowStickyAncestors);
        RequireNoExtendedAcl(current);
        string[] components = path.Substring(1).Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < components.Length; index++)
        {
            current = Path.Combine(current, components[index]);
            status = ReadStatus(current);
            // Every component but the last must be a directory. Only the last is held to the
            // directory or executable request.
            bool ancestor = index < components.Length - 1;
            RequireTrustedStatus(status, effectiveUser, ancestor || directory,
                !ancestor && executable,
                ancestor && allowStickyAncestors);
            RequireNoExtendedAcl(current);
        }
        // "/" splits into zero components and is accepted only when a directory was requested.
        if (components.Length == 0 && !directory)
            throw new IOException("A Unix extension file path cannot name a directory.");
        return status;
    }

    private static string ResolveTrustedTemporaryPath(string path)
    {
        path = CanonicalPath(path);
        uint effectiveUser = EffectiveUserId();
        // Each found link rewrites the path and restarts the walk from "/", at most 40 times. For
        // example, if "/a" is a root-owned link to "/c", then "/a/d" becomes "/c/d" and the walk
        // starts over.
        for (int resolution = 0; resolution < 40; resolution++)
        {
            string current = "/";
            RequireTrustedStatus(ReadStatus(current), effectiveUser, true, false, true);
            RequireNoExtendedAcl(current);
            string[] components = path.Substring(1).Split('/', StringSplitOptions.RemoveEmptyEntries);
            bool restarted = false;
            for (int index = 0; index < components.Length; index++)
            {
                current = Path.Combine(current, components[index]);
                FileStatus status = ReadStatus(current);
                if ((status.Mode & TypeMask) == SymbolicLinkType)
                {
                    // Links are accepted only on macOS and only when owned by root.
                    if (!OperatingSystem.IsMacOS() || status.Uid != 0)
                        throw new IOException("The Unix extension temporary path contains an untrusted link.");
                    // ResolveLinkTarget(true) follows the whole chain to the final target.
                    FileSystemInfo? target = new DirectoryInfo(current).ResolveLinkTarget(true);
                    if (target is null)
                        throw new IOException("The Unix extension temporary path could not be resolved.");
                    string resolved = target.FullName;
                    for (int rest = index + 1; rest < components.Length; rest++)
                        resolved = Path.Combine(resolved, components[rest]);
                    path = CanonicalPath(resolved);
                    restarted = true;
                    break;
                }
                RequireTrustedStatus(status, effectiveUser, true, false, true);
                RequireNoExtendedAcl(current);
            }
            if (!restarted) return path;
        }
        throw new IOException("The Unix extension temporary path has too many links.");
    }

    private static string CanonicalPath(string path)
    {
        // Rejects blank, relative or nul-containing input. GetFullPath must return the input
        // unchanged apart from a trailing separator: "/tmp/x/" passes as "/tmp/x", while
        // "/tmp/../etc" becomes "/etc" and throws.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.IndexOf('\0') >= 0)
            throw new IOException("Unix extension paths must be absolute.");
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!string.Equals(full, Path.TrimEndingDirectorySeparator(path), StringComparison.Ordinal))
            throw new IOException("Unix extension paths must be canonical without relative components.");
        return full;
    }

    private static void RequirePipePathLength(string directory)
    {
        // "bridge.control" is the longer of the two socket names, so checking it covers "bridge"
        // too.
        if (Utf8.GetByteCount(Path.Combine(directory, "bridge.control")) > MaximumPipePathBytes)
            throw new IOException("The private Unix extension pipe address exceeds its supported length.");
    }

    /// <summary>
    /// Owner must be root or effectiveUser, and the type must be exactly directory or regular file.
    /// Group or other write passes only for a root-owned sticky directory when allowed. Executable
    /// needs an execute bit and no set-id bits.
    /// </summary>
    internal static bool IsTrustedStatus(int mode, uint owner, uint effectiveUser, bool directory,
        bool executable, bool allowStickyTemporaryDirectory = false)
    {
        if ((owner != 0 && owner != effectiveUser) ||
            (mode & TypeMask) != (directory ? DirectoryType : RegularFileType))
            return false;
        bool sticky = directory && allowStickyTemporaryDirectory && owner == 0 && (mode & StickyBit) != 0;
        if ((mode & GroupOrOtherWrite) != 0 && !sticky) return false;
        return !executable || ((mode & ExecuteBits) != 0 && (mode & SetIdBits) == 0);
    }

    private static void RequireTrustedStatus(FileStatus status, uint uid, bool directory, bool executable,
        bool allowStickyTemporaryDirectory)
    {
        if (!IsTrustedStatus(status.Mode, status.Uid, uid, directory, executable, allowStickyTemporaryDirectory))
            throw new IOException("The Unix extension path has an untrusted owner, type or permissions.");
    }

    private static void RequireSameFile(FileStatus expected, FileStatus actual)
    {
        // Sizes and times are ignored, so content writes do not trip this; only identity, type,
        // permissions and ownership do.
        if (expected.Dev != actual.Dev || expected.Ino != actual.Ino || expected.Mode != actual.Mode ||
            expected.Uid != actual.Uid || expected.Gid != actual.Gid)
            throw new IOException("The Unix extension path changed during trust verification.");
    }

    private static FileStatus ReadStatus(string path)
    {
        if (!TryReadStatus(path, out FileStatus status))
            throw new IOException("The Unix extension path is unavailable.");
        return status;
    }

    /// <summary>
    /// rc 0 returns true and error code 2 returns false; any other failure throws, so only that one
    /// code is treated as absent.
    /// </summary>
    private static bool TryReadStatus(string path, out FileStatus status)
    {
        FileStatus result = default;
        int rc = NativeCall(() => LStat(path, out result));
        status = result;
        if (rc == 0) return true;
        if (Marshal.GetLastPInvokeError() == 2) return false;
        throw new IOException("The Unix extension path could not be inspected.");
    }

    private static FileStatus ReadStatus(SafeFileHandle handle)
    {
        FileStatus result = default;
        if (NativeCall(() => FStat(handle, out result)) != 0)
            throw new IOException("The opened Unix extension file could not be inspected.");
        return result;
    }

    /// <summary>
    /// Read fresh on each call rather than cached.
    /// </summary>
    private static uint EffectiveUserId() => NativeCall(GetEUid);

    /// <summary>
    /// Does nothing off macOS.
    /// </summary>
    private static void RequireNoExtendedAcl(string path)
    {
        if (!OperatingSystem.IsMacOS()) return;
        RequireEmptyDarwinAcl(() => AclGetFile(path, DarwinExtendedAcl), () => ReadStatus(path));
    }

    private static void RequireNoExtendedAcl(SafeFileHandle handle)
    {
        if (!OperatingSystem.IsMacOS()) return;
        // The descriptor number comes from the handle. The checked conversion throws
        // OverflowException if it does not fit an int.
        RequireEmptyDarwinAcl(() => AclGetFd(checked((int)handle.DangerousGetHandle().ToInt64()), DarwinExtendedAcl),
            () => ReadStatus(handle));
    }

    /// <summary>
    /// Status is read before and after the ACL query, and both reads must match. A zero result with
    /// error code 2 counts as no ACL. Otherwise reading entry 0 must fail with
    /// DarwinInvalidArgument, meaning the list is empty. The ACL is freed in finally, and a failed
    /// free also throws.
    /// </summary>
    private static void RequireEmptyDarwinAcl(Func<nint> getAcl, Func<FileStatus> readStatus)
    {
        FileStatus before = readStatus();
        nint acl = NativeCall(getAcl);
        if (acl == nint.Zero)
        {
            if (Marshal.GetLastPInvokeError() != 2)
                throw new IOException("The Unix extension path ACL could not be verified.");
            RequireSameFile(before, readStatus());
            return;
        }
        try
        {
            if (NativeCall(() => AclGetEntry(acl, 0, out _)) != -1 ||
                Marshal.GetLastPInvokeError() != DarwinInvalidArgument)
                throw new IOException("Unix extension paths must not have extended ACL entries.");
        }
        finally
        {
            if (NativeCall(() => AclFree(acl)) != 0)
                throw new IOException("The Unix extension ACL inspection could not be completed.");
        }
        RequireSameFile(before, readStatus());
    }

    /// <summary>
    /// Library-loading failures become IOException, so callers see one exception type; other
    /// exceptions pass through unchanged.
    /// </summary>
    private static T NativeCall<T>(Func<T> operation)
    {
        try { return operation(); }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        { throw new IOException("The supported Unix extension trust APIs are unavailable.", exception); }
    }

    /// <summary>
    /// Requires Linux or macOS, runtime major version 10, x64 or arm64, and a FileStatus marshaled
    /// size of 120 bytes, matching what the System.Native stat calls fill.
    /// </summary>
    private static void EnsureSupported()
    {
        if ((!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) || Environment.Version.Major != 10 ||
            (RuntimeInformation.ProcessArchitecture is not Architecture.X64 and not Architecture.Arm64) ||
            Marshal.SizeOf<FileStatus>() != 120)
            throw new PlatformNotSupportedException(
                "Unix extension file trust requires .NET 10 on Linux/macOS x64 or arm64.");
    }

    /// <summary>
    /// Field order defines the marshaled layout and must not change; only Mode, Uid, Gid, Dev and
    /// Ino are read here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileStatus
    {
        internal int Flags, Mode;
        internal uint Uid, Gid;
        internal long Size, ATime, ATimeNsec, MTime, MTimeNsec, CTime, CTimeNsec,
            BirthTime, BirthTimeNsec, Dev, RDev, Ino;
        internal uint UserFlags;
    }
}

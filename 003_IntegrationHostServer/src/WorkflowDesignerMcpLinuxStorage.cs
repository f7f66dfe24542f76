/*
 * Creates and pins a chain of owner-only directories from the filesystem root, then opens files
 * only relative to those pinned handles. EnsureRestrictedDirectory walks the path, holds an open
 * handle for every component, and records which flat files and child directory names each scoped
 * directory may hold. VerifyHeldDirectories re-checks each held handle against a fresh walk of its
 * path and re-checks scoped contents. OpenPrivateFile runs that verification before and around
 * every file open, all under one lock. LinuxMcpStorageNative wraps the libc calls and the
 * identity, owner, mode and path checks they all rely on.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
namespace IntegrationHost.Server;
internal sealed class WorkflowDesignerMcpLinuxSecureDirectoryPlatform:IWorkflowDesignerMcpSecureDirectoryPlatform,IDisposable{
/// <summary>
/// When repairPermissions is true, EnsureRestrictedDirectory rewrites the directory mode and flat
/// file modes instead of only checking them; gate serializes every access to held and scopes.
/// </summary>
private bool disposed;private readonly bool repairPermissions;private readonly object gate=new();
/// <summary>
/// Maps each normalized absolute path, including "/" and every ancestor, to the directory handle
/// opened for it, so later opens are relative to the handle rather than the name.
/// </summary>
private readonly Dictionary<string,SafeFileHandle> held=new(StringComparer.Ordinal);
/// <summary>
/// Only directories passed to EnsureRestrictedDirectory get a policy; every scope key is also a key
/// in held, which VerifyHeldDirectories relies on.
/// </summary>
private readonly Dictionary<string,(bool AllowFlat,HashSet<string> AllowedChildren)> scopes=new(StringComparer.Ordinal);
internal WorkflowDesignerMcpLinuxSecureDirectoryPlatform(bool repairPermissions=true)=>this.repairPermissions=repairPermissions;
public void EnsureRestrictedDirectory(string directoryPath,bool allowFlatFiles,IReadOnlyCollection<string> allowedChildDirectoryNames){
if(!OperatingSystem.IsLinux())throw new PlatformNotSupportedException("Linux MCP storage requires Linux.");
if(!Path.IsPathFullyQualified(directoryPath))throw new ArgumentException("An absolute secure directory is required.");
// GetFullPath removes "." and ".." segments and the trim drops a trailing slash, so "/srv/mcp/"
// and "/srv/x/../mcp" both become the key "/srv/mcp".
var normalized=Path.TrimEndingDirectorySeparator(Path.GetFullPath(directoryPath));
if(!Path.IsPathFullyQualified(normalized)||normalized=="/")throw new ArgumentException("An absolute non-root secure directory is required.");
var children=new HashSet<string>(allowedChildDirectoryNames??throw new ArgumentNullException(nameof(allowedChildDirectoryNames)),StringComparer.Ordinal);
// A child name must be a single path segment, so "a/b" fails because GetFileName returns only "b".
if(children.Any(static name=>string.IsNullOrWhiteSpace(name)||name is "."or".."||name!=Path.GetFileName(name)))throw new ArgumentException("Invalid secure-directory child name.");
// The steps run in order: pin the chain, require a real owned directory, optionally set mode 448
// (PrivateDirectoryMode), then demand exactly that mode before recording the policy and checking
// entries. A repeated call with the same path replaces the earlier policy.
lock(gate){ThrowIfDisposed();var handle=EnsureChain(normalized);LinuxMcpStorageNative.RequireOwned(handle,true);if(repairPermissions)LinuxMcpStorageNative.SetMode(handle,448);RequirePrivateDirectory(handle);scopes[normalized]=(allowFlatFiles,children);VerifyContents(normalized,handle,scopes[normalized],repairPermissions);}
}
/// <summary>
/// Scoped directories must stay private, while plain ancestors only need the trusted-ancestor rule.
/// Contents are checked without repair, so a flat file whose mode drifted from 384 now throws
/// instead of being reset.
/// </summary>
public void VerifyHeldDirectories(){lock(gate){ThrowIfDisposed();foreach(var item in held){VerifyBinding(item.Key,item.Value);if(scopes.ContainsKey(item.Key))RequirePrivateDirectory(item.Value);else LinuxMcpStorageNative.RequireTrustedAncestor(item.Value);}foreach(var scope in scopes)VerifyContents(scope.Key,held[scope.Key],scope.Value,false);}}
internal SafeFileHandle OpenPrivateFile(string directory,string name,bool create){
// The name must be one non-empty segment other than "." or "..".
if(name!=Path.GetFileName(name)||name is "."or".."||string.IsNullOrWhiteSpace(name))throw new ArgumentException("A flat secure filename is required.");
// The directory must already be held, or the dictionary lookup throws. With create, the exclusive
// flag makes opening an existing name fail; without it the file opens read-only. Either way, the
// result must be a single-link owned regular file with mode 384 whose path resolves to
// directory/name, or the handle is disposed and the error rethrown.
lock(gate){VerifyHeldDirectories();var parent=held[Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory))];var file=LinuxMcpStorageNative.OpenAt(parent,name,(create?LinuxMcpStorageNative.Create|LinuxMcpStorageNative.Exclusive|LinuxMcpStorageNative.ReadWrite:LinuxMcpStorageNative.ReadOnly)|LinuxMcpStorageNative.NoFollow|LinuxMcpStorageNative.CloseOnExec|LinuxMcpStorageNative.NonBlocking,384);try{LinuxMcpStorageNative.RequireOwned(file,false);if((LinuxMcpStorageNative.Info(file).Mode&4095)!=384)throw new InvalidOperationException("The MCP key file permissions are not private.");LinuxMcpStorageNative.RequirePath(file,Path.Combine(directory,name));return file;}catch{file.Dispose();throw;}}
}
/// <summary>
/// Releases every pinned handle once; later calls reach ThrowIfDisposed and fail.
/// </summary>
public void Dispose(){lock(gate){if(disposed)return;disposed=true;foreach(var item in held.Values)item.Dispose();held.Clear();scopes.Clear();}}
/// <summary>
/// For "/srv/mcp" this pins "/", then "/srv", then "/srv/mcp". Each parent is re-checked as a
/// trusted ancestor before a child is opened from it. A held component is re-verified instead of
/// reopened, and a component whose open fails with code 2 is created private and opened again.
/// </summary>
private SafeFileHandle EnsureChain(string path){if(!held.ContainsKey("/"))held["/"]=LinuxMcpStorageNative.OpenRoot();var current="/";foreach(var name in path.Split('/',StringSplitOptions.RemoveEmptyEntries)){var parent=held[current];LinuxMcpStorageNative.RequireTrustedAncestor(parent);var next=Path.Combine(current,name);if(held.TryGetValue(next,out var existing))VerifyBinding(next,existing);else{SafeFileHandle child;try{child=LinuxMcpStorageNative.OpenDirectoryAt(parent,name);}catch(Win32Exception ex) when(ex.NativeErrorCode==2){LinuxMcpStorageNative.CreateDirectoryAt(parent,name);child=LinuxMcpStorageNative.OpenDirectoryAt(parent,name);}try{LinuxMcpStorageNative.RequireTrustedAncestor(child);LinuxMcpStorageNative.RequirePath(child,next);held.Add(next,child);}catch{child.Dispose();throw;}}current=next;}return held[path];}
/// <summary>
/// Passes only when the pinned handle still reports the same path and the same inode and device as
/// a fresh, link-free walk of that path.
/// </summary>
private static void VerifyBinding(string path,SafeFileHandle expected){LinuxMcpStorageNative.RequirePath(expected,path);using var reopened=LinuxMcpStorageNative.OpenExistingDirectoryChain(path);var first=LinuxMcpStorageNative.Info(expected);var second=LinuxMcpStorageNative.Info(reopened);if(first.Inode!=second.Inode||first.DeviceMajor!=second.DeviceMajor||first.DeviceMinor!=second.DeviceMinor)throw new InvalidOperationException("The MCP secure directory was replaced.");}
private static void RequirePrivateDirectory(SafeFileHandle handle){LinuxMcpStorageNative.RequireOwned(handle,true);if((LinuxMcpStorageNative.Info(handle).Mode&4095)!=448)throw new InvalidOperationException("The MCP directory permissions are not private.");}
/// <summary>
/// Entries are listed by name, but each is opened through the pinned handle without following
/// links, and the directory's path is checked before and after the loop. Allowed child directories
/// are checked only for type and owner here.
/// </summary>
private static void VerifyContents(string path,SafeFileHandle directory,(bool AllowFlat,HashSet<string> AllowedChildren) policy,bool restrictFiles){LinuxMcpStorageNative.RequirePath(directory,path);foreach(var fullName in Directory.EnumerateFileSystemEntries(path)){using var child=LinuxMcpStorageNative.OpenAt(directory,Path.GetFileName(fullName),LinuxMcpStorageNative.NonBlocking|LinuxMcpStorageNative.NoFollow|LinuxMcpStorageNative.CloseOnExec,0);var info=LinuxMcpStorageNative.Info(child);LinuxMcpStorageNative.RequirePath(child,fullName);if((info.Mode&0xF000)==0x4000){if(!policy.AllowedChildren.Contains(Path.GetFileName(fullName)))throw new InvalidOperationException("Unexpected MCP storage child directory.");LinuxMcpStorageNative.RequireOwned(child,true);continue;}if(!policy.AllowFlat)throw new InvalidOperationException("Unexpected file in an MCP storage parent.");LinuxMcpStorageNative.RequireOwned(child,false);if(restrictFiles){LinuxMcpStorageNative.SetMode(child,384);continue;}if((info.Mode&4095)!=384)throw new InvalidOperationException("MCP record permissions changed.");}LinuxMcpStorageNative.RequirePath(directory,path);}
private void ThrowIfDisposed(){if(disposed)throw new ObjectDisposedException(nameof(WorkflowDesignerMcpLinuxSecureDirectoryPlatform));}
}
internal static class LinuxMcpStorageNative{
internal const int ReadOnly=0,ReadWrite=2,Create=0x40,Exclusive=0x80,NonBlocking=0x800,DirectoryFlag=0x10000,NoFollow=0x20000,CloseOnExec=0x80000;
internal const uint PrivateDirectoryMode=448,PrivateFileMode=384;
[DllImport("libc")]private static extern uint geteuid();
[DllImport("libc",SetLastError=true)]private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path,int flags,uint mode);
[DllImport("libc",SetLastError=true)]private static extern int openat(SafeFileHandle parent,[MarshalAs(UnmanagedType.LPUTF8Str)] string name,int flags,uint mode);
[DllImport("libc",SetLastError=true)]private static extern int mkdirat(SafeFileHandle parent,[MarshalAs(UnmanagedType.LPUTF8Str)] string name,uint mode);
[DllImport("libc",SetLastError=true)]private static extern int fchmod(SafeFileHandle file,uint mode);
[DllImport("libc",SetLastError=true)]private static extern int statx(SafeFileHandle file,[MarshalAs(UnmanagedType.LPUTF8Str)] string path,int flags,uint mask,out FileInfo info);
[DllImport("libc",SetLastError=true)]private static extern long readlink([MarshalAs(UnmanagedType.LPUTF8Str)] string path,byte[] buffer,ulong length);
/// <summary>
/// Field offsets follow the kernel statx structure; Size covers the whole buffer the call may fill.
/// </summary>
[StructLayout(LayoutKind.Explicit,Size=256)]internal struct FileInfo{[FieldOffset(0)]internal uint Mask;[FieldOffset(16)]internal uint Links;[FieldOffset(20)]internal uint Owner;[FieldOffset(28)]internal ushort Mode;[FieldOffset(32)]internal ulong Inode;[FieldOffset(40)]internal ulong Size;[FieldOffset(136)]internal uint DeviceMajor;[FieldOffset(140)]internal uint DeviceMinor;}
internal static uint User=>geteuid();
/// <summary>
/// The root handle starts every chain, and all other directories are opened relative to it.
/// </summary>
internal static SafeFileHandle OpenRoot(){var fd=open("/",DirectoryFlag|CloseOnExec|NoFollow,0);if(fd<0)throw Error("Cannot open the Linux filesystem root.");return new SafeFileHandle(fd,true);} 
internal static SafeFileHandle OpenAt(SafeFileHandle parent,string name,int flags,uint mode){var fd=openat(parent,name,flags,mode);if(fd<0)throw Error("Cannot open the MCP storage object without following links.");return new SafeFileHandle(fd,true);}
internal static SafeFileHandle OpenDirectoryAt(SafeFileHandle parent,string name)=>OpenAt(parent,name,DirectoryFlag|NoFollow|CloseOnExec,0);
/// <summary>
/// Failure code 17 is not raised, so the caller's reopen and checks decide whether the existing
/// entry is acceptable.
/// </summary>
internal static void CreateDirectoryAt(SafeFileHandle parent,string name){if(mkdirat(parent,name,PrivateDirectoryMode)!=0&&Marshal.GetLastPInvokeError()!=17)throw Error("Cannot create the private MCP directory.");}
/// <summary>
/// Opens each component relative to the previous handle and checks it before going deeper. The
/// previous handle is disposed at each step, and the current one is disposed on any failure.
/// </summary>
internal static SafeFileHandle OpenExistingDirectoryChain(string path){var current=OpenRoot();try{RequireTrustedAncestor(current);foreach(var name in path.Split('/',StringSplitOptions.RemoveEmptyEntries)){var child=OpenDirectoryAt(current,name);current.Dispose();current=child;RequireTrustedAncestor(current);}return current;}catch{current.Dispose();throw;}}
/// <summary>
/// Stats the handle itself through an empty path and rejects results that lack the fields the
/// checks read.
/// </summary>
internal static FileInfo Info(SafeFileHandle handle){if(statx(handle,"",0x1100,0x7FF,out var info)!=0)throw Error("Cannot verify Linux MCP file identity.");if((info.Mask&0x30F)!=0x30F)throw new InvalidOperationException("Incomplete Linux file security metadata.");return info;}
/// <summary>
/// Directories must carry the directory type bits and regular files the regular-file bits. Both
/// must be owned by the effective user, and files must have exactly one link.
/// </summary>
internal static void RequireOwned(SafeFileHandle handle,bool directory){var info=Info(handle);if((info.Mode&0xF000)!=(directory?0x4000:0x8000)||info.Owner!=User||!directory&&info.Links!=1)throw new InvalidOperationException("MCP storage requires service-owned real directories and single-link regular files.");}
/// <summary>
/// An ancestor owned by root or the service passes. If it is group- or other-writable, it also
/// needs root ownership and the sticky bit.
/// </summary>
internal static void RequireTrustedAncestor(SafeFileHandle handle){var info=Info(handle);bool otherWritable=(info.Mode&18)!=0,sticky=info.Owner==0&&(info.Mode&512)!=0;if((info.Mode&0xF000)!=0x4000||(info.Owner!=0&&info.Owner!=User)||(otherWritable&&!sticky))throw new InvalidOperationException("The MCP storage ancestor is not owned and protected by the service or root.");}
internal static void SetMode(SafeFileHandle handle,uint mode){if(fchmod(handle,mode)!=0)throw Error("Cannot restrict Linux MCP storage permissions.");}
/// <summary>
/// Reads where the kernel resolves the descriptor through /proc/self/fd. A result that fills the
/// whole buffer counts as failure because it may be truncated.
/// </summary>
internal static void RequirePath(SafeFileHandle handle,string expected){var bytes=new byte[8192];long length=readlink("/proc/self/fd/"+handle.DangerousGetHandle().ToInt64(),bytes,(ulong)bytes.Length);if(length<0||length>=bytes.Length)throw Error("Cannot verify the pinned MCP storage pathname.");var actual=Encoding.UTF8.GetString(bytes,0,(int)length);if(!string.Equals(actual,Path.TrimEndingDirectorySeparator(Path.GetFullPath(expected)),StringComparison.Ordinal))throw new InvalidOperationException("The MCP storage object moved or resolves to another path.");}
private static Win32Exception Error(string message)=>new(Marshal.GetLastPInvokeError(),message);
}

/*
 * Provides integrity and support helpers for a VPN client. Authenticode checks go through
 * WinVerifyTrust, and bundled binaries are checked by SHA-256 against an embedded manifest.
 * Profiles are validated into normalized copies. An installer is a stub executable followed by a
 * zip and a 48-byte trailer; extraction finds that trailer before any certificate table, checks
 * the hash, and unpacks only to paths under the root. Also defines the exponential retry delay, a
 * rotating diagnostics log with zip export, and the engine contract and string-coded exception.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.IO.Compression;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
namespace Aurora.Vpn;
public static class Authenticode {
 [DllImport("wintrust.dll",ExactSpelling=true)] static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] struct FileInfo { public uint Size; public nint Path, File, KnownSubject; }
 [StructLayout(LayoutKind.Sequential)] struct TrustData { public uint Size; public nint Policy, Sip; public uint Ui,Revocation,Choice; public nint File; public uint StateAction; public nint State, Url; public uint Flags, Context; public nint Signature; }
 /// <summary>
 /// FileInfo is marshalled into unmanaged memory because TrustData refers to it only by pointer.
 /// The path is made absolute before it is copied to COM memory.
 /// </summary>
 public static bool Verify(string path){ FileInfo fi=new(){Size=(uint)Marshal.SizeOf<FileInfo>(),Path=Marshal.StringToCoTaskMemUni(System.IO.Path.GetFullPath(path))}; nint p=Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>()); Guid action=new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
 Marshal.StructureToPtr(fi,p,false); TrustData td=new(){Size=(uint)Marshal.SizeOf<TrustData>(),Ui=2,Choice=1,File=p,StateAction=1,Flags=0x1000};
 // Only a zero result counts as trusted. The second call, with StateAction=2, releases the
 // verification state the first call opened, and it runs even if the first throws; both buffers
 // are freed afterwards.
 try{return WinVerifyTrust(new IntPtr(-1),ref action,ref td)==0;}finally{td.StateAction=2;WinVerifyTrust(new IntPtr(-1),ref action,ref td);Marshal.FreeHGlobal(p);Marshal.FreeCoTaskMem(fi.Path);} }
}
public static class BinaryIntegrity {
 public const string SingBoxSha256="AAD0EDE010EAFA7B277E520464F3A66FDE820103D737EFF739F40F3CC9451DCC";
 /// <summary>
 /// The embedded manifest is a JSON array of objects with name and sha256. A missing resource, a
 /// missing file or a hex mismatch (compared ignoring case) throws a non-retryable VpnException at
 /// the first failure.
 /// </summary>
 public static void VerifyLegacy(string directory){using Stream stream=typeof(BinaryIntegrity).Assembly.GetManifestResourceStream("Aurora.Vpn.Core.legacy-binaries.lock.json")??throw new VpnException("binary_manifest_missing",false);using StreamReader reader=new(stream);using JsonDocument doc=JsonDocument.Parse(reader.ReadToEnd());foreach(JsonElement e in doc.RootElement.EnumerateArray()){string name=e.GetProperty("name").GetString()!;string path=Path.Combine(directory,name);if(!File.Exists(path))throw new VpnException("component_missing",false);using FileStream fs=File.OpenRead(path);if(!Convert.ToHexString(SHA256.HashData(fs)).Equals(e.GetProperty("sha256").GetString(),StringComparison.OrdinalIgnoreCase))throw new VpnException("component_hash_mismatch",false);}}
}
public sealed record VpnProfile(string RegionId,TunnelMode Mode=TunnelMode.Full,string[]? Applications=null,long? SessionBudgetMilliseconds=null){
 /// <summary>
 /// Returns a normalized copy rather than changing this record. A null SessionBudgetMilliseconds
 /// passes, because the range pattern does not match null.
 /// </summary>
 public VpnProfile Validate(){if(!ServerCatalog.Contains(RegionId)||!Enum.IsDefined(Mode))throw new VpnException("invalid_profile",false);
 if((Applications?.Length??0)>256)throw new VpnException("too_many_applications",false);if(SessionBudgetMilliseconds is < 0 or > 3_600_000)throw new VpnException("invalid_time_budget",false);
 // Each path must be absolute, must not start with a double backslash, must be at most 1024
 // characters and must end in .exe. Paths are then canonicalized, deduplicated and sorted ignoring
 // case, so a null list becomes an empty array.
 string[] paths=(Applications??Array.Empty<string>()).Select(p=>{if(string.IsNullOrWhiteSpace(p)||!Path.IsPathFullyQualified(p)||p.StartsWith("\\\\")||p.Contains('\0')||p.Length>1024||!p.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new VpnException("invalid_application",false);return Path.GetFullPath(p);}).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToArray();return this with{Applications=paths};}
}
public sealed record VpnSnapshot(VpnState State,string? RegionId,TunnelMode Mode,long ConnectedMilliseconds,string? ErrorCode,long Generation,long Revision=0);
/// <summary>
/// Code is also used as the exception message, and Retryable is true unless the caller says
/// otherwise.
/// </summary>
public sealed class VpnException:Exception{public VpnException(string code,bool retryable=true):base(code){Code=code;Retryable=retryable;}public string Code{get;}public bool Retryable{get;}}
/// <summary>
/// HealthFailureCode has a default body returning null, so engines need not implement it.
/// </summary>
public interface IVpnEngine:IAsyncDisposable{event Action Interrupted;bool IsAlive{get;}Task StartAsync(VpnProfile profile,CancellationToken cancellationToken);Task<bool> CheckHealthAsync(CancellationToken cancellationToken);Task StopAsync();string? HealthFailureCode=>null;}
public static class RetryPolicy {
 /// <summary>
 /// The exponent stops at 6, so attempts at 6 and above share the 60-second cap. The result is
 /// jittered between half and all of the cap. Example: attempt 3 with random 0.5 gives cap 8, then
 /// 8*(0.5+0.25)=6 seconds.
 /// </summary>
 public static TimeSpan Delay(int attempt,double random){double cap=Math.Min(60,Math.Pow(2,Math.Min(attempt,6)));return TimeSpan.FromSeconds(cap*(0.5+Math.Clamp(random,0,1)*0.5));}
}
public static class Diagnostics {
 const long Limit=2*1024*1024; static readonly object Gate=new();
 /// <summary>
 /// Rotation triggers once the log reaches 2 MiB. It shifts .2 to .3, .1 to .2, and the live file
 /// to .1, so at most three old files remain. Any failure is swallowed so logging never throws.
 /// </summary>
 public static void Record(string stage,string code,long elapsedMs=0){lock(Gate)try{SecureFiles.EnsureDirectory(SecureFiles.Root);string file=Path.Combine(SecureFiles.Root,"diagnostics.jsonl");if(File.Exists(file)&&new FileInfo(file).Length>=Limit){for(int i=3;i>=1;i--){string s=i==1?file:file+"."+(i-1);if(File.Exists(s))File.Move(s,file+"."+i,true);}}File.AppendAllText(file,JsonSerializer.Serialize(new{time=DateTimeOffset.UtcNow,stage,code,elapsedMs})+"\n");}catch{}}
 /// <summary>
 /// Files larger than Limit+4096 are skipped. The archive is disposed before ToArray so its central
 /// directory is already written, and leaveOpen keeps the MemoryStream usable.
 /// </summary>
 public static byte[] Export(){lock(Gate){using MemoryStream ms=new();using(ZipArchive zip=new(ms,ZipArchiveMode.Create,true)){foreach(string file in Directory.Exists(SecureFiles.Root)?Directory.GetFiles(SecureFiles.Root,"diagnostics.jsonl*"):Array.Empty<string>())if(new FileInfo(file).Length<=Limit+4096)zip.CreateEntryFromFile(file,Path.GetFileName(file));using StreamWriter writer=new(zip.CreateEntry("environment.json").Open());writer.Write(JsonSerializer.Serialize(new{os=Environment.OSVersion.VersionString,architecture=RuntimeInformation.ProcessArchitecture.ToString(),version=typeof(Diagnostics).Assembly.GetName().Version?.ToString()}));}return ms.ToArray();}}
}
public static class InstallerPayload {
 public const int TrailerSize=48; static readonly byte[] Magic=Encoding.ASCII.GetBytes("AURORAV2");
 /// <summary>
 /// The zip must start at position 0: Length and the hash cover the whole stream, and the stream is
 /// rewound before copying. The trailer is magic (8), little-endian length (8) and SHA-256 (32),
 /// totalling TrailerSize.
 /// </summary>
 public static void Append(Stream stub,Stream zip,Stream output){stub.CopyTo(output);long length=zip.Length;byte[] hash=SHA256.HashData(zip);zip.Position=0;zip.CopyTo(output);output.Write(Magic);Span<byte> s=stackalloc byte[8];BinaryPrimitives.WriteInt64LittleEndian(s,length);output.Write(s);output.Write(hash);}
 /// <summary>
 /// The trailer may sit up to 7 bytes before the unsigned end. The length must be positive, at most
 /// 2 GiB and no larger than the bytes before the trailer. The hash is computed while streaming and
 /// compared in fixed time after all bytes have been written to output.
 /// </summary>
 public static void Extract(Stream executable,Stream output){long unsigned=UnsignedEnd(executable);byte[] trailer=new byte[TrailerSize];long payloadEnd=-1;for(int padding=0;padding<=7;padding++){long trailerPosition=unsigned-TrailerSize-padding;if(trailerPosition<0)break;executable.Position=trailerPosition;executable.ReadExactly(trailer);if(trailer.AsSpan(0,8).SequenceEqual(Magic)){payloadEnd=trailerPosition;break;}}if(payloadEnd<0)throw new InvalidDataException("payload_trailer_missing");long length=BinaryPrimitives.ReadInt64LittleEndian(trailer.AsSpan(8,8));if(length<=0||length>2L*1024*1024*1024||length>payloadEnd)throw new InvalidDataException("payload_length_invalid");executable.Position=payloadEnd-length;using IncrementalHash incremental=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);byte[] buffer=new byte[1024*64];while(length>0){int n=executable.Read(buffer,0,(int)Math.Min(buffer.Length,length));if(n==0)throw new EndOfStreamException();output.Write(buffer,0,n);incremental.AppendData(buffer,0,n);length-=n;}if(!CryptographicOperations.FixedTimeEquals(incremental.GetHashAndReset(),trailer.AsSpan(16,32)))throw new InvalidDataException("payload_hash_mismatch");}
 /// <summary>
 /// Non-PE or very short input counts as unsigned in full. For PE32+ the data directories start 112
 /// bytes into the optional header and for PE32 at 96; the +32 selects the fifth 8-byte entry, the
 /// certificate table. That table must end exactly at end of file, and its offset is returned.
 /// </summary>
 static long UnsignedEnd(Stream input){if(input.Length<64)return input.Length;using BinaryReader reader=new(input,Encoding.UTF8,true);input.Position=0;if(reader.ReadUInt16()!=0x5A4D)return input.Length;input.Position=60;uint lfanew=reader.ReadUInt32();if(lfanew>input.Length-160)throw new InvalidDataException("invalid_pe");input.Position=lfanew;if(reader.ReadUInt32()!=0x00004550)throw new InvalidDataException("invalid_pe");input.Position=lfanew+24;ushort magic=reader.ReadUInt16();long optionalStart=lfanew+24;int directories;if(magic==0x20B)directories=112;else if(magic==0x10B)directories=96;else throw new InvalidDataException("invalid_pe");long tableEntry=optionalStart+directories+32;input.Position=tableEntry;uint offset=reader.ReadUInt32();uint size=reader.ReadUInt32();if(offset==0&&size==0)return input.Length;if(offset<tableEntry+8||size<8||(long)offset+size!=input.Length)throw new InvalidDataException("invalid_certificate_table");return offset;}
 /// <summary>
 /// Rejects colons, NULs, rooted paths, empty, "." or ".." segments, and names ending in a dot or
 /// space. Device names are checked before any extension, so "nul.txt" fails. The root gets a
 /// trailing separator so a sibling such as "C:\app2" cannot pass a prefix check against "C:\app".
 /// </summary>
 public static string SafeDestination(string root,string entry){if(string.IsNullOrWhiteSpace(entry)||entry.Length>1024||entry.IndexOfAny(new[]{':','\0'})>=0||Path.IsPathRooted(entry))throw new InvalidDataException("invalid_entry_path");string[] parts=entry.Replace('\\','/').Split('/');foreach(string part in parts){bool invalid=part.Length==0||part=="."||part==".."||part.EndsWith('.')||part.EndsWith(' ');if(invalid)throw new InvalidDataException("invalid_entry_path");string name=part.Split('.')[0].ToUpperInvariant();if(name=="CON"||name=="PRN"||name=="AUX"||name=="NUL"||(name.Length==4&&(name.StartsWith("COM")||name.StartsWith("LPT"))&&char.IsDigit(name[3])))throw new InvalidDataException("reserved_entry_path");}string fullRoot=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string destination=Path.GetFullPath(Path.Combine(fullRoot,entry.Replace('/',Path.DirectorySeparatorChar)));if(!destination.StartsWith(fullRoot,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("path_escape");return destination;}
 /// <summary>
 /// Directory entries (empty Name) are skipped. Duplicate destinations and entries whose Unix mode
 /// bits mark a symbolic link are rejected. Declared sizes are summed with overflow checking
 /// against 5 GiB and 30,000 files, and ExtractToFile refuses to overwrite existing files.
 /// </summary>
 public static void ExtractArchive(string zipPath,string root){using ZipArchive archive=ZipFile.OpenRead(zipPath);HashSet<string> seen=new(StringComparer.OrdinalIgnoreCase);long total=0;foreach(ZipArchiveEntry entry in archive.Entries){if(string.IsNullOrEmpty(entry.Name))continue;string destination=SafeDestination(root,entry.FullName);if(!seen.Add(destination)||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new InvalidDataException("duplicate_or_link_entry");total=checked(total+entry.Length);if(total>5L*1024*1024*1024||seen.Count>30_000)throw new InvalidDataException("payload_too_large");var folder=Path.GetDirectoryName(destination);if(folder!=null)Directory.CreateDirectory(folder);entry.ExtractToFile(destination,false);}}
}

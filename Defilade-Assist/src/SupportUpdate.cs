/*
 * Fetches a signed release receipt from a fixed feed and checks its RSA-SHA256 signature against
 * an embedded public key. If the advertised version is newer, it downloads the zip and checks it
 * against the signed size and digest. The zip is extracted into a fresh staging directory under
 * the cache, validated, given the raw receipt, and moved to a directory named after the version.
 * Current later picks the highest cache directory that still passes IsVerifiedRelease, or else the
 * bundled copy, so a release is re-verified every time it is chosen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

internal sealed class SupportUpdate {
 internal static readonly Version BundledVersion=typeof(SupportUpdate).Assembly.GetName().Version;
 private static readonly Uri Feed=new Uri("https://updates.example/downloads/updates/");
 private const string LauncherName="Defilade-Assist.exe";
 private const string ReceiptName="signed-release.json";
 private static readonly Regex VersionPattern=new Regex(@"^\d{1,4}(?:\.\d{1,5}){3}$");
 private static readonly Regex DigestPattern=new Regex("^[0-9a-fA-F]{64}$");
 private static readonly Regex FileComponent=new Regex(@"^[a-zA-Z0-9._-]+$");
 /// <summary>
 /// IsFileComponent tests this against the text before the first dot, so "con.txt" is rejected as
 /// well as "CON".
 /// </summary>
 private static readonly Regex DeviceName=new Regex("^(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
 /// <summary>
 /// These are byte counts and an entry count: 64 KiB of metadata, a 32 MiB package, 96 MiB of total
 /// extracted data and at most 500 zip entries.
 /// </summary>
 private const int MetadataLimit=65536,DownloadLimit=32*1048576,ExtractLimit=96*1048576,FileLimit=500;
 public sealed class Envelope{public string manifest{get;set;}public string signature{get;set;}}
 public sealed class Manifest{public string version{get;set;}public string asset{get;set;}public long size{get;set;}public string sha256{get;set;}public string launcherSha256{get;set;}}
 internal sealed class Active{internal string Root;internal Version Version;internal string Executable{get{return Path.Combine(Root,LauncherName);}}}
 private readonly string bundledRoot;private readonly string cache;
 internal SupportUpdate(string bundledRoot):this(bundledRoot,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"DefiladeAssist","releases")){}
 /// <summary>
 /// The cache path is normalized so that InstallArchive's cleanup can compare a staging directory's
 /// parent with it by plain string equality.
 /// </summary>
 internal SupportUpdate(string bundledRoot,string cache){this.bundledRoot=bundledRoot;this.cache=Path.GetFullPath(cache);}
 /// <summary>
 /// Only subdirectories whose names parse as a Version greater than the current best are verified,
 /// so the result is the highest verified release regardless of enumeration order. If enumeration
 /// fails, the best found so far is kept.
 /// </summary>
 internal Active Current(){Active a=new Active{Root=bundledRoot,Version=BundledVersion};if(!Directory.Exists(cache))return a;
  Version v;try{foreach(string dir in Directory.EnumerateDirectories(cache))if(Version.TryParse(Path.GetFileName(dir),out v)&&v>a.Version&&IsVerifiedRelease(dir,v))a=new Active{Root=dir,Version=v};}
  catch(IOException){}catch(UnauthorizedAccessException){}return a;}
 /// <summary>
 /// Returns null when the server version is not newer than current. This also sets the TLS protocol
 /// for the whole process.
 /// </summary>
 internal Active Download(Version current,Action<string> status){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;status("正在检查服务器上的客户端版本…");
  // The envelope bytes are kept as received, so the exact signed receipt can be stored beside the
  // installed files.
  byte[] envelope;using(MemoryStream output=new MemoryStream()){DownloadTo(new Uri(Feed,"latest.json"),output,MetadataLimit);envelope=output.ToArray();}
  Manifest release=ReadManifest(envelope);Version available=new Version(release.version);if(available<=current)return null;
  // A release already verified in the cache is returned without downloading the package again.
  string target=Path.Combine(cache,available.ToString());if(IsVerifiedRelease(target,available))return new Active{Root=target,Version=available};
  // The signed size caps the download, so a longer body fails in CopyLimited.
  status("正在下载客户端 V"+available+"…");using(MemoryStream package=new MemoryStream()){DownloadTo(new Uri(Feed,release.asset),package,release.size);
  status("正在校验并保存客户端 V"+available+"…");return InstallArchive(package,envelope,release);}}
 /// <summary>
 /// The envelope carries the manifest and signature as base64. The signature is checked over the
 /// raw manifest bytes before those bytes are parsed.
 /// </summary>
 internal static Manifest ReadManifest(byte[] receipt){try{JavaScriptSerializer strict=new JavaScriptSerializer{MaxJsonLength=MetadataLimit,RecursionLimit=8};
   Envelope envelope=strict.Deserialize<Envelope>(Encoding.UTF8.GetString(receipt));
   if(envelope==null||envelope.manifest==null||envelope.signature==null)throw new InvalidDataException("服务器返回了不完整的发布签名。");
   byte[] raw=Convert.FromBase64String(envelope.manifest),signature=Convert.FromBase64String(envelope.signature);
   using(RSACryptoServiceProvider verifier=new RSACryptoServiceProvider(new CspParameters(24))){
    // Keeps the imported public key out of the persistent key container store.
    verifier.PersistKeyInCsp=false;
    verifier.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String("wsmwOJqaexUWmo0HCIVuu9MDbCeXvVAWTFE8Z6fRNoF4pTv+3wtshHcCwx0Qtbv6E+5VCd2Tvf/pNoDZLNjlXoaXvasAaoNcdzao1yVoPhKoMDDKHbyFP3li6TE7r9fxXO/z5GEIL3s1DDeOTOx26VQJgZwsnTas7ALL1kX/rHAbVM4GKihCJOGbgzsMPp6uqYLyYKse37VSoTI7KnQEJNA7I4vgMpbLcjXJVHp/U44IRZVT1dta3shNDhpGDO1Zzc3SBoXSDRWUiJnijUaMu9GCUf03MUEzwamrH10aBamvIVBYEnCfG8aEv1H/oLlSotRdXA6DnWMaLiIpArZbxYln3rCY5kf2zfMhq7Nblp5ysiNH6nMzsNxvhNCDS/ZKVj52371qXINrdNAoFv1jiW8W/g8QVdME/NWoGnorlMzuDvRz97BrY/XvdGc0PMUGB1dEm2xB8qM0AP0dpuFQ/rDxWMPXMCLg+OHc1FTEfT3GWhJkwPMI07/KEilrjDCd"),Exponent=Convert.FromBase64String("AQAB")});
    if(!verifier.VerifyData(raw,CryptoConfig.MapNameToOID("SHA256"),signature))throw new InvalidDataException("发布签名校验失败。");}
   Manifest release=strict.Deserialize<Manifest>(Encoding.UTF8.GetString(raw));Version version;
   if(release==null||!VersionPattern.IsMatch(release.version??"")||!Version.TryParse(release.version,out version)||version.ToString()!=release.version
    ||release.asset!="Defilade-Client-"+version+".zip"||release.size<=0||release.size>DownloadLimit
    ||!DigestPattern.IsMatch(release.sha256??"")||!DigestPattern.IsMatch(release.launcherSha256??""))
    throw new InvalidDataException("服务器返回了无效的客户端版本信息。");
   // Parse and crypto failures are rewrapped as InvalidDataException, which IsVerifiedRelease
   // treats as "not verified". Other exceptions propagate unchanged.
   return release;}catch(Exception ex){if(ex is ArgumentException||ex is FormatException||ex is InvalidOperationException||ex is CryptographicException)throw new InvalidDataException("服务器返回了无效的发布签名。",ex);throw;}}
 /// <summary>
 /// Only the launcher is hashed here; the payload is checked through IsUsable. The receipt's
 /// version must equal the version parsed from the directory name.
 /// </summary>
 private static bool IsVerifiedRelease(string root,Version version){
  try{string signed=Path.Combine(root,ReceiptName);if(!File.Exists(signed)||new FileInfo(signed).Length>MetadataLimit)return false;
   Manifest release=ReadManifest(File.ReadAllBytes(signed));return release.version==version.ToString()&&CheckFileDigest(Path.Combine(root,LauncherName),release.launcherSha256)&&IsUsable(root);
  }catch(IOException){return false;}catch(InvalidDataException){return false;}catch(UnauthorizedAccessException){return false;}
 }
 /// <summary>
 /// The package must be seekable. It is rewound before hashing and again before extraction, because
 /// hashing reads it to the end.
 /// </summary>
 internal Active InstallArchive(Stream package,byte[] receipt,Manifest release){
  package.Position=0;if(package.Length!=release.size||!MatchesDigest(package,release.sha256))throw new InvalidDataException("客户端压缩包校验失败。");
  Version version=new Version(release.version);Directory.CreateDirectory(cache);string target=Path.Combine(cache,version.ToString());if(IsVerifiedRelease(target,version))return new Active{Root=target,Version=version};
  // Staging names never parse as a Version, so Current ignores half-built directories.
  string stage=Path.Combine(cache,"stage-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(stage);
  try{package.Position=0;ExtractClient(package,stage);
   if(!IsUsable(stage)||!CheckFileDigest(Path.Combine(stage,LauncherName),release.launcherSha256))throw new InvalidDataException("新版启动器或客户端文件未通过校验。");
   // The receipt is written only after the checks pass, so the staging directory can verify only
   // once it is complete.
   File.WriteAllBytes(Path.Combine(stage,ReceiptName),receipt);
   // A target that exists but fails verification is moved aside under an "invalid-" name rather
   // than overwritten. If the final move throws IOException, the install still succeeds when the
   // target now verifies.
   try{if(Directory.Exists(target)){if(IsVerifiedRelease(target,version))return new Active{Root=target,Version=version};
     Directory.Move(target,Path.Combine(cache,"invalid-"+Guid.NewGuid().ToString("N")));}
    Directory.Move(stage,target);}catch(IOException){if(!IsVerifiedRelease(target,version))throw;}
   return new Active{Root=target,Version=version};}
  finally{if(Directory.Exists(stage)&&Path.GetDirectoryName(Path.GetFullPath(stage))==cache){try{Directory.Delete(stage,true);}catch(IOException){}catch(UnauthorizedAccessException){}}}}
 /// <summary>
 /// Accepts either a root layout or a single wrapper folder. For example, "Client/payload/a.dll"
 /// gives start 1, owner "Client" and relative ["payload","a.dll"]. Directory entries and unrelated
 /// entries are skipped, and every client entry must share one owner.
 /// </summary>
 private static void ExtractClient(Stream package,string staging){
  long total=0;string ownerName=null;HashSet<string> seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  using(ZipArchive archive=new ZipArchive(package,ZipArchiveMode.Read,true)){
   if(archive.Entries.Count>FileLimit)throw new InvalidDataException("客户端文件数量超限。");
   foreach(ZipArchiveEntry entry in archive.Entries){
    string[] parts=entry.FullName.Split('/');int start=IsClientEntry(parts[0])?0:parts.Length>1&&IsClientEntry(parts[1])?1:-1;
    if(start<0||String.IsNullOrEmpty(entry.Name))continue;
    string owner=start==0?"":parts[0];if((ownerName!=null&&ownerName!=owner)||(start!=0&&!IsFileComponent(owner)))throw new InvalidDataException("客户端文件分布在多个目录中。");ownerName=owner;
    string[] relative=parts.Skip(start).ToArray();int fileStart=relative.Length==1&&relative[0]==LauncherName?0:relative.Length>=2&&relative[0]=="payload"?1:-1;
    // ".." ends with a dot, so it fails IsFileComponent. Comparing against ExtractLimit-total
    // avoids overflowing the sum. Duplicate paths are detected case-insensitively.
    if(fileStart<0||relative.Any(part=>!IsFileComponent(part))||!seen.Add(String.Join("/",relative))||entry.Length>ExtractLimit-total)throw new InvalidDataException("客户端压缩包路径或大小无效。");
    string destination=Path.Combine(staging,Path.Combine(relative));Directory.CreateDirectory(Path.GetDirectoryName(destination));
    // CreateNew refuses to overwrite. The declared entry length caps the copy, and the written
    // length must then equal it exactly.
    using(Stream source=entry.Open())using(FileStream output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write)){CopyLimited(source,output,entry.Length);if(output.Length!=entry.Length)throw new InvalidDataException("客户端文件未完整解压。");}total+=entry.Length;}}}
 private static bool IsClientEntry(string name){return name=="payload"||name==LauncherName;}
 private static bool IsFileComponent(string value){return FileComponent.IsMatch(value)&&!value.EndsWith(".", StringComparison.Ordinal)&&!DeviceName.IsMatch(value.Split('.')[0]);}
 private static bool IsUsable(string root){string format=Path.Combine(root,"payload","update-format.txt");
  // Requires a marker file under 32 bytes whose trimmed text is "1", and requires
  // PortableInstall.CheckCompletePayload to return null.
  return File.Exists(format)&&new FileInfo(format).Length<32&&File.ReadAllText(format).Trim()=="1"&&new PortableInstall(root,false).CheckCompletePayload()==null;}
 private static bool CheckFileDigest(string path,string expected){using(FileStream stream=File.OpenRead(path))return MatchesDigest(stream,expected);}
 /// <summary>
 /// The hex comparison ignores case, so digests may be written in upper or lower case.
 /// </summary>
 private static bool MatchesDigest(Stream data,string expected){using(SHA256 hash=SHA256.Create()){string actual=BitConverter.ToString(hash.ComputeHash(data)).Replace("-","");return String.Equals(actual,expected,StringComparison.OrdinalIgnoreCase);}}
 /// <summary>
 /// Redirects are refused and any cache is bypassed. The connect timeout is 7 s and the read/write
 /// timeout is 10 s.
 /// </summary>
 private static void DownloadTo(Uri uri,Stream output,long limit){HttpWebRequest request=(HttpWebRequest)WebRequest.Create(uri);request.AllowAutoRedirect=false;request.UserAgent="DefiladeAssist";request.Timeout=7000;request.ReadWriteTimeout=10000;request.CachePolicy=new RequestCachePolicy(RequestCacheLevel.Reload);
  // A missing Content-Length reports -1 and passes this check; CopyLimited still enforces the
  // limit.
  using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()){if(response.StatusCode!=HttpStatusCode.OK||response.ContentLength>limit)throw new InvalidDataException("更新服务器返回了无效的文件。");using(Stream source=response.GetResponseStream())CopyLimited(source,output,limit);}}
 /// <summary>
 /// The total is checked before each write, so output never receives more than limit bytes.
 /// </summary>
 private static void CopyLimited(Stream source,Stream output,long limit){byte[] buffer=new byte[32768];long total=0;int read;while((read=source.Read(buffer,0,buffer.Length))!=0){total+=read;if(total>limit)throw new InvalidDataException("下载或解压超过大小限制。");output.Write(buffer,0,read);}}
}

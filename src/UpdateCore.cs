/*
 * Keeps a game directory on a signed release by checking an RSA-SHA256 manifest envelope against a
 * built-in key, validating its version, file list and packages, and only then downloading
 * anything. Install takes an exclusive lock file and picks an incremental patch or the full
 * package. It downloads into a hash-named cache that can resume, builds a new version folder under
 * Staging, verifies every file, and moves the folder into Versions. current.json keeps pointing at
 * the previous folder until the final swap, and that folder is not deleted.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.IO.Compression;
namespace LabScavsLauncher
{
    public sealed class UpdateCore
    {
        public const string Origin = "https://downloads.example";
        public const string Latest = "/downloads/latest.json";
        /// <summary>
        /// The serializer refuses strings over 1 MiB, while FetchManifest caps network manifests at
        /// 512 KiB.
        /// </summary>
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
        /// <summary>
        /// With redirects disabled, a response cannot move a request away from the fixed Origin
        /// host.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(20) };
        public readonly string Root;
        /// <summary>
        /// Root is made absolute, and a root that is a reparse point is refused, so Below's prefix
        /// checks compare real directories. Setting SecurityProtocol affects every
        /// ServicePointManager user in the process.
        /// </summary>
        public UpdateCore(string root) { Root = Path.GetFullPath(root); Directory.CreateDirectory(Root); if((File.GetAttributes(Root)&FileAttributes.ReparsePoint)!=0) throw new IOException("请选择普通游戏目录。"); ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        /// <summary>
        /// A missing algorithm, keyId, payload or signature key throws KeyNotFoundException from
        /// the dictionary indexer rather than IOException. The Release is parsed only from payload
        /// bytes that passed the signature check.
        /// </summary>
        public static Release Verify(string envelope)
        {
            var e = json.Deserialize<Dictionary<string,string>>(envelope);
            if(e["algorithm"]!="RSA-SHA256" || e["keyId"]!=ReleaseKey.Id) throw new IOException("发布签名不受信任。");
            var payload=Convert.FromBase64String(e["payload"]); var signature=Convert.FromBase64String(e["signature"]);
            using(var rsa=new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp=false;
                rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(ReleaseKey.Modulus),Exponent=Convert.FromBase64String(ReleaseKey.Exponent)});
                if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature)) throw new IOException("发布清单签名校验失败。");
            }
            // The version must be 1 to 64 letters, digits, underscores, dots or hyphens, because
            // it becomes part of a folder name during install. A release must list between 1 and
            // 4096 files.
            var m=json.Deserialize<Release>(Encoding.UTF8.GetString(payload)); if(m==null || !Regex.IsMatch(m.version??"","^[A-Za-z0-9_.-]{1,64}$") || m.files==null || m.files.Length==0 || m.files.Length>4096) throw new IOException("发布清单无效。");
            // Duplicate paths are detected case-insensitively, matching Windows path semantics.
            // The largest allowed size is 4294967296 bytes, which is 4 GiB inclusive.
            var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach(var f in m.files){SafeRelative(f.path);CheckHash(f.sha256);if(f.size<0 || f.size>4294967296L || !seen.Add(f.path))throw new IOException("发布文件列表无效。");}
            CheckPackage(m.full); if(m.patch!=null) CheckPackage(m.patch.package); return m;
        }
        /// <summary>
        /// A non-empty root must end with a slash and be a safe relative path. Extract strips it
        /// from entry names, so with root "game/" the entry "game/bin/a.dll" becomes "bin/a.dll".
        /// </summary>
        static void CheckPackage(Package p){ if(p==null || p.size<=0 || p.size>4294967296L) throw new IOException("发布包无效。"); CheckHash(p.sha256); DownloadUri(p.url); if(!string.IsNullOrEmpty(p.root)){SafeRelative(p.root.TrimEnd('/')); if(!p.root.EndsWith("/"))throw new IOException("发布根目录无效。"); }}
        static void CheckHash(string value){ if(!Regex.IsMatch(value??"","^[a-fA-F0-9]{64}$"))throw new IOException("文件校验值无效。"); }
        /// <summary>
        /// Rejects backslashes, colons and rooted paths. It also rejects empty segments such as
        /// "a//b" or a trailing slash, "." and "..", and segments ending in a dot or space, which
        /// Windows silently trims. Any segment named UserData in any case is refused, so a release
        /// never writes into saves.
        /// </summary>
        static void SafeRelative(string path){ if(string.IsNullOrEmpty(path)||path.Contains("\\")||Path.IsPathRooted(path)||path.Contains(":")||path.Split('/').Any(s=>s=="."||s==".."||s==""||s.EndsWith(".")||s.EndsWith(" ")) || path.Split('/').Any(s=>string.Equals(s,"UserData",StringComparison.OrdinalIgnoreCase))) throw new IOException("发布路径无效或包含个人存档。"); }
        static Uri DownloadUri(string route)
        {
            // The route is appended to Origin, so it must be an absolute path under
            // /downloads/releases/ and not a protocol-relative "//" form.
            if(string.IsNullOrEmpty(route)||!route.StartsWith("/downloads/releases/",StringComparison.Ordinal)||route.StartsWith("//")||route.Contains("\\")) throw new IOException("下载地址无效。");
            // Parsing the combined string catches anything that changes the host or scheme, or
            // adds a query or fragment; for example, a route ending "?x=1" fails the Query check.
            var u=new Uri(Origin+route); if(u.Host!="downloads.example"||u.Scheme!="https"||u.Query!=""||u.Fragment!="") throw new IOException("下载地址无效。"); return u;
        }
        /// <summary>
        /// The result must lie strictly below root plus a separator, so a path resolving to root
        /// itself is refused as well as one escaping it.
        /// </summary>
        string Below(string root,string relative){SafeRelative(relative); var f=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))); if(!f.StartsWith(Path.GetFullPath(root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("路径越界。"); return f;}
        /// <summary>
        /// Returns null when nothing is installed. The stored envelope is verified again, so an
        /// edited record throws instead of being trusted.
        /// </summary>
        public Installed Current(){var p=Path.Combine(Root,"current.json"); if(!File.Exists(p))return null; var r=json.Deserialize<Installed>(File.ReadAllText(p)); if(r==null || !Regex.IsMatch(r.folder??"","^release-[A-Za-z0-9_.-]+$"))throw new IOException("安装记录无效。"); Verify(r.envelope); return r;}
        public string GamePath(Installed state){return Below(Path.Combine(Root,"Versions"),state.folder+"/LabScavs.exe");}
        /// <summary>
        /// Only the fixed Latest route skips DownloadUri's releases-prefix check. The body is read
        /// in 8 KiB chunks and aborts once it would exceed 512 KiB.
        /// </summary>
        public async Task<string> FetchManifest(string route,CancellationToken cancel){if(route!=Latest)DownloadUri(route); using(var response=await http.GetAsync(Origin+route,HttpCompletionOption.ResponseHeadersRead,cancel).ConfigureAwait(false)){response.EnsureSuccessStatusCode(); using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))using(var body=new MemoryStream()){var b=new byte[8192];int n;while((n=await stream.ReadAsync(b,0,b.Length,cancel).ConfigureAwait(false))>0){if(body.Length+n>512*1024)throw new IOException("发布清单过大。");body.Write(b,0,n);}return Encoding.UTF8.GetString(body.ToArray());}}}
        /// <summary>
        /// Produces 64 lowercase hex characters, which callers compare against manifest hashes
        /// case-insensitively.
        /// </summary>
        static string HashFile(string file){using(var stream=File.OpenRead(file))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Stops at the first missing, wrong-size or wrong-hash file, and checks the cheap length
        /// before hashing. Files present on disk but not in the manifest are ignored.
        /// </summary>
        static bool Matches(string root, Release release){foreach(var f in release.files){var p=Path.Combine(root,f.path.Replace('/',Path.DirectorySeparatorChar));if(!File.Exists(p)||new FileInfo(p).Length!=f.size||!string.Equals(HashFile(p),f.sha256,StringComparison.OrdinalIgnoreCase))return false;}return true;}
        async Task<string> Download(Package package, Action<int,string> progress, CancellationToken cancel)
        {
            var cache=Path.Combine(Root,"Cache"); Directory.CreateDirectory(cache);
            // Naming the cache file by hash lets a retry or a later install reuse the same
            // package.
            var file=Path.Combine(cache,package.sha256.ToLowerInvariant()+".zip"); var part=file+".part";
            // A cached zip is reused only when both its size and its hash still match; otherwise
            // it is deleted on the next line.
            if(File.Exists(file)&&new FileInfo(file).Length==package.size&&HashFile(file).Equals(package.sha256,StringComparison.OrdinalIgnoreCase))return file;
            if(File.Exists(file))File.Delete(file);
            // The length of the .part file is the resume offset, and a part longer than the
            // package cannot be valid, so it is discarded.
            long start=File.Exists(part)?new FileInfo(part).Length:0; if(start>package.size){File.Delete(part);start=0;}
            // When the part already has the full size, no request is made and it goes straight to
            // the hash check.
            if(start<package.size)
            {
                using(var request=new HttpRequestMessage(HttpMethod.Get,DownloadUri(package.url))) { if(start>0)request.Headers.Range=new RangeHeaderValue(start,null);
                    using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel).ConfigureAwait(false)){
                    // A 206 response must start at the requested offset and report the manifest's
                    // total size. A 200 means Range was ignored, so start resets to 0 and
                    // FileMode.Create truncates the part.
                    response.EnsureSuccessStatusCode();if(response.StatusCode==HttpStatusCode.PartialContent){var range=response.Content.Headers.ContentRange;if(range==null||range.From!=start||range.Length!=package.size)throw new IOException("断点响应无效。");}else if(response.StatusCode==HttpStatusCode.OK){start=0;}else throw new IOException("下载响应无效。");
                    using(var source=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(var output=new FileStream(part,start==0?FileMode.Create:FileMode.Append,FileAccess.Write,FileShare.None)){
                        var buffer=new byte[65536];long done=start;int n;
                        // Download progress spans 0 to 85; for example, 50 MiB done of 200 MiB
                        // reports 21. A chunk that would exceed the declared size aborts before it
                        // is written.
                        while((n=await source.ReadAsync(buffer,0,buffer.Length,cancel).ConfigureAwait(false))>0){done+=n;if(done>package.size)throw new IOException("下载大小超过发布清单。");await output.WriteAsync(buffer,0,n,cancel).ConfigureAwait(false);progress(Math.Min(85,(int)(done*85/package.size)),"下载 "+(done/1048576.0).ToString("F1")+" / "+(package.size/1048576.0).ToString("F1")+" MiB");}
                    }
                }}
            }
            // A short part is kept for a later resume, while a part with a bad hash is deleted.
            // Only a verified part is renamed, so the cache holds only verified zips.
            cancel.ThrowIfCancellationRequested(); if(!File.Exists(part)||new FileInfo(part).Length!=package.size)throw new IOException("下载未完成，可重试续传。"); if(!HashFile(part).Equals(package.sha256,StringComparison.OrdinalIgnoreCase)){File.Delete(part);throw new IOException("下载包校验失败，原游戏版本已保留。");} File.Move(part,file); return file;
        }
        void Extract(string zip, Package package, string stage, Release target)
        {
            var expected=new HashSet<string>(target.files.Select(f=>f.path),StringComparer.OrdinalIgnoreCase); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each file entry must sit under the package root, map to a listed path, appear once,
            // not carry Unix symlink mode bits (0xA000) and match its listed size. Listed files
            // missing from the zip are allowed here; patch installs copy them from the old folder,
            // and Matches catches any still missing.
            using(var archive=ZipFile.OpenRead(zip))foreach(var e in archive.Entries){ if(e.FullName.EndsWith("/"))continue; if(!e.FullName.StartsWith(package.root??"",StringComparison.Ordinal))throw new IOException("发布包根目录不符。"); var rel=e.FullName.Substring((package.root??"").Length); SafeRelative(rel); if(!expected.Contains(rel)||!seen.Add(rel)||(e.ExternalAttributes>>16 &0xF000)==0xA000)throw new IOException("发布包包含异常文件。"); var item=target.files.First(f=>f.path.Equals(rel,StringComparison.OrdinalIgnoreCase)); if(e.Length!=item.size)throw new IOException("发布文件大小不符。"); var p=Below(stage,rel); Directory.CreateDirectory(Path.GetDirectoryName(p));e.ExtractToFile(p,true); }
        }
        public async Task<Installed> Install(string envelope, Action<int,string> progress, CancellationToken cancel)
        {
            // FileShare.None makes a second concurrent Install fail when opening the lock, and the
            // lock is held until InstallLocked finishes.
            using(var lockFile=new FileStream(Path.Combine(Root,"update.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None))return await InstallLocked(envelope,progress,cancel).ConfigureAwait(false);
        }
        async Task<Installed> InstallLocked(string envelope,Action<int,string> progress,CancellationToken cancel)
        {
            var target=Verify(envelope); var current=Current(); var oldTarget=current==null?null:Verify(current.envelope); var oldRoot=current==null?null:Below(Path.Combine(Root,"Versions"),current.folder);
            // The same version with intact files is a no-op that returns the existing record.
            if(current!=null&&oldTarget.version==target.version&&Matches(oldRoot,target))
            {
                progress(100,"已是最新版本。");
                return current;
            }
            // A LabScavs process whose module path cannot be read counts as running from the old
            // folder, so the install refuses.
            if(oldRoot!=null&&Process.GetProcessesByName("LabScavs").Any(p=>{try{return p.MainModule.FileName.StartsWith(oldRoot+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}catch{return true;}}))
                throw new IOException("请先关闭此目录中的游戏，再安装更新。");
            // A patch is used only when its fromVersion equals the installed version and the old
            // folder still matches its own manifest; otherwise the full package is downloaded.
            bool patch=oldTarget!=null&&target.patch!=null&&target.patch.fromVersion==oldTarget.version&&Matches(oldRoot,oldTarget);
            var downloadPackage=patch?target.patch.package:target.full;
            progress(0,patch?"准备下载增量补丁…":"准备下载完整包…");
            var zip=await Download(downloadPackage,progress,cancel).ConfigureAwait(false);
            var staging=Path.Combine(Root,"Staging"); var versions=Path.Combine(Root,"Versions"); Directory.CreateDirectory(staging); Directory.CreateDirectory(versions);
            // The Guid suffix gives reinstalling the same version a fresh folder name.
            string name="release-"+target.version+"-"+Guid.NewGuid().ToString("N"); var stage=Path.Combine(staging,name); Directory.CreateDirectory(stage);
            try{
                progress(88,"准备安装…");
                // Files whose path and hash are unchanged, compared case-sensitively here, are
                // copied from the old folder. The patch zip then supplies the rest, overwriting
                // any copy with the same path.
                if(patch)foreach(var item in target.files){var old=oldTarget.files.FirstOrDefault(f=>f.path==item.path&&f.sha256==item.sha256);if(old!=null){var destination=Below(stage,item.path);Directory.CreateDirectory(Path.GetDirectoryName(destination));File.Copy(Below(oldRoot,item.path),destination);}}
                Extract(zip,downloadPackage,stage,target); cancel.ThrowIfCancellationRequested(); progress(94,"校验全部游戏文件…"); if(!Matches(stage,target))throw new IOException("安装文件校验失败，原游戏版本已保留。");
                // The folder is moved into Versions before any record points at it.
                var installed=new Installed{folder=name,envelope=envelope}; Directory.Move(stage,Path.Combine(versions,name));
                // The record is written to a .tmp file and swapped in with File.Replace, keeping a
                // .bak. Cancellation is checked for the last time before the swap.
                var record=Path.Combine(Root,"current.json"); var pending=record+".tmp"; File.WriteAllText(pending,json.Serialize(installed),new UTF8Encoding(false)); cancel.ThrowIfCancellationRequested(); if(File.Exists(record))File.Replace(pending,record,record+".bak"); else File.Move(pending,record); progress(100,"安装完成 · "+target.version); return installed;
            }catch{ progress(0,"安装未完成，上一版本与个人存档保留；可重试。"); throw; }
        }
    }
}

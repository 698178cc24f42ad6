/*
 * Exercises UpdateCore directly: each test builds releases with Releases, signs them and installs
 * them into a fresh temporary root. It then checks the files on disk, the status texts passed to
 * the progress callback, and what Current reports. The cases are patching from the installed
 * version, resuming a cancelled download, refusals by Verify, refusal of a package that differs
 * from its manifest, and refusal of an install record that points outside the version folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace LabScavsLauncher.Tests
{
    /// <summary>UpdateCore as LauncherForm calls it, each test on an install root of its own.</summary>
    public class UpdateCoreTests
    {
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();
        static readonly Action<int, string> Quiet = (p, t) => { };

        /// <summary>
        /// A new GUID folder for each call keeps tests from sharing installs, caches or
        /// current.json.
        /// </summary>
        static UpdateCore NewRoot() => new UpdateCore(Path.Combine(Path.GetTempPath(), "labscavs-" + Guid.NewGuid().ToString("N")));

        static Dictionary<string, byte[]> Files(params string[] pathThenText)
        {
            var files = new Dictionary<string, byte[]>();
            // Arguments alternate path and text; an odd count throws IndexOutOfRangeException, and
            // a repeated path makes Add throw.
            for (var i = 0; i < pathThenText.Length; i += 2) files.Add(pathThenText[i], Encoding.UTF8.GetBytes(pathThenText[i + 1]));
            return files;
        }

        static Task<Installed> Install(UpdateCore core, Release release) => core.Install(Releases.Sign(release), Quiet, CancellationToken.None);

        /// <summary>
        /// Assert.Throws requires exactly IOException, not a subclass, and returns the exception so
        /// its message text can be compared.
        /// </summary>
        static string Refused(Action act) => Assert.Throws<IOException>(act).Message;

        [Fact]
        public async Task Updates_by_the_patch_from_the_installed_release()
        {
            var core = NewRoot();
            var old = await Install(core, Releases.Make("patch-1.0", Files("LabScavs.exe", "a", "Data/same.txt", "same")));
            var target = Releases.Make("patch-1.1", Files("LabScavs.exe", "b", "Data/same.txt", "same", "Data/new.txt", "new"));
            File.Delete(Releases.Folder + target.full.url); // the install fails if it asks for the full package
            // The patch zip holds only the changed and added files, so Data/same.txt in the result
            // must have been carried over from the patch-1.0 folder.
            target.patch = new Patch { fromVersion = "patch-1.0", package = Releases.Upload("patch-1.1-patch", Files("LabScavs.exe", "b", "Data/new.txt", "new")) };
            var envelope = Releases.Sign(target);
            var status = new List<string>();
            var installed = await core.Install(envelope, (p, t) => status.Add(t), CancellationToken.None);
            Assert.Contains("准备下载增量补丁…", status);
            var folder = Path.Combine(core.Root, "Versions", installed.folder);
            Assert.Equal(new[] { "b", "same", "new" }, new[] { "LabScavs.exe", "Data/same.txt", "Data/new.txt" }.Select(f => File.ReadAllText(Path.Combine(folder, f))));
            // The new version gets a folder of its own, and the old one stays unchanged.
            Assert.Equal("a", File.ReadAllText(Path.Combine(core.Root, "Versions", old.folder, "LabScavs.exe")));
            Assert.Equal(installed.folder, core.Current().folder);
            Assert.True(File.Exists(Path.Combine(core.Root, "current.json.bak")));
            status.Clear();
            // Installing the same envelope again reports a single status and returns the folder
            // that is already recorded.
            Assert.Equal(installed.folder, (await core.Install(envelope, (p, t) => status.Add(t), CancellationToken.None)).folder);
            Assert.Equal(new[] { "已是最新版本。" }, status);
        }

        [Fact]
        public async Task A_cancelled_download_keeps_the_install_and_resumes_next_time()
        {
            var core = NewRoot();
            var old = await Install(core, Releases.Make("cancel-1.0", Files("LabScavs.exe", "a")));
            // 4 << 20 is 4,194,304 random bytes, which barely compress, so the download is large
            // enough to cancel partway through; seed 1 gives the same bytes on every run.
            var data = new byte[4 << 20];
            new Random(1).NextBytes(data);
            var target = Releases.Make("cancel-1.1", new Dictionary<string, byte[]> { { "LabScavs.exe", data } });
            var envelope = Releases.Sign(target);
            var cancel = new CancellationTokenSource();
            // Cancelling at the first download status stops the transfer after some bytes have
            // been written.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => core.Install(envelope, (p, t) => { if (t.StartsWith("下载 ")) cancel.Cancel(); }, cancel.Token));
            Assert.Equal(old.folder, core.Current().folder);
            // The partial file is named by the package hash and must hold at least one byte but
            // less than the whole package.
            Assert.InRange(new FileInfo(Path.Combine(core.Root, "Cache", target.full.sha256 + ".zip.part")).Length, 1, target.full.size - 1);
            var log = Path.Combine(Releases.Folder, "..", "logs", "access.log");
            // Only log text written after this length is searched, so requests from earlier tests
            // cannot satisfy the check.
            var logged = File.ReadAllText(log).Length;
            var installed = await core.Install(envelope, Quiet, CancellationToken.None);
            Assert.Equal(installed.folder, core.Current().folder);
            // A 206 response shows that the second install asked for the remaining range instead
            // of starting over.
            Assert.Contains("\"GET " + target.full.url + " HTTP/1.1\" 206", File.ReadAllText(log).Substring(logged));
        }

        [Fact]
        public void Verify_refuses_untrusted_and_unsafe_releases()
        {
            var release = Releases.Make("refuse-1.0", Files("LabScavs.exe", "a"));
            Assert.Equal("发布签名不受信任。", Refused(() => UpdateCore.Verify(Releases.Sign(release, "0000000000000000"))));
            var envelope = json.Deserialize<Dictionary<string, string>>(Releases.Sign(release));
            // The payload is changed after signing while the signature is kept, so the signature
            // check must fail.
            envelope["payload"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope["payload"])).Replace("refuse-1.0", "refuse-9.0")));
            Assert.Equal("发布清单签名校验失败。", Refused(() => UpdateCore.Verify(json.Serialize(envelope))));
            // A parent-directory step, the personal UserData folder and a backslash separator are
            // each refused.
            foreach (var path in new[] { "../LabScavs.exe", "UserData/character.json", "Data\\level.txt" })
            {
                release.files[0].path = path;
                Assert.Equal("发布路径无效或包含个人存档。", Refused(() => UpdateCore.Verify(Releases.Sign(release))));
            }
            // The path is restored so that only the bad URL can cause the next refusal.
            release.files[0].path = "LabScavs.exe";
            release.full.url = "/downloads/latest.json";
            Assert.Equal("下载地址无效。", Refused(() => UpdateCore.Verify(Releases.Sign(release))));
        }

        [Fact]
        public async Task Install_refuses_a_package_unlike_its_release_and_keeps_the_earlier_install()
        {
            var core = NewRoot();
            var old = await Install(core, Releases.Make("bad-1.0", Files("LabScavs.exe", "a")));
            var files = Files("LabScavs.exe", "b");
            var release = Releases.Make("bad-1.1", files);
            release.full.sha256 = new string('0', 64);
            Assert.Equal("下载包校验失败，原游戏版本已保留。", (await Assert.ThrowsAsync<IOException>(() => Install(core, release))).Message);
            Assert.Equal(old.folder, core.Current().folder);
            // release.files was fixed when Make ran, so the extra file appears only in the new
            // zip, whose hash now matches the manifest; Install must reject it because the entry
            // is not listed.
            files.Add("extra.dll", new byte[] { 1 });
            release.full = Releases.Upload("bad-1.1-extra", files);
            Assert.Equal("发布包包含异常文件。", (await Assert.ThrowsAsync<IOException>(() => Install(core, release))).Message);
        }

        [Fact]
        public void Current_refuses_a_record_outside_the_release_folders()
        {
            var core = NewRoot();
            // ../Cache would resolve outside Versions and into the cache folder.
            File.WriteAllText(Path.Combine(core.Root, "current.json"), json.Serialize(new Installed { folder = "../Cache" }));
            Assert.Equal("安装记录无效。", Refused(() => core.Current()));
        }
    }
}

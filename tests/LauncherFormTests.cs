/*
 * Drives the launcher window end to end: it clears the Game folder beside the test binaries and
 * publishes a signed latest.json. It then clicks install and start on the shown form and checks
 * the arguments that the started game wrote. Find and Until poll the form while pumping its
 * message loop, so the form's pending work can run on the test thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LabScavsLauncher.Tests
{
    public class LauncherFormTests
    {
        /// <summary>
        /// The window as Program.Main shows it, under Xvfb: check, install and start the stand-in
        /// game from the install root Game/ beside the launcher.
        /// </summary>
        [Fact]
        public void Installs_the_latest_release_and_starts_the_game()
        {
            var game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Game");
            // Removing any earlier Game folder leaves the window with no install, so the install
            // click has to download and unpack the release.
            if (Directory.Exists(game)) Directory.Delete(game, true);
            var release = Releases.Make("form-1.0", new Dictionary<string, byte[]> {
                { "LabScavs.exe", File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LabScavs.exe")) },
                { "Data/level.txt", Encoding.UTF8.GetBytes("level") } });
            File.WriteAllText(Path.Combine(Releases.Folder, "downloads", "latest.json"), Releases.Sign(release));
            using (var form = new LauncherForm())
            {
                form.Show();
                Until(() => Find<Label>(form, l => l.Text.EndsWith("最新：form-1.0")));
                Until(() => Find<Label>(form, l => l.Text == release.notes));
                Find<Button>(form, b => b.Text == "安装 / 更新").PerformClick();
                Until(() => Find<Label>(form, l => l.Text == "安装完成 · form-1.0"));
                Find<Button>(form, b => b.Text == "启动游戏").PerformClick();
                var folder = Path.Combine(game, "Versions", new UpdateCore(game).Current().folder);
                var launched = Path.Combine(folder, "launched.txt");
                // The started game writes launched.txt, and the file is read only once it has all
                // five lines, so a half-written file keeps Until polling.
                var lines = Until(() => File.Exists(launched) && File.ReadAllLines(launched).Length == 5 ? File.ReadAllLines(launched) : null);
                Assert.Equal(new[] { folder, "-labscavs-mode", "menu", "-labscavs-character-profile", Path.Combine(game, "UserData", "character.json") }, lines);
            }
        }

        /// <summary>
        /// Only direct children of the form are searched, not nested containers; the result is null
        /// when nothing matches, which Until treats as not there yet.
        /// </summary>
        static T Find<T>(Form form, Func<T, bool> match) where T : Control => form.Controls.OfType<T>().FirstOrDefault(match);

        static T Until<T>(Func<T> found) where T : class
        {
            var end = DateTime.Now.AddSeconds(60);
            T result;
            while ((result = found()) == null)
            {
                Assert.True(DateTime.Now < end, "the window did not get there in time");
                // Pumping messages lets the form's queued callbacks run while the test thread
                // waits; the assertion above fails the test once 60 seconds have passed.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return result;
        }
    }
}

/*
 * Runs a WinForms launcher window over an UpdateCore rooted in a Game folder beside the
 * executable. When the window is first shown, it fetches, verifies and caches the latest release
 * envelope. The install button passes that cached envelope to UpdateCore.Install on a worker
 * thread. One CancellationTokenSource exists only while an install runs, and the cancel button,
 * the install task and the closing handler all share it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace LabScavsLauncher { public sealed class LauncherForm : Form { readonly Label status=new Label(),version=new Label();readonly ProgressBar progress=new ProgressBar();readonly Button update=new Button(),play=new Button(),cancel=new Button();readonly UpdateCore core;string envelope;CancellationTokenSource cancellation;
/// <summary>
/// Every UpdateCore path, including the displayed directory and UserData, hangs off this Game
/// folder under the application base directory.
/// </summary>
public LauncherForm(){Text="迷域浪客 · 启动器";ClientSize=new Size(660,430);MinimumSize=new Size(640,430);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(21,31,24);ForeColor=Color.FromArgb(237,234,219);Font=new Font("Microsoft YaHei UI",11F);core=new UpdateCore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Game"));
var title=new Label{Text="迷域浪客",Font=new Font(Font.FontFamily,26,FontStyle.Bold),Location=new Point(30,26),Size=new Size(580,54)};Controls.Add(title);version.Location=new Point(32,98);version.Size=new Size(592,70);Controls.Add(version);status.Location=new Point(32,182);status.Size=new Size(592,68);Controls.Add(status);progress.Location=new Point(32,262);progress.Size=new Size(592,22);Controls.Add(progress);
update.Text="安装 / 更新";update.Location=new Point(32,306);update.Size=new Size(184,48);update.Click+=async(s,e)=>await Install();Controls.Add(update);play.Text="启动游戏";play.Location=new Point(234,306);play.Size=new Size(184,48);play.Click+=(s,e)=>Launch();Controls.Add(play);cancel.Text="取消下载";cancel.Location=new Point(436,306);cancel.Size=new Size(184,48);cancel.Enabled=false;cancel.Click+=(s,e)=>{if(cancellation!=null)cancellation.Cancel();};Controls.Add(cancel);foreach(var b in new[]{update,play,cancel}){b.FlatStyle=FlatStyle.Flat;b.BackColor=Color.FromArgb(223,220,204);b.ForeColor=Color.FromArgb(21,31,24);b.FlatAppearance.BorderColor=Color.FromArgb(171,166,136);}
// While an install runs, closing is refused and the download is cancelled instead. The window can
// close once Install's finally block clears the token source.
var path=new Label{Text="游戏目录："+core.Root,Location=new Point(32,374),Size=new Size(592,42),Font=new Font(Font.FontFamily,9F)};Controls.Add(path);Shown+=async(s,e)=>await Check();FormClosing+=(s,e)=>{if(cancellation!=null){cancellation.Cancel();e.Cancel=true;status.Text="正在停止，请稍候再关闭。";}};}
/// <summary>
/// Any failure, including verification, drops the cached envelope, so the next update click re-runs
/// this check instead of installing. Play availability is recomputed in its own try because Current
/// may throw too.
/// </summary>
async Task Check(){update.Enabled=false;status.Text="正在检查可信发布版本…";try{envelope=await core.FetchManifest(UpdateCore.Latest,CancellationToken.None);var v=UpdateCore.Verify(envelope);var installed=core.Current();version.Text="已安装："+(installed==null?"未安装":UpdateCore.Verify(installed.envelope).version)+"   ·   最新："+v.version;status.Text=v.notes;update.Text="安装 / 更新";play.Enabled=installed!=null;}catch(Exception){envelope=null;status.Text="无法获取发布版本，请检查网络后点击重试。";update.Text="重试检查";try{play.Enabled=core.Current()!=null;}catch{play.Enabled=false;}}update.Enabled=true;}
/// <summary>
/// Progress is marshalled to the UI thread with BeginInvoke, and p goes straight into the bar, so
/// it must stay within the default 0 to 100 range. IOException messages are shown as-is; other
/// errors get a generic notice.
/// </summary>
async Task Install(){if(envelope==null){await Check();return;}update.Enabled=false;play.Enabled=false;cancel.Enabled=true;cancellation=new CancellationTokenSource();try{await Task.Run(()=>core.Install(envelope,(p,t)=>BeginInvoke((Action)(()=>{progress.Value=p;status.Text=t;})),cancellation.Token));version.Text="已安装："+UpdateCore.Verify(envelope).version;}catch(OperationCanceledException){status.Text="下载已停止。原版本与存档保留，点击更新可继续。";}catch(Exception e){status.Text=e is IOException?e.Message:"更新失败。原版本与存档保留，请检查网络后重试。";}finally{cancellation.Dispose();cancellation=null;update.Enabled=true;cancel.Enabled=false;try{play.Enabled=core.Current()!=null;}catch{play.Enabled=false;}}}
/// <summary>
/// UserData is created first so the profile path's folder exists. That path is quoted so a
/// directory containing spaces stays one argument. Any failure only sets the status text.
/// </summary>
void Launch(){try{var installed=core.Current();var exe=core.GamePath(installed);var data=Path.Combine(core.Root,"UserData");Directory.CreateDirectory(data);Process.Start(new ProcessStartInfo(exe){UseShellExecute=false,WorkingDirectory=Path.GetDirectoryName(exe),Arguments="-labscavs-mode menu -labscavs-character-profile \""+Path.Combine(data,"character.json")+"\""});}catch{status.Text="游戏无法启动，请先安装完整包或重试更新。";}}}
/// <summary>
/// Exceptions from building or running the form end in a message box rather than an unhandled
/// crash.
/// </summary>
public static class Program{[STAThread]public static void Main(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);try{Application.Run(new LauncherForm());}catch{MessageBox.Show("启动器无法打开当前目录，请解压到可写文件夹后重试。","迷域浪客");}}}
}

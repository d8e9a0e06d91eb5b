/*
 * Checks a chain of servers for a version string, then either starts an installed Java launcher
 * directly or shows a small progress window that downloads a zip package, installs it and starts
 * the launcher. Main tries each server in ServerChain in turn. The first one that answers becomes
 * ActiveServer, and its answer becomes LatestVersion. Both are static fields that the download and
 * install steps read later. A large file on a server that supports byte ranges is fetched in eight
 * parallel ranges; otherwise, or if that fails, SlowDownload uses WebClient and moves along the
 * chain on error.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO.Compression;
using System.Drawing;
using System.ComponentModel;

class Bootstrap : Form {
  const string SERVER = "https://packs-main.example";
  const string IP_FALLBACK = "http://203.0.113.10";
  const string OSS = "https://packs-mirror.example";
  const string VERSION = "24";
  /// <summary>
  /// The space-separated environment variable replaces the default order of mirror, IP fallback and
  /// main server, and empty entries from repeated spaces are dropped.
  /// </summary>
  static string[] ServerChain = (Environment.GetEnvironmentVariable("TORMENIX_SERVERS") ?? OSS + " " + IP_FALLBACK + " " + SERVER).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
  /// <summary>
  /// Main replaces this with the first server that answers. SlowDownload advances it along the
  /// chain when a download fails.
  /// </summary>
  static string ActiveServer = ServerChain[0];
  static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORMENIX");
  ProgressBar bar;
  Label status;
  /// <summary>
  /// Stays null when no server answered, in which case AfterDownload records VERSION instead.
  /// </summary>
  static string LatestVersion = null;

  [STAThread]
  static void Main() {
    // Each protocol is OR-ed in under its own try, so one unsupported value does not stop the
    // other being added, and existing flags are kept.
    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch {}
    try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11; } catch {}
    // find alive server across multi-route chain (10s timeout each)
    string latest = null;
    foreach (string s in ServerChain) {
      try {
        string answer = null;
        var wc = new WebClient();
        wc.Proxy = null;
        wc.DownloadStringCompleted += delegate(object sender, DownloadStringCompletedEventArgs e) {
          // answer is only set for a successful, non-null reply, so a failed or cancelled request
          // leaves it null and the loop moves on.
          if (e.Error == null && e.Result != null) answer = e.Result.Trim();
        };
        var task = wc.DownloadStringTaskAsync(s + "/version.txt");
        // Waits at most 10 seconds per server. A faulted task makes Wait throw, which the catch
        // turns into trying the next server.
        if (!task.Wait(10000)) wc.CancelAsync();
        if (answer != null && answer.Length > 0) { latest = answer; ActiveServer = s; break; }
      } catch {}
    }
    string installed = null;
    try { if (File.Exists(VerFile())) installed = File.ReadAllText(VerFile()).Trim(); } catch {}
    // An update is needed only when both versions are known and differ: installed "23" against
    // latest "24" updates, while a missing version file skips the update.
    bool needUpdate = latest != null && latest.Length > 0 && installed != null && latest != installed;
    // A missing jar forces an install even if no server answered, and the download then reports
    // the connection failure.
    bool first = !File.Exists(LauncherJar());
    LatestVersion = latest;
    if (needUpdate || first) {
      Application.EnableVisualStyles();
      Application.Run(new Bootstrap());
    } else {
      Launch();
    }
  }

  static string LauncherJar() { return Path.Combine(new string[]{Root,"launcher","TormenixLauncher","app","tormenix-launcher.jar"}); }
  static string VerFile() { return Path.Combine(Root, "launcher", ".version"); }

  Bootstrap() {
    Text = "TORMENIX";
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = false; MinimizeBox = false;
    StartPosition = FormStartPosition.CenterScreen;
    ClientSize = new Size(340, 110);
    Icon = SystemIcons.Application;
    // Recomputed only to pick the first-install or update message for the label.
    bool first = !File.Exists(LauncherJar());
    status = new Label{Text = first ? "首次使用，正在下载运行环境..." : "正在更新，请稍候...", AutoSize=false,Dock=DockStyle.Top,Height=56,
      TextAlign=ContentAlignment.MiddleCenter,Font=new Font("Microsoft YaHei",10F)};
    bar = new ProgressBar{Dock=DockStyle.Bottom,Height=24,Minimum=0,Maximum=100};
    Controls.Add(status); Controls.Add(bar);
    // Downloading starts once the form is shown, so Invoke calls from worker threads have a window
    // handle to target.
    Shown += delegate { Download(); };
  }

  void Download() {
    try {
      var head = WebRequest.Create(ActiveServer + "/tormenix-core.zip");
      head.Proxy = null; head.Method = "GET";
      using (WebResponse r = head.GetResponse()) {
        long total = r.ContentLength;
        string ar = r.Headers["Accept-Ranges"];
        r.Close();
        // The threshold is 4,194,304 bytes, and an unknown length of -1 fails it. The worker
        // thread keeps the UI responsive, and any failure in the fast path restarts the whole file
        // through SlowDownload.
        if (total > 4*1024*1024 && ar != null && ar.Contains("bytes")) {
          new Thread(delegate() {
            try { FastDownload(ActiveServer + "/tormenix-core.zip", Path.Combine(Path.GetTempPath(), "tormenix-core.zip"), total); }
            catch { Invoke((MethodInvoker)SlowDownload); return; }
            Invoke((MethodInvoker)delegate { try { AfterDownload(); } catch (Exception ex) { MessageBox.Show("安装失败: " + ex.Message, "TORMENIX"); Close(); } });
          }){IsBackground = true}.Start();
          return;
        }
      }
    } catch {}
    SlowDownload();
  }

  void FastDownload(string url, string file, long total) {
    Invoke((MethodInvoker)delegate { status.Text = "加速下载中（8 线程）..."; });
    // Deleting first means each range thread writes into a new file at its own offset, with no
    // leftover bytes from an earlier run.
    File.Delete(file);
    long received = 0; int parts = 8; Exception err = null;
    Thread[] ts = new Thread[parts];
    // For total = 10,000,003, piece is 1,250,000, and the last part runs from 8,750,000 to
    // 10,000,002, so it takes the 3 leftover bytes.
    long piece = total / parts;
    for (int i = 0; i < parts; i++) {
      // start and end are declared inside the loop, so each thread captures its own range.
      long start = i * piece, end = (i == parts - 1) ? total - 1 : start + piece - 1;
      ts[i] = new Thread(delegate() {
        try {
          // FileShare.Write lets all eight threads hold the same file open for writing at the same
          // time.
          using (var f = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write)) {
            // Each range gets three attempts with a 1.2 s pause between them. A failed attempt
            // subtracts the bytes it had counted from received, so progress is not counted twice.
            // The third failure is recorded in err, and only the first error is kept.
            for (int attempt = 0; attempt < 3; attempt++) {
              long cur = start;
              try {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = null;
                req.AddRange(start, end);
                using (WebResponse r = req.GetResponse())
                using (Stream s = r.GetResponseStream()) {
                  f.Seek(start, SeekOrigin.Begin);
                  byte[] buf = new byte[65536]; int n;
                  while ((n = s.Read(buf, 0, buf.Length)) > 0) { f.Write(buf, 0, n); cur += n; Interlocked.Add(ref received, n); }
                  // A range that ends early counts as a failure and is retried.
                  if (cur != end + 1) throw new IOException("part short");
                  return;
                }
              } catch (Exception) { Interlocked.Add(ref received, start - cur); if (attempt == 2) throw; Thread.Sleep(1200); }
            }
          }
        } catch (Exception ex) { lock (this) { if (err == null) err = ex; } }
      });
      ts[i].IsBackground = true; ts[i].Start();
    }
    // Polls every 400 ms until every thread ends. For 5,242,880 bytes of 10,485,760, pct is 50,
    // and it is capped at 99 until installation finishes.
    while (Array.Exists<Thread>(ts, delegate(Thread t) { return t.IsAlive; })) {
      Thread.Sleep(400);
      long d = Interlocked.Read(ref received);
      int pct = (int)Math.Min(99, d * 100 / Math.Max(1, total));
      // A UI update that fails, such as after the form closes, does not stop the waiting loop.
      try { Invoke((MethodInvoker)delegate { bar.Value = pct; status.Text = "加速下载中 " + (d/1048576) + " / " + (total/1048576) + " MB"; }); } catch {}
    }
    if (err != null) throw err;
  }

  void SlowDownload() {
    var wc = new WebClient();
    wc.Proxy = null;
    // WebClient raises these events on the UI thread that started it, so controls are updated
    // directly.
    wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { bar.Value = Math.Min(99, e.ProgressPercentage); status.Text = "下载中 " + (e.BytesReceived/1024/1024) + " / " + (e.TotalBytesToReceive/1024/1024) + " MB"; };
    wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e) {
      try {
        if (e.Error != null) {
          // On error, the download retries from the server after ActiveServer, reusing the same
          // handler. For a chain [A,B,C], a failure on A moves to B, and a failure on C ends with
          // the error below.
          for (int i = 0; i < ServerChain.Length; i++) {
            if (ServerChain[i] == ActiveServer) {
              if (i + 1 < ServerChain.Length) { ActiveServer = ServerChain[i+1]; status.Text = "线路不通，自动切换下载源..."; wc.DownloadFileAsync(new Uri(ActiveServer + "/tormenix-core.zip"), Path.Combine(Path.GetTempPath(), "tormenix-core.zip")); return; }
              break;
            }
          }
          throw new Exception("无法连接服务器，请检查网络后重试");
        }
        status.Text = "解压中...";
        AfterDownload();
      } catch (Exception ex) { MessageBox.Show("安装失败: " + ex.Message, "TORMENIX"); Close(); }
    };
    // Catches errors raised while starting the download, before any completion event.
    try { wc.DownloadFileAsync(new Uri(ActiveServer + "/tormenix-core.zip"), Path.Combine(Path.GetTempPath(), "tormenix-core.zip")); }
    catch (Exception ex) { MessageBox.Show("下载失败: " + ex.Message + "\n请检查网络后重试", "TORMENIX"); Close(); return; }
  }

  void AfterDownload() {
      string zipPath = Path.Combine(Path.GetTempPath(), "tormenix-core.zip");
      string ldir = Path.Combine(Root, "launcher", "TormenixLauncher");
      // The old launcher folder is removed so files dropped from the new package do not remain.
      if (Directory.Exists(ldir)) { try { Directory.Delete(ldir, true); } catch { throw new Exception("旧文件被占用，请先关闭正在运行的启动器后重试"); } }
      string mcdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".minecraft");
      using (ZipArchive zip = ZipFile.OpenRead(zipPath)) {
        foreach (var entry in zip.Entries) {
          // An empty Name marks a directory entry; folders are created from the file paths
          // instead.
          if (string.IsNullOrEmpty(entry.Name)) continue;
          string rel = entry.FullName.Replace('/', '\\');
          // Entries under assets\ go to the user's .minecraft folder, so assets\a.png becomes
          // .minecraft\assets\a.png, and all other entries go under Root.
          string baseDir = rel.StartsWith("assets\\", StringComparison.OrdinalIgnoreCase) ? mcdir : Root;
          string dest = Path.GetFullPath(Path.Combine(baseDir, rel));
          // Rejects any entry whose resolved path leaves its base folder, such as one containing
          // ..\.
          if (!dest.StartsWith(Path.GetFullPath(baseDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装包内文件路径无效: " + entry.FullName);
          Directory.CreateDirectory(Path.GetDirectoryName(dest));
          entry.ExtractToFile(dest, true);
        }
      }
      Directory.CreateDirectory(Path.Combine(Root, "versions"));
      // Main compares against this value on the next run.
      File.WriteAllText(VerFile(), (LatestVersion ?? VERSION));
      try { File.Delete(zipPath); } catch {}
      Launch();
      // Closing the form ends Application.Run, and with it the program.
      Close();
  }

  static void Launch() {
    try {
      string LAUNCHER = Path.Combine(Root, "launcher", "TormenixLauncher");
      string JAVAW = Path.Combine(new string[]{LAUNCHER,"runtime","bin","javaw.exe"});
      string JAR = Path.Combine(new string[]{LAUNCHER,"app","tormenix-launcher.jar"});
      // Both the bundled runtime and the jar must exist, or the user is told to delete Root and
      // run again.
      if (!File.Exists(JAVAW) || !File.Exists(JAR)) {
        MessageBox.Show("运行环境不完整（" + JAVAW + "），请删除 " + Root + " 后重新运行本程序", "TORMENIX");
        return;
      }
      // Starts javaw without waiting for it, adding the JavaFX modules and putting the jar on the
      // class path.
      Process.Start(new ProcessStartInfo{FileName=JAVAW,
        Arguments="--add-modules javafx.controls,javafx.graphics,javafx.base -cp \"" + JAR + "\" TormenixLauncher",
        WorkingDirectory=LAUNCHER, UseShellExecute=false});
    } catch (Exception e) {
      MessageBox.Show("启动失败: " + e.Message, "TORMENIX");
    }
  }
}

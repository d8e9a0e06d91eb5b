/*
 * Runs the built bootstrap program end to end against local HTTP servers, and checks what it
 * installs, what it records and what it starts. The Servers fixture starts stubs/serve.sh once for
 * the class and waits until it answers. Each JobTests instance gets a new home folder under the
 * fixture's folder, so installs never carry over between tests. Start launches the program under
 * Mono with that home and a chain of servers, and Run waits for it to exit. The helpers poll the
 * runtime's record file or the X windows through xdotool, because the program starts the runtime
 * and opens windows without waiting.
 */
using System.Diagnostics;
using System.IO.Compression;
using Xunit;

// Starts the pack servers' stand-in (stubs/serve.sh) once for all the tests.
public sealed class Servers : IDisposable {
  public const string Port = "18931", Url = "http://127.0.0.1:" + Port, Version = "5";
  /// <summary>
  /// Climbs four folders from the test binary folder to the repository root, which holds stubs and
  /// src.
  /// </summary>
  public static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  public readonly string Dir = Directory.CreateTempSubdirectory("tormenix-packs").FullName;
  readonly Process nginx;

  public Servers() {
    nginx = Process.Start("bash", new[] { Repo + "/stubs/serve.sh", Dir, Port, Version });
    using var http = new HttpClient();
    for (int i = 0; ; i++) {
      // Polls until the small pack's version file is served; after 200 failed tries, about a
      // minute at 300 ms each, the exception escapes and the fixture fails.
      try { http.GetStringAsync(Url + "/small/version.txt").Wait(); return; }
      catch when (i < 200) { Thread.Sleep(300); }
    }
  }

  public void Dispose() {
    nginx.Kill();
    nginx.WaitForExit();
    Directory.Delete(Dir, true);
  }
}

// Each test runs the built Bootstrap.exe under Mono as a user would, in a HOME of its own.
public sealed class JobTests : IClassFixture<Servers>, IDisposable {
  const string Dead = "http://127.0.0.1:1", Small = Servers.Url + "/small", Big = Servers.Url + "/big", NoPack = Servers.Url + "/nopack";
  readonly Servers servers;
  readonly string home;
  readonly List<Process> started = new();
  string Data => home + "/.local/share/TORMENIX";
  string Launcher => Data + "/launcher/TormenixLauncher";
  string VersionFile => Data + "/launcher/.version";
  string Record => home + "/javaw-started.txt";

  public JobTests(Servers servers) {
    this.servers = servers;
    // xUnit builds a new instance for each test, so each test gets its own Guid home while all of
    // them share the fixture's server.
    home = servers.Dir + "/home-" + Guid.NewGuid();
    Directory.CreateDirectory(home + "/tmp");
  }

  public void Dispose() {
    foreach (var p in started) if (!p.HasExited) p.Kill(true);
  }

  Process Start(params string[] chain) {
    var info = new ProcessStartInfo("mono", Servers.Repo + "/src/bin/Debug/net48/Bootstrap.exe");
    info.Environment["HOME"] = home;
    info.Environment["TMPDIR"] = home + "/tmp";
    info.Environment["MONO_IOMAP"] = "all";
    // The servers go in as one space-separated list; the tests below show the program moving to
    // the next entry when one fails.
    info.Environment["TORMENIX_SERVERS"] = string.Join(" ", chain);
    // Removing it keeps an inherited value from moving the data folder away from the Data path
    // that the tests check.
    info.Environment.Remove("XDG_DATA_HOME");
    var p = Process.Start(info);
    started.Add(p);
    return p;
  }

  void Run(params string[] chain) => Assert.True(Start(chain).WaitForExit(60000));

  // Waits for the runtime stand-in's record (the program does not wait for its start), checks it and clears it.
  void AssertLauncherStarted() {
    string text = "";
    // Up to 100 polls of 200 ms, about 20 s; the record's last line is the argument line, which
    // ends in a newline.
    for (int i = 0; i < 100 && !text.EndsWith("\n"); i++) {
      Thread.Sleep(200);
      if (File.Exists(Record)) text = File.ReadAllText(Record);
    }
    Assert.Equal(Launcher + "\n--add-modules javafx.controls,javafx.graphics,javafx.base -cp " + Launcher
      + "/app/tormenix-launcher.jar TormenixLauncher\n", text);
    // Deleting the record lets a later call wait for a fresh one, and lets tests assert that
    // nothing was started.
    File.Delete(Record);
  }

  static string Output(string file, string args) =>
    Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd();

  // Waits for the program's windows and gives their ids, the newest (a message box) last.
  static string[] Windows(int count) {
    string[] ids = { };
    for (int i = 0; i < 100 && ids.Length < count; i++) {
      Thread.Sleep(300);
      ids = Output("xdotool", "search --name TORMENIX").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
    Assert.Equal(count, ids.Length);
    return ids;
  }

  // Presses the message box's button and sees the program end.
  static void PressMessageBox(Process p, int windows) {
    Process.Start("xdotool", "key --window " + Windows(windows).Last() + " Return").WaitForExit();
    Assert.True(p.WaitForExit(30000));
  }

  [Fact]
  public void VersionCheckSkipsServerThatDoesNotAnswer() {
    // Port 1 refuses connections, so the version check has to fall through to Small.
    Run(Dead, Small);
    Assert.Equal(Servers.Version, File.ReadAllText(VersionFile));
    AssertLauncherStarted();
  }

  [Fact]
  public void FirstInstallUnpacksRecordsVersionAndStartsLauncher() {
    Run(Small);
    Assert.True(File.Exists(home + "/.minecraft/assets/indexes/tormenix.json"));
    Assert.True(File.Exists(Data + "/versions/tormenix/tormenix.json"));
    // Assets go under home/.minecraft, not the data folder; the empty tmp folder shows that
    // download temp files were removed.
    Assert.False(Directory.Exists(Data + "/assets"));
    Assert.Equal(Servers.Version, File.ReadAllText(VersionFile));
    Assert.Empty(Directory.GetFiles(home + "/tmp"));
    AssertLauncherStarted();
  }

  [Fact]
  public void UpToDateStartsLauncherWithoutDownload() {
    Run(Small);
    AssertLauncherStarted();
    File.WriteAllText(Launcher + "/kept.txt", "");
    Run(Small);
    AssertLauncherStarted();
    // The file survives, which shows that the second run did not reinstall.
    Assert.True(File.Exists(Launcher + "/kept.txt"));
  }

  [Fact]
  public void MissingRuntimeShowsMessageAndStartsNothing() {
    Run(Small);
    AssertLauncherStarted();
    File.Delete(Launcher + "/runtime/bin/javaw.exe");
    // Only the message box appears, so one window is expected.
    PressMessageBox(Start(Small), 1);
    Assert.False(File.Exists(Record));
  }

  [Fact]
  public void UpdateReplacesLauncherAndRecordsNewVersion() {
    Run(Small);
    AssertLauncherStarted();
    File.WriteAllText(Launcher + "/old-only.txt", "");
    // "4" differs from the served version "5", which forces an update that replaces the launcher
    // folder as a whole.
    File.WriteAllText(VersionFile, "4");
    Run(Small);
    Assert.False(File.Exists(Launcher + "/old-only.txt"));
    Assert.Equal(Servers.Version, File.ReadAllText(VersionFile));
    AssertLauncherStarted();
  }

  [Fact]
  public void LargePackArrivesInRangedPartsAndUnpacksWhole() {
    var p = Start(Big);
    // While the parts arrive (slowed by the stand-in), the window is painted: its text area is not left black.
    var geometry = Output("xdotool", "getwindowgeometry --shell " + Windows(1)[0]).Split('\n', '=');
    Thread.Sleep(1000);
    // import prints the colour of the single pixel at that offset from the window's corner.
    Assert.DoesNotContain("#000000", Output("import", $"-window root -crop 1x1+{int.Parse(geometry[3]) + 170}+{int.Parse(geometry[5]) + 10} txt:-"));
    Assert.True(p.WaitForExit(60000));
    var fetches = File.ReadLines(servers.Dir + "/access.log").Where(l => l.Contains("/big/tormenix-core.zip")).ToList();
    // Eight partial-content responses plus one other request for the zip make nine.
    Assert.Equal(8, fetches.Count(l => l.Contains("HTTP/1.1\" 206 ")));
    Assert.Equal(9, fetches.Count);
    Assert.Equal(File.ReadAllBytes(servers.Dir + "/pack/assets/objects/big.bin"), File.ReadAllBytes(home + "/.minecraft/assets/objects/big.bin"));
    AssertLauncherStarted();
  }

  [Fact]
  public void DownloadFallsOverToNextServer() {
    Run(NoPack, Small);
    Assert.True(File.Exists(Launcher + "/app/tormenix-launcher.jar"));
    Assert.Equal(Servers.Version, File.ReadAllText(VersionFile));
    AssertLauncherStarted();
  }

  [Fact]
  public void PackEntryOutsideItsFolderIsRefused() {
    Directory.CreateDirectory(servers.Dir + "/outside");
    File.WriteAllText(servers.Dir + "/outside/version.txt", Servers.Version);
    using (var zip = ZipFile.Open(servers.Dir + "/outside/tormenix-core.zip", ZipArchiveMode.Create))
      zip.CreateEntry("../escaped.txt");
    // Two windows are expected here: the program's main window and the message box.
    PressMessageBox(Start(Servers.Url + "/outside"), 2);
    Assert.False(File.Exists(home + "/.local/share/escaped.txt"));
  }

  [Fact]
  public void NoServerWithPackShowsFailureAndInstallsNothing() {
    PressMessageBox(Start(NoPack), 2);
    // No launcher folder means nothing was installed.
    Assert.False(Directory.Exists(Data + "/launcher"));
  }
}

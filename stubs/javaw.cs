// Stand-in for the Java runtime bundled in the pack (runtime/bin/javaw.exe):
// it starts no JVM, it records its working folder and arguments in $HOME/javaw-started.txt.
using System;
using System.IO;

class Javaw {
  static void Main(string[] args) {
    File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "javaw-started.txt"),
      Environment.CurrentDirectory + "\n" + string.Join(" ", args) + "\n");
  }
}

/*
 * Starts a bundled Node server and opens it in the default browser. Main checks that node.exe and
 * the server script exist, starts the server hidden only when nothing answers on local port 8787,
 * and appends its output to launch.log in the user's application data folder. It then polls the
 * port for roughly twenty seconds, showing the log's tail if the server never answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
  /// <summary>
  /// Returns true only when a TCP connect to port 8787 completes within 400 ms; a timeout or any
  /// exception, such as a refused connection, gives false.
  /// </summary>
  static bool Listening() {
    try {
      using (var client = new TcpClient())
      {
        var attempt = client.BeginConnect("127.0.0.1", 8787, null, null);
        bool ready = attempt.AsyncWaitHandle.WaitOne(400);
        if (!ready) return false;
        client.EndConnect(attempt);
        return true;
      }
    } catch {
      return false;
    }
  }

  [STAThread]
  static void Main() {
    var app = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KampungAutoTextStudio");
    Directory.CreateDirectory(data);
    string log = Path.Combine(data, "launch.log");
    // The two output handlers run on pool threads; appends and the read below take turns on this lock.
    var logLock = new object();
    Environment.CurrentDirectory = app;
    string node = Path.Combine(app, "node", "node.exe");
    string server = Path.Combine(app, "app", "apps", "server", "dist", "desktop.mjs");
    if (!File.Exists(node) || !File.Exists(server)) {
      MessageBox.Show("Berkas aplikasi belum lengkap. Pasang ulang dari situs resmi.", "Kampung Auto Text Studio");
      return;
    }

    Process child = null;
    // When a server already answers, none is started and child stays null, so the launcher just
    // opens the browser and exits.
    if (!Listening()) {
      var psi = new ProcessStartInfo {
        FileName = node,
        Arguments = "\"" + server + "\"",
        WorkingDirectory = Path.Combine(app, "app"),
        WindowStyle = ProcessWindowStyle.Hidden,
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      psi.EnvironmentVariables["KAMPUNG_DESKTOP"] = "1";
      // Pointing TEMP and TMP at the data folder keeps the server's temporary files there.
      psi.EnvironmentVariables["TEMP"] = data;
      psi.EnvironmentVariables["TMP"] = data;
      try {
        child = Process.Start(psi);
        if (child == null) {
          MessageBox.Show("Aplikasi belum bisa dijalankan.", "Kampung Auto Text Studio");
          return;
        }
        child.OutputDataReceived += (sender, args) => {
          if (!String.IsNullOrEmpty(args.Data)) lock (logLock) File.AppendAllText(log, args.Data + Environment.NewLine);
        };
        child.ErrorDataReceived += (sender, args) => {
          if (!String.IsNullOrEmpty(args.Data)) lock (logLock) File.AppendAllText(log, args.Data + Environment.NewLine);
        };
        child.BeginOutputReadLine();
        child.BeginErrorReadLine();
      } catch (Exception ex) {
        File.AppendAllText(log, ex.ToString() + Environment.NewLine);
        MessageBox.Show("Aplikasi belum bisa dijalankan.\n" + ex.Message, "Kampung Auto Text Studio");
        return;
      }
    }

    // Up to 80 checks with 250 ms pauses, so the wait is at least 20 seconds, and longer when
    // checks time out.
    for (int i = 0; i < 80 && !Listening(); i++) Thread.Sleep(250);
    if (!Listening()) {
      string details;
      lock (logLock) details = File.Exists(log) ? File.ReadAllText(log) : "";
      // Keeps the last 800 characters; a 2000-character log shows characters 1200 through 1999.
      if (details.Length > 800) details = details.Substring(details.Length - 800);
      MessageBox.Show("Aplikasi belum bisa dibuka.\n\n" + details, "Kampung Auto Text Studio");
      return;
    }

    // UseShellExecute lets the system open the URL in the default browser.
    Process.Start(new ProcessStartInfo("http://127.0.0.1:8787/") { UseShellExecute = true });
    // The launcher reads the server's pipes until the server exits, so its later writes still reach launch.log.
    if (child != null) child.WaitForExit();
  }
}

/*
 * Builds a temporary folder whose site subfolder holds the example Web.config, rewritten if a
 * function is given. It then runs start.sh under bash with four free loopback ports passed in
 * environment variables and polls until neither site answers 502. Disposing sends the start
 * process SIGTERM, waits for it to end and deletes the folder. Tests in the assembly run one at a
 * time, so server sets and file edits never overlap.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fenlano.Mscd.Tests {
  using System;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using System.Threading;
  using Xunit;

  /// <summary>
  /// Both example sites, laid out in a new temporary folder and served by the README's start
  /// command on free loopback ports; the page site's Web.config may be changed first.
  /// </summary>
  public sealed class Sites : IDisposable {
    /// <summary>
    /// Found by walking up from the test binaries' folder to the first folder that holds start.sh.
    /// </summary>
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "mscd-" + Guid.NewGuid().ToString("N"));
    public readonly string StaticUrl, PageUrl;
    private readonly Process start;

    public Sites() : this(config => config) { }

    internal Sites(Func<string, string> pageSiteConfig) {
      Directory.CreateDirectory(Path.Combine(Folder, "site"));
      File.WriteAllText(Path.Combine(Folder, "site", "Web.config"),
        pageSiteConfig(File.ReadAllText(Path.Combine(Root, "example", "site", "Web.config"))));
      // There are four ports: the static site, the page site and their two fastcgi servers, in the
      // order the environment variables below take them.
      int[] ports = Enumerable.Range(0, 4).Select(i => FreePort()).ToArray();
      var info = new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "start.sh") + "\" \"" + Folder + "\"") { UseShellExecute = false };
      info.EnvironmentVariables["STATIC_PORT"] = ports[0].ToString();
      info.EnvironmentVariables["SITE_PORT"] = ports[1].ToString();
      info.EnvironmentVariables["STATIC_FASTCGI_PORT"] = ports[2].ToString();
      info.EnvironmentVariables["SITE_FASTCGI_PORT"] = ports[3].ToString();
      start = Process.Start(info);
      StaticUrl = "http://127.0.0.1:" + ports[0] + "/";
      PageUrl = "http://127.0.0.1:" + ports[1] + "/Default.aspx";
      // nginx answers 502 until the fastcgi servers listen.
      for (int tries = 0; Get(StaticUrl).Status == 502 || Get(PageUrl).Status == 502; tries++) {
        // Get also returns 502 when no response arrives at all, so the loop also waits for servers
        // that are not yet listening. The 240 tries, half a second apart, allow about two minutes,
        // and a start command that has already exited fails at once.
        Assert.True(tries < 240 && !start.HasExited, "the start command did not serve both sites");
        Thread.Sleep(500);
      }
    }

    public string StaticFile(string path) {
      return Path.Combine(Folder, "static", path);
    }

    public void Dispose() {
      // SIGTERM, so that the start command ends the servers it started.
      Process.Start("kill", start.Id.ToString()).WaitForExit();
      // Waits for the start command itself to end before the folder its servers use is deleted.
      start.WaitForExit();
      Directory.Delete(Folder, true);
    }

    public class Answer {
      public int Status;
      public WebHeaderCollection Headers;
      public byte[] Body;
      public string Text { get { return System.Text.Encoding.UTF8.GetString(Body); } }
    }

    public static Answer Get(string url, Action<HttpWebRequest> prepare = null) {
      var request = (HttpWebRequest)WebRequest.Create(url);
      if (prepare != null) prepare(request);
      HttpWebResponse response;
      try {
        response = (HttpWebResponse)request.GetResponse();
      }
      catch (WebException e) {
        // Error statuses arrive as a WebException that still carries the response, so 404, 500 and
        // the like are read as answers.
        response = e.Response as HttpWebResponse;
        // No response at all, such as a refused connection, becomes 502 with an empty body and
        // null Headers.
        if (response == null) return new Answer { Status = 502, Body = new byte[0] };
      }
      using (response)
      using (var body = new MemoryStream()) {
        response.GetResponseStream().CopyTo(body);
        return new Answer { Status = (int)response.StatusCode, Headers = response.Headers, Body = body.ToArray() };
      }
    }

    private static int FreePort() {
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      int port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    private static string FindRoot(string folder) {
      // The trailing slash is trimmed so that GetDirectoryName yields the parent. If no folder up
      // to the root holds start.sh, the recursion ends in an exception.
      return File.Exists(Path.Combine(folder, "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
    }
  }
}

/*
 * Requests files straight from the static site and checks how package folders are bundled and
 * minified, along with versioned names, caching headers, conditional requests, compression and
 * refused paths. All tests share one Sites fixture. Files that several of them add under the
 * static folder stay there for the rest of the class, so each test uses names of its own.
 */
namespace Fenlano.Mscd.Tests {
  using System;
  using System.IO;
  using System.IO.Compression;
  using Xunit;

  /// <summary>
  /// The handler on the example static content site.
  /// </summary>
  public class StaticSiteTests : IClassFixture<Sites> {
    private readonly Sites sites;

    public StaticSiteTests(Sites sites) {
      this.sites = sites;
    }

    [Fact]
    public void ScriptPackageBundlesFolderInPathOrderMinifyingAllButMinFiles() {
      // main_v12.js is answered from the folder scripts/main. Its files come in path order, each
      // followed by a line break, and the .min file is kept with its comment and spacing.
      var answer = Sites.Get(sites.StaticUrl + "scripts/main_v12.js");

      Assert.Equal(200, answer.Status);
      Assert.StartsWith("application/x-javascript", answer.Headers["Content-Type"]);
      Assert.Equal("function greet(n){return\"Hello, \"+n+\"!\"}\n"
        + "window.onload=function(){document.title=greet(\"static site\")}\n"
        + "var keptAsIs = true;   // shipped minified already, so bundled as it is\n\n", answer.Text);
    }

    [Fact]
    public void StylePackageIsMinifiedWithVersionedImageNames() {
      // The expected image version is taken from the stylesheet's write time, not from the
      // image's.
      string hash = File.GetLastWriteTimeUtc(sites.StaticFile("styles/main/site.css")).GetHashCode().ToString("x");

      var answer = Sites.Get(sites.StaticUrl + "styles/main_v1.css");

      Assert.Equal(200, answer.Status);
      Assert.StartsWith("text/css", answer.Headers["Content-Type"]);
      Assert.Equal("body{margin:0;background:url(../images/logo_v" + hash + ".png) no-repeat}\n", answer.Text);
    }

    [Fact]
    public void PackageThatCannotBeMinifiedAnswersAnError() {
      // A script that NUglify reports errors for makes the compressor throw, and the site answers
      // that with 500.
      Directory.CreateDirectory(sites.StaticFile("scripts/broken"));
      File.WriteAllText(sites.StaticFile("scripts/broken/a.js"), "function ( {");

      Assert.Equal(500, Sites.Get(sites.StaticUrl + "scripts/broken.js").Status);
    }

    [Fact]
    public void VersionedFileIsServedWithoutItsVersionAndOnlyItGetsAnExpiry() {
      var answer = Sites.Get(sites.StaticUrl + "images/logo_v3.png");

      Assert.Equal(200, answer.Status);
      Assert.Equal("image/png", answer.Headers["Content-Type"].Split(';')[0]);
      Assert.Equal(File.ReadAllBytes(sites.StaticFile("images/logo.png")), answer.Body);
      Assert.Equal(File.GetLastWriteTimeUtc(sites.StaticFile("images/logo.png")).ToString("R"), answer.Headers["Last-Modified"]);
      // 2592000 seconds is 30 days.
      Assert.Contains("max-age=2592000", answer.Headers["Cache-Control"]);
      Assert.Contains("must-revalidate", answer.Headers["Cache-Control"]);
      Assert.NotNull(answer.Headers["Expires"]);
      Assert.Null(Sites.Get(sites.StaticUrl + "images/logo.png").Headers["Expires"]);
    }

    [Fact]
    public void PackageFileEditedInPlaceIsSentAgainSinceItsLastModified() {
      Directory.CreateDirectory(sites.StaticFile("styles/edited"));
      File.WriteAllText(sites.StaticFile("styles/edited/a.css"), "p { margin: 1px; }");
      // Both the file and its folder are set an hour back. Writing the file in place later changes
      // only the file's time, so the 200 below shows that the package's Last-Modified follows its
      // files and not its folder.
      File.SetLastWriteTimeUtc(sites.StaticFile("styles/edited/a.css"), DateTime.UtcNow.AddHours(-1));
      Directory.SetLastWriteTimeUtc(sites.StaticFile("styles/edited"), DateTime.UtcNow.AddHours(-1));
      string modified = Sites.Get(sites.StaticUrl + "styles/edited_v1.css").Headers["Last-Modified"];

      File.WriteAllText(sites.StaticFile("styles/edited/a.css"), "p { margin: 2px; }");
      // Polls up to 20 times, a quarter second apart, until the edit is served, so the conditional
      // request below sees the new content.
      for (int tries = 0; !Sites.Get(sites.StaticUrl + "styles/edited_v1.css").Text.Contains("2px") && tries < 20; tries++) {
        System.Threading.Thread.Sleep(250);
      }
      var answer = Sites.Get(sites.StaticUrl + "styles/edited_v1.css", r => r.IfModifiedSince = DateTime.Parse(modified));

      Assert.Equal(200, answer.Status);
      Assert.Equal("p{margin:2px}\n", answer.Text);
    }

    [Fact]
    public void IfModifiedSinceAtOrAfterTheFileAnswersNotModified() {
      DateTime modified = File.GetLastWriteTimeUtc(sites.StaticFile("images/logo.png"));
      // HTTP dates carry whole seconds, so the sub-second ticks are dropped to get the exact date
      // sent as the same time. One second earlier must then count as modified.
      modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));

      var same = Sites.Get(sites.StaticUrl + "images/logo.png", r => r.IfModifiedSince = modified);
      var earlier = Sites.Get(sites.StaticUrl + "images/logo.png", r => r.IfModifiedSince = modified.AddSeconds(-1));

      Assert.Equal(304, same.Status);
      Assert.Empty(same.Body);
      Assert.Equal(200, earlier.Status);
    }

    [Theory]
    [InlineData("gzip", "gzip")]
    [InlineData("deflate", "deflate")]
    [InlineData("br", null)]
    public void CompressedTypeIsSentInTheEncodingTheClientAccepts(string accepted, string sent) {
      File.WriteAllText(sites.StaticFile("one.css"), "p { color: red; }\n");

      var answer = Sites.Get(sites.StaticUrl + "one.css", r => r.Headers["Accept-Encoding"] = accepted);

      Assert.Equal(200, answer.Status);
      // br is not offered back, so that case expects no Content-Encoding and a plain body.
      Assert.Equal(sent, answer.Headers["Content-Encoding"]);
      // The body is unpacked according to the encoding that was sent before it is compared.
      Stream body = new MemoryStream(answer.Body);
      if (sent == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
      if (sent == "deflate") body = new DeflateStream(body, CompressionMode.Decompress);
      Assert.Equal("p { color: red; }\n", new StreamReader(body).ReadToEnd());
    }

    [Fact]
    public void UnknownTypeIsStreamedAsItIs() {
      File.WriteAllBytes(sites.StaticFile("data.bin"), new byte[] { 0, 1, 2 });

      // gzip is accepted, yet a type outside the compressed ones comes back untouched.
      var answer = Sites.Get(sites.StaticUrl + "data.bin", r => r.Headers["Accept-Encoding"] = "gzip");

      Assert.Equal(200, answer.Status);
      Assert.Null(answer.Headers["Content-Encoding"]);
      Assert.Equal(new byte[] { 0, 1, 2 }, answer.Body);
    }

    [Fact]
    public void UnversionedNamesHoldingTheVersionMarkerAreServedAsTheyAre() {
      // _vertical and _video hold _v followed by letters, which do not make a name versioned.
      Directory.CreateDirectory(sites.StaticFile("nav_vertical"));
      File.WriteAllText(sites.StaticFile("nav_vertical/menu.txt"), "menu");
      File.WriteAllText(sites.StaticFile("clip_video.txt"), "clip");

      Assert.Equal("menu", Sites.Get(sites.StaticUrl + "nav_vertical/menu.txt").Text);
      Assert.Equal("clip", Sites.Get(sites.StaticUrl + "clip_video.txt").Text);
    }

    [Theory]
    [InlineData("Default.aspx", 403)]
    [InlineData("old.asp", 403)]
    [InlineData("missing.txt", 404)]
    [InlineData("missing.d_v2", 404)]
    [InlineData("scripts/missing_v1.js", 404)]
    [InlineData("styles/missing.css", 404)]
    public void ForbiddenAndMissingPathsAreRefused(string path, int status) {
      // missing.d_v2 looks versioned but has no file behind it, and a missing package folder or
      // plain file gives 404 rather than an error.
      Assert.Equal(status, Sites.Get(sites.StaticUrl + path).Status);
    }
  }
}

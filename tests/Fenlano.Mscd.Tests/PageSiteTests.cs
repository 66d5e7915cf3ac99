/*
 * Each test fetches the example page from the page site, picks element addresses out of it by id,
 * and checks them against the static site or against the page's inline output. All tests share one
 * Sites fixture, so files they write or touch, such as a.js's write time or Minify.aspx, stay
 * changed for the tests that follow. Tests that need another Web.config start and dispose their
 * own Sites.
 */
namespace Fenlano.Mscd.Tests {
  using System;
  using System.IO;
  using System.Text.RegularExpressions;
  using System.Threading;
  using Xunit;

  /// <summary>
  /// The client library on the example page, whose addresses the static site answers.
  /// </summary>
  public class PageSiteTests : IClassFixture<Sites> {
    private readonly Sites sites;

    public PageSiteTests(Sites sites) {
      this.sites = sites;
    }

    /// <summary>
    /// Matches the id, then one space, an optional rel="stylesheet", then src or href, and returns
    /// that attribute's value. With no match the group is empty, so the caller gets an empty string
    /// instead of an exception.
    /// </summary>
    private static string Address(string page, string id) {
      return Regex.Match(page, "id=\"" + id + "\" (?:rel=\"stylesheet\" )?(?:src|href)=\"([^\"]*)\"").Groups[1].Value;
    }

    [Fact]
    public void ScriptPackageAddressIsAnsweredAndFollowsTheFolder() {
      string before = Address(Sites.Get(sites.PageUrl).Text, "scripts");
      Assert.Matches("^" + Regex.Escape(sites.StaticUrl) + "scripts/main_v[0-9a-f]+\\.js$", before);
      Assert.Contains("function greet", Sites.Get(before).Text);

      // A fixed past write time on a.js changes the folder's version, and the one-second wait lets
      // the page site see that change before the page is fetched again.
      File.SetLastWriteTimeUtc(sites.StaticFile("scripts/main/a.js"), new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc));
      Thread.Sleep(1000);

      Assert.NotEqual(before, Address(Sites.Get(sites.PageUrl).Text, "scripts"));
    }

    [Fact]
    public void StylesPackageAddressesAreAnswered() {
      string page = Sites.Get(sites.PageUrl).Text;
      string styles = Address(page, "styles");

      Assert.Matches("^" + Regex.Escape(sites.StaticUrl) + "styles/main_v[0-9a-f]+\\.css$", styles);
      Assert.Equal(sites.StaticUrl + "styles/main_v2.css", Address(page, "styles-given"));
      Assert.StartsWith("body{margin:0", Sites.Get(styles).Text);
    }

    [Fact]
    public void FileAddressCarriesTheFileVersion() {
      // The expected version is the hash code of the logo's UTC write time in lowercase hex, so a
      // hash code of 255 would give logo_vff.png.
      string hash = File.GetLastWriteTimeUtc(sites.StaticFile("images/logo.png")).GetHashCode().ToString("x");

      string logo = Address(Sites.Get(sites.PageUrl).Text, "logo");

      Assert.Equal(sites.StaticUrl + "images/logo_v" + hash + ".png", logo);
      Assert.Equal(File.ReadAllBytes(sites.StaticFile("images/logo.png")), Sites.Get(logo).Body);
    }

    [Fact]
    public void PathHasNoVersion() {
      Assert.Equal(sites.StaticUrl + "scripts", Address(Sites.Get(sites.PageUrl).Text, "path"));
    }

    [Fact]
    public void ContainersAndPlaceHolderWriteMinifiedForTheirContentType() {
      string page = Sites.Get(sites.PageUrl).Text;

      Assert.Contains("<script>\nvar example={name: \"minified\",size: 1};\n</script>", page);
      Assert.Contains("<style>ul li{margin:0}</style>", page);
      Assert.Contains("<ul> <li>Logo:", page);
    }

    [Fact]
    public void ContainersKeepWhatTheirContentMeans() {
      // The new page's content depends on its layout: a line comment before a continued
      // expression, semicolons and braces inside a string, a # inside a CSS url, and a line break
      // inside a paragraph.
      File.WriteAllText(Path.Combine(sites.Folder, "site", "Minify.aspx"), "<%@ Page Language=\"C#\" %>\n"
        + "<mscd:MinifiedContainer runat=\"server\"><script>\nvar title = document.title // the page's title\n"
        + "    .toUpperCase();\nalert(\"Hello, world; {sure} - \" + title);\n</script></mscd:MinifiedContainer>\n"
        + "<mscd:MinifiedContainer ContentType=\"Stylesheet\" runat=\"server\"><style>\n"
        + "div#menu { background: url(icons.svg#home); }\n</style></mscd:MinifiedContainer>\n"
        + "<mscd:MinifiedContainer ContentType=\"Other\" runat=\"server\"><p>A sentence that\n    goes on.</p></mscd:MinifiedContainer>");

      string page = Sites.Get(sites.PageUrl.Replace("Default.aspx", "Minify.aspx")).Text;

      // The comment is gone but a line break remains, so .toUpperCase still continues the
      // expression and the string's text is kept unchanged.
      Assert.Contains("var title= document.title\r.toUpperCase();alert(\"Hello, world; {sure} - \" +title);", page);
      Assert.Contains("<style>#menu{background:url(icons.svg#home)}</style>", page);
      Assert.Contains("<p>A sentence that goes on.</p>", page);
    }

    [Fact]
    public void DebugSiteWritesUnminifiedUnlessTestMinifyAndTildeTakesTheRequestHost() {
      using (var debug = new Sites(config => Regex.Replace(config.Replace("debug=\"false\"", "debug=\"true\""),
        "(MSCD.StaticSiteAddress\" value=\")[^\"]*", "$1~/"))) {
        string page = Sites.Get(debug.PageUrl).Text;

        // With the address set to ~/, it is resolved against the request's host, so the path lands
        // on the page site and not on the static site.
        Assert.Equal(debug.PageUrl.Replace("Default.aspx", "scripts"), Address(page, "path"));
        Assert.Contains("// The script container writes this minified.", page);
        Assert.Contains("<style>ul li{margin:0}</style>", page);
        Assert.Contains("<ul>\n        <li>Logo:", page);
      }
    }

    [Fact]
    public void MissingSiteAddressFailsThePage() {
      // Since . does not match a line break, the pattern empties each line that names the key and
      // leaves its line break in place.
      using (var broken = new Sites(config => Regex.Replace(config, ".*MSCD.StaticSiteAddress.*", ""))) {
        var answer = Sites.Get(broken.PageUrl);

        Assert.Equal(500, answer.Status);
        // The error page HTML-encodes its message, so the quotes must be decoded before the
        // search.
        Assert.Contains("'MSCD.StaticSiteAddress' key not found", System.Net.WebUtility.HtmlDecode(answer.Text));
      }
    }
  }
}

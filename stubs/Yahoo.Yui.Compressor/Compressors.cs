// Stand-in for the YUI compressor library, which no registry here serves: only the members that
// Fenlano.Mscd calls, handing the minifying to the NUglify package. A file that NUglify reports
// errors for throws, so it cannot silently drop out of a bundle.
namespace Yahoo.Yui.Compressor {
  using System;
  using System.Globalization;
  using System.Linq;
  using System.Text;
  using NUglify;
  using NUglify.Css;
  using NUglify.JavaScript;

  public enum CssCompressionType {
    Hybrid
  }

  public static class CssCompressor {
    /// <summary>
    /// A columnWidth of 0 or less keeps the whole result on one line.
    /// </summary>
    public static string Compress(string css, int columnWidth, CssCompressionType compressionType, bool removeComments) {
      var settings = new CssSettings { CommentMode = removeComments ? CssComment.None : CssComment.All };
      if (columnWidth > 0) {
        settings.LineBreakThreshold = columnWidth;
      }
      return Checked(Uglify.Css(css, settings));
    }

    internal static string Checked(UglifyResult result) {
      if (result.HasErrors) {
        throw new InvalidOperationException(string.Join(Environment.NewLine, result.Errors.Select(e => e.ToString())));
      }
      return result.Code;
    }
  }

  public static class JavaScriptCompressor {
    /// <summary>
    /// The text is already decoded, so encoding and culture are not needed; nothing is logged.
    /// </summary>
    public static string Compress(string javaScript, bool verbose, bool obfuscate, bool preserveAllSemicolons, bool disableOptimizations, int lineBreakPosition, Encoding encoding, CultureInfo culture) {
      var settings = new CodeSettings {
        LocalRenaming = obfuscate ? LocalRenaming.CrunchAll : LocalRenaming.KeepAll,
        TermSemicolons = preserveAllSemicolons,
        MinifyCode = !disableOptimizations
      };
      if (lineBreakPosition > 0) {
        settings.LineBreakThreshold = lineBreakPosition;
      }
      return CssCompressor.Checked(Uglify.Js(javaScript, settings));
    }
  }
}

/*
 * Supplies the per-request steps of a static-content handler: rejecting page paths, checking
 * extensions, choosing a compression from the request, loading single files or whole package
 * directories into CacheContent entries held in the ASP.NET cache, answering conditional requests
 * with 304, and writing headers and body. Each cache entry depends on its file or directory
 * through CacheDependency and also expires after DefaultCacheDuration. A package is the minified
 * concatenation of the files in one directory, in name order. All settings come from
 * HandlerConfig's static fields, and the BinarySearch lookups depend on the sorting that
 * HandlerConfig.Configure does.
 */
namespace Fenlano.Mscd {
  using NLog;
  using System;
  using System.Globalization;
  using System.IO;
  using System.IO.Compression;
  using System.Linq;
  using System.Text;
  using System.Web;
  using System.Web.Caching;
  using Yahoo.Yui.Compressor;

  public static class HandlerHelper {
    private static Logger logger = LogManager.GetCurrentClassLogger();
    private const string AcceptEncodingHeader = "Accept-Encoding";
    private const string ContentLengthHeader = "Content-Length";
    private const string ContentEncodingHeader = "Content-Encoding";
    private const string IfModifiedSinceHeader = "If-Modified-Since";
    private const string DoNotMinimalizeJavaScriptKey = ".!min.";
    private const string ProxyMustRevalidate = "must-revalidate, proxy-revalidate";
    private const string GZipEncoding = "GZIP";
    private const string DeflateEncoding = "DEFLATE";
    private const string InternetExplorerBrowser = "IE";


    public static CacheContent GetResourceContent(HttpContext context, string cacheKey, string physicalFilePath, ResponseCompressionType compressionType, DateTime lastModified) {
      CacheContent result = context.Cache[cacheKey] as CacheContent;
      // On a miss the file is read and compressed both ways at once. The lastModified given here
      // is stored, so later hits return that stored time until the entry is evicted. Two
      // simultaneous misses can each build an entry, and the later Insert replaces the earlier
      // one.
      if (result == null) {
        result = new CacheContent(File.ReadAllBytes(physicalFilePath), lastModified);
        context.Cache.Insert(cacheKey, result, new CacheDependency(physicalFilePath), DateTime.Now.Add(HandlerConfig.DefaultCacheDuration), Cache.NoSlidingExpiration);
      }
      return result;
    }

    public static ResponseCompressionType GetCompressionFromExtension(HttpRequest request, string fileExtension) {
      // A negative BinarySearch result means the extension is not listed, so the response stays
      // uncompressed whatever Accept-Encoding says.
      if (Array.BinarySearch(HandlerConfig.CompressFileTypes, fileExtension) < 0) return ResponseCompressionType.None;
      return HandlerHelper.GetCompressionMode(request);
    }


    public static void WriteContent(HttpContext context, CacheContent cc, ResponseCompressionType compressionType, string contentType, bool useExpiredHeaders) {
      // The Content-Length sent is the length of the chosen array, which may be the compressed
      // one.
      byte[] content = cc.GetContentByType(compressionType);

      ProduceResponseHeader(context.Response, content.Length, compressionType, cc.LastModifiedUtc, contentType, useExpiredHeaders);
      context.Response.OutputStream.Write(content, 0, content.Length);
    }


    public static CacheContent GetPackageContent(HttpContext context, Package package, string cacheKey, string physicalFilePath) {
      CacheContent result = context.Cache[cacheKey] as CacheContent;
      if (result == null) {
        // Only files directly in the directory are read, and sorting by path keeps the
        // concatenation order stable, for example "01-reset.css" before "02-layout.css".
        string[] files = Directory.GetFiles(physicalFilePath);
        StringBuilder sb = new StringBuilder(100000);
        foreach (string file in files.OrderBy(x => x)) {
          if (package.Type == PackageType.Style) {
            sb.AppendLine(PrepareImagesVersion(CssCompressor.Compress(File.ReadAllText(file, HandlerConfig.FilesEncoding), 0, CssCompressionType.Hybrid, true), file));
          } else {
            // The test is on the whole path, so "jquery.!min.js" is copied unchanged, as is any
            // file under a directory whose name contains ".!min.".
            if (file.Contains(DoNotMinimalizeJavaScriptKey)) {
              sb.AppendLine(File.ReadAllText(file, HandlerConfig.FilesEncoding));
            } else {
              sb.AppendLine(JavaScriptCompressor.Compress(File.ReadAllText(file, HandlerConfig.FilesEncoding), true, true, false, false, 0, HandlerConfig.FilesEncoding, CultureInfo.InvariantCulture));
            }
          }
        }

        DirectoryInfo di = new DirectoryInfo(physicalFilePath);
        // Cuts the time down to whole seconds, because HTTP dates carry no fractions. For example,
        // 10:15:42.730 becomes 10:15:42. Without this, an echoed If-Modified-Since would always be
        // earlier than the stored time, and no 304 would be sent. The latest write time of the
        // directory and of the files in it is used, so a file edited in place moves it too.
        DateTime maxLastWriteTimeUtc = GetPackageLastModifiedUtc(di);
        // The combined text is encoded once with FilesEncoding, the same encoding that
        // ProduceResponseHeader names as the charset.
        result = new CacheContent(HandlerConfig.FilesEncoding.GetBytes(sb.ToString()), maxLastWriteTimeUtc);
        context.Cache.Insert(cacheKey, result, new CacheDependency(physicalFilePath), DateTime.Now.Add(HandlerConfig.DefaultCacheDuration), Cache.NoSlidingExpiration);
      }
      return result;
    }

    /// <summary>
    /// The latest write time of the directory and of the files in it, cut down to whole seconds.
    /// </summary>
    public static DateTime GetPackageLastModifiedUtc(DirectoryInfo directory) {
      // Adding the directory's own time means an empty directory still yields a value, so Max
      // never runs on an empty sequence.
      DateTime lastWriteTimeUtc = directory.GetFiles().Select(x => x.LastWriteTimeUtc).Concat(new[] { directory.LastWriteTimeUtc }).Max();
      // The Kind is passed on so that a UTC time stays marked as UTC.
      return new DateTime(lastWriteTimeUtc.Ticks - lastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond, lastWriteTimeUtc.Kind);
    }

    private static string PrepareImagesVersion(string css, string fileName) {
      FileInfo fi = new FileInfo(fileName);
      // The hash comes from this stylesheet's own write time, not from the images, so every image
      // URL in it changes whenever the stylesheet is saved; a hash code of 0x1A2B gives "1a2b".
      string hash = fi.LastWriteTimeUtc.GetHashCode().ToString("X").ToLowerInvariant();

      StringBuilder sb = new StringBuilder(css);
      // Plain, case-sensitive text replacement hits every occurrence, so "bg.png" becomes
      // "bg_v1a2b.png" but ".PNG" is left alone. ".jpg" does not occur inside ".jpeg", so those
      // two replacements do not overlap.
      sb.Replace(".jpg", "_v" + hash + ".jpg");
      sb.Replace(".jpeg", "_v" + hash + ".jpeg");
      sb.Replace(".png", "_v" + hash + ".png");
      sb.Replace(".gif", "_v" + hash + ".gif");
      return sb.ToString();
    }


    public static bool IsKnownFile(string fileExtension) {
      // The match must have the same case as the upper-cased list, so ".css" is not found while
      // ".CSS" is.
      return Array.BinarySearch(HandlerConfig.FileTypes, fileExtension) >= 0;
    }

    public static Package TryGetPackage(HttpContext context) {
      string relativeFilePath = context.Request.AppRelativeCurrentExecutionFilePath;
      // With root "assets/", "~/assets/styles/site.css" is a Style package and
      // "~/assets/scripts/app.js" a Script package. A wrong suffix under either folder, or any
      // other path, gives null.
      if (relativeFilePath.StartsWith(String.Format("~/{0}styles/", HandlerConfig.RootDirectory), StringComparison.OrdinalIgnoreCase)) {
        if (!relativeFilePath.EndsWith(".css", StringComparison.OrdinalIgnoreCase)) {
          return null;
        }
        return new Package(PackageType.Style);
      } else if (relativeFilePath.StartsWith(String.Format("~/{0}scripts/", HandlerConfig.RootDirectory), StringComparison.OrdinalIgnoreCase)) {
        if (!relativeFilePath.EndsWith(".js", StringComparison.OrdinalIgnoreCase)) {
          return null;
        }
        return new Package(PackageType.Script);
      }
      return null;
    }

    public static DateTime? GetModifiedSinceHeaderValue(HttpContext context) {
      string ifModifiedSinceHeader = context.Request.Headers[HandlerHelper.IfModifiedSinceHeader];
      if (!string.IsNullOrEmpty(ifModifiedSinceHeader)) {
        // Text after a ';', such as a trailing "; length=1234", is ignored. AdjustToUniversal
        // returns UTC, and a date that does not parse gives null, which is handled the same as no
        // header.
        string[] modificationParts = ifModifiedSinceHeader.Split(new char[] { ';' });
        DateTime incomingModifiedSinceUtc;
        if (modificationParts.Length >= 1 && DateTime.TryParse(modificationParts[0], null, DateTimeStyles.AdjustToUniversal, out incomingModifiedSinceUtc)) {
          return incomingModifiedSinceUtc;
        }
      }
      return null;
    }

    public static void EnsureProperRequest(HttpRequest request) {
      // A path ending in .asp or .aspx, in any case, gets a 403 instead of its contents.
      if (request.FilePath.EndsWith(".asp", StringComparison.OrdinalIgnoreCase)) {
        throw new HttpException(403, "Path forbidden");
      }
      if (request.FilePath.EndsWith(".aspx", StringComparison.OrdinalIgnoreCase)) {
        throw new HttpException(403, "Path forbidden");
      }
    }

    private static void WriteResponse(HttpResponse response, byte[] bytes) {
      response.OutputStream.Write(bytes, 0, bytes.Length);
      response.OutputStream.Flush();
    }

    public static bool ResponseModifiedSince(HttpResponse response, DateTime? incomingModifiedSinceUtc, DateTime lastModifiedUtc, bool useExpiredHeaders) {
      if (incomingModifiedSinceUtc != null) {
        // A client date equal to or later than lastModifiedUtc gives a 304 with an empty body, and
        // true tells the caller not to write content. CompareTo looks only at ticks, so both times
        // must be UTC, and equality is the usual hit because the stored times are cut to whole
        // seconds.
        if (incomingModifiedSinceUtc.Value.CompareTo(lastModifiedUtc) >= 0) {
          response.ClearHeaders();
          response.Cache.SetCacheability(HttpCacheability.Public);
          // With ExpiredDays 30, max-age is 2592000 seconds and Expires is 30 days from now.
          if (useExpiredHeaders && HandlerConfig.ExpiredDays != 0) {
            response.Cache.SetMaxAge(TimeSpan.FromDays(HandlerConfig.ExpiredDays));
            response.Cache.SetExpires(DateTime.Now.AddDays(HandlerConfig.ExpiredDays));
          }
          response.AppendHeader(HandlerHelper.ContentLengthHeader, "0");
          response.StatusCode = 304;
          return true;
        }
      }
      return false;
    }

    public static void ProduceResponseHeader(HttpResponse response, int contentLength, ResponseCompressionType mode, DateTime lastModified, string contentType, bool useExpiredHeaders) {
      // Headers set earlier in the request are dropped first, so only the caching and content
      // headers below are sent.
      response.ClearHeaders();
      response.Cache.SetCacheability(HttpCacheability.Public);

      if (HandlerConfig.UseMustRevalidateHeader) {
        response.Cache.AppendCacheExtension(ProxyMustRevalidate);
      }

      if (useExpiredHeaders && HandlerConfig.ExpiredDays != 0) {
        response.Cache.SetMaxAge(TimeSpan.FromDays(HandlerConfig.ExpiredDays));
        response.Cache.SetExpires(DateTime.Now.AddDays(HandlerConfig.ExpiredDays));
      }

      response.Cache.SetLastModified(lastModified);
      response.ContentType = contentType;
      response.Charset = HandlerConfig.FilesEncoding.WebName;
      if (mode != ResponseCompressionType.None) {
        // The enum name in lower case gives the HTTP tokens: GZip becomes "gzip" and Deflate
        // becomes "deflate".
        response.AppendHeader(HandlerHelper.ContentEncodingHeader, mode.ToString().ToLowerInvariant());
      }
      response.AppendHeader(HandlerHelper.ContentLengthHeader, contentLength.ToString());
    }


    public static ResponseCompressionType GetCompressionMode(HttpRequest request) {

      string protocol = request.Params["SERVER_PROTOCOL"];
      // "HTTP/1.0" gets no compression; a missing SERVER_PROTOCOL value does not block it.
      if (protocol != null && !protocol.Contains("1.1")) return ResponseCompressionType.None;

      if (request.Browser.IsBrowser(InternetExplorerBrowser) && request.Browser.MajorVersion < 7)
        return ResponseCompressionType.None;

      string acceptEncoding = request.Headers[HandlerHelper.AcceptEncodingHeader];
      if (String.IsNullOrEmpty(acceptEncoding)) return ResponseCompressionType.None;
      acceptEncoding = acceptEncoding.ToUpperInvariant();
      // GZip is checked first, so "gzip, deflate" gives GZip and "deflate" alone gives Deflate.
      if (acceptEncoding.Contains(HandlerHelper.GZipEncoding)) return ResponseCompressionType.GZip;
      if (acceptEncoding.Contains(HandlerHelper.DeflateEncoding)) return ResponseCompressionType.Deflate;
      return ResponseCompressionType.None;
    }

  }
}

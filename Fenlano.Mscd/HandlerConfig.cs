/*
 * Reads the MSCD.* app settings in Configure and stores them in public static fields that the
 * helpers read on every request; a missing setting leaves the field at its initial value.
 * Configure also sorts FileTypes and CompressFileTypes, and the helpers search them with
 * Array.BinarySearch, which needs sorted arrays, so it has to run before any request is handled.
 * Configured type lists are upper-cased, so the values compared against them must be upper-case to
 * match.
 */
namespace Fenlano.Mscd
{
  using NLog;
  using System;
  using System.Configuration;
  using System.Text;

  public static class HandlerConfig
  {
    private static Logger logger = LogManager.GetCurrentClassLogger();
    public static TimeSpan DefaultCacheDuration = TimeSpan.FromDays(30);

    public static void Configure()
    {
      logger.Trace("MSCD Starting load configuration...");

      string expire = ConfigurationManager.AppSettings["MSCD.ExpiredInDays"];
      int expireInDays;

      // A missing or empty setting becomes "0", which parses and sets ExpiredDays to 0, the value
      // that turns off max-age and Expires headers. A value that does not parse, such as "abc",
      // leaves ExpiredDays unchanged.
      if (Int32.TryParse(string.IsNullOrEmpty(expire) ? "0" : expire, out expireInDays))
      {
        HandlerConfig.ExpiredDays = expireInDays;
        logger.Trace("'MSCD.ExpiredInDays' configured as: {0}", expireInDays);
      }
      else
      {
        logger.Trace("'MSCD.ExpiredInDays' configured as default: {0}", HandlerConfig.ExpiredDays);
      }

      string encoding = ConfigurationManager.AppSettings["MSCD.ContentEncoding"];
      if (encoding != null)
      {
        // A name that GetEncoding rejects throws, and the catch falls back to UTF-8 instead of
        // stopping configuration.
        try
        {
          HandlerConfig.FilesEncoding = Encoding.GetEncoding(encoding);
          logger.Trace("'MSCD.ContentEncoding' configured as: {0}", HandlerConfig.FilesEncoding.WebName);
        }
        catch
        {
          HandlerConfig.FilesEncoding = Encoding.UTF8;
          logger.Trace("'MSCD.ContentEncoding' configured as default: {0}", HandlerConfig.FilesEncoding.WebName);
        }
      }
      else
      {
        logger.Trace("'MSCD.ContentEncoding' configured as default: {0}", HandlerConfig.FilesEncoding.WebName);
      }

      string fileTypes = ConfigurationManager.AppSettings["MSCD.AllowedFileTypes"];
      if (!String.IsNullOrEmpty(fileTypes))
      {
        // ".css,.js" becomes {".CSS", ".JS"}; empty entries from ",," are dropped, but spaces are
        // kept, so " .JS" would not match ".JS".
        HandlerConfig.FileTypes = fileTypes.ToUpperInvariant().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        logger.Trace("'MSCD.AllowedFileTypes' configured as: '{0}'", fileTypes);
      }
      else
        logger.Trace("'MSCD.AllowedFileTypes' configured as default: '{0}'", string.Join(", ", HandlerConfig.FileTypes));

      string compressFileTypes = ConfigurationManager.AppSettings["MSCD.CompressedFileTypes"];
      if (!String.IsNullOrEmpty(compressFileTypes))
      {
        HandlerConfig.CompressFileTypes = compressFileTypes.ToUpperInvariant().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        logger.Trace("'MSCD.CompressedFileTypes' configured as: '{0}'", compressFileTypes);
      }
      else
        logger.Trace("'MSCD.CompressedFileTypes' configured as default: '{0}'", string.Join(", ", HandlerConfig.CompressFileTypes));

      // Makes the root a relative prefix with forward slashes and one trailing slash: "\assets"
      // becomes "/assets" and then "assets/". Only one leading slash is removed, and an empty
      // value stays empty, giving package paths such as "~/styles/".
      HandlerConfig.RootDirectory = (ConfigurationManager.AppSettings["MSCD.RootDirectory"] ?? "").Replace("\\", "/");

      if (HandlerConfig.RootDirectory.Length > 0)
      {
        if (HandlerConfig.RootDirectory.StartsWith("/"))
        {
          HandlerConfig.RootDirectory = HandlerConfig.RootDirectory.Remove(0, 1);
        }
        if (!HandlerConfig.RootDirectory.EndsWith("/"))
        {
          HandlerConfig.RootDirectory += "/";
        }
      }

      string mustRevalidate = ConfigurationManager.AppSettings["MSCD.UseMustRevalidateHeader"];
      // Only "true" in any letter case turns the flag on; every other value keeps false.
      if (!string.IsNullOrEmpty(mustRevalidate) && mustRevalidate.Equals("true", StringComparison.OrdinalIgnoreCase))
      {
        HandlerConfig.UseMustRevalidateHeader = true;
        logger.Trace("'MSCD.UseMustRevalidateHeader' configured as: '{0}'", HandlerConfig.UseMustRevalidateHeader);
      }
      else
        logger.Trace("'MSCD.UseMustRevalidateHeader' configured as default: '{0}'", HandlerConfig.UseMustRevalidateHeader);

      // Sorting comes last because either array may have just been replaced from settings, and the
      // default arrays are not in sorted order.
      Array.Sort(HandlerConfig.FileTypes);
      Array.Sort(HandlerConfig.CompressFileTypes);

      logger.Trace("MSCD Configuration loaded.");
    }

    public static string RootDirectory = "";

    public static Encoding FilesEncoding = Encoding.UTF8;
    /// <summary>
    /// Zero means no max-age or Expires headers are sent.
    /// </summary>
    public static int ExpiredDays = 0;

    public static string[] FileTypes = { ".CSS", ".JS", ".HTML", ".HTM", ".PNG", ".JPEG", ".JPG", ".GIF", ".BMP", ".SWF", ".TXT" };
    public static string[] CompressFileTypes = { ".CSS", ".HTML", ".HTM" };
    public static bool UseMustRevalidateHeader = false;
  }
}

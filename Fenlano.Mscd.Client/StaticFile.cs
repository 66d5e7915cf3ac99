/*
 * Builds versioned URLs for static resources on a separate content site. Its settings are the site
 * address, the resources folder on disk and the secure-channel flag, read from app settings once
 * when the class is first used. The script, style and href helpers all call GetSrc, which adds a
 * "_v" token to the name and passes the path to HrefDry to prefix the site address. Without an
 * explicit version, the token is a hex hash of write times under the resources folder. That URL is
 * cached with a dependency on the file or folder, so editing it yields a new URL.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Caching;
using NLog;

namespace Fenlano.Mscd.Client
{
    public class StaticFile
    {
        private static Logger logger;
        private static readonly object locker;
        private static readonly String _mscdSiteAddress;
        /// <summary>
        /// This field is not readonly because a "~/" value is replaced by its mapped disk path on
        /// first use in GetResourcesDirectory.
        /// </summary>
        private static String _mscdResourcesDirectory;
        /// <summary>
        /// True when the site address is absolute; false when it starts with "~" and must take the
        /// current request's origin.
        /// </summary>
        private static readonly Boolean _specifiedSiteAddress;
        private static Boolean _specifiedResourcesDirectory;
        private static readonly Boolean _mscdSiteSecuredChannel;

        public enum ContentTypes
        {
            Stylesheet,
            JavaScript,
            Other
        }

        /// <summary>
        /// A missing resources directory or site address throws here, so the type can't be used
        /// until both app settings exist.
        /// </summary>
        static StaticFile()
        {
            logger = LogManager.GetCurrentClassLogger();
            locker = new object();
            _specifiedResourcesDirectory = false;
            _mscdSiteSecuredChannel = false;

            _mscdResourcesDirectory = ConfigurationManager.AppSettings["MSCD.ResourcesDirectory"];
            if (String.IsNullOrEmpty(_mscdResourcesDirectory))
            {
                throw new Exception("'MSCD.ResourcesDirectory' key not found in web.config file. Provide full qualified path to the resources on disc (eg. c:\\StaticFiles).");
            }
            logger.Trace("'MSCD.ResourcesDirectory' configured as: {0}", _mscdResourcesDirectory);

            _mscdSiteAddress = ConfigurationManager.AppSettings["MSCD.StaticSiteAddress"];
            if (String.IsNullOrEmpty(_mscdSiteAddress))
            {
                throw new Exception("'MSCD.StaticSiteAddress' key not found in web.config file. Provide full qualified address to the resources site (eg. http://static.mysite.com).");
            }
            // The trailing slash lets HrefDry append a path with its own leading slash stripped,
            // without doubling or losing a separator.
            if (!_mscdSiteAddress.EndsWith("/"))
            {
                _mscdSiteAddress += "/";
            }
            logger.Trace("'MSCD.StaticSiteAddress' configured as: {0}", _mscdSiteAddress);
            _specifiedSiteAddress = !_mscdSiteAddress.StartsWith("~");

            Boolean isSecured;
            String isSecuredConfigValue = ConfigurationManager.AppSettings["MSCD.StaticSiteSecuredChannel"];

            // An absent or unparsable value leaves the flag false, as set above.
            if (!String.IsNullOrEmpty(isSecuredConfigValue) && Boolean.TryParse(isSecuredConfigValue, out isSecured))
            {
                _mscdSiteSecuredChannel = isSecured;
                logger.Trace("'MSCD.StaticSiteSecuredChannel' configured as: {0}", isSecured.ToString().ToUpperInvariant());
            }
            else
            {
                logger.Trace("'MSCD.StaticSiteSecuredChannel' configured as default: false");
            }
        }

        public static String StylesPackage(String name, String version)
        {
            return GetSrc(name, ContentTypes.Stylesheet, version);
        }

        public static String StylesPackage(String name)
        {
            return GetSrc(name, ContentTypes.Stylesheet);
        }

        public static String ScriptPackage(String name, String version)
        {
            return GetSrc(name, ContentTypes.JavaScript, version);
        }

        public static String ScriptPackage(String name)
        {
            return GetSrc(name, ContentTypes.JavaScript);
        }

        public static String Href(String src, String version)
        {
            return GetSrc(src, ContentTypes.Other, version);
        }

        /// <summary>
        /// Get source url for the static object.
        /// </summary>
        /// <param name="src">Relative or absolute path to the file.</param>
        /// <returns>Url to the file on configured static content site.</returns>
        public static String Href(String src)
        {
            return GetSrc(src, ContentTypes.Other);
        }

        /// <summary>
        /// Returns path to directory on Static Content site withouth version specified
        /// Should be used only for search purpose
        /// </summary>
        /// <param name="dir">Directory of Static Content site to check</param>
        /// <returns>Path to directory on Static Content site</returns>
        public static String GetPath(String dir)
        {
            return HrefDry(dir);
        }

        /// <summary>
        /// One leading slash is dropped and the whole URL is lowercased, so "/Img/A.png" and
        /// "img/a.png" give the same address.
        /// </summary>
        public static String HrefDry(String src) 
        {
            if (_specifiedSiteAddress)
            {
                return (_mscdSiteAddress + (src.StartsWith("/") ? src.Remove(0, 1) : src)).ToLowerInvariant();
            }

            // "~" in the configured address is replaced by the request origin, so a site address
            // of "~/static/" resolves against the host serving the page.
            String requestUrl = GetRequestUrl();
            return (_mscdSiteAddress.Replace("~", requestUrl) + (src.StartsWith("/") ? src.Remove(0, 1) : src)).ToLowerInvariant();
        }

        /// <summary>
        /// Returns scheme and host, adding the port only when it is not 80 or 443.
        /// </summary>
        private static String GetRequestUrl()
        {
            Uri requestUri = HttpContext.Current.Request.Url;

            if (requestUri.Port == 80 || requestUri.Port == 443)
            {
                // A request on port 443 is turned into plain http unless the secured-channel
                // setting is true.
                if (requestUri.Port == 443 && !_mscdSiteSecuredChannel)
                {
                    return String.Format("http://{0}", requestUri.Host);
                }

                return String.Format("{0}://{1}", requestUri.Scheme, requestUri.Host);
            }

            return String.Format("{0}://{1}:{2}", requestUri.Scheme, requestUri.Host, requestUri.Port);
        }

        /// <summary>
        /// Every path either returns a cached URL or computes one. A versioned name is passed to
        /// HrefDry in all three cases.
        /// </summary>
        private static String GetSrc(String src, ContentTypes type, String version = null)
        {
            HttpContext context = HttpContext.Current;
            // Host and port are part of the key because HrefDry may embed the request origin,
            // which differs between hosts.
            String contextKey = context.Request.Url.Host+context.Request.Url.Port+src+type.ToString()+(version??"");
            String contextValue = context.Cache[contextKey] as String;
            String resource = "";
            String result;

            if (contextValue == null)
            {
                String extension;

                switch (type)
                {
                    case ContentTypes.Other:

                        String fileVersion = version;
                        // Example: "css/site.css" with hash "1a2b" gives extension "_v1a2b.css".
                        // ChangeExtension yields "css/site._v1a2b.css", and the Replace below
                        // turns it into "css/site_v1a2b.css". If the file is missing the hash is
                        // empty, giving "css/site_v.css".
                        if (version == null)
                        {
                            fileVersion = CalculatePhysicalFileHash(src, out resource);
                        }

                        String fileExtension = Path.GetExtension(src);
                        String versionedExtension = "_v" + fileVersion + fileExtension;
                        String fileName = Path.ChangeExtension(src, versionedExtension).Replace("._v", "_v");
                        src = HrefDry(fileName);

                        break;
                    case ContentTypes.JavaScript:
                        
                        // A package is the folder "scripts/name", and its version covers every .js
                        // file in it.
                        if (version == null)
                        {
                            extension = "*.js";
                            fileVersion = CalculatePhysicalDirectoryHash("scripts/" + src, extension, out resource);
                        }
                        else
                        {
                            fileVersion = version;
                        }

                        // For example, name "app" with version "ff" becomes "scripts/app_vff.js"
                        // on the content site.
                        src = HrefDry("scripts/" + src + "_v" + fileVersion + ".js");

                        break;
                    case ContentTypes.Stylesheet:
                        
                        if (version == null)
                        {
                            extension = "*.css";
                            fileVersion = CalculatePhysicalDirectoryHash("styles/" + src, extension, out resource);
                        }
                        else
                        {
                            fileVersion = version;
                        }

                        src = HrefDry("styles/" + src + "_v" + fileVersion + ".css");

                        break;
                }
                // resource is only set when a version was computed from disk, so URLs built from
                // an explicit version are rebuilt on each call rather than cached.
                if (resource.Length > 0)
                {
                    // The entry is dropped when the file or folder changes, or after 30 days at
                    // most, so a new write time produces a new URL.
                    context.Cache.Insert(contextKey, src, new CacheDependency(resource), DateTime.Now.AddDays(30), Cache.NoSlidingExpiration); 
                }

                result = src;
            }
            else
            {
                result = contextValue;
            }

            return result;
        }

        private static String CalculatePhysicalFileHash(String src, out String resource)
        {
            // One leading slash is stripped, because Path.Combine would return a rooted second
            // path alone and ignore the resources directory.
            src = src.StartsWith("/") ? src.Remove(0, 1) : src;
            resource = Path.Combine(GetResourcesDirectory(), src);
            String fileVersion = String.Empty;

            try
            {
                if (File.Exists(resource))
                {
                    FileInfo fileInfo = new FileInfo(resource);
                    // The version is the hash code of the file's last write time in lowercase hex.
                    // Any failure is logged and leaves the version empty.
                    fileVersion = (fileInfo.LastWriteTimeUtc.GetHashCode()).ToString("X").ToLowerInvariant();
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
            }
            
            return fileVersion;
        }

        /// <summary>
        /// resource is set before the try block, so the caller can build a cache dependency even
        /// when the folder is missing or cannot be read.
        /// </summary>
        private static String CalculatePhysicalDirectoryHash(String directory, String searchPattern, out String resource) 
        {
            resource = Path.Combine(GetResourcesDirectory(), directory);
            String fileVersion = String.Empty;
            
            try
            {
                if (Directory.Exists(resource))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(resource);
                    FileSystemInfo[] filesInfo = directoryInfo.GetFileSystemInfos(searchPattern);
                    int fileHash = 0;
                    
                    foreach (FileSystemInfo fileInfo in filesInfo)
                    {
                        // Each file's write-time hash is divided by the file count before it is
                        // added. An empty folder never enters the loop and gives version "0".
                        fileHash += fileInfo.LastWriteTimeUtc.GetHashCode() / filesInfo.Length;
                    }

                    // For example, a total of 255 becomes "ff".
                    fileVersion = fileHash.ToString("X").ToLowerInvariant();
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
            }

            return fileVersion;
        }

        /// <summary>
        /// A "~/" setting is resolved to a physical path once, through the current request, with a
        /// double-checked lock. The flag is set inside the lock, so later calls return the stored
        /// path without locking.
        /// </summary>
        private static String GetResourcesDirectory()
        {
            if (!_specifiedResourcesDirectory)
            {
                lock (locker)
                {
                    // This second check stops a thread that waited on the lock from mapping a path
                    // that has already been mapped.
                    if (!_specifiedResourcesDirectory)
                    {
                        if (_mscdResourcesDirectory.StartsWith("~/"))
                        {
                            HttpContext context = HttpContext.Current;
                            _mscdResourcesDirectory = context.Server.MapPath(_mscdResourcesDirectory);
                        }

                        _specifiedResourcesDirectory = true;
                    }
                }
            }

            return _mscdResourcesDirectory;
        }
    }
}

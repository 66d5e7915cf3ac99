/*
 * Serves static files and folder bundles as an asynchronous ASP.NET handler that does all its work
 * inside BeginProcessRequest and returns an already completed result. A version marker in the file
 * name is stripped before lookup. When HandlerHelper finds a package for the request, the path
 * without its extension names a folder whose content is fetched under a cache key and written as
 * CSS or JavaScript. Otherwise a single file is served, either from cached and possibly compressed
 * content when its extension is known, or transmitted unchanged. Both branches compare a
 * last-modified stamp with If-Modified-Since before writing anything.
 */
using System;
using System.IO;
using System.Web;

using NLog;

using Yahoo.Yui.Compressor;

namespace Fenlano.Mscd {
    public class StaticFileHandler : IHttpAsyncHandler {
        private const string Mime_CSS = "text/css";
        private const string Mime_JS = "application/x-javascript";
        private const string StaticFileHandlerTypeName = "Fenlano.Mscd.StaticFileHandler";
        private static Logger logger;

        /// <summary>
        /// Runs once before the handler is first used, so logging and HandlerConfig.Configure are
        /// set up before any request reaches BeginProcessRequest.
        /// </summary>
        static StaticFileHandler() {
            logger = LogManager.GetCurrentClassLogger();
            HandlerConfig.Configure();
        }

        public virtual IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object state) {
            bool isVersioned = false;
            var response = context.Response;
            var request = context.Request;
            // Output is not buffered, so written content goes to the client as it is produced.
            response.Buffer = false;
            response.BufferOutput = false;
            try {
                HandlerHelper.EnsureProperRequest(request);
                var package = HandlerHelper.TryGetPackage(context);
                DateTime? ifModSince = HandlerHelper.GetModifiedSinceHeaderValue(context);
                var path = request.PhysicalPath;
                // The version marker runs from the last "_v" of the file name up to a later last dot,
                // so "site_v12.css" becomes "site.css"; a file or package folder that exists under the
                // name asked for is served as it is. Only a versioned request gets the expiry
                // headers.
                var versionIndex = path.LastIndexOf("_v", StringComparison.OrdinalIgnoreCase);
                // The marker is searched case-insensitively, so "_V" also matches, and it counts
                // only when it lies after the last directory separator.
                if (versionIndex > path.LastIndexOf(Path.DirectorySeparatorChar) && !File.Exists(path) && !Directory.Exists(Path.ChangeExtension(path, null))) {
                    var extensionIndex = path.LastIndexOf('.');
                    // With no dot after the marker, as in "notes_v1", the path is left unchanged.
                    if (extensionIndex > versionIndex) {
                        path = path.Remove(versionIndex, extensionIndex - versionIndex);
                        isVersioned = true;
                    }
                }
                // The key is built after the marker is stripped, so every version of one file
                // shares the same cache entry.
                var cacheKey = StaticFileHandlerTypeName + path;
                if (package != null) {
                    package.GroupName = Path.GetFileNameWithoutExtension(path).TrimEnd('.');
                    // The extension is dropped whole, so "scripts/main.js" names the folder
                    // "scripts/main" that the Directory.Exists check below is run against.
                    path = Path.ChangeExtension(path, null);
                    if (Directory.Exists(path)) {
                        var packageContent = HandlerHelper.GetPackageContent(context, package, cacheKey, path);
                        // Content is written only when this call returns false.
                        if (!HandlerHelper.ResponseModifiedSince(context.Response, ifModSince, packageContent.LastModifiedUtc, isVersioned)) {
                            var di = new DirectoryInfo(path);
                            // The latest write time of the folder and its files, as the bundle takes
                            // it. Sub-second ticks are dropped so the stamp matches the whole-second
                            // precision of If-Modified-Since; "12:00:05.7" becomes "12:00:05".
                            packageContent.LastModifiedUtc = HandlerHelper.GetPackageLastModifiedUtc(di);
                            // Only Style packages get the CSS type; Script and None packages are
                            // both sent as JavaScript.
                            HandlerHelper.WriteContent(context, packageContent, HandlerHelper.GetCompressionMode(request),
                                package.Type == PackageType.Style ? Mime_CSS : Mime_JS, isVersioned);
                        }
                    }
                    else {
                        // A package request whose folder is missing is answered with 404 and the
                        // requested virtual path.
                        throw new HttpException(404, request.FilePath + " Not Found");
                    }
                    // The flush runs whether or not content was written above.
                    response.OutputStream.Flush();
                }
                else {
                    if (File.Exists(path)) {
                        var fi = new FileInfo(path);
                        // Drops sub-second ticks, as is done for package stamps, and keeps the
                        // original DateTimeKind.
                        var lastModifiedUtc = new DateTime(
                            fi.LastWriteTimeUtc.Ticks - (fi.LastWriteTimeUtc.Ticks % TimeSpan.TicksPerSecond), fi.LastWriteTimeUtc.Kind);
                        if (!HandlerHelper.ResponseModifiedSince(context.Response, ifModSince, lastModifiedUtc, isVersioned)) {
                            // Upper-casing gives IsKnownFile one spelling, so ".Css" and ".css"
                            // are treated alike.
                            var extension = fi.Extension.ToUpperInvariant();
                            if (HandlerHelper.IsKnownFile(extension)) {
                                var compressionType = HandlerHelper.GetCompressionFromExtension(context.Request, extension);
                                var resourceContent = HandlerHelper.GetResourceContent(context, cacheKey, path, compressionType, lastModifiedUtc);
                                HandlerHelper.WriteContent(context, resourceContent, compressionType, MimeMapping.GetMimeMapping(path), isVersioned);
                            }
                            else {
                                // A file of 2 GiB or more makes Convert.ToInt32 throw
                                // OverflowException, which the catch below hands to the result.
                                HandlerHelper.ProduceResponseHeader(context.Response, Convert.ToInt32(fi.Length), ResponseCompressionType.None,
                                    lastModifiedUtc, MimeMapping.GetMimeMapping(path), isVersioned);
                                response.TransmitFile(path);
                            }
                        }
                    }
                    else {
                        throw new HttpException(404, request.FilePath + " Not Found");
                    }
                }
                // The true flag marks the result as completed synchronously.
                return new HttpAsyncResult(cb, state, true, null, null);
            }
            catch (Exception ex) {
                logger.Error("{0}\r\n{1}", ex.Message, ex.StackTrace);
                // An HttpException is rethrown so its status code, such as 404, reaches ASP.NET;
                // any other exception travels inside the returned result.
                if (ex is HttpException) {
                    throw;
                }
                return new HttpAsyncResult(cb, state, true, null, ex);
            }
        }

        /// <summary>
        /// The cast requires the result returned by BeginProcessRequest; any other IAsyncResult
        /// throws InvalidCastException.
        /// </summary>
        public virtual void EndProcessRequest(IAsyncResult result) { ((HttpAsyncResult)result).End(); }
        /// <summary>
        /// The handler has no instance fields, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable { get { return true; } }
        /// <summary>
        /// Only the Begin/End pair is supported.
        /// </summary>
        public void ProcessRequest(HttpContext context) { throw new NotSupportedException(); }
    }
}

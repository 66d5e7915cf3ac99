/*
 * Keeps one response body in three forms, the raw bytes plus a Deflate copy and a GZip copy, all
 * built in the constructor, so that serving a request only has to pick an array. GetContentByType
 * maps the requested compression to the matching array.
 */
namespace Fenlano.Mscd {
  using System;
  using System.IO;
  using System.IO.Compression;

  public class CacheContent {

    public CacheContent(byte[] content, DateTime lastModifiedUtc) {
      Content = content;
      LastModifiedUtc = lastModifiedUtc;
      CompressDeflateContent();
      CompressGZipContent();
    }

    public byte[] Content { get; private set; }

    public byte[] GZip { get; private set; }

    public byte[] Deflate { get; private set; }
        
    public DateTime LastModifiedUtc { get; set; }
   
    private void CompressDeflateContent() {
      using (var ms = new MemoryStream()) {
        using (DeflateStream deflateStream = new DeflateStream(ms, CompressionMode.Compress)) {
          deflateStream.Write(Content, 0, Content.Length);
          // Closing the compression stream writes its final block into ms, so ToArray must come
          // after Close or the data is cut short; ToArray still works on the closed MemoryStream.
          deflateStream.Close();
          Deflate = ms.ToArray();
        }
      }

    }

    private void CompressGZipContent() {
      using (var ms = new MemoryStream()) {
        using (GZipStream gzipStream = new GZipStream(ms, CompressionMode.Compress)) {
          gzipStream.Write(Content, 0, Content.Length);
          gzipStream.Close();
          GZip = ms.ToArray();
        }
      }
    }

    public byte[] GetContentByType(ResponseCompressionType compressionType) {
      switch (compressionType) {
        case ResponseCompressionType.None: return Content;
        case ResponseCompressionType.GZip: return GZip;
        case ResponseCompressionType.Deflate: return Deflate;
      }
      // Any other enum value falls back to the uncompressed bytes.
      return Content;
    }

  }
}

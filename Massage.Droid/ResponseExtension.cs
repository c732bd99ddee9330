/*
 * Extension methods that send an HTTP 200 response body from a string, a byte array or a file,
 * setting ContentLength64 before writing so the length header matches the bytes written.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public static class ResponseExtension
{
  /// <summary>
  /// Gives the response string output
  /// </summary>
  public static void WriteString(this HttpListenerResponse response, string input, string type = "text/plain")
  {
    response.StatusCode = (int)HttpStatusCode.OK;
    response.StatusDescription = HttpStatusCode.OK.ToString();
    // On null or empty input only the status is set; no length, content type or body is written.
    if (!string.IsNullOrEmpty(input)) {
      byte[] buffer = Encoding.UTF8.GetBytes(input);
      response.ContentLength64 = buffer.Length;
      response.ContentType = type;
      response.OutputStream.Write(buffer, 0, buffer.Length);
    }
  }

  /// <summary>
  /// Gives the response bytes output
  /// </summary>
  public static void WriteBytes(this HttpListenerResponse response, byte[] bytes)
  {
    response.StatusCode = (int)HttpStatusCode.OK;
    response.StatusDescription = HttpStatusCode.OK.ToString();
    // No ContentType is set here, unlike the string and file methods.
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes, 0, bytes.Length);
  }

  /// <summary>
  /// Gives the response file output
  /// </summary>
  public static void WriteFile(this HttpListenerResponse response, string path, string type = "application/octet-stream", bool download = false)
  {
    using (FileStream fs = File.OpenRead(path)) {
      response.StatusCode = (int)HttpStatusCode.OK;
      response.StatusDescription = HttpStatusCode.OK.ToString();
      response.ContentLength64 = fs.Length;
      response.ContentType = type;
      if (download) {
        response.AddHeader("Content-disposition", string.Format("attachment; filename={0}", Path.GetFileName(path)));
      }

      // The file is copied in 64 KB chunks, yielding the thread with Sleep(0) before each write,
      // so the whole file is never held in memory at once.
      byte[] tempFileBuffer = new byte[65536];
      int read;
      while ((read = fs.Read(tempFileBuffer, 0, tempFileBuffer.Length)) > 0) {
        Thread.Sleep(0);
        response.OutputStream.Write(tempFileBuffer, 0, read);
      }
    }
  }
}

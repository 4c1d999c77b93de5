/*
 * Sends a form-encoded POST with WebClient and returns the response body decoded as UTF-8. The
 * data pairs are percent-escaped and joined with "&", and the body can be gzip-compressed. The
 * caller's headers go in first, then the fixed vmname and content-type headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

namespace BrilaLix.hyperDroid.Common.HTTP
{
    public static class Client
    {
        // A form-encoded POST; the VM's name goes in the vmname header. Throws when nothing answers.
        public static string Post(string url, Dictionary<string, string> data, Dictionary<string, string> headers,
            bool gzip, string vmName)
        {
            // Example: {"reason": "stop vm instance"} becomes "reason=stop%20vm%20instance".
            // Escaping keeps "&" and "=" inside a value from splitting the pair.
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&",
                data.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))));
            using (var client = new WebClient())
            {
                if (headers != null)
                    foreach (KeyValuePair<string, string> header in headers)
                        client.Headers.Add(header.Key, header.Value);
                client.Headers.Add("vmname", vmName);
                client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
                if (gzip)
                {
                    client.Headers.Add(HttpRequestHeader.ContentEncoding, "gzip");
                    var compressed = new MemoryStream();
                    // The GZipStream must be disposed before ToArray, so that its final block and
                    // trailer reach the MemoryStream; ToArray still works after the stream is
                    // closed.
                    using (var zip = new GZipStream(compressed, CompressionMode.Compress))
                        zip.Write(body, 0, body.Length);
                    body = compressed.ToArray();
                }
                // UploadData throws a WebException when nothing is listening or the server answers
                // with an error status; callers catch it.
                return Encoding.UTF8.GetString(client.UploadData(url, "POST", body));
            }
        }
    }
}

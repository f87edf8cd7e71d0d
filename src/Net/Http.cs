/*
 * Sends HTTP requests with HttpWebRequest and turns each answer into a small result object. Create
 * builds the request with its method and an optional Basic Authorization header. Write then sets
 * the content headers and pushes the body bytes; it must run before Send or getImage, because
 * those ask for the response. Both readers go through Answer, which hands back error statuses as
 * ordinary responses. Send and getImage differ only in reading text or an image.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace Net.HTTP
{
    public class HttpResponse
    {
        /// <summary>
        /// Left at its default of 0 when the request got no answer at all.
        /// </summary>
        public HttpStatusCode status;
        /// <summary>
        /// The body text, or the exception message when no answer came; Send starts it as "".
        /// </summary>
        public string data;
    }

    public class HttpImageResponse
    {
        public HttpStatusCode status;
        /// <summary>
        /// Set only when status is OK; it stays null for any other status and for any exception.
        /// </summary>
        public Bitmap image;
    }

    /// <summary>
    /// HTTP calls of the BPM client. A JSON body is sent as UTF-8; authType "Basic" (the default)
    /// sends user and password as HTTP Basic credentials. Any answered status, success or not, is
    /// returned in status with the body; a request that gets no answer returns status 0 and the
    /// error text, and nothing is thrown.
    /// </summary>
    public static class Http
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";

        /// <summary>
        /// A null or empty body sends no content headers and opens no request stream; an authType
        /// other than "Basic" sends no Authorization header.
        /// </summary>
        public static HttpResponse getResponse(string url, string method, string body, string user, string password, string authType = "Basic")
        {
            var request = Create(url, method, user, password, authType);
            if (!string.IsNullOrEmpty(body))
            {
                Write(request, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(body));
            }
            return Send(request);
        }

        /// <summary>
        /// Any exception, from connecting or from decoding the bytes, is swallowed, leaving status
        /// 0 and image null.
        /// </summary>
        public static HttpImageResponse getImage(string url, string method, string body, string user, string password)
        {
            var result = new HttpImageResponse();
            var request = Create(url, method, user, password, "Basic");
            try
            {
                using (var response = Answer(request))
                using (var stream = response.GetResponseStream())
                {
                    result.status = response.StatusCode;
                    // The answer is copied to a MemoryStream because GDI+ needs a Bitmap's stream
                    // kept open for the bitmap's lifetime, and the response stream is disposed
                    // when the using block ends.
                    var copy = new MemoryStream();
                    stream.CopyTo(copy);
                    if (result.status == HttpStatusCode.OK) result.image = new Bitmap(copy);
                }
            }
            catch (Exception) { }
            return result;
        }

        /// <summary>Posts the file at filepath as multipart form data, named filename.</summary>
        public static HttpResponse uploadFile(string url, string filename, string filepath, string user, string password)
        {
            var request = Create(url, POST, user, password, "Basic");
            // "----" plus the 32 hex digits of a new Guid, so the marker is unlikely to occur
            // inside the file bytes.
            string boundary = "----" + Guid.NewGuid().ToString("N");
            var body = new MemoryStream();
            // The head opens the single part named "file". The tail's leading CRLF ends the file
            // bytes, and the "--" after the boundary closes the body.
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + filename
                + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            // The whole file is read into memory; a read failure throws to the caller before any
            // request is sent.
            byte[] file = File.ReadAllBytes(filepath);
            body.Write(head, 0, head.Length);
            body.Write(file, 0, file.Length);
            body.Write(tail, 0, tail.Length);
            Write(request, "multipart/form-data; boundary=" + boundary, body.ToArray());
            return Send(request);
        }

        static HttpWebRequest Create(string url, string method, string user, string password, string authType)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // The body goes out with the headers, with no wait for a 100 Continue reply; the
            // setting is on the shared ServicePoint for that host.
            request.ServicePoint.Expect100Continue = false;
            if (authType == "Basic")
            {
                // Base64 of UTF-8 "user:password"; for example, user "a" and password "b" give
                // "Basic YTpi".
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            }
            return request;
        }

        static void Write(HttpWebRequest request, string contentType, byte[] bytes)
        {
            request.ContentType = contentType;
            // The declared length must match the bytes written, and it has to be set before
            // GetRequestStream.
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        static HttpResponse Send(HttpWebRequest request)
        {
            var result = new HttpResponse { data = "" };
            try
            {
                using (var response = Answer(request))
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result.status = response.StatusCode;
                    result.data = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // Reached only when no HTTP answer came (Answer rethrows those) or reading failed;
                // status stays 0. Exceptions other than WebException propagate.
                result.data = ex.Message;
            }
            return result;
        }

        /// <summary>The answer to the request, also when its status is not a success.</summary>
        static HttpWebResponse Answer(HttpWebRequest request)
        {
            try
            {
                // A 404 or 500 makes GetResponse throw, and the filter below turns it back into
                // its response so that its body can be read.
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // Connection failures and timeouts carry no HttpWebResponse, so they fail the
                // filter and rethrow.
                return (HttpWebResponse)ex.Response;
            }
        }
    }
}

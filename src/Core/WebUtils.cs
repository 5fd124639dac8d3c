using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace SolmeRen.Core
{
    /// <summary>
    /// Calls to the product's server. Actions go to apiBaseUrl, uploads and downloads to
    /// ocrApiBaseUrl; both come from the settings (App.config).
    /// </summary>
    internal sealed class WebUtils
    {
        public static string apiBaseUrl = ConfigurationManager.AppSettings["apiBaseUrl"] ?? "http://127.0.0.1:8090/api/";
        public static string ocrApiBaseUrl = ConfigurationManager.AppSettings["ocrApiBaseUrl"] ?? "http://127.0.0.1:8090/";

        /// <summary>
        /// Posts the values as a form and reads the JSON answer.
        /// </summary>
        public T DoPost<T>(string action, Dictionary<string, string> ps)
        {
            var form = string.Join("&", ps.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value ?? "")));
            return JsonConvert.DeserializeObject<T>(Post(action, form, "application/x-www-form-urlencoded", Encoding.UTF8));
        }

        /// <summary>
        /// Posts the object as JSON and reads the JSON answer.
        /// </summary>
        public T DoPost<T>(string action, object body)
        {
            return JsonConvert.DeserializeObject<T>(DoPost(action, body, "utf-8"));
        }

        public string DoPost(string action, object body, string encoding)
        {
            return Post(action, JsonConvert.SerializeObject(body), "application/json", Encoding.GetEncoding(encoding));
        }

        private static string Post(string action, string body, string contentType, Encoding encoding)
        {
            using (var client = new WebClient())
            {
                client.Encoding = encoding;
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                return client.UploadString(apiBaseUrl + action, body);
            }
        }

        /// <summary>
        /// Posts the fields and, unless filePath is empty, the file as multipart/form-data, and
        /// returns the answer's text.
        /// </summary>
        public static string HttpPostData(string url, string filePath, NameValueCollection data, int timeOut, string fileKeyName)
        {
            var boundary = "----" + Guid.NewGuid().ToString("N");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.Timeout = timeOut;
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            using (var body = new MemoryStream())
            {
                var head = new StringBuilder();
                foreach (string key in data.Keys)
                {
                    head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, key, data[key]);
                }
                if (!string.IsNullOrEmpty(filePath))
                {
                    head.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, fileKeyName, Path.GetFileName(filePath));
                }
                Write(body, head.ToString());
                if (!string.IsNullOrEmpty(filePath))
                {
                    var bytes = File.ReadAllBytes(filePath);
                    body.Write(bytes, 0, bytes.Length);
                    Write(body, "\r\n");
                }
                Write(body, "--" + boundary + "--\r\n");
                request.ContentLength = body.Length;
                using (var stream = request.GetRequestStream())
                {
                    body.WriteTo(stream);
                }
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

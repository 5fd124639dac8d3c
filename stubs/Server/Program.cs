// Stand-in for the product's own server (licence, trial, settings, OCR and server-conversion
// tasks, downloads, log upload) and for the OCR web service's processDocument, run on this
// machine. Usage: dotnet Server.dll [port]   (default 8090)
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

new Server(args.Length > 0 ? int.Parse(args[0]) : 8090).Run();

// One task, with the fields that OCRBus and SBus read.
class Job
{
    public string Id { get; set; }
    public int UsedCount { get; set; }
    public int PageCount { get; set; }
    public string UserType { get; set; }
    public int Status { get; set; }
    public string Result { get; set; }
    public string OutFilePath { get; set; }
    public DateTime created { get; set; }
    public string FreeAuth { get; set; }
}

record Reply(int Code, byte[] Body, string Type = "application/json");

class Server
{
    const int Processing = 200, Error = 400, OcrDone = 700, Ready = 800, SDone = 800;
    readonly string baseUrl;
    readonly Work work;
    readonly ConcurrentDictionary<string, Job> jobs = new();
    readonly ConcurrentDictionary<string, string> firstUse = new(), auths = new();
    int counter;

    public Server(int port)
    {
        baseUrl = $"http://127.0.0.1:{port}/";
        work = new Work(Path.Combine(Path.GetTempPath(), "solmeren-server-" + port));
    }

    public void Run()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine("Listening on " + baseUrl);
        while (true)
        {
            var ctx = listener.GetContext();
            Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        Reply r;
        try { r = Route(ctx.Request); }
        catch (Exception e) { r = Text(500, e.Message); }
        ctx.Response.StatusCode = r.Code;
        ctx.Response.ContentType = r.Type;
        ctx.Response.ContentLength64 = r.Body.Length;
        ctx.Response.OutputStream.Write(r.Body);
        ctx.Response.Close();
    }

    Reply Route(HttpListenerRequest rq)
    {
        string path = rq.Url.AbsolutePath.ToLowerInvariant();
        NameValueCollection q = rq.QueryString;
        var ms = new MemoryStream();
        rq.InputStream.CopyTo(ms);
        byte[] body = ms.ToArray();
        switch (path)
        {
            case "/api/checklicense":
            case "/api/checkocrlicense":
                return Json(new { code = 0, msg = "Invalid Email Address or Serial Number" });
            case "/api/freetrail":
                string mac = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(body))["account.mac"] ?? "";
                string day = firstUse.GetOrAdd(mac, _ => DateTime.Now.ToString("yyyy-MM-dd"));
                Console.WriteLine($"freeTrail {mac} {day}");
                return Json(new { code = 1, data = new { FirstUse = ZeroDes.Encrypt(day) } });
            case "/api/appversion":
                string settings = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"));
                return Text(200, "{\"code\":1,\"data\":" + settings + "}", "application/json");
            case "/api/ocr_bus":
            case "/api/s_bus":
                var ids = JsonDocument.Parse(body).RootElement.GetProperty("ids").EnumerateArray().Select(e => e.GetString());
                return Json(new { code = 1, data = ids.Where(jobs.ContainsKey).Select(i => jobs[i]).ToList() });
            case "/api/ocrjobonfailed":
                var f = JsonDocument.Parse(body).RootElement;
                string jobId = f.GetProperty("jobId").GetString(), msg = f.GetProperty("errorMsg").GetString();
                Console.WriteLine($"OcrJobOnFailed {jobId} {msg}");
                if (jobs.TryGetValue(jobId, out var failed)) { failed.Result = msg; failed.Status = Error; }
                return Json(new { code = 1 });
            case "/ocr/createocrtask":
                return CreateOcrTask(Multipart(rq, body, out byte[] pdf), pdf);
            case "/s/createtask":
                return CreateSTask(Multipart(rq, body, out byte[] spdf), spdf);
            case "/ocr/logfile":
                var lf = Multipart(rq, body, out byte[] zip);
                work.SaveLog(zip ?? []);
                Console.WriteLine($"LogFile {lf.GetValueOrDefault("Mac")} {zip?.Length ?? 0}");
                return Json(new { code = 1 });
            case "/restservices/processdocument":
                string auth = rq.Headers["Authorization"];
                if (auth == null || !auths.TryGetValue(auth, out string authJob))
                    return Text(401, "Unauthorized");
                var opts = q.AllKeys.Where(k => k != null).ToDictionary(k => k, k => q[k]);
                Console.WriteLine($"processDocument {authJob} {rq.Url.Query}");
                string name;
                try { name = work.Ocr(body, opts, authJob + "-ws" + Interlocked.Increment(ref counter)); }
                catch (Exception e) { return Text(400, e.Message); }
                return Json(new { OutputFileUrl = baseUrl + "files/" + name });
            case "/ocr/downloadconvertedfile":
                using (var http = new HttpClient())
                    return new Reply(200, http.GetByteArrayAsync(q["u"]).Result, "application/octet-stream");
            case "/s/downloadfile":
                return Download(q["u"]);
        }
        if (path.StartsWith("/files/"))
            return Download(rq.Url.AbsolutePath.Substring(7));
        return Text(404, "Not found");
    }

    Reply CreateOcrTask(Dictionary<string, string> f, byte[] pdf)
    {
        int.TryParse(f.GetValueOrDefault("PageCount"), out int pages);
        var job = NewJob(pdf ?? Encoding.UTF8.GetBytes(f.GetValueOrDefault("Mac") + f.GetValueOrDefault("Options")));
        job.PageCount = job.UsedCount = pages;
        var opts = (f.GetValueOrDefault("Options") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv.Length > 1 ? kv[1] : "");
        if (pdf == null)
        {
            // A trial user: the client runs the OCR web service itself with this token.
            job.UserType = "free";
            job.FreeAuth = Guid.NewGuid().ToString("N");
            auths[job.FreeAuth] = job.Id;
            job.Status = OcrDone;
        }
        else
        {
            job.UserType = "user";
            Background(job, () => { job.OutFilePath = baseUrl + "files/" + work.Ocr(pdf, opts, job.Id); job.Status = Ready; });
        }
        Console.WriteLine($"CreateOcrTask {job.Id} {f.GetValueOrDefault("Mac")} {(pdf == null ? "without" : "with")} file");
        return Json(job.Id);
    }

    Reply CreateSTask(Dictionary<string, string> f, byte[] pdf)
    {
        var job = NewJob(pdf ?? []);
        string action = f.GetValueOrDefault("Mode");
        Background(job, () =>
        {
            string fmt = action == "1-02" ? "xlsx" : action == "1-01" ? "docx" : throw new Exception("Unsupported action " + action);
            var lines = Work.PdfLines(pdf ?? throw new Exception("No file uploaded"));
            if (lines.Count == 0) throw new Exception("The PDF has no text layer");
            job.OutFilePath = work.Write(lines, fmt, job.Id);
            job.Status = SDone;
        });
        return Json(job.Id);
    }

    // Ids are the upload's hash and a counter.
    Job NewJob(byte[] seed)
    {
        string id = Convert.ToHexString(SHA1.HashData(seed))[..8].ToLowerInvariant() + "-" + Interlocked.Increment(ref counter);
        return jobs[id] = new Job { Id = id, Status = Processing, created = DateTime.UtcNow };
    }

    static void Background(Job job, Action run) => Task.Run(() =>
    {
        try { run(); }
        catch (Exception e) { job.Result = e.Message; job.Status = Error; Console.WriteLine($"Task {job.Id} failed: {e.Message}"); }
    });

    Reply Download(string name)
    {
        string p = work.FilePath(Path.GetFileName(name ?? ""));
        return File.Exists(p) ? new Reply(200, File.ReadAllBytes(p), "application/octet-stream") : Text(404, "Not found");
    }

    // The fields of a multipart/form-data body; the file part, if any, goes to file.
    static Dictionary<string, string> Multipart(HttpListenerRequest rq, byte[] body, out byte[] file)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        file = null;
        byte[] b = Encoding.ASCII.GetBytes("--" + rq.ContentType.Split("boundary=")[1].Split(';')[0].Trim('"'));
        int pos = body.AsSpan().IndexOf(b);
        while (pos >= 0)
        {
            int start = pos + b.Length + 2;
            int next = start > body.Length ? -1 : body.AsSpan(start).IndexOf(b);
            if (next < 0) break;
            next += start;
            int hdrEnd = start + body.AsSpan(start).IndexOf("\r\n\r\n"u8);
            string hdr = Encoding.UTF8.GetString(body, start, hdrEnd - start);
            byte[] data = body[(hdrEnd + 4)..(next - 2)];
            if (hdr.Contains("filename=")) file = data;
            else fields[Regex.Match(hdr, "\\bname=\"([^\"]*)\"").Groups[1].Value] = Encoding.UTF8.GetString(data);
            pos = next;
        }
        return fields;
    }

    static Reply Json(object o) => new(200, JsonSerializer.SerializeToUtf8Bytes(o));
    static Reply Text(int code, string s, string type = "text/plain") => new(code, Encoding.UTF8.GetBytes(s), type);
}

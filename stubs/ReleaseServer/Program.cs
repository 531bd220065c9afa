// Stand-in for GitHub's latest-release API, which can't be reached here: serves the release in a
// folder on 127.0.0.1. Usage: ReleaseServer.exe FOLDER PORT
// FOLDER/release.json gives tag_name, name and body; every other entry is an asset, a subfolder
// served zipped as <name>.zip. The folder is read anew on each release request.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

string folder = Path.GetFullPath(args[0]), prefix = $"http://127.0.0.1:{args[1]}/";
var assets = new Dictionary<string, byte[]>();
var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine("Listening on " + prefix);
while (true) {
    var context = listener.GetContext();
    var path = context.Request.Url!.AbsolutePath;
    byte[]? bytes;
    if (path.StartsWith("/download/")) assets.TryGetValue(path.Substring(10), out bytes);
    else bytes = Encoding.UTF8.GetBytes(Release().ToJsonString());
    context.Response.StatusCode = bytes == null ? 404 : 200;
    context.Response.ContentLength64 = bytes?.Length ?? 0;
    if (bytes != null) context.Response.OutputStream.Write(bytes, 0, bytes.Length);
    context.Response.Close();
}

JsonObject Release()
{
    var release = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "release.json")))!.AsObject();
    var list = new JsonArray();
    assets.Clear();
    foreach (var entry in Directory.EnumerateFileSystemEntries(folder).Where(e => Path.GetFileName(e) != "release.json")) {
        var name = Path.GetFileName(entry) + (Directory.Exists(entry) ? ".zip" : "");
        var bytes = Directory.Exists(entry) ? Zip(entry) : File.ReadAllBytes(entry);
        assets[name] = bytes;
        using var sha = SHA256.Create();
        list.Add(new JsonObject { ["name"] = name, ["url"] = prefix + "download/" + name, ["browser_download_url"] = prefix + "download/" + name, ["digest"] = "sha256:" + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() });
    }
    release["assets"] = list;
    return release;
}

static byte[] Zip(string dir)
{
    var file = Path.GetTempFileName();
    File.Delete(file);
    ZipFile.CreateFromDirectory(dir, file);
    try { return File.ReadAllBytes(file); } finally { File.Delete(file); }
}

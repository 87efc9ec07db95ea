/*
 * Saves capture reports as a JSON and text pair named after their image, and finds them again by
 * the image's SHA-256 hash. Save builds a unique stem and writes each file through a temporary
 * file. FindForImage and FollowRename both scan the image's directory for "<image>.capture-*.json"
 * files and match on hash and schema version 1.
 */
using System.Text.Json;
using System.Security.Cryptography;

namespace RenriVel.Services;
/// <summary>Identity, collision-safe publication, and indexing of capture diagnostics.</summary>
public static class CaptureStore
{
    public static string Save(CaptureReport report)
    {
        // With no image path, reports go under the local application data folder, and "operation"
        // is the file name prefix, not a directory.
        var baseName = string.IsNullOrEmpty(report.ImagePath) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenriVel", "diagnostics", "operation") : Path.GetFullPath(report.ImagePath);
        Directory.CreateDirectory(Path.GetDirectoryName(baseName)!);
        // The millisecond UTC timestamp makes names sort in time order, and six GUID hex
        // characters keep saves in the same millisecond apart.
        var stem = baseName + ".capture-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + Guid.NewGuid().ToString("N")[..6];
        AtomicCreate(stem + ".json", JsonSerializer.Serialize(report, new JsonSerializerOptions{WriteIndented=true}));
        AtomicCreate(stem + ".txt", report.ToText());
        report.SavedReportPath = stem + ".json";
        return stem + ".txt";
    }
    static void AtomicCreate(string path, string text)
    {
        var temp = path + ".tmp";
        // Move without overwrite throws if the target already exists; finally deletes the temp
        // file if the write or the move failed.
        try{File.WriteAllText(temp,text);File.Move(temp,path,false);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public static CaptureReport? FindForImage(string image, bool readOnly = true)
    {
        var full = Path.GetFullPath(image);
        if (!File.Exists(full)) return null;
        using var s = File.OpenRead(full);
        var h = Convert.ToHexString(SHA256.HashData(s));
        // Descending name order puts the newest timestamp first, so the latest matching report
        // wins; unreadable or malformed files are skipped.
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(full)!, Path.GetFileName(full) + ".capture-*.json").OrderDescending())
            try
            {
                var r = JsonSerializer.Deserialize<CaptureReport>(File.ReadAllText(file));
                if (r?.ImageSha256 == h && (!readOnly || r.Operation == "read") && r.SchemaVersion == 1)
                {
                    r.SavedReportPath = file;
                    return r;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return null;
    }
    public static void FollowRename(string oldImage, string newImage)
    {
        var full = Path.GetFullPath(oldImage);
        using var s = File.OpenRead(newImage);
        var h = Convert.ToHexString(SHA256.HashData(s));
        // Old reports stay in place; each match is saved again under the new image name, with the
        // old file recorded in PreviousReports.
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(full)!, Path.GetFileName(full) + ".capture-*.json").Order())
        {
            CaptureReport? r;
            try { r = JsonSerializer.Deserialize<CaptureReport>(File.ReadAllText(file)); }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { continue; }
            if (r?.SchemaVersion != 1 || r.ImageSha256 != h) continue;
            r.ImagePath = Path.GetFullPath(newImage);
            r.PreviousReports.Add(file);
            r.Log.Add("[image renamed from " + Path.GetFileName(oldImage) + "]");
            Save(r);
        }
    }
}

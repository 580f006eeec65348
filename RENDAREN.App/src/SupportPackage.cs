/*
 * Builds, writes and reads a support package: a zip with exactly three entries, manifest.json,
 * evidence.json and report.html, whose manifest holds lowercase hex SHA-256 hashes of the other
 * two. Save validates the document, rejects credential fields, renders evidence and report, stamps
 * their hashes into the manifest and writes through a temporary file. Load checks entry names and
 * sizes before reading, verifies both hashes and reruns Validate, so a loaded package meets the
 * same limits as a saved one.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace RENDAREN.App;
internal static class SupportPackage
{
    /// <summary>
    /// MaximumBytes (16 MiB) caps the whole archive and each entry's decompressed content.
    /// </summary>
    internal const int MaximumFields = 4096, MaximumFieldLength = 32768, MaximumBytes = 16777216;
    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true, MaxDepth = 32 };
    /// <summary>
    /// Copies one entry in 8 KB chunks and throws as soon as the running total would pass
    /// MaximumBytes, so the real decompressed size stays bounded even when the declared entry
    /// length is wrong. The entry must exist; Load checks the names before calling this.
    /// </summary>
    private static byte[] Read(string name, ZipArchive zip)
    {
        using var stream = zip.GetEntry(name)!.Open();
        using var destination = new MemoryStream();
        byte[] buffer = new byte[8192];
        int read;
        while ((read = stream.Read(buffer)) > 0){if(destination.Length + read > MaximumBytes)throw new InvalidDataException(Strings.Support_TooLarge);destination.Write(buffer,0,read);}
        return destination.ToArray();
    }
    internal static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    internal static string Preview(SupportDocument document)=>JsonSerializer.Serialize(document,Json);
    /// <summary>
    /// The manifest hash fields are blanked before rendering because the report's own hash is
    /// computed from this HTML. The JSON is HTML-encoded inside a pre block, and the
    /// Content-Security-Policy allows only inline styles.
    /// </summary>
    internal static string Html(SupportDocument document)=>"<!doctype html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\"><title>RENDAREN Support</title><style>body{font:16px system-ui;margin:2em}pre{white-space:pre-wrap;overflow-wrap:anywhere}</style></head><body><h1>RENDAREN Support</h1><pre>"+WebUtility.HtmlEncode(Preview(document with{Manifest=document.Manifest with{EvidenceSha256="",HtmlSha256=""}}))+"</pre></body></html>";
    internal static void Save(string path, SupportDocument document, bool confirmed)
    {
        if(!confirmed)throw new InvalidOperationException(Strings.Support_ConsentRequired);
        Validate(document);
        if(document.Fields.Any(f=>SupportPrivacy.Classify(f.Key,f.Value,false)==SupportFieldKind.Credential))throw new InvalidDataException(Strings.Support_Invalid);
        var evidence=JsonSerializer.SerializeToUtf8Bytes(document.Fields,Json);var html=Encoding.UTF8.GetBytes(Html(document));
        // Hashes are taken from the final bytes: evidence covers only the fields dictionary, and
        // html covers the report rendered with blank hashes.
        var manifest=JsonSerializer.SerializeToUtf8Bytes(document.Manifest with{EvidenceSha256=Hash(evidence),HtmlSha256=Hash(html)},Json);
        if(evidence.Length+html.Length+manifest.Length>MaximumBytes)throw new InvalidDataException(Strings.Support_TooLarge);
        // Writes to a uniquely named sibling file opened with CreateNew, then moves it over the
        // destination; the finally block deletes the partial file when writing or the move fails.
        string destination=Path.GetFullPath(path),partial=destination+"."+Guid.NewGuid().ToString("N")+".partial";
        try{using(var stream=new FileStream(partial,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var zip=new ZipArchive(stream,ZipArchiveMode.Create))foreach(var (name,bytes)in new[]{("manifest.json",manifest),("evidence.json",evidence),("report.html",html)})using(var entry=zip.CreateEntry(name,CompressionLevel.Optimal).Open())entry.Write(bytes);File.Move(partial,destination,true);}finally{if(File.Exists(partial))File.Delete(partial);}
    }
    internal static SupportDocument Load(string path)
    {
        using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);
        if(stream.Length>MaximumBytes)throw new InvalidDataException(Strings.Support_TooLarge);
        using var zip=new ZipArchive(stream,ZipArchiveMode.Read);
        string[] names={"manifest.json","evidence.json","report.html"};
        // Requires exactly the three expected names in any order, with declared sizes within
        // bounds individually and in total, before any entry is read.
        if(zip.Entries.Count!=3||!zip.Entries.Select(e=>e.FullName).Order(StringComparer.Ordinal).SequenceEqual(names.Order(StringComparer.Ordinal))||zip.Entries.Any(e=>e.Length<0||e.Length>MaximumBytes)||zip.Entries.Sum(e=>e.Length)>MaximumBytes)throw new InvalidDataException(Strings.Support_Invalid);
        var manifest=JsonSerializer.Deserialize<SupportManifest>(Read("manifest.json",zip),Json)??throw new InvalidDataException(Strings.Support_Invalid);
        var evidenceBytes=Read("evidence.json",zip);var htmlBytes=Read("report.html",zip);
        // Comparison is ordinal against lowercase hex, so uppercase hashes in a manifest are
        // rejected.
        if(manifest.EvidenceSha256!=Hash(evidenceBytes)||manifest.HtmlSha256!=Hash(htmlBytes))throw new InvalidDataException(Strings.Support_Invalid);
        var document=new SupportDocument(manifest,JsonSerializer.Deserialize<Dictionary<string,string>>(evidenceBytes,Json)??throw new InvalidDataException(Strings.Support_Invalid));Validate(document);return document;
    }
    private static void Validate(SupportDocument document)
    {
        var m=document.Manifest;
        // ObjectFingerprint must be exactly 64 hex digits; when it is null the length test is
        // already true and the check throws before Any runs. Sources are limited to 64, each in
        // state captured or missing.
        if(m.Format!="RENDAREN.Support"||m.SchemaVersion!=1||m.Sources is null||m.Sources.Count>64||m.Sources.Any(s=>s is null||s.State is not("captured"or"missing")||string.IsNullOrWhiteSpace(s.Id)||string.IsNullOrWhiteSpace(s.Schema)||string.IsNullOrWhiteSpace(s.Version))||document.Fields is null||document.Fields.Count>MaximumFields||m.ObjectFingerprint?.Length!=64||m.ObjectFingerprint.Any(c=>!Uri.IsHexDigit(c))||m.CreatedAt==default||string.IsNullOrWhiteSpace(m.RendarenVersion)||m.OmittedFields<0||m.OmittedFields>MaximumFields||string.IsNullOrWhiteSpace(m.ObjectType)||document.Fields.Any(f=>f.Key.Length>512||f.Value is null||f.Value.Length>MaximumFieldLength))throw new InvalidDataException(Strings.Support_Invalid);
    }
}

// Stand-in for the outside MSX library's extraction report (Garmetix.MsxGraphics.Reports): a small
// working replacement. The document is what report.json holds; the HTML page shows it whole, the
// pictures drawn from their packed 4-bit pixels by a few lines of script, with no outside files
// but the sound previews beside it.
using System.Globalization;
using System.Net;
using System.Text;

namespace Garmetix.MsxGraphics.Reports;

public sealed record ReportCheck(string Id, string Status, string Detail);
public sealed record ReportPicture(string Name, string Subject, int Width, int Height, string Pixels, byte[] PaletteRgba, int FilledPixels = 0);
public sealed record ReportSound(string Id, string Name, int? OriginalId, bool Music, double Seconds, bool Loop, double LoopStart, double LoopSeconds, string? MediaPath, string Detail);
public sealed record ReportFile(string Path, string Category, long Length, string Sha256, string Detail);

public sealed class ExtractionReportDocument
{
    public string GameTitle { get; set; } = "";
    public string Variant { get; set; } = "";
    public string RomName { get; set; } = "";
    public string RomSha1 { get; set; } = "";
    public string Outcome { get; set; } = "";
    public double ElapsedSeconds { get; set; }
    public int StageCount { get; set; }
    public int ReferencedRoomCount { get; set; }
    public List<string> Notices { get; } = [];
    public List<ReportCheck> Checks { get; } = [];
    public List<ReportPicture> Pictures { get; } = [];
    public List<ReportSound> Sounds { get; } = [];
    public List<ReportFile> Files { get; } = [];
}

public static class HtmlExtractionReport
{
    public static string Render(ExtractionReportDocument report)
    {
        static string E(object? value) => WebUtility.HtmlEncode(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "");
        var html = new StringBuilder();
        html.Append($"<!DOCTYPE html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><title>{E(report.GameTitle)} extraction report</title>\n")
            .Append("<style>body{font-family:sans-serif;margin:2em}table{border-collapse:collapse}td,th{border:1px solid #999;padding:2px 6px;text-align:left}canvas{image-rendering:pixelated;border:1px solid #999;margin:4px}figure{display:inline-block}</style></head><body>\n")
            .Append($"<h1>{E(report.GameTitle)}: {E(report.Variant)}</h1>\n<table>")
            .Append($"<tr><th>Source</th><td>{E(report.RomName)}</td></tr><tr><th>SHA-1</th><td>{E(report.RomSha1)}</td></tr>")
            .Append($"<tr><th>Outcome</th><td>{E(report.Outcome)}</td></tr><tr><th>Time</th><td>{report.ElapsedSeconds.ToString("F1", CultureInfo.InvariantCulture)} s</td></tr>")
            .Append($"<tr><th>Pyramids</th><td>{report.StageCount}</td></tr><tr><th>Rooms</th><td>{report.ReferencedRoomCount}</td></tr></table>\n");
        html.Append("<h2>Notices</h2><ul>");
        foreach (var notice in report.Notices) html.Append($"<li>{E(notice)}</li>");
        html.Append("</ul>\n<h2>Checks</h2><table><tr><th>Check</th><th>Status</th><th>Detail</th></tr>");
        foreach (var check in report.Checks) html.Append($"<tr><td>{E(check.Id)}</td><td>{E(check.Status)}</td><td>{E(check.Detail)}</td></tr>");
        html.Append("</table>\n<h2>Pictures</h2>");
        foreach (var picture in report.Pictures)
            html.Append($"<figure><canvas width=\"{picture.Width}\" height=\"{picture.Height}\" data-pixels=\"{E(picture.Pixels)}\" data-palette=\"{Convert.ToBase64String(picture.PaletteRgba)}\"></canvas>")
                .Append($"<figcaption>{E(picture.Subject)}: {E(picture.Name)}</figcaption></figure>\n");
        html.Append("<h2>Sounds</h2><table><tr><th>Id</th><th>Name</th><th>Kind</th><th>Seconds</th><th>Preview</th><th>Detail</th></tr>");
        foreach (var sound in report.Sounds)
            html.Append($"<tr><td>{E(sound.OriginalId)}</td><td>{E(sound.Name)}</td><td>{(sound.Music ? "music" : "effect")}{(sound.Loop ? ", loops" : "")}</td>")
                .Append($"<td>{sound.Seconds.ToString("F2", CultureInfo.InvariantCulture)}</td><td>{(sound.MediaPath is null ? "" : $"<audio controls src=\"{E(sound.MediaPath)}\"></audio>")}</td><td>{E(sound.Detail)}</td></tr>");
        html.Append("</table>\n<h2>Files</h2><table><tr><th>Path</th><th>Category</th><th>Bytes</th><th>SHA-256</th><th>Detail</th></tr>");
        foreach (var file in report.Files)
            html.Append($"<tr><td>{E(file.Path)}</td><td>{E(file.Category)}</td><td>{file.Length}</td><td>{E(file.Sha256)}</td><td>{E(file.Detail)}</td></tr>");
        html.Append("</table>\n<script>\nfor (const c of document.querySelectorAll('canvas[data-pixels]')) {\n")
            .Append("  const px = atob(c.dataset.pixels), pal = atob(c.dataset.palette), ctx = c.getContext('2d'), img = ctx.createImageData(c.width, c.height);\n")
            .Append("  for (let i = 0; i < c.width * c.height; i++) {\n    const v = px.charCodeAt(i >> 1), index = i & 1 ? v & 15 : v >> 4;\n")
            .Append("    for (let k = 0; k < 4; k++) img.data[i * 4 + k] = pal.charCodeAt(index * 4 + k);\n  }\n  ctx.putImageData(img, 0, 0);\n}\n</script>\n</body></html>\n");
        return html.ToString();
    }
}

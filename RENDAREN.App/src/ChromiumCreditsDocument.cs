/*
 * Loads the gzip-compressed Chromium credits page embedded in the assembly, removes its link and
 * script tags, and injects the palette CSS plus layout rules so the page follows the app's theme.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace RENDAREN.App;

internal static class ChromiumCreditsDocument
{
	internal static string Read(bool dark, string paletteCss)
	{
		using Stream source = typeof(ChromiumCreditsDocument).Assembly
			.GetManifestResourceStream("RENDAREN.App.Legal.Chromium-CREDITS.html.gz")
			?? throw new InvalidOperationException("Bundled Chromium credits are missing.");
		using var gzip = new GZipStream(source, CompressionMode.Decompress);
		using var reader = new StreamReader(gzip);
		// Singleline lets .*? span lines, so multi-line script bodies are removed; the lazy match
		// stops at the first closing tag.
		string document = Regex.Replace(reader.ReadToEnd(),
			"<link[^>]*>|<script[^>]*>.*?</script>", "",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		// With scripts removed, the license toggles work through :has() on checked inputs.
		// paletteCss is placed ahead of the fixed rules.
		string styles = paletteCss
			+ "body{font:15px/1.5 'Segoe UI',sans-serif;background:var(--bg);color:var(--text);padding:20px}a{color:var(--accent)}main{max-width:1100px}.page-title{font-size:26px;font-weight:600}.product{background:var(--surface);border:1px solid var(--line);padding:14px;margin:12px 0}.title{font-weight:600}.homepage,.show{margin-left:16px}.show{cursor:pointer;color:var(--accent)}.show:after{content:'Show license'}.show:has(input:checked):after{content:'Hide license'}.show-all:after{content:'Show all licenses'}.license{display:none}.product:has(>.show input:checked)>.license,main:has(>.show-all input:checked) .license{display:block}pre{white-space:pre-wrap;overflow-wrap:anywhere;font:13px/1.5 Consolas,monospace}#print-link{display:none}";
		// Only exact `<html>`, `</head>`, `<body>` and `</body>` text is rewritten; a tag carrying
		// attributes is left unchanged.
		return document.Replace("<html>", "<html data-theme=\"" + (dark ? "dark" : "light") + "\">")
			.Replace("</head>", "<style>" + styles + "</style></head>")
			.Replace("<body>", "<body><main>").Replace("</body>", "</main></body>");
	}
}

/*
 * Restyles a live Chromium page by injecting script that reuses or creates one style element,
 * replaces its CSS, and sets the theme attribute and color scheme.
 */
using System.Text.Json;
using CefSharp;
using CefSharp.WinForms;
using RENDAREN.Theming;

namespace RENDAREN.App;

internal static class BrowserTheme
{
	internal static void Apply(ChromiumWebBrowser browser, ThemePalette palette, string css)
	{
		// Before initialization or after disposal the call is simply dropped.
		if (browser.IsDisposed || !browser.IsBrowserInitialized) return;
		using IFrame? frame = browser.GetMainFrame();
		if (frame is null || !frame.IsValid) return;
		// JSON-serializing the CSS and theme names yields valid JavaScript string literals, so
		// quotes or newlines in the CSS cannot break the script.
		string script = "(() => {let s=document.getElementById('rendaren-runtime-theme');if(!s){s=document.createElement('style');s.id='rendaren-runtime-theme';document.head.appendChild(s);}s.textContent=" + JsonSerializer.Serialize(css) + ";document.documentElement.dataset.theme=" + JsonSerializer.Serialize(palette.IsDark ? "dark" : "light") + ";document.documentElement.style.colorScheme=" + JsonSerializer.Serialize(palette.IsDark ? "dark" : "light") + ";})()";
		frame.ExecuteJavaScriptAsync(script, "about:blank", 1);
	}
}

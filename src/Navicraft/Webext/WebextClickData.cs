using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Navicraft.Webext
{
    // Normalised click message coming from the Chrome extension over
    // HTTP. Payload shape (kept loose on purpose — extension may send extra
    // fields, we ignore what we don't know so we don't break when it iterates):
    //
    //   {
    //     "label":      "Submit",               // accessible name, title, or tag text
    //     "tagName":    "BUTTON",               // optional but useful for caption fallback
    //     "selector":   "#submit-btn",          // optional; helps in debugging
    //     "url":        "https://x/page",       // page URL for sanity-checking active tab
    //     "rect":       { "left": ..., "top": ..., "width": ..., "height": ... },  // CSS px
    //     "dpr":        1.25,                   // devicePixelRatio so we can map css px → image px
    //     "timestamp":  1718028051234           // ms since epoch (optional)
    //   }
    internal sealed class WebextClickData
    {
        /// <summary>Human-readable element label (e.g. button text, link title).</summary>
        public string Label;
        /// <summary>DOM tag name (uppercase, e.g. "BUTTON", "INPUT").</summary>
        public string TagName;
        /// <summary>CSS selector of the clicked element, for debugging/telemetry.</summary>
        public string Selector;
        /// <summary>URL of the page where the click occurred, for session validation.</summary>
        public string Url;
        /// <summary>X position (CSS px) of the element's bounding rect.</summary>
        public double RectLeft;
        /// <summary>Y position (CSS px) of the element's bounding rect.</summary>
        public double RectTop;
        /// <summary>Width (CSS px) of the element's bounding rect.</summary>
        public double RectWidth;
        /// <summary>Height (CSS px) of the element's bounding rect.</summary>
        public double RectHeight;
        /// <summary>Device pixel ratio of the page, used to convert CSS px to image px.</summary>
        public double Dpr;
        /// <summary>UTC timestamp when this message was received.</summary>
        public DateTime ReceivedUtc;

        /// <summary>
        /// Returns null for null or empty input and for any parse or cast failure, and never
        /// throws, so callers must null-check the result.
        /// </summary>
        public static WebextClickData Parse(string json, DateTime receivedUtc)
        {
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                var o = JObject.Parse(json);
                // Label falls back from "label" to "text" to "name", and TagName from "tagName" to
                // "tag". Absent keys give "". A missing dpr gives 1.0, meaning CSS px and image px
                // coincide.
                var d = new WebextClickData()
                {
                    Label    = (string)(o["label"] ?? o["text"] ?? o["name"] ?? ""),
                    TagName  = (string)(o["tagName"] ?? o["tag"] ?? ""),
                    Selector = (string)(o["selector"] ?? ""),
                    Url      = (string)(o["url"] ?? ""),
                    Dpr      = (double?)o["dpr"] ?? 1.0,
                    ReceivedUtc = receivedUtc,
                };
                // Without "rect" all four bounds stay 0. Each bound accepts its long name or the
                // short x, y, w, h alias, and falls back to 0. A non-numeric value makes the whole
                // message parse to null.
                var rect = o["rect"];
                if (rect != null)
                {
                    d.RectLeft   = (double?)(rect["left"]   ?? rect["x"])   ?? 0;
                    d.RectTop    = (double?)(rect["top"]    ?? rect["y"])   ?? 0;
                    d.RectWidth  = (double?)(rect["width"]  ?? rect["w"])   ?? 0;
                    d.RectHeight = (double?)(rect["height"] ?? rect["h"])   ?? 0;
                }
                return d;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>True when the click arrived within <paramref name="timeWindowMs"/> of the
        /// mouse-down that started a region selection.</summary>
        public bool Correlates(DateTime clickUtc, int timeWindowMs = 200)
            => Math.Abs((ReceivedUtc - clickUtc).TotalMilliseconds) <= timeWindowMs;
    }
}

/*
 * Builds the whole HTML page by hand as a render tree. It emits the doctype, then a head with meta
 * tags, a title, a base href and five versioned link elements, then a HeadOutlet and the Routes
 * component, both rendered interactively on the server. After those come a hidden reconnect
 * overlay and an inline script. The script starts Blazor itself with a reconnection handler that
 * shows the overlay, retries and finally reloads. It also defines page-wide functions for idle
 * sign-out, smooth scrolling to an element, an unsaved-changes prompt, saving base64 data as a
 * file and a hover crosshair with tooltip on SVG charts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TViewService.Components;

/// <summary>
/// Root document built by hand as a render tree: head links, the interactive routes and the client
/// script.
/// </summary>
public class App : ComponentBase
{
    /// <summary>
    /// Appended to each linked asset URL so a new version changes the URL and bypasses cached
    /// copies.
    /// </summary>
    private static string AssetVersion => global::TViewService.Services.StaticAssets.Version;

    /// <summary>
    /// Written as raw markup rather than as elements; the trailing newline and four spaces only
    /// indent the next head child in the page source.
    /// </summary>
    private const string HeadMeta =
        "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    ";

    /// <summary>
    /// The base href of "/" makes relative URLs such as images/brand/favicon.svg and
    /// _framework/blazor.web.js resolve from the site root, whatever the current route is.
    /// </summary>
    private const string TitleAndBase =
        "<title>TView</title>\n    <base href=\"/\">\n    ";

    /// <summary>
    /// Placed between the link elements purely as whitespace in the generated source; it does not
    /// change how the page renders.
    /// </summary>
    private const string Separator = "\n    ";

    /// <summary>
    /// Blazor is loaded with autostart off so the script below can call Blazor.start with its own
    /// reconnection handler.
    /// </summary>
    private const string ReconnectModal = """
<div id="tv-reconnect-modal" class="tv-reconnect-modal" style="display:none;"><div class="tv-reconnect-box"><div class="tv-reconnect-title">Reconnecting to TView Server</div>
            <div id="tv-reconnect-text" class="tv-reconnect-text">Connection lost.</div>
            <div class="tv-reconnect-sub">
                Monitoring continues on the server. This page will reload by itself
                once the connection is back.
            </div></div></div>

    <script src="_framework/blazor.web.js" autostart="false"></script>
""" + "\n    ";

    /// <summary>
    /// With 8 attempts spaced 3000 ms apart, a connection that never returns is reloaded after at
    /// least 24 seconds plus the time each failed reconnect takes. The ??= in onConnectionDown
    /// keeps a second drop from starting a second loop while one is running. Idle sign-out checks
    /// every 15 seconds, so with minutes = 15 (limitMs 900000) logout comes between 15:00 and 15:15
    /// after the latest activity in any tab. The first onActivity call pings at once because
    /// lastPing starts at 0, and !(minutes &gt; 0) also rejects zero, negatives and non-numbers.
    /// </summary>
    private const string ClientScript = """
<script>
        // Reconnect handling, following the documented Blazor pattern:
        // learn.microsoft.com/aspnet/core/blazor/fundamentals/signalr
        // ("Reconnection to the same server"). We own the retry loop and the
        // overlay instead of watching the framework's default modal.
        //
        // The previous version did the opposite — it kept the framework UI and
        // polled while that modal was visible — and did not recover on the
        // installed service. Two defects, both avoided here:
        //   * it tested `ok === false`, where the documented check is
        //     `!result`. Anything falsy-but-not-false fell through both
        //     branches and nothing happened, forever.
        //   * it had no terminal reload, so any unanticipated state left the
        //     page sitting on a dead circuit indefinitely.
        //
        // The loop below always ends in a reload: on an explicit rejection
        // (server reached, circuit gone — i.e. the service restarted), or on
        // running out of retries. A transient blip reconnects and cancels
        // before either happens.
        (() => {
            const maximumRetryCount = 8;
            const retryIntervalMilliseconds = 3000;
            const modal = document.getElementById('tv-reconnect-modal');
            const text = document.getElementById('tv-reconnect-text');

            const startReconnectionProcess = () => {
                modal.style.display = 'block';
                let isCanceled = false;

                (async () => {
                    for (let i = 0; i < maximumRetryCount; i++) {
                        text.innerText =
                            `Attempting to reconnect: ${i + 1} of ${maximumRetryCount}`;
                        await new Promise(r => setTimeout(r, retryIntervalMilliseconds));
                        if (isCanceled) return;

                        try {
                            const result = await Blazor.reconnect();
                            if (!result) {
                                // Server reached but refused to resume: the
                                // circuit died with the old process. Reload to
                                // get a fresh one.
                                location.reload();
                                return;
                            }
                            return;   // reconnected, circuit resumed
                        } catch {
                            // Server not reachable yet — keep trying.
                        }
                    }
                    // Out of retries. Reload rather than leave a dead page.
                    location.reload();
                })();

                return {
                    cancel: () => {
                        isCanceled = true;
                        modal.style.display = 'none';
                    },
                };
            };

            let currentReconnectionProcess = null;

            Blazor.start({
                circuit: {
                    reconnectionHandler: {
                        onConnectionDown: () =>
                            currentReconnectionProcess ??= startReconnectionProcess(),
                        onConnectionUp: () => {
                            currentReconnectionProcess?.cancel();
                            currentReconnectionProcess = null;
                        }
                    }
                }
            });
        })();

        // Idle sign-out. A Blazor page talks over its websocket, so the
        // sign-in cookie is never refreshed while someone works, and an open
        // page stays signed in however long it sits. This signs out after
        // `minutes` without mouse, key, touch or scroll activity, and while
        // there is activity pings the server at most once a minute so the
        // cookie, which itself expires after the same idle time, slides.
        // Activity is shared through localStorage, so working in one tab keeps
        // the others signed in. Not started for View Only accounts.
        let _idleStarted = false;
        function startIdleSignOut(minutes) {
            if (_idleStarted || !(minutes > 0)) return;
            _idleStarted = true;
            const limitMs = minutes * 60000;
            const key = 'tviewLastActivity';
            let lastLocal = Date.now();
            let lastPing = 0;
            const lastActivity = () => {
                let shared = 0;
                try { shared = parseInt(localStorage.getItem(key) || '0', 10) || 0; } catch { }
                return Math.max(lastLocal, shared);
            };
            const onActivity = () => {
                const now = Date.now();
                lastLocal = now;
                try { localStorage.setItem(key, String(now)); } catch { }
                if (now - lastPing > 60000) {
                    lastPing = now;
                    fetch('/api/auth/keepalive', { credentials: 'same-origin', cache: 'no-store' }).catch(() => { });
                }
            };
            ['mousemove', 'mousedown', 'keydown', 'touchstart', 'wheel', 'scroll']
                .forEach(t => window.addEventListener(t, onActivity, { passive: true, capture: true }));
            onActivity();
            setInterval(() => {
                if (Date.now() - lastActivity() >= limitMs)
                    location.href = '/api/auth/logout?reason=idle';
            }, 15000);
        }

        function scrollToElement(id) {
            document.getElementById(id)?.scrollIntoView({ behavior: 'smooth', block: 'start' });
        }

        // Toggle the browser's built-in "you have unsaved changes" prompt on
        // tab close, refresh, or away-navigation. Modern browsers display a
        // generic message regardless of the string we set; we just need
        // returnValue to be non-empty for the prompt to appear.
        let _unsavedChangesHandler = null;
        function setUnsavedChangesWarning(enabled) {
            if (enabled && !_unsavedChangesHandler) {
                _unsavedChangesHandler = function (e) {
                    e.preventDefault();
                    e.returnValue = '';
                };
                window.addEventListener('beforeunload', _unsavedChangesHandler);
            } else if (!enabled && _unsavedChangesHandler) {
                window.removeEventListener('beforeunload', _unsavedChangesHandler);
                _unsavedChangesHandler = null;
            }
        }

        function downloadFile(fileName, base64, contentType) {
            const link = document.createElement('a');
            link.href = 'data:' + contentType + ';base64,' + base64;
            link.download = fileName;
            document.body.appendChild(link);
            link.click();
            document.body.removeChild(link);
        }

        function initChartCrosshair(chartId, dataJson, plotLeft, plotRight, plotTop, plotBottom) {
            const container = document.getElementById(chartId);
            if (!container) return;
            const svg = container.querySelector('svg');
            if (!svg) return;

            const data = JSON.parse(dataJson);
            // data = { channels: [{ label, color, points: [{x, y, time, value}] }] }

            // Create crosshair line
            const ns = 'http://www.w3.org/2000/svg';
            let crosshair = svg.querySelector('.crosshair-line');
            if (!crosshair) {
                crosshair = document.createElementNS(ns, 'line');
                crosshair.classList.add('crosshair-line');
                crosshair.setAttribute('stroke', '#333');
                crosshair.setAttribute('stroke-width', '1');
                crosshair.setAttribute('stroke-dasharray', '4,3');
                crosshair.setAttribute('y1', plotTop);
                crosshair.setAttribute('y2', plotBottom);
                crosshair.style.display = 'none';
                svg.appendChild(crosshair);
            }

            // Create tooltip div
            let tooltip = container.querySelector('.chart-tooltip');
            if (!tooltip) {
                tooltip = document.createElement('div');
                tooltip.className = 'chart-tooltip';
                container.appendChild(tooltip);
            }

            // Create highlight dots
            let dots = container.querySelectorAll('.crosshair-dot');
            dots.forEach(d => d.remove());
            dots = [];
            data.channels.forEach(ch => {
                const dot = document.createElementNS(ns, 'circle');
                dot.classList.add('crosshair-dot');
                dot.setAttribute('r', '4');
                dot.setAttribute('fill', ch.color);
                dot.setAttribute('stroke', '#fff');
                dot.setAttribute('stroke-width', '1.5');
                dot.style.display = 'none';
                svg.appendChild(dot);
                dots.push(dot);
            });

            function getSvgX(e) {
                const rect = svg.getBoundingClientRect();
                const svgWidth = parseFloat(svg.getAttribute('viewBox').split(' ')[2]);
                return (e.clientX - rect.left) / rect.width * svgWidth;
            }

            function findNearest(pts, svgX) {
                let best = null, bestDist = Infinity;
                for (const p of pts) {
                    const d = Math.abs(p.x - svgX);
                    if (d < bestDist) { bestDist = d; best = p; }
                }
                return best;
            }

            // Assigned, not added, so a chart set up again keeps one handler of each kind.
            svg.onmousemove = function(e) {
                const svgX = getSvgX(e);
                if (svgX < plotLeft || svgX > plotRight) {
                    crosshair.style.display = 'none';
                    tooltip.style.display = 'none';
                    dots.forEach(d => d.style.display = 'none');
                    return;
                }

                crosshair.setAttribute('x1', svgX);
                crosshair.setAttribute('x2', svgX);
                crosshair.style.display = '';

                let timeHtml = '';
                let html = '';
                data.channels.forEach((ch, i) => {
                    const gap = (ch.gaps || []).find(g => svgX >= g.x1 && svgX <= g.x2);
                    if (gap) {
                        html += '<div class="tt-row"><span class="tt-swatch" style="background:' + ch.color + '"></span>' + ch.label + ': <em>' + gap.label + '</em></div>';
                        dots[i].style.display = 'none';
                        return;
                    }
                    const pt = findNearest(ch.points, svgX);
                    if (pt) {
                        if (!timeHtml) timeHtml = '<div class="tt-time">' + pt.time + '</div>';
                        html += '<div class="tt-row"><span class="tt-swatch" style="background:' + ch.color + '"></span>' + ch.label + ': <strong>' + pt.value + '</strong></div>';
                        dots[i].setAttribute('cx', pt.x);
                        dots[i].setAttribute('cy', pt.y);
                        dots[i].style.display = '';
                    } else {
                        dots[i].style.display = 'none';
                    }
                });

                tooltip.innerHTML = timeHtml + html;
                tooltip.style.display = 'block';

                // Position tooltip near cursor
                const rect = svg.getBoundingClientRect();
                const pxX = (svgX / parseFloat(svg.getAttribute('viewBox').split(' ')[2])) * rect.width;
                const flipLeft = pxX > rect.width * 0.7;
                tooltip.style.left = flipLeft ? (pxX - tooltip.offsetWidth - 12) + 'px' : (pxX + 12) + 'px';
                tooltip.style.top = '10px';
            };

            svg.onmouseleave = function() {
                crosshair.style.display = 'none';
                tooltip.style.display = 'none';
                dots.forEach(d => d.style.display = 'none');
            };
        }
    </script>
""";

    /// <summary>
    /// Sequence numbers must stay fixed and unique per position; the diff between renders depends
    /// on them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The doctype goes in as raw markup because the builder has no element or component frame
        // that produces one.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");

        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "en");

        // The head stays open until the CloseElement after HeadOutlet, so the markup, the links
        // and HeadOutlet all render inside it.
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, HeadMeta);
        builder.AddMarkupContent(5, TitleAndBase);

        // Each AddLink call sits in its own region because it reuses sequence numbers 0 to 4 for
        // every link.
        builder.OpenRegion(6);
        // Passes a type but no sizes, so this link gets rel, type and the versioned href only.
        AddLink(builder, "icon", "image/svg+xml", null, "images/brand/favicon.svg");
        builder.CloseRegion();
        builder.AddMarkupContent(7, Separator);

        builder.OpenRegion(8);
        // This is the only call that passes both type and sizes, so it is the one link that gets
        // all four attributes.
        AddLink(builder, "icon", "image/png", "32x32", "images/brand/tview-icon-32.png");
        builder.CloseRegion();
        builder.AddMarkupContent(9, Separator);

        builder.OpenRegion(10);
        // With type and sizes both null, AddLink emits only rel and href for this link.
        AddLink(builder, "apple-touch-icon", null, null, "images/brand/tview-icon-180.png");
        builder.CloseRegion();
        builder.AddMarkupContent(11, Separator);

        builder.OpenRegion(12);
        // favicon.ico sits at the site root rather than under images/brand, and it still receives
        // the version query.
        AddLink(builder, "icon", "image/x-icon", null, "favicon.ico");
        builder.CloseRegion();
        builder.AddMarkupContent(13, Separator);

        builder.OpenRegion(14);
        // Listed after the icons; the version query here decides whether browsers fetch
        // css/app.css again or keep using a cached copy.
        AddLink(builder, "stylesheet", null, null, "css/app.css");
        builder.CloseRegion();
        builder.AddMarkupContent(15, Separator);

        // HeadOutlet renders head content that routed pages supply, which is why it has to sit
        // inside head rather than body.
        builder.OpenComponent<HeadOutlet>(16);
        // Prerender is off, so the head and routes render only once the interactive circuit is
        // connected.
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        // Closes head; the newline at sequence 17 then separates it from body in the page source.
        builder.CloseElement();

        builder.AddMarkupContent(17, "\n");

        builder.OpenElement(18, "body");
        // Routes gets the same server render mode as HeadOutlet; each component carries its own
        // mode because App itself is given none here.
        builder.OpenComponent<Routes>(19);
        builder.AddComponentRenderMode(new InteractiveServerRenderMode(prerender: false));
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n\n    ");
        // The overlay and the blazor.web.js tag must come before ClientScript. That script looks
        // up tv-reconnect-modal and tv-reconnect-text and calls Blazor.start as soon as it runs,
        // so the elements and the Blazor object must already exist.
        builder.AddMarkupContent(21, ReconnectModal);
        // The functions in this script are declared at its top level, so they are page globals.
        // initChartCrosshair, for example, maps the mouse position to viewBox units. With the SVG
        // drawn 400 px wide and a viewBox width of 800, a cursor 100 px from its left edge gives
        // svgX 200. The tooltip flips to the cursor's left once the cursor passes 70 percent of
        // the drawn width.
        builder.AddMarkupContent(22, ClientScript);
        builder.CloseElement();

        // Closes html, matching the element opened at sequence 1.
        builder.CloseElement();
    }

    /// <summary>
    /// Optional attributes are left out when null, so a link can omit type or sizes.
    /// </summary>
    private static void AddLink(RenderTreeBuilder builder, string rel, string? type, string? sizes, string href)
    {
        // The element and its attributes take numbers 0 to 4, one per call site, whichever
        // attributes end up being emitted.
        builder.OpenElement(0, "link");
        builder.AddAttribute(1, "rel", rel);
        // When type or sizes is skipped, its number is simply absent, and the remaining attributes
        // keep their numbers, so the diff between renders stays stable.
        if (type != null)
        {
            builder.AddAttribute(2, "type", type);
        }
        if (sizes != null)
        {
            builder.AddAttribute(3, "sizes", sizes);
        }
        // For example "css/app.css" becomes "css/app.css?v=" followed by the current asset
        // version.
        builder.AddAttribute(4, "href", href + "?v=" + AssetVersion);
        // Closing the element here returns the builder to the caller's level, so CloseRegion can
        // follow directly.
        builder.CloseElement();
    }
}

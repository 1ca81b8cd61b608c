/*
 * A Blazor page, with markup built by hand in BuildRenderTree, that takes an administrator through
 * adding or editing a monitored device in two steps. Step 1 collects an IPv4 address, either typed
 * or picked from a LAN sweep; step 2 edits the names and note of the device that a probe of that
 * address returned. OnInitializedAsync picks the starting point: editing loads a copy of the
 * stored device straight into step 2, while registering may probe an address from the query string
 * or, when no devices exist yet, start a scan. StartScan and ProbeDevice both go through
 * DeviceManagementService, and SaveDevice validates, saves, then writes an audit entry against a
 * snapshot taken when editing began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TViewService.Services;

namespace TViewService.Components.Pages
{
    /// <summary>
    /// The two routes share one component. The second fills SerialNumber, which switches IsEdit on
    /// and makes OnInitializedAsync load that device instead of starting empty.
    /// </summary>
    [Route("/devices/register")]
    [Route("/devices/edit/{SerialNumber}")]
    public class RegisterDevice : ComponentBase
    {
        // A TV2 device's working TCP port is fixed at 80.
        private const int port = 80;

        /// <summary>
        /// Awaited in OnInitializedAsync to turn away users without the Admin role, and again in
        /// SaveDevice to name the user in the audit trail.
        /// </summary>
        [CascadingParameter]
        private Task<AuthenticationState> AuthState { get; set; } = null!;

        /// <summary>
        /// Bound from the edit route segment. It stays null on the register route, and every
        /// edit-only branch keys off that difference.
        /// </summary>
        [Parameter]
        public string? SerialNumber { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; } = null!;

        [Inject]
        private DeviceManagementService DeviceMgr { get; set; } = null!;

        /// <summary>
        /// True only when the route supplied a non-empty serial. The page title, the save button
        /// label, the refresh button, the probe call and the audit branch all depend on it.
        /// </summary>
        private bool IsEdit => !string.IsNullOrEmpty(SerialNumber);
        /// <summary>
        /// Step 2 renders only when device is also non-null, so setting step to 2 without a device
        /// shows an empty page below the heading.
        /// </summary>
        private int step = 1; // 1 = IP address, 2 = details
        private string ipAddress = "";
        /// <summary>
        /// One message slot shared by both steps. ProbeDevice and SaveDevice clear it first, and
        /// StartScan clears it when a scan actually starts.
        /// </summary>
        private string? error;
        private bool isProbing;
        private bool isSaving;
        /// <summary>
        /// In edit mode this starts as a copy of the stored device. A successful probe replaces it
        /// with the probed device, and the step 2 inputs write straight into whichever object it
        /// holds.
        /// </summary>
        private TViewDBDeviceInfo? device;
        /// <summary>
        /// Filled once, when an existing device loads for editing. SaveDevice compares against it,
        /// so it reflects the values before any typing or refresh.
        /// </summary>
        private Dictionary<string, string>? auditBefore;

        // LAN scan state
        private bool isScanning;
        /// <summary>
        /// Progress text under the scan bar. An empty string with isScanning false hides the whole
        /// progress block.
        /// </summary>
        private string scanStatus = "";
        /// <summary>
        /// scanDone over scanTotal sets the progress bar width. Both are reset to zero at scan
        /// start and then overwritten from the service's progress callback.
        /// </summary>
        private int scanDone;
        private int scanTotal;
        /// <summary>
        /// Null means no results panel is shown. An empty list means a scan finished and found
        /// nothing, which gets its own message.
        /// </summary>
        private List<ScanResult>? scanResults;
        /// <summary>
        /// Filled from the server's own interfaces at initialisation. Each entry supplies the name,
        /// network address and mask shown in the subnet dropdown.
        /// </summary>
        private List<(string name, IPAddress network, IPAddress mask)> subnets = new();
        /// <summary>
        /// Index into subnets, or subnets.Count for the Other subnet option. With no detected
        /// subnets the default 0 already selects the typed subnet.
        /// </summary>
        private int selectedSubnetIndex;

        // A hand-typed subnet, for hosts on a network the server isn't directly
        // attached to (the normal case in EC2). Empty means "use the detected
        // subnets above".
        private string customSubnetCidr = "";

        /// <summary>
        /// Parses the typed text again on every read and keeps only the message. Empty or
        /// whitespace text yields the "Enter a subnet" message, which the render deliberately skips
        /// showing.
        /// </summary>
        private string? customSubnetError
        {
            get
            {
                TryParseCidr(customSubnetCidr, out _, out _, out _, out var error);
                return error;
            }
        }

        private int customSubnetHostCount
        {
            get
            {
                TryParseCidr(customSubnetCidr, out _, out _, out var hosts, out _);
                return hosts;
            }
        }

        // NICs are pre-populated first; the text box is the fallback for a host
        // this machine isn't attached to. One <select> either way, so the
        // operator doesn't have to learn two workflows.
        private bool IsCustomSubnet => selectedSubnetIndex == subnets.Count;

        /// <summary>
        /// A detected subnet needs at least one entry to scan. A typed one needs text that
        /// TryParseCidr accepts, so the Scan button stays disabled while the CIDR is incomplete or
        /// out of range.
        /// </summary>
        private bool CanScan => IsCustomSubnet
            ? TryParseCidr(customSubnetCidr, out _, out _, out _, out _)
            : subnets.Count > 0;

        // These labels end up in alarm emails, so refuse quotes, angle
        // brackets, slashes and anything else that could corrupt an email
        // header.
        private static readonly Regex InvalidChars = new(@"[<>""'/\\:\*\?\|]");

        /// <summary>
        /// Each builder call carries a fixed literal sequence number that the renderer uses to
        /// match frames between renders. A newly added call needs its own unused literal rather
        /// than a computed value, and calls inside loops reuse theirs on every pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // PageTitle's content is passed as a ChildContent RenderFragment, so the title reads
            // "TView — Edit Device" or "TView — Register Device".
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
            {
                title.AddMarkupContent(2, "TView — ");
                title.AddContent(3, IsEdit ? "Edit" : "Register");
                title.AddContent(4, " Device");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n\n");

            builder.OpenElement(6, "h1");
            builder.AddContent(7, IsEdit ? "Edit" : "Register");
            builder.AddContent(8, " Device");
            builder.CloseElement();

            // Step 1 holds the address form, the scan controls, scan progress and scan results;
            // all of it is hidden once a probe succeeds and step becomes 2.
            if (step == 1)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "form-card");

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "form-group");
                builder.AddMarkupContent(13, "<label>IP Address</label>\n");
                builder.OpenComponent<InputText>(14);
                builder.AddComponentParameter(15, "class", "form-input");
                builder.AddComponentParameter(16, "placeholder", "192.168.1.100");
                // InputText needs Value, ValueChanged and ValueExpression together. The expression
                // identifies the bound field, and the callback writes each change back to
                // ipAddress.
                builder.AddComponentParameter(17, "Value", ipAddress);
                builder.AddComponentParameter(18, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { ipAddress = value; }));
                builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => ipAddress));
                builder.CloseComponent();
                builder.CloseElement();

                if (!string.IsNullOrEmpty(error))
                {
                    builder.OpenElement(20, "div");
                    builder.AddAttribute(21, "class", "login-error");
                    builder.AddContent(22, error);
                    builder.CloseElement();
                }

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "form-actions");
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "btn-secondary");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GoBack));
                builder.AddContent(28, "Cancel");
                builder.CloseElement();
                builder.AddMarkupContent(29, "\n");
                builder.OpenElement(30, "button");
                builder.AddAttribute(31, "class", "btn-primary btn-sm");
                // The same ProbeDevice handler serves this button, the scan result Select buttons
                // and the edit-mode refresh. It is disabled while a probe or a scan is running so
                // the two cannot overlap.
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProbeDevice));
                builder.AddAttribute(33, "disabled", isProbing || isScanning);
                builder.AddContent(34, isProbing ? "Connecting..." : "Connect");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(35, "\n\n");

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "style", "margin-top:1rem; padding-top:1rem; border-top:1px solid #e0e0e0;");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "style", "display:flex; align-items:center; gap:0.75rem; flex-wrap:wrap;");
                builder.AddMarkupContent(40, "<span style=\"font-size:0.85rem; color:#666;\">Or scan network:</span>\n");

                builder.OpenElement(41, "select");
                builder.AddAttribute(42, "class", "form-input");
                builder.AddAttribute(43, "style", "width:auto; min-width:200px;");
                // The select binds an int. CreateBinder converts the option's string value back to
                // an index, and SetUpdatesAttributeName marks value as the attribute this change
                // event updates.
                builder.AddAttribute(44, "value", BindConverter.FormatValue(selectedSubnetIndex));
                builder.AddAttribute(45, "onchange",
                    EventCallback.Factory.CreateBinder(this, value => selectedSubnetIndex = value, selectedSubnetIndex));
                builder.SetUpdatesAttributeName("value");
                // Option values are list indexes, so the order of subnets must not change between
                // render and change event for a selection to stay meaningful.
                for (int i = 0; i < subnets.Count; i++)
                {
                    var subnet = subnets[i];
                    builder.OpenElement(46, "option");
                    builder.AddAttribute(47, "value", i);
                    builder.AddContent(48, subnet.name);
                    builder.AddMarkupContent(49, " — ");
                    builder.AddContent(50, subnet.network);
                    builder.AddContent(51, "/");
                    builder.AddContent(52, GetCidr(subnet.mask));
                    builder.CloseElement();
                }
                // This extra option's value, subnets.Count, is exactly the index IsCustomSubnet
                // checks for.
                builder.OpenElement(53, "option");
                builder.AddAttribute(54, "value", subnets.Count);
                builder.AddContent(55, "Other subnet...");
                builder.CloseElement();
                builder.CloseElement();

                if (IsCustomSubnet)
                {
                    builder.OpenElement(56, "input");
                    builder.AddAttribute(57, "class", "form-input");
                    builder.AddAttribute(58, "style", "width:12rem;");
                    builder.AddAttribute(59, "placeholder", "192.168.5.0/24");
                    builder.AddAttribute(60, "value", BindConverter.FormatValue(customSubnetCidr));
                    // Bound on oninput rather than onchange, so the error or host count line below
                    // updates on every keystroke.
                    builder.AddAttribute(61, "oninput",
                        EventCallback.Factory.CreateBinder(this, value => customSubnetCidr = value, customSubnetCidr));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }

                builder.OpenElement(62, "button");
                builder.AddAttribute(63, "class", "btn-secondary");
                builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartScan));
                builder.AddAttribute(65, "disabled", isScanning || isProbing || !CanScan);
                builder.AddContent(66, isScanning ? "Scanning..." : "Scan");
                builder.CloseElement();
                builder.CloseElement();

                if (IsCustomSubnet)
                {
                    builder.OpenElement(67, "div");
                    builder.AddAttribute(68, "style", "margin-top:0.5rem; font-size:0.8rem; color:#666;");
                    // Blank text falls through here. Its host count is 0, so it reaches the final
                    // branch and shows the format hint instead of an error.
                    if (!string.IsNullOrWhiteSpace(customSubnetCidr) && customSubnetError != null)
                    {
                        builder.OpenElement(69, "span");
                        builder.AddAttribute(70, "style", "color:#c62828;");
                        builder.AddContent(71, customSubnetError);
                        builder.CloseElement();
                    }
                    else if (customSubnetHostCount > 0)
                    {
                        builder.OpenElement(72, "span");
                        builder.AddContent(73, customSubnetHostCount);
                        builder.AddContent(74, " address");
                        // Pluralises the count: 1 gives "address"; 2 or 65534 give "addresses".
                        builder.AddContent(75, customSubnetHostCount == 1 ? "" : "es");
                        builder.AddMarkupContent(76, " to scan.\n");
                        // Above 1024, so a /22 (1022 hosts) shows no warning but a /21 (2046
                        // hosts) does.
                        if (customSubnetHostCount > 1024)
                        {
                            builder.AddMarkupContent(77, "<b>That is a large sweep and may take a while.</b>");
                        }
                        builder.AddMarkupContent(78, " This machine must already have a route to that subnet &mdash; scanning"
                            + " uses ordinary TCP connections to port 80, so anything a browser on this"
                            + " machine could reach is reachable here too.\n");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(79, "<span>Enter a subnet in CIDR form, e.g. <code>192.168.5.0/24</code>. Prefix /16 to /30.</span>");
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();

                // Stays visible while the scan runs and after it, as long as scanStatus is
                // non-empty. When StartScan's background task finishes it clears the status, which
                // hides this block.
                if (isScanning || !string.IsNullOrEmpty(scanStatus))
                {
                    builder.OpenElement(80, "div");
                    builder.AddAttribute(81, "class", "scan-progress");
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "scan-progress-bar");
                    builder.OpenElement(84, "div");
                    builder.AddAttribute(85, "class", "scan-progress-fill");
                    // Integer percent of addresses done. For example, 50 of 254 gives 19.68, which
                    // becomes width:19%. A zero total, before the first progress report, shows an
                    // empty bar.
                    builder.AddAttribute(86, "style", "width:" + (scanTotal > 0 ? (int)(100d * scanDone / scanTotal) : 0) + "%");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(87, "\n");
                    builder.OpenElement(88, "span");
                    builder.AddAttribute(89, "class", "scan-progress-text");
                    builder.AddContent(90, scanStatus);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                if (scanResults != null)
                {
                    builder.OpenElement(91, "div");
                    builder.AddAttribute(92, "class", "scan-results");
                    builder.OpenElement(93, "div");
                    builder.AddAttribute(94, "class", "scan-results-header");
                    builder.OpenElement(95, "h3");
                    builder.AddContent(96, "Found ");
                    builder.AddContent(97, scanResults.Count);
                    builder.AddContent(98, " device(s) on network");
                    builder.CloseElement();
                    builder.AddMarkupContent(99, "\n");
                    builder.OpenElement(100, "button");
                    builder.AddAttribute(101, "class", "btn-link");
                    // Dismiss only drops the results list. A later scan or Select builds a fresh
                    // one.
                    builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { scanResults = null; }));
                    builder.AddContent(103, "Dismiss");
                    builder.CloseElement();
                    builder.CloseElement();

                    if (scanResults.Count == 0)
                    {
                        builder.AddMarkupContent(104, "<p style=\"color:#888;\">No TV2 devices found on the network.</p>");
                    }
                    else
                    {
                        builder.OpenElement(105, "table");
                        builder.AddAttribute(106, "class", "data-table");
                        builder.AddMarkupContent(107, "<thead><tr><th>IP Address</th>\n<th>Serial</th>\n<th>Type</th>\n<th>Firmware</th>\n<th></th></tr></thead>\n");
                        builder.OpenElement(108, "tbody");
                        // The foreach variable is a new one on each pass, so each row's Select
                        // lambda keeps its own address rather than the last row's.
                        foreach (var r in scanResults)
                        {
                            builder.OpenElement(109, "tr");
                            builder.OpenElement(110, "td");
                            builder.AddContent(111, r.IPAddress);
                            builder.CloseElement();
                            builder.AddMarkupContent(112, "\n");
                            builder.OpenElement(113, "td");
                            builder.AddContent(114, r.SerialNumber);
                            builder.CloseElement();
                            builder.AddMarkupContent(115, "\n");
                            builder.OpenElement(116, "td");
                            builder.AddContent(117, r.DeviceType);
                            builder.CloseElement();
                            builder.AddMarkupContent(118, "\n");
                            builder.OpenElement(119, "td");
                            builder.AddContent(120, r.Firmware);
                            builder.CloseElement();
                            builder.AddMarkupContent(121, "\n");
                            builder.OpenElement(122, "td");
                            builder.AddAttribute(123, "class", "table-actions");
                            // Devices the scan marks as already registered get a label instead of
                            // a Select button, so they cannot be chosen for a second registration
                            // from here.
                            if (r.AlreadyRegistered)
                            {
                                builder.AddMarkupContent(124, "<span style=\"color:#4caf50; font-size:0.85rem;\">Registered</span>");
                            }
                            else
                            {
                                builder.OpenElement(125, "button");
                                builder.AddAttribute(126, "class", "btn-primary btn-sm");
                                builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectScanned(r.IPAddress)));
                                builder.AddContent(128, "Select");
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
            }

            // Step 2 edits the device object in place. Nothing is stored until SaveDevice, and
            // Back keeps the edits in memory for as long as the page stays open.
            if (step == 2 && device != null)
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "form-card");

                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "device-info-summary");
                builder.OpenElement(133, "span");
                builder.AddMarkupContent(134, "<strong>Serial:</strong> ");
                builder.AddContent(135, device.SerialNumber);
                builder.CloseElement();
                builder.AddMarkupContent(136, "\n");
                builder.OpenElement(137, "span");
                builder.AddMarkupContent(138, "<strong>Type:</strong> ");
                builder.AddContent(139, device.DeviceType);
                builder.CloseElement();
                builder.AddMarkupContent(140, "\n");
                builder.OpenElement(141, "span");
                builder.AddMarkupContent(142, "<strong>Firmware:</strong> ");
                builder.AddContent(143, device.Firmware);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(144, "\n\n");

                builder.OpenElement(145, "div");
                builder.AddAttribute(146, "class", "form-group");
                builder.AddMarkupContent(147, "<label>Device Name <span class=\"form-hint\">(max 50 chars)</span></label>\n");
                builder.OpenComponent<InputText>(148);
                builder.AddComponentParameter(149, "class", "form-input");
                builder.AddComponentParameter(150, "maxlength", "50");
                builder.AddComponentParameter(151, "placeholder", "e.g. Freezer 1");
                // The maxlength values on these inputs only limit typing in the browser.
                // SaveDevice's ValidateLabel checks the name and location lengths again on the
                // server.
                builder.AddComponentParameter(152, "Value", device.DeviceName);
                builder.AddComponentParameter(153, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { device!.DeviceName = value; }));
                builder.AddComponentParameter(154, "ValueExpression", (Expression<Func<string>>)(() => device!.DeviceName));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(155, "\n");

                builder.OpenElement(156, "div");
                builder.AddAttribute(157, "class", "form-group");
                builder.AddMarkupContent(158, "<label>Location <span class=\"form-hint\">(optional, max 100 chars)</span></label>\n");
                builder.OpenComponent<InputText>(159);
                builder.AddComponentParameter(160, "class", "form-input");
                builder.AddComponentParameter(161, "maxlength", "100");
                builder.AddComponentParameter(162, "placeholder", "e.g. Building A — Server Room");
                builder.AddComponentParameter(163, "Value", device.Location);
                builder.AddComponentParameter(164, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { device!.Location = value; }));
                builder.AddComponentParameter(165, "ValueExpression", (Expression<Func<string>>)(() => device!.Location));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(166, "\n");

                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "form-group");
                builder.AddMarkupContent(169, "<label>Custom Alarm Email Note <span class=\"form-hint\">(optional, max 500 chars)</span></label>\n");
                builder.OpenComponent<InputTextArea>(170);
                builder.AddComponentParameter(171, "class", "form-input");
                builder.AddComponentParameter(172, "maxlength", "500");
                builder.AddComponentParameter(173, "rows", "3");
                builder.AddComponentParameter(174, "placeholder", "Appended to alarm emails for this device. Example: \"Call the stockroom at x5421 if no one acknowledges within 10 minutes.\"");
                builder.AddComponentParameter(175, "Value", device.CustomEmailNote);
                builder.AddComponentParameter(176, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { device!.CustomEmailNote = value; }));
                builder.AddComponentParameter(177, "ValueExpression", (Expression<Func<string>>)(() => device!.CustomEmailNote));
                builder.CloseComponent();
                builder.CloseElement();

                // Only sensors without RemovedAt get an editable name. Each input writes directly
                // into its sensor object inside device, which AuditSnapshot later reads per port.
                foreach (var sensor in device.Sensors.Where(s => !s.RemovedAt.HasValue))
                {
                    builder.OpenElement(178, "div");
                    builder.AddAttribute(179, "class", "form-group");
                    builder.OpenElement(180, "label");
                    builder.AddContent(181, "Port ");
                    builder.AddContent(182, sensor.PortNumber);
                    builder.AddMarkupContent(183, " — Sensor Name ");
                    builder.AddMarkupContent(184, "<span class=\"form-hint\">(max 24 chars)</span>");
                    builder.CloseElement();
                    builder.AddMarkupContent(185, "\n");
                    builder.OpenComponent<InputText>(186);
                    builder.AddComponentParameter(187, "class", "form-input");
                    builder.AddComponentParameter(188, "maxlength", "24");
                    builder.AddComponentParameter(189, "Value", sensor.SensorName);
                    builder.AddComponentParameter(190, "ValueChanged",
                        EventCallback.Factory.Create<string>(this, value => { sensor.SensorName = value; }));
                    builder.AddComponentParameter(191, "ValueExpression", (Expression<Func<string>>)(() => sensor.SensorName));
                    builder.CloseComponent();
                    builder.AddMarkupContent(192, "\n");
                    builder.OpenElement(193, "span");
                    builder.AddAttribute(194, "class", "form-hint");
                    foreach (var channel in sensor.Channels)
                    {
                        builder.OpenElement(195, "span");
                        builder.AddAttribute(196, "class", "channel-badge");
                        builder.AddContent(197, channel.ChannelType);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Removed sensors are listed read-only with their own serial and removal time.
                // They are still part of device.Sensors, so they are passed to the save with the
                // rest.
                var removedSensors = device.Sensors.Where(s => s.RemovedAt.HasValue).ToList();
                if (removedSensors.Any())
                {
                    builder.OpenElement(198, "div");
                    builder.AddAttribute(199, "style", "margin-top:0.5rem; padding-top:0.5rem; border-top:1px solid #e0e0e0;");
                    builder.AddMarkupContent(200, "<span style=\"font-size:0.85rem; color:#999;\">Removed sensors (historical data preserved):</span>");
                    foreach (var removed in removedSensors)
                    {
                        builder.OpenElement(201, "div");
                        builder.AddAttribute(202, "style", "font-size:0.85rem; color:#999; padding:0.25rem 0;");
                        builder.AddMarkupContent(203, "\nPort ");
                        builder.AddContent(204, removed.PortNumber);
                        builder.AddMarkupContent(205, " — ");
                        builder.AddContent(206, removed.SensorName);
                        builder.AddContent(207, " (");
                        builder.AddContent(208, removed.SerialNumber);
                        builder.AddMarkupContent(209, ")\n");
                        builder.OpenElement(210, "span");
                        builder.AddAttribute(211, "style", "font-size:0.8em;");
                        builder.AddContent(212, "removed ");
                        // Formatted with the server's current culture. A null RemovedAt cannot
                        // reach here because the list was filtered on HasValue.
                        builder.AddContent(213, removed.RemovedAt?.ToString("MMM d, yyyy HH:mm"));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(error))
                {
                    builder.OpenElement(214, "div");
                    builder.AddAttribute(215, "class", "login-error");
                    builder.AddContent(216, error);
                    builder.CloseElement();
                }

                builder.OpenElement(217, "div");
                builder.AddAttribute(218, "class", "form-actions");
                builder.OpenElement(219, "button");
                builder.AddAttribute(220, "class", "btn-secondary");
                // Back only changes step. device, the edits and ipAddress all stay, so Connect on
                // step 1 probes again and replaces device with a fresh result.
                builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { step = 1; }));
                builder.AddContent(222, "Back");
                builder.CloseElement();
                // Refresh exists only when editing. It re-reads the device at ipAddress through
                // ProbeDevice, which keeps the name and location typed here.
                if (IsEdit)
                {
                    builder.OpenElement(223, "button");
                    builder.AddAttribute(224, "class", "btn-secondary");
                    builder.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ProbeDevice));
                    builder.AddAttribute(226, "disabled", isProbing);
                    builder.AddContent(227, isProbing ? "Refreshing..." : "Refresh from Device");
                    builder.CloseElement();
                }
                builder.OpenElement(228, "button");
                builder.AddAttribute(229, "class", "btn-primary btn-sm");
                builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDevice));
                builder.AddAttribute(231, "disabled", isSaving);
                // Nested conditional: "Saving..." while a save is in flight, otherwise "Update"
                // when editing and "Register" when adding.
                builder.AddContent(232, isSaving ? "Saving..." : IsEdit ? "Update" : "Register");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Accepts "a.b.c.d/n" with n from 16 to 30 and returns the network address, the mask and
        /// the usable host count, which excludes the network and broadcast addresses. On any
        /// failure it returns false with a message for the user, and network and mask stay null.
        /// </summary>
        private static bool TryParseCidr(string? text, out IPAddress? network,
            out IPAddress? mask, out int hostCount, out string? error)
        {
            // All out values are set before any early return, so callers that discard some of
            // them, as the two properties do, still get defined defaults.
            network = mask = null;
            hostCount = 0;
            error = null;

            if (string.IsNullOrWhiteSpace(text)) { error = "Enter a subnet, e.g. 192.168.5.0/24."; return false; }

            var parts = text.Trim().Split('/');
            if (parts.Length != 2) { error = "Use CIDR form with a prefix length, e.g. 192.168.5.0/24."; return false; }

            // Restricts the address to IPv4. Note that IPAddress.TryParse also accepts short forms
            // such as "10.1" as IPv4.
            if (!IPAddress.TryParse(parts[0], out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            { error = $"'{parts[0]}' is not an IPv4 address."; return false; }

            if (!int.TryParse(parts[1], out var prefix)) { error = $"'{parts[1]}' is not a prefix length."; return false; }

            // /16 caps the sweep at 65,534 hosts — enough for any real network,
            // small enough that the concurrency cap still finishes in a minute
            // or two. A wider prefix would mean tens of millions of probes.
            if (prefix < 16 || prefix > 30)
            { error = prefix < 16 ? $"/{prefix} covers too many addresses to scan. Use /16 or narrower." : $"/{prefix} has no usable host addresses. Use /30 or wider."; return false; }

            // Builds the mask from the prefix: /24 shifts 0xFFFFFFFF left by 8, giving 0xFFFFFF00,
            // which is 255.255.255.0. The range check above keeps the prefix between 16 and 30.
            var bits = prefix == 0 ? 0 : 0xFFFFFFFFu << (32 - prefix);
            var value = BitConverter.ToUInt32(address.GetAddressBytes().Reverse().ToArray(), 0);
            // Clearing the host bits gives the network: 0xC0A8054D & 0xFFFFFF00 = 0xC0A80500,
            // which is 192.168.5.0. Any host address inside the subnet is therefore accepted and
            // normalised.
            var networkValue = value & bits;

            // The reverse byte flip turns the numbers back into network-order IPAddress values.
            network = new IPAddress(BitConverter.GetBytes(networkValue).Reverse().ToArray());
            mask = new IPAddress(BitConverter.GetBytes(bits).Reverse().ToArray());
            // ~bits is the host part plus one: /24 gives 255, so 254 hosts; /30 gives 3, so 2
            // hosts; /16 gives 65535, so 65534 hosts.
            hostCount = (int)(~bits) - 1;
            return true;
        }

        /// <summary>
        /// Runs once per page load. Every branch after the role check sets up step 1 or step 2
        /// before the first full render of the form.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var authState = await AuthState;
            // A missing user or a missing Admin role both redirect. The return keeps the rest of
            // initialisation from running for that visit.
            if (authState.User?.IsInRole("Admin") != true)
            {
                Nav.NavigateTo("/devices");
                return;
            }

            // Read before either branch, so a first-install auto scan and the subnet dropdown both
            // see the server's interfaces.
            subnets = DeviceManagementService.GetAllSubnets();

            if (IsEdit)
            {
                // An unknown serial leaves device null and step at 1. The edit page then shows the
                // address form, with nothing to edit and no error.
                // The form edits a copy, so what is typed reaches the running device only on Save.
                device = DeviceMgr.GetDevice(SerialNumber!) is { } live ? TViewDeviceDatabase.Copy(live) : null;
                if (device != null)
                {
                    // The stored address seeds step 1, so Back followed by Connect, or Refresh
                    // from Device, probes the address on record.
                    ipAddress = device.IPAddress;
                    step = 2;
                    auditBefore = AuditSnapshot(device);
                }
            }
            else
            {
                // Pre-populated from a scan result's "Register" link.
                var uri = Nav.ToAbsoluteUri(Nav.Uri);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                var ip = query["ip"];
                if (!string.IsNullOrEmpty(ip))
                {
                    ipAddress = ip;
                    // Awaited, so a successful probe lands the page directly on step 2 and a
                    // failed one shows step 1 with the error.
                    await ProbeDevice();
                }
                else if (DeviceMgr.GetAllDevices().Count == 0 && subnets.Count > 0)
                {
                    // First device on a fresh install: go find it rather than
                    // making the operator hunt for the serial sticker.
                    StartScan();
                }
            }
        }

        // ----- LAN scan -----

        private void StartScan()
        {
            // Normally the subnet is derived from a NIC the server is on. A
            // typed one is for hosts on a network this machine isn't attached
            // to (the common case in EC2), where there is no local NIC to ask.
            IPAddress scanAddress;
            IPAddress scanMask;
            string label;
            if (IsCustomSubnet)
            {
                // The local error shadows the field, hence this.error below: the message shows in
                // step 1's error box and no scan starts.
                if (!TryParseCidr(customSubnetCidr, out var network, out var mask, out _, out var error))
                {
                    this.error = error;
                    return;
                }
                scanAddress = network!;
                scanMask = mask!;
                label = customSubnetCidr!.Trim();
            }
            else
            {
                // Guards the index into subnets. With an empty list IsCustomSubnet is normally
                // true already, so this branch is reached mostly through a direct call.
                if (subnets.Count == 0) return;
                var (subnetName, network, mask) = subnets[selectedSubnetIndex];
                scanAddress = network;
                scanMask = mask;
                label = $"{subnetName} — {network}/{GetCidr(mask)}";
            }

            // All scan state is reset before the background task starts, so the first render after
            // this method already shows the progress block and hides old results.
            isScanning = true;
            scanDone = 0;
            scanTotal = 0;
            scanStatus = $"Starting scan of {label}...";
            scanResults = null;
            error = null;

            // Fire and forget: StartScan returns at once, so the UI keeps responding while
            // DeviceManagementService.ScanSubnet sweeps on a thread-pool thread.
            _ = Task.Run(async () =>
            {
                // The callback receives phase, done, total and a detail string. It writes the
                // counters and status directly, and each call also schedules a re-render.
                var found = await DeviceMgr.ScanSubnet(scanAddress, scanMask,
                    (phase, done, total, detail) =>
                    {
                        scanDone = done;
                        scanTotal = total;
                        // Phase 1 counts addresses swept and phase 2 counts hosts with port 80
                        // open, with the detail appended. Any other phase keeps the previous
                        // status text.
                        scanStatus = (phase == 1)
                            ? $"Scanning {done} / {total} addresses..."
                            : (phase == 2) ? $"Probing {done} / {total} hosts with port 80 open...{detail}" : scanStatus;
                        // The callback runs off the component's dispatcher, so the render is
                        // marshalled through InvokeAsync. It is not awaited, so progress reports
                        // do not wait on rendering.
                        _ = InvokeAsync(StateHasChanged);
                    });

                // Setting results, clearing isScanning and emptying the status together swap the
                // progress block for the results table in the next render.
                scanResults = found;
                isScanning = false;
                scanStatus = "";
                await InvokeAsync(StateHasChanged);
            });
        }

        private static int GetCidr(IPAddress mask)
        {
            int cidr = 0;
            foreach (var b in mask.GetAddressBytes())
            {
                for (int bit = 7; bit >= 0; bit--)
                {
                    if ((b & (1 << bit)) != 0) cidr++;
                    else return cidr;
                }
            }
            return cidr;
        }

        /// <summary>
        /// A row's Select button: it drops the result list and probes that address, so a success
        /// goes straight to step 2.
        /// </summary>
        private async Task SelectScanned(string ip)
        {
            ipAddress = ip;
            scanResults = null;
            await ProbeDevice();
        }

        // ----- Probe + save -----

        private async Task ProbeDevice()
        {
            error = null;
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                error = "IP address is required.";
                return;
            }

            // The explicit StateHasChanged shows "Connecting..." and disables the buttons before
            // the probe's await begins.
            isProbing = true;
            StateHasChanged();

            // Leading zeros are stripped from each octet so that "192.168.1.010"
            // and "192.168.1.10" name the same device.
            var normalizedIp = string.Join(".", ipAddress.Trim().Split('.').Select(o => o.TrimStart('0') is { Length: 0 } ? "0" : o.TrimStart('0')));
            // The probe runs on the thread pool. The serial being edited is passed only in edit
            // mode and null when registering, and the port is always the fixed constant.
            var result = await Task.Run(() => DeviceMgr.ProbeDevice(normalizedIp, port, IsEdit ? SerialNumber : null));
            if (result.Success)
            {
                // On a refresh while editing, the name and location already on the form are
                // carried onto the freshly probed device before it replaces the old one.
                if (IsEdit && device != null)
                {
                    result.Device!.DeviceName = device.DeviceName;
                    result.Device.Location = device.Location;
                }
                // The probed device becomes the editing target. Sensor names and everything else
                // in it come from the probe result.
                device = result.Device;
                step = 2;
            }
            else
            {
                error = result.Error;
            }
            // isProbing is cleared on both paths, success or failure. The framework re-renders
            // after the awaited handler completes.
            isProbing = false;
        }

        /// <summary>
        /// Returns the first problem found, length before characters, or null. A null value passes
        /// both checks.
        /// </summary>
        private string? ValidateLabel(string? value, string fieldName, int maxLen)
        {
            if (value != null && value.Length > maxLen)
                return $"{fieldName} must be {maxLen} characters or fewer.";
            if (value != null && InvalidChars.IsMatch(value))
                return $"{fieldName} contains invalid characters. Avoid < > \" ' / \\ : * ? |";
            return null;
        }

        /// <summary>
        /// Runs on step 2, where device is non-null. A failed validation or save leaves the page in
        /// place with an error, and a success always ends by navigating to the device list.
        /// </summary>
        private async Task SaveDevice()
        {
            // Clears any earlier message so a passing save does not keep showing an old one.
            error = null;

            // Default a blank name to the serial number.
            if (string.IsNullOrWhiteSpace(device!.DeviceName))
                device.DeviceName = device.SerialNumber;

            // Name and location are checked in that order, and only the first failure is shown.
            var nameError = ValidateLabel(device.DeviceName, "Device Name", 50);
            if (nameError != null) { error = nameError; return; }
            var locError = ValidateLabel(device.Location, "Location", 100);
            if (locError != null) { error = locError; return; }

            // Rendered immediately so Save shows "Saving..." and is disabled while the service
            // call is awaited.
            isSaving = true;
            StateHasChanged();

            // A null return means success. Any other value is a message for the user, shown on the
            // page.
            var saveError = await DeviceMgr.RegisterDeviceAsync(device!);
            if (saveError != null)
            {
                error = saveError;
                // Re-enables the button so the user can correct the problem and try again. On
                // success isSaving is never reset, because the page navigates away.
                isSaving = false;
                return;
            }

            // The save committed, so nothing below this point is allowed to
            // turn a success into an error — an uncaught exception would
            // strand the operator on this page afraid they'd lost the work.
            var authState = await AuthState;
            // May be null if the identity has no name. The user value is passed as-is to every
            // audit record below.
            var user = authState.User?.Identity?.Name;
            var target = $"{device!.DeviceName} ({device.SerialNumber})";

            // Taken after any defaulting above, so a name left blank is audited as the serial
            // number it was set to.
            var after = AuditSnapshot(device);
            // An edit whose starting snapshot is missing matches neither branch, so no audit entry
            // is written for it.
            if (IsEdit && auditBefore is not null)
            {
                // Only what actually changed, so the trail reads
                // "Port 2 name: 'Walk-in' → 'Walk-in Door'" rather than a wall
                // of unchanged fields under every edit.
                var changes = new List<(string label, object? before, object? after)>
                {
                    ("Name", auditBefore["Name"], after["Name"]),
                    ("Location", auditBefore["Location"], after["Location"]),
                    ("Address", auditBefore["Address"], after["Address"]),
                    ("Email note", auditBefore["Email note"], after["Email note"])
                };
                // Port rows are compared only for ports present after the save. A port new since
                // loading is compared against null from GetValueOrDefault.
                foreach (var key in after.Keys.Where(k => k.StartsWith("Port ")))
                    changes.Add((key + " name", auditBefore.GetValueOrDefault(key), after[key]));

                // AuditLog.Diff receives every (label, before, after) triple, and an entry is
                // recorded only when its result is non-empty, so a save with no changes leaves no
                // trace.
                var diff = AuditLog.Diff(changes.ToArray());
                if (diff.Length > 0)
                    AuditLog.Instance.Record(user, "device.edit", target, diff);
            }
            else if (!IsEdit)
            {
                int restored = 0;
                try
                {
                    // Returns how many archived alarms for this serial were brought back. It runs
                    // on the thread pool because the alarm database call is synchronous.
                    restored = await Task.Run(() => TViewAlarmDatabase.Instance.RestoreDevice(device.SerialNumber));
                }
                catch (Exception ex)
                {
                    // The registration itself is committed — don't turn a
                    // success into an error just because the alarm move failed.
                    AuditLog.Instance.Record(user, "device.register", target,
                        $"Archived alarms could NOT be restored ({ex.Message}); they remain in the archive");
                }

                AuditLog.Instance.Record(user, "device.register", target,
                    $"{after["Address"]}; location '{after["Location"]}'; {device.Sensors?.Count ?? 0} sensors"
                    + (restored > 0 ? $"; {restored:N0} archived alarms restored" : ""));
            }

            Nav.NavigateTo("/devices");
        }

        /// <summary>
        /// Flattens the audited fields into strings, with nulls becoming empty strings. Sensors are
        /// keyed "Port N", and removed sensors are included too, so when two sensors share a port
        /// number the later one in the list wins.
        /// </summary>
        private static Dictionary<string, string> AuditSnapshot(TViewDBDeviceInfo d)
        {
            var snapshot = new Dictionary<string, string>
            {
                ["Name"] = d.DeviceName ?? "",
                ["Location"] = d.Location ?? "",
                ["Address"] = $"{d.IPAddress}:{d.IPPort}",
                ["Email note"] = d.CustomEmailNote ?? ""
            };
            foreach (var sensor in d.Sensors ?? new List<TViewDBSensorInfo>())
                snapshot[$"Port {sensor.PortNumber}"] = sensor.SensorName ?? "";
            return snapshot;
        }

        /// <summary>
        /// Step 1's Cancel leaves the page without saving anything.
        /// </summary>
        private void GoBack() => Nav.NavigateTo("/devices");
    }
}

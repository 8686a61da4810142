/*
 * Defines the Tools → Options page whose properties Visual Studio's DialogPage shows in a property
 * grid and persists. The getters and setters normalize what users type, so readers never see a
 * blank URL, an out-of-range iteration count or a null key id. Connection settings cover the
 * backend URL, the approval mode and the iteration ceiling. Security settings cover
 * capability-token checks, unsigned-dev runs and a pinned key id. Two hidden derived properties
 * give other code ready-to-send forms: the approval mode's wire string and the URL without
 * trailing slashes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;

namespace BrariBex.VisualStudio
{
    /// <summary>
    /// VS Tools → Options → BrariBex → General. The hidden <see cref="DefaultApprovalModeWire"/> is the
    /// wire value of the selected approval mode.
    /// </summary>
    [Guid("7B2E5F4D-A06C-4DBE-8F51-4C6D8EAF2031")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class BrariBexOptionsPage : DialogPage
    {
        /// <summary>
        /// Category names group the properties under two headings in the property grid.
        /// </summary>
        private const string CategoryConnection = "Connection";
        private const string CategorySecurity = "Security";

        /// <summary>
        /// Public so other code can fall back to the same value; the DefaultValue attribute on
        /// BaseUrl must equal it for the grid to show the URL as unchanged.
        /// </summary>
        public const string DefaultBaseUrl = "http://localhost:7000";

        [Category(CategoryConnection)]
        [DisplayName("Backend URL")]
        [Description("Base URL of the AgenticAI backend (default http://localhost:7000). The agent's run_shell runs on THIS backend host, so for it to inspect/QA your open project the backend must run on the SAME machine as the project (use http://localhost:<port> when co-located).")]
        [DefaultValue(DefaultBaseUrl)]
        public string BaseUrl
        {
            // Blank or whitespace storage still reads as the default, so the getter never returns
            // an empty URL.
            get { return string.IsNullOrWhiteSpace(_baseUrl) ? DefaultBaseUrl : _baseUrl; }
            set { _baseUrl = string.IsNullOrWhiteSpace(value) ? DefaultBaseUrl : value.Trim(); }
        }
        private string _baseUrl = DefaultBaseUrl;

        /// <summary>
        /// There is no initializer, so the field starts at the enum's default value; the grid's
        /// default-value marker is Ask.
        /// </summary>
        private BrariBexApprovalMode _defaultApprovalMode;

        [Category(CategoryConnection)]
        [DisplayName("Default approval mode")]
        [Description("Ask: Asks before every edit and command. Auto: Auto can edit files and run commands inside your current project without asking. Changes outside the project, high-risk actions, and actions that require confirmation under your organization's policy will still ask for approval. Requests to check, review or verify are treated as read-only unless you explicitly ask BrariBex to make changes.")]
        [DefaultValue(BrariBexApprovalMode.Ask)]
        public BrariBexApprovalMode DefaultApprovalMode
        {
            get { return _defaultApprovalMode; }
            set { _defaultApprovalMode = value; }
        }

        /// <summary>
        /// The raw value is stored as set; the clamp is applied only when it is read.
        /// </summary>
        private int _maxIterations = 30;

        [Category(CategoryConnection)]
        [DisplayName("Max iterations")]
        [Description("Maximum agent reasoning steps per request (whole-run ceiling; each tool call consumes one). Low values can run out on reading/analysis before the agent edits the code. Default 30, max 40.")]
        [DefaultValue(30)]
        public int MaxIterations { get { return _maxIterations < 1 ? 1 : (_maxIterations > 40 ? 40 : _maxIterations); } set { _maxIterations = value; } }

        private bool _enforceCapabilityTokens = true;

        [Category(CategorySecurity)]
        [DisplayName("Enforce capability tokens")]
        [Description("Verify the backend-signed capability token before running each DELEGATED machine tool (Phase 3, Pillar 3). The token authorizes exactly one tool + args for this run; a missing/invalid/out-of-scope token is refused. Verified offline with the box PUBLIC key. Backward-compatible: an older backend that sends no tokens runs as before.")]
        [DefaultValue(true)]
        public bool EnforceCapabilityTokens
        {
            get { return _enforceCapabilityTokens; }
            set { _enforceCapabilityTokens = value; }
        }

        private bool _allowUnsignedDev = false;

        [Category(CategorySecurity)]
        [DisplayName("Allow unsigned (dev)")]
        [Description("Allow delegated tools to run when the backend has NO signing key (unsigned/dev box). Leave OFF in production — an unsigned server cannot prove least-privilege.")]
        [DefaultValue(false)]
        public bool AllowUnsignedDev
        {
            get { return _allowUnsignedDev; }
            set { _allowUnsignedDev = value; }
        }

        private string _pinnedKeyId = string.Empty;

        [Category(CategorySecurity)]
        [DisplayName("Pinned key ID")]
        [Description("Optional out-of-band pin: the box signing key_id you expect. If set, the client refuses to use a fetched key whose key_id differs (defeats key substitution in strict deployments). Leave empty for trust-on-first-use (dev).")]
        [DefaultValue("")]
        public string PinnedKeyId
        {
            // Null is handled on both sides: null stored or assigned reads back as empty, and
            // assigned values are trimmed so stray spaces from a paste are not kept.
            get { return _pinnedKeyId ?? string.Empty; }
            set { _pinnedKeyId = (value ?? string.Empty).Trim(); }
        }


        /// <summary>Wire value of <see cref="DefaultApprovalMode"/>.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string DefaultApprovalModeWire => _defaultApprovalMode == BrariBexApprovalMode.Auto ? "auto" : "ask";

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string NormalizedBaseUrl => BaseUrl.TrimEnd('/');
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;

namespace MileTo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// The main window. It creates every part once and joins them: the engine asks the brain (and
    /// the advertiser rules) what to block, every answer it gives is learned and listed, and the
    /// packet monitor's captured queries are answered through the engine.
    /// </summary>
    public class MainForm : Form
    {
        // The names exactly as Localizer compares them.
        private static readonly string[] Languages = new string[] { "English", "Français", "Español", "Русский", "Srpski", "中文", "日本語", "Tiếng Việt" };

        private readonly DomainRules rules = new DomainRules();
        private readonly GuardianMemory memory = new GuardianMemory();
        private readonly AdvertiserRuleStore advertisers = new AdvertiserRuleStore();
        private readonly DeviceProfileStore profiles = new DeviceProfileStore();
        private readonly PacketMonitor monitor = new PacketMonitor();
        private readonly GuardianBrain brain;
        private readonly DnsProxy dns;
        private readonly AdRescueController rescue;
        private readonly BlockHistory history;
        private readonly string gateway;
        private readonly string pcIp;
        private string language = "English";

        /// <summary>
        /// Controls whose Name is their Localizer key.
        /// </summary>
        private readonly List<Control> localized = new List<Control>();
        private ComboBox languageBox, targetBox, modeBox, autonomyBox;
        private TextBox nameBox;
        private RadioButton wholeHome;
        private CheckBox autoScan, adRescue;
        private Button scanButton;
        private Label status;
        private ListView live;

        public MainForm()
        {
            brain = new GuardianBrain(rules, memory);
            dns = new DnsProxy(rules);
            rescue = new AdRescueController(dns, rules);
            history = new BlockHistory(rules, memory);
            gateway = DetectGateway();
            pcIp = LocalAddress(gateway);

            Text = "MileTo Guardian";
            ClientSize = new Size(1040, 790);
            BackColor = Color.FromArgb(22, 26, 34);
            ForeColor = Color.White;
            BuildLayout();

            dns.BlockDecision = delegate(string domain)
            {
                // The brain's answer wins outright. Advertiser rules count only for domains that
                // are neither safe-protected nor on the allow list.
                return brain.ShouldBlock(domain) || (!rules.IsSafeProtected(domain) && !rules.IsAllowed(domain) && advertisers.IsBlocked(domain));
            };
            // Engine events arrive on the engine's threads, so each is queued onto the window
            // thread before any control is touched.
            dns.DnsEvent += delegate(string action, string domain) { OnUi(delegate { OnDns(action, domain); }); };
            monitor.Traffic += delegate(TrafficEvent e)
            {
                // The captured query is answered right here on the monitor's thread. Only the
                // listing waits for the window thread.
                dns.HandleCapturedQuery(e.DeviceIp, e.SourcePort, e.TransactionId, e.QueryType, e.Domain);
                OnUi(delegate { OnCaptured(e); });
            };
            rescue.RescueEvent += delegate(string action, string detail)
            {
                OnUi(delegate
                {
                    TrafficEvent e = new TrafficEvent();
                    e.Time = DateTime.Now;
                    e.Action = "RESCUE " + action;
                    e.Domain = detail;
                    // A null Tag keeps rescue rows out of ListedEvents and SelectedDomains, so
                    // they can never be picked as candidates or blocked.
                    AddRow(e).Tag = null;
                });
            };
            // Both are stopped so their threads and the port 53 sockets do not outlive the window.
            FormClosing += delegate { monitor.Stop(); dns.Stop(); };
            // This is the Windows Forms timer, so Tick runs on the window thread and UpdateStatus
            // can write to the label directly.
            Timer timer = new Timer();
            timer.Interval = 1000;
            timer.Tick += delegate { UpdateStatus(); };
            timer.Start();

            // Selecting the first saved target fires its SelectedIndexChanged, which loads that
            // profile into the brain.
            foreach (string ip in profiles.LoadAll().Keys) targetBox.Items.Add(ip);
            if (targetBox.Items.Count > 0) targetBox.SelectedIndex = 0;
            // This must come last: it fires Relabel, which needs every control built and the
            // engine and monitor created.
            languageBox.SelectedIndex = 0;
        }

        private string L(string key) { return Localizer.L(language, key); }
        private string Target { get { return targetBox.Text.Trim(); } }

        private void BuildLayout()
        {
            Caption("language", 20, 14, 110);
            languageBox = Place(new ComboBox(), "languages", 130, 14, 170, 28);
            languageBox.DropDownStyle = ComboBoxStyle.DropDownList;
            languageBox.Items.AddRange(Languages);
            // The stored language is the displayed name itself, which is why Languages must match
            // Localizer's spelling.
            languageBox.SelectedIndexChanged += delegate { language = languageBox.Text; Relabel(); };

            Caption("target", 20, 52, 180);
            targetBox = Place(new ComboBox(), "target_ip", 200, 52, 150, 28);
            targetBox.SelectedIndexChanged += delegate
            {
                DeviceProfile p = profiles.Get(Target);
                if (p == null) return;
                nameBox.Text = p.Name;
                modeBox.Text = p.Mode;
                autonomyBox.Text = p.Autonomy;
                ApplyProfile(p);
            };
            Place(new Label(), "name_label", 365, 58, 100, 22).Text = "DEVICE NAME";
            nameBox = Place(new TextBox(), "device_name", 465, 52, 150, 28);
            Place(new Label(), "mode_label", 630, 58, 55, 22).Text = "MODE";
            modeBox = Choice("mode", 685, 110, "NORMAL", "DISCOVERY", "PRIVACY", "HARDCORE");
            Place(new Label(), "autonomy_label", 805, 58, 85, 22).Text = "AUTONOMY";
            autonomyBox = Choice("autonomy", 890, 130, "CONSERVATIVE", "BALANCED", "AGGRESSIVE");
            autonomyBox.SelectedItem = "BALANCED";

            Command("save", 20, 90, 170, delegate { SaveTarget(); });
            RadioButton tvOnly = Place(new RadioButton(), "tv_only", 205, 96, 105, 24);
            tvOnly.Text = "TV ONLY";
            tvOnly.Checked = true;
            wholeHome = Place(new RadioButton(), "whole_home", 315, 96, 130, 24);
            wholeHome.Text = "WHOLE HOME";
            // The scope change goes to the engine at once, using whatever target text is showing
            // now.
            wholeHome.CheckedChanged += delegate { dns.SetScope(Target, pcIp, wholeHome.Checked); };
            Caption("dns_should", 460, 90, 170);
            Label address = Place(new Label(), "pc_address", 630, 96, 200, 22);
            address.Text = pcIp;
            address.Font = new Font(Font, FontStyle.Bold);

            Command("on", 20, 132, 190, delegate { TurnOn(); });
            Command("off", 220, 132, 160, delegate { dns.SetPrivacy(false); monitor.Stop(); Relabel(); });
            scanButton = Place(new Button(), "scan", 390, 132, 200, 34);
            scanButton.Click += delegate { ToggleScan(); };
            autoScan = Caption(new CheckBox(), "auto", 605, 132, 420);

            status = Place(new Label(), "status", 20, 176, 1000, 24);
            live = Place(new ListView(), "live", 20, 206, 1000, 330);
            live.View = View.Details;
            live.FullRowSelect = true;
            live.Columns.Add("TIME", 80);
            live.Columns.Add("ACTION", 170);
            live.Columns.Add("DOMAIN", 460);
            live.Columns.Add("CLASS", 170);
            live.Columns.Add("CONFIDENCE", 95);

            Command("block", 20, 548, 180, delegate { BlockSelected(); });
            Command("allow", 210, 548, 180, delegate { AllowSelected(); });
            Command("clear", 400, 548, 110, delegate { live.Items.Clear(); });
            Command("undo", 520, 548, 200, delegate { UndoLast(); });
            Command("ad_now", 730, 548, 290, delegate { AdJustAppeared(); }).BackColor = Color.FromArgb(145, 58, 58);
            adRescue = Caption(new CheckBox(), "ad_rescue", 20, 590, 420);

            Caption("instructions_title", 20, 620, 400);
            for (int step = 1; step <= 4; step++)
            {
                // The badge and caption share a top edge: for step 1, the badge sits at 622 + 34 =
                // 656, and the caption at 616 + 34 + 6 = 656.
                Place(new StepBadge(step), "badge_" + step, 20, 622 + step * 34, 24, 24);
                Caption("instruction_" + step, 52, 616 + step * 34, 960);
            }
        }

        private T Place<T>(T c, string name, int x, int y, int w, int h) where T : Control
        {
            c.Name = name;
            c.SetBounds(x, y, w, h);
            Controls.Add(c);
            return c;
        }

        private T Caption<T>(T c, string key, int x, int y, int w) where T : Control
        {
            // The 6-pixel drop lines a 24-high caption up with the 28- and 34-high controls in the
            // same row. Registering it here lets Relabel set its text.
            localized.Add(Place(c, key, x, y + 6, w, 24));
            return c;
        }

        private Label Caption(string key, int x, int y, int w) { return Caption(new Label(), key, x, y, w); }

        private Button Command(string key, int x, int y, int w, EventHandler click)
        {
            Button b = Place(new Button(), key, x, y, w, 34);
            b.FlatStyle = FlatStyle.Flat;
            b.Click += click;
            localized.Add(b);
            return b;
        }

        private ComboBox Choice(string name, int x, int w, params string[] items)
        {
            ComboBox box = Place(new ComboBox(), name, x, 52, w, 28);
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.Items.AddRange(items);
            box.SelectedIndex = 0;
            return box;
        }

        private void Relabel()
        {
            foreach (Control c in localized)
            {
                // The control's Name is its Localizer key, so renaming a control changes which
                // text it gets.
                c.Text = L(c.Name);
                if (c is Button) ButtonStyler.Apply((Button)c, language);
            }
            // The scan button is left out of localized because its key depends on whether the
            // monitor is running.
            scanButton.Text = L(monitor.Running ? "stop_scan" : "start_scan");
            ButtonStyler.Apply(scanButton, language);
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // There are three states: engine stopped, running with privacy on, and running with
            // privacy off.
            string state = !dns.Running ? L("status_engine_off") : dns.PrivacyOn ? L("status_on") : L("status_off");
            status.Text = state + " | " + dns.CorePath + " | in " + dns.NativeReceiveCount + " + " + dns.SyntheticReceiveCount + " / out " + dns.ResponseSendCount
                + " | rescue blocks " + dns.RescueBlockCount + " | " + memory.BackendName + " | advertiser rules " + advertisers.Count;
        }

        /// <summary>
        /// Engine and monitor events come from their own threads; the window may already be gone.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            // BeginInvoke throws InvalidOperationException when the window handle does not exist.
            // The event is then dropped.
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        private void SaveTarget()
        {
            IPAddress parsed;
            // IPAddress.TryParse also accepts short forms such as "10.1" and IPv6 text. Requiring
            // four dotted parts limits the target to a full IPv4 address.
            if (Target.Split('.').Length != 4 || !IPAddress.TryParse(Target, out parsed))
            {
                MessageBox.Show(L("invalid_ip"), "Guardian");
                return;
            }
            byte last = parsed.GetAddressBytes()[3];
            if (last == 0 || last == 255)
            {
                MessageBox.Show(Target + " " + L("broadcast"), "Guardian");
                return;
            }
            DeviceProfile p = new DeviceProfile();
            p.Ip = parsed.ToString();
            p.Name = nameBox.Text.Trim();
            p.Mode = modeBox.Text;
            p.Autonomy = autonomyBox.Text;
            profiles.Save(p);
            // The list holds the parsed form, the same text used as the profile's Ip, so a target
            // saved twice is listed once.
            if (!targetBox.Items.Contains(p.Ip)) targetBox.Items.Add(p.Ip);
            ApplyProfile(p);
            MessageBox.Show(L("target_saved") + " " + p.Ip, "Guardian");
        }

        private void ApplyProfile(DeviceProfile p)
        {
            // A blank device name falls back to the IP, so the brain always has a non-empty name
            // to record events under.
            brain.DeviceName = string.IsNullOrWhiteSpace(p.Name) ? p.Ip : p.Name;
            brain.Mode = p.Mode;
            brain.Autonomy = p.Autonomy;
            brain.LoadPersisted();
        }

        private void TurnOn()
        {
            try
            {
                // On a running engine this only turns privacy on and updates the scope.
                dns.Start(Target, pcIp, gateway, true, wholeHome.Checked);
            }
            catch (Exception)
            {
                // Any failure to start is reported as port 53 being taken or another engine
                // running.
                MessageBox.Show(L("port53") + "\r\n" + L("other_engine"), "Guardian");
                return;
            }
            // Auto scan only ever starts the monitor. ToggleScan would stop a running one.
            if (autoScan.Checked && !monitor.Running) ToggleScan();
            UpdateStatus();
        }

        private void ToggleScan()
        {
            if (monitor.Running) monitor.Stop();
            else
            {
                try { monitor.Start(Target, pcIp, wholeHome.Checked); }
                catch (Exception) { MessageBox.Show(L("active_scan_error"), "Guardian"); }
            }
            // Relabel runs even after a failed start, so the button text always follows
            // monitor.Running.
            Relabel();
        }

        private void OnDns(string action, string domain)
        {
            TrafficEvent e = new TrafficEvent();
            e.Time = DateTime.Now;
            e.Domain = domain;
            e.QueryType = "DNS";
            e.Source = "ENGINE";
            e.DeviceIp = Target;
            e.Action = action;
            // Error events carry an exception name in place of a domain: they are only listed.
            if (!action.StartsWith("BLOCK") && !action.StartsWith("ALLOW") && !action.StartsWith("PASS"))
            {
                AddRow(e).Tag = null;
                return;
            }
            // A query counts as ad-time evidence only while the current time is before the brain's
            // ad window end.
            bool adWindow = DateTime.Now < brain.AdWindowUntil;
            DomainIntel d = brain.Observe(domain, adWindow, "DNS " + action);
            e.Classification = d.Classification;
            e.Confidence = d.Confidence;
            // Within one event, a domain is either newly auto-blocked or rolled back, never both.
            // Auto-blocking skips domains already auto-blocked.
            if (!d.AutoBlocked && brain.ShouldAutoBlock(domain)) brain.MarkAutoBlocked(domain);
            else if (brain.ShouldAutoRollback(domain)) brain.MarkRolledBack(domain);
            if (action.StartsWith("BLOCK"))
                rescue.ObserveBlockedAd(domain, d.Confidence, Target, adWindow, rules.IsHighAd(domain) || advertisers.IsBlocked(domain), adRescue.Checked);
            memory.SaveEvent(e, brain.DeviceName);
            AddRow(e);
        }

        private void OnCaptured(TrafficEvent e)
        {
            e.Action = e.Source;
            // "(DNS response)" marks captured responses with no domain. These are not classified,
            // and they are excluded from selection and ad candidates.
            if (e.Domain != "(DNS response)")
            {
                // The brain is only looked up here. Observing is done in OnDns.
                DomainIntel d = brain.Get(e.Domain);
                e.Classification = d.Classification;
                e.Confidence = d.Confidence;
            }
            memory.SaveEvent(e, brain.DeviceName);
            AddRow(e);
        }

        private ListViewItem AddRow(TrafficEvent e)
        {
            // A confidence of 0 or less leaves the column blank instead of showing "0%".
            ListViewItem item = new ListViewItem(new string[] { e.Time.ToString("HH:mm:ss"), e.Action, e.Domain, e.Classification, e.Confidence > 0 ? e.Confidence + "%" : "" });
            item.Tag = e;
            live.Items.Add(item).EnsureVisible();
            return item;
        }

        private List<TrafficEvent> ListedEvents(DateTime cutoff)
        {
            List<TrafficEvent> events = new List<TrafficEvent>();
            foreach (ListViewItem item in live.Items)
            {
                TrafficEvent e = item.Tag as TrafficEvent;
                // Rows with no TrafficEvent tag (errors and rescue rows) are skipped. The cutoff
                // itself is included.
                if (e != null && e.Time >= cutoff) events.Add(e);
            }
            return events;
        }

        private List<string> SelectedDomains()
        {
            List<string> domains = new List<string>();
            foreach (ListViewItem item in live.SelectedItems)
            {
                TrafficEvent e = item.Tag as TrafficEvent;
                // Each domain appears once, however many of its rows are selected. An empty result
                // also shows the message, so callers just return.
                if (e != null && e.Domain != "(DNS response)" && !domains.Contains(e.Domain)) domains.Add(e.Domain);
            }
            if (domains.Count == 0) MessageBox.Show(L("select_row"), "Guardian");
            return domains;
        }

        private void BlockSelected()
        {
            List<string> domains = SelectedDomains();
            if (domains.Count == 0) return;
            foreach (string d in domains) { rules.AddBlock(d); brain.MarkManualBlocked(d); }
            // Only blocks are recorded in history, so Undo last never reverts an allow.
            history.Record("BLOCK", brain.DeviceName, domains, "Block selected");
            MessageBox.Show(L("multi_block_result") + "\r\n" + string.Join("\r\n", domains.ToArray()), "Guardian");
        }

        private void AllowSelected()
        {
            List<string> domains = SelectedDomains();
            if (domains.Count == 0) return;
            foreach (string d in domains) { rules.AddAllow(d); brain.MarkUnblocked(d, "Allow selected"); }
            MessageBox.Show(L("multi_allow_result") + "\r\n" + string.Join("\r\n", domains.ToArray()), "Guardian");
        }

        private void UndoLast()
        {
            history.UndoLast(brain.DeviceName);
            // LastUndone is read after UndoLast, so the brain is told about exactly the domains
            // just reverted.
            foreach (string d in history.LastUndone) brain.MarkUnblocked(d, "Undo last block");
            MessageBox.Show(L("undo") + "\r\n" + string.Join("\r\n", history.LastUndone.ToArray()), "Guardian");
        }

        private void AdJustAppeared()
        {
            // The window covers the last 30 seconds. Pressed at 20:15:40, it looks at rows listed
            // from 20:15:10 on.
            DateTime cutoff = DateTime.Now.AddSeconds(-30);
            List<TrafficEvent> recent = ListedEvents(cutoff);
            // Evidence is marked over every recent row, including protected domains that the
            // candidate list then drops.
            brain.MarkAdEvidence(recent, cutoff);
            List<TrafficEvent> candidates = recent.FindAll(delegate(TrafficEvent e) { return e.Domain != "(DNS response)" && !rules.IsSafeProtected(e.Domain); });
            if (candidates.Count == 0)
            {
                MessageBox.Show(L("no_candidates"), "Guardian");
                return;
            }
            // High-confidence ad domains first.
            candidates.Sort(delegate(TrafficEvent a, TrafficEvent b) { return b.Confidence.CompareTo(a.Confidence); });
            using (CandidateForm form = new CandidateForm(candidates, language))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                foreach (string d in form.SelectedDomains) { rules.AddBlock(d); brain.MarkManualBlocked(d); }
                // An advertiser rule is stored only when a subject was entered. The blocks above
                // apply either way.
                if (form.AdvertiserSubject.Length > 0) advertisers.Add(form.AdvertiserSubject, form.SelectedDomains);
                history.Record("AD JUST APPEARED", brain.DeviceName, form.SelectedDomains, "Advertiser: " + form.AdvertiserSubject);
                // Rescue runs after the blocks are in the rules, with the same selected domains.
                rescue.ManualRescue(form.SelectedDomains, Target, adRescue.Checked);
            }
            UpdateStatus();
        }

        private static string DetectGateway()
        {
            // A configured gateway always overrides detection.
            if (!string.IsNullOrWhiteSpace(ConfigStore.Gateway)) return ConfigStore.Gateway;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (GatewayIPAddressInformation g in nic.GetIPProperties().GatewayAddresses)
                    if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) return g.Address.ToString();
            }
            // The result is empty when no interface qualifies.
            return "";
        }

        /// <summary>
        /// The address the LAN reaches this PC on: the local end of a socket aimed at the gateway.
        /// </summary>
        private static string LocalAddress(string gateway)
        {
            // Any failure, such as an empty or unreachable gateway, yields the loopback address.
            try
            {
                using (UdpClient probe = new UdpClient())
                {
                    // Connecting a UDP socket sends nothing. It only makes the OS choose a route
                    // and a local address.
                    probe.Connect(gateway, 53);
                    return ((IPEndPoint)probe.Client.LocalEndPoint).Address.ToString();
                }
            }
            catch { return "127.0.0.1"; }
        }
    }
}

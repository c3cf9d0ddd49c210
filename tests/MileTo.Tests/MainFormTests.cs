/*
 * Drives the main window through its named controls: it clicks buttons, sends DNS queries to the
 * engine the window starts, and waits for rows in the live list and for status text. A click that
 * opens a dialog blocks until the dialog closes, so a handler is armed first with OnNextDialog or
 * CloseNextMessage and runs inside the dialog's own message loop. Saved rules and profiles are
 * checked by loading fresh DomainRules and DeviceProfileStore instances from the test's directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MileTo.Tests
{
    /// <summary>
    /// The window as a user drives it, on Xvfb. The gateway setting is this machine, so the window
    /// tells the TV to use 127.0.0.1 and the target is 127.0.0.1.
    /// </summary>
    public class MainFormTests : TempDirTest
    {
        private readonly MainForm form;
        /// <summary>
        /// Texts of the message boxes closed by CloseNextMessage, in the order they appeared.
        /// </summary>
        private readonly List<string> dialogs = new List<string>();

        public MainFormTests()
        {
            form = new MainForm();
            form.Show();
            // Each test starts with the target set to this machine, the address the DNS helpers
            // send from by default.
            Find<ComboBox>("target_ip").Text = "127.0.0.1";
        }

        public override void Dispose()
        {
            // Some tests close the form themselves; the check avoids closing an already disposed
            // window.
            if (!form.IsDisposed) form.Close();
            base.Dispose();
        }

        /// <summary>
        /// Searches nested controls by name and takes the first match; a missing name throws
        /// instead of returning null.
        /// </summary>
        private T Find<T>(string name) where T : Control { return (T)form.Controls.Find(name, true)[0]; }
        private void Click(string name) { Find<Button>(name).PerformClick(); }
        private string Status { get { return Find<Label>("status").Text; } }

        private bool ShowsRow(string action, string domain)
        {
            return Until(delegate { return Row(action, domain) != null; }, 6000, true);
        }

        private ListViewItem Row(string action, string domain)
        {
            // Column 1 of a row holds the action and column 2 the domain; the result is null when
            // no row has both.
            return Find<ListView>("live").Items.Cast<ListViewItem>().FirstOrDefault(delegate(ListViewItem i) { return i.SubItems[1].Text == action && i.SubItems[2].Text == domain; });
        }

        /// <summary>
        /// Handles the next dialog the window opens, from inside its modal loop.
        /// </summary>
        private void OnNextDialog(Action<Form> handle)
        {
            // A Windows Forms timer ticks on the UI thread, so its handler still runs while
            // ShowDialog or MessageBox holds a nested message loop. It must be armed before the
            // click that opens the dialog, because the click does not return until the dialog
            // closes.
            Timer timer = new Timer();
            timer.Interval = 50;
            timer.Tick += delegate
            {
                // Any visible open form other than the main window counts as the dialog; until one
                // appears, the tick does nothing and the timer keeps polling every 50 ms.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(delegate(Form f) { return f != form && f.Visible; });
                if (dialog == null) return;
                // Stopping before calling the handler keeps a later tick from handling the same
                // dialog again.
                timer.Stop();
                handle(dialog);
            };
            timer.Start();
        }

        /// <summary>
        /// Closes the next message box, keeping its text.
        /// </summary>
        private void CloseNextMessage()
        {
            OnNextDialog(delegate(Form f)
            {
                // Reads the message from a non-public instance field named msgbox_text when the
                // dialog type has one; otherwise only the type name is recorded.
                FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                dialogs.Add(text == null ? f.GetType().Name : (string)text.GetValue(f));
                f.Close();
            });
        }

        [Fact]
        public void GuardianOnAnswersTheTargetAndListsTheRow()
        {
            Click("on");
            // Turning the guardian on starts the engine on port 53, and a listed ad domain is
            // answered with code 3.
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(7, "doubleclick.net"))));
            Assert.True(ShowsRow("BLOCK-SOCKET", "doubleclick.net"));
            // The status line must reach these counts; pumping lets the window refresh it while
            // the test waits.
            Assert.True(Until(delegate { return Status.StartsWith("GUARDIAN IS ON | SOCKET | in 1 + 0 / out 1"); }, 3000, true));
            Click("off");
            Assert.StartsWith("GUARDIAN IS OFF", Status);
            form.Close();
            // Binding port 53 only succeeds if closing the window released the engine's socket;
            // otherwise this throws and the test fails.
            new UdpClient(new IPEndPoint(IPAddress.Any, 53)).Close();
        }

        [Fact]
        public void ActiveScanAnswersTheQueriesItCaptures()
        {
            // The device socket's ephemeral port is written into the capture line, so the engine's
            // answer to the captured query comes straight back to this socket.
            using (UdpClient device = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (new FakePktmon("Appearance 1", "12:00:00.1 IP 127.0.0.1." + ((IPEndPoint)device.Client.LocalEndPoint).Port + " > 127.0.0.1.53: 4660+ A? doubleclick.net. (33)"))
            {
                device.Client.ReceiveTimeout = 5000;
                // With auto checked, turning on also starts the active scan, as the button text
                // then shows.
                Find<CheckBox>("auto").Checked = true;
                Click("on");
                Assert.Equal("STOP ACTIVE SCAN", Find<Button>("scan").Text);
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                // Blocks for up to the five-second receive timeout; the answer must echo the
                // captured id 4660 and carry code 3.
                byte[] answer = device.Receive(ref from);
                Assert.Equal(4660, DnsWire.Id(answer));
                Assert.Equal(3, DnsWire.Rcode(answer));
                // One capture produces two rows: the block decision and the captured query with
                // the address it came from.
                Assert.True(ShowsRow("BLOCK-PKTMON", "doubleclick.net"));
                Assert.True(ShowsRow("PKTMON 127.0.0.1", "doubleclick.net"));
                // Clicking scan again stops the scan and restores the start label.
                Click("scan");
                Assert.Equal("START ACTIVE SCAN", Find<Button>("scan").Text);
            }
        }

        [Fact]
        public void AdJustAppearedBlocksTheChosenDomainsAndUndoTakesThemBack()
        {
            Click("on");
            // An unlisted name is allowed; its reply is not checked, and the 300 ms timeout only
            // bounds the wait.
            DnsWire.Udp(DnsWire.Query(1, "cdn.adpartner.example"), "127.0.0.1", 300);
            Assert.True(ShowsRow("ALLOW-SOCKET", "cdn.adpartner.example"));
            // The candidate dialog lists entries ending in "| domain"; the handler selects this
            // one, labels it and presses BLOCK.
            OnNextDialog(delegate(Form f)
            {
                ListBox list = f.Controls.OfType<ListBox>().Single();
                list.SetSelected(list.Items.Cast<object>().ToList().FindIndex(delegate(object i) { return i.ToString().EndsWith("| cdn.adpartner.example"); }), true);
                f.Controls.OfType<TextBox>().Single().Text = "Partner / adpartner.example";
                f.Controls.OfType<Button>().Single(delegate(Button b) { return b.Text == "BLOCK"; }).PerformClick();
            });
            Click("ad_now");
            // A fresh DomainRules reads from disk, so this shows the block was saved and not only
            // held in memory.
            Assert.True(new DomainRules().IsCustomBlocked("cdn.adpartner.example"));
            // After the rescue, a sibling name under the same parent is refused as well as the
            // chosen host.
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(3, "www.adpartner.example"))));
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(2, "cdn.adpartner.example"))));
            Assert.True(ShowsRow("RESCUE CUT", "manual ad rescue | quarantined 1 ad endpoint(s)"));

            // Armed before undo, whose confirmation box would otherwise block the click.
            CloseNextMessage();
            Click("undo");
            Assert.False(new DomainRules().IsCustomBlocked("cdn.adpartner.example"));

            // With the list cleared there is nothing to offer, so ad_now shows the no_candidates
            // message instead of the dialog.
            Click("clear");
            CloseNextMessage();
            Click("ad_now");
            // Undo's message is its localized text, a CRLF and the domain it took back.
            Assert.Equal(new[] { Localizer.L("English", "undo") + "\r\ncdn.adpartner.example", Localizer.L("English", "no_candidates") }, dialogs);
        }

        [Fact]
        public void BlockAndAllowSelectedRows()
        {
            Click("on");
            DnsWire.Udp(DnsWire.Query(1, "tracker.partner.example"), "127.0.0.1", 300);
            Assert.True(ShowsRow("ALLOW-SOCKET", "tracker.partner.example"));
            // With no row selected, block only shows the select_row message; Single also shows no
            // other dialog appeared.
            CloseNextMessage();
            Click("block");
            Assert.Equal(Localizer.L("English", "select_row"), dialogs.Single());
            Row("ALLOW-SOCKET", "tracker.partner.example").Selected = true;
            CloseNextMessage();
            Click("block");
            // Blocking the selected row takes effect on the running engine at once.
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(2, "tracker.partner.example"))));
            CloseNextMessage();
            // The row is still selected, so allow acts on the same domain; the reloaded rules show
            // it allowed and no longer custom-blocked.
            Click("allow");
            DomainRules saved = new DomainRules();
            Assert.True(saved.IsAllowed("tracker.partner.example"));
            Assert.False(saved.IsCustomBlocked("tracker.partner.example"));
        }

        [Fact]
        public void SaveTargetChecksTheAddressAndTheBrainTakesTheProfile()
        {
            foreach (string bad in new[] { "127.0.0", "127.0.0.255" })
            {
                Find<ComboBox>("target_ip").Text = bad;
                CloseNextMessage();
                Click("save");
            }
            Assert.Equal(new[] { Localizer.L("English", "invalid_ip"), "127.0.0.255 " + Localizer.L("English", "broadcast") }, dialogs);
            // Neither rejected address left a saved profile.
            Assert.Empty(new DeviceProfileStore().LoadAll());

            Find<ComboBox>("target_ip").Text = "127.0.0.5";
            Find<TextBox>("device_name").Text = "Den TV";
            Find<ComboBox>("mode").SelectedItem = "HARDCORE";
            CloseNextMessage();
            Click("save");
            DeviceProfile saved = new DeviceProfileStore().Get("127.0.0.5");
            Assert.Equal("Den TV", saved.Name);
            Assert.Equal("HARDCORE", saved.Mode);
            Click("on");
            Assert.Equal(3, DnsWire.Rcode(DnsWire.Udp(DnsWire.Query(1, "metrics.example.com"), "127.0.0.5")));
        }

        [Fact]
        public void ChangingTheLanguageRelabelsTheWindow()
        {
            // Setting SelectedItem raises the change that relabels the window.
            Find<ComboBox>("languages").SelectedItem = "Français";
            Assert.Equal(Localizer.L("Français", "on"), Find<Button>("on").Text);
            Assert.Equal(Localizer.L("Français", "start_scan"), Find<Button>("scan").Text);
            Assert.Equal(Localizer.L("Français", "instruction_4"), Find<Label>("instruction_4").Text);
            Assert.StartsWith(Localizer.L("Français", "status_engine_off"), Status);
            // The step badge still has an image after the relabelling.
            Assert.NotNull(Find<StepBadge>("badge_4").Image);
        }
    }
}

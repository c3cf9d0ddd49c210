using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;


namespace MileTo
{
    /// <summary>
    /// Sets a button's font family and style from the UI language, then shrinks the size in
    /// quarter-point steps until the label fits inside the button on one line.
    /// </summary>
    public static class ButtonStyler
    {
        /// <summary>
        /// Font objects are shared between buttons: every call that asks for the same family, size
        /// and style gets the same instance back.
        /// </summary>
        private static readonly Dictionary<string, Font> FontCache = new Dictionary<string, Font>(StringComparer.OrdinalIgnoreCase);


        public static void Apply(Button b, string language)
        {
            if (b == null) return;
            b.TextAlign = ContentAlignment.MiddleCenter;
            b.Padding = new Padding(2, 0, 2, 0);
            b.UseCompatibleTextRendering = false;

            // Modern, localized button design:
            // EN/ES/FR = Segoe UI, ZH = Microsoft YaHei, JA = Yu Gothic UI.
            // Large translations intentionally use smaller fonts so every full label remains visible.
            string family = "Segoe UI Semibold";
            FontStyle style = FontStyle.Regular;
            float startSize = 9.25f;
            const float minSize = 7.25f;

            // Only an exact match on one of these two language strings changes the font. Any other
            // value, including null, keeps the regular Segoe UI Semibold at 9.25.
            if (language == "中文") { family = "Microsoft YaHei UI"; style = FontStyle.Bold; startSize = 9.0f; }
            else if (language == "日本語") { family = "Yu Gothic UI"; style = FontStyle.Bold; startSize = 9.0f; }

            FitText(b, family, style, startSize, minSize);
        }

        private static Font CachedFont(string family, float size, FontStyle style)
        {
            // The size is formatted with two decimals in the invariant culture, so the key does
            // not depend on the locale's decimal separator. For example, Segoe UI Semibold, 9.25,
            // Regular gives "Segoe UI Semibold|9.25|0".
            string key = family + "|" + size.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "|" + ((int)style).ToString();
            Font f;
            if (FontCache.TryGetValue(key, out f)) return f;
            // If the requested family cannot be created, Segoe UI Bold at the same size is used
            // instead. That fallback is cached under the requested key, so later lookups return it
            // without trying the constructor again.
            try { f = new Font(family, size, style, GraphicsUnit.Point); }
            catch { f = new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point); }
            FontCache[key] = f;
            return f;
        }
        private static void FitText(Button b, string family, FontStyle style, float startSize, float minSize)
        {
            float size = startSize;
            // Leaves 12 px of width and 8 px of height for border and padding. The floor of 20 by
            // 16 keeps the target positive on very small buttons.
            int maxWidth = Math.Max(20, b.ClientSize.Width - 12);
            int maxHeight = Math.Max(16, b.ClientSize.Height - 8);
            // Quarter steps are exact in binary, so the loop lands on minSize exactly. From 9.25
            // down to 7.25 it tries nine sizes.
            while (size >= minSize)
            {
                Font test = CachedFont(family, size, style);
                // The proposed size is unbounded and the text is measured as a single line with no
                // padding, so the width is the label's full length. A null Text is measured as
                // empty.
                Size measured = TextRenderer.MeasureText(b.Text ?? "", test, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                if (measured.Width <= maxWidth && measured.Height <= maxHeight)
                {
                    b.Font = test;
                    return;
                }
                size -= 0.25f;
            }
            // When no size fits, the button gets Segoe UI Bold at the minimum size whatever family
            // was asked for, and the label may be clipped.
            b.Font = CachedFont("Segoe UI", minSize, FontStyle.Bold);
        }
    }

    /// <summary>
    /// Shows a 24 by 24 badge from an embedded resource named after the step number, so step 3
    /// loads "MileTo.Step3.png". If the resource is missing or fails to load, the badge has no
    /// image.
    /// </summary>
    public class StepBadge : PictureBox
    {
        public StepBadge(int step)
        {
            Size = new Size(24, 24);
            SizeMode = PictureBoxSizeMode.CenterImage;
            BackColor = Color.FromArgb(18, 22, 30);
            Cursor = Cursors.Hand;
            TabStop = false;
            try
            {
                string resource = "MileTo.Step" + step + ".png";
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (stream != null)
                    {
                        using (Image img = Image.FromStream(stream))
                        {
                            // Image.FromStream needs its stream kept open for as long as the image
                            // lives, so copying into a new Bitmap lets both the stream and the
                            // temporary image be disposed here.
                            Image = new Bitmap(img);
                        }
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// A dialog for choosing domains. BLOCK fills SelectedDomains and AdvertiserSubject and sets
    /// DialogResult to OK; cancel closes the form without setting OK.
    /// </summary>
    public class CandidateForm : Form
    {
        ListBox list;
        TextBox subjectBox;
        public readonly List<string> SelectedDomains = new List<string>();
        public string AdvertiserSubject = "";

        public CandidateForm(List<TrafficEvent> events, string language)
        {
            Text = Localizer.L(language,"candidate_title");
            Size = new Size(760, 545);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(22, 26, 34);
            ForeColor = Color.White;

            Label l = new Label();
            l.Text = "Select one or more domains from the ad window.";
            l.Location = new Point(20, 16);
            l.Size = new Size(700, 34);
            Controls.Add(l);

            list = new ListBox();
            list.Location = new Point(20, 54);
            list.Size = new Size(700, 312);
            list.Font = new Font("Consolas", 10);
            list.SelectionMode = SelectionMode.MultiExtended;
            // Domains are trimmed and de-duplicated ignoring case, and the first event seen for a
            // domain supplies the shown classification and confidence. The "(DNS response)" check
            // runs before trimming.
            HashSet<string> uniqueDomains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TrafficEvent ev in events)
            {
                if (ev.Domain == "(DNS response)") continue;
                string domain = ev.Domain == null ? "" : ev.Domain.Trim();
                if (domain.Length == 0 || !uniqueDomains.Add(domain)) continue;
                // Each row looks like "Ad 87%" padded to 24 characters, then " | example.com". The
                // BLOCK handler recovers the domain from the first '|', so this separator format
                // and that parsing must change together.
                list.Items.Add((ev.Classification + " " + ev.Confidence + "%").PadRight(24) + " | " + domain);
            }
            Controls.Add(list);

            Button selectAll = new Button();
            selectAll.Text = "SELECT ALL";
            selectAll.Location = new Point(20, 378);
            selectAll.Size = new Size(120, 34);
            ButtonStyler.Apply(selectAll, language);
            selectAll.Click += delegate { for (int i = 0; i < list.Items.Count; i++) list.SetSelected(i, true); };
            Controls.Add(selectAll);

            Label subjectLabel = new Label();
            subjectLabel.Text = "ADVERTISER / SUBJECT (optional — example: Grok / x.ai):";
            subjectLabel.Location = new Point(20, 423);
            subjectLabel.Size = new Size(370, 22);
            Controls.Add(subjectLabel);

            subjectBox = new TextBox();
            subjectBox.Location = new Point(390, 420);
            subjectBox.Size = new Size(330, 27);
            Controls.Add(subjectBox);

            Button cancel = new Button();
            cancel.Text = Localizer.L(language,"cancel");
            cancel.Location = new Point(455, 462);
            cancel.Size = new Size(115, 38);
            ButtonStyler.Apply(cancel, language);
            cancel.Click += delegate { Close(); };
            Controls.Add(cancel);

            Button block = new Button();
            block.Text = "BLOCK";
            block.Location = new Point(580, 462);
            block.Size = new Size(140, 38);
            block.BackColor = Color.FromArgb(145, 58, 58);
            block.ForeColor = Color.White;
            block.FlatStyle = FlatStyle.Flat;
            ButtonStyler.Apply(block, language);
            block.Click += delegate
            {
                SelectedDomains.Clear();
                foreach (object item in list.SelectedItems)
                {
                    string row = item == null ? "" : item.ToString();
                    // Rows without a '|' are skipped. Trimming removes the spacing around the
                    // domain, and the Contains check drops repeats by exact string.
                    int separator = row.IndexOf('|');
                    if (separator >= 0)
                    {
                        string domain = row.Substring(separator + 1).Trim();
                        if (domain.Length > 0 && !SelectedDomains.Contains(domain)) SelectedDomains.Add(domain);
                    }
                }
                // When nothing is selected, the message is shown and the dialog stays open, with
                // DialogResult and AdvertiserSubject unchanged.
                if (SelectedDomains.Count == 0)
                {
                    MessageBox.Show("Select at least one domain.", "Guardian");
                    return;
                }
                AdvertiserSubject = subjectBox.Text.Trim();
                // DialogResult is set before Close so that a caller using ShowDialog gets OK and
                // not the Cancel that a plain close would give.
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(block);
        }
    }

}

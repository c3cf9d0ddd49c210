/*
 * Checks that every window language translates every label key the window uses. Also checks how
 * lookup falls back for a null or inexact language name, and which font size and weight
 * ButtonStyler picks for a button's label and language.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace MileTo.Tests
{
    public class LocalizerTests
    {
        /// <summary>
        /// Language names exactly as the lookup expects them; the last assertion of the first test
        /// shows that matching is case-sensitive.
        /// </summary>
        private static readonly string[] Languages = { "English", "Français", "Español", "Русский", "Srpski", "中文", "日本語", "Tiếng Việt" };
        private static readonly string[] WindowKeys = { "language", "target", "save", "dns_should", "auto", "on", "off", "start_scan", "stop_scan", "ad_now", "clear", "block", "allow",
            "status_on", "status_off", "status_engine_off", "invalid_ip", "broadcast", "target_saved", "port53", "other_engine", "active_scan_error", "no_candidates",
            "select_row", "cancel", "candidate_title", "multi_block_result", "multi_allow_result", "undo", "instructions_title", "instruction_1", "instruction_2",
            "instruction_3", "instruction_4", "ad_rescue" };

        [Fact]
        public void EveryLanguageTranslatesEveryLabelTheWindowUses()
        {
            // A missing translation shows up either as the key itself or as an empty string; both
            // fail with the language and key in the message.
            foreach (string language in Languages)
                foreach (string key in WindowKeys)
                    Assert.False(Localizer.L(language, key) == key || Localizer.L(language, key).Length == 0, language + ": " + key);
            Assert.NotEqual(Localizer.L("English", "on"), Localizer.L("Français", "on"));
            // A null language gets the English text.
            Assert.Equal("TURN ON GUARDIAN", Localizer.L(null, "on"));
            // A name that does not match exactly, here lower-case, yields the key itself rather
            // than English.
            Assert.Equal("on", Localizer.L("english", "on"));
        }

        [Fact]
        public void ButtonStylerShrinksALabelUntilItFits()
        {
            Button wide = new Button { Size = new Size(300, 34), Text = "OK" };
            ButtonStyler.Apply(wide, "English");
            // English text on a button wide enough for it keeps 9.25 points.
            Assert.Equal(9.25f, wide.Font.SizeInPoints);
            Button narrow = new Button { Size = new Size(40, 34), Text = "A LABEL FAR TOO LONG FOR THIS BUTTON" };
            ButtonStyler.Apply(narrow, "English");
            // A long label on a 40-pixel button is shrunk to 7.25 points, in bold.
            Assert.Equal(7.25f, narrow.Font.SizeInPoints);
            Assert.True(narrow.Font.Bold);
            ButtonStyler.Apply(wide, "日本語");
            // Restyling the same button for Japanese sets 9.0 points, so each call sets the size
            // from the language rather than keeping the previous font.
            Assert.Equal(9.0f, wide.Font.SizeInPoints);
            Assert.True(wide.Font.Bold);
        }
    }
}

using System.IO;
using System.Linq;
using System.Windows.Forms;
using DarkOrbitLauncher;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests : LauncherTest
    {
        /// <summary>
        /// Each game URL spelling leaves only the "Jouer" tab, and the two look-alike URLs then
        /// each add a tab, so every pass ends at three tabs: the trailing extra "s" and the
        /// relative path without Home must not count as the game page.
        /// </summary>
        [Fact]
        public void GameUrlsGoToTheGameTabWhateverTheirSpellingAndOthersToANewTab()
        {
            var form = Open();
            var tabs = Tabs(form);
            var browser = Browser(tabs.SelectedTab);
            foreach (var url in new[] { Home + "map-revolution", Home + "map_revolution/", Home + "a/map_revolution.php?x=1" })
            {
                browser.LifeSpanHandler.OnBeforePopup(browser, url);
                Assert.Equal(new[] { "Jouer" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
                foreach (var other in new[] { Home + "map-revolutions", "play/map-revolution" })
                {
                    browser.LifeSpanHandler.OnBeforePopup(browser, other);
                    Assert.Equal("Nouvel onglet", tabs.TabPages.Cast<TabPage>().Last().Text);
                }
                Assert.Equal(3, tabs.TabCount);
            }
        }

        /// <summary>
        /// Four ways of closing are tried on the only tab: the X button, Ctrl+W, a left click 12
        /// pixels in from the tab's right edge, and a middle click. None of them may drop the count
        /// below one.
        /// </summary>
        [Fact]
        public void TheLastTabNeverCloses()
        {
            var form = Open();
            var tabs = Tabs(form);
            var rect = tabs.GetTabRect(0);
            Button(form, "X").PerformClick();
            Press(form, Keys.Control | Keys.W);
            Mouse(tabs, MouseButtons.Left, rect.Right - 12, rect.Y + 12);
            Mouse(tabs, MouseButtons.Middle, rect.X + 10, rect.Y + 10);
            Assert.Equal(1, tabs.TabCount);
        }

        /// <summary>
        /// The first Play must finish loading before the two extra tabs are added. The second Play
        /// then has to keep that same TabPage object, rename it back to "Jouer" and close the
        /// others. Requests must hold exactly one "/map-revolution", so the game page is not
        /// requested again.
        /// </summary>
        [Fact]
        public void PlayReusesTheRememberedGameTabAndClosesTheOthers()
        {
            var form = Open();
            var tabs = Tabs(form);
            Button(form, "Jouer").PerformClick();
            var game = tabs.SelectedTab;
            WaitFor(() => game.Text == "Page /map-revolution");
            Button(form, "+").PerformClick();
            Button(form, "+").PerformClick();
            Button(form, "Jouer").PerformClick();
            Assert.Equal(new[] { game }, tabs.TabPages.Cast<TabPage>());
            Assert.Equal("Jouer", game.Text);
            Assert.Single(Requests, "/map-revolution");
        }

        /// <summary>
        /// The first entry has an empty password and the second a name that is only a space. Pump
        /// waits so that a late save would still show up before the checks: no combo item and no
        /// accounts file.
        /// </summary>
        [Fact]
        public void TheAccountDialogWithoutNameOrPasswordSavesNothing()
        {
            var form = Open();
            Answer(Account("Pilote", ""));
            Button(form, "Sauver").PerformClick();
            Answer(Account(" ", "s3cret"));
            Button(form, "Sauver").PerformClick();
            Pump(300);
            Assert.Empty(Combo(form).Items);
            Assert.False(File.Exists(AccountsPath));
        }

        /// <summary>
        /// "Pilot" matches "pilot" regardless of case, so the entry keeps the first spelling but
        /// takes the later password "second". The list is sorted, so "Alpha" comes first.
        /// </summary>
        [Fact]
        public void AccountsAreOnePerNameWithoutRegardToCaseSortedAndReadBackByANewForm()
        {
            var form = Open();
            foreach (var account in new[] { new[] { "pilot", "first" }, new[] { "Pilot", "second" }, new[] { "Alpha", "third" } })
            {
                Answer(Account(account[0], account[1]), Reply(DialogResult.OK));
                Button(form, "Sauver").PerformClick();
            }
            Assert.Equal(new[] { "Alpha", "pilot" }, Combo(form).Items.Cast<object>().Select(a => a.ToString()));

            // A second form must load the same list back from disk. Index 1 is "pilot", so the
            // login script has to carry the password "second".
            var again = Open();
            Assert.Equal(new[] { "Alpha", "pilot" }, Combo(again).Items.Cast<object>().Select(a => a.ToString()));
            Combo(again).SelectedIndex = 1;
            Button(again, "Connecter").PerformClick();
            WaitFor(() => Output.Contains("u.value='pilot';p.value='second';"));
        }

        /// <summary>
        /// The expected script shows each quote turned into \', each backslash into \\, and CR LF
        /// written as the two escapes \r\n.
        /// </summary>
        [Fact]
        public void TheLoginScriptEscapesQuotesBackslashesAndLineBreaks()
        {
            var form = Open();
            Answer(Account("O'Neil\\x", "a'b\\c\r\nd"), Reply(DialogResult.OK));
            Button(form, "Sauver").PerformClick();
            Button(form, "Connecter").PerformClick();
            WaitFor(() => Output.Contains("u.value='O\\'Neil\\\\x';p.value='a\\'b\\\\c\\r\\nd';"));
        }

        /// <summary>
        /// Before any ini is written, the title is "DarkOrbit Reloaded". "NAME" wins over the later
        /// "name", and "GFX=2d" selects 2D. Choosing 3D rewrites both gfx lines as "gfx=3d" and
        /// leaves the other lines as they were.
        /// </summary>
        [Fact]
        public void LauncherIniKeysIgnoreCaseTheFirstWinsAnEmptyValueFallsBackAndWritesReachEveryDuplicate()
        {
            Assert.Equal("DarkOrbit Reloaded", Track(new MainForm(Home)).Text);
            WriteIni("NAME=Pilote", "name=Autre", "Version=", "GFX=2d", "gfx=3d");
            var form = Track(new MainForm(Home));
            Assert.Equal("Pilote", form.Text);
            Assert.Equal("2D", Combo(form, "2D").SelectedItem);
            Combo(form, "2D").SelectedItem = "3D";
            Assert.Equal(new[] { "NAME=Pilote", "name=Autre", "Version=", "gfx=3d", "gfx=3d" }, File.ReadAllLines(IniPath));
        }

        [Fact]
        public void GraphicsModeIs3DUnlessTheSettingHolds2d()
        {
            // Of these values, only "2D" keeps 2D selected; "3d", "flash" and an empty value all
            // give 3D.
            foreach (var gfx in new[] { "2D", "3d", "flash", "" })
            {
                WriteIni("gfx=" + gfx);
                Assert.Equal(gfx == "2D" ? "2D" : "3D", Combo(Track(new MainForm(Home)), "2D").SelectedItem);
            }
        }

        [Fact]
        public void AnUnknownFpsStartsAt60()
        {
            // 45 is not an offered rate, so the combo must show "60" and the output must carry
            // limit-fps=60.
            WriteIni("url=" + Home, "fps=45");
            RunProgram(form => Assert.Equal("60", Combo(form, "30").SelectedItem));
            Assert.Contains("limit-fps=60", Output);
        }
    }
}

/*
 * Tests for starting the main form. They check the title, a default range covering the whole
 * previous month, the panel colour chosen by ZBYTwoda, the default VAT version, the company
 * details, and the account list with "<Wszystkie>" first. They also check that one startup entry
 * is appended to Events.log. Started counts those entries and opens the log with
 * FileShare.ReadWrite, so it can be read while the program keeps it open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace JPK.Tests
{
    public class StartTests : TestBase
    {
        static int Started()
        {
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Events.log");
            // With no log yet, the count is 0, so the before/after comparison still holds on the
            // first run.
            if (!File.Exists(log)) return 0;
            using (var r = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return Regex.Matches(r.ReadToEnd(), "Uruchomienie programu").Count;
        }

        static string[] Accounts(frmMain f) => Get<ComboBox>(f, "cbRachunkiList").Items.Cast<object>().Select(x => x.ToString()).ToArray();

        [Theory, InlineData(true), InlineData(false)]
        public void Start_ShowsCompanyLastMonthAndAccounts(bool woda)
        {
            Settings["ZBYTwoda"] = woda;
            // Rows from earlier runs are deleted first so the inserts with fixed IDs 901 and 902
            // succeed.
            Db.Exec("delete from fk_typy_rap where id in (901, 902)");
            Db.Insert("FK_TYPY_RAP", new { ID = 901, TYP_RAP = "T901", OPIS_RAP = "Rachunek", IBAN = "PL27114020040000300201355387", WALUTA = "EUR" });
            // An IBAN made only of spaces keeps T902 out of the account list.
            Db.Insert("FK_TYPY_RAP", new { ID = 902, TYP_RAP = "T902", OPIS_RAP = "Bez rachunku", IBAN = "   ", WALUTA = "PLN" });
            int before = Started();

            var f = Start();

            Assert.Equal("ZBYT - JPK   1.0.0.0", f.Text);
            var prev = DateTime.Today.AddMonths(-1);
            // The range defaults to the first to the last day of the month before today.
            Assert.Equal(new DateTime(prev.Year, prev.Month, 1), Get<DateTimePicker>(f, "odPicker").Value);
            Assert.Equal(new DateTime(prev.Year, prev.Month, DateTime.DaysInMonth(prev.Year, prev.Month)), Get<DateTimePicker>(f, "doPicker").Value);
            Assert.Equal(woda ? Color.Blue : Color.LightGreen, Get<Panel>(f, "panel1").BackColor);
            // The second VAT version (index 1) is selected by default.
            Assert.Equal(1, Get<ComboBox>(f, "cbverVAT").SelectedIndex);
            Assert.Contains("Nazwa: Przedsiębiorstwo Wodociągów i Kanalizacji Sp. z o.o.", Get<Label>(f, "lblInformacje").Text);
            Assert.Contains("Adres: Wodna 5" + Environment.NewLine, Get<Label>(f, "lblInformacje").Text);
            var accounts = Accounts(f);
            Assert.Equal("<Wszystkie>", accounts[0]);
            Assert.Equal(0, Get<ComboBox>(f, "cbRachunkiList").SelectedIndex);
            Assert.Contains("T901|PL27114020040000300201355387|EUR", accounts);
            Assert.DoesNotContain(accounts, a => a.StartsWith("T902"));
            // Exactly one startup entry is added for this Start call.
            Assert.Equal(before + 1, Started());
        }

        [Fact]
        public void Start_WithEncryptedPassword_ConnectsWithTheDecodedOne()
        {
            Db.Exec("delete from fk_typy_rap where id = 903");
            Db.Insert("FK_TYPY_RAP", new { ID = 903, TYP_RAP = "T903", OPIS_RAP = "Rachunek", IBAN = "PL61109010140000071219812874", WALUTA = "PLN" });
            // With encryption on, BazaHaslo holds the encoded form, and the connection has to use
            // the decoded password.
            Settings["OpcjeSzyfrowanie"] = true;
            // "jpk" shifted up by the first characters of the key, "201"
            Settings["BazaHaslo"] = "\u009c\u00a0\u009c";

            var f = Start();

            // The account list loading from the database shows that the decoded password actually
            // connected.
            Assert.EndsWith(";Password=jpk;", f.getDBCSconnection());
            Assert.Contains("T903|PL61109010140000071219812874|PLN", Accounts(f));
        }
    }
}

/*
 * Tests for the VAT-7 declaration export and for behaviour shared by every export button. Each
 * test opens tabVAT7 (or another tab) on a month of its own, seeds invoice lines, clicks the
 * button and reads the written declaration through P. The last two tests cover an empty month with
 * XML-special characters in the company data, and cancelling the save dialog for each public
 * export method called by reflection.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace JPK.Tests
{
    public class Vat7Tests : TestBase
    {
        /// <summary>
        /// Descendants(string) matches only elements with no namespace. SingleOrDefault gives null
        /// for a missing element and throws if the name occurs twice.
        /// </summary>
        static string[] P(XElement root, params string[] names) => names.Select(n => root.Descendants(n).SingleOrDefault()?.Value).ToArray();

        [Theory, InlineData(true), InlineData(false)]
        public void Vat7_SumsTheMonthByRate(bool woda)
        {
            var month = new DateTime(2034, woda ? 1 : 2, 1);
            var f = Open("tabVAT7", month);
            Settings["ZBYTwoda"] = woda;
            DateTime d = month.AddDays(5);
            int nr = month.Month * 100;
            Db.Faktura(woda, d, "FV", nr);
            // Worked totals: P_19 = 1000 + 100 = 1100 and P_20 = 230 + 22 = 252. P_17 = 200 + 100
            // = 300 and P_18 = 16 + 7 = 23. P_15 = 100 and P_16 = 5. P_13 = 50, P_10 = 30 and P_31
            // = 20. P_40 = 5 + 23 + 252 = 280 and P_41 = 1600, both leaving out the 500 note.
            var rates = new[] { ("23%", 0.23m, 1000m), ("22%", 0.22m, 100m), ("8%", 0.08m, 200m), ("7%", 0.07m, 100m), ("5%", 0.05m, 100m), ("0%", 0m, 50m), ("zw.", 0m, 30m), ("oo", 0m, 20m) };
            foreach (var (op, vat, netto) in rates) Db.Linia(woda, d, "FV", nr, op, vat, netto);
            Db.Faktura(woda, d, "N", nr + 1, naglowek: new { CZY_NOTA = 1 });
            Db.Linia(woda, d, "N", nr + 1, "23%", 0.23m, 500m);

            var seen = Click(f, "cmdVAT7");

            Assert.Equal("Zapisano plik - " + Files().Single(), Assert.Single(seen));
            var root = Only();
            Assert.Equal("Deklaracja", root.Name.LocalName);
            Assert.Equal(new[] { "2034", month.ToString("MM"), "1471", "5250000000" }, P(root, "Rok", "Miesiac", "KodUrzedu", "NIP"));
            Assert.Equal(new[] { "30", "50", "100", "5", "300", "23", "1100", "252", "20", "280", "1600" },
                P(root, "P_10", "P_13", "P_15", "P_16", "P_17", "P_18", "P_19", "P_20", "P_31", "P_40", "P_41"));
        }

        [Fact]
        public void Vat7_AddsEveryGroupOfARate()
        {
            var month = new DateTime(2034, 7, 1);
            var f = Open("tabVAT7", month);
            Db.Faktura(true, month, "FV", month.Month * 100);
            // Lines that share a rate label but have different tax factors must add up: 5% gives
            // 200 and 5 + 8 = 13, 23% gives 200 and 23 + 22 = 45. That makes P_40 = 58 and P_41 =
            // 400.
            foreach (var (op, vat) in new[] { ("5%", 0.05m), ("5%", 0.08m), ("23%", 0.23m), ("23%", 0.22m) })
                Db.Linia(true, month, "FV", month.Month * 100, op, vat, 100m);

            Click(f, "cmdVAT7");

            Assert.Equal(new[] { "200", "13", "200", "45", "58", "400" }, P(Only(), "P_15", "P_16", "P_19", "P_20", "P_40", "P_41"));
        }

        [Fact]
        public void Vat7_RangeThatIsNotOneWholeMonth_IsRefused()
        {
            var month = new DateTime(2034, 3, 1);
            // A range ending on day 28 is not a whole month, so the declaration is refused and no
            // file is written.
            var f = Open("tabVAT7", month, month.AddDays(27));

            var seen = Click(f, "cmdVAT7");

            Assert.Equal(new[] { "Prawidłowa data dla deklaracji VAT-7 to pierwszy i ostatni dzień miesiąca (jednego)" }, seen);
            Assert.Empty(Files());
        }

        /// <summary>
        /// Unrounded, 100.40 * 0.23 = 23.092 appears as 23.09. With VAT7Rount on, both values
        /// become whole units: 100 and 23.
        /// </summary>
        [Theory, InlineData(false, "100.4", "23.09"), InlineData(true, "100", "23")]
        public void Vat7_RoundsToWholeUnitsWhenSet(bool round, string net, string vat)
        {
            var month = new DateTime(2034, round ? 5 : 4, 1);
            var f = Open("tabVAT7", month);
            Settings["VAT7Rount"] = round;
            Db.Faktura(true, month, "FV", month.Month * 100);
            Db.Linia(true, month, "FV", month.Month * 100, "23%", 0.23m, 100.40m);

            Click(f, "cmdVAT7");

            Assert.Equal(new[] { net, vat, vat, net }, P(Only(), "P_19", "P_20", "P_40", "P_41"));
        }

        /// <summary>
        /// Each case uses its own month. A version of -1 leaves cbverVAT untouched, for tabs that
        /// have no version choice.
        /// </summary>
        [Theory, InlineData(1, "tabVAT", "cmdVATExecute", 0, "PodatekNalezny"), InlineData(2, "tabVAT", "cmdVATExecute", 1, "PodatekNalezny"),
            InlineData(3, "tabFaktury", "cmdFAExecute", -1, "WartoscFaktur"), InlineData(4, "tabVAT7", "cmdVAT7", -1, "P_40")]
        public void EmptyMonth_WithAmpersandInCompany_WritesWellFormedFileWithZeroTotal(int m, string tab, string button, int version, string total)
        {
            var month = new DateTime(2035, m, 1);
            var f = Open(tab, month);
            if (version >= 0) Get<ComboBox>(f, "cbverVAT").SelectedIndex = version;
            // The ampersand and angle brackets must be escaped, or Only() could not parse the
            // file.
            Settings["NazwaPelna"] = "Wod & Kan <Gdańsk>";
            Settings["Ulica"] = "Długa & Krótka";

            var seen = Click(f, button);

            Assert.Equal("Zapisano plik - " + Files().Single(), Assert.Single(seen));
            var root = Only();
            Assert.Equal("Wod & Kan <Gdańsk>", root.Descendants().Single(e => e.Name.LocalName == "PelnaNazwa").Value);
            Assert.Equal("Długa & Krótka", root.Descendants().Single(e => e.Name.LocalName == "Ulica").Value);
            Assert.Equal("0", root.Descendants().Single(e => e.Name.LocalName == total).Value);
        }

        [Theory, InlineData("eksportVAT"), InlineData("eksportVAT_2"), InlineData("eksportFA"), InlineData("eksportWB"), InlineData("eksportVAT7")]
        public void Cancel_InTheSaveDialog_WritesNothing(string export)
        {
            var f = Start();
            string result;
            using (new Dialogs(save: false))
                result = (string)typeof(frmMain).GetMethod(export).Invoke(f, new object[] { new DateTime(2034, 6, 1), new DateTime(2034, 6, 30) });

            Assert.Equal("", result);
            Assert.Empty(Files());
        }
    }
}

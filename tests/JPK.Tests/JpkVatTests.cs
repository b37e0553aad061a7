/*
 * Tests for the JPK_VAT sales export. Each test opens the VAT tab on a month of its own, so
 * invoices seeded by one case never reach another, and picks the schema version through Month. It
 * then seeds invoices and their lines through Db and clicks the execute button. Finally it reads
 * the one written file through Only() and checks its rows and totals. Row finds a single sales
 * row, and works with either element name the two versions use for the document number.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace JPK.Tests
{
    public class JpkVatTests : TestBase
    {
        /// <summary>
        /// The version is set after Open. Index 0 gives a file coded "JPK_VAT (1)" and index 1
        /// gives "JPK_VAT (2)", as the first two tests assert.
        /// </summary>
        frmMain Month(DateTime month, int version)
        {
            var f = Open("tabVAT", month);
            Get<ComboBox>(f, "cbverVAT").SelectedIndex = version;
            return f;
        }

        /// <summary>
        /// The document number is read from NrDokumentu and, failing that, from DowodSprzedazy. One
        /// invoice yields a row per rate, so requiring a non-null field (such as K_19 against K_17)
        /// tells those rows apart. Single throws when no row matches or when more than one does.
        /// </summary>
        static XElement Row(XElement root, string dokument, string field) =>
            All(root, "SprzedazWiersz").Single(r => (V(r, "NrDokumentu") ?? V(r, "DowodSprzedazy")) == dokument && V(r, field) != null);

        [Theory, InlineData(true), InlineData(false)]
        public void JpkVat1_WritesOneRowPerInvoiceAndRate(bool woda)
        {
            // Each theory case takes a different month, so the two runs never count each other's
            // invoices.
            var month = new DateTime(2031, woda ? 1 : 2, 1);
            var f = Month(month, 0);
            DateTime d = month.AddDays(9);
            Settings["ZBYTwoda"] = woda;
            // Invoice numbers are month*100 plus a counter, which keeps them unique within the
            // month. The FAKTURA header becomes this row's document number, while the second
            // invoice has none and shows up as FV/number/year.
            Db.Faktura(woda, d, "FV", month.Month * 100 + 1, naglowek: new { FAKTURA = "FV 1/2031" });
            // The two 23% lines (100 and 10) must merge into one row with K_19=110 and K_20=25.3.
            // The 8% line forms a second row of this invoice.
            Db.Linia(woda, d, "FV", month.Month * 100 + 1, "23%", 0.23m, 100m);
            Db.Linia(woda, d, "FV", month.Month * 100 + 1, "23%", 0.23m, 10m);
            Db.Linia(woda, d, "FV", month.Month * 100 + 1, "8%", 0.08m, 50m);
            Db.Faktura(woda, d.AddDays(1), "FV", month.Month * 100 + 2);
            Db.Linia(woda, d.AddDays(1), "FV", month.Month * 100 + 2, "23%", 0.23m, 200m);

            var seen = Click(f, "cmdVATExecute");

            // Exactly one message is shown, and it names the only file written.
            Assert.Equal("Zapisano plik - " + Files().Single(), Assert.Single(seen));
            var root = Only();
            Assert.Equal("JPK_VAT (1)", root.Descendants(root.Name.Namespace + "KodFormularza").Single().Attribute("kodSystemowy").Value);
            // Three rows: two rates of the first invoice plus the single rate of the second.
            Assert.Equal(3, All(root, "SprzedazWiersz").Count());
            var row = Row(root, "FV 1/2031", "K_19");
            Assert.Equal(new[] { "110", "25.3" }, new[] { V(row, "K_19"), V(row, "K_20") });
            Assert.Equal("Kowalski Jan", V(row, "NazwaNabywcy"));
            Assert.Equal("80-001 Gdańsk ul. Długa 7", V(row, "AdresNabywcy"));
            Assert.Equal(d.ToString("yyyy-MM-dd"), V(row, "DataWystawienia"));
            Assert.Equal(d.AddDays(-1).ToString("yyyy-MM-dd"), V(row, "DataSprzedazy"));
            row = Row(root, "FV 1/2031", "K_17");
            // 50 * 0.08 = 4.
            Assert.Equal(new[] { "50", "4" }, new[] { V(row, "K_17"), V(row, "K_18") });
            // The second invoice has no FAKTURA text, so its number is built from the invoice
            // number: 200 * 0.23 = 46.
            Assert.Equal("46", V(Row(root, $"FV/{month.Month * 100 + 2}/2031", "K_19"), "K_20"));
            Assert.Equal("3", All(root, "LiczbaWierszySprzedazy").Single().Value);
            // 25.3 + 4 + 46 = 75.3.
            Assert.Equal("75.3", All(root, "PodatekNalezny").Single().Value);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void JpkVat2_WritesContractorNumberAndRows(bool woda)
        {
            var month = new DateTime(2031, woda ? 3 : 4, 1);
            // Index 1 is the second version, which writes contractor elements (NrKontrahenta,
            // NazwaKontrahenta, AdresKontrahenta) in place of the buyer ones.
            var f = Month(month, 1);
            DateTime d = month.AddDays(4);
            Settings["ZBYTwoda"] = woda;
            Db.Faktura(woda, d, "FV", month.Month * 100 + 1);
            Db.Linia(woda, d, "FV", month.Month * 100 + 1, "23%", 0.23m, 300m);

            var seen = Click(f, "cmdVATExecute");

            Assert.Equal("Zapisano plik - " + Files().Single(), Assert.Single(seen));
            var root = Only();
            Assert.Equal("JPK_VAT (2)", root.Descendants(root.Name.Namespace + "KodFormularza").Single().Attribute("kodSystemowy").Value);
            var row = Row(root, $"FV/{month.Month * 100 + 1}/2031", "K_19");
            Assert.Equal("5250000000", V(row, "NrKontrahenta"));
            Assert.Equal("Kowalski Jan", V(row, "NazwaKontrahenta"));
            Assert.Equal("80-001 Gdańsk ul. Długa 7", V(row, "AdresKontrahenta"));
            // 300 * 0.23 = 69.
            Assert.Equal(new[] { "300", "69" }, new[] { V(row, "K_19"), V(row, "K_20") });
            Assert.Equal("1", All(root, "LiczbaWierszySprzedazy").Single().Value);
            Assert.Equal("69", All(root, "PodatekNalezny").Single().Value);
        }

        [Theory, InlineData(0), InlineData(1)]
        public void RateMapping_PutsEachRateInItsFieldsAndLeavesNotesOut(int version)
        {
            // Version 0 uses one month and version 1 the next.
            var month = new DateTime(2031, 5 + version, 1);
            var f = Month(month, version);
            DateTime d = month.AddDays(2);
            int nr = month.Month * 100;
            // Each rate gets its own invoice with net 100+i, so every row can be told apart by its
            // amount.
            var rates = new[] { ("0%", 0m), ("5%", 0.05m), ("7%", 0.07m), ("22%", 0.22m), ("zw.", 0m), ("oo", 0m), ("np", 0m) };
            for (int i = 0; i < rates.Length; i++)
            {
                Db.Faktura(true, d, "R", nr + i);
                Db.Linia(true, d, "R", nr + i, rates[i].Item1, rates[i].Item2, 100m + i);
            }
            // A note (CZY_NOTA = 1) of 1000 at 23% must be left out. The row count stays 7 and the
            // tax total contains none of its 230.
            Db.Faktura(true, d, "N", nr + 50, naglowek: new { CZY_NOTA = 1 });
            Db.Linia(true, d, "N", nr + 50, "23%", 0.23m, 1000m);

            Click(f, "cmdVATExecute");

            var root = Only();
            var rows = All(root, "SprzedazWiersz").ToDictionary(r => V(r, "NrDokumentu") ?? V(r, "DowodSprzedazy"));
            Assert.Equal(7, rows.Count);
            // K(i) joins the name=value pairs of every K_ element in the row of invoice i, in
            // document order.
            string K(int i) => string.Join(" ", rows[$"R/{nr + i}/2031"].Elements().Where(e => e.Name.LocalName.StartsWith("K_")).Select(e => e.Name.LocalName + "=" + e.Value));
            Assert.Equal("K_13=100", K(0));
            // 101 * 0.05 = 5.05, 102 * 0.07 = 7.14 and 103 * 0.22 = 22.66 go into the tax fields
            // of their rates.
            Assert.Equal("K_15=101 K_16=5.05", K(1));
            Assert.Equal("K_17=102 K_18=7.14", K(2));
            Assert.Equal("K_19=103 K_20=22.66", K(3));
            Assert.Equal("K_10=104", K(4));
            Assert.Equal("K_31=105", K(5));
            // The "np" line still produces a row, but that row has no K_ fields at all.
            Assert.Equal("", K(6));
            Assert.Equal("7", All(root, "LiczbaWierszySprzedazy").Single().Value);
            // 5.05 + 7.14 + 22.66 = 34.85. The rates with no tax add nothing.
            Assert.Equal("34.85", All(root, "PodatekNalezny").Single().Value);
        }

        [Theory, InlineData(0), InlineData(1)]
        public void InvoiceWithoutBuyerRow_GetsPlaceholders(int version)
        {
            var month = new DateTime(2031, 8 + version, 1);
            var f = Month(month, version);
            DateTime d = month.AddDays(2);
            string kod = Db.Faktura(true, d, "FV", month.Month * 100);
            Db.Linia(true, d, "FV", month.Month * 100, "23%", 0.23m, 10m);
            // Removing the buyer record under the code that Faktura returned leaves the invoice
            // without a buyer.
            Db.Exec("delete from odbiorcy where kod_odb = @p0", kod);

            var seen = Click(f, "cmdVATExecute");

            var row = All(Only(), "SprzedazWiersz").Single();
            Assert.Equal(new[] { "BRAK NABYWCY", "BRAK ADRESU" }, new[] { V(row, "NazwaNabywcy") ?? V(row, "NazwaKontrahenta"), V(row, "AdresNabywcy") ?? V(row, "AdresKontrahenta") });
            // NrKontrahenta exists only in the second version, so version 0 must have no such
            // element.
            Assert.Equal(version == 1 ? "BRAK" : null, V(row, "NrKontrahenta"));
            // Only the number of messages is checked here, not their text.
            Assert.Equal(3, seen.Count);
        }

        [Fact]
        public void JpkVat2_ContractorWithoutDigitsInNip_GetsBRAK()
        {
            var month = new DateTime(2031, 7, 1);
            var f = Month(month, 1);
            DateTime d = month.AddDays(2);
            int nr = month.Month * 100;
            // A missing NIP, the word itself and a text with no digits must all come out as BRAK.
            var nips = new[] { null, "BRAK", "brak nr" };
            for (int i = 0; i < nips.Length; i++)
            {
                Db.Faktura(true, d, "FV", nr + i, new { NIP = nips[i] });
                Db.Linia(true, d, "FV", nr + i, "23%", 0.23m, 10m);
            }

            Click(f, "cmdVATExecute");

            Assert.Equal(new[] { "BRAK", "BRAK", "BRAK" }, All(Only(), "NrKontrahenta").Select(e => e.Value));
        }
    }
}

/*
 * Drives the JPK_FA export end to end. Each test clears one month of 2032 in the test database,
 * seeds invoice headers and lines through Db, presses cmdFAExecute with the dialogs answered, and
 * checks the one XML file written to the output folder. Every test uses its own months, so invoice
 * numbers month*100..month*100+99 and buyer codes never overlap between tests, and Db.Clear
 * removes only that range. The theories feed the same data through both ZBYTwoda table layouts or
 * through each NETTO_BRUTTO value.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace JPK.Tests
{
    public class JpkFaTests : TestBase
    {
        /// <summary>Sets NETTO_BRUTTO (no row when null); the form on tab Faktury with the month.</summary>
        frmMain Month(DateTime month, string nettoBrutto = null)
        {
            // Deleting first keeps a NETTO_BRUTTO row left by an earlier test from leaking in;
            // null leaves the parameter absent, which is how the other tests run.
            Db.Exec("delete from parametry where nazwa_parametr = 'NETTO_BRUTTO'");
            if (nettoBrutto != null) Db.Insert("PARAMETRY", new { NAZWA_PARAMETR = "NETTO_BRUTTO", WARTOSC_PARAMETR = nettoBrutto });
            return Open("tabFaktury", month);
        }

        /// <summary>
        /// Header totals with brutto derived: Sumy(150, 27) gives 177, the figure the file must
        /// carry as P_15 and WartoscFaktur.
        /// </summary>
        static object Sumy(decimal netto, decimal vat) => new { WARTOSC = netto, WARTOSC_VAT = vat, WARTOSC_BRUTTO = netto + vat };

        static XElement Faktura(XElement root, string nr) => All(root, "Faktura").Single(e => V(e, "P_2A") == nr);

        [Theory, InlineData(true), InlineData(false)]
        public void JpkFa_WritesInvoicesRateSumsAndLines(bool woda)
        {
            var month = new DateTime(2032, woda ? 1 : 2, 1);
            var f = Month(month);
            // This is set after the form is shown and before the click, so the expected output
            // depends on the export reading the setting when the button is pressed.
            Settings["ZBYTwoda"] = woda;
            DateTime d = month.AddDays(14);
            int nr = month.Month * 100 + 1;
            // FAKTURA gives the invoice its own number text; without it the expected P_2A is built
            // as ident/nr/year, as in the other tests.
            Db.Faktura(woda, d, "FV", nr, naglowek: Db.Row(Sumy(150m, 27m), new { FAKTURA = "FV 1/2032" }));
            Db.Linia(woda, d, "FV", nr, "23%", 0.23m, 100m);
            // Second line: 50 net at 8% adds VAT 4, and CENA 12.5 at PROCENT 40 gives the unit
            // price 5.00. For water, TYP C turns the line into a fixed charge with no unit.
            Db.Linia(woda, d, "FV", nr, "8%", 0.08m, 50m, woda ? (object)new { TYP = "C", CENA = 12.5m, PROCENT = 40m } : new { CENA = 12.5m, PROCENT = 40m });

            var seen = Click(f, "cmdFAExecute");

            Assert.Equal("Zapisano plik - " + Files().Single(), Assert.Single(seen));
            var root = Only();
            var fa = Faktura(root, "FV 1/2032");
            Assert.Equal(d.ToString("yyyy-MM-dd"), V(fa, "P_1"));
            Assert.Equal("Kowalski Jan", V(fa, "P_3A"));
            Assert.Equal("80-001 Gdańsk ul. Długa 7", V(fa, "P_3B"));
            Assert.Equal("Przedsiębiorstwo Wodociągów i Kanalizacji Sp. z o.o.", V(fa, "P_3C"));
            Assert.Equal("Wodna 5 00-001 Warszawa", V(fa, "P_3D"));
            Assert.Equal("5250000000", V(fa, "P_5B"));
            Assert.Equal(d.AddDays(-1).ToString("yyyy-MM-dd"), V(fa, "P_6"));
            // Rates 23% and 8% fill groups 1 and 2 (100/23 and 50/4); the unused groups 3 and 6
            // must still appear as 0.
            Assert.Equal(new[] { "100", "23", "50", "4", "0", "0", "0" },
                new[] { "P_13_1", "P_14_1", "P_13_2", "P_14_2", "P_13_3", "P_14_3", "P_13_6" }.Select(p => V(fa, p)));
            Assert.Equal("177", V(fa, "P_15").Trim());
            Assert.Equal("VAT", V(fa, "RodzajFaktury"));
            Assert.Equal("1", All(root, "LiczbaFaktur").Single().Value);
            Assert.Equal("177", All(root, "WartoscFaktur").Single().Value);

            var lines = All(root, "FakturaWiersz").ToList();
            Assert.Equal(2, lines.Count);
            Assert.All(lines, l => Assert.Equal("FV 1/2032", V(l, "P_2B")));
            var water = lines.Single(l => V(l, "P_12") == "23");
            var fixedCharge = lines.Single(l => V(l, "P_12") == "8");
            Assert.Equal(woda ? "Woda" : "Rura", V(water, "P_7"));
            Assert.Equal(woda ? "m3" : "szt", V(water, "P_8A"));
            Assert.Equal("10", V(water, "P_8B"));
            // CENA 10 at PROCENT 100 gives 10 for both unit prices, and 10 units make the 100 net
            // value.
            Assert.Equal(new[] { "10", "10", "100" }, new[] { V(water, "P_9A"), V(water, "P_9B"), V(water, "P_11") });
            Assert.Equal(woda ? "Opłata stała" : "Rura", V(fixedCharge, "P_7"));
            Assert.Equal(woda ? null : "szt", V(fixedCharge, "P_8A"));
            Assert.Equal("5.00", V(fixedCharge, "P_9A"));
            Assert.Equal("2", All(root, "LiczbaWierszyFaktur").Single().Value);
            // Lines are summed net, 100 + 50 = 150, while the invoice total checked above is the
            // gross 177.
            Assert.Equal("150", All(root, "WartoscWierszyFaktur").Single().Value);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void Correction_NamesReasonCorrectedInvoiceAndItsSaleDate(bool woda)
        {
            var month = new DateTime(2032, woda ? 3 : 4, 1);
            var f = Month(month);
            Settings["ZBYTwoda"] = woda;
            DateTime d = month.AddDays(20);
            int nr = month.Month * 100;
            // Corrected invoices are dated ten days earlier, still inside the month, so they are
            // cleared and exported too; their DATA_S becomes OkresFaKorygowanej.
            Db.Faktura(woda, d.AddDays(-10), "FV", nr + 1, naglowek: Db.Row(Sumy(10m, 2.3m), new { FAKTURA = "FV 9/2032", DATA_S = new DateTime(2032, 1, 31) }));
            Db.Faktura(woda, d.AddDays(-10), "FV", nr + 2, naglowek: Db.Row(Sumy(10m, 2.3m), new { DATA_S = new DateTime(2032, 1, 15) }));
            foreach (var (k, podstawa) in new[] { (1, "Błędny odczyt"), (2, (string)null) })
            {
                // Each correction ZK/nr+11 and ZK/nr+12 points back to FV/nr+1 or FV/nr+2 and
                // carries negative totals; its KFAKTURA row holds the reason, which is null for
                // the second.
                Db.Faktura(woda, d, "ZK", nr + 10 + k, naglowek: Db.Row(Sumy(-10m, -2.3m), new { K_IDENT_FAKT = "FV", K_NR_FAKT = nr + k, K_ROK_FAKT = 2032 }));
                Db.Linia(woda, d, "ZK", nr + 10 + k, "23%", 0.23m, -10m);
                Db.Insert("KFAKTURA", new { IDENT_FAKT = "ZK", NR_FAKT = nr + 10 + k, ROK_FAKT = 2032, PODSTAWA = podstawa });
            }
            // ZK/nr+13 has no KFAKTURA row at all, a second way to reach the BRAK DANYCH reason.
            Db.Faktura(woda, d, "ZK", nr + 13, naglowek: Db.Row(Sumy(-10m, -2.3m), new { K_IDENT_FAKT = "FV", K_NR_FAKT = nr + 1, K_ROK_FAKT = 2032 }));

            Click(f, "cmdFAExecute");

            var root = Only();
            var zk = Faktura(root, $"ZK/{nr + 11}/2032");
            Assert.Equal(new[] { "KOREKTA", "Błędny odczyt", "FV 9/2032", "2032-01-31" },
                new[] { "RodzajFaktury", "PrzyczynaKorekty", "NrFaKorygowanej", "OkresFaKorygowanej" }.Select(p => V(zk, p)));
            zk = Faktura(root, $"ZK/{nr + 12}/2032");
            Assert.Equal(new[] { "KOREKTA", "BRAK DANYCH", $"FV/{nr + 2}/2032", "2032-01-15" },
                new[] { "RodzajFaktury", "PrzyczynaKorekty", "NrFaKorygowanej", "OkresFaKorygowanej" }.Select(p => V(zk, p)));
            Assert.Equal("BRAK DANYCH", V(Faktura(root, $"ZK/{nr + 13}/2032"), "PrzyczynaKorekty"));
        }

        [Theory, InlineData("0", "6.15"), InlineData("1", "5.0"), InlineData("2", null)]
        public void NettoBrutto_PricesLinesNetOrGross(string nettoBrutto, string price)
        {
            var month = new DateTime(2032, nettoBrutto == "0" ? 5 : nettoBrutto == "1" ? 6 : 7, 1);
            var f = Month(month, nettoBrutto);
            DateTime d = month.AddDays(1);
            Db.Faktura(true, d, "FV", month.Month * 100, naglowek: Sumy(6.15m, 1.41m));
            // CENA 12.30 at PROCENT 50 gives 6.15. With "0" that is the price, with "1" it is
            // divided by 1.23 to give 5.0, and with "2" neither price element is written.
            Db.Linia(true, d, "FV", month.Month * 100, "23%", 0.23m, 6.15m, new { CENA = 12.30m, PROCENT = 50m });

            Click(f, "cmdFAExecute");

            var line = All(Only(), "FakturaWiersz").Single();
            Assert.Equal(price, V(line, "P_9A"));
            Assert.Equal(price, V(line, "P_9B"));
        }

        [Fact]
        public void Buyer_ComesFromCompanyNameOtherBuyerOrPlaceholder()
        {
            var month = new DateTime(2032, 8, 1);
            var f = Month(month);
            DateTime d = month.AddDays(3);
            int nr = month.Month * 100;
            // Buyer cases: company name parts with a separate post office, a different buyer
            // flagged by CZY_NAB, an all-empty buyer, and the defaults whose ODBIORCY row is
            // deleted below.
            var buyers = new object[]
            {
                new { NAZWA1 = "Wodex", NAZWA2 = "Sp. z o.o.", NAZWA3 = "", NAZWA4 = "", NAZWA5 = "", POCZTA = "Sopot" },
                new { CZY_NAB = (short)1, N_NAZWISKO = "Nowak", N_IMIE = "Anna", N_KOD_POCZ = "81-100", N_MIASTO = "Gdynia", N_POCZTA = "", N_UL_PL = "ul.", N_ULICA = "Krótka", N_ULICA_NR = "3" },
                new { NAZWISKO = "", IMIE = "", KOD_POCZ = "", MIASTO = "", UL_PL = "", ULICA = "", ULICA_NR = "", NIP = "" },
                null,
            };
            var kod = new string[buyers.Length];
            for (int i = 0; i < buyers.Length; i++)
            {
                // Each invoice here is a water invoice, so its buyer goes into ODBIORCY under code
                // yyyyMM+nr; a null entry keeps the Kowalski defaults.
                kod[i] = Db.Faktura(true, d, "FV", nr + i, buyers[i], Sumy(10m, 2.3m));
                Db.Linia(true, d, "FV", nr + i, "23%", 0.23m, 10m);
            }
            // Removing the fourth buyer row leaves an invoice whose buyer cannot be found.
            Db.Exec("delete from odbiorcy where kod_odb = @p0", kod[3]);

            var seen = Click(f, "cmdFAExecute");

            var root = Only();
            string[] Buyer(int i) { var fa = Faktura(root, $"FV/{nr + i}/2032"); return new[] { V(fa, "P_3A"), V(fa, "P_3B"), V(fa, "P_5B") }; }
            // Empty name parts are dropped, POCZTA sits between the postal code and the town, and
            // the NIP is written without dashes.
            Assert.Equal(new[] { "Wodex Sp. z o.o.", "80-001 Sopot Gdańsk ul. Długa 7", "5250000000" }, Buyer(0));
            // With CZY_NAB = 1 the N_ columns give the name and address, while the NIP still comes
            // from the NIP column.
            Assert.Equal(new[] { "Nowak Anna", "81-100 Gdynia ul. Krótka 3", "5250000000" }, Buyer(1));
            Assert.Equal(new[] { "BRAK NABYWCY", "BRAK ADRESU", null }, Buyer(2));
            Assert.Equal(new[] { "BRAK NABYWCY", "BRAK ADRESU", null }, Buyer(3));
            // Each buyer problem must raise a message box about the missing name and one about the
            // missing address, both naming the buyer code, and the save message comes last.
            foreach (string k in kod.Skip(2))
            {
                Assert.Contains($"BRAK NABYWCY KOD_ODB: {k}\nSzczegóły w logu", seen);
                Assert.Contains($"BRAK ADRESU KOD_ODB: {k}\nSzczegóły w logu", seen);
            }
            Assert.Equal("Zapisano plik - " + Files().Single(), seen.Last());
        }
    }
}

/*
 * Tests for the JPK_WB bank statement export. Rachunek creates an account type with one report
 * header and returns the "type|IBAN|currency" text that the account combo shows. Pozycja adds one
 * statement line, optionally linked to an invoice. Month starts the form on tabRB, sets the range
 * to the whole month and selects the account. Month is called only after the accounts exist, since
 * the list is filled when the form starts, as StartTests shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace JPK.Tests
{
    public class JpkWbTests : TestBase
    {
        /// <summary>An account of type typ with a report on date d and its sums.</summary>
        static string Rachunek(string typ, string iban, DateTime d, decimal wn, decimal ma)
        {
            // Deleting by type first lets the insert be repeated without leaving a duplicate
            // account type.
            Db.Exec("delete from fk_typy_rap where typ_rap = @p0", typ);
            // The ID comes from the type's hash code, taken modulo 1000000 and made non-negative
            // by Math.Abs.
            Db.Insert("FK_TYPY_RAP", new { ID = Math.Abs(typ.GetHashCode() % 1000000), TYP_RAP = typ, OPIS_RAP = "Rachunek", IBAN = iban, WALUTA = "PLN" });
            Db.Insert("FK_RAP", new { TYP_DOW = typ, KOD_DOW = "WB", NR_DOW = 1, DATA_DOW = d, SUMA_WN = wn, SUMA_MA = ma });
            // The returned text follows the same format as the combo items, as StartTests checks
            // with "T901|...|EUR".
            return typ + "|" + iban + "|PLN";
        }

        static void Pozycja(string typ, DateTime d, string pozycja, string kod, string tresc, decimal wn, decimal ma, object faktura = null) =>
            Db.Insert("FK_RAP_SZCZ", Db.Row(new { TYP_DOW = typ, KOD_DOW = "WB", NR_DOW = 1, POZYCJA = pozycja, DATA_W = d, KOD_ODB = kod, TRESC = tresc, OBROTY_WN = wn, OBROTY_MA = ma }, faktura));

        frmMain Month(DateTime month, string account)
        {
            var f = Start("tabRB");
            Range(f, month, month.AddMonths(1).AddDays(-1));
            Get<ComboBox>(f, "cbRachunkiList").SelectedItem = account;
            return f;
        }

        [Theory, InlineData(true), InlineData(false)]
        public void JpkWb_WritesTheReportOfTheChosenAccount(bool woda)
        {
            var month = new DateTime(2033, woda ? 1 : 2, 1);
            Db.Clear(month);
            Settings["ZBYTwoda"] = woda;
            DateTime d = month.AddDays(11);
            int nr = month.Month * 100;
            string typ = "B" + month.ToString("yyyyMM");
            string konto = Rachunek(typ, "PL10105000997603123456789123", d, 155m, 40m);
            string kod = Db.Faktura(woda, d, "FV", nr + 1, naglowek: new { FAKTURA = "FV 7/2033" });
            Db.Faktura(woda, d, "FV", nr + 2);
            // The line is linked to the invoice that has FAKTURA text, so its description becomes
            // "Wpłata " followed by that text.
            Pozycja(typ, d, "1", kod, "Wpłata ", 150m, 0m, new { IDENT_FAKT = "FV", NR_FAKT = nr + 1, ROK_FAKT = 2033 });
            // In woda mode this line has no invoice link and its description is just "Prowizja".
            // Otherwise the linked invoice has no FAKTURA text, so the number is built as
            // FV/number/year.
            Pozycja(typ, d, "2", kod, "Prowizja ", 0m, 40m, woda ? null : new { IDENT_FAKT = "FV", NR_FAKT = nr + 2, ROK_FAKT = 2033 });
            Pozycja(typ, d, "3", "X" + nr, "Opłata", 5m, 0m);
            // Position "0" has zero amounts and must not be written; only positions 1 to 3 appear.
            Pozycja(typ, d, "0", kod, "Saldo", 0m, 0m);
            var f = Month(month, konto);
            // The full name is set only after the form starts, and its ampersand has to come out
            // intact in the XML.
            Settings["NazwaPelna"] = "Wod & Kan";

            var seen = Click(f, "cmdWBExecute");

            Assert.Equal(new[] { $"BRAK NABYWCY KOD_ODB: X{nr}\nSzczegóły w logu", "Zapisano" }, seen);
            Assert.StartsWith($"JPK_WB_{typ}_{d:yyyyMMdd}_", Path.GetFileName(Assert.Single(Files())));
            var root = Only();
            Assert.Equal("PL10105000997603123456789123", V(root, "NumerRachunku"));
            Assert.Equal("Wod & Kan", root.Descendants().Single(e => e.Name.LocalName == "PelnaNazwa").Value);
            // Running balance: 150, then 150 - 40 = 110, then 110 + 5 = 115, which is also the
            // closing balance.
            Assert.Equal("115", All(root, "SaldoKoncowe").Single().Value);
            var lines = All(root, "WyciagWiersz").ToDictionary(l => V(l, "NumerWiersza"));
            // The keys are sorted as strings, which works here because they are single digits.
            Assert.Equal(new[] { "1", "2", "3" }, lines.Keys.OrderBy(k => k));
            Assert.Equal(new[] { d.ToString("yyyy-MM-dd"), "Kowalski Jan", "Wpłata FV 7/2033", "150", "150" },
                new[] { "DataOperacji", "NazwaPodmiotu", "OpisOperacji", "KwotaOperacji", "SaldoOperacji" }.Select(p => V(lines["1"], p)));
            Assert.Equal(woda ? "Prowizja" : $"Prowizja FV/{nr + 2}/2033", V(lines["2"], "OpisOperacji"));
            Assert.Equal(new[] { "40", "110" }, new[] { V(lines["2"], "KwotaOperacji"), V(lines["2"], "SaldoOperacji") });
            Assert.Equal(new[] { "BRAK NABYWCY", "115" }, new[] { V(lines["3"], "NazwaPodmiotu"), V(lines["3"], "SaldoOperacji") });
            // Three lines; 155 (150 + 5) on one side and 40 on the other, matching the SUMA_WN and
            // SUMA_MA of the report header.
            Assert.Equal(new[] { "3", "155", "40" },
                new[] { "LiczbaWierszy", "SumaObciazen", "SumaUznan" }.Select(p => All(root, p).Single().Value));
        }

        [Fact]
        public void AllAccounts_WritesOneFilePerReportOfEveryAccount()
        {
            var month = new DateTime(2033, 3, 1);
            Db.Clear(month);
            DateTime d = month.AddDays(4);
            string kod = Db.Faktura(true, d, "FV", month.Month * 100);
            string pierwszy = Rachunek("A203303", "PL11111111111111111111111111", d, 10m, 0m);
            Rachunek("C203303", "PL22222222222222222222222222", d.AddDays(1), 0m, 20m);
            // A second report of account C, with no lines, still gets its own file, so account C
            // appears twice among the three files.
            Db.Insert("FK_RAP", new { TYP_DOW = "C203303", KOD_DOW = "WB", NR_DOW = 2, DATA_DOW = d.AddDays(1), SUMA_WN = 0m, SUMA_MA = 0m });
            Pozycja("A203303", d, "1", kod, "Wpłata", 10m, 0m);
            Pozycja("C203303", d.AddDays(1), "1", kod, "Zwrot", 0m, 20m);

            Click(Month(month, pierwszy), "cmdWBExecute");

            Assert.Equal("PL11111111111111111111111111", V(Only(), "NumerRachunku"));
            // The first file is removed so that Files() after the second run lists only the
            // "<Wszystkie>" output.
            File.Delete(Files()[0]);

            // "<Wszystkie>" exports every report of every account.
            Click(Month(month, "<Wszystkie>"), "cmdWBExecute");

            Assert.Equal(new[] { "PL11111111111111111111111111", "PL22222222222222222222222222", "PL22222222222222222222222222" },
                Files().Select(x => V(XDocument.Load(x).Root, "NumerRachunku")).OrderBy(x => x));
        }
    }
}

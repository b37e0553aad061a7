/*
 * Exports a JPK_VAT (2) sales register as XML from a Firebird invoice database and shows the
 * company data from the settings. eksportVAT_2 asks for a target file and writes the header and
 * company block from Properties.Settings. It then reads invoice totals grouped by invoice and
 * rate, looks up the buyer for each result row, and writes one SprzedazWiersz per row. It closes
 * with a control block whose row count and tax total come from a second aggregate query. The
 * ZBYTwoda setting picks the table set and the buyer source for the whole run. cmdVATExecute_Click
 * chooses the export routine from a combo box, and DisplayInfo fills a label from the same
 * settings.
 */
using System;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Security;
using NLog;
using System.Data.OleDb;
using ICSharpCode.SharpZipLib.Zip;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;

namespace JPK
{
    public partial class frmMain : Form
    {
        #region OBSŁUGA VAT *** 05-06-2017 ***
        /// <summary>
        /// Writes the sales part of a JPK_VAT (2) file for invoices issued between the two dates,
        /// inclusive. Returns the path picked in the dialog, or an empty string when the save dialog is
        /// cancelled. Any database or I/O exception propagates to the caller, but the finally block
        /// still restores the UI.
        /// </summary>
        public string eksportVAT_2(DateTime _oddata, DateTime _dodata)
        {
            // Stays empty unless the file is fully written, so a cancelled dialog returns an empty
            // string to the caller.
            string outputfile = string.Empty;
            // Declared outside the try so the finally block can close it; it stays null if the
            // dialog is cancelled or anything fails before the connection is created.
            FbConnection conn = null;
            try
            {
                // Amounts are written with decimal.ToString(provider), so the separator is always
                // a dot whatever the Windows culture; with a Polish culture 1234.56 would
                // otherwise come out as 1234,56.
                NumberFormatInfo provider = new NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";

                string connString = this.getDBCSconnection();

                // The default file name carries a local timestamp in yyyyMMdd_HHmmss form, so
                // repeated exports do not suggest the same name.
                string plik = string.Format("JPK_VATv2_{0}.xml", DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                string katalogz = Properties.Settings.Default.OutputDir;

                saveVATDlg.InitialDirectory = katalogz;
                saveVATDlg.FileName = plik;
                // A cancelled dialog returns before the tab is disabled. The finally block still
                // runs and resets the cursor and the tab, which leaves the UI unchanged.
                if (saveVATDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return outputfile;
                }

                // The tab stays disabled for the whole export, and the finally block turns it back
                // on even when an exception escapes.
                tabJPK.Enabled = false;
                Cursor.Current = Cursors.WaitCursor;

                // append is false, so an existing file of that name is overwritten. Encoding.UTF8
                // also writes a byte order mark before the XML declaration.
                using (StreamWriter sr = new StreamWriter(saveVATDlg.FileName, false, Encoding.UTF8))
                {
                    // Read once and used for every later choice: which invoice tables both queries
                    // use, how the buyer is looked up, and whether the post office columns are
                    // consulted.
                    bool zbytwoda = Properties.Settings.Default.ZBYTwoda;




                    sr.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    sr.WriteLine("<ns:JPK xmlns:ns=\"http://jpk.mf.gov.pl/wzor/2016/10/26/10261/\" xmlns:def=\"http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2016/01/25/eD/DefinicjeTypy/\" >");
                    sr.WriteLine("\t<ns:Naglowek>");
                    sr.WriteLine("\t\t<ns:KodFormularza kodSystemowy=\"JPK_VAT (2)\" wersjaSchemy=\"1-0\">JPK_VAT</ns:KodFormularza>");
                    sr.WriteLine("\t\t<ns:WariantFormularza>2</ns:WariantFormularza>");
                    // The purpose code is whichever of the two controls' Tag values applies.
                    // Convert.ToSByte throws if that Tag is not a number in the sbyte range.
                    if (gbCelZlozeniaBase.Checked)
                        sr.WriteLine("\t\t<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaBase.Tag) + "</ns:CelZlozenia>");
                    else
                        sr.WriteLine("\t\t<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaFix.Tag) + "</ns:CelZlozenia>");
                    // The "o" format on a local DateTime gives the ISO 8601 round-trip form, with
                    // seven fraction digits and the local UTC offset.
                    sr.WriteLine("\t\t<ns:DataWytworzeniaJPK>" + (DateTime.Now.ToString("o")) + "</ns:DataWytworzeniaJPK>");
                    // Only the date part of each bound goes into the header; the same two values
                    // bound the query below.
                    sr.WriteLine("\t\t<ns:DataOd>" + _oddata.ToString("yyyy-MM-dd") + "</ns:DataOd>");
                    sr.WriteLine("\t\t<ns:DataDo>" + _dodata.ToString("yyyy-MM-dd") + "</ns:DataDo>");

                    sr.WriteLine("\t\t<ns:DomyslnyKodWaluty>" + Properties.Settings.Default.KodWaluty + "</ns:DomyslnyKodWaluty>"); //  DomyslnyKodWaluty
                    sr.WriteLine("\t\t<ns:KodUrzedu>" + Properties.Settings.Default.KodUrzedu + "</ns:KodUrzedu>"); //  KodUrzedu
                    sr.WriteLine("\t</ns:Naglowek>");

                    sr.WriteLine("\t<ns:Podmiot1>");
                    sr.WriteLine("\t\t<ns:IdentyfikatorPodmiotu>");
                    sr.WriteLine("\t\t <def:NIP>" + Properties.Settings.Default.NIP + "</def:NIP>"); //  NIP w <def:IdentyfikatorPodmiotu> 
                    // SecurityElement.Escape turns &, <, >, " and ' into XML entities. Free-text
                    // settings pass through it so they cannot break the hand-built XML.
                    sr.WriteLine("\t\t <def:PelnaNazwa>" + SecurityElement.Escape(Properties.Settings.Default.NazwaPelna) + "</def:PelnaNazwa>"); //  PelnaNazwa w <def:IdentyfikatorPodmiotu> 
                    sr.WriteLine("\t\t <def:REGON>" + Properties.Settings.Default.REGON + "</def:REGON>"); //    REGON w <def:IdentyfikatorPodmiotu> 
                    sr.WriteLine("\t\t</ns:IdentyfikatorPodmiotu>");
                    sr.WriteLine("\t\t<ns:AdresPodmiotu>");
                    sr.WriteLine("\t\t <ns:KodKraju>" + SecurityElement.Escape(Properties.Settings.Default.KodKraju) + "</ns:KodKraju>"); //  KodKraju
                    sr.WriteLine("\t\t <ns:Wojewodztwo>" + SecurityElement.Escape(Properties.Settings.Default.Wojewodztwo) + "</ns:Wojewodztwo>"); //  Wojewodztwo
                    sr.WriteLine("\t\t <ns:Powiat>" + SecurityElement.Escape(Properties.Settings.Default.Powiat) + "</ns:Powiat>"); //  Powiat
                    sr.WriteLine("\t\t <ns:Gmina>" + SecurityElement.Escape(Properties.Settings.Default.Gmina) + "</ns:Gmina>"); //  Gmina

                    sr.WriteLine("\t\t <ns:Ulica>" + SecurityElement.Escape(Properties.Settings.Default.Ulica) + "</ns:Ulica>"); //  Ulica
                    sr.WriteLine("\t\t <ns:NrDomu>" + SecurityElement.Escape(Properties.Settings.Default.NrDomu) + "</ns:NrDomu>"); //  NrDomu
                    sr.WriteLine("\t\t <ns:Miejscowosc>" + SecurityElement.Escape(Properties.Settings.Default.Miejscowosc) + "</ns:Miejscowosc>"); //  Miejscowosc
                    sr.WriteLine("\t\t <ns:KodPocztowy>" + SecurityElement.Escape(Properties.Settings.Default.KodPocztowy) + "</ns:KodPocztowy>"); //  KodPocztowy
                    sr.WriteLine("\t\t <ns:Poczta>" + SecurityElement.Escape(Properties.Settings.Default.Poczta) + "</ns:Poczta>"); //  Poczta
                    sr.WriteLine("\t\t</ns:AdresPodmiotu>");
                    sr.WriteLine("\t</ns:Podmiot1>");

                    FbTransaction transaction = null;
                    string sql = string.Empty;

                    // Opened only after the header is written. A connection failure therefore
                    // leaves a partly written file behind, and the exception goes to the caller.
                    conn = new FbConnection(connString);
                    logger.Info("Łączenie ...");
                    conn.Open();
                    logger.Info("Połączono ...");
                    // All three commands below are bound to this one transaction on the same
                    // connection.
                    transaction = conn.BeginTransaction();

                    if (zbytwoda)
                    {
                        // Totals are grouped per invoice key together with vat_op, vat and
                        // kod_odb, so an invoice with lines at two rates gives two result rows and
                        // therefore two SprzedazWiersz entries. For example, 23% lines of 100 and
                        // 200 plus an 8% line of 50 give rows of 300 and 50. Rows whose header has
                        // czy_nota other than 0 are left out, and BETWEEN includes both bounds.
                        sql = @"select f.ident_fakt,f.nr_fakt,f.rok_fakt,f.vat_op,f.vat,f.kod_odb,faktura1.data_w,faktura1.data_s,faktura1.faktura,
                                sum(f.wartosc) as wartosc,
                                sum(f.wartosc_vat) as wartosc_vat,
                                sum(f.wartosc_brutto) as wartosc_brutto                               
                                from faktura2 f, faktura1
                                where
                                faktura1.czy_nota = 0 and
                                faktura1.ident_fakt=f.ident_fakt and
                                faktura1.nr_fakt=f.nr_fakt and
                                faktura1.rok_fakt=f.rok_fakt
                                and faktura1.data_w between @data_w1 and @data_w2
                                group by f.ident_fakt,f.nr_fakt,f.rok_fakt,f.vat_op,f.vat,f.kod_odb, faktura1.data_w,faktura1.data_s,faktura1.faktura";
                    }
                    else
                    {
                        // Same shape as the query above but on the sm_ tables, so the column names
                        // read later are identical in both cases.
                        sql = @"select f.ident_fakt,f.nr_fakt,f.rok_fakt,f.vat_op,f.vat,f.kod_odb,sm_faktura1.data_w,sm_faktura1.data_s,sm_faktura1.faktura,
                                sum(f.wartosc) as wartosc,
                                sum(f.wartosc_vat) as wartosc_vat,
                                sum(f.wartosc_brutto) as wartosc_brutto
                                from sm_faktura2 f, sm_faktura1
                                where
                                sm_faktura1.czy_nota = 0 and
                                sm_faktura1.ident_fakt=f.ident_fakt and
                                sm_faktura1.nr_fakt=f.nr_fakt and
                                sm_faktura1.rok_fakt=f.rok_fakt
                                and sm_faktura1.data_w between @data_w1 and @data_w2
                                group by f.ident_fakt,f.nr_fakt,f.rok_fakt,f.vat_op,f.vat,f.kod_odb, sm_faktura1.data_w,sm_faktura1.data_s,sm_faktura1.faktura";
                    }

                    FbCommand command1 = new FbCommand();
                    command1.Connection = conn;
                    command1.Transaction = transaction;
                    command1.CommandText = sql;
                    // Both bounds are passed as dates without a time part, matching what the
                    // header reports.
                    command1.Parameters.Add("data_w1", _oddata.Date);
                    command1.Parameters.Add("data_w2", _dodata.Date);
                    logger.Info("Wykonanie procedury");
                    // This reader stays open for the whole loop while cmdOdb runs once per row on
                    // the same connection and transaction.
                    var reader = command1.ExecuteReader();


                    // The buyer lookup depends on the table set. With zbytwoda it calls
                    // ODBIORCY_DATA with the issue date and buyer code. Otherwise it reads the
                    // buyer fields from the invoice header row itself. The two column lists
                    // differ: only the first has regon and poczta.
                    FbCommand cmdOdb = conn.CreateCommand();
                    // The command is created once and re-executed per row; only its parameters
                    // change.
                    cmdOdb.Transaction = transaction;

                    if (zbytwoda)
                    {
                        cmdOdb.CommandText = @"select nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, regon,
                                           ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, poczta, czy_nota, czy_nab,
                                           n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                           from ODBIORCY_DATA(@dataw, @kod_odb)";
                    }
                    else
                    {
                        cmdOdb.CommandText = @"SELECT nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, 
                                                       ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, czy_nota, czy_nab,
                                                       n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                                       FROM SM_FAKTURA1 where ident_fakt = @ident and nr_fakt=@fakt and rok_fakt=@rok";
                    }
                    logger.Info("Odczyt danych");

                    // lp numbers the written rows from 1 and, after the loop, becomes
                    // LiczbaWierszySprzedazy, so the count always equals the rows written.
                    int lp = 0;
                    while (reader.Read())
                    {
                        lp++;
                        sr.WriteLine("\t\t<ns:SprzedazWiersz typ=\"G\">");
                        // Without clearing, each row would add a second set of parameters with the
                        // same names to the reused command.
                        cmdOdb.Parameters.Clear();
                        if (zbytwoda)
                        {

                            // The lookup uses the issue date, so ODBIORCY_DATA receives the date
                            // the invoice was issued along with the buyer code.
                            cmdOdb.Parameters.Add("dataw", reader.GetDateTime(reader.GetOrdinal("DATA_W")));
                            cmdOdb.Parameters.Add("kod_odb", reader.GetString(reader.GetOrdinal("KOD_ODB")));
                        }
                        else
                        {
                            // Buyer data in this mode is read from the invoice header row itself,
                            // keyed by the same three-part invoice key as the grouped row.
                            cmdOdb.Parameters.Add("ident", reader.GetString(reader.GetOrdinal("IDENT_FAKT")));
                            cmdOdb.Parameters.Add("fakt", reader.GetInt32(reader.GetOrdinal("NR_FAKT")));
                            cmdOdb.Parameters.Add("rok", reader.GetInt32(reader.GetOrdinal("ROK_FAKT")));
                        }
                        // Each of these readers is closed at the end of the row, before the next
                        // iteration executes cmdOdb again.
                        FbDataReader readerOdb = cmdOdb.ExecuteReader();
                        // Only the first buyer row is used. With none, the name, address and NIP
                        // stay empty and get the placeholders below.
                        bool jestOdbiorca = readerOdb.Read();



                        // Both dates are read as non-null DateTime values and written in
                        // yyyy-MM-dd form further down.
                        DateTime data_w = reader.GetDateTime(reader.GetOrdinal("data_w"));
                        DateTime data_s = reader.GetDateTime(reader.GetOrdinal("data_s"));

                        string faktura = string.Empty;
                        // When the printed number is NULL or blank, the document number is built
                        // from the key parts. For example, IDENT_FAKT "FS " and NR_FAKT 15 give
                        // "FS/15/" followed by ROK_FAKT.
                        if (reader.IsDBNull(reader.GetOrdinal("faktura")) || reader.GetString(reader.GetOrdinal("faktura")).Trim().Length == 0)
                        {
                            faktura = reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim() + "/" + reader.GetInt32(reader.GetOrdinal("NR_FAKT")).ToString() + "/" + reader.GetInt32(reader.GetOrdinal("ROK_FAKT")).ToString();
                        }
                        else
                            faktura = reader.GetString(reader.GetOrdinal("faktura")).Trim();

                        string nazwisko = string.Empty;
                        string adres = string.Empty;

                        // The -1 is always overwritten. The value is 0 when no buyer row was found
                        // or the column is NULL, so the N_-prefixed branch runs only when a buyer
                        // row exists and czy_nab is 1.
                        short czy_nab = -1;
                        if (jestOdbiorca && !readerOdb.IsDBNull(readerOdb.GetOrdinal("czy_nab")))
                            czy_nab = readerOdb.GetInt16(readerOdb.GetOrdinal("czy_nab"));
                        else
                            czy_nab = 0;

                        if (czy_nab == 1)
                        {
                            // Here the name is N_NAZWISKO and N_IMIE joined by a space. Every
                            // GetString in this branch expects a non-null column; a NULL raises an
                            // exception that ends the export.
                            nazwisko = readerOdb.GetString(readerOdb.GetOrdinal("N_NAZWISKO")).Trim() + " " + readerOdb.GetString(readerOdb.GetOrdinal("N_IMIE")).Trim();
                            // N_POCZTA exists only in the ODBIORCY_DATA column list. The zbytwoda
                            // test must stay first so that short-circuiting skips
                            // GetOrdinal("N_POCZTA") on the SM_FAKTURA1 reader, where that column
                            // does not exist.
                            if (zbytwoda && !readerOdb.IsDBNull(readerOdb.GetOrdinal("N_POCZTA")) && readerOdb.GetString(readerOdb.GetOrdinal("N_POCZTA")).Trim().Length > 0)
                            {
                                // Address parts are joined with single spaces in this order:
                                // postcode, post office, town, UL_PL, street, house number. With
                                // K, P, M, U, S and N as the values this gives "K P M U S N".
                                adres = readerOdb.GetString(readerOdb.GetOrdinal("N_KOD_POCZ")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("N_POCZTA")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("N_MIASTO")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("N_UL_PL")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("N_ULICA")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("N_ULICA_NR")).Trim();

                            }
                            else
                            {
                                // Same as above without the post office. With no ODBIORCY_DATA row
                                // the post office is never checked, and only this layout is used.
                                adres = readerOdb.GetString(readerOdb.GetOrdinal("N_KOD_POCZ")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("N_MIASTO")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("N_UL_PL")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("N_ULICA")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("N_ULICA_NR")).Trim();
                            }
                        }
                        else if (jestOdbiorca)
                        {
                            if (zbytwoda)
                            {
                                // A non-blank NAZWA1 means the five name columns are joined with
                                // spaces. Empty trailing parts leave trailing spaces, which the
                                // Trim checks below ignore. Otherwise surname and first name are
                                // used.
                                if (!readerOdb.IsDBNull(readerOdb.GetOrdinal("NAZWA1")) && readerOdb.GetString(readerOdb.GetOrdinal("NAZWA1")).Trim().Length > 0)
                                    nazwisko = readerOdb.GetString(readerOdb.GetOrdinal("NAZWA1")).Trim() + " " +
                                        readerOdb.GetString(readerOdb.GetOrdinal("NAZWA2")).Trim() + " " +
                                        readerOdb.GetString(readerOdb.GetOrdinal("NAZWA3")).Trim() + " " +
                                        readerOdb.GetString(readerOdb.GetOrdinal("NAZWA4")).Trim() + " " +
                                        readerOdb.GetString(readerOdb.GetOrdinal("NAZWA5")).Trim();
                                else
                                    nazwisko = readerOdb.GetString(readerOdb.GetOrdinal("NAZWISKO")).Trim() + " " + readerOdb.GetString(readerOdb.GetOrdinal("IMIE")).Trim();
                            }
                            else
                                nazwisko = readerOdb.GetString(readerOdb.GetOrdinal("NAZWISKO")).Trim() + " " + readerOdb.GetString(readerOdb.GetOrdinal("IMIE")).Trim();



                            // POCZTA is selected only in the zbytwoda query. Keep zbytwoda as the
                            // first operand so GetOrdinal("POCZTA") never runs against the
                            // SM_FAKTURA1 reader.
                            if (zbytwoda && !readerOdb.IsDBNull(readerOdb.GetOrdinal("POCZTA")) && readerOdb.GetString(readerOdb.GetOrdinal("POCZTA")).Trim().Length > 0)
                            {
                                adres = readerOdb.GetString(readerOdb.GetOrdinal("KOD_POCZ")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("POCZTA")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("MIASTO")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("UL_PL")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("ULICA")).Trim() + " " +
                                    readerOdb.GetString(readerOdb.GetOrdinal("ULICA_NR")).Trim();

                            }
                            else
                            {
                                // This fallback covers both a blank POCZTA and the sm_ mode, which
                                // has no POCZTA column.
                                adres = readerOdb.GetString(readerOdb.GetOrdinal("KOD_POCZ")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("MIASTO")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("UL_PL")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("ULICA")).Trim() + " " +
                                   readerOdb.GetString(readerOdb.GetOrdinal("ULICA_NR")).Trim();
                            }
                        }


                        string nip = string.Empty;
                        // A non-blank NIP of exactly "BRAK" is kept as is. Any other value goes
                        // through RemoveUnwantedChar, and if nothing is left the value becomes
                        // "BRAK" and the invoice is logged.
                        if (jestOdbiorca && !readerOdb.IsDBNull(readerOdb.GetOrdinal("nip")) && readerOdb.GetString(readerOdb.GetOrdinal("nip")).Trim().Length > 0)
                        {
                            nip = readerOdb.GetString(readerOdb.GetOrdinal("nip")).Trim();
                            if (nip != "BRAK")
                                nip = RemoveUnwantedChar(readerOdb.GetString(readerOdb.GetOrdinal("nip")).Trim());
                            if (nip.Trim().Length == 0)
                            {
                                nip = "BRAK";
                                logger.Error(string.Format("BRAK NIP KONTRAHENTA KOD_ODB: {0} Faktura {1}", reader.GetString(reader.GetOrdinal("KOD_ODB")), faktura));
                            }
                        }
                        else
                        {

                            // No buyer row, a NULL NIP or a blank NIP all end here, with "BRAK"
                            // written and an error logged.
                            nip = "BRAK";
                            logger.Error(string.Format("BRAK NIP KONTRAHENTA KOD_ODB: {0} Faktura {1}",
                                reader.GetString(reader.GetOrdinal("KOD_ODB")), faktura));
                        }


                        // Both texts pass through RemoveSpecialChar first and are XML-escaped only
                        // when written.
                        nazwisko = RemoveSpecialChar(nazwisko);

                        adres = RemoveSpecialChar(adres);



                        // The rate text is matched exactly after trimming, and it decides which K_
                        // fields the row gets.
                        string vat_op = reader.GetString(reader.GetOrdinal("VAT_OP")).Trim();

                        sr.WriteLine("\t\t <ns:LpSprzedazy>" + lp.ToString() + "</ns:LpSprzedazy>"); //  LpSprzedazy
                        // The NIP is written without SecurityElement.Escape, unlike the name and
                        // address.
                        sr.WriteLine("\t\t <ns:NrKontrahenta>" + nip + "</ns:NrKontrahenta>"); //  NrKontrahenta
                        // An empty name writes a fixed placeholder, logs the invoice and date, and
                        // shows a modal message box. The message box appears once for each
                        // affected row and blocks the export until it is closed.
                        if (nazwisko.Trim().Length > 0)
                            sr.WriteLine("\t\t <ns:NazwaKontrahenta>" + SecurityElement.Escape(nazwisko) + "</ns:NazwaKontrahenta>"); //  NazwaKontrahenta
                        else
                        {
                            sr.WriteLine("\t\t <ns:NazwaKontrahenta>BRAK NABYWCY</ns:NazwaKontrahenta>");
                            logger.Error(string.Format("BRAK KONTRAHENTA KOD_ODB: {0} Faktura {1} {2}",
                                reader.GetString(reader.GetOrdinal("KOD_ODB")), faktura, data_w));
                            MessageBox.Show(string.Format("BRAK KONTRAHENTA KOD_ODB: {0}\nSzczegóły w logu",
                                reader.GetString(reader.GetOrdinal("KOD_ODB"))));

                        }
                        // The address follows the same rule as the name: placeholder, log entry
                        // and one message box per affected row.
                        if (adres.Trim().Length > 0)
                            sr.WriteLine("\t\t <ns:AdresKontrahenta>" + SecurityElement.Escape(adres) + "</ns:AdresKontrahenta>"); //  AdresKontrahenta
                        else
                        {
                            sr.WriteLine("\t\t <ns:AdresKontrahenta>BRAK ADRESU</ns:AdresKontrahenta>");
                            logger.Error(string.Format("BRAK ADRESU KONTRAHENTA KOD_ODB: {0} Faktura {1} {2}",
                                reader.GetString(reader.GetOrdinal("KOD_ODB")), faktura, data_w));
                            MessageBox.Show(string.Format("BRAK ADRESU KONTRAHENTA KOD_ODB: {0}\nSzczegóły w logu",
                                reader.GetString(reader.GetOrdinal("KOD_ODB"))));
                        }
                        sr.WriteLine("\t\t <ns:DowodSprzedazy>" + SecurityElement.Escape(faktura) + "</ns:DowodSprzedazy>"); //  DowodSprzedazy
                        sr.WriteLine("\t\t <ns:DataWystawienia>" + data_w.ToString("yyyy-MM-dd") + "</ns:DataWystawienia>"); //  DataWystawienia
                        sr.WriteLine("\t\t <ns:DataSprzedazy>" + data_s.ToString("yyyy-MM-dd") + "</ns:DataSprzedazy>"); // DataSprzedazy                                 

                        // Net goes in the first field and tax in the second: "0%" gives K_13, "5%"
                        // K_15/K_16, "7%" or "8%" K_17/K_18, "22%" or "23%" K_19/K_20, "zw." K_10,
                        // and "oo" K_31. Any other rate text gives a row with no amount fields.
                        // For example, "23%" with WARTOSC 1000.00 and WARTOSC_VAT 230.00 writes
                        // K_19 1000.00 and K_20 230.00.
                        if (vat_op == "0%")
                        {
                            //  K_13                            
                            sr.WriteLine("\t\t <ns:K_13>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_13>");
                        }
                        else
                            if (vat_op == "5%")
                        {
                            // K_15, K_16                             
                            sr.WriteLine("\t\t <ns:K_15>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_15>");
                            // decimal.ToString keeps the scale that came from the database, so
                            // 230.00 stays 230.00 and is not shortened to 230.
                            sr.WriteLine("\t\t <ns:K_16>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC_VAT")).ToString(provider) + "</ns:K_16>");
                        }
                        else
                                if (vat_op == "7%" || vat_op == "8%")
                        {
                            // K_17, K_18
                            sr.WriteLine("\t\t <ns:K_17>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_17>");
                            sr.WriteLine("\t\t <ns:K_18>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC_VAT")).ToString(provider) + "</ns:K_18>");
                        }
                        else
                                    if (vat_op == "22%" || vat_op == "23%")
                        {
                            // K_19, K_20
                            sr.WriteLine("\t\t <ns:K_19>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_19>");
                            sr.WriteLine("\t\t <ns:K_20>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC_VAT")).ToString(provider) + "</ns:K_20>");
                        }
                        else
                                        if (vat_op == "zw.")
                        {
                            // K_10
                            sr.WriteLine("\t\t <ns:K_10>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_10>");
                        }
                        else
                                            if (vat_op == "oo")
                        {
                            // K_31
                            sr.WriteLine("\t\t <ns:K_31>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_31>");
                        }
                        // LiczbaWierszySprzedazy  -> po zakończeniu pętli



                        readerOdb.Close();
                        // Closes the row element. The element is written for every result row even
                        // when no amount field matched.
                        sr.WriteLine("\t\t</ns:SprzedazWiersz>");

                    }


                    // Written after the loop because both values are known only once every row has
                    // been read.
                    sr.WriteLine("\t\t<ns:SprzedazCtrl>");
                    sr.WriteLine("\t\t <ns:LiczbaWierszySprzedazy>" + lp.ToString() + "</ns:LiczbaWierszySprzedazy>");

                    // The control tax total comes from a separate query with the same tables,
                    // filter and date parameters as the row query. It therefore covers the same
                    // invoice lines. Ordinal 1 is wartosc_vat; with no invoices it is NULL and
                    // written as 0.
                    FbCommand cmdCtrVAT = conn.CreateCommand();
                    // Same transaction as the row and buyer queries above.
                    cmdCtrVAT.Transaction = transaction;
                    if (zbytwoda)
                    {
                        cmdCtrVAT.CommandText = @"select
                                            sum(f.wartosc) as wartosc,
                                            sum(f.wartosc_vat) as wartosc_vat,
                                            sum(f.wartosc_brutto) as wartosc_brutto
                                            from faktura2 f, faktura1
                                            where
                                            faktura1.czy_nota = 0 and
                                            faktura1.ident_fakt=f.ident_fakt and
                                            faktura1.nr_fakt=f.nr_fakt and
                                            faktura1.rok_fakt=f.rok_fakt
                                            and faktura1.data_w between @data_w1 and @data_w2";
                    }
                    else
                    {
                        cmdCtrVAT.CommandText = @"select
                                            sum(f.wartosc) as wartosc,
                                            sum(f.wartosc_vat) as wartosc_vat,
                                            sum(f.wartosc_brutto) as wartosc_brutto
                                            from sm_faktura2 f, sm_faktura1
                                            where
                                            sm_faktura1.czy_nota = 0 and
                                            sm_faktura1.ident_fakt=f.ident_fakt and
                                            sm_faktura1.nr_fakt=f.nr_fakt and
                                            sm_faktura1.rok_fakt=f.rok_fakt
                                            and sm_faktura1.data_w between @data_w1 and @data_w2";
                    }
                    // The command is new and has no parameters yet; the two added here match the
                    // row query's bounds.
                    cmdCtrVAT.Parameters.Clear();
                    cmdCtrVAT.Parameters.Add("data_w1", _oddata.Date);
                    cmdCtrVAT.Parameters.Add("data_w2", _dodata.Date);
                    FbDataReader readerCtrVAT = cmdCtrVAT.ExecuteReader();
                    // An aggregate with no GROUP BY always returns exactly one row, so this single
                    // Read always finds a row, even for an empty period.
                    readerCtrVAT.Read();
                    // This total sums WARTOSC_VAT across every selected line, including rows whose
                    // rate text matched no K_ field. It can therefore differ from the sum of K_16,
                    // K_18 and K_20 written above.
                    sr.WriteLine("\t\t <ns:PodatekNalezny>" + (readerCtrVAT.IsDBNull(1) ? 0 : readerCtrVAT.GetDecimal(1)).ToString(provider) + "</ns:PodatekNalezny>");
                    readerCtrVAT.Close();
                    sr.WriteLine("\t\t</ns:SprzedazCtrl>");


                    sr.WriteLine("</ns:JPK>");
                }
                // The returned value is the path chosen in the dialog, the file written.
                outputfile = saveVATDlg.FileName;
                GC.Collect();

                // The confirmation appears while the tab is still disabled; the finally block
                // re-enables it after the message box is closed.
                System.Windows.Forms.MessageBox.Show(string.Format("Zapisano plik - {0}", outputfile), "Informacja");
            }
            finally
            {
                // Closing here releases the connection on every path, including exceptions thrown
                // from the queries or the writer.
                if (conn != null)
                    conn.Close();
                // The cursor and tab are restored on success, on cancel and on failure alike.
                Cursor.Current = Cursors.Default;
                tabJPK.Enabled = true;
            }
            // Reached only after a completed export; by then outputfile holds the written path.
            return outputfile;
        }


        /// <summary>
        /// Both pickers' .Date values drop the time of day before the export runs. The returned
        /// path is not used here.
        /// </summary>
        private void cmdVATExecute_Click(object sender, EventArgs e)
        {
            // Index 1, and any other index including -1 when nothing is selected, runs
            // eksportVAT_2. Only index 0 calls eksportVAT.
            switch (cbverVAT.SelectedIndex)
            {
                case 0:
                    eksportVAT(odPicker.Value.Date, doPicker.Value.Date);

                    break;
                case 1:
                    eksportVAT_2(odPicker.Value.Date, doPicker.Value.Date);
                    break;
                default:
                    eksportVAT_2(odPicker.Value.Date, doPicker.Value.Date);
                    break;
            }
        }


        /// <summary>
        /// Builds a multi-line summary of the company settings for lblInformacje. This text goes to
        /// a label, not to XML, so it is not escaped.
        /// </summary>
        private void DisplayInfo()
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("Kod US: " + Properties.Settings.Default.KodUrzedu);
            sb.AppendLine("Nazwa: " + Properties.Settings.Default.NazwaPelna);
            sb.AppendLine("NIP: " + Properties.Settings.Default.NIP);
            sb.AppendLine("REGON: " + Properties.Settings.Default.REGON);
            sb.AppendLine("Kraj (kod): " + Properties.Settings.Default.KodKraju);
            sb.AppendLine("Województwo: " + Properties.Settings.Default.Wojewodztwo);
            sb.AppendLine("Powiat: " + Properties.Settings.Default.Powiat);
            sb.AppendLine("Gmina: " + Properties.Settings.Default.Gmina);

            // The flat number is appended only when NrLokalu is non-blank, so there is no trailing
            // space when it is missing.
            if (Properties.Settings.Default.NrLokalu.Trim().Length > 0)
                sb.AppendLine("Adres: " + Properties.Settings.Default.Ulica + " " + Properties.Settings.Default.NrDomu + " " + Properties.Settings.Default.NrLokalu);
            else
                sb.AppendLine("Adres: " + Properties.Settings.Default.Ulica + " " + Properties.Settings.Default.NrDomu);

            sb.AppendLine("Miejscowość: " + Properties.Settings.Default.Miejscowosc);
            sb.AppendLine("Kod pocztowy: " + Properties.Settings.Default.KodPocztowy);
            sb.AppendLine("Poczta: " + Properties.Settings.Default.Poczta);
            // Replaces the label text in one assignment once every line has been added.
            lblInformacje.Text = sb.ToString();
        }
        #endregion





    }


}

/*
 * Exports sales invoices from a Firebird database into a JPK_VAT XML file, writing the XML line by
 * line as text. After the user picks a path, the header and company block are filled from
 * application settings and from the form's purpose option. One query then groups invoice lines per
 * invoice and VAT rate, and each grouped row becomes a sale entry whose buyer data comes from a
 * second query run once per row. A third query totals VAT over the same filter for the control
 * block. The ZBYTwoda setting picks the table set and buyer lookup for all three queries, and the
 * form stays disabled with a wait cursor until the export ends.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FirebirdSql.Data.FirebirdClient;
using System.IO;
using System.Globalization;
using NLog;
using JPK.Properties;
using ICSharpCode.SharpZipLib.Zip;

namespace JPK
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Writes the JPK_VAT sales register for invoices whose issue date falls between the two
        /// dates, both days included. It returns the path picked in the dialog, or an empty string if the
        /// user cancels the dialog or any step throws.
        /// </summary>
        public string eksportVAT(DateTime _oddata, DateTime _dodata )
        {
            // Starts empty so that every exit which skips the final assignment, including the
            // cancelled dialog and the catch block, returns an empty string.
            string Wynik = string.Empty;

            try
            {
                // Declared outside the inner try so the finally block can reach it; it stays null
                // when the dialog is cancelled or a step fails before the connection object is
                // created, and the null check then skips the close.
                FbConnection cn = null;

                // The inner try/finally restores the cursor and re-enables tabJPK on every way
                // out, including the early return after a cancelled dialog. The outer catch runs
                // after that cleanup and turns any exception into a message box and an empty
                // result.
                try
                {

                // Amounts are formatted with this provider so the decimal separator is a dot
                // whatever the current culture; 1234.50m is written as 1234.50, with no group
                // separator, because decimal.ToString(provider) uses the general format.
                NumberFormatInfo provider = new NumberFormatInfo();
                provider.NumberDecimalSeparator = ".";

                string _DBconn = getDBCSconnection();

                // The suggested name carries the current time down to the second, so exports
                // started in different seconds are offered different file names.
                string nazwapliku = string.Format("JPK_VAT_{0}.xml", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                string katalogzapisu = Settings.Default.OutputDir;
               

                saveVATDlg.InitialDirectory = katalogzapisu;
                saveVATDlg.FileName = nazwapliku;

                // A cancelled dialog returns the empty string at once; the finally below still
                // runs, and tabJPK, not yet disabled, simply stays enabled.
                if (saveVATDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return Wynik;
                tabJPK.Enabled = false;

                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                // Passing false overwrites any existing file, and Encoding.UTF8 writes a byte
                // order mark before the declared utf-8 prolog. The using block flushes and closes
                // the file before Wynik is set; if a step throws, whatever was already written
                // stays in the file.
                using (StreamWriter outputFile = new StreamWriter(saveVATDlg.FileName, false, Encoding.UTF8))
                {

                    // Read once and reused by the invoice query, the buyer command and the totals
                    // query, so all three run against the same table set: true uses
                    // faktura1/faktura2 and the ODBIORCY_DATA procedure, false uses
                    // sm_faktura1/sm_faktura2.
                    bool zbytwoda = Settings.Default.ZBYTwoda;

                    outputFile.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    outputFile.WriteLine("<ns:JPK xmlns:ns=\"http://jpk.mf.gov.pl/wzor/2016/03/09/03094/\" xmlns:def=\"http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2016/01/25/eD/DefinicjeTypy/\" >");


                    // Naglowek JPK
                    outputFile.WriteLine("\t<ns:Naglowek>");
                    outputFile.WriteLine("\t\t<ns:KodFormularza kodSystemowy=\"JPK_VAT (1)\" wersjaSchemy=\"1-0\">JPK_VAT</ns:KodFormularza>");
                    outputFile.WriteLine("\t\t<ns:WariantFormularza>1</ns:WariantFormularza>");

                    // The purpose code comes from the Tag of whichever option is checked;
                    // Convert.ToSByte throws on a Tag that is not a small integer, and that
                    // exception ends the export through the outer catch.
                    if (gbCelZlozeniaBase.Checked)
                        outputFile.WriteLine("\t\t<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaBase.Tag) + "</ns:CelZlozenia>");
                    else
                        outputFile.WriteLine("\t\t<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaFix.Tag) + "</ns:CelZlozenia>");

                    // The "o" round-trip format writes the local time with fractional seconds and
                    // the UTC offset.
                    outputFile.WriteLine("\t\t<ns:DataWytworzeniaJPK>" + DateTime.Now.ToString("o") + "</ns:DataWytworzeniaJPK>");
                    // Only the date part of each bound is written, matching the .Date values bound
                    // to the query parameters below.
                    outputFile.WriteLine("\t\t<ns:DataOd>" + _oddata.ToString("yyyy-MM-dd") + "</ns:DataOd>");
                    outputFile.WriteLine("\t\t<ns:DataDo>" + _dodata.ToString("yyyy-MM-dd") + "</ns:DataDo>");
                    // These codes are written unescaped, so they must not contain XML special
                    // characters; the company name and address below are escaped.
                    outputFile.WriteLine("\t\t<ns:DomyslnyKodWaluty>" + Settings.Default.KodWaluty + "</ns:DomyslnyKodWaluty>");
                    outputFile.WriteLine("\t\t<ns:KodUrzedu>" + Settings.Default.KodUrzedu + "</ns:KodUrzedu>");
                    outputFile.WriteLine("\t</ns:Naglowek>");

                    // Podmiot1 
                    outputFile.WriteLine("\t<ns:Podmiot1>");
                    outputFile.WriteLine("\t\t<ns:IdentyfikatorPodmiotu>");
                    outputFile.WriteLine("\t\t <def:NIP>" + Settings.Default.NIP + "</def:NIP>");
                    // SecurityElement.Escape replaces &, <, >, quotes and apostrophes with
                    // entities, so a name such as "A & B" is written as "A &amp; B" and the
                    // element stays well-formed.
                    outputFile.WriteLine("\t\t <def:PelnaNazwa>" + System.Security.SecurityElement.Escape(Settings.Default.NazwaPelna) + "</def:PelnaNazwa>");
                    outputFile.WriteLine("\t\t <def:REGON>" + Settings.Default.REGON + "</def:REGON>");
                    outputFile.WriteLine("\t\t</ns:IdentyfikatorPodmiotu>");
                    outputFile.WriteLine("\t\t<ns:AdresPodmiotu>");
                    outputFile.WriteLine("\t\t <def:KodKraju>" + System.Security.SecurityElement.Escape(Settings.Default.KodKraju) + "</def:KodKraju>");
                    outputFile.WriteLine("\t\t <def:Wojewodztwo>" + System.Security.SecurityElement.Escape(Settings.Default.Wojewodztwo) + "</def:Wojewodztwo>");
                    outputFile.WriteLine("\t\t <def:Powiat>" + System.Security.SecurityElement.Escape(Settings.Default.Powiat) + "</def:Powiat>");
                    outputFile.WriteLine("\t\t <def:Gmina>" + System.Security.SecurityElement.Escape(Settings.Default.Gmina) + "</def:Gmina>");
                    outputFile.WriteLine("\t\t <def:Ulica>" + System.Security.SecurityElement.Escape(Settings.Default.Ulica) + "</def:Ulica>");
                    outputFile.WriteLine("\t\t <def:NrDomu>" + System.Security.SecurityElement.Escape(Settings.Default.NrDomu) + "</def:NrDomu>");
                    outputFile.WriteLine("\t\t <def:Miejscowosc>" + System.Security.SecurityElement.Escape(Settings.Default.Miejscowosc) + "</def:Miejscowosc>");
                    outputFile.WriteLine("\t\t <def:KodPocztowy>" + System.Security.SecurityElement.Escape(Settings.Default.KodPocztowy) + "</def:KodPocztowy>");
                    outputFile.WriteLine("\t\t <def:Poczta>" + System.Security.SecurityElement.Escape(Settings.Default.Poczta) + "</def:Poczta>");
                    outputFile.WriteLine("\t\t</ns:AdresPodmiotu>");
                    outputFile.WriteLine("\t</ns:Podmiot1>");

                    // Odczyt danych
                    FbTransaction tr = null;
                    FbDataReader reader;

                    string sqltxt = string.Empty;

                    // The connection is opened only after the header and company block are already
                    // in the file, so a connection failure leaves just those parts in it, and the
                    // outer catch reports the error.
                    cn = new FbConnection(_DBconn);

                    logger.Info("Łączenie ...");

                    cn.Open();

                    logger.Info("Połączono ...");

                    // All three commands are bound to this one transaction, so the grouped rows,
                    // the buyer data and the totals are read within the same transaction.
                    tr = cn.BeginTransaction();

                    if (zbytwoda)
                    {
                        // Only headers with czy_nota = 0 are taken, and lines are summed per
                        // invoice key, VAT_OP, VAT and buyer code. For example, lines with net
                        // 100, 50 and 10, all at "23%", yield one row with WARTOSC 160, while a
                        // second rate on the same invoice adds a second row.
                        sqltxt = @"select f.ident_fakt,f.nr_fakt,f.rok_fakt,f.vat_op,f.vat,f.kod_odb,faktura1.data_w,faktura1.data_s,faktura1.faktura,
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
                        // Same column list and grouping as the query above, run over the sm_
                        // tables, so the column names the loop reads exist in both modes.
                        sqltxt = @"select f.ident_fakt,f.nr_fakt,f.rok_fakt,f.vat_op,f.vat,f.kod_odb,sm_faktura1.data_w,sm_faktura1.data_s,sm_faktura1.faktura,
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

                    FbCommand cmd1st = new FbCommand();
                    cmd1st.Connection = cn;
                    cmd1st.Transaction = tr;
                    cmd1st.CommandText = sqltxt;
                    // The parameters are the date parts of the two bounds, and BETWEEN includes
                    // both ends.
                    cmd1st.Parameters.Add("data_w1", _oddata.Date);
                    cmd1st.Parameters.Add("data_w2", _dodata.Date);

                    logger.Info("Wykonanie procedury");

                    // This reader stays open for the whole loop while the buyer command runs once
                    // per row on the same connection and transaction.
                    reader = cmd1st.ExecuteReader();

                    // Zdefiniowanie komendy do określenia nagłowka faktury
                    FbCommand cmdOdbiorca = cn.CreateCommand();
                    cmdOdbiorca.Transaction = tr;
                    if (zbytwoda)
                    {
                        // The procedure is called with the issue date and buyer code taken from
                        // each grouped row. This column list includes poczta and regon, which the
                        // other mode's list lacks.
                        cmdOdbiorca.CommandText = @"select nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, regon,
                                           ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, poczta, czy_nota, czy_nab,
                                           n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                           from ODBIORCY_DATA(@dataw, @kod_odb)";
                    }
                    else
                    {
                        // In this mode the buyer data is the invoice's own header row in
                        // SM_FAKTURA1, matched on the three key columns of the current grouped
                        // row.
                        cmdOdbiorca.CommandText = @"SELECT nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, 
                                                       ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, czy_nota, czy_nab,
                                                       n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                                       FROM SM_FAKTURA1 where ident_fakt = @ident and nr_fakt=@fakt and rok_fakt=@rok";
                    }

                    logger.Info("Odczyt danych");

                    // Numbers the entries from 1 and later becomes LiczbaWierszySprzedazy, so the
                    // row count in the control block always equals the number of entries written.
                    int lp = 0;

                    while (reader.Read())
                    {
                        
                        lp++;

                        outputFile.WriteLine("\t\t<ns:SprzedazWiersz typ=\"G\">");

                        // Sprawdzenie nagłówka faktury
                        FbDataReader odbiorca_reader;
                        // The same command object is reused for every row, so the previous row's
                        // parameters are cleared first; without this, each Add would append a
                        // second set under the same names.
                        cmdOdbiorca.Parameters.Clear();
                        if (zbytwoda)
                        {
                            // Only the issue date and buyer code are passed here; the other branch
                            // passes the invoice key instead, matching the parameters its query
                            // text expects.
                            cmdOdbiorca.Parameters.Add("dataw", reader.GetDateTime(reader.GetOrdinal("DATA_W")));
                            cmdOdbiorca.Parameters.Add("kod_odb", reader.GetString(reader.GetOrdinal("KOD_ODB")));
                        }
                        else
                        {
                            cmdOdbiorca.Parameters.Add("ident", reader.GetString(reader.GetOrdinal("IDENT_FAKT")));
                            cmdOdbiorca.Parameters.Add("fakt", reader.GetInt32(reader.GetOrdinal("NR_FAKT")));
                            cmdOdbiorca.Parameters.Add("rok", reader.GetInt32(reader.GetOrdinal("ROK_FAKT")));
                        }
                       
                        odbiorca_reader = cmdOdbiorca.ExecuteReader();
                        // With no buyer row, the name and address stay empty and get the
                        // placeholders below.
                        bool jestOdbiorca = odbiorca_reader.Read();

                        // Dane faktury
                        DateTime data_w = reader.GetDateTime(reader.GetOrdinal("data_w"));
                        DateTime data_s = reader.GetDateTime(reader.GetOrdinal("data_s"));
                        string nrFakt = string.Empty;
                        
                        // When the faktura column is NULL or blank, a number is built from the key
                        // instead: IDENT_FAKT "FV " with NR_FAKT 12 and ROK_FAKT 9 gives
                        // "FV/12/9".
                        if (reader.IsDBNull(reader.GetOrdinal("faktura")) || reader.GetString(reader.GetOrdinal("faktura")).Trim().Length ==0) {
                            nrFakt = reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim() + "/" + reader.GetInt32(reader.GetOrdinal("NR_FAKT")).ToString() + "/" + reader.GetInt32(reader.GetOrdinal("ROK_FAKT")).ToString();
                        } else nrFakt = reader.GetString(reader.GetOrdinal("faktura")).Trim();
                        

                        string nOdb = string.Empty;
                        string adresOdb = string.Empty;


                        // Dane odbiorcy
                        Int16 czy_nab = -1;
                        // A missing buyer row and a NULL czy_nab both count as 0, so the czy_nab =
                        // 1 branch is reached only after a buyer row was actually read.
                        if (jestOdbiorca && !odbiorca_reader.IsDBNull(odbiorca_reader.GetOrdinal("czy_nab")))
                            czy_nab = odbiorca_reader.GetInt16(odbiorca_reader.GetOrdinal("czy_nab"));
                        else
                            czy_nab = 0;

                        // With czy_nab equal to 1, the N_ columns supply the name and address in
                        // place of the regular buyer columns.
                        if (czy_nab == 1)
                        {
                            // Inny odbiorca
                            nOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_NAZWISKO")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_IMIE")).Trim();
                            // The SM_FAKTURA1 query selects no POCZTA or N_POCZTA column, so
                            // zbytwoda must stay the first operand. Short-circuiting keeps
                            // GetOrdinal from being called on a column that query lacks, which
                            // would throw.
                            if (zbytwoda && !odbiorca_reader.IsDBNull(odbiorca_reader.GetOrdinal("N_POCZTA")) && odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_POCZTA")).Trim().Length >0)
                            {
                                // The parts are trimmed and joined with single spaces in the order
                                // postcode, post office, town, UL_PL, street and number; an empty
                                // part still keeps its separator, which leaves two spaces in a
                                // row.
                                adresOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_KOD_POCZ")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_POCZTA")).Trim() + " " +
                                   odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_MIASTO")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_UL_PL")).Trim() + " " +
                                   odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_ULICA")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_ULICA_NR")).Trim();
                            }
                            else
                            {
                                // Same join without the post-office part, used when N_POCZTA is
                                // NULL or blank or when zbytwoda is false.
                                adresOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_KOD_POCZ")).Trim() + " " +
                                  odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_MIASTO")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_UL_PL")).Trim() + " " +
                                  odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_ULICA")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("N_ULICA_NR")).Trim();
                            }
                        }
                        else if (jestOdbiorca)
                        {
                            // Dane odbiorcy
                            if (zbytwoda && !odbiorca_reader.IsDBNull(odbiorca_reader.GetOrdinal("NAZWA1")) && odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWA1")).Trim().Length > 0)
                                nOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWA1")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWA2")).Trim() + " " +
                                    odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWA3")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWA4")).Trim() + " " +
                                    odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWA5")).Trim();
                            else
                                nOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("NAZWISKO")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("IMIE")).Trim();


                            // Only the procedure query returns POCZTA, so with zbytwoda false this
                            // test stops at its first operand, and the address is always built by
                            // the else branch, without a post-office part.
                            if (zbytwoda && !odbiorca_reader.IsDBNull(odbiorca_reader.GetOrdinal("POCZTA")) && odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("POCZTA")).Trim().Length>0)
                            {
                                adresOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("KOD_POCZ")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("POCZTA")).Trim() + " " +
                                    odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("MIASTO")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("UL_PL")).Trim() + " " +
                                    odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("ULICA")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("ULICA_NR")).Trim();
                            }
                            else
                            {
                                adresOdb = odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("KOD_POCZ")).Trim() + " " +
                                   odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("MIASTO")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("UL_PL")).Trim() + " " +
                                   odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("ULICA")).Trim() + " " + odbiorca_reader.GetString(odbiorca_reader.GetOrdinal("ULICA_NR")).Trim();
                            }
                        }

                       
                        // Usuniecie znakow specjalnych
                        nOdb = RemoveSpecialChar(nOdb);
                        // Both strings are passed through RemoveSpecialChar before the blank
                        // checks below, so a value that comes back blank is reported as a missing
                        // buyer or address.
                        adresOdb = RemoveSpecialChar(adresOdb);

                        // Read untrimmed and compared exactly below, so a value such as "23% " or
                        // any rate not listed matches no branch, and that row gets no amount field
                        // at all.
                        string sstawka = reader.GetString(reader.GetOrdinal("VAT_OP"));

                        // Each entry's fields are written in a fixed order: number, sale date,
                        // issue date, document number, buyer name, buyer address, then the amount
                        // fields.
                        outputFile.WriteLine("\t\t <ns:LpSprzedazy>" + lp.ToString() + "</ns:LpSprzedazy>");
                        outputFile.WriteLine("\t\t <ns:DataSprzedazy>" + data_s.ToString("yyyy-MM-dd") + "</ns:DataSprzedazy>");
                        outputFile.WriteLine("\t\t <ns:DataWystawienia>" + data_w.ToString("yyyy-MM-dd") + "</ns:DataWystawienia>");
                        outputFile.WriteLine("\t\t <ns:NrDokumentu>" + System.Security.SecurityElement.Escape(nrFakt) + "</ns:NrDokumentu>");


                        // A blank name still produces the element, filled with fixed text, and is
                        // logged with the buyer code, document number and issue date; a message
                        // box appears for each such row and pauses the export until it is
                        // dismissed.
                        if (nOdb.Trim().Length > 0)
                        { 
                             outputFile.WriteLine("\t\t <ns:NazwaNabywcy>" + System.Security.SecurityElement.Escape(nOdb) + "</ns:NazwaNabywcy>");
                        }
                        else
                        {
                            outputFile.WriteLine("\t\t <ns:NazwaNabywcy>BRAK NABYWCY</ns:NazwaNabywcy>");
                            logger.Error(string.Format("BRAK NABYWCY KOD_ODB: {0} Faktura {1} {2}", reader.GetString(reader.GetOrdinal("KOD_ODB")),nrFakt,data_w));
                            MessageBox.Show(string.Format("BRAK NABYWCY KOD_ODB: {0}\nSzczegóły w logu", reader.GetString(reader.GetOrdinal("KOD_ODB"))));
                        }
                          
                        // Same handling for a blank address: fixed text in the element, an error
                        // log entry and one message box per row.
                        if (adresOdb.Trim().Length > 0)
                        { 
                            outputFile.WriteLine("\t\t <ns:AdresNabywcy>" + System.Security.SecurityElement.Escape(adresOdb) + "</ns:AdresNabywcy>");
                        }
                        else
                        {
                            outputFile.WriteLine("\t\t <ns:AdresNabywcy>BRAK ADRESU</ns:AdresNabywcy>");
                            logger.Error(string.Format("BRAK ADRESU KOD_ODB: {0} Faktura {1} {2}", reader.GetString(reader.GetOrdinal("KOD_ODB")), nrFakt, data_w));
                            MessageBox.Show(string.Format("BRAK ADRESU KOD_ODB: {0}\nSzczegóły w logu", reader.GetString(reader.GetOrdinal("KOD_ODB"))));
                        }
                        

                        // Rate to field mapping: "0%" writes only the net amount to K_13, "5%"
                        // writes net and VAT to K_15 and K_16, "7%" or "8%" to K_17 and K_18,
                        // "22%" or "23%" to K_19 and K_20, "zw." only net to K_10, and "oo" only
                        // net to K_31. A "23%" row with WARTOSC 160.00 and WARTOSC_VAT 36.80
                        // writes K_19 160.00 and K_20 36.80.
                        if (sstawka == "0%") // 0%
                        {
                            outputFile.WriteLine("\t\t <ns:K_13>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_13>");
                        }
                        else if (sstawka == "5%") // 5%
                        {
                            outputFile.WriteLine("\t\t <ns:K_15>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_15>");
                            outputFile.WriteLine("\t\t <ns:K_16>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC_VAT")).ToString(provider) + "</ns:K_16>");
                        }
                        else if (sstawka == "7%" || sstawka == "8%") // 7% i 8%
                        {
                            outputFile.WriteLine("\t\t <ns:K_17>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_17>");
                            outputFile.WriteLine("\t\t <ns:K_18>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC_VAT")).ToString(provider) + "</ns:K_18>");
                        }
                        else if (sstawka == "22%" || sstawka == "23%") // 22% i 23%
                        {
                            outputFile.WriteLine("\t\t <ns:K_19>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_19>");
                            outputFile.WriteLine("\t\t <ns:K_20>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC_VAT")).ToString(provider) + "</ns:K_20>");
                        }
                        else if (sstawka == "zw.") //zw
                        {
                            outputFile.WriteLine("\t\t <ns:K_10>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_10>");
                        }
                        else if (sstawka == "oo") //oo
                        {
                            outputFile.WriteLine("\t\t <ns:K_31>" + reader.GetDecimal(reader.GetOrdinal("WARTOSC")).ToString(provider) + "</ns:K_31>");
                        }

                        // The buyer reader is closed before the loop runs the command again for
                        // the next row, so only one buyer reader is open at a time.
                        odbiorca_reader.Close();

                        outputFile.WriteLine("\t\t</ns:SprzedazWiersz>");
                    }


                    outputFile.WriteLine("\t\t<ns:SprzedazCtrl>");
                    // The count comes from lp rather than from a query, so it matches the number
                    // of SprzedazWiersz elements written above.
                    outputFile.WriteLine("\t\t <ns:LiczbaWierszySprzedazy>" + lp.ToString() + "</ns:LiczbaWierszySprzedazy>");

                    // Zdefiniowanie komendy wyliczajacej sume
                    FbCommand sumcmd = cn.CreateCommand();
                    sumcmd.Transaction = tr;

                    if (zbytwoda)
                    {
                        // The totals query repeats the row query's filter without grouping, so its
                        // VAT sum equals the total WARTOSC_VAT over every row written, including
                        // rows whose rate matched no K field.
                        sumcmd.CommandText = @"select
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
                        sumcmd.CommandText = @"select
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

                    // The command is new, so Clear has nothing to remove here; the bounds are
                    // bound exactly as for the row query so both cover the same invoices.
                    sumcmd.Parameters.Clear();
                    sumcmd.Parameters.Add("data_w1", _oddata.Date);
                    sumcmd.Parameters.Add("data_w2", _dodata.Date);
                    FbDataReader sumreader = sumcmd.ExecuteReader();
                    // An aggregate query without GROUP BY returns exactly one row, so this Read
                    // succeeds even for a period with no invoices, and the sums in that row are
                    // then NULL.
                    sumreader.Read();

                    // Column 1 is wartosc_vat, the total output VAT for the period; NULL when the
                    // period has no invoices, written as 0.
                    outputFile.WriteLine("\t\t <ns:PodatekNalezny>" + (sumreader.IsDBNull(1) ? 0 : sumreader.GetDecimal(1)).ToString(provider) + "</ns:PodatekNalezny>");
                    sumreader.Close();
                    outputFile.WriteLine("\t\t</ns:SprzedazCtrl>");

                    // The root element is closed inside the using block, before the writer is
                    // flushed and the file closed.
                    outputFile.WriteLine("</ns:JPK>");
                }
                // The file chosen in the dialog, the one written, goes to the caller and to the
                // message below.
                Wynik = saveVATDlg.FileName;
                

                GC.Collect();

                System.Windows.Forms.MessageBox.Show(string.Format("Zapisano plik - {0}", Wynik), "Informacja");

                }
                finally
                {
                    if (cn != null) cn.Close();

                    // The cursor and the tab are restored here rather than after the success
                    // message, so after a failure the normal cursor and an enabled tab are back
                    // before the outer catch shows its error box.
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    tabJPK.Enabled = true;
                }

            }
            catch (Exception exp)
            {
                // Resets any path assigned before the failure, for example when the success
                // message box throws, so the caller gets an empty string whenever an exception
                // reaches this block.
                Wynik = string.Empty;
                StringBuilder komunikat = new StringBuilder();
                komunikat.AppendLine("Błąd podczas eksportu danych do pliku!");
                komunikat.AppendLine("Komunikat: " + exp.Message);
                // The box shows only exp.Message under a fixed first line; this block writes no
                // log entry and keeps no stack trace.
                System.Windows.Forms.MessageBox.Show(komunikat.ToString(), "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }


            // Returns the path chosen in the dialog after a successful export, and an empty string
            // after a cancel or a failure.
            return Wynik;
        }

    }
}

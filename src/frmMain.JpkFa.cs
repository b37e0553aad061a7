/*
 * Builds a JPK_FA XML document by writing plain text lines to a UTF-8 file chosen in a save
 * dialog. The header and seller block come from application settings, and invoice data is read
 * from a Firebird database through one connection and one transaction. The bZBYTwoda setting
 * switches every query between the faktura1/faktura2 tables with the ODBIORCY_DATA buyer procedure
 * and the sm_faktura1/sm_faktura2 tables, and it also changes how line items are described. Each
 * invoice header row triggers more lookups for buyer data, per-rate amounts and, for ZK
 * corrections, the corrected invoice. After that loop come a count and a gross control sum, then a
 * second query over the same dates writes one line element per item and a net control sum. Because
 * the XML is streamed line by line, the order of the writes is the order of the document.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using NLog;
using FirebirdSql.Data.FirebirdClient;
using System.Security;

namespace JPK
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Writes a JPK_FA invoice file for invoices whose issue date falls between _oddata and
        /// _dodata, both inclusive and compared by date only. It returns the path picked in the save
        /// dialog, or an empty string if the save dialog is cancelled.
        /// </summary>
        public string eksportFA(DateTime _oddata, DateTime _dodata)
        {
            // Stays empty unless the export reaches its end, because it is assigned only after the
            // closing root tag is written. A cancelled dialog therefore returns an empty string,
            // and an exception leaves the method with no return value.
            string strTargetFile = String.Empty;
            // Declared outside the try so that the finally block can close it. It is still null if
            // the dialog is cancelled or if anything fails before the connection object is
            // created.
            FbConnection conn = null;
            try
            {
                // Every amount below is formatted with this provider, so decimals use a dot
                // whatever the current culture is. For example, 1234.5m becomes "1234.5".
                // decimal.ToString with no format string uses general formatting, so no group
                // separator appears.
                System.Globalization.NumberFormatInfo numberFormatInfo = new System.Globalization.NumberFormatInfo();
                numberFormatInfo.NumberDecimalSeparator = ".";
                string connString = getDBCSconnection();
                // The suggested file name is built from the current local time as JPK_FA_, then
                // yyyyMMdd_HHmmss, then .xml. The user may change it in the dialog, and only the
                // name confirmed there is used afterwards.
                string _tmp_filename = String.Format("JPK_FA_{0}.xml", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                // The dialog opens in the configured output directory with the suggested name
                // filled in.
                string _output_dir = JPK.Properties.Settings.Default.OutputDir;
                saveVATDlg.InitialDirectory = _output_dir;
                saveVATDlg.FileName = _tmp_filename;
                // Cancelling returns before anything is written or any connection is opened. The
                // finally block still runs, finds conn null, and only restores the cursor and the
                // tab.
                if (saveVATDlg.ShowDialog() != DialogResult.OK) return strTargetFile;

                // The tab is disabled and the wait cursor is shown for the whole export. The
                // finally block undoes both on success, cancel or exception.
                tabJPK.Enabled = false;
                Cursor.Current = Cursors.WaitCursor;
                // Opens the chosen file for overwrite, since append is false, with Encoding.UTF8,
                // which writes a byte order mark before the XML declaration.
                using (StreamWriter sw = new StreamWriter(saveVATDlg.FileName, false, Encoding.UTF8))
                {
                    // Read once and used for every table and column choice below, so the header,
                    // buyer, correction, control and line queries all use the same table family.
                    bool bZBYTwoda = JPK.Properties.Settings.Default.ZBYTwoda;
                    sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                    // The root declares two prefixes: ns for the JPK_FA elements, and def for the
                    // seller identification and address elements.
                    sw.WriteLine("<ns:JPK xmlns:ns=\"http://jpk.mf.gov.pl/wzor/2016/03/09/03095/\" xmlns:def=\"http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2016/01/25/eD/DefinicjeTypy/\" >");
                    sw.WriteLine("\t<ns:Naglowek>");
                    sw.WriteLine("\t\t<ns:KodFormularza kodSystemowy=\"JPK_FA (1)\" wersjaSchemy=\"1-0\">JPK_FA</ns:KodFormularza>");
                    sw.WriteLine("\t\t<ns:WariantFormularza>1</ns:WariantFormularza>");
                    // CelZlozenia is the Tag of whichever group box is checked, converted to a
                    // signed byte. Base is used when it is checked, otherwise Fix is used without
                    // testing its state.
                    if (gbCelZlozeniaBase.Checked)
                        sw.WriteLine(String.Concat("\t\t<ns:CelZlozenia>", Convert.ToSByte(gbCelZlozeniaBase.Tag), "</ns:CelZlozenia>"));
                    else
                        sw.WriteLine(String.Concat("\t\t<ns:CelZlozenia>", Convert.ToSByte(gbCelZlozeniaFix.Tag), "</ns:CelZlozenia>"));
                    // The "o" round-trip format of local time includes fractional seconds and the
                    // local UTC offset.
                    sw.WriteLine(String.Concat("\t\t<ns:DataWytworzeniaJPK>", DateTime.Now.ToString("o"), "</ns:DataWytworzeniaJPK>"));
                    // Only the date part of each bound is written, which matches the .Date values
                    // later bound to every query.
                    sw.WriteLine(String.Concat("\t\t<ns:DataOd>", _oddata.ToString("yyyy-MM-dd"), "</ns:DataOd>"));
                    sw.WriteLine(String.Concat("\t\t<ns:DataDo>", _dodata.ToString("yyyy-MM-dd"), "</ns:DataDo>"));
                    // The currency code and the tax office code are written exactly as stored in
                    // settings, without escaping.
                    sw.WriteLine(String.Concat("\t\t<ns:DomyslnyKodWaluty>", JPK.Properties.Settings.Default.KodWaluty, "</ns:DomyslnyKodWaluty>"));
                    sw.WriteLine(String.Concat("\t\t<ns:KodUrzedu>", JPK.Properties.Settings.Default.KodUrzedu, "</ns:KodUrzedu>"));
                    sw.WriteLine("\t</ns:Naglowek>");
                    sw.WriteLine("\t<ns:Podmiot1>");
                    sw.WriteLine("\t\t<ns:IdentyfikatorPodmiotu>");
                    // The full name and the address are escaped. NIP and REGON are written raw, so
                    // they must not contain &, < or >.
                    sw.WriteLine(String.Concat("\t\t <def:NIP>", JPK.Properties.Settings.Default.NIP, "</def:NIP>"));
                    sw.WriteLine(String.Concat("\t\t <def:PelnaNazwa>", SecurityElement.Escape(JPK.Properties.Settings.Default.NazwaPelna), "</def:PelnaNazwa>"));
                    sw.WriteLine(String.Concat("\t\t <def:REGON>", JPK.Properties.Settings.Default.REGON, "</def:REGON>"));
                    sw.WriteLine("\t\t</ns:IdentyfikatorPodmiotu>");
                    sw.WriteLine("\t\t<ns:AdresPodmiotu>");

                    // Each address part is passed through SecurityElement.Escape, so an &, < or >
                    // in settings cannot break the XML.
                    sw.WriteLine(String.Concat("\t\t <def:KodKraju>", SecurityElement.Escape(JPK.Properties.Settings.Default.KodKraju), "</def:KodKraju>"));
                    sw.WriteLine(String.Concat("\t\t <def:Wojewodztwo>", SecurityElement.Escape(JPK.Properties.Settings.Default.Wojewodztwo), "</def:Wojewodztwo>"));
                    sw.WriteLine(String.Concat("\t\t <def:Powiat>", SecurityElement.Escape(JPK.Properties.Settings.Default.Powiat), "</def:Powiat>"));
                    sw.WriteLine(String.Concat("\t\t <def:Gmina>", SecurityElement.Escape(JPK.Properties.Settings.Default.Gmina), "</def:Gmina>"));
                    sw.WriteLine(String.Concat("\t\t <def:Ulica>", SecurityElement.Escape(JPK.Properties.Settings.Default.Ulica), "</def:Ulica>"));
                    sw.WriteLine(String.Concat("\t\t <def:NrDomu>", SecurityElement.Escape(JPK.Properties.Settings.Default.NrDomu), "</def:NrDomu>"));
                    sw.WriteLine(String.Concat("\t\t <def:Miejscowosc>", SecurityElement.Escape(JPK.Properties.Settings.Default.Miejscowosc), "</def:Miejscowosc>"));
                    sw.WriteLine(String.Concat("\t\t <def:KodPocztowy>", SecurityElement.Escape(JPK.Properties.Settings.Default.KodPocztowy), "</def:KodPocztowy>"));
                    sw.WriteLine(String.Concat("\t\t <def:Poczta>", SecurityElement.Escape(JPK.Properties.Settings.Default.Poczta), "</def:Poczta>"));
                    sw.WriteLine("\t\t</ns:AdresPodmiotu>");
                    sw.WriteLine("\t</ns:Podmiot1>");

                    FbTransaction trans = null;
                    string _select;
                    // The connection is opened only after the header and seller block are already
                    // in the file. A connection failure therefore leaves a partly written file
                    // behind, while the finally block closes whatever was opened.
                    conn = new FirebirdSql.Data.FirebirdClient.FbConnection(connString);
                    logger.Info("Łączenie ...");
                    conn.Open();
                    logger.Info("Połączono ...");
                    // This single transaction is attached to every command below, so all lookups
                    // read through the same transaction as the header query.
                    trans = conn.BeginTransaction();

                    // Both header queries return the same columns in the same order and differ
                    // only in the table. Rows whose czy_nota is not 0 are excluded, and rows are
                    // ordered by issue date.
                    if (bZBYTwoda)
                    {
                        _select = @"select f1.ident_fakt, f1.nr_fakt, f1.rok_fakt, f1.kod_odb, f1.data_w, f1.data_s,
                                    f1.data_p, f1.wartosc, f1.wartosc_vat, f1.wartosc_brutto, f1.k_ident_fakt,
                                    f1.k_nr_fakt, f1.k_rok_fakt, f1.k_data_w, f1.korekta, f1.opl_odset, f1.k_ident_fakt, f1.k_nr_fakt, f1.k_rok_fakt, f1.faktura
                                from faktura1 f1
                                where
                                --faktura1.ident_fakt=f.ident_fakt and
                                --faktura1.nr_fakt=f.nr_fakt and
                                --faktura1.rok_fakt=f.rok_fakt and 
                                f1.czy_nota = 0 and
                                f1.data_w between @data_w1 and @data_w2
                                order by f1.data_w";
                    }
                    else
                    {
                        _select = @"select f1.ident_fakt, f1.nr_fakt, f1.rok_fakt, f1.kod_odb, f1.data_w, f1.data_s,
                                    f1.data_p, f1.wartosc, f1.wartosc_vat, f1.wartosc_brutto, f1.k_ident_fakt,
                                    f1.k_nr_fakt, f1.k_rok_fakt, f1.k_data_w, f1.korekta, f1.opl_odset, f1.k_ident_fakt, f1.k_nr_fakt, f1.k_rok_fakt, f1.faktura
                                from sm_faktura1 f1
                                where
                                --faktura1.ident_fakt=f.ident_fakt and
                                --faktura1.nr_fakt=f.nr_fakt and
                                --faktura1.rok_fakt=f.rok_fakt and 
                                f1.czy_nota = 0 and
                                f1.data_w between @data_w1 and @data_w2
                                order by f1.data_w";
                    }

                    // The header command is given the connection and the transaction explicitly.
                    // The later commands made with CreateCommand still get the transaction
                    // assigned by hand.
                    FbCommand command = new FbCommand();
                    command.Connection = conn;
                    command.Transaction = trans;
                    command.CommandText = _select;
                    // The .Date values drop any time of day, and BETWEEN includes both ends. The
                    // period is therefore whole days from _oddata to _dodata.
                    command.Parameters.Add("data_w1", _oddata.Date);
                    command.Parameters.Add("data_w2", _dodata.Date);
                    logger.Info("Wykonanie procedury");
                    // This reader stays open for the whole header loop while the buyer, amount and
                    // correction commands run on the same connection and transaction.
                    FbDataReader reader = command.ExecuteReader();
                    // The buyer command is created once and reused for every invoice. Only its
                    // parameters change from row to row.
                    FbCommand cmdODB = conn.CreateCommand();
                    cmdODB.Transaction = trans;
                    // ODBIORCY_DATA takes the issue date and the buyer code. The other branch
                    // rereads the buyer fields stored on the sm_faktura1 row itself, keyed by
                    // ident, number and year. Only the ODBIORCY_DATA query returns poczta and
                    // regon, which is why the code below tests bZBYTwoda before it reads POCZTA.
                    if (bZBYTwoda)
                    {
                        cmdODB.CommandText = @"select nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, regon,
                                           ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, poczta, czy_nota, czy_nab,
                                           n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                           from ODBIORCY_DATA(@dataw, @kod_odb)";
                    }
                    else
                    {
                        cmdODB.CommandText = @"SELECT nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, 
                                                       ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, czy_nota, czy_nab,
                                                       n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                                       FROM SM_FAKTURA1 where ident_fakt = @ident and nr_fakt=@fakt and rok_fakt=@rok";
                    }
                    logger.Info("Odczyt danych");

                    int _cnt = 0;
                    // The seller address for P_3D is built once as street, house number, an
                    // optional unit number, postal code and town, separated by single spaces.
                    // Settings U, 1, 2, K and M give "U 1 2 K M". A blank or all-space unit number
                    // gives "U 1 K M".
                    string _adres_platnika = JPK.Properties.Settings.Default.Ulica + " " + JPK.Properties.Settings.Default.NrDomu + " ";
                    if (JPK.Properties.Settings.Default.NrLokalu.Trim().Length > 0)
                        _adres_platnika = _adres_platnika + JPK.Properties.Settings.Default.NrLokalu + " ";
                    _adres_platnika = _adres_platnika + JPK.Properties.Settings.Default.KodPocztowy + " " + JPK.Properties.Settings.Default.Miejscowosc;

                    // Each header row produces one Faktura element, and _cnt counts them for
                    // LiczbaFaktur.
                    while (reader.Read())
                    {
                        _cnt++;
                        sw.WriteLine("\t\t<ns:Faktura typ=\"G\">");
                        // The parameters are cleared first because Add appends and the command is
                        // reused for every row.
                        cmdODB.Parameters.Clear();
                        if (bZBYTwoda)
                        {
                            // In ZBYTwoda mode the buyer is looked up by buyer code as of the
                            // invoice's issue date.
                            cmdODB.Parameters.Add("dataw", reader.GetDateTime(reader.GetOrdinal("DATA_W")));
                            cmdODB.Parameters.Add("kod_odb", reader.GetString(reader.GetOrdinal("KOD_ODB")));
                        }
                        else
                        {
                            // In the sm_ mode the buyer is taken from the invoice's own row, using
                            // the same three key columns that identify the invoice.
                            cmdODB.Parameters.Add("ident", reader.GetString(reader.GetOrdinal("IDENT_FAKT")));
                            cmdODB.Parameters.Add("fakt", reader.GetInt32(reader.GetOrdinal("NR_FAKT")));
                            cmdODB.Parameters.Add("rok", reader.GetInt32(reader.GetOrdinal("ROK_FAKT")));
                        }
                        // Only the first buyer row is used. The reader stays open until the end of
                        // the invoice element because P_5B reads the NIP from it later.
                        FbDataReader readerODB = cmdODB.ExecuteReader();
                        // With no buyer row, the name and address stay empty and get the
                        // placeholders below, and P_5B is left out.
                        bool _jest_odbiorca = readerODB.Read();
                        DateTime _dataw, _datas;
                        // The issue date becomes P_1, and the data_s date becomes P_6.
                        _dataw = reader.GetDateTime(reader.GetOrdinal("data_w"));
                        _datas = reader.GetDateTime(reader.GetOrdinal("data_s"));
                        string _nr_fakt = String.Empty;
                        // The invoice number is the faktura column when it is not NULL and not
                        // blank. IsDBNull is tested first, so GetString never sees NULL. Otherwise
                        // the number is composed as ident/number/year: ident "AB " with number 12
                        // gives "AB/12/" followed by the year.
                        if (reader.IsDBNull(reader.GetOrdinal("faktura")) || reader.GetString(reader.GetOrdinal("faktura")).Trim().Length == 0)
                        {
                            _nr_fakt = reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim() + "/" + reader.GetInt32(reader.GetOrdinal("NR_FAKT")).ToString() + "/" + reader.GetInt32(reader.GetOrdinal("ROK_FAKT")).ToString();
                        }
                        else _nr_fakt = reader.GetString(reader.GetOrdinal("faktura")).Trim();

                        string _adres_nabywcy = String.Empty;
                        string _nazwa_nabywcy = String.Empty;
                        // This becomes 1 only when a buyer row exists and its czy_nab is 1. A
                        // missing row or a NULL czy_nab gives 0, which selects the regular name
                        // and address below.
                        short _czy_nab = -1;
                        if (_jest_odbiorca && !readerODB.IsDBNull(readerODB.GetOrdinal("czy_nab"))) _czy_nab = readerODB.GetInt16(readerODB.GetOrdinal("czy_nab"));
                        else _czy_nab = 0;
                        // When czy_nab is 1, the separate N_ name and address fields are used,
                        // with the name written as surname, a space, then first name.
                        if (_czy_nab == 1)
                        {
                            _nazwa_nabywcy = readerODB.GetString(readerODB.GetOrdinal("N_NAZWISKO")).Trim() + " " + readerODB.GetString(readerODB.GetOrdinal("N_IMIE")).Trim();
                            // The post office is inserted between postal code and town only in
                            // ZBYTwoda mode and only when it is not blank. Code K, post office P,
                            // town M, prefix UL, street S and number 3 give "K P M UL S 3".
                            if (bZBYTwoda && !readerODB.IsDBNull(readerODB.GetOrdinal("N_POCZTA")) && readerODB.GetString(readerODB.GetOrdinal("N_POCZTA")).Trim().Length > 0)
                            {
                                _adres_nabywcy = readerODB.GetString(readerODB.GetOrdinal("N_KOD_POCZ")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_POCZTA")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_MIASTO")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_UL_PL")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_ULICA")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_ULICA_NR")).Trim();
                            }
                            else
                            {
                                // Without a post office the same parts are joined without it: "K M
                                // UL S 3".
                                _adres_nabywcy = readerODB.GetString(readerODB.GetOrdinal("N_KOD_POCZ")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_MIASTO")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_UL_PL")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_ULICA")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("N_ULICA_NR")).Trim();
                            }
                        }
                        else if (_jest_odbiorca)
                        {

                            // In ZBYTwoda mode a non-blank NAZWA1 means the name is the five NAZWA
                            // parts joined by spaces. Otherwise NAZWISKO and IMIE are used. Blank
                            // parts still leave their separating spaces behind.
                            if (bZBYTwoda && !readerODB.IsDBNull(readerODB.GetOrdinal("NAZWA1")) && readerODB.GetString(readerODB.GetOrdinal("NAZWA1")).Trim().Length > 0)
                                _nazwa_nabywcy = readerODB.GetString(readerODB.GetOrdinal("NAZWA1")).Trim() + " " +
                            readerODB.GetString(readerODB.GetOrdinal("NAZWA2")).Trim() + " " +
                            readerODB.GetString(readerODB.GetOrdinal("NAZWA3")).Trim() + " " +
                            readerODB.GetString(readerODB.GetOrdinal("NAZWA4")).Trim() + " " +
                            readerODB.GetString(readerODB.GetOrdinal("NAZWA5")).Trim();
                            else
                                _nazwa_nabywcy = readerODB.GetString(readerODB.GetOrdinal("NAZWISKO")).Trim() + " "
                                    + readerODB.GetString(readerODB.GetOrdinal("IMIE")).Trim();

                            // POCZTA is read only in ZBYTwoda mode, since only the ODBIORCY_DATA
                            // query returns that column.
                            if (bZBYTwoda && !readerODB.IsDBNull(readerODB.GetOrdinal("POCZTA")) && readerODB.GetString(readerODB.GetOrdinal("POCZTA")).Trim().Length > 0)
                            {
                                _adres_nabywcy = readerODB.GetString(readerODB.GetOrdinal("KOD_POCZ")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("POCZTA")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("MIASTO")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("UL_PL")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("ULICA")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("ULICA_NR")).Trim();
                            }
                            else
                            {
                                _adres_nabywcy = readerODB.GetString(readerODB.GetOrdinal("KOD_POCZ")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("MIASTO")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("UL_PL")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("ULICA")).Trim() + " "
                                             + readerODB.GetString(readerODB.GetOrdinal("ULICA_NR")).Trim();
                            }
                        }
                        // Both strings go through RemoveSpecialChar before the blank test.
                        // SecurityElement.Escape is applied again when they are written.
                        _nazwa_nabywcy = RemoveSpecialChar(_nazwa_nabywcy);
                        _adres_nabywcy = RemoveSpecialChar(_adres_nabywcy);
                        sw.WriteLine(String.Concat("\t\t <ns:P_1>", _dataw.ToString("yyyy-MM-dd"), "</ns:P_1>"));
                        // Like every composed text value below, the invoice number is escaped, so
                        // an & in it becomes &amp;.
                        sw.WriteLine(String.Concat("\t\t <ns:P_2A>", SecurityElement.Escape(_nr_fakt) , "</ns:P_2A>"));
                        // A name made only of spaces, such as the single space left by a blank
                        // surname and a blank first name, counts as missing.
                        if (_nazwa_nabywcy.Trim().Length > 0)
                            sw.WriteLine(String.Concat("\t\t <ns:P_3A>", SecurityElement.Escape(_nazwa_nabywcy), "</ns:P_3A>"));
                        else
                        {
                            // A placeholder is written so the element is still present. The case
                            // is logged with the buyer code and the invoice number, and a modal
                            // message box stops the export until it is dismissed, once for each
                            // affected invoice.
                            sw.WriteLine("\t\t <ns:P_3A>BRAK NABYWCY</ns:P_3A>");
                            logger.Error(String.Format("BRAK NABYWCY KOD_ODB: {0} Faktura {1}", reader.GetString(reader.GetOrdinal("KOD_ODB")).Trim(), _nr_fakt));
                            MessageBox.Show(String.Format("BRAK NABYWCY KOD_ODB: {0}\nSzczegóły w logu", reader.GetString(reader.GetOrdinal("KOD_ODB")).Trim()));
                        }
                        if (_adres_nabywcy.Trim().Length > 0)
                            sw.WriteLine(String.Concat("\t\t <ns:P_3B>", SecurityElement.Escape(_adres_nabywcy), "</ns:P_3B>"));
                        else
                        {
                            // A missing address is handled the same way as a missing name, with
                            // its own placeholder, log line and message box.
                            sw.WriteLine("\t\t <ns:P_3B>BRAK ADRESU</ns:P_3B>");
                            logger.Error(String.Format("BRAK ADRESU KOD_ODB: {0} Faktura {1}", reader.GetString(reader.GetOrdinal("KOD_ODB")).Trim(), _nr_fakt));
                            MessageBox.Show(String.Format("BRAK ADRESU KOD_ODB: {0}\nSzczegóły w logu", reader.GetString(reader.GetOrdinal("KOD_ODB")).Trim()));
                        }
                        // P_3C and P_3D hold the seller's full name and the address built before
                        // the loop. They are identical for every invoice.
                        sw.WriteLine(String.Concat("\t\t <ns:P_3C>", SecurityElement.Escape(JPK.Properties.Settings.Default.NazwaPelna) , "</ns:P_3C>"));
                        sw.WriteLine(String.Concat("\t\t <ns:P_3D>", SecurityElement.Escape(_adres_platnika), "</ns:P_3D>"));
                        // GetOrdinal needs only the result's columns, not a current row. The
                        // _jest_odbiorca test stops the value from being read when no row was
                        // found. A NULL or blank NIP leaves P_5B out, and a present one goes
                        // through RemoveUnwantedChar.
                        int _nip_ord = readerODB.GetOrdinal("NIP");
                        if(_jest_odbiorca && !readerODB.IsDBNull(_nip_ord) && readerODB.GetString(_nip_ord).Trim().Length > 0)
                            sw.WriteLine(String.Concat("\t\t <ns:P_5B>", RemoveUnwantedChar(readerODB.GetString(_nip_ord).Trim()), "</ns:P_5B>"));
                        sw.WriteLine(String.Concat("\t\t <ns:P_6>", _datas.ToString("yyyy-MM-dd"), "</ns:P_6>"));
                        // Per-rate amounts come from four separate calls with the same invoice key
                        // and the rates 0.23, 0.08, 0.05 and 0. The connection and transaction are
                        // passed by reference so each call uses the open ones.
                        TKwoty _wartoscStawek = pobierzWartoscNetto(ref conn, ref trans, reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim(),
                                                            reader.GetInt32(reader.GetOrdinal("NR_FAKT")),
                                                            reader.GetInt32(reader.GetOrdinal("ROK_FAKT")), 0.23m);
                        // The netto and vat of the 0.23 result go to P_13_1 and P_14_1. The 0.08
                        // and 0.05 results follow as the _2 and _3 pairs.
                        sw.WriteLine(String.Concat("\t\t <ns:P_13_1>", _wartoscStawek.netto.ToString(numberFormatInfo), "</ns:P_13_1>"));
                        sw.WriteLine(String.Concat("\t\t <ns:P_14_1>", _wartoscStawek.vat.ToString(numberFormatInfo), "</ns:P_14_1>"));
                        _wartoscStawek = pobierzWartoscNetto(ref conn, ref trans, reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim(),
                                                            reader.GetInt32(reader.GetOrdinal("NR_FAKT")),
                                                            reader.GetInt32(reader.GetOrdinal("ROK_FAKT")), 0.08m);
                        sw.WriteLine(String.Concat("\t\t <ns:P_13_2>", _wartoscStawek.netto.ToString(numberFormatInfo), "</ns:P_13_2>"));
                        sw.WriteLine(String.Concat("\t\t <ns:P_14_2>", _wartoscStawek.vat.ToString(numberFormatInfo), "</ns:P_14_2>"));
                        _wartoscStawek = pobierzWartoscNetto(ref conn, ref trans, reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim(),
                                                            reader.GetInt32(reader.GetOrdinal("NR_FAKT")),
                                                            reader.GetInt32(reader.GetOrdinal("ROK_FAKT")), 0.05m);
                        sw.WriteLine(String.Concat("\t\t <ns:P_13_3>", _wartoscStawek.netto.ToString(numberFormatInfo), "</ns:P_13_3>"));
                        sw.WriteLine(String.Concat("\t\t <ns:P_14_3>", _wartoscStawek.vat.ToString(numberFormatInfo), "</ns:P_14_3>"));
                        _wartoscStawek = pobierzWartoscNetto(ref conn, ref trans, reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim(),
                                                            reader.GetInt32(reader.GetOrdinal("NR_FAKT")),
                                                            reader.GetInt32(reader.GetOrdinal("ROK_FAKT")), 0m);
                        // For the rate 0 result only the net amount is written, as P_13_6.
                        sw.WriteLine(String.Concat("\t\t <ns:P_13_6>", _wartoscStawek.netto.ToString(numberFormatInfo), "</ns:P_13_6>"));
                        // P_15 is the gross total read directly from the header row, not a sum of
                        // the per-rate amounts above.
                        sw.WriteLine(String.Concat("\t\t <ns:P_15>", reader.GetDecimal(reader.GetOrdinal("wartosc_brutto")).ToString(numberFormatInfo), " </ns:P_15>"));
                        // The flags from P_16 through P_106E_3A are written as false for every
                        // invoice, correction or not.
                        sw.WriteLine("\t\t <ns:P_16>false</ns:P_16>");
                        sw.WriteLine("\t\t <ns:P_17>false</ns:P_17>");
                        sw.WriteLine("\t\t <ns:P_18>false</ns:P_18>");
                        sw.WriteLine("\t\t <ns:P_19>false</ns:P_19>");
                        sw.WriteLine("\t\t <ns:P_20>false</ns:P_20>");
                        sw.WriteLine("\t\t <ns:P_21>false</ns:P_21>");
                        sw.WriteLine("\t\t <ns:P_23>false</ns:P_23>");
                        sw.WriteLine("\t\t <ns:P_106E_2>false</ns:P_106E_2>");
                        sw.WriteLine("\t\t <ns:P_106E_3>false</ns:P_106E_3>");
                        sw.WriteLine("\t\t <ns:P_106E_3A>false</ns:P_106E_3A>");

                        // Only an ident that trims to exactly ZK is treated as a correction. Every
                        // other invoice is written with RodzajFaktury VAT.
                        if (reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim() == "ZK")
                        {
                            sw.WriteLine("\t\t <ns:RodzajFaktury>KOREKTA</ns:RodzajFaktury>");
                            // The reason is read from kfaktura by the correction's own key, and
                            // only the first column of the first row is used.
                            FbCommand cmdPodstawaKorekty = conn.CreateCommand();
                            cmdPodstawaKorekty.Transaction = trans;
                            cmdPodstawaKorekty.CommandText = @"select podstawa from kfaktura where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";
                            cmdPodstawaKorekty.Parameters.Clear();
                            cmdPodstawaKorekty.Parameters.Add("ident", reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim());
                            cmdPodstawaKorekty.Parameters.Add("nr", reader.GetInt32(reader.GetOrdinal("NR_FAKT")));
                            cmdPodstawaKorekty.Parameters.Add("rok", reader.GetInt32(reader.GetOrdinal("ROK_FAKT")));
                            FbDataReader readerPodstawaKorekty = cmdPodstawaKorekty.ExecuteReader();
                            // A correction with no kfaktura row has no reason either.
                            if (readerPodstawaKorekty.Read() && readerPodstawaKorekty.GetString(0).Trim().Length > 0)
                            {
                                // The reason text is trimmed and escaped before it is written.
                                sw.WriteLine(String.Concat("\t\t <ns:PrzyczynaKorekty>", SecurityElement.Escape(readerPodstawaKorekty.GetString(0).Trim()), "</ns:PrzyczynaKorekty>"));
                            }
                            else
                            {
                                sw.WriteLine("\t\t <ns:PrzyczynaKorekty>BRAK DANYCH</ns:PrzyczynaKorekty>");
                                logger.Error(String.Format("Brak przyczyny korekty w dokumencie {0}", _nr_fakt));
                            }
                            readerPodstawaKorekty.Close();
                            cmdPodstawaKorekty.Dispose();

                            // The corrected invoice is found through the K_ident, K_number and
                            // K_year columns of the header row, in the same table family as the
                            // header query.
                            FbCommand cmdFaKorygowana = conn.CreateCommand();
                            cmdFaKorygowana.Transaction = trans;
                            if (bZBYTwoda)
                                cmdFaKorygowana.CommandText = @"select faktura,ident_fakt,nr_fakt,rok_fakt from faktura1 where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";
                            else
                                cmdFaKorygowana.CommandText = @"select faktura,ident_fakt,nr_fakt,rok_fakt from sm_faktura1 where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";
                            cmdFaKorygowana.Parameters.Clear();
                            cmdFaKorygowana.Parameters.Add("ident", reader.GetString(reader.GetOrdinal("K_IDENT_FAKT")).Trim());
                            cmdFaKorygowana.Parameters.Add("nr", reader.GetInt32(reader.GetOrdinal("K_NR_FAKT")));
                            cmdFaKorygowana.Parameters.Add("rok", reader.GetInt32(reader.GetOrdinal("K_ROK_FAKT")));
                            FbDataReader readerFaKorygowana = cmdFaKorygowana.ExecuteReader();
                            readerFaKorygowana.Read();
                            string _faKorygowana = String.Empty;
                            // The corrected invoice number follows the same rule as P_2A: faktura
                            // when it is not blank, otherwise ident/number/year.
                            if (readerFaKorygowana.IsDBNull(readerFaKorygowana.GetOrdinal("faktura")) || readerFaKorygowana.GetString(readerFaKorygowana.GetOrdinal("faktura")).Trim().Length == 0)
                            {
                                _faKorygowana = readerFaKorygowana.GetString(readerFaKorygowana.GetOrdinal("IDENT_FAKT")).Trim() + "/" + readerFaKorygowana.GetInt32(readerFaKorygowana.GetOrdinal("NR_FAKT")).ToString() + "/" + readerFaKorygowana.GetInt32(readerFaKorygowana.GetOrdinal("ROK_FAKT")).ToString();
                            }
                            else
                                _faKorygowana = readerFaKorygowana.GetString(readerFaKorygowana.GetOrdinal("faktura")).Trim();
                            sw.WriteLine(String.Concat("\t\t <ns:NrFaKorygowanej>", SecurityElement.Escape(_faKorygowana), "</ns:NrFaKorygowanej>"));
                            readerFaKorygowana.Close();
                            cmdFaKorygowana.Dispose();

                            // The period of the corrected invoice is written as that invoice's
                            // data_s date, using only the date part.
                            FbCommand cmdOkresFaKorygowany = conn.CreateCommand();
                            cmdOkresFaKorygowany.Transaction = trans;
                            if (bZBYTwoda)
                                cmdOkresFaKorygowany.CommandText = @"select data_s from faktura1 where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";
                            else
                                cmdOkresFaKorygowany.CommandText = @"select data_s from sm_faktura1 where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";
                            cmdOkresFaKorygowany.Parameters.Clear();
                            cmdOkresFaKorygowany.Parameters.Add("ident", reader.GetString(reader.GetOrdinal("K_IDENT_FAKT")).Trim());
                            cmdOkresFaKorygowany.Parameters.Add("nr", reader.GetInt32(reader.GetOrdinal("K_NR_FAKT")));
                            cmdOkresFaKorygowany.Parameters.Add("rok", reader.GetInt32(reader.GetOrdinal("K_ROK_FAKT")));
                            FbDataReader readerOkresFaKorygowany = cmdOkresFaKorygowany.ExecuteReader();
                            readerOkresFaKorygowany.Read();
                            sw.WriteLine(String.Concat("\t\t <ns:OkresFaKorygowanej>", readerOkresFaKorygowany.GetDateTime(0).ToString("yyyy-MM-dd"), "</ns:OkresFaKorygowanej>"));
                            readerOkresFaKorygowany.Close();
                            cmdOkresFaKorygowany.Dispose();

                        }
                        else
                            sw.WriteLine("\t\t <ns:RodzajFaktury>VAT</ns:RodzajFaktury>");
                        // ZALZaplata and ZALPodatek are written as 0 for every invoice.
                        sw.WriteLine("\t\t <ns:ZALZaplata>0</ns:ZALZaplata>");
                        sw.WriteLine("\t\t <ns:ZALPodatek>0</ns:ZALPodatek>");
                        // Closing here ends this invoice's buyer lookup before the buyer command
                        // runs again for the next header row.
                        readerODB.Close();
                        sw.WriteLine("\t\t</ns:Faktura>");
                    }
                    // The header reader is closed before the control and line queries run on the
                    // connection.
                    reader.Close();
                    sw.WriteLine("\t\t<ns:FakturaCtrl>");
                    // LiczbaFaktur is the loop counter, so it matches the number of Faktura
                    // elements written.
                    sw.WriteLine(String.Concat("\t\t <ns:LiczbaFaktur>", _cnt.ToString(), "</ns:LiczbaFaktur>"));

                    // The gross control sum joins line items to headers with the same czy_nota and
                    // date filter as the header query, so it covers the lines of exactly the
                    // invoices written.
                    FbCommand cmdCtrl = conn.CreateCommand();
                    cmdCtrl.Transaction = trans;
                    if (bZBYTwoda)
                    {
                        cmdCtrl.CommandText = @"select
                                            sum(f.wartosc) as wartosc,
                                            sum(f.wartosc_vat) as wartosc_vat,
                                            sum(f.wartosc_brutto) as wartosc_brutto
                                            from faktura2 f, faktura1 f1
                                            where
                                            f1.czy_nota = 0 and
                                            f1.ident_fakt=f.ident_fakt and
                                            f1.nr_fakt=f.nr_fakt and
                                            f1.rok_fakt=f.rok_fakt
                                            and f1.data_w between @data_w1 and @data_w2";
                    }
                    else
                    {
                        cmdCtrl.CommandText = @"select
                                            sum(f.wartosc) as wartosc,
                                            sum(f.wartosc_vat) as wartosc_vat,
                                            sum(f.wartosc_brutto) as wartosc_brutto
                                            from sm_faktura2 f, sm_faktura1 f1
                                            where
                                            f1.czy_nota = 0 and
                                            f1.ident_fakt=f.ident_fakt and
                                            f1.nr_fakt=f.nr_fakt and
                                            f1.rok_fakt=f.rok_fakt
                                            and f1.data_w between @data_w1 and @data_w2";
                    }
                    // These are bound with the same .Date values as the header query, so both
                    // queries cover the same days.
                    cmdCtrl.Parameters.Clear();
                    cmdCtrl.Parameters.Add("data_w1", _oddata.Date);
                    cmdCtrl.Parameters.Add("data_w2", _dodata.Date);
                    FbDataReader readerCtrl = cmdCtrl.ExecuteReader();
                    readerCtrl.Read();
                    // If the period has no invoices, SUM returns NULL, which is written as 0.
                    sw.WriteLine(String.Concat("\t\t <ns:WartoscFaktur>", (readerCtrl.IsDBNull(2) ? 0 : readerCtrl.GetDecimal(2)).ToString(numberFormatInfo), "</ns:WartoscFaktur>"));
                    readerCtrl.Close();
                    sw.WriteLine("\t\t</ns:FakturaCtrl>");
                    // All five StawkiPodatku values are written as the constant 0.
                    sw.WriteLine("\t\t<ns:StawkiPodatku>");
                    sw.WriteLine("\t\t <ns:Stawka1>0</ns:Stawka1>");
                    sw.WriteLine("\t\t <ns:Stawka2>0</ns:Stawka2>");
                    sw.WriteLine("\t\t <ns:Stawka3>0</ns:Stawka3>");
                    sw.WriteLine("\t\t <ns:Stawka4>0</ns:Stawka4>");
                    sw.WriteLine("\t\t <ns:Stawka5>0</ns:Stawka5>");
                    sw.WriteLine("\t\t</ns:StawkiPodatku>");
                    // This value is read once before the line loop and decides how P_9A and P_9B
                    // are derived. A value other than "0" or "1" leaves both elements out of every
                    // line.
                    string NettoBrutto = pobierzWartoscParametru(ref conn, ref trans, "NETTO_BRUTTO", "0");

                    // The line query uses the same filter and order as the header query but
                    // returns one row per line item. The sm_ variant aliases nazwat1 to typ and
                    // ilosc to zuzycie and adds jm, so the loop reads the same names in both
                    // modes.
                    if (bZBYTwoda)
                    {
                        _select = @"select f.ident_fakt, f.nr_fakt, f.rok_fakt, f.kod_odb, f.typ, f.procent, f.zuzycie,
                                    f.ile_dni, f.cena, f.wartosc, f.vat, f.vat_op, f.wartosc_vat, f.wartosc_brutto, f1.faktura
                                    from faktura2 f, faktura1 f1
                                where
                                f1.czy_nota = 0 and
                                f.ident_fakt=f1.ident_fakt and
                                f.nr_fakt=f1.nr_fakt and
                                f.rok_fakt=f1.rok_fakt and 
                                f1.data_w between @data_w1 and @data_w2
                                order by f1.data_w";
                    }
                    else
                    {
                        _select = @"select f.ident_fakt, f.nr_fakt, f.rok_fakt, f.kod_odb, f.nazwat1 as typ, f.procent, f.ilosc as zuzycie,
                                    f.jm, f.cena, f.wartosc, f.vat, f.vat_op, f.wartosc_vat, f.wartosc_brutto, f1.faktura
                                    from sm_faktura2 f, sm_faktura1 f1
                                where
                                f1.czy_nota = 0 and
                                f.ident_fakt=f1.ident_fakt and
                                f.nr_fakt=f1.nr_fakt and
                                f.rok_fakt=f1.rok_fakt and 
                                f1.data_w between @data_w1 and @data_w2
                                order by f1.data_w";
                    }

                    FbCommand cmd = new FbCommand();
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    cmd.CommandText = _select;
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("data_w1", _oddata.Date);
                    cmd.Parameters.Add("data_w2", _dodata.Date);
                    logger.Info("Wykonanie procedury");
                    // readerCtrl is reused for the line items. The reader it held before was
                    // closed after the gross control sum.
                    readerCtrl = cmd.ExecuteReader();

                    logger.Info("Odczyt danych");

                    int _cnt_wiersze = 0;
                    // _cnt_wiersze counts FakturaWiersz elements for LiczbaWierszyFaktur.
                    while (readerCtrl.Read())
                    {
                        _cnt_wiersze++;

                        sw.WriteLine("\t\t<ns:FakturaWiersz typ=\"G\">");
                        // Each line repeats its invoice's number, built with the same faktura or
                        // ident/number/year rule as P_2A, so P_2B matches the P_2A of its Faktura
                        // element.
                        string _nr_faktury = String.Empty;
                        if (readerCtrl.IsDBNull(readerCtrl.GetOrdinal("faktura")) || readerCtrl.GetString(readerCtrl.GetOrdinal("faktura")).Trim().Length == 0)
                        {
                            _nr_faktury = readerCtrl.GetString(readerCtrl.GetOrdinal("IDENT_FAKT")).Trim() + "/" + readerCtrl.GetInt32(readerCtrl.GetOrdinal("NR_FAKT")).ToString() + "/" + readerCtrl.GetInt32(readerCtrl.GetOrdinal("ROK_FAKT")).ToString();
                        }
                        else _nr_faktury = readerCtrl.GetString(readerCtrl.GetOrdinal("faktura")).Trim();
                        sw.WriteLine(String.Concat("\t\t <ns:P_2B>", SecurityElement.Escape(_nr_faktury),"</ns:P_2B>"));
                        // The service code is trimmed and then compared case-sensitively.
                        string _typ_usl = readerCtrl.GetString(readerCtrl.GetOrdinal("typ")).Trim();
                        //wybór opłat stałych
                        if (bZBYTwoda)
                        {
                            // W and S get their own labels, C, T and F all get the fixed-charge
                            // label, and any other code gets the undetermined label.
                            if (_typ_usl == "W")
                                sw.WriteLine("\t\t <ns:P_7>Woda</ns:P_7>");
                            else if (_typ_usl == "S")
                                sw.WriteLine("\t\t <ns:P_7>Ścieki</ns:P_7>");
                            else if (_typ_usl == "C")
                                sw.WriteLine("\t\t <ns:P_7>Opłata stała</ns:P_7>");
                            else if (_typ_usl == "T")
                                sw.WriteLine("\t\t <ns:P_7>Opłata stała</ns:P_7>");
                            else if (_typ_usl == "F")
                                sw.WriteLine("\t\t <ns:P_7>Opłata stała</ns:P_7>");
                            else
                                sw.WriteLine("\t\t <ns:P_7>nieokreślono</ns:P_7>");
                            // Fixed charges (C, F, T) get no unit or quantity. Every other code,
                            // the undetermined one included, gets unit m3 and the consumption as a
                            // whole number.
                            if (_typ_usl != "C" && _typ_usl != "F" && _typ_usl != "T")
                            {
                                sw.WriteLine(String.Concat("\t\t <ns:P_8A>", "m3", "</ns:P_8A>"));
                                sw.WriteLine(String.Concat("\t\t <ns:P_8B>", readerCtrl.GetInt32(readerCtrl.GetOrdinal("ZUZYCIE")).ToString(),"</ns:P_8B>"));
                            }
                        }
                        else
                        {
                            // In the sm_ mode the description, unit and quantity come from the
                            // line itself. The description is escaped, while the unit is only
                            // trimmed.
                            sw.WriteLine(String.Concat("\t\t <ns:P_7>", SecurityElement.Escape(_typ_usl),"</ns:P_7>"));
                            sw.WriteLine(String.Concat("\t\t <ns:P_8A>", readerCtrl.GetString(readerCtrl.GetOrdinal("JM")).ToString().Trim(),"</ns:P_8A>"));
                            sw.WriteLine(String.Concat("\t\t <ns:P_8B>", readerCtrl.GetInt32(readerCtrl.GetOrdinal("ZUZYCIE")).ToString(),"</ns:P_8B>"));
                        }
                        // With NETTO_BRUTTO "0" the price is treated as net. The unit price is
                        // CENA × PROCENT / 100, rounded to two places: CENA 4.50 and PROCENT 50
                        // give 2.25. P_9A and P_9B always receive the same value.
                        if (NettoBrutto == "0")
                        {
                            sw.WriteLine(String.Concat("\t\t <ns:P_9A>", (Math.Round(readerCtrl.GetDecimal(readerCtrl.GetOrdinal("CENA")) * (readerCtrl.GetDecimal(readerCtrl.GetOrdinal("PROCENT")) / 100), 2)).ToString(numberFormatInfo),"</ns:P_9A>"));
                            sw.WriteLine(String.Concat("\t\t <ns:P_9B>", (Math.Round(readerCtrl.GetDecimal(readerCtrl.GetOrdinal("CENA")) * (readerCtrl.GetDecimal(readerCtrl.GetOrdinal("PROCENT")) / 100), 2)).ToString(numberFormatInfo),"</ns:P_9B>"));
                        }
                        else if (NettoBrutto == "1")
                        {
                            // With NETTO_BRUTTO "1" the price is gross and VAT is a fraction, so
                            // the net price is CENA / (1 + VAT) before the percentage is applied.
                            // CENA 10.80 and VAT 0.08 give 10.00, and PROCENT 50 then gives 5.00
                            // after rounding.
                            decimal tmpKwota = readerCtrl.GetDecimal(readerCtrl.GetOrdinal("CENA")) / (1 + readerCtrl.GetDecimal(readerCtrl.GetOrdinal("VAT")));
                            sw.WriteLine(String.Concat("\t\t <ns:P_9A>", (Math.Round(tmpKwota * (readerCtrl.GetDecimal(readerCtrl.GetOrdinal("PROCENT")) / 100), 2)).ToString(numberFormatInfo),"</ns:P_9A>"));
                            sw.WriteLine(String.Concat("\t\t <ns:P_9B>", (Math.Round(tmpKwota * (readerCtrl.GetDecimal(readerCtrl.GetOrdinal("PROCENT")) / 100), 2)).ToString(numberFormatInfo),"</ns:P_9B>"));
                        }

                        // P_10 is always 0. P_11 is the line's stored net value.
                        sw.WriteLine("\t\t <ns:P_10>0</ns:P_10>");
                        sw.WriteLine(String.Concat("\t\t <ns:P_11>", readerCtrl.GetDecimal(readerCtrl.GetOrdinal("WARTOSC")).ToString(numberFormatInfo), "</ns:P_11>"));
                        // VAT is stored as a fraction, so multiplying by 100 and converting gives
                        // the rate as an integer percent: 0.23 gives 23. Convert.ToInt32 rounds
                        // any fraction to the nearest integer, with ties to even.
                        sw.WriteLine(String.Concat("\t\t <ns:P_12>", Convert.ToInt32(readerCtrl.GetDecimal(readerCtrl.GetOrdinal("VAT")) * 100).ToString(),"</ns:P_12>"));

                        sw.WriteLine("\t\t</ns:FakturaWiersz>");
                    }
                    sw.WriteLine("\t\t<ns:FakturaWierszCtrl>");
                    sw.WriteLine(String.Concat("\t\t <ns:LiczbaWierszyFaktur>", _cnt_wiersze.ToString(),"</ns:LiczbaWierszyFaktur>"));
                    FbCommand cmdWierszCtrl = conn.CreateCommand();
                    cmdWierszCtrl.Transaction = trans;
                    if (bZBYTwoda)
                    {
                        // This control sum uses the same filter as the line query. Unlike
                        // WartoscFaktur, it takes the net sum (column 0). If there are no lines,
                        // SUM returns NULL, which is written as 0.
                        cmdWierszCtrl.CommandText = @"select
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
                        cmdWierszCtrl.CommandText = @"select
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
                    // This uses the same date parameters as the line query, so the sum covers the
                    // same rows that were counted above.
                    cmdWierszCtrl.Parameters.Clear();
                    cmdWierszCtrl.Parameters.Add("data_w1", _oddata.Date);
                    cmdWierszCtrl.Parameters.Add("data_w2", _dodata.Date);
                    FbDataReader readerWierszCtrl = cmdWierszCtrl.ExecuteReader();
                    readerWierszCtrl.Read();
                    sw.WriteLine(String.Concat("\t\t <ns:WartoscWierszyFaktur>", (readerWierszCtrl.IsDBNull(0) ? 0 : readerWierszCtrl.GetDecimal(0)).ToString(numberFormatInfo), "</ns:WartoscWierszyFaktur>"));
                    readerWierszCtrl.Close();
                    sw.WriteLine("\t\t</ns:FakturaWierszCtrl>");
                    // This is the closing root tag. The StreamWriter flushes and closes the file
                    // when the using block ends.
                    sw.WriteLine("</ns:JPK>");

                    // Closing here and again in the finally block is harmless, because closing a
                    // connection that is already closed is allowed.
                    conn.Close();
                    // The return value is the file chosen in the dialog, the one written. The
                    // confirmation message shows that same name.
                    strTargetFile = saveVATDlg.FileName;
                    GC.Collect();
                    MessageBox.Show(String.Format("Zapisano plik - {0}", strTargetFile), "Informacja");
                }

            }
            finally
            {
                // Runs on success, cancel and exception alike. Exceptions are not caught here and
                // reach the caller after the cursor and the tab are restored.
                if (conn != null) conn.Close();
                Cursor.Current = Cursors.Default;
                tabJPK.Enabled = true;
            }
            return strTargetFile;
        }

    }
}

/*
 * Exports bank statement reports from a Firebird database into JPK_WB XML files, writing one file
 * for each FK_RAP row of the chosen account type and date range. The method asks for a target
 * folder and then runs the same pipeline either for the selected account or for every account in
 * the list. The pipeline writes the header and company data from settings, then the balances and
 * one line element for each FK_RAP_SZCZ detail row. It looks up each line's counterparty in one of
 * two ways chosen by the ZBYTwoda setting, and closes with control totals. The form's tab and
 * cursor are locked for the whole run and restored in the finally block.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Xml.Schema;
using FirebirdSql.Data.FirebirdClient;
using NLog;
using System.Security.Cryptography.X509Certificates;
using System.Xml.XPath;
using System.Globalization;
using System.Drawing.Printing;
using System.Security.AccessControl;
using System.Security.Principal;
using ICSharpCode.SharpZipLib.Zip;

namespace JPK
{
    partial class frmMain
    {
        /// <summary>
        /// Eksport Wyciagu bankowego
        /// </summary>
        /// <param name="_oddata">Data od</param>
        /// <param name="_dodata">Data do</param>
        public string eksportWB(DateTime _oddata, DateTime _dodata)
        {
            // Holds only the bare name of the last file written, with no folder. It stays empty on
            // cancel or when no report matches, and the catch below sets it back to empty.
            string resultFileName = string.Empty;
            try
            {
                // The tab is disabled and the wait cursor set before any work starts. The finally
                // below undoes both on every exit path, including the early return when the dialog
                // is cancelled.
                this.tabJPK.Enabled = false;
                System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                // cn is declared outside the inner try so the finally can close whichever
                // connection was opened last.
                FbConnection cn = null;
                try
                {
                    //Reformatowanie danych dziesietnych
                    NumberFormatInfo ni = new NumberFormatInfo();
                    // A new NumberFormatInfo ignores the Windows culture, so with a dot separator
                    // every ToString(ni) below prints amounts like 1234.56, never a locale form
                    // such as 1234,56.
                    ni.NumberDecimalSeparator = ".";
                    // The connection string is read once and reused for every connection opened
                    // below.
                    string cs = getDBCSconnection();
                    string katalogexport = Properties.Settings.Default.OutputDir;
                    string plik = "plik.xml";
                    // The dialog only picks a folder. Only the directory of the chosen path is
                    // kept, and each file name is built from its report further down.
                    saveVATDlg.InitialDirectory = katalogexport;
                    saveVATDlg.FileName = plik;
                    // A cancelled dialog returns the empty name. The finally still re-enables the
                    // tab and resets the cursor.
                    if (saveVATDlg.ShowDialog() != DialogResult.OK) return resultFileName;
                    katalogexport = Path.GetDirectoryName(saveVATDlg.FileName);
                    // This setting decides how each detail line's counterparty is found: true
                    // reads it by date and KOD_ODB through ODBIORCY_DATA, false reads it from
                    // SM_FAKTURA1 by the line's three-part invoice key.
                    bool zbytwoda = Properties.Settings.Default.ZBYTwoda;
                    // Entry 0 of the account list stands for all accounts and takes the else
                    // branch. Any other index exports only that account.
                    if (cbRachunkiList.SelectedIndex != 0)
                    {
                        // Each list item is text split on '|'. Part 0 filters FK_RAP by TYP_DOW
                        // and part 1 becomes NumerRachunku. An item without '|' throws once a
                        // report is found, and the outer catch shows the error.
                        string[] rachprop = cbRachunkiList.Items[cbRachunkiList.SelectedIndex].ToString().Split('|');
                        FbTransaction tr = null;
                        string sql = string.Empty;
                        cn = new FbConnection(cs);
                        logger.Info("Łączenie ...");
                        // A failure to connect goes straight to the outer catch. No file has been
                        // created at that point.
                        cn.Open();
                        logger.Info("Połączono ...");
                        //Raporty
                        sql = @"SELECT r.TYP_DOW, r.KOD_DOW, r.NR_DOW, r.DATA_DOW, r.OPIS_DOW,
                                         r.SUMA_WN, r.SUMA_MA, r.ZAKSIEG_WN, r.ZAKSIEG_MA, r.IDENT, r.STATUS
                                         FROM FK_RAP r
                                         WHERE r.TYP_DOW=@typ and r.DATA_DOW between @data_w1 and @data_w2
                                         order by r.DATA_DOW";
                        // The report query returns one row per statement of the chosen type dated
                        // within the range, oldest first. Each row becomes its own file.
                        FbCommand cmd = new FbCommand();
                        cmd.Connection = cn;
                        cmd.Transaction = tr;
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("typ", rachprop[0]);
                        // The range is read from odPicker and doPicker, while the header below
                        // writes the _oddata and _dodata arguments as DataOd and DataDo.
                        cmd.Parameters.Add("data_w1", odPicker.Value.Date);
                        cmd.Parameters.Add("data_w2", doPicker.Value.Date);
                        logger.Info("Wykonanie procedury");
                        // cmd runs with the null tr assigned above. The transaction begun on the
                        // next line is the one handed to the detail and lookup commands.
                        FbDataReader fbr = cmd.ExecuteReader();
                        tr = cn.BeginTransaction();
                        while (fbr.Read())
                        {
                            // The file name is built from the report key (type, date, code and
                            // number) and the current time to the second. For example, TYP_DOW
                            // "WB1", KOD_DOW "WB", NR_DOW 3 on 2016-05-31 exported at 14:03:07 gives
                            // JPK_WB_WB1_20160531_WB_3_yyyyMMdd_140307.xml, where yyyyMMdd is
                            // today's date, so two reports never share a file.
                            plik = string.Format("JPK_WB_{0}_{1}_{2}_{3}_{4}.xml", fbr.GetString(fbr.GetOrdinal("TYP_DOW")), fbr.GetDateTime(fbr.GetOrdinal("DATA_DOW")).ToString("yyyyMMdd"), fbr.GetString(fbr.GetOrdinal("KOD_DOW")).Trim(), fbr.GetInt32(fbr.GetOrdinal("NR_DOW")), DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                            // The file is created in the chosen folder and replaces any file of
                            // the same name. Encoding.UTF8 writes a byte order mark ahead of the
                            // XML declaration.
                            using (StreamWriter s = new StreamWriter(katalogexport + "\\" + plik, false, Encoding.UTF8))
                            {
                                s.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                                // The root declares two prefixes: ns for the JPK_WB elements and
                                // def for the shared identity and address types used in Podmiot1.
                                s.WriteLine("<ns:JPK xmlns:ns=\"http://jpk.mf.gov.pl/wzor/2016/03/09/03092/\" xmlns:def=\"http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2016/01/25/eD/DefinicjeTypy/\" >");
                                s.WriteLine("	<ns:Naglowek>");
                                s.WriteLine("		<ns:KodFormularza kodSystemowy=\"JPK_WB (1)\" wersjaSchemy=\"1-0\">JPK_WB</ns:KodFormularza>");
                                s.WriteLine("		<ns:WariantFormularza>1</ns:WariantFormularza>");
                                // CelZlozenia is the Tag of whichever option is checked, converted
                                // to a signed byte. A Tag that is not a number from -128 to 127
                                // throws into the outer catch, leaving this file partly written.
                                if (this.gbCelZlozeniaBase.Checked) s.WriteLine("		<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaBase.Tag) + "</ns:CelZlozenia>");
                                else s.WriteLine("		<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaFix.Tag) + "</ns:CelZlozenia>");
                                // The round-trip "o" format writes the local time with its offset,
                                // for example 2016-06-01T14:03:07.1234567+02:00.
                                s.WriteLine("		<ns:DataWytworzeniaJPK>" + DateTime.Now.ToString("o") + "</ns:DataWytworzeniaJPK>");
                                s.WriteLine("		<ns:DataOd>" + _oddata.ToString("yyyy-MM-dd") + "</ns:DataOd>");
                                s.WriteLine("		<ns:DataDo>" + _dodata.ToString("yyyy-MM-dd") + "</ns:DataDo>");
                                // The currency code and the office code come from settings and are
                                // written as stored, without escaping.
                                s.WriteLine("		<ns:DomyslnyKodWaluty>" + Properties.Settings.Default.KodWaluty + "</ns:DomyslnyKodWaluty>");
                                s.WriteLine("		<ns:KodUrzedu>" + Properties.Settings.Default.KodUrzedu + "</ns:KodUrzedu>");
                                s.WriteLine("	</ns:Naglowek>");
                                s.WriteLine("	<ns:Podmiot1>");
                                s.WriteLine("		<ns:IdentyfikatorPodmiotu>");
                                // The company name and address from settings are escaped, so
                                // &, < or > in them keep the file well-formed.
                                s.WriteLine("		 <def:NIP>" + Properties.Settings.Default.NIP + "</def:NIP>");
                                s.WriteLine("		 <def:PelnaNazwa>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.NazwaPelna) + "</def:PelnaNazwa>");
                                s.WriteLine("		 <def:REGON>" + Properties.Settings.Default.REGON + "</def:REGON>");
                                s.WriteLine("		</ns:IdentyfikatorPodmiotu>");
                                s.WriteLine("		<ns:AdresPodmiotu>");
                                s.WriteLine("		 <def:KodKraju>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.KodKraju) + "</def:KodKraju>");
                                s.WriteLine("		 <def:Wojewodztwo>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Wojewodztwo) + "</def:Wojewodztwo>");
                                s.WriteLine("		 <def:Powiat>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Powiat) + "</def:Powiat>");
                                s.WriteLine("		 <def:Gmina>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Gmina) + "</def:Gmina>");
                                s.WriteLine("		 <def:Ulica>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Ulica) + "</def:Ulica>");
                                s.WriteLine("		 <def:NrDomu>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.NrDomu) + "</def:NrDomu>");
                                s.WriteLine("		 <def:Miejscowosc>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Miejscowosc) + "</def:Miejscowosc>");
                                s.WriteLine("		 <def:KodPocztowy>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.KodPocztowy) + "</def:KodPocztowy>");
                                s.WriteLine("		 <def:Poczta>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Poczta) + "</def:Poczta>");
                                s.WriteLine("		</ns:AdresPodmiotu>");
                                s.WriteLine("	</ns:Podmiot1>");
                                // The account number is part 1 of the list item, written as it
                                // stands.
                                s.WriteLine("		<ns:NumerRachunku>" + rachprop[1] + "</ns:NumerRachunku>");
                                s.WriteLine("		<ns:Salda>");
                                // The opening balance is always 0, and the running balance of the
                                // lines below starts from the same 0.
                                s.WriteLine("		 <ns:SaldoPoczatkowe>0</ns:SaldoPoczatkowe>");
                                // The running balance is declared inside the using block, so it
                                // restarts at 0 for each statement file.
                                decimal tmpsaldoOperacji = 0;
                                // The closing balance is SUMA_WN minus SUMA_MA of the report row.
                                // For example, 1500.00 and 400.00 give 1100.00.
                                s.WriteLine("		 <ns:SaldoKoncowe>" + (fbr.GetDecimal(fbr.GetOrdinal("SUMA_WN")) - fbr.GetDecimal(fbr.GetOrdinal("SUMA_MA"))).ToString(ni) + "</ns:SaldoKoncowe>");
                                s.WriteLine("		</ns:Salda>");
                                //Szczegóły
                                sql = @"SELECT r.NR_DOW, r.POZYCJA, r.DATA_W, r.DATA_S, r.RODZAJ, r.KONTO, r.KOD_ODB, r.IDENT_FAKT,
                                                r.NR_FAKT, r.ROK_FAKT, r.OBROTY_WN, r.OBROTY_MA, r.STR, r.TRESC
                                                FROM FK_RAP_SZCZ r
                                                WHERE r.TYP_DOW=@TYP_DOW and r.KOD_DOW=@KOD_DOW and r.NR_DOW=@NR_DOW and r.DATA_W=@DATA_DOW AND r.POZYCJA<>0";
                                // The detail query selects this report's lines that have the same
                                // type, code and number and are dated on the report date. Position
                                // 0 is excluded.
                                FbCommand cmd_pr = new FbCommand();
                                cmd_pr.Connection = cn;
                                cmd_pr.Transaction = tr;
                                cmd_pr.CommandText = sql;
                                {
                                    // The keys come from the current report row. fbr stays on that
                                    // row until the lines are done, so the control totals and log
                                    // messages below refer to the same report.
                                    cmd_pr.Parameters.Add("TYP_DOW", fbr.GetValue(fbr.GetOrdinal("TYP_DOW")));
                                    cmd_pr.Parameters.Add("KOD_DOW", fbr.GetValue(fbr.GetOrdinal("KOD_DOW")));
                                    cmd_pr.Parameters.Add("NR_DOW", fbr.GetInt32(fbr.GetOrdinal("NR_DOW")));
                                    cmd_pr.Parameters.Add("DATA_DOW", fbr.GetDateTime(fbr.GetOrdinal("DATA_DOW")));
                                    logger.Info("Wykonanie procedury");
                                    FbDataReader fbrec = cmd_pr.ExecuteReader();
                                    // One lookup command is made per report. Its text is fixed by
                                    // zbytwoda and it is reused for every line with fresh
                                    // parameters.
                                    FbCommand cmd_t = cn.CreateCommand();
                                    cmd_t.Transaction = tr;
                                    //Odbiorca
                                    if (zbytwoda)
                                    {
                                        //BEZ faktury
                                        cmd_t.CommandText = @"select nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, regon,
                                           ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, poczta, czy_nota, czy_nab,
                                           n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                           from ODBIORCY_DATA(@dataw, @kod_odb)";
                                    }
                                    else
                                    {
                                        cmd_t.CommandText = @"SELECT nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, 
                                                       ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, czy_nota, czy_nab,
                                                       n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                                       FROM SM_FAKTURA1 where ident_fakt = @ident and nr_fakt=@fakt and rok_fakt=@rok";
                                    }
                                    FbDataReader rec;
                                    // licznikSz goes up once per detail row, and each row writes
                                    // exactly one WyciagWiersz, so LiczbaWierszy equals the number
                                    // of line elements in the file.
                                    int licznikSz = 0;
                                    logger.Info("Odczyt danych");
                                    while (fbrec.Read())
                                    {
                                        licznikSz++;
                                        // Each line adds its own parameter set. Without clearing,
                                        // the same names would be added again on the second line.
                                        cmd_t.Parameters.Clear();
                                        //BEZ faktury
                                        if (zbytwoda)
                                        {
                                            // The procedure is called with the line's date and
                                            // counterparty code, so it can return the
                                            // counterparty's data as of that date.
                                            cmd_t.Parameters.Add("dataw", fbrec.GetDateTime(fbrec.GetOrdinal("DATA_W")));
                                            cmd_t.Parameters.Add("kod_odb", fbrec.GetString(fbrec.GetOrdinal("KOD_ODB")));
                                        }
                                        else
                                        {
                                            // The invoice key is passed as read, DBNull included.
                                            // Because SQL equality with NULL is never true, a line
                                            // without an invoice finds no row and ends with the
                                            // placeholder name.
                                            cmd_t.Parameters.Add("ident", fbrec.GetValue(fbrec.GetOrdinal("IDENT_FAKT")));
                                            cmd_t.Parameters.Add("fakt", fbrec.GetValue(fbrec.GetOrdinal("NR_FAKT")));
                                            cmd_t.Parameters.Add("rok", fbrec.GetValue(fbrec.GetOrdinal("ROK_FAKT")));
                                        }
                                        // The lookup reader must be closed before the next line
                                        // runs this command again, which happens a few steps
                                        // below.
                                        rec = cmd_t.ExecuteReader();
                                        {
                                            // Only the first row of the lookup is used. A line whose
                                            // counterparty or invoice is not found keeps an empty
                                            // name and gets the placeholder below.
                                            bool jestNabywca = rec.Read();
                                            string nabywca = string.Empty;
                                            // The -1 never survives. A missing row or a null
                                            // czy_nab becomes 0, and only a value of 1 selects the
                                            // N_ name fields.
                                            short czy_nabywca = -1;
                                            if (jestNabywca && !rec.IsDBNull(rec.GetOrdinal("czy_nab")))
                                                czy_nabywca = rec.GetInt16(rec.GetOrdinal("czy_nab"));
                                            else
                                                czy_nabywca = 0;
                                            if (czy_nabywca == 1)
                                            {
                                                // When czy_nab is 1, the name is N_NAZWISKO and
                                                // N_IMIE, each trimmed and joined by one space.
                                                nabywca = rec.GetString(rec.GetOrdinal("N_NAZWISKO")).Trim() + " " + rec.GetString(rec.GetOrdinal("N_IMIE")).Trim();
                                            }
                                            else if (jestNabywca)
                                            {
                                                // A non-blank NAZWA1 takes precedence, and NAZWA1 to
                                                // NAZWA5 are joined by single spaces. For example,
                                                // "ABC" with four blank parts gives "ABC" followed
                                                // by four spaces. Otherwise NAZWISKO and IMIE are
                                                // used.
                                                if (!rec.IsDBNull(rec.GetOrdinal("NAZWA1")) && rec.GetString(rec.GetOrdinal("NAZWA1")).Trim().Length > 0)
                                                    nabywca = rec.GetString(rec.GetOrdinal("NAZWA1")).Trim()
                                                         + " " + rec.GetString(rec.GetOrdinal("NAZWA2")).Trim()
                                                         + " " + rec.GetString(rec.GetOrdinal("NAZWA3")).Trim()
                                                         + " " + rec.GetString(rec.GetOrdinal("NAZWA4")).Trim()
                                                         + " " + rec.GetString(rec.GetOrdinal("NAZWA5")).Trim();
                                                else
                                                    nabywca = rec.GetString(rec.GetOrdinal("NAZWISKO")).Trim() + " " + rec.GetString(rec.GetOrdinal("IMIE")).Trim();
                                            }
                                            nabywca = RemoveSpecialChar(nabywca);
                                            // The reader is closed here, before the invoice number
                                            // is fetched and before the command is reused for the
                                            // next line.
                                            rec.Close();
                                            string faktura = string.Empty;
                                            // A line that names an invoice (IDENT, NR and ROK all
                                            // non-null) gets that invoice's number from
                                            // pobierzNumerFaktury: its printed number, or e.g.
                                            // "FV/12/2016". Otherwise the reference stays empty.
                                            if (!fbrec.IsDBNull(fbrec.GetOrdinal("IDENT_FAKT"))
                                                && !fbrec.IsDBNull(fbrec.GetOrdinal("NR_FAKT"))
                                                && !fbrec.IsDBNull(fbrec.GetOrdinal("ROK_FAKT")))
                                                faktura = pobierzNumerFaktury(fbrec.GetString(fbrec.GetOrdinal("IDENT_FAKT")), fbrec.GetInt32(fbrec.GetOrdinal("NR_FAKT")), fbrec.GetInt32(fbrec.GetOrdinal("ROK_FAKT")), zbytwoda);
                                            // Each detail row becomes one line element of type G,
                                            // in the order the detail query returns the rows.
                                            s.WriteLine("		<ns:WyciagWiersz typ=\"G\">");
                                            // POZYCJA is read as text and written unchanged as the
                                            // line number.
                                            s.WriteLine("		 <ns:NumerWiersza>" + fbrec.GetString(fbrec.GetOrdinal("POZYCJA")) + "</ns:NumerWiersza>");
                                            s.WriteLine("		 <ns:DataOperacji>" + fbrec.GetDateTime(fbrec.GetOrdinal("DATA_W")).ToString("yyyy-MM-dd") + "</ns:DataOperacji>");
                                            // The name counts as missing when it is blank after
                                            // trimming. Trailing spaces from the NAZWA parts still
                                            // go into the escaped value.
                                            if (nabywca.Trim().Length > 0)
                                                s.WriteLine("		 <ns:NazwaPodmiotu>" + System.Security.SecurityElement.Escape(nabywca) + "</ns:NazwaPodmiotu>");
                                            else
                                            {
                                                // A missing name writes the placeholder, logs the
                                                // counterparty code, report key and position, and
                                                // shows a message box. The export waits on each box
                                                // until it is dismissed, with the file still open.
                                                s.WriteLine("		 <ns:NazwaPodmiotu>BRAK NABYWCY</ns:NazwaPodmiotu>");
                                                logger.Error(string.Format("BRAK NABYWCY KOD_ODB: {0} Raport {1} {2} {3} {4} {5}", fbrec.GetString(fbrec.GetOrdinal("KOD_ODB")), fbr.GetValue(fbr.GetOrdinal("TYP_DOW")), fbr.GetValue(fbr.GetOrdinal("KOD_DOW")), fbr.GetInt32(fbr.GetOrdinal("NR_DOW")), fbr.GetDateTime(fbr.GetOrdinal("DATA_DOW")), fbrec.GetString(fbrec.GetOrdinal("POZYCJA"))));
                                                System.Windows.Forms.MessageBox.Show(string.Format("BRAK NABYWCY KOD_ODB: {0}\nSzczegóły w logu", fbrec.GetString(fbrec.GetOrdinal("KOD_ODB"))));
                                            }
                                            // The invoice text is appended directly after TRESC
                                            // with no separator. The whole text is trimmed and
                                            // escaped.
                                            string opis = fbrec.GetString(fbrec.GetOrdinal("TRESC")) + faktura;
                                            s.WriteLine("		 <ns:OpisOperacji>" + System.Security.SecurityElement.Escape(opis.Trim()) + "</ns:OpisOperacji>");
                                            // A positive OBROTY_MA writes the amount and lowers
                                            // the balance, and a positive OBROTY_WN writes it
                                            // again and raises it. A line with both writes two
                                            // pairs, and one with neither writes none. For
                                            // example, MA 400 then WN 1500 give -400 then 1100.
                                            if (fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_MA")) > 0)
                                            {
                                                s.WriteLine("		 <ns:KwotaOperacji>" + fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_MA")).ToString(ni) + "</ns:KwotaOperacji>");
                                                // SaldoOperacji is the running balance after the
                                                // line, from the opening balance of 0.
                                                tmpsaldoOperacji -= fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_MA"));
                                                s.WriteLine("		 <ns:SaldoOperacji>" + tmpsaldoOperacji.ToString(ni) + "</ns:SaldoOperacji>");
                                            }
                                            if (fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_WN")) > 0)
                                            {
                                                // WN amounts are added, so after all lines the
                                                // running balance equals SaldoKoncowe whenever the
                                                // lines sum to the report's SUMA_WN and SUMA_MA.
                                                s.WriteLine("		 <ns:KwotaOperacji>" + fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_WN")).ToString(ni) + "</ns:KwotaOperacji>");
                                                tmpsaldoOperacji += fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_WN"));
                                                s.WriteLine("		 <ns:SaldoOperacji>" + tmpsaldoOperacji.ToString(ni) + "</ns:SaldoOperacji>");
                                            }
                                            s.WriteLine("		</ns:WyciagWiersz>");
                                        }
                                    }
                                    // The detail reader is closed before the footer is written.
                                    // The next report opens a new one.
                                    fbrec.Close();
                                    // The control totals come from the report row's SUMA_WN and
                                    // SUMA_MA, not from the lines just written. Only LiczbaWierszy
                                    // is counted here.
                                    s.WriteLine("		<ns:WyciagCtrl>");
                                    s.WriteLine("		 <ns:LiczbaWierszy>" + licznikSz.ToString() + "</ns:LiczbaWierszy>");
                                    s.WriteLine("		 <ns:SumaObciazen>" + fbr.GetDecimal(fbr.GetOrdinal("SUMA_WN")).ToString(ni) + "</ns:SumaObciazen>");
                                    s.WriteLine("		 <ns:SumaUznan>" + fbr.GetDecimal(fbr.GetOrdinal("SUMA_MA")).ToString(ni) + "</ns:SumaUznan>");
                                    s.WriteLine("		</ns:WyciagCtrl>");
                                    s.WriteLine("</ns:JPK>");
                                    // The name is set once per finished file, so after several
                                    // reports the last one is returned.
                                    resultFileName = plik;
                                    // A collection is forced after each file.
                                    GC.Collect();
                                }
                            }

                        }
                    }
                    else
                    {
                        //Wszystkie 
                        int maxkont = this.cbRachunkiList.Items.Count - 1;
                        // maxkont is the last index of the list. It must be at least 1, meaning
                        // one account besides the all-accounts entry. Otherwise no file is
                        // written, but "Zapisano" is still shown.
                        if (maxkont > 0)
                        {
                            // The loop starts at 1 to skip entry 0, the all-accounts entry, and
                            // exports the accounts in list order.
                            for (int i = 1; i <= maxkont; i++)
                            {
                                // The same '|' layout applies as for a single account. Part 0 is
                                // the report type and part 1 the account number.
                                string[] rachprop = cbRachunkiList.Items[i].ToString().Split('|');
                                FbTransaction tr = null;
                                string sql = string.Empty;
                                // Each account gets its own connection, which is closed at the end
                                // of the iteration.
                                cn = new FbConnection(cs);
                                logger.Info("Łączenie ...");
                                cn.Open();
                                logger.Info("Połączono ...");
                                //Raporty
                                sql = @"SELECT r.TYP_DOW, r.KOD_DOW, r.NR_DOW, r.DATA_DOW, r.OPIS_DOW,
                                         r.SUMA_WN, r.SUMA_MA, r.ZAKSIEG_WN, r.ZAKSIEG_MA, r.IDENT, r.STATUS
                                         FROM FK_RAP r
                                         WHERE r.TYP_DOW=@typ and r.DATA_DOW between @data_w1 and @data_w2
                                         order by r.DATA_DOW";
                                FbCommand cmd = new FbCommand();
                                cmd.Connection = cn;
                                cmd.Transaction = tr;
                                cmd.CommandText = sql;
                                cmd.Parameters.Add("typ", rachprop[0]);
                                cmd.Parameters.Add("data_w1", odPicker.Value.Date);
                                // The range again comes from the pickers, not from the method's
                                // arguments.
                                cmd.Parameters.Add("data_w2", doPicker.Value.Date);
                                logger.Info("Wykonanie procedury");
                                FbDataReader fbr = cmd.ExecuteReader();
                                tr = cn.BeginTransaction();
                                while (fbr.Read())
                                {
                                    // The file naming is the same as for a single account.
                                    plik = string.Format("JPK_WB_{0}_{1}_{2}_{3}_{4}.xml", fbr.GetString(fbr.GetOrdinal("TYP_DOW")), fbr.GetDateTime(fbr.GetOrdinal("DATA_DOW")).ToString("yyyyMMdd"), fbr.GetString(fbr.GetOrdinal("KOD_DOW")).Trim(), fbr.GetInt32(fbr.GetOrdinal("NR_DOW")), DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                                    // Files for all accounts go into the same folder chosen in the
                                    // dialog.
                                    using (StreamWriter s = new StreamWriter(katalogexport + "\\" + plik, false, Encoding.UTF8))
                                    {
                                        s.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                                        s.WriteLine("<ns:JPK xmlns:ns=\"http://jpk.mf.gov.pl/wzor/2016/03/09/03092/\" xmlns:def=\"http://crd.gov.pl/xml/schematy/dziedzinowe/mf/2016/01/25/eD/DefinicjeTypy/\" >");
                                        s.WriteLine("	<ns:Naglowek>");
                                        s.WriteLine("		<ns:KodFormularza kodSystemowy=\"JPK_WB (1)\" wersjaSchemy=\"1-0\">JPK_WB</ns:KodFormularza>");
                                        s.WriteLine("		<ns:WariantFormularza>1</ns:WariantFormularza>");
                                        if (this.gbCelZlozeniaBase.Checked) s.WriteLine("		<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaBase.Tag) + "</ns:CelZlozenia>");
                                        else s.WriteLine("		<ns:CelZlozenia>" + Convert.ToSByte(gbCelZlozeniaFix.Tag) + "</ns:CelZlozenia>");
                                        s.WriteLine("		<ns:DataWytworzeniaJPK>" + DateTime.Now.ToString("o") + "</ns:DataWytworzeniaJPK>");
                                        s.WriteLine("		<ns:DataOd>" + _oddata.ToString("yyyy-MM-dd") + "</ns:DataOd>");
                                        s.WriteLine("		<ns:DataDo>" + _dodata.ToString("yyyy-MM-dd") + "</ns:DataDo>");
                                        s.WriteLine("		<ns:DomyslnyKodWaluty>" + Properties.Settings.Default.KodWaluty + "</ns:DomyslnyKodWaluty>");
                                        s.WriteLine("		<ns:KodUrzedu>" + Properties.Settings.Default.KodUrzedu + "</ns:KodUrzedu>");
                                        s.WriteLine("	</ns:Naglowek>");
                                        s.WriteLine("	<ns:Podmiot1>");
                                        s.WriteLine("		<ns:IdentyfikatorPodmiotu>");
                                        s.WriteLine("		 <def:NIP>" + Properties.Settings.Default.NIP + "</def:NIP>");
                                        s.WriteLine("		 <def:PelnaNazwa>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.NazwaPelna) + "</def:PelnaNazwa>");
                                        s.WriteLine("		 <def:REGON>" + Properties.Settings.Default.REGON + "</def:REGON>");
                                        s.WriteLine("		</ns:IdentyfikatorPodmiotu>");
                                        s.WriteLine("		<ns:AdresPodmiotu>");
                                        s.WriteLine("		 <def:KodKraju>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.KodKraju) + "</def:KodKraju>");
                                        s.WriteLine("		 <def:Wojewodztwo>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Wojewodztwo) + "</def:Wojewodztwo>");
                                        s.WriteLine("		 <def:Powiat>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Powiat) + "</def:Powiat>");
                                        s.WriteLine("		 <def:Gmina>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Gmina) + "</def:Gmina>");
                                        s.WriteLine("		 <def:Ulica>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Ulica) + "</def:Ulica>");
                                        s.WriteLine("		 <def:NrDomu>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.NrDomu) + "</def:NrDomu>");
                                        s.WriteLine("		 <def:Miejscowosc>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Miejscowosc) + "</def:Miejscowosc>");
                                        s.WriteLine("		 <def:KodPocztowy>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.KodPocztowy) + "</def:KodPocztowy>");
                                        s.WriteLine("		 <def:Poczta>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Poczta) + "</def:Poczta>");
                                        s.WriteLine("		</ns:AdresPodmiotu>");
                                        s.WriteLine("	</ns:Podmiot1>");
                                        s.WriteLine("		<ns:NumerRachunku>" + rachprop[1] + "</ns:NumerRachunku>");
                                        s.WriteLine("		<ns:Salda>");
                                        // Each file starts again from an opening balance of 0,
                                        // whatever account or report came before.
                                        s.WriteLine("		 <ns:SaldoPoczatkowe>0</ns:SaldoPoczatkowe>");
                                        decimal tmpsaldoOperacji = 0;
                                        // SUMA_WN minus SUMA_MA, formatted with the dot separator.
                                        s.WriteLine("		 <ns:SaldoKoncowe>" + (fbr.GetDecimal(fbr.GetOrdinal("SUMA_WN")) - fbr.GetDecimal(fbr.GetOrdinal("SUMA_MA"))).ToString(ni) + "</ns:SaldoKoncowe>");
                                        s.WriteLine("		</ns:Salda>");
                                        //Szczegóły
                                        sql = @"SELECT r.NR_DOW, r.POZYCJA, r.DATA_W, r.DATA_S, r.RODZAJ, r.KONTO, r.KOD_ODB, r.IDENT_FAKT,
                                                r.NR_FAKT, r.ROK_FAKT, r.OBROTY_WN, r.OBROTY_MA, r.STR, r.TRESC
                                                FROM FK_RAP_SZCZ r
                                                WHERE r.TYP_DOW=@TYP_DOW and r.KOD_DOW=@KOD_DOW and r.NR_DOW=@NR_DOW and r.DATA_W=@DATA_DOW AND r.POZYCJA<>0";
                                        FbCommand cmd_pr = new FbCommand();
                                        cmd_pr.Connection = cn;
                                        cmd_pr.Transaction = tr;
                                        cmd_pr.CommandText = sql;
                                        {
                                            // The detail keys come from the current report row, as
                                            // in the single-account branch.
                                            cmd_pr.Parameters.Add("TYP_DOW", fbr.GetValue(fbr.GetOrdinal("TYP_DOW")));
                                            cmd_pr.Parameters.Add("KOD_DOW", fbr.GetValue(fbr.GetOrdinal("KOD_DOW")));
                                            cmd_pr.Parameters.Add("NR_DOW", fbr.GetInt32(fbr.GetOrdinal("NR_DOW")));
                                            cmd_pr.Parameters.Add("DATA_DOW", fbr.GetDateTime(fbr.GetOrdinal("DATA_DOW")));
                                            logger.Info("Wykonanie procedury");
                                            FbDataReader fbrec = cmd_pr.ExecuteReader();
                                            // The lookup command is bound to this account's
                                            // connection and to the transaction begun for it.
                                            FbCommand cmd_t = cn.CreateCommand();
                                            cmd_t.Transaction = tr;
                                            //Odbiorca
                                            if (zbytwoda)
                                            {
                                                //BEZ faktury
                                                cmd_t.CommandText = @"select nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, regon,
                                           ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, poczta, czy_nota, czy_nab,
                                           n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                           from ODBIORCY_DATA(@dataw, @kod_odb)";
                                            }
                                            else
                                            {
                                                cmd_t.CommandText = @"SELECT nazwisko, kod_odb, imie, miasto, kod_pocz, ul_pl, ulica_nr, nip, 
                                                       ulica, nazwa1, nazwa2, nazwa3, nazwa4, nazwa5, czy_nota, czy_nab,
                                                       n_nazwisko,n_imie,n_miasto, n_kod_pocz,n_poczta, n_ul_pl, n_ulica, n_ulica_nr
                                                       FROM SM_FAKTURA1 where ident_fakt = @ident and nr_fakt=@fakt and rok_fakt=@rok";
                                            }
                                            FbDataReader rec;
                                            int licznikSz = 0;
                                            logger.Info("Odczyt danych");
                                            while (fbrec.Read())
                                            {
                                                licznikSz++;
                                                // Parameters are cleared for each line so that each
                                                // lookup sees only the current key.
                                                cmd_t.Parameters.Clear();
                                                //BEZ faktury
                                                if (zbytwoda)
                                                {
                                                    cmd_t.Parameters.Add("dataw", fbrec.GetDateTime(fbrec.GetOrdinal("DATA_W")));
                                                    cmd_t.Parameters.Add("kod_odb", fbrec.GetString(fbrec.GetOrdinal("KOD_ODB")));
                                                }
                                                else
                                                {
                                                    cmd_t.Parameters.Add("ident", fbrec.GetValue(fbrec.GetOrdinal("IDENT_FAKT")));
                                                    cmd_t.Parameters.Add("fakt", fbrec.GetValue(fbrec.GetOrdinal("NR_FAKT")));
                                                    cmd_t.Parameters.Add("rok", fbrec.GetValue(fbrec.GetOrdinal("ROK_FAKT")));
                                                }
                                                // Only the first row is read, and the reader is
                                                // closed before the next lookup.
                                                rec = cmd_t.ExecuteReader();
                                                {
                                                    bool jestNabywca = rec.Read();
                                                    string nabywca = string.Empty;
                                                    short czy_nabywca = -1;
                                                    // A missing row or a null czy_nab gives 0, which
                                                    // falls through to the NAZWA or NAZWISKO fields.
                                                    if (jestNabywca && !rec.IsDBNull(rec.GetOrdinal("czy_nab")))
                                                        czy_nabywca = rec.GetInt16(rec.GetOrdinal("czy_nab"));
                                                    else
                                                        czy_nabywca = 0;
                                                    if (czy_nabywca == 1)
                                                    {
                                                        nabywca = rec.GetString(rec.GetOrdinal("N_NAZWISKO")).Trim() + " " + rec.GetString(rec.GetOrdinal("N_IMIE")).Trim();
                                                    }
                                                    else if (jestNabywca)
                                                    {
                                                        if (!rec.IsDBNull(rec.GetOrdinal("NAZWA1")) && rec.GetString(rec.GetOrdinal("NAZWA1")).Trim().Length > 0)
                                                            nabywca = rec.GetString(rec.GetOrdinal("NAZWA1")).Trim()
                                                                 + " " + rec.GetString(rec.GetOrdinal("NAZWA2")).Trim()
                                                                 + " " + rec.GetString(rec.GetOrdinal("NAZWA3")).Trim()
                                                                 + " " + rec.GetString(rec.GetOrdinal("NAZWA4")).Trim()
                                                                 + " " + rec.GetString(rec.GetOrdinal("NAZWA5")).Trim();
                                                        else
                                                            nabywca = rec.GetString(rec.GetOrdinal("NAZWISKO")).Trim() + " " + rec.GetString(rec.GetOrdinal("IMIE")).Trim();
                                                    }
                                                    nabywca = RemoveSpecialChar(nabywca);
                                                    rec.Close();
                                                    string faktura = string.Empty;
                                                    // The invoice number is fetched only when all three
                                                    // key parts are non-null.
                                                    if (!fbrec.IsDBNull(fbrec.GetOrdinal("IDENT_FAKT"))
                                                        && !fbrec.IsDBNull(fbrec.GetOrdinal("NR_FAKT"))
                                                        && !fbrec.IsDBNull(fbrec.GetOrdinal("ROK_FAKT")))
                                                        faktura = pobierzNumerFaktury(fbrec.GetString(fbrec.GetOrdinal("IDENT_FAKT")), fbrec.GetInt32(fbrec.GetOrdinal("NR_FAKT")), fbrec.GetInt32(fbrec.GetOrdinal("ROK_FAKT")), zbytwoda);
                                                    s.WriteLine("		<ns:WyciagWiersz typ=\"G\">");
                                                    s.WriteLine("		 <ns:NumerWiersza>" + fbrec.GetString(fbrec.GetOrdinal("POZYCJA")) + "</ns:NumerWiersza>");
                                                    s.WriteLine("		 <ns:DataOperacji>" + fbrec.GetDateTime(fbrec.GetOrdinal("DATA_W")).ToString("yyyy-MM-dd") + "</ns:DataOperacji>");
                                                    if (nabywca.Trim().Length > 0)
                                                        s.WriteLine("		 <ns:NazwaPodmiotu>" + System.Security.SecurityElement.Escape(nabywca) + "</ns:NazwaPodmiotu>");
                                                    else
                                                    {
                                                        // A placeholder line is logged and shown exactly as
                                                        // in the single-account branch, and the export
                                                        // pauses on each box.
                                                        s.WriteLine("		 <ns:NazwaPodmiotu>BRAK NABYWCY</ns:NazwaPodmiotu>");
                                                        logger.Error(string.Format("BRAK NABYWCY KOD_ODB: {0} Raport {1} {2} {3} {4} {5}", fbrec.GetString(fbrec.GetOrdinal("KOD_ODB")), fbr.GetValue(fbr.GetOrdinal("TYP_DOW")), fbr.GetValue(fbr.GetOrdinal("KOD_DOW")), fbr.GetInt32(fbr.GetOrdinal("NR_DOW")), fbr.GetDateTime(fbr.GetOrdinal("DATA_DOW")), fbrec.GetString(fbrec.GetOrdinal("POZYCJA"))));
                                                        System.Windows.Forms.MessageBox.Show(string.Format("BRAK NABYWCY KOD_ODB: {0}\nSzczegóły w logu", fbrec.GetString(fbrec.GetOrdinal("KOD_ODB"))));
                                                    }
                                                    string opis = fbrec.GetString(fbrec.GetOrdinal("TRESC")) + faktura;
                                                    s.WriteLine("		 <ns:OpisOperacji>" + System.Security.SecurityElement.Escape(opis.Trim()) + "</ns:OpisOperacji>");
                                                    // The same sign rule applies as above: MA lowers the
                                                    // running balance and WN raises it.
                                                    if (fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_MA")) > 0)
                                                    {
                                                        s.WriteLine("		 <ns:KwotaOperacji>" + fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_MA")).ToString(ni) + "</ns:KwotaOperacji>");
                                                        tmpsaldoOperacji -= fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_MA"));
                                                        s.WriteLine("		 <ns:SaldoOperacji>" + tmpsaldoOperacji.ToString(ni) + "</ns:SaldoOperacji>");
                                                    }
                                                    if (fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_WN")) > 0)
                                                    {
                                                        s.WriteLine("		 <ns:KwotaOperacji>" + fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_WN")).ToString(ni) + "</ns:KwotaOperacji>");
                                                        tmpsaldoOperacji += fbrec.GetDecimal(fbrec.GetOrdinal("OBROTY_WN"));
                                                        s.WriteLine("		 <ns:SaldoOperacji>" + tmpsaldoOperacji.ToString(ni) + "</ns:SaldoOperacji>");
                                                    }
                                                    s.WriteLine("		</ns:WyciagWiersz>");
                                                }
                                            }
                                            fbrec.Close();
                                            s.WriteLine("		<ns:WyciagCtrl>");
                                            // The line count is the number of detail rows read for
                                            // this report.
                                            s.WriteLine("		 <ns:LiczbaWierszy>" + licznikSz.ToString() + "</ns:LiczbaWierszy>");
                                            s.WriteLine("		 <ns:SumaObciazen>" + fbr.GetDecimal(fbr.GetOrdinal("SUMA_WN")).ToString(ni) + "</ns:SumaObciazen>");
                                            s.WriteLine("		 <ns:SumaUznan>" + fbr.GetDecimal(fbr.GetOrdinal("SUMA_MA")).ToString(ni) + "</ns:SumaUznan>");
                                            s.WriteLine("		</ns:WyciagCtrl>");
                                            s.WriteLine("</ns:JPK>");
                                            // The last file written across all accounts is the one
                                            // returned.
                                            resultFileName = plik;
                                        }
                                    }
                                }
                                // This account's connection is closed before the next one is
                                // opened. The finally closes the last one again.
                                cn.Close();
                                GC.Collect();
                            }
                        }
                    }
                    GC.Collect();
                    // The confirmation appears whenever no exception occurred, even when no report
                    // matched and nothing was written.
                    System.Windows.Forms.MessageBox.Show("Zapisano", "Informacja", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    // Closes the last connection on every path out of the try, including cancel
                    // and errors.
                    if (cn != null) cn.Close();
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    this.tabJPK.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // On any error the returned name is reset to empty, but files already written,
                // including a partly written one, stay on disk.
                resultFileName = string.Empty;
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Błąd podczas eksportu danych do pliku!");
                sb.AppendLine("Komunikat: " + ex.Message);
                // Only the exception message is shown. Details are not passed to the logger here.
                MessageBox.Show(sb.ToString(), "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The caller gets the bare file name of the last export, or an empty string when
            // nothing was exported or an error occurred.
            return resultFileName;
        }
    }
}

/*
 * Builds a monthly VAT-7 declaration as an XML file from invoice sums held in a Firebird database,
 * and holds a few smaller form handlers. The VAT-7 click handler checks that the two date pickers
 * cover exactly one calendar month and then passes them to the export. The export asks for a
 * target file and writes the header and company data from the application settings. It then runs
 * one grouped query per VAT label on a shared command, connection and transaction, and writes each
 * nonzero rate sum as a P_ element. The sums collected along the way become the two totals written
 * at the end, and any exception ends in an error message box with an empty return value.
 */
using FirebirdSql.Data.FirebirdClient;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using NLog;


namespace JPK
{
    /// <summary>
    /// Formularz główny
    /// </summary>
    public partial class frmMain : Form
    {
        /// <summary>
        /// Generowanie deklaracji VAT-7 za dany okres
        /// </summary>
        /// <param name="_oddata">Początek okresu</param>
        /// <param name="_dodata">koniec okresu</param>
        /// <returns>Nazwa pliku</returns>
        public string eksportVAT7(DateTime _oddata, DateTime _dodata)
        {
            // Stays empty when the dialog is cancelled or any step throws; only a completed write
            // sets it to the path the user picked.
            string result = string.Empty;
            try
            {
                // Declared outside the inner try so the finally block can close it; it stays null
                // when the dialog is cancelled or a failure comes before it is created, and the
                // close is then skipped.
                FbConnection m_conn = null;
                try
                {
                    //Formatowanie liczb
                    System.Globalization.NumberFormatInfo provider = new System.Globalization.NumberFormatInfo();
                    // Every amount is written with ToString(provider), so the decimal point is a
                    // dot whatever the user's culture: 1234.5 is written as 1234.5 and never as
                    // 1234,5.
                    provider.NumberDecimalSeparator = ".";

                    // When set, every per-rate sum is rounded to whole units before it is written
                    // and before the totals are added. Halves are rounded away from zero, so
                    // 10.5 becomes 11 and 11.5 becomes 12.
                    bool vat7round = Properties.Settings.Default.VAT7Rount;
                    // The connection string is built before the dialog opens, so a failure here
                    // ends the export before any file is chosen.
                    string fbCS = getDBCSconnection();
                    // The time-stamped default name, e.g. VAT7_20240301_142530.xml, keeps repeated
                    // exports from overwriting each other. The method returns the path the user
                    // finally picks in the dialog.
                    string filename = string.Format("VAT7_{0}.xml", DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                    string filedir = Properties.Settings.Default.OutputDir;
                    // The dialog starts in the configured output folder with the generated name
                    // filled in, and the user may change both.
                    saveVATDlg.InitialDirectory = filedir;
                    saveVATDlg.FileName = filename;

                    // Cancelling skips everything below, so no connection is made and an empty
                    // string is returned; the finally block still runs and resets the cursor and
                    // tab.
                    if (saveVATDlg.ShowDialog() == DialogResult.OK)
                    {
                        // The tab is locked and the wait cursor shown for the whole export; the
                        // finally block restores both whether the export succeeds or throws.
                        this.tabJPK.Enabled = false;
                        Cursor.Current = Cursors.WaitCursor;

                        // false overwrites a file of the same name instead of appending. The file
                        // is written line by line while the queries run, so the header and company
                        // data are written before the connection is opened.
                        using (StreamWriter sw = new StreamWriter(saveVATDlg.FileName, false, System.Text.Encoding.UTF8))
                        {
                            // Chooses which pair of invoice tables the queries read; the two query
                            // texts below differ only in that pair.
                            bool zbytwoda = Properties.Settings.Default.ZBYTwoda;

                            // The XML is assembled by string concatenation, so the encoding named
                            // in this declaration has to match the UTF8 encoding given to the
                            // StreamWriter.
                            sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                            sw.WriteLine("<Deklaracja>");

                            sw.WriteLine("\t<Naglowek>");
                            // Form code, variant and schema version are fixed text here and in the
                            // next line; a change of variant has to be made in both.
                            sw.WriteLine("\t\t<KodFormularza kodSystemowy=\"VAT-7(17)\" kodPodatku=\"VAT\" rodzajZobowiazania=\"Z\" wersjaSchemy=\"1-0E\">VAT-7</KodFormularza>");
                            sw.WriteLine("\t\t<WariantFormularza>17</WariantFormularza>");
                            // The purpose code is the Tag of whichever purpose group box is
                            // checked, passed through Convert.ToSByte; a tag that cannot be
                            // converted throws and ends the export through the outer catch.
                            if (this.gbCelZlozeniaBase.Checked)
                                sw.WriteLine("\t\t<CelZlozenia poz=\"P_7\">" + System.Convert.ToSByte(this.gbCelZlozeniaBase.Tag) + "</CelZlozenia>");
                            else
                                sw.WriteLine("\t\t<CelZlozenia poz=\"P_7\">" + System.Convert.ToSByte(this.gbCelZlozeniaFix.Tag) + "</CelZlozenia>");

                            // Year and month come only from the start date, while the end date is
                            // used only in the queries. MM gives two digits, so March is written
                            // as 03.
                            sw.WriteLine("\t\t<Rok>" + _oddata.ToString("yyyy") + "</Rok>");
                            sw.WriteLine("\t\t<Miesiac>" + _oddata.ToString("MM") + "</Miesiac>");
                            sw.WriteLine("\t\t<KodUrzedu>" + Properties.Settings.Default.KodUrzedu + "</KodUrzedu>");
                            sw.WriteLine("\t</Naglowek>");

                            sw.WriteLine("\t<Podmiot1 rola=\"Podatnik\">");
                            sw.WriteLine("\t\t<OsobaNiefizyczna>");
                            // Company data is copied from the settings as it is stored there. The
                            // name and address are escaped for the XML.
                            sw.WriteLine("\t\t\t<NIP>" + Properties.Settings.Default.NIP + "</NIP>");
                            sw.WriteLine("\t\t\t<PelnaNazwa>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.NazwaPelna) + "</PelnaNazwa>");
                            sw.WriteLine("\t\t\t<REGON>" + Properties.Settings.Default.REGON + "</REGON>");
                            sw.WriteLine("\t\t</OsobaNiefizyczna>");

                            sw.WriteLine("\t\t<AdresZamieszkaniaSiedziby rodzaj=\"RAD\">");
                            sw.WriteLine("\t\t\t<KodKraju>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.KodKraju) + "</KodKraju>");
                            sw.WriteLine("\t\t\t<Wojewodztwo>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Wojewodztwo) + "</Wojewodztwo>");
                            sw.WriteLine("\t\t\t<Powiat>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Powiat) + "</Powiat>");
                            sw.WriteLine("\t\t\t<Gmina>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Gmina) + "</Gmina>");
                            sw.WriteLine("\t\t\t<Ulica>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Ulica) + "</Ulica>");
                            sw.WriteLine("\t\t\t<NrDomu>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.NrDomu) + "</NrDomu>");
                            sw.WriteLine("\t\t\t<Miejscowosc>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Miejscowosc) + "</Miejscowosc>");
                            sw.WriteLine("\t\t\t<KodPocztowy>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.KodPocztowy) + "</KodPocztowy>");
                            sw.WriteLine("\t\t\t<Poczta>" + System.Security.SecurityElement.Escape(Properties.Settings.Default.Poczta) + "</Poczta>");
                            sw.WriteLine("\t\t</AdresZamieszkaniaSiedziby>");
                            sw.WriteLine("\t</Podmiot1>");

                            // The detail section: one element per rate whose sum is nonzero, then
                            // the VAT total, the net total and the date.
                            sw.WriteLine("\t<PozycjeSzczegolowe>");

                            FbTransaction m_trans = null;
                            string sqlcmd = string.Empty;

                            // The connection is opened only after a file is chosen and the header
                            // written; every query below runs on this one connection and
                            // transaction and only reads.
                            m_conn = new FbConnection(fbCS);
                            logger.Info("Łączenie ...");
                            m_conn.Open();
                            logger.Info("Połączono ...");
                            m_trans = m_conn.BeginTransaction();

                            // Both query texts join line rows to header rows on the three invoice
                            // key columns, keep headers with czy_nota equal to 0 and data_w inside
                            // the period, and sum net, VAT and gross amounts per vat_op and vat.
                            if (zbytwoda)
                            {
                                sqlcmd = "select f.vat_op,f.vat, sum(f.wartosc) as wartosc,\r\n" +
                                               "sum(f.wartosc_vat) as wartosc_vat,\r\n" +
                                               "sum(f.wartosc_brutto) as wartosc_brutto\r\n" +
                                               "from faktura2 f, faktura1 \r\n" +
                                                "where\r\n" +
                                                 "faktura1.czy_nota = 0 and\r\n" +
                                                 "faktura1.ident_fakt=f.ident_fakt and\r\n" +
                                                 "faktura1.nr_fakt=f.nr_fakt and\r\n" +
                                                 "faktura1.rok_fakt=f.rok_fakt\r\n" +
                                                 "and faktura1.data_w between @data_w1 and @data_w2\r\n" +
                                                 "and rtrim(f.vat_op) = @vatopis\r\n" +
                                                "group by f.vat_op,f.vat";
                            }
                            else
                            {
                                // Same text as the query above but reading the sm_ tables; a
                                // change to one query has to be repeated in the other to keep both
                                // modes giving the same figures.
                                sqlcmd = "select f.vat_op,f.vat, sum(f.wartosc) as wartosc,\r\n" +
                                               "sum(f.wartosc_vat) as wartosc_vat,\r\n" +
                                               "sum(f.wartosc_brutto) as wartosc_brutto\r\n" +
                                               "from sm_faktura2 f, sm_faktura1\r\n" +
                                                "where\r\n" +
                                                 "sm_faktura1.czy_nota = 0 and\r\n" +
                                                 "sm_faktura1.ident_fakt=f.ident_fakt and\r\n" +
                                                 "sm_faktura1.nr_fakt=f.nr_fakt and\r\n" +
                                                 "sm_faktura1.rok_fakt=f.rok_fakt\r\n" +
                                                 "and sm_faktura1.data_w between @data_w1 and @data_w2\r\n" +
                                                 "and  rtrim(f.vat_op) = @vatopis\r\n" +
                                                "group by f.vat_op,f.vat";
                            }
                            // One command object serves all seven label queries; only its
                            // parameters change between them.
                            FbCommand sqlCommand = new FbCommand();
                            sqlCommand.Connection = m_conn;
                            sqlCommand.Transaction = m_trans;
                            sqlCommand.CommandText = sqlcmd;

                            // Each accumulator holds the sum for one label and starts at zero, so
                            // a label with no matching rows stays 0 and its element is left out.
                            decimal val_p10_wartosc = 0; //ZW.
                            decimal val_p13_wartosc = 0; //0%
                            decimal val_p15_wartosc = 0; //5%
                            decimal val_p16_vat = 0;//5%
                            decimal val_p17_wartosc = 0; //7%
                            decimal val_p18_vat = 0; //7%
                            decimal val_p17_wartosc8 = 0; //8%
                            decimal val_p18_vat8 = 0; //8%

                            // The 22% and 23% sums are kept apart while reading and combined into
                            // P_19 and P_20, just as the 7% and 8% sums are combined into P_17 and
                            // P_18.
                            decimal val_p19_wartosc = 0;// 22%
                            decimal val_p20_vat = 0; // 22%
                            decimal val_p19_wartosc23 = 0;// 23%
                            decimal val_p20_vat23 = 0; // 23%

                            // The oo label has only a net element, P_31; its VAT column is never
                            // read, but its net sum does count in the net total.
                            decimal val_p31_wartosc = 0;//OO

                            // .Date drops the time part of the picker values, and between includes
                            // both ends, so invoices dated on the first and on the last day of the
                            // period both qualify.
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            // The label is compared with rtrim(f.vat_op), so trailing spaces in
                            // the stored label are ignored, but a label stored as zw without the
                            // dot gives no rows.
                            sqlCommand.Parameters.Add("vatopis", "zw.");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: zw.");
                            // Rows are grouped by vat_op and vat. If one label has several vat
                            // values there are several rows, and their sums are added up before
                            // the element is written.
                            FbDataReader sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                // A NULL or zero sum adds nothing, and a rate whose total is 0 is
                                // left out of the file instead of being written as 0.
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    // With rounding on, each grouped row is rounded before it is
                                    // added, so two rows of 10.5 give 11 + 11 = 22, not the 21
                                    // that rounding their total would give.
                                    val_p10_wartosc += vat7round
                                                          ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                          : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                // Logs the running total after each row, not the value of the row
                                // itself.
                                logger.Info(string.Format("ZW. suma netto: {0}", val_p10_wartosc));
                            }
                            // The reader is closed before the same command is executed again with
                            // new parameters.
                            sqlReader.Close();
                            // The element is written only after every row for the label is added,
                            // so rows that cancel out, such as +50 and -50, leave a total of 0 and
                            // no element.
                            if (val_p10_wartosc != 0)
                                sw.WriteLine("\t\t<P_10>" + val_p10_wartosc.ToString(provider) + "</P_10>");

                            // All three parameters are cleared and added again for each label;
                            // adding without clearing would leave the earlier parameters of the
                            // same names on the command.
                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            // For 0%, as for zw., only the net column is summed.
                            sqlCommand.Parameters.Add("vatopis", "0%");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: 0%");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    val_p13_wartosc += vat7round
                                                          ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                          : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("0% suma netto: {0}", val_p13_wartosc));
                            }
                            sqlReader.Close();
                            if (val_p13_wartosc != 0)
                                sw.WriteLine("\t\t<P_13>" + val_p13_wartosc.ToString(provider) + "</P_13>");

                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            sqlCommand.Parameters.Add("vatopis", "5%");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: 5%");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    val_p15_wartosc += vat7round
                                                          ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                          : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("5% suma netto: {0}", val_p15_wartosc));

                                // Net and VAT are tested and added independently, so a row with a
                                // net amount and a NULL or zero VAT still counts toward P_15 but
                                // adds nothing to P_16.
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc_vat")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc_vat")) != 0)
                                {
                                    val_p16_vat += vat7round
                                                      ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT")), 0, MidpointRounding.AwayFromZero)
                                                      : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT"));
                                }

                                logger.Info(string.Format("5% suma vat: {0}", val_p16_vat));
                            }
                            sqlReader.Close();
                            // P_15 and P_16 are written separately, so one can appear without the
                            // other.
                            if (val_p15_wartosc != 0)
                                sw.WriteLine("\t\t<P_15>" + val_p15_wartosc.ToString(provider) + "</P_15>");
                            if (val_p16_vat != 0)
                                sw.WriteLine("\t\t<P_16>" + val_p16_vat.ToString(provider) + "</P_16>");

                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            sqlCommand.Parameters.Add("vatopis", "7%");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: 7%");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    // The 7% and 8% sums are combined after the 8% query.
                                    val_p17_wartosc += vat7round
                                                          ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                          : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("7% suma netto: {0}", val_p17_wartosc));

                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc_vat")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc_vat")) != 0)
                                {
                                    val_p18_vat += vat7round
                                                      ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT")), 0, MidpointRounding.AwayFromZero)
                                                      : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT"));
                                }

                                logger.Info(string.Format("7% suma vat: {0}", val_p18_vat));
                            }
                            // No element is written for 7% at this point; its sums wait for the 8%
                            // query so that both rates can go into one pair of elements.
                            sqlReader.Close();

                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            sqlCommand.Parameters.Add("vatopis", "8%");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: 8%");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    // Kept apart from the 7% sum so each rate is logged on its
                                    // own; the two meet only when P_17 is written and in the net
                                    // total.
                                    val_p17_wartosc8 += vat7round
                                                   ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                   : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("8% suma netto: {0}", val_p17_wartosc8));


                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc_vat")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc_vat")) != 0)
                                {
                                    val_p18_vat8 += vat7round
                                               ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT")), 0, MidpointRounding.AwayFromZero)
                                               : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT"));
                                }

                                logger.Info(string.Format("8% suma vat: {0}", val_p18_vat8));
                            }
                            sqlReader.Close();

                            // The pair is written when either combined total is nonzero, and then
                            // both elements are written, so a zero partner appears as 0. Example:
                            // 7% net 200 with VAT 14 and 8% net 1000 with VAT 80 give P_17 1200
                            // and P_18 94.
                            if (val_p17_wartosc + val_p17_wartosc8 != 0 || val_p18_vat + val_p18_vat8 != 0)
                            {
                                sw.WriteLine("\t\t<P_17>" + (val_p17_wartosc + val_p17_wartosc8).ToString(provider) + "</P_17>");
                                sw.WriteLine("\t\t<P_18>" + (val_p18_vat + val_p18_vat8).ToString(provider) + "</P_18>");
                            }

                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            // The 22% and 23% queries follow the same pattern as 7% and 8%:
                            // separate sums while reading, one pair of elements afterwards.
                            sqlCommand.Parameters.Add("vatopis", "22%");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: 22%");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    val_p19_wartosc += vat7round
                                                   ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                   : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("22% suma netto: {0}", val_p19_wartosc));


                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc_vat")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc_vat")) != 0)
                                {
                                    val_p20_vat += vat7round
                                               ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT")), 0, MidpointRounding.AwayFromZero)
                                               : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT"));
                                }

                                logger.Info(string.Format("22% suma vat: {0}", val_p20_vat));
                            }
                            sqlReader.Close();

                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            sqlCommand.Parameters.Add("vatopis", "23%");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: 23%");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    val_p19_wartosc23 += vat7round
                                                   ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                   : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("23% suma netto: {0}", val_p19_wartosc23));

                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc_vat")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc_vat")) != 0)
                                {
                                    val_p20_vat23 += vat7round
                                               ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT")), 0, MidpointRounding.AwayFromZero)
                                               : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC_VAT"));
                                }

                                logger.Info(string.Format("23% suma vat: {0}", val_p20_vat23));
                            }
                            sqlReader.Close();

                            // Same rule as for P_17 and P_18: 22% net 500 with VAT 110 and 23% net
                            // 1000 with VAT 230 give P_19 1500 and P_20 340, and both are written
                            // if either total is nonzero.
                            if (val_p19_wartosc + val_p19_wartosc23 != 0 || val_p20_vat + val_p20_vat23 != 0)
                            {
                                sw.WriteLine("\t\t<P_19>" + (val_p19_wartosc + val_p19_wartosc23).ToString(provider) + "</P_19>");
                                sw.WriteLine("\t\t<P_20>" + (val_p20_vat + val_p20_vat23).ToString(provider) + "</P_20>");
                            }

                            sqlCommand.Parameters.Clear();
                            sqlCommand.Parameters.Add("data_w1", _oddata.Date);
                            sqlCommand.Parameters.Add("data_w2", _dodata.Date);
                            // The label is lowercase oo and is matched exactly like the other
                            // labels.
                            sqlCommand.Parameters.Add("vatopis", "oo");

                            logger.Info("Sprawdzenie sum kwot nett ze stawka vat: oo");
                            sqlReader = sqlCommand.ExecuteReader();
                            while (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(sqlReader.GetOrdinal("wartosc")) &&
                                    sqlReader.GetDecimal(sqlReader.GetOrdinal("wartosc")) != 0)
                                {
                                    val_p31_wartosc += vat7round
                                                          ? Math.Round(sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC")), 0, MidpointRounding.AwayFromZero)
                                                          : sqlReader.GetDecimal(sqlReader.GetOrdinal("WARTOSC"));
                                }

                                logger.Info(string.Format("PRN suma netto: {0}", val_p31_wartosc));
                            }

                            sqlReader.Close();
                            if (val_p31_wartosc != 0)
                                sw.WriteLine("\t\t<P_31>" + val_p31_wartosc.ToString(provider) + "</P_31>");

                            // The totals reuse the per-label sums already collected, so with
                            // rounding on they are sums of values that were already rounded.
                            decimal totalPozAZ, totalPozAV;
                            // The net total takes every label, including zw., 0% and oo, which
                            // have no VAT sum. Example: zw. 100, 0% 50, 5% 200 and 23% 1000 give
                            // 1350.
                            totalPozAZ = val_p10_wartosc + val_p13_wartosc + val_p15_wartosc + val_p17_wartosc + val_p17_wartosc8 + val_p19_wartosc + val_p19_wartosc23 + val_p31_wartosc;
                            // Only the five VAT sums count here; for the example above, with VAT
                            // 10 at 5% and 230 at 23%, this gives 240.
                            totalPozAV = val_p16_vat + val_p18_vat + val_p18_vat8 + val_p20_vat + val_p20_vat23;

                            // Both totals are always written, even when they are 0, unlike the
                            // per-rate elements above.
                            sw.WriteLine("\t\t<P_40>" + totalPozAV.ToString(provider) + "</P_40>");
                            sw.WriteLine("\t\t<P_41>" + totalPozAZ.ToString(provider) + "</P_41>");
                            // The date of the export itself in yyyy-MM-dd form, not a date taken
                            // from the period.
                            sw.WriteLine("\t\t<P_74>" + DateTime.Now.ToString("yyyy-MM-dd") + "</P_74>");

                            sw.WriteLine("\t</PozycjeSzczegolowe>");

                            // A fixed text block written as it stands, with the \r\n in it
                            // becoming a line break inside the element.
                            sw.WriteLine("\t<Pouczenia value=\"1\">W przypadku niewpłacenia w obowiązującym terminie kwoty z poz. 54 lub wpłacenia jej w niepełnej wysokości, niniejsza deklaracja stanowi podstawę do wystawienia tytułu wykonawczego zgodnie z przepisami ustawy z dnia 17 czerwca 1966 r. o postępowaniu egzekucyjnym w administracji (Dz. U. z 2016 r. poz. 599, z późn. zm.).\r\nZa podanie nieprawdy lub zatajenie prawdy i przez to narażenie podatku na uszczuplenie grozi odpowiedzialność przewidziana w Kodeksie karnym skarbowym.</Pouczenia>");

                            sw.WriteLine("</Deklaracja>");
                        }

                        // Reached only after the using block has closed the file without an
                        // exception, so a returned path names a file that was written to the end.
                        result = saveVATDlg.FileName;
                        GC.Collect();
                        MessageBox.Show(string.Format("Zapisano plik - {0}", result), "Informacja");
                    }
                }
                finally
                {
                    // Runs on success, cancel and failure alike, and closes the connection on
                    // every path where it was created, including when a query throws.
                    if (m_conn != null)
                        m_conn.Close();
                    // Also runs after a cancelled dialog, where the wait cursor was never set and
                    // the tab never locked.
                    Cursor.Current = Cursors.Default;
                    this.tabJPK.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                // A failed export always returns an empty string, whatever had been written before
                // the failure.
                result = string.Empty;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Błąd podczas eksportu danych do pliku!");
                // Only the exception message is shown to the user, under a fixed first line.
                sb.AppendLine("Komunikat: " + ex.Message);

                MessageBox.Show(sb.ToString(), "Błąd",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1);
            }

            return result;
        }

        /// <summary>
        /// Załadowanie informacji o Jpk
        /// </summary>
        private void frmMain_Shown(object sender, EventArgs e)
        {
            // Loads a fixed information page into the embedded browser when the form's Shown event
            // fires, which happens the first time the form is displayed.
            webBrowser1.Navigate("http://vendor.example/info/jpk/jpk.php");
        }

        /// <summary>
        /// Deklaracja VAT-7
        /// </summary>
        private void cmdVAT7_Click(object sender, EventArgs e)
        {
            // Accepts only a range covering exactly one calendar month: same year and month, start
            // on day 1, end on the last day. DaysInMonth covers month lengths and leap years, so
            // for February of a leap year the end day must be 29.
            if (odPicker.Value.Year != doPicker.Value.Year ||
                odPicker.Value.Month != doPicker.Value.Month ||
                odPicker.Value.Day != 1 ||
                doPicker.Value.Day != DateTime.DaysInMonth(doPicker.Value.Year, doPicker.Value.Month))
            {
                // The export is not started; the user has to correct the pickers and click again.
                MessageBox.Show("Prawidłowa data dla deklaracji VAT-7 to pierwszy i ostatni dzień miesiąca (jednego)");
            }
            else
            {
                // The returned path is not used here, because the export reports success or
                // failure itself with a message box.
                this.eksportVAT7(this.odPicker.Value, this.doPicker.Value);
            }
        }

        /// <summary>
        /// Wyczyszczenie stringa NIP
        /// </summary>
        private string RemoveUnwantedChar(string input)
        {
            // The capacity is the input length, the most the result can hold. A null input throws
            // at input.Length.
            StringBuilder sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                // Keeps only characters that Char.IsDigit accepts, so 123-456-78-90 becomes
                // 1234567890 and an input with no digits becomes an empty string.
                if (Char.IsDigit(input[i]))
                {
                    sb.Append(input[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Czyszczenie parametrow
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer-created components are released only on an explicit Dispose, when
            // disposing is true, and not when disposing is false.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base Form releases its own resources in both cases.
            base.Dispose(disposing);
        }
    }
}

/*
 * Provides helpers for the main form. Firebird queries run on a connection and transaction the
 * caller supplies, or on a connection opened just for the query. The file helpers build a zip
 * archive with SharpZipLib and compute SHA-256 or MD5 file checksums. Loading the form fills the
 * bank-account combo box. The button handlers pass the two date-picker values to the export
 * routines or open the log file. Only pobierzNumeryRachunkow opens and closes a connection itself;
 * the other query helpers leave the caller's connection and transaction open.
 */
using System;
using System.Windows.Forms;
using FirebirdSql.Data.FirebirdClient;
using NLog;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;



namespace JPK
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Sums the net, VAT and gross amounts of one invoice's lines at a single VAT rate, within
        /// the caller's transaction. A NULL sum, which is what the database returns when no line
        /// matches, becomes 0. ZBYTwoda reads faktura2, otherwise sm_faktura2.
        /// </summary>
        public TKwoty pobierzWartoscNetto(ref FbConnection _conn, ref FbTransaction _tr, string _ident, int _nr, int _rok, decimal _stawka)
        {
            TKwoty _ret = new TKwoty();
            FbCommand _command = _conn.CreateCommand();
            _command.Transaction = _tr;
            if (JPK.Properties.Settings.Default.ZBYTwoda)
                _command.CommandText = @"select sum(wartosc),sum(wartosc_vat),sum(wartosc_brutto) from faktura2
                                                where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok and vat=@vat";
            else
                _command.CommandText = @"select sum(wartosc),sum(wartosc_vat),sum(wartosc_brutto) from sm_faktura2
                                                where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok and vat=@vat";
            _command.Parameters.Clear();
            _command.Parameters.Add("ident", _ident);
            _command.Parameters.Add("nr", _nr);
            _command.Parameters.Add("rok", _rok);
            _command.Parameters.Add("vat", _stawka);
            FbDataReader _reader = _command.ExecuteReader();
            // The Read result is not checked because an aggregate query without GROUP BY returns
            // exactly one row, even when no invoice line matches.
            _reader.Read();
            if (!_reader.IsDBNull(0))
                _ret.netto = _reader.GetDecimal(0);
            else
                _ret.netto = 0;
            if (!_reader.IsDBNull(1))
                _ret.vat = _reader.GetDecimal(1);
            else
                _ret.vat = 0;
            if (!_reader.IsDBNull(2))
                _ret.brutto = _reader.GetDecimal(2);
            else
                _ret.brutto = 0;
            // Only the reader and command are released here; the caller's connection and
            // transaction stay open for further queries.
            _reader.Close();
            _command.Dispose();
            return _ret;
        }


        ///
        /// Zip function - needs SharpZipLib assembly from #Zip 
        ///
        /// Compression 0-9: 0 - very fast compression, no compression
        ///                                                 9 - very slow compression, max compression
        private static void WriteZipFile(List<string> filesToZip, string path, int compression)
        {
            //Check if Compression is in the correct range
            if (compression < 0 || compression > 9)
                throw new ArgumentException("Invalid compression rate.");

            //Check if the folder exists in which to write the Zip file to
            if (!Directory.Exists(new FileInfo(path).Directory.ToString()))
                throw new ArgumentException("The Path does not exist.");

            //Checking for missing files
            foreach (string file in filesToZip)
                if (!System.IO.File.Exists(file))
                    throw new ArgumentException($"The File {file} does not exist!");

            //CRC32 is the checksum of the file
            Crc32 crc32 = new Crc32();
            //We are using the ZipOutputStream class of the #ziplib 
            ZipOutputStream ZipStream = new ZipOutputStream(File.Create(path));
            // The level was already checked to be within 0–9, so SetLevel gets a valid value.
            ZipStream.SetLevel(compression);
            for (int i = 0; i < filesToZip.Count; i++)
            {
                //ZipEntry contains information about the file
                ZipEntry entry = new ZipEntry(Path.GetFileName(filesToZip[i]));
                // Each entry is stamped with the time of zipping, not with the file's own
                // modification time.
                entry.DateTime = DateTime.Now;
                using (FileStream fs = System.IO.File.OpenRead(filesToZip[i]))
                {
                    // The whole file is loaded into one buffer so that its size and CRC can be set
                    // on the entry before the entry is written.
                    byte[] buffer = new byte[fs.Length];
                    fs.Read(buffer, 0, buffer.Length);

                    entry.Size = fs.Length;
                    fs.Close();


                    // The same Crc32 instance is reused for every file, so it must be reset first;
                    // otherwise each CRC would also include the bytes of the earlier files.
                    crc32.Reset();
                    crc32.Update(buffer);

                    entry.Crc = crc32.Value;

                    // PutNextEntry writes the entry header with the precomputed size and CRC, and
                    // the file data follows it.
                    ZipStream.PutNextEntry(entry);

                    ZipStream.Write(buffer, 0, buffer.Length);
                }
            }

            // Finish writes the archive's closing directory records; without it the zip would be
            // incomplete. Close then releases the output stream.
            ZipStream.Finish();
            ZipStream.Close();
        }

        /// <summary>
        /// Reads one value from the parametry table by name inside the caller's transaction. If no
        /// row matches or the value is NULL, it returns _def, but only when _def has non-blank
        /// text; otherwise it returns an empty string. For example, _def = "  " gives "".
        /// </summary>
        public string pobierzWartoscParametru(ref FbConnection _conn, ref FbTransaction _tr, string _param, string _def)
        {
            string _ret = string.Empty;
            FbCommand _command = _conn.CreateCommand();
            _command.Transaction = _tr;
            _command.CommandText = "select p.wartosc_parametr from parametry p where p.nazwa_parametr=@nazwa";
            _command.Parameters.Clear();
            _command.Parameters.Add("nazwa", _param);
            FbDataReader _reader = _command.ExecuteReader();
            // If several rows share the name, only the first one returned is used.
            if (_reader.Read() && !_reader.IsDBNull(0))
            {
                _ret = _reader.GetString(0);
            }
            else
            if (_def.Trim().Length > 0)
            {
                _ret = _def;
            }
            _reader.Close();
            _command.Dispose();
            return _ret;
        }




        /// <summary>
        /// Returns the SHA-256 as uppercase hex with no separators. BitConverter yields "0A-FF-…",
        /// and removing the dashes gives "0AFF…", which is 64 characters in all.
        /// </summary>
        private static string GetChecksumSHA256(string file)
        {
            using (FileStream stream = System.IO.File.OpenRead(file))
            {
                var sha = new SHA256Managed();
                byte[] checksum = sha.ComputeHash(stream);
                return BitConverter.ToString(checksum).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Unlike the SHA-256 helper, the MD5 result is Base64: 16 bytes encode to 24 characters.
        /// </summary>
        private static string GetChecksumMD5(string file)
        {
            using (FileStream stream = System.IO.File.OpenRead(file))
            {
                var md5 = new MD5CryptoServiceProvider();
                byte[] checksum = md5.ComputeHash(stream);
                return Convert.ToBase64String(checksum);
            }
        }



        /// <summary>
        /// Reads the caller's stream through a 32 KB buffer. Disposing the BufferedStream also
        /// closes the stream that was passed in, so the caller cannot reuse it afterwards.
        /// </summary>
        private static string GetChecksumSHA256Buffered(Stream stream)
        {
            using (BufferedStream bufferedStream = new BufferedStream(stream, 1024 * 32))
            {
                var sha = new SHA256Managed();
                byte[] checksum = sha.ComputeHash(bufferedStream);
                return BitConverter.ToString(checksum).Replace("-", String.Empty);
            }
        }



        /// <summary>
        /// Exports for the date range between the two pickers.
        /// </summary>
        private void cmdFAExecute_Click(object sender, EventArgs e)
        {
            eksportFA(odPicker.Value, doPicker.Value);
        }

        /// <summary>
        /// Opens its own connection and fills cbRachunkiList with accounts from fk_typy_rap whose
        /// iban is not blank. Each item is "typ_rap|iban|waluta", taken from columns 1, 3 and 4 of
        /// the query.
        /// </summary>
        public void pobierzNumeryRachunkow()
        {
            FbConnection _conn = null;
            FbTransaction _tr = null;
            string _sql = string.Empty;

            string _dbcs = getDBCSconnection();
            _conn = new FbConnection(_dbcs);
            logger.Info("Łączenie ...");
            _conn.Open();
            logger.Info("Połączono ...");
            _tr = _conn.BeginTransaction();

            _sql = @"select tr.id, tr.typ_rap, tr.opis_rap, tr.iban, tr.waluta
                                        from fk_typy_rap tr
                                        where tr.iban is not null and strlen(rtrim(tr.iban)) > 0";
            FbCommand _command = new FbCommand();
            _command.Connection = _conn;
            _command.Transaction = _tr;
            _command.CommandText = _sql;
            logger.Info("Wykonanie procedury");
            FbDataReader _cursor = _command.ExecuteReader();

            cbRachunkiList.Items.Clear();
            // "<Wszystkie>" is always item 0 and comes before the accounts; the method selects it
            // at the end.
            cbRachunkiList.Items.Add("<Wszystkie>");
            while (_cursor.Read())
            {
                cbRachunkiList.Items.Add(string.Format("{0}|{1}|{2}", _cursor.GetString(1), _cursor.GetString(3), _cursor.GetString(4)));
            }
            _cursor.Close();
            // The reader is closed before the connection is closed.
            _conn.Close();
            cbRachunkiList.SelectedIndex = 0;
        }

        /// <summary>
        /// The account list is loaded once, when the form opens.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            pobierzNumeryRachunkow();
        }

        /// <summary>
        /// Removes double quotes, apostrophes, &amp;, *, &lt; and &gt;, then trims the result. For
        /// example, ` A&amp;B "C" ` becomes "AB C".
        /// </summary>
        private string RemoveSpecialChar(string _in)
        {
            string _ret = _in;
            _ret = _ret.Replace("\"", string.Empty);
            _ret = _ret.Replace("'", string.Empty);
            _ret = _ret.Replace("&", string.Empty);
            _ret = _ret.Replace("*", string.Empty);
            _ret = _ret.Replace("<", string.Empty);
            _ret = _ret.Replace(">", string.Empty);
            return _ret.Trim();
        }

        private void cmdWBExecute_Click(object sender, EventArgs e)
        {
            eksportWB(odPicker.Value, doPicker.Value);
        }

        private void cmdOpenLog_Click(object sender, EventArgs e)
        {
            // Opens Events.log from the executable's folder with the program associated with .log
            // files.
            System.Diagnostics.Process.Start(System.IO.Path.GetDirectoryName(Application.ExecutablePath) + @"\Events.log");
        }
    }
}

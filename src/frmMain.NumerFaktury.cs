using System;
using System.Windows.Forms;
using System.Data;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using ICSharpCode.SharpZipLib.Zip;

using NLog;

namespace JPK
{
    public partial class frmMain : Form
    {

        /// <summary>
        /// Returns the invoice number for the key (ident, nr, rok): the stored "faktura" text
        /// trimmed, or "ident/nr/rok" built from the row when it is null or blank, or an empty string
        /// when there is no such row. trybwoda reads faktura1, otherwise sm_faktura1.
        /// </summary>
        private string pobierzNumerFaktury(string _ident, int _nr, int _rok, bool trybwoda)
        {

            string _faktura = string.Empty;

            FbTransaction tr = null;
            FbConnection cn = null;

            cn = new FbConnection(getDBCSconnection());
            cn.Open();
            tr = cn.BeginTransaction();

            FbCommand cmd = cn.CreateCommand();
            cmd.Connection = cn;
            cmd.Transaction = tr;

            if (trybwoda)
                cmd.CommandText = "select faktura,ident_fakt,nr_fakt,rok_fakt from faktura1 where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";
            else
                cmd.CommandText = "select faktura,ident_fakt,nr_fakt,rok_fakt from sm_faktura1 where ident_fakt=@ident and nr_fakt=@nr and rok_fakt=@rok";


            //Czyszczenie parametrów
            cmd.Parameters.Clear();

            cmd.Parameters.Add("ident", _ident);
            cmd.Parameters.Add("nr", _nr);
            cmd.Parameters.Add("rok", _rok);

            FbDataReader reader = cmd.ExecuteReader();

            // With no matching row the number stays an empty string.
            if (!reader.Read())
                _faktura = string.Empty;
            else if (reader.IsDBNull(reader.GetOrdinal("faktura")) || reader.GetString(reader.GetOrdinal("faktura")).Trim().Length==0)
            {
                // Example: ident "FW ", nr 15, rok 2023 gives "FW/15/2023".
                _faktura = reader.GetString(reader.GetOrdinal("IDENT_FAKT")).Trim() + "/" +
                                        reader.GetInt32(reader.GetOrdinal("NR_FAKT")).ToString() + "/" +
                                        reader.GetInt32(reader.GetOrdinal("ROK_FAKT")).ToString();
            }
            else
                _faktura = reader.GetString(reader.GetOrdinal("faktura")).Trim();


            // The transaction is never committed or rolled back; closing the connection ends it.
            reader.Close();

            cmd.Dispose();

            cn.Close();


            return _faktura;
        }


        
    }

   
}

/*
 * Main window of the JPK export tool. The constructor sets the window title from the executable's
 * file version, logs program start and shows the info text. It also points the save dialog at the
 * desktop, preselects the previous calendar month as the date range, colours the top panel from a
 * setting and picks the last VAT version in the list. getDBCSconnection builds the database
 * connection string from the settings, passing the stored password through Odszyfruj first when
 * the encryption option is on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using FirebirdSql.Data.FirebirdClient;
using NLog;
using System.Reflection;

namespace JPK
{
    public partial class frmMain : Form
    {
        
        private System.Windows.Forms.SaveFileDialog saveVATDlg;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.DateTimePicker doPicker;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DateTimePicker odPicker;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.GroupBox gbCelZlozenia;
        private System.Windows.Forms.RadioButton gbCelZlozeniaFix;
        private System.Windows.Forms.RadioButton gbCelZlozeniaBase;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.TabControl tabJPK;
        private TabPage tabVAT;
        private TabPage tabFaktury;
        private TabPage tabRB;
        private TabPage tabVAT7;
        private Label label1;
        private ComboBox cbverVAT;
        private Button cmdVATExecute;
        private Button cmdFAExecute;
        private Button cmdWBExecute;
        private ComboBox cbRachunkiList;
        private Button cmdVAT7;
        private Label lblInformacje;
        private TabPage tabInfo;
        private WebBrowser webBrowser1;
        private Panel panel4;
        private Label label4;
        private Button cmdOpenLog;
        private ListBox lstLog;
        private TabPage tabLog;

        private IContainer components = null;

        private static Logger logger = LogManager.GetCurrentClassLogger();

        public frmMain()
        {
            InitializeComponent();

            //extracting file version from exe
            Assembly myAssembly = Assembly.GetExecutingAssembly();
            // Reads the version resource of the assembly file on disk at its Location, so the
            // title shows the file version rather than the assembly version.
            System.Diagnostics.FileVersionInfo fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(myAssembly.Location);
            string version = fvi.FileVersion;

            this.Text = String.Format("ZBYT - JPK   {0}", version);

            // log zdarzenia startu programu
            logger.Info("Uruchomienie programu");

            // wyswietlenie tekstu z informacjami o programie
            DisplayInfo();

            // ustawienia domyslne katalogów
            // katalog pulpitu jako domyslny dla zapisu plików
            string desktopDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            saveVATDlg.InitialDirectory = desktopDirectory;

            // ustawienie okresu za okres poprzedni
            DateTime poprzedniMiesiac = DateTime.Now.AddMonths(-1);
            // The year and month come from poprzedniMiesiac, so a January run rolls back to
            // December of the previous year. DaysInMonth gives the real last day, for example 28
            // or 29 for February.
            doPicker.Value = new DateTime(poprzedniMiesiac.Year, poprzedniMiesiac.Month, DateTime.DaysInMonth(poprzedniMiesiac.Year, poprzedniMiesiac.Month));
            odPicker.Value = new DateTime(poprzedniMiesiac.Year, poprzedniMiesiac.Month, 1);

            // Only this setting chooses the panel colour, blue when true and light green
            // otherwise, which gives a visible cue to the configuration in use.
            if (JPK.Properties.Settings.Default.ZBYTwoda == true)
                this.panel1.BackColor = Color.Blue;
            else
                this.panel1.BackColor = Color.LightGreen;

            // Selects the last entry of the version list. If the list is empty this becomes -1,
            // which leaves nothing selected.
            cbverVAT.SelectedIndex = cbverVAT.Items.Count - 1;
        }

        /// <summary>
        /// Connection string for the database with the password appended,
        /// decrypted when password encryption is enabled
        /// </summary>
        public string getDBCSconnection()
        {
            string connectionString = String.Empty;

            if (JPK.Properties.Settings.Default.OpcjeSzyfrowanie == true)
            {
                // The password clause is appended directly after the stored string with no
                // separator, so DataBaseCS must already end with a semicolon for the result to
                // parse.
                connectionString = JPK.Properties.Settings.Default.DataBaseCS + String.Format("Password={0};", Odszyfruj(JPK.Properties.Settings.Default.BazaHaslo));
            }
            else
            {
                connectionString = JPK.Properties.Settings.Default.DataBaseCS + String.Format("Password={0};", JPK.Properties.Settings.Default.BazaHaslo);
            }

            return  connectionString;
        }
        /// <summary>
        /// Odszyfrowanie hasła dostępu do bazy danych
        /// </summary>
        private string Odszyfruj(string _tekst)
        {
            string wynik = string.Empty;
            string d1 = "2016";
            string d2 = "2015";
            string d3 = "2014";
            string d4 = "2013";
            string d5 = "2012";
            string d6 = "2011";
            string d7 = "2010";

            // The key is seven four-character strings joined, 28 characters in all, and the loop
            // below indexes it by the same position as the input text.
            string klucz = d1 + d2 + d3 + d4 + d5 + d6 + d7;

            // Works position by position: each output character code is the input code minus the
            // key code at the same index. An input longer than the 28-character key makes klucz[i]
            // throw.
            for (int i = 0; i < _tekst.Length; i++)
            {
                int temp = Convert.ToInt16(_tekst[i]);
                // Example: an input code of 120 with a key code of 50 gives 70. A negative
                // difference makes Convert.ToChar throw.
                int temp2 = temp - Convert.ToInt16(klucz[i]);
                wynik = wynik + Convert.ToChar(temp2);
            }

            return wynik;
        }

    }
}

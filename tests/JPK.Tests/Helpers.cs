using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JPK.Tests
{
    /// <summary>
    /// Each test starts from the settings of App.config (this assembly's config file, made from
    /// src/App.config), with OutputDir set to a new empty folder. Mono's settings provider looks
    /// for the config of the test host, so the values are copied in from the section.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "jpk-test-" + Guid.NewGuid().ToString("N"));
        private readonly List<frmMain> Forms = new List<frmMain>();

        protected TestBase()
        {
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/JPK.Properties.Settings");
            foreach (SettingElement e in section.Settings)
                Settings[e.Name] = Convert.ChangeType(e.Value.ValueXml.InnerText, Settings.Properties[e.Name].PropertyType);
            Db.Cs = (string)Settings["DataBaseCS"] + "Password=" + Settings["BazaHaslo"] + ";";
            Directory.CreateDirectory(Dir);
            Settings["OutputDir"] = Dir;
        }

        public static ApplicationSettingsBase Settings =>
            (ApplicationSettingsBase)typeof(frmMain).Assembly.GetType("JPK.Properties.Settings").GetProperty("Default").GetValue(null);

        /// <summary>The form as Program builds it, shown, on the given tab.</summary>
        protected frmMain Start(string tab = null)
        {
            var f = new frmMain();
            Forms.Add(f);
            f.Show();
            Application.DoEvents();
            if (tab != null) Get<TabControl>(f, "tabJPK").SelectedTab = Get<TabPage>(f, tab);
            return f;
        }

        /// <summary>Clears the month of from; shows the form on the tab, with the range from..to, the whole month when to is left out.</summary>
        protected frmMain Open(string tab, DateTime from, DateTime? to = null)
        {
            Db.Clear(from);
            var f = Start(tab);
            Range(f, from, to ?? from.AddMonths(1).AddDays(-1));
            return f;
        }

        protected static T Get<T>(frmMain f, string field) =>
            (T)typeof(frmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

        protected static void Range(frmMain f, DateTime from, DateTime to)
        {
            Get<DateTimePicker>(f, "odPicker").Value = from;
            Get<DateTimePicker>(f, "doPicker").Value = to;
        }

        /// <summary>Presses a button of the form with the dialogs answered; returns the texts of the message boxes.</summary>
        protected static List<string> Click(frmMain f, string button)
        {
            using (var d = new Dialogs(save: true)) { Get<Button>(f, button).PerformClick(); return d.Seen; }
        }

        protected string[] Files() => Directory.GetFiles(Dir).OrderBy(x => x).ToArray();

        /// <summary>The one file written, loaded.</summary>
        protected XElement Only()
        {
            var files = Files();
            Assert.Single(files);
            return XDocument.Load(files[0]).Root;
        }

        /// <summary>The value of a child element, in the namespace of its parent.</summary>
        protected static string V(XElement e, string name) => e.Element(e.Name.Namespace + name)?.Value;

        protected static IEnumerable<XElement> All(XElement root, string name) => root.Descendants(root.Name.Namespace + name);

        public void Dispose()
        {
            foreach (var f in Forms) f.Dispose();
            Directory.Delete(Dir, true);
        }
    }

    /// <summary>
    /// Answers the modal dialogs of the test's thread: Save (or Cancel) in the save dialog, OK in
    /// a message box, keeping the texts of the message boxes.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> Seen = new List<string>();
        private readonly Timer timer = new Timer { Interval = 50 };

        public Dialogs(bool save)
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) Seen.Add((string)text.GetValue(f));
                    var name = text != null ? "OK" : f.GetType().Name == "DialogForm" ? (save ? "Save" : "Cancel") : null;
                    f.Controls.OfType<Button>().FirstOrDefault(b => b.Text == name)?.PerformClick();
                }
            };
            timer.Start();
        }

        public void Dispose() => timer.Dispose();
    }

    /// <summary>Rows of the test database, put in with parameters. The amounts read back come without trailing zeros.</summary>
    public static class Db
    {
        /// <summary>The connection of App.config, whatever a test sets.</summary>
        public static string Cs;

        public static void Exec(string sql, params object[] args)
        {
            using (var cn = new FbConnection(Cs))
            {
                cn.Open();
                using (var cmd = new FbCommand(sql, cn))
                {
                    for (int i = 0; i < args.Length; i++) cmd.Parameters.Add("p" + i, args[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The columns and values of an anonymous object, a later one overriding an earlier one.</summary>
        public static Dictionary<string, object> Row(params object[] parts)
        {
            var row = new Dictionary<string, object>();
            foreach (var part in parts.Where(x => x != null))
                foreach (var kv in part as Dictionary<string, object> ?? part.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(part)))
                    row[kv.Key] = kv.Value;
            return row;
        }

        public static void Insert(string table, Dictionary<string, object> row)
        {
            var names = row.Keys.ToList();
            Exec(string.Format("insert into {0} ({1}) values ({2})", table, string.Join(",", names),
                string.Join(",", names.Select((n, i) => "@p" + i))), names.Select(n => row[n]).ToArray());
        }

        public static void Insert(string table, object row) => Insert(table, Row(row));

        /// <summary>Removes the rows a test put in for the month of a date (invoice numbers month*100..month*100+99).</summary>
        public static void Clear(DateTime month)
        {
            DateTime a = new DateTime(month.Year, month.Month, 1), b = a.AddMonths(1).AddDays(-1);
            foreach (var t in new[] { "FAKTURA1", "FAKTURA2", "SM_FAKTURA1", "SM_FAKTURA2", "KFAKTURA" })
                Exec("delete from " + t + " where rok_fakt = @p0 and nr_fakt between @p1 and @p2", a.Year, a.Month * 100, a.Month * 100 + 99);
            Exec("delete from odbiorcy where kod_odb starting with @p0", a.ToString("yyyyMM"));
            Exec("delete from fk_rap where data_dow between @p0 and @p1", a, b);
            Exec("delete from fk_rap_szcz where data_w between @p0 and @p1", a, b);
        }

        public static readonly object Kowalski = new
        {
            NAZWISKO = "Kowalski", IMIE = "Jan", KOD_POCZ = "80-001", MIASTO = "Gdańsk", UL_PL = "ul.",
            ULICA = "Długa", ULICA_NR = "7", NIP = "525-000-00-00", CZY_NAB = (short)0,
        };

        /// <summary>
        /// An invoice header with its buyer, issued on dataW, numbered ident/nr/year, buyer code
        /// yyyyMM+nr: FAKTURA1 and a row of ODBIORCY valid from the start of the month when woda,
        /// SM_FAKTURA1 holding the buyer otherwise.
        /// </summary>
        public static string Faktura(bool woda, DateTime dataW, string ident, int nr, object nabywca = null, object naglowek = null)
        {
            string kod = dataW.ToString("yyyyMM") + nr;
            var head = Row(new { IDENT_FAKT = ident, NR_FAKT = nr, ROK_FAKT = dataW.Year, KOD_ODB = kod, DATA_W = dataW, DATA_S = dataW.AddDays(-1), CZY_NOTA = 0 }, naglowek);
            var buyer = Row(Kowalski, nabywca);
            if (woda)
            {
                Insert("FAKTURA1", head);
                Insert("ODBIORCY", Row(buyer, new { KOD_ODB = kod, DATA_OD = new DateTime(dataW.Year, dataW.Month, 1) }));
            }
            else
            {
                buyer.Remove("POCZTA");
                Insert("SM_FAKTURA1", head.Concat(buyer).ToDictionary(x => x.Key, x => x.Value));
            }
            return kod;
        }

        /// <summary>An invoice line in FAKTURA2 or SM_FAKTURA2, with the buyer code of its header; the rate is a fraction, e.g. 0.23.</summary>
        public static void Linia(bool woda, DateTime dataW, string ident, int nr, string vatOp, decimal vat, decimal netto, object wiersz = null)
        {
            decimal kwotaVat = Math.Round(netto * vat, 2);
            var row = Row(new { IDENT_FAKT = ident, NR_FAKT = nr, ROK_FAKT = dataW.Year, KOD_ODB = dataW.ToString("yyyyMM") + nr, CENA = 10m, PROCENT = 100m, WARTOSC = netto,
                VAT = vat, VAT_OP = vatOp, WARTOSC_VAT = kwotaVat, WARTOSC_BRUTTO = netto + kwotaVat },
                woda ? (object)new { TYP = "W", ZUZYCIE = 10 } : new { NAZWAT1 = "Rura", ILOSC = 10, JM = "szt" }, wiersz);
            Insert(woda ? "FAKTURA2" : "SM_FAKTURA2", row);
        }
    }
}

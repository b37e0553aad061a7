/*
 * Exposes the applicationSettings values as typed, read-only properties on one shared instance;
 * each getter reads the base class's indexer by the setting's name and casts the stored object to
 * the property's type. Application scope gives the properties no setters, so while the program
 * runs a value can only be changed through the indexer, which the tests do for OutputDir and
 * ZBYTwoda.
 */
namespace JPK.Properties
{
    /// <summary>
    /// Ustawienia programu, czytane z sekcji applicationSettings pliku App.config
    /// </summary>
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns the single instance marked for synchronized access, and the static
        /// field keeps it for the whole process.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// Every caller gets that same instance, so a value written through its indexer is what all
        /// later reads see.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The stored value must be a boolean for the cast to work. The tests set it to true when
        /// their invoices sit in FAKTURA1, FAKTURA2 and ODBIORCY, and to false when they sit in
        /// SM_FAKTURA1 and SM_FAKTURA2.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public bool ZBYTwoda
        {
            get { return ((bool)(this["ZBYTwoda"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public bool OpcjeSzyfrowanie
        {
            get { return ((bool)(this["OpcjeSzyfrowanie"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public bool VAT7Rount
        {
            get { return ((bool)(this["VAT7Rount"])); }
        }

        /// <summary>
        /// The tests append Password=, then BazaHaslo and a semicolon, to this string, so it has to
        /// end where another key can follow.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string DataBaseCS
        {
            get { return ((string)(this["DataBaseCS"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string BazaHaslo
        {
            get { return ((string)(this["BazaHaslo"])); }
        }

        /// <summary>
        /// The tests point this at a new empty temporary folder for each test and expect the
        /// generated file to be the only one written there.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string OutputDir
        {
            get { return ((string)(this["OutputDir"])); }
        }

        /// <summary>
        /// Like the other string getters, this returns the configured text as it is, with no
        /// trimming or checks in this class.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string KodWaluty
        {
            get { return ((string)(this["KodWaluty"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string KodUrzedu
        {
            get { return ((string)(this["KodUrzedu"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string NIP
        {
            get { return ((string)(this["NIP"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string NazwaPelna
        {
            get { return ((string)(this["NazwaPelna"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string REGON
        {
            get { return ((string)(this["REGON"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string KodKraju
        {
            get { return ((string)(this["KodKraju"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string Wojewodztwo
        {
            get { return ((string)(this["Wojewodztwo"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string Powiat
        {
            get { return ((string)(this["Powiat"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string Gmina
        {
            get { return ((string)(this["Gmina"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string Ulica
        {
            get { return ((string)(this["Ulica"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string NrDomu
        {
            get { return ((string)(this["NrDomu"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string NrLokalu
        {
            get { return ((string)(this["NrLokalu"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string Miejscowosc
        {
            get { return ((string)(this["Miejscowosc"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string KodPocztowy
        {
            get { return ((string)(this["KodPocztowy"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        public string Poczta
        {
            get { return ((string)(this["Poczta"])); }
        }
    }
}

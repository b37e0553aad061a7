namespace JPK
{
    /// <summary>
    /// Kwoty netto, VAT i brutto
    /// </summary>
    public class TKwoty
    {
        public decimal netto;
        public decimal vat;
        public decimal brutto;
    }
}

namespace Clients.Dejavoo.Models
{
    /// <summary>The body of a sale, a return or a tip adjustment.</summary>
    public class DejavooBody
    {
        public DejavooBody(string tpn, string authkey, decimal amount, string referenceId, string invoiceNumber, decimal? tipAmount, string transactionType)
        {
            Tpn = tpn;
            Authkey = authkey;
            Amount = amount;
            ReferenceId = referenceId;
            InvoiceNumber = invoiceNumber;
            TipAmount = tipAmount;
            PaymentType = transactionType;
        }

        public string Tpn { get; set; }
        public string Authkey { get; set; }
        public decimal Amount { get; set; }
        public decimal? TipAmount { get; set; }
        public string PaymentType { get; set; }
        public string ReferenceId { get; set; }
        public string InvoiceNumber { get; set; }
        public int MerchantNumber { get; set; }
        public int? SPInProxyTimeout { get; set; }
    }

    public class StatusBody
    {
        public string Tpn { get; set; }
        public string Authkey { get; set; }
        public string ReferenceId { get; set; }
        public int MerchantNumber { get; set; }
        public int? SPInProxyTimeout { get; set; }
    }

    public class StatusListBody
    {
        public string Tpn { get; set; }
        public string Authkey { get; set; }
        public int TransactionFromIndex { get; set; }
        public int TransactionToIndex { get; set; }
    }

    public class SettleBody
    {
        public string Tpn { get; set; }
        public string Authkey { get; set; }
        public string ReferenceId { get; set; }
        public string SettlementType { get; set; }
    }
}

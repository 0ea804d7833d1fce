using System.Collections.Generic;

namespace Clients.Dejavoo.Models
{
    /// <summary>The answer to a sale, return, tip adjustment, status or settlement; also one transaction of a status list.</summary>
    public class ResponseData
    {
        public GeneralResponse GeneralResponse { get; set; }
        public Amounts Amounts { get; set; }
        public CardData CardData { get; set; }
        public string AuthCode { get; set; }
        public string BatchNumber { get; set; }
        public string PaymentType { get; set; }
        public string ReferenceId { get; set; }
        public string TransactionNumber { get; set; }
        public string InvoiceNumber { get; set; }
    }

    public class StatusListResponse
    {
        public GeneralResponse GeneralResponse { get; set; }
        public List<ResponseData> Transactions { get; set; }
    }

    /// <summary>StatusCode "0000" approves; any other code refuses, with the reason in DetailedMessage.</summary>
    public class GeneralResponse
    {
        public string StatusCode { get; set; }
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
    }

    public class Amounts
    {
        public decimal Amount { get; set; }
        public decimal TipAmount { get; set; }
        public decimal FeeAmount { get; set; }
    }

    public class CardData
    {
        public string CardType { get; set; }
        public string Last4 { get; set; }
    }
}

// Stand-in for the Verifone Nordic terminal library (Verifone.Vim.Api), which talks to a payment
// terminal. No registry serves it, so this file holds only the types and members that the plug-in
// uses: the terminal's answers, in the library's namespaces.
using System.Collections.Generic;

namespace Verifone.Vim.Api.Common
{
    public enum TransactionType
    {
        PURCHASE, REFUND, REVERSAL
    }

    /// <summary>
    /// How the cardholder was verified.
    /// </summary>
    public enum AuthenticationMethod
    {
        SIGNATURECAPTURE, ONLINEPIN, OFFLINEPIN, PIN_OFFLINE_AND_SIGNATURE, PIN_ONLINE_AND_SIGNATURE, NO_CVM
    }

    /// <summary>
    /// Whose copy a receipt is.
    /// </summary>
    public enum DocumentType
    {
        Merchant, Customer
    }

    public enum FailureErrorType
    {
        DECLINED_BY_HOST, DECLINED_BY_TERMINAL,
        INVALID_CARD, INVALID_DATA, INVALID_INPUT, UNSUPPORTED_CARD, NOT_ALLOWED,
        UNKNOWN_ERROR, APPLICATION_ERROR, PERIPHERAL_CONNECTION_LOST, PERIPHERAL_ERROR, PERIPHERAL_TIMEOUT, PERIPHERAL_UNAVAILABLE, BASE_APPLICATION_ERROR, ECR_CANCELED
    }

    public class PaymentInstrumentData
    {
        public CardData CardData { get; set; }
    }

    public class CardData
    {
        public string PaymentBrand { get; set; }
        public string MaskedPan { get; set; }
    }
}

namespace Verifone.Vim.Api.Common.Receipt
{
    public enum ReceiptFormatType
    {
        TextUtf8
    }

    public class Receipt
    {
        public DocumentType DocumentType { get; set; }
        public bool SignatureRequired { get; set; }
        public ReceiptContent Content { get; set; }
    }

    public class ReceiptContent
    {
        public ReceiptFormatType Format { get; set; }
        public ReceiptText Text { get; set; }
    }

    public class ReceiptText
    {
        public string PlainText { get; set; }
    }
}

namespace Verifone.Vim.Api.Results
{
    using Verifone.Vim.Api.Common;

    /// <summary>
    /// An approved transaction.
    /// </summary>
    public class TransactionResult
    {
        public TransactionType TransactionType { get; set; }
        public decimal AuthorizedAmount { get; set; }
        public decimal CashbackAmount { get; set; }
        public decimal TipAmount { get; set; }
        public string EcrId { get; set; }
        public string ServiceId { get; set; }
        public AuthenticationMethod? AuthenticationMethod { get; set; }
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
        public List<Common.Receipt.Receipt> Receipts { get; set; }
    }

    /// <summary>
    /// A transaction that failed, with the error and, if any, its reason.
    /// </summary>
    public class TransactionFailureResult
    {
        public FailureErrorType Error { get; set; }
        public string AdditionalReason { get; set; }
        public TransactionType TransactionType { get; set; }
        public string EcrId { get; set; }
        public string ServiceId { get; set; }
        public PaymentInstrumentData PaymentInstrumentData { get; set; }
        public List<Common.Receipt.Receipt> Receipts { get; set; }
    }

    /// <summary>
    /// The answer to a status query: the transaction it names, approved or failed.
    /// </summary>
    public class TransactionStatusResult
    {
        public bool IsTransactionSuccess { get; set; }
        public TransactionResult TransactionResult { get; set; }
        public TransactionFailureResult TransactionFailureResult { get; set; }
    }

    /// <summary>
    /// A status query that failed.
    /// </summary>
    public class TransactionStatusFailureResult
    {
        public FailureErrorType Error { get; set; }
        public string AdditionalReason { get; set; }
    }
}

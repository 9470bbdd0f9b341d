// Stand-in for the terminal of the Verifone Nordic terminal library (Verifone.Vim.Api), with no
// device behind it: it answers each request from the request itself and from the card that its
// caller presents on it, through one callback for each kind of answer.
using System;
using System.Collections.Generic;
using System.Globalization;
using Verifone.Vim.Api.Common;
using Verifone.Vim.Api.Common.Receipt;
using Verifone.Vim.Api.Results;

namespace Verifone.Vim.Api
{
    /// <summary>
    /// A payment terminal. It keeps each transaction by its EcrId for status queries.
    /// </summary>
    public class Terminal
    {
        private readonly Dictionary<string, TransactionStatusResult> transactions = new Dictionary<string, TransactionStatusResult>();
        private CardData cardData;
        private AuthenticationMethod authenticationMethod;
        private decimal tipAmount;
        private decimal cashbackAmount;
        private FailureErrorType? bankError;
        private string bankReason;

        /// <summary>
        /// The ISO code of the currency on the receipts' total line.
        /// </summary>
        public string Currency { get; set; } = "SEK";

        /// <summary>
        /// The customer presents a card. Its bank answers with the given error and reason, or
        /// approves when there is no error.
        /// </summary>
        public void PresentCard(string paymentBrand, string maskedPan, AuthenticationMethod authenticationMethod, decimal tipAmount = 0, decimal cashbackAmount = 0, FailureErrorType? bankError = null, string bankReason = null)
        {
            cardData = new CardData { PaymentBrand = paymentBrand, MaskedPan = maskedPan };
            this.authenticationMethod = authenticationMethod;
            this.tipAmount = tipAmount;
            this.cashbackAmount = cashbackAmount;
            this.bankError = bankError;
            this.bankReason = bankReason;
        }

        /// <summary>
        /// No card is presented: a transaction then times out.
        /// </summary>
        public void RemoveCard()
        {
            cardData = null;
        }

        public void StartTransaction(TransactionType transactionType, string ecrId, decimal amount, Action<TransactionResult> onResult, Action<TransactionFailureResult> onFailure)
        {
            var serviceId = Guid.NewGuid().ToString("N");
            if (cardData == null || bankError != null)
            {
                var failure = new TransactionFailureResult
                {
                    Error = cardData == null ? FailureErrorType.PERIPHERAL_TIMEOUT : bankError.Value,
                    AdditionalReason = cardData == null ? "No card presented" : bankReason,
                    TransactionType = transactionType,
                    EcrId = ecrId,
                    ServiceId = serviceId,
                    PaymentInstrumentData = cardData == null ? null : new PaymentInstrumentData { CardData = cardData },
                    Receipts = cardData == null ? new List<Receipt>() : CreateReceipts(transactionType, amount, bankError.ToString()),
                };
                transactions[ecrId] = new TransactionStatusResult { IsTransactionSuccess = false, TransactionFailureResult = failure };
                onFailure(failure);
                return;
            }

            var result = new TransactionResult
            {
                TransactionType = transactionType,
                AuthorizedAmount = amount,
                TipAmount = tipAmount,
                CashbackAmount = cashbackAmount,
                EcrId = ecrId,
                ServiceId = serviceId,
                AuthenticationMethod = authenticationMethod,
                PaymentInstrumentData = new PaymentInstrumentData { CardData = cardData },
                Receipts = CreateReceipts(transactionType, amount, "APPROVED"),
            };
            transactions[ecrId] = new TransactionStatusResult { IsTransactionSuccess = true, TransactionResult = result };
            onResult(result);
        }

        public void GetTransactionStatus(string ecrId, Action<TransactionStatusResult> onResult, Action<TransactionStatusFailureResult> onFailure)
        {
            if (transactions.TryGetValue(ecrId, out var status))
            {
                onResult(status);
            }
            else
            {
                onFailure(new TransactionStatusFailureResult { Error = FailureErrorType.INVALID_INPUT, AdditionalReason = "Unknown transaction " + ecrId });
            }
        }

        /// <summary>
        /// A merchant and a customer receipt, each ending in a total line such as
        /// "TOTALT       116,00 SEK".
        /// </summary>
        private List<Receipt> CreateReceipts(TransactionType transactionType, decimal amount, string outcome)
        {
            var total = amount.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
            var receipts = new List<Receipt>();
            foreach (var documentType in new[] { DocumentType.Merchant, DocumentType.Customer })
            {
                var text = string.Join("\n", documentType.ToString().ToUpper() + " RECEIPT", transactionType, cardData.PaymentBrand + " " + cardData.MaskedPan, outcome, $"TOTALT {total,12} {Currency}");
                receipts.Add(new Receipt { DocumentType = documentType, Content = new ReceiptContent { Format = ReceiptFormatType.TextUtf8, Text = new ReceiptText { PlainText = text } } });
            }
            return receipts;
        }
    }
}

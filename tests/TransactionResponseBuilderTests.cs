/*
 * Unit tests of TransactionResponseBuilder that feed it terminal results built by hand, with no
 * terminal involved. VimReceipt and Approved build the inputs with defaults that each test
 * overrides as needed. The tests check how errors, amounts, receipts, currency, verification
 * method, tender type and transaction type map onto the engine's response.
 */
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Plugin.Verifone.Nordic;
using System.Collections.Generic;
using Verifone.Vim.Api.Results;
using Xunit;
using Vim = Verifone.Vim.Api.Common;

namespace VerifoneNordic.Tests
{
    public class TransactionResponseBuilderTests
    {
        private readonly TransactionResponseBuilder builder = new TransactionResponseBuilder();

        /// <summary>
        /// Wraps plain text in the nested receipt structure the terminal uses, in TextUtf8 format.
        /// </summary>
        private static Vim.Receipt.Receipt VimReceipt(Vim.DocumentType type, string text)
        {
            return new Vim.Receipt.Receipt
            {
                DocumentType = type,
                Content = new Vim.Receipt.ReceiptContent { Format = Vim.Receipt.ReceiptFormatType.TextUtf8, Text = new Vim.Receipt.ReceiptText { PlainText = text } }
            };
        }

        /// <summary>
        /// Defaults to a VISA purchase with no authentication method; the amounts stay 0, and
        /// passing no receipts gives an empty list.
        /// </summary>
        private static TransactionResult Approved(Vim.TransactionType type = Vim.TransactionType.PURCHASE, Vim.AuthenticationMethod? method = null, string brand = "VISA", params Vim.Receipt.Receipt[] receipts)
        {
            return new TransactionResult
            {
                TransactionType = type,
                AuthenticationMethod = method,
                PaymentInstrumentData = new Vim.PaymentInstrumentData { CardData = new Vim.CardData { PaymentBrand = brand, MaskedPan = "************1234" } },
                Receipts = new List<Vim.Receipt.Receipt>(receipts)
            };
        }

        /// <summary>
        /// Card and bank refusals count as Success, because the terminal did its job, with Declined
        /// or CardNotValid; device errors and cancellations count as Failure with TechnicalError.
        /// </summary>
        [Fact]
        public void FailureErrorSortsIntoDeclinedCardNotValidOrTechnicalError()
        {
            (Vim.FailureErrorType error, ResultCode code, AuthorizationStatus status)[] cases =
            {
                (Vim.FailureErrorType.DECLINED_BY_HOST, ResultCode.Success, AuthorizationStatus.Declined),
                (Vim.FailureErrorType.INVALID_CARD, ResultCode.Success, AuthorizationStatus.CardNotValid),
                (Vim.FailureErrorType.NOT_ALLOWED, ResultCode.Success, AuthorizationStatus.CardNotValid),
                (Vim.FailureErrorType.PERIPHERAL_TIMEOUT, ResultCode.Failure, AuthorizationStatus.TechnicalError),
                (Vim.FailureErrorType.ECR_CANCELED, ResultCode.Failure, AuthorizationStatus.TechnicalError),
            };
            foreach (var (error, code, status) in cases)
            {
                // No card data is given, so the builder must cope with PaymentInstrumentData being
                // null.
                var response = builder.BuildUnSuccessfulTransactionResponse(new TransactionFailureResult { Error = error, AdditionalReason = "reason", Receipts = new List<Vim.Receipt.Receipt>() });
                Assert.Equal((code, status), (response.ResultCode, response.AuthorizationStatus));
                // The message joins the error name and the reason, for example "DECLINED_BY_HOST:
                // reason".
                Assert.Equal(error + ": reason", response.EftMessage);
            }
        }

        [Fact]
        public void CashbackAndTipAreReportedApart()
        {
            // The authorised 116 is expected as the total unchanged, with the tip of 5 and the
            // cashback of 20 reported beside it rather than subtracted from it.
            var result = Approved();
            result.AuthorizedAmount = 116m;
            result.CashbackAmount = 20m;
            result.TipAmount = 5m;
            var response = builder.BuildSuccessfulTransactionResponse(result);
            Assert.Equal((116m, 5m, 20m), (response.AmountBreakdown.TotalAmount, response.AmountBreakdown.TipAmount, response.AmountBreakdown.CashbackAmount));

            // The same result is built again with the tip set to zero, and a tip of 0 is expected
            // back.
            result.TipAmount = 0m;
            Assert.Equal(0m, builder.BuildSuccessfulTransactionResponse(result).AmountBreakdown.TipAmount);
        }

        [Fact]
        public void ReceiptsGoToMerchantAndCustomerLineByLine()
        {
            // Each receipt's text is split on "\n" into lines, and its document type chooses the
            // merchant or customer receipt.
            var response = builder.BuildSuccessfulTransactionResponse(Approved(receipts: new[]
            {
                VimReceipt(Vim.DocumentType.Merchant, "MERCHANT\n\nTOTALT"),
                VimReceipt(Vim.DocumentType.Customer, "CUSTOMER\nTOTALT"),
            }));

            Assert.Equal(Receipt.ReceiptType.Merchant, response.MerchantReceipt.Type);
            // The blank line between the two newlines is kept, so "MERCHANT\n\nTOTALT" gives three
            // lines.
            Assert.Equal(new[] { "MERCHANT", "", "TOTALT" }, response.MerchantReceipt.Lines.ConvertAll(l => l.Line));
            Assert.Equal(Receipt.ReceiptType.Customer, response.CustomerReceipt.Type);
            Assert.Equal(new[] { "CUSTOMER", "TOTALT" }, response.CustomerReceipt.Lines.ConvertAll(l => l.Line));
        }

        [Fact]
        public void CurrencyIsReadFromTheTotalLine()
        {
            // The currency is the code that ends the TOTALT line, wherever that line sits in the
            // text.
            Assert.Equal(CurrencyCode.SEK, builder.GetCurrencyCodeFromReceipt("KVITTO\nTOTALT       116,00 SEK\nVISA"));
            Assert.Equal(CurrencyCode.EUR, builder.GetCurrencyCodeFromReceipt("TOTALT 9,50 EUR"));
            // A receipt with no TOTALT line, or with a code the engine doesn't know such as USD,
            // is expected to give LOCAL rather than an error.
            Assert.Equal(CurrencyCode.LOCAL, builder.GetCurrencyCodeFromReceipt("KVITTO\nSUMMA 116,00 SEK"));
            Assert.Equal(CurrencyCode.LOCAL, builder.GetCurrencyCodeFromReceipt("TOTALT       116,00 USD"));
        }

        [Fact]
        public void VerificationMethodTenderTypeAndTransactionTypeAreMapped()
        {
            // REVERSAL maps to Abort, SIGNATURECAPTURE to Sign and a Maestro card to Debit.
            var signed = builder.BuildSuccessfulTransactionResponse(Approved(Vim.TransactionType.REVERSAL, Vim.AuthenticationMethod.SIGNATURECAPTURE, "Maestro"));
            Assert.Equal((TransactionType.Abort, EFTVerificationMethod.Sign, TenderType.Debit), (signed.TransactionType, signed.VerificationMethod, signed.TenderType));

            var pin = builder.BuildSuccessfulTransactionResponse(Approved(Vim.TransactionType.REFUND, Vim.AuthenticationMethod.PIN_ONLINE_AND_SIGNATURE, "VISA"));
            Assert.Equal((TransactionType.Refund, EFTVerificationMethod.PinOnlineAndSignature, TenderType.Credit), (pin.TransactionType, pin.VerificationMethod, pin.TenderType));

            // A null method gives Undefined, and an unlisted brand such as AMEX falls back to the
            // generic Card.
            var unknown = builder.BuildSuccessfulTransactionResponse(Approved(brand: "AMEX"));
            Assert.Equal((TransactionType.Purchase, EFTVerificationMethod.Undefined, TenderType.Card), (unknown.TransactionType, unknown.VerificationMethod, unknown.TenderType));
        }
    }
}

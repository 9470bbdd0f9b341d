/*
 * Turns Verifone Vim API results into the engine's TransactionResponse: direct success and failure
 * results, and status-query results that wrap one or the other. Each builder stores a new response
 * in the transactionResponse field and then fills it. For failures, ErrorTypeCheck first sets the
 * result code and authorization status. Next come the transaction type, ids and card details.
 * Where the result carries receipts, they become merchant and customer receipt objects, and the
 * currency code is read from the first receipt's text. The private mapping helpers turn API names
 * or strings into engine enums, with a fallback for anything unmatched. Because every builder
 * overwrites the same field, two builds running at once on one instance would write into the same
 * response.
 */
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.Services;
using Verifone.Vim.Api.Results;
using System;
using System.Text.RegularExpressions;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    class TransactionResponseBuilder
    {
        /// <summary>
        /// Holds the response being built; it is replaced at the start of each public build method.
        /// </summary>
        TransactionResponse transactionResponse;
        public TransactionResponse BuildSuccessfulTransactionResponse(global::Verifone.Vim.Api.Results.TransactionResult result)
        {
            transactionResponse = new TransactionResponse();
            transactionResponse.ResultCode = ResultCode.Success;
            transactionResponse.AuthorizationStatus = AuthorizationStatus.Authorised;
            // The API value is turned into text and upper-cased before matching, so a value
            // printing as "Purchase" becomes "PURCHASE" and maps to TransactionType.Purchase.
            transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
            transactionResponse.AmountBreakdown = CreateAmountBreakdown(result);

            // Optional fields are copied only when present, so missing ones keep the defaults of
            // the new TransactionResponse.
            if (result.EcrId != null)
            {
                transactionResponse.TransactionId = result.EcrId;
            }
            if (result.ServiceId != null)
            {
                transactionResponse.EFTTransactionId = result.ServiceId;
            }
            if (result.AuthenticationMethod != null)
            {
                transactionResponse.VerificationMethod = GetVerificationMethod(result.AuthenticationMethod.ToString());
            }

            if (result.PaymentInstrumentData != null)
            {
                // The payment brand is used twice: mapped to a tender type here, and stored
                // unchanged as CardIssuer below. Only PaymentInstrumentData is null-checked, so
                // CardData and PaymentBrand must be present.
                transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
            }

            // CreateReceipts loops over Receipts before the count check below, so Receipts must
            // not be null. The count check only guards the [0] index.
            CreateReceipts(result.Receipts, transactionResponse);

            if(result.Receipts.Count != 0)
            {
                // Only the first receipt is searched for the currency, whatever its document type,
                // and the result overwrites the CurrencyCode left by CreateAmountBreakdown.
                transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
            }
            return transactionResponse;
            
        }

        public TransactionResponse BuildUnSuccessfulTransactionResponse(global::Verifone.Vim.Api.Results.TransactionFailureResult result)
        {
            
            transactionResponse = new TransactionResponse();
            // The failure path has no amounts, so an empty breakdown is created to give the later
            // currency-code assignment an object to write to.
            transactionResponse.AmountBreakdown = new AmountBreakdown();
            var errorType = result.Error;
            // This builder sets ResultCode and AuthorizationStatus only through ErrorTypeCheck, so
            // an error type outside that method's three groups leaves both at their defaults.
            ErrorTypeCheck(errorType, transactionResponse);

            transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());

            if (result.AdditionalReason != null) 
            {
                Logger.Log(LoggingLevel.Warning, errorType + ": " + result.AdditionalReason);
                // The message is the error name plus the reason. For example, DECLINED_BY_HOST
                // with reason "X" gives "DECLINED_BY_HOST: X". The log line above uses the same
                // text, because string concatenation calls ToString on the enum.
                transactionResponse.EftMessage = errorType.ToString() + ": " + result.AdditionalReason;
            } else 
            {
                Logger.Log(LoggingLevel.Warning, errorType.ToString());
                transactionResponse.EftMessage = errorType.ToString();
            }

            if (result.EcrId != null) 
            {
                transactionResponse.TransactionId = result.EcrId;
            }
            if (result.ServiceId != null) 
            {
                transactionResponse.EFTTransactionId = result.ServiceId;
            }

            if (result.PaymentInstrumentData != null) 
            {
                transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
            }
            
            CreateReceipts(result.Receipts, transactionResponse);

            if(result.Receipts.Count != 0)
            {
                transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
            }
            return transactionResponse;
        }

        /// <summary>
        /// IsTransactionSuccess decides which inner result is read; the other one is never touched.
        /// </summary>
        public TransactionResponse BuildSuccessfulTransactionResponse(global::Verifone.Vim.Api.Results.TransactionStatusResult statusResult)
        {
            transactionResponse = new TransactionResponse();
            transactionResponse.AmountBreakdown = new AmountBreakdown();
            if(statusResult.IsTransactionSuccess){
                TransactionResult result = statusResult.TransactionResult;
                transactionResponse.ResultCode = ResultCode.Success;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.Authorised;
                transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
                // This replaces the empty breakdown created above with one filled from the
                // result's amounts. The failure branch keeps the empty one.
                transactionResponse.AmountBreakdown = CreateAmountBreakdown(result);
                if (result.EcrId != null) 
                {
                    transactionResponse.TransactionId = result.EcrId;
                }
                if (result.ServiceId != null) 
                {
                    transactionResponse.EFTTransactionId = result.ServiceId;
                }
                if (result.AuthenticationMethod != null) 
                {
                    transactionResponse.VerificationMethod = GetVerificationMethod(result.AuthenticationMethod.ToString());
                }
                if (result.PaymentInstrumentData != null)
                {
                    transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                    transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                    transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
                }
                
                CreateReceipts(result.Receipts, transactionResponse);

                if(result.Receipts.Count != 0) 
                {
                    transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
                }
            }
            else
            {
                TransactionFailureResult result = statusResult.TransactionFailureResult;
                var errorType = result.Error;
                ErrorTypeCheck(errorType, transactionResponse);
                transactionResponse.TransactionType = GetTransactionType(result.TransactionType.ToString());
                // Same message format as the direct failure builder: error name, then ": " and the
                // reason when one is given.
                if (result.AdditionalReason != null) {
                    Logger.Log(LoggingLevel.Warning, errorType + ": " + result.AdditionalReason);
                    transactionResponse.EftMessage = errorType.ToString() + ": " + result.AdditionalReason;
                } else {
                    Logger.Log(LoggingLevel.Warning, errorType.ToString());
                    transactionResponse.EftMessage = errorType.ToString();
                }
                if (result.EcrId != null) 
                {
                    transactionResponse.TransactionId = result.EcrId;
                }
                if (result.ServiceId != null) 
                {
                    transactionResponse.EFTTransactionId = result.ServiceId;
                }
                if (result.PaymentInstrumentData != null)
                {
                    transactionResponse.TenderType = GetTenderType(result.PaymentInstrumentData.CardData.PaymentBrand);
                    transactionResponse.MaskedCardNumber = result.PaymentInstrumentData.CardData.MaskedPan;
                    transactionResponse.CardIssuer = result.PaymentInstrumentData.CardData.PaymentBrand;
                }
                
                    // As in the direct builders, Receipts must be non-null here, and the currency
                    // is read only from the first receipt.
                    CreateReceipts(result.Receipts, transactionResponse);
                    if(result.Receipts.Count != 0) 
                    {
                    transactionResponse.AmountBreakdown.CurrencyCode = GetCurrencyCodeFromReceipt(result.Receipts[0].Content.Text.PlainText);
                    }
            }
            return transactionResponse;
        }
            /// <summary>
            /// A failed status query carries only an error and an optional reason. The result code
            /// is always Failure, and AuthorizationStatus, transaction type, ids and receipts are
            /// not set.
            /// </summary>
            public TransactionResponse BuildUnSuccessfulTransactionResponse(global::Verifone.Vim.Api.Results.TransactionStatusFailureResult statusResult)
        {

            var errorType = statusResult.Error;
            
            transactionResponse = new TransactionResponse();
            transactionResponse.AmountBreakdown = new AmountBreakdown();
            transactionResponse.ResultCode = ResultCode.Failure;
            if (statusResult.AdditionalReason != null) 
            {
                Logger.Log(LoggingLevel.Warning, errorType + ": " + statusResult.AdditionalReason);
                transactionResponse.EftMessage = errorType.ToString() + ": " + statusResult.AdditionalReason;
            } 
            else 
            {
                Logger.Log(LoggingLevel.Warning, errorType.ToString());
                transactionResponse.EftMessage = errorType.ToString();
            }
            return transactionResponse;
        }

        /// <summary>
        /// A zero amount is treated as absent and leaves the property at its default. Cashback and
        /// tip go into their own properties, so cashback 20 and tip 5 give CashbackAmount 20 and
        /// TipAmount 5.
        /// </summary>
        private AmountBreakdown CreateAmountBreakdown(global::Verifone.Vim.Api.Results.TransactionResult result)
        {
            
            AmountBreakdown amountBreakdown = new AmountBreakdown();
            if (result.AuthorizedAmount != 0) 
            {
                amountBreakdown.TotalAmount = result.AuthorizedAmount;
            }
            if (result.CashbackAmount != 0) 
            {
                amountBreakdown.CashbackAmount = result.CashbackAmount;
            }
            if (result.TipAmount != 0) 
            {
            amountBreakdown.TipAmount = result.TipAmount;
            }

            return amountBreakdown;
        }
        private void CreateReceipts(System.Collections.Generic.List<global::Verifone.Vim.Api.Common.Receipt.Receipt> receipts, TransactionResponse transactionResponse)
        {
            // Each receipt overwrites the property for its kind. If two merchant receipts arrive,
            // the later one is kept, and every non-merchant document type goes to CustomerReceipt.
            foreach(var receipt in receipts) 
            {
                var type = receipt.DocumentType;
                var signature = receipt.SignatureRequired;
                Logger.Log(LoggingLevel.Information, string.Format("Receipt type:{0}, Signature:{1}",type.ToString(), signature.ToString()));

                var content = receipt.Content;
                string ReceiptText = string.Empty;

                // Receipts in any format other than UTF-8 text keep an empty string. The resulting
                // Receipt then has a single empty line, because splitting "" yields one empty
                // element.
                if (content.Format == global::Verifone.Vim.Api.Common.Receipt.ReceiptFormatType.TextUtf8)
                {
                    ReceiptText = content.Text.PlainText;
                    Logger.Log(LoggingLevel.Verbose, "ReceiptText: " + ReceiptText);
                }

                if (type == global::Verifone.Vim.Api.Common.DocumentType.Merchant)
                {
                    transactionResponse.MerchantReceipt = CreateReceipt(type, ReceiptText);
                }
                else 
                {
                    transactionResponse.CustomerReceipt = CreateReceipt(type, ReceiptText);
                }
            }
        }
        private  Receipt CreateReceipt(global::Verifone.Vim.Api.Common.DocumentType documentType, string plainTextReceipt) 
        {
            var type = Receipt.ReceiptType.Customer;
                    if(documentType.Equals (global::Verifone.Vim.Api.Common.DocumentType.Merchant)) 
                    {
                        type = Receipt.ReceiptType.Merchant;
                    }
                    Receipt receipt = new Receipt(type);
                    // Splitting on "\n" with StringSplitOptions.None keeps blank lines, so
                    // "A\n\nB" gives three lines: "A", "" and "B". A "\r\n" ending leaves "\r" at
                    // the end of each line.
                    foreach(var line in plainTextReceipt.Split(new string[] { "\n" }, StringSplitOptions.None)) 
                    {
                        receipt.Lines.Add(new ReceiptLine() { Line =  line });
                    }
                    return receipt;
        }

        /// <summary>
        /// The pattern captures the first run of capital letters after "TOTALT" on the same line, so
        /// in "TOTALT       116,00 SEK" the amount is passed over and "SEK" is read.
        /// </summary>
        public CurrencyCode GetCurrencyCodeFromReceipt(string receipt) 
        {
            //search for regexes in receipts, ie. "TOTALT       116,00 SEK", str.
            string pattern = @".*TOTALT.*?([A-Z]+)";
            //iterate over these matches, in case of multiple regexes found, for now we only collect the first occurance
            foreach (Match m in Regex.Matches(receipt, pattern)) {
                //if an exception is thrown log it
                try {
                    // The first match returns at once, with either the looked-up code or LOCAL, so
                    // later matches are never examined.
                    return CurrencyCodeService.Instance.GetCurrencyCode(m.Groups[1].Value);
                }
                catch {
                    Logger.Log(LoggingLevel.Error, "could not parse receipt to get currency code");
                    return CurrencyCode.LOCAL;
                }
            }
            // Reached when no line has "TOTALT" followed by capital letters, for example an empty
            // receipt. A null receipt never gets here, because Regex.Matches throws
            // ArgumentNullException outside the try.
            return CurrencyCode.LOCAL;
        }
        private void ErrorTypeCheck(global::Verifone.Vim.Api.Common.FailureErrorType errorType, TransactionResponse transactionResponse) {
            // A declined or invalid-card error still sets ResultCode.Success, with the refusal
            // carried in AuthorizationStatus. Only the technical errors in the third group set
            // ResultCode.Failure.
            if (errorType == global::Verifone.Vim.Api.Common.FailureErrorType.DECLINED_BY_HOST || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.DECLINED_BY_TERMINAL)
            {
                transactionResponse.ResultCode = ResultCode.Success;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.Declined;
            } else if(errorType == global::Verifone.Vim.Api.Common.FailureErrorType.INVALID_CARD || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.INVALID_DATA || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.INVALID_INPUT || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.UNSUPPORTED_CARD || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.NOT_ALLOWED) 
            {
                transactionResponse.ResultCode = ResultCode.Success;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.CardNotValid;
            } else if(errorType == global::Verifone.Vim.Api.Common.FailureErrorType.UNKNOWN_ERROR || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.APPLICATION_ERROR || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.PERIPHERAL_CONNECTION_LOST || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.PERIPHERAL_ERROR || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.PERIPHERAL_TIMEOUT || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.PERIPHERAL_UNAVAILABLE || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.BASE_APPLICATION_ERROR || errorType == global::Verifone.Vim.Api.Common.FailureErrorType.ECR_CANCELED) 
            {
                transactionResponse.ResultCode = ResultCode.Failure;
                transactionResponse.AuthorizationStatus = AuthorizationStatus.TechnicalError;
            }

        }

        /// <summary>
        /// Matching is exact on the whole string, so any code not listed, including one with extra
        /// spaces, gives TechnicalError.
        /// </summary>
        private AuthorizationStatus GetAuthorizationStatus(string status) 
        {
            switch (status)
            {
                case "010010":
                    return AuthorizationStatus.Authorised;
                case "020011":
                    return AuthorizationStatus.Authorised;
                case "020060":
                    return AuthorizationStatus.Authorised;
                case "4":
                    return AuthorizationStatus.Undefined;
                case "5":
                    return AuthorizationStatus.Declined;
                case "6":
                    return AuthorizationStatus.CardNotValid;
                default:
                    return AuthorizationStatus.TechnicalError;
            }
        }

        private EFTVerificationMethod GetVerificationMethod(string method)
        {
            // Upper-casing makes matching case-insensitive, so "OnlinePin" maps to PIN. A null
            // method would throw, which is why callers check AuthenticationMethod for null first.
            switch (method.ToUpper())
            {
                case "SIGNATURECAPTURE":
                    return EFTVerificationMethod.Sign;
                case "ONLINEPIN":
                    return EFTVerificationMethod.PIN;
                case "OFFLINEPIN":
                    return EFTVerificationMethod.OfflinePin;
                case "PIN_OFFLINE_AND_SIGNATURE":
                    return EFTVerificationMethod.PinOfflineAndSignature;
                case "PIN_ONLINE_AND_SIGNATURE":
                    return EFTVerificationMethod.PinOnlineAndSignature;
                case "NO_CVM":
                    return EFTVerificationMethod.NoCvm;
                default:
                    return EFTVerificationMethod.Undefined;
            }
        }

        private TenderType GetTenderType(string tenderType)
        {
            // Brands are compared upper-cased, so "VisaElectron" maps to Debit, and any brand not
            // listed falls back to Card.
            switch (tenderType.ToUpper())
            {
                case "0":
                    return TenderType.Card;
                case "MAESTRO":
                    return TenderType.Debit;
                case "MASTERCARD":
                    return TenderType.Credit;
                case "VISAELECTRON":
                    return TenderType.Debit;
                case "VISA":
                    return TenderType.Credit;
                case "GIFTCARD":
                    return TenderType.GiftCard;
                default:
                    return TenderType.Card;
            }
        }

        /// <summary>
        /// A reversal is reported to the engine as TransactionType.Abort; any name not listed gives
        /// UNDEFINED.
        /// </summary>
        private TransactionType GetTransactionType(string transactionType)
        {
            switch (transactionType.ToUpper())
            {
                case "PURCHASE":
                    return TransactionType.Purchase;
                case "REVERSAL":
                    return TransactionType.Abort;
                case "REFUND":
                    return TransactionType.Refund;
                default:
                    return TransactionType.UNDEFINED;
            }
        }
    }
}

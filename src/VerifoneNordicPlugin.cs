/*
 * Turns the terminal's callback answers into blocking calls that return the engine's
 * TransactionResponse. Purchase, Refund and Reversal differ only in the terminal transaction type
 * they pass to one shared StartTransaction. StartTransaction and GetTransactionStatus both hand
 * the terminal two callbacks, one for an approved answer and one for a failed one. Each callback
 * converts its answer through the one shared TransactionResponseBuilder and completes a
 * TaskCompletionSource, whose Result the method then returns. CreateSettings passes the engine's
 * register to Settings and returns what that gives back.
 */
using MelveDex.Engine.Domain.EFT;
using MelveDex.Engine.Domain.Services;
using System.Threading.Tasks;

namespace MelveDex.Engine.Plugin.Verifone.Nordic
{
    /// <summary>
    /// The class the engine loads. It registers the plugin's settings and runs transactions on the
    /// terminal it is handed, turning each of the terminal's answers into a TransactionResponse.
    /// </summary>
    public class VerifoneNordicPlugin
    {
        /// <summary>
        /// Supplied by the caller and never created here, so the host and tests decide which
        /// terminal and which card state the plug-in sees.
        /// </summary>
        private readonly global::Verifone.Vim.Api.Terminal terminal;
        /// <summary>
        /// One builder serves every call, approved and failed alike.
        /// </summary>
        private readonly TransactionResponseBuilder transactionResponseBuilder = new TransactionResponseBuilder();

        public VerifoneNordicPlugin(global::Verifone.Vim.Api.Terminal terminal)
        {
            this.terminal = terminal;
        }

        public ISettingsService CreateSettings(ISettingsService settingsService)
        {
            return Settings.CreateSettings(settingsService);
        }

        public TransactionResponse Purchase(string transactionId, decimal amount)
        {
            return StartTransaction(global::Verifone.Vim.Api.Common.TransactionType.PURCHASE, transactionId, amount);
        }

        public TransactionResponse Refund(string transactionId, decimal amount)
        {
            return StartTransaction(global::Verifone.Vim.Api.Common.TransactionType.REFUND, transactionId, amount);
        }

        public TransactionResponse Reversal(string transactionId, decimal amount)
        {
            return StartTransaction(global::Verifone.Vim.Api.Common.TransactionType.REVERSAL, transactionId, amount);
        }

        /// <summary>
        /// Waits for the terminal's answer, which comes through one of the two callbacks.
        /// </summary>
        private TransactionResponse StartTransaction(global::Verifone.Vim.Api.Common.TransactionType transactionType, string transactionId, decimal amount)
        {
            // Bridges the callback API to a return value: whichever callback runs first sets the
            // result.
            var response = new TaskCompletionSource<TransactionResponse>();
            terminal.StartTransaction(transactionType, transactionId, amount,
                result => response.SetResult(transactionResponseBuilder.BuildSuccessfulTransactionResponse(result)),
                failure => response.SetResult(transactionResponseBuilder.BuildUnSuccessfulTransactionResponse(failure)));
            return response.Task.Result;
        }

        public TransactionResponse GetTransactionStatus(string transactionId)
        {
            var response = new TaskCompletionSource<TransactionResponse>();
            // Both callbacks go to the builder's status overloads; a recorded failed transaction
            // still arrives through the first callback, and only an unknown id reaches the second.
            terminal.GetTransactionStatus(transactionId,
                result => response.SetResult(transactionResponseBuilder.BuildSuccessfulTransactionResponse(result)),
                failure => response.SetResult(transactionResponseBuilder.BuildUnSuccessfulTransactionResponse(failure)));
            return response.Task.Result;
        }
    }
}

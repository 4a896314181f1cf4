/*
 * Asks a claim-checking model (Model.Bespoke_Minicheck, which answers Yes or No to "Document: …
 * Claim: …") whether a document supports a claim. A document longer than the model's window is
 * asked window by window, and the claim holds when any window supports it.
 */
using TorlaTia.AI.LLM.Clients;
using TorlaTia.Entities.AI;

namespace TorlaTia.AI.LLM
{
    public class CheckClaim
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<CheckClaim>();

        public CheckClaim(BaseClient<CoreOptions> client)
        {
            baseClient = client;
        }

        protected BaseClient<CoreOptions> baseClient { get; set; }

        public async Task<bool> IsItTrue(string document, string claim, Models.Model? model = null, CancellationToken cancellationToken = default)
        {
            model = model ?? Models.Model.Bespoke_Minicheck;
            foreach (var window in Util.SplitIntoContextWindows(document, model.ContextLenght, 0.1))
            {
                var query = new LLMQuery() { Query = $"Document: {window}\nClaim: {claim}", ModelQuerySpecific = model, Temperature = 0 };
                string? response = await baseClient.QueryAsync(query, cancellationToken: cancellationToken);
                _logger.Debug("{method}: claim {claim} answered {response}", nameof(IsItTrue), claim, response);
                if (response?.Trim().StartsWith("Yes", StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
            return false;
        }
    }
}

/*
 * Targets the web front end's model proxy. The constructor rewrites the endpoint from the given
 * address, swaps in a new HTTP client of its own that carries the Bearer token, and rebuilds the
 * OllamaSharp client on it. Model pulling is not supported.
 */
using OllamaSharp;
using System;
using System.Threading.Tasks;

namespace TorlaTia.AI.LLM.Clients
{
    /// <summary>
    /// <see href="https://docs.openwebui.com/getting-started/api-endpoints/"/>
    /// </summary>
    public class OllamaOpenWebUI : OllamaServerClient<TorlaTia.Entities.AI.CoreOptions>
    {
        public OllamaOpenWebUI(Uri server, string apiToken)
            : this(server.AbsoluteUri, apiToken)
        {
        }

        public OllamaOpenWebUI(string server, string apiToken)
            : base(server, apiToken)
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));

            if (server.EndsWith("/ollama/api"))
                ApiEndpoint = new Uri(server);
            else if (server.EndsWith("/"))
                ApiEndpoint = new Uri(server + "ollama/api");
            else
                ApiEndpoint = new Uri(server + "/ollama/api");

            HttpCl = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromMinutes(10) };
            HttpCl.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            HttpCl.BaseAddress = ApiEndpoint;

            InitOllamaClient();
        }

        public override Task<bool> PullModelAsync(string modelname, Action<PullModelProgress>? progressStream = null, System.Threading.CancellationToken cancellationToken = new System.Threading.CancellationToken())
        {
            // Every pull throws, including the one CheckAndCreateModelAsync makes when the base
            // model is absent.
            throw new NotImplementedException("Ollama Web UI has difference API");
        }
    }
}

/*
 * Talks to the model server directly with no token; it normalises the address to end in /api and
 * then rebuilds the client on a new HTTP client of its own.
 */
using OpenAI.Chat;
using System;
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Headers;

namespace TorlaTia.AI.LLM.Clients
{
    public class OllamaServerClient : OllamaServerClient<TorlaTia.Entities.AI.CoreOptions>
    {
        public OllamaServerClient(Uri server)
         : this(server.AbsoluteUri)
        {
        }

        public OllamaServerClient(string server)
            : base(server, "")
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));

            if (server.EndsWith("/api"))
                ApiEndpoint = new Uri(server);
            else if (server.EndsWith("/"))
                ApiEndpoint = new Uri(server + "api");
            else
                ApiEndpoint = new Uri(server + "/api");

            HttpCl = new System.Net.Http.HttpClient() { Timeout = TimeSpan.FromMinutes(10) };
            // The base address is set before InitOllamaClient, so the rebuilt client sends its
            // requests under /api.
            HttpCl.BaseAddress = ApiEndpoint;

            InitOllamaClient();

        }
    }
}

/*
 * Gives the base type and the RecreateModelOption choices shared by the model clients.
 */
using Devmasters.Enums;

using TorlaTia.Entities.AI;

using Newtonsoft.Json;


namespace TorlaTia.AI.LLM.Clients;



public abstract class BaseClient
{
    protected BaseClient()
    {
    }

    public enum RecreateModelOption
    {
        None, //create only if not exitst
        IfWrong, //create only if exitst, but the tested response was not ok
        Always //crearte anyway
    }
}

/// <summary>
/// The model client that the summaries, party search, claim check and language detection call.
/// Callers may leave out the options and the stream receiver.
/// </summary>
public abstract class BaseClient<T> : BaseClient
    where T : CoreOptions, new()
{
    public Uri ApiEndpoint { get; protected set; }
    public HttpClient HttpCl { get; protected set; }

    public class PullModelProgress
    {
        public string Model { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// From 0 to 1.
        /// </summary>
        public decimal Percent { get; set; }
    }

    public abstract Task<string?> QueryAsync(LLMQuery query, T options = null, float? temperatureOverride = null,
        string? systemMessageOverride = null, CancellationToken cancellationToken = default);

    public abstract Task<string> QueryStreamedAsync(LLMQuery query, T options = null, Func<string, Task> streamReceiver = null,
        float? temperatureOverride = null, string? systemMessageOverride = null,
        CancellationToken cancellationToken = default);

    public abstract Task<bool> CheckAndCreateModelAsync(string targetModelname, string fromModel, string systemMessage = null, long contextLength = 4096, decimal defaultTemperature = 0.8m,
        RecreateModelOption recreate = RecreateModelOption.IfWrong, Action<string> streamReceiver = null, CancellationToken cancellationToken = default);

    public abstract Task<bool> PullModelAsync(string modelname, Action<PullModelProgress> progressStream = null, CancellationToken cancellationToken = default);
}

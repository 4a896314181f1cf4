/*
 * Options that every model query carries. Util.CopyObjectProperties copies NumCtx onto
 * OllamaSharp's RequestOptions, which matches it by name and type.
 */
namespace TorlaTia.Entities.AI;

public class CoreOptions
{
    public bool streamed { get; set; }
    public int? NumCtx { get; set; }
}

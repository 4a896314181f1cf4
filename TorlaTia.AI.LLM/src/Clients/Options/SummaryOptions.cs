/*
 * Options of the bullet and JSON summaries: how many bullets to ask for, and whether a JSON
 * summary with too many items is summarized again.
 */
using TorlaTia.Entities.AI;

namespace TorlaTia.AI.LLM.Clients.Options;

public class SummaryOptions : CoreOptions
{
    public int summarize_numOfBullets { get; set; }
    public bool allowSummaryOfSummary { get; set; }
}

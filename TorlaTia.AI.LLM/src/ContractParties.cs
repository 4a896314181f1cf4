/*
 * Extracts the contracting parties from a Czech contract by asking a language model for JSON, one
 * query per context window of the text, and then folds the per-window answers into one result.
 * FindContractPartiesAsync calls FindContractPartiesRawAsync, drops empty readings and unions the
 * company IDs it finds. Parsed and its nested Subjekt hold the model's JSON and normalize an ID
 * through GetOnlyIco. Comparison sets two Parsed readings side by side and records a status plus
 * debug lines. DoubleCheckParties separately asks a claim-checking model whether a named firm
 * takes the buyer or the supplier role, trying only role words that occur in the text.
 */
using Devmasters.DT;
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Models;
using TorlaTia.Entities.AI;
using TorlaTia.Util;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaTia.AI.LLM
{

    public class ContractParties
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<ContractParties>();
        /// <summary>
        /// Buyer-side role words. DoubleCheckParties keeps, in this order, those found in the
        /// contract case-insensitively, and uses the whole list when none occur.
        /// </summary>
        static string[] zadavatelSynonyms = { "objednatel", "zadavatel", "zákazník", "odběratel", "poptávající", "investor", "klient", "nakupující", "kupující", "pověřovatel",
            "příjemce služby", "vyhlašovatel" };
        /// <summary>
        /// Supplier-side role words, used the same way when checkZadavatele is false.
        /// </summary>
        static string[] dodavatelSynonyms = { "dodavatel", "poskytovatel", "prodejce", "distributor", "prodávající", "pronajímatel", "provozovatel", "kontraktor", "majitel", "obchodník",
            "organizátor", "plnitel", "producent", "sponzor", "správce", "vydavatel", "výrobce", "zhotovitel", "zprostředkovatel", "zásobovatel" };


        /// <summary>
        /// The client is kept for every query, including the claim checker that DoubleCheckParties
        /// builds.
        /// </summary>
        public ContractParties(BaseClient<CoreOptions> client)
        {
            baseClient = client;
        }

        public BaseClient<CoreOptions> ApiClient { get => this.baseClient; }
        protected BaseClient<CoreOptions> baseClient { get; set; }


        /// <summary>
        /// Returns null when no window produced a reading with a valid ID or a non-blank DIČ. A
        /// single reading is returned whole, names included, while a merge keeps only normalized
        /// IDs. Example: windows yield {buyer 1, suppliers [A]} and {no buyer, suppliers [A, B]},
        /// so the result is buyer 1 with suppliers A and B.
        /// </summary>
        public async Task<Parsed?> FindContractPartiesAsync(string contract, int maxWords = 1000,
            Models.Model model = null, LLMQuery.Languages lang = LLMQuery.Languages.Czech,
            CoreOptions options = null, float? temperature = null, CancellationToken cancellationToken = default)
        {
            var allRes = await FindContractPartiesRawAsync(contract, maxWords, model, lang, options, temperature, cancellationToken);
            // The raw list omits windows whose JSON could not be deserialized, so a count of zero
            // means every window failed.
            if (allRes.Count == 0)
                return null;

            // if first is empty, return null
            if (allRes.Count == 1 && allRes[0].IsEmpty())
                return null;

            // if there is a single result, return it
            if (allRes.Count == 1)
                return allRes[0];

            // if we have more than one result, we need to check if they are the same
            var filtered = allRes.Where(m => !m.IsEmpty());
            if (filtered.Count() == 0)
                return null; // no valid results
            if (filtered.Count() == 1)
                return filtered.First(); // single valid result
            // merge all valid results
            Parsed merged = new Parsed();
            foreach (Parsed item in filtered)
            {
                // The first window with a non-empty buyer sets the ID, and later buyers are
                // ignored. If GetOnlyIco returns null (a blank or invalid ID, non-empty only
                // through an invalid DIČ), ICO stays null and a later window can still fill it.
                if (!item.objednatel.IsEmpty() && string.IsNullOrEmpty(merged.objednatel.ICO))
                {
                    merged.objednatel.ICO = item.objednatel.GetOnlyIco();
                }
                if (item.poskytovatele?.Any() == true)
                {
                    foreach (var p in item.poskytovatele)
                    {
                        // A supplier without a valid ID gives null, and the equality test lets at
                        // most one such entry into the merged list.
                        var pIco = p.GetOnlyIco();
                        if (!merged.poskytovatele.Any(m => m.ICO == pIco))
                            merged.poskytovatele.Add(new Parsed.Subjekt() { ICO = pIco });
                    }
                }
            }
            return merged;
        }


        /// <summary>
        /// Returns one reading per window that deserialized, in window order, with no merging. The
        /// passed options object is changed: NumCtx is always overwritten with the model's context
        /// length.
        /// </summary>
        public async Task<List<Parsed?>> FindContractPartiesRawAsync(string contract, int maxWords = 1000,
            Models.Model model = null, LLMQuery.Languages lang = LLMQuery.Languages.Czech,
            CoreOptions options = null, float? temperature = null, CancellationToken cancellationToken = default)
        {
            model = model ?? Models.Model.Default;
            options = options ?? new CoreOptions();

            // Context Window Optimization
            options.NumCtx = model.ContextLenght;
            // Counting and truncation use the same simple tokenizer, so with the default 1000 a
            // 3000-word contract is cut to 1000 words before any splitting.
            long numOfWords = Util.TokenCount(contract, Util.TokenizeAlgorithm.simple);
            if (numOfWords > maxWords)
            {
                // if the contract is too long, we need to truncate it to the max words
                contract = Util.TruncateTextByTokens(contract, maxWords, Util.TokenizeAlgorithm.simple);
            }

            // Windows are sized by the model's context length, and each one becomes a separate
            // query.
            var contentWindows = Util.SplitIntoContextWindows(contract, model.ContextLenght, 0.1).ToArray();
            _logger.Debug($"{{method}}: Split content (length {contract.Length}) into {contentWindows.Count()} parts",
                    "FindContractParties");

            List<Parsed?> allRes = new List<Parsed?>();
            foreach (var contentWindow in contentWindows)
            {
                var query = LLMQuery.Templates.ContractPartiesJson(contentWindow, model, temperature);
                _logger.Debug("{method}: starting query length {query_length} chars",
                                    "FindContractParties", query.Query.Length);
                _logger.Verbose("{method}: starting query {query}", "FindContractParties", query.Query);

                var sw = new Devmasters.DT.StopWatchEx();
                sw.Start();

                string response = await baseClient.QueryStreamedAsync(query, options, cancellationToken: cancellationToken);

                // Parsed.Sample() supplies the expected JSON shape. The same client, model and
                // temperature are passed along, and a null result leaves this window out.
                var res = await Util.DeserializeJsonWithAIFixAsync<Parsed>(response, Parsed.Sample(), baseClient, model, temperature, cancellationToken);

                if (res is not null)
                {
                    allRes.Add(res);
                }
                sw.Stop();
                _logger.Debug("{method}: done in {elapsedInSec} sec, query length {query_length} chars",
                    "FindContractParties", sw.Elapsed.TotalSeconds, query.Query.Length);
            }

            return allRes;
        }

        /// <summary>
        /// Builds a claim such as "Alfa s.r.o., IČO:12345678" and tests "&lt;claim&gt; je
        /// &lt;word&gt;" for each role word with the Bespoke_Minicheck model, whatever model the
        /// client would use by default. Returns true at the first confirmed word and false when
        /// none is confirmed.
        /// </summary>
        public async Task<bool> DoubleCheckParties(string firmaName, string firmaIco, bool checkZadavatele, string smlouva, CancellationToken cancellationToken = default)
        {
            var claim = firmaName;
            // With both name and IČO the two are joined by a comma. With only an IČO the claim is
            // just "IČO:" plus the number, and with only a name the name stays as given.
            if (!string.IsNullOrEmpty(claim) && !string.IsNullOrEmpty(firmaIco))
                claim = claim + ", IČO:" + firmaIco;
            else if (!string.IsNullOrEmpty(firmaIco))
                claim = claim + "IČO:" + firmaIco;

            var words = new List<string>();
            CheckClaim checkClaim = new CheckClaim(ApiClient);
            if (checkZadavatele)
            {
                foreach (var w in zadavatelSynonyms)
                {
                    // This is a substring match, so "investor" is also found inside an inflected
                    // form such as "investorem".
                    if (smlouva.Contains(w, StringComparison.OrdinalIgnoreCase))
                        words.Add(w);
                }
                if (words.Count == 0)
                    words.AddRange(zadavatelSynonyms);
            }

            if (!checkZadavatele)
            {
                foreach (var w in dodavatelSynonyms)
                {
                    if (smlouva.Contains(w, StringComparison.OrdinalIgnoreCase))
                        words.Add(w);
                }
                if (words.Count == 0)
                    words.AddRange(dodavatelSynonyms);
            }

            // Words are checked one by one and each costs a model call, so the more role words the
            // contract contains, the more calls a false answer needs.
            foreach (var word in words)
            {
                var wordclaim = claim + " je " + word;
                _logger.Debug("Checkin claim {claim}", claim);
                var isTrue = await checkClaim.IsItTrue(smlouva, wordclaim, TorlaTia.AI.LLM.Models.Model.Bespoke_Minicheck, cancellationToken: cancellationToken);
                _logger.Debug("Claim {claim} is {result}", claim, isTrue);
                if (isTrue)
                    return true; // if any synonym is true, we can stop checking
            }
            return false;
        }

        /// <summary>
        /// The result is computed once in the constructor and cannot be changed afterwards.
        /// </summary>
        public class Comparison
        {
            public Parsed Orig { get; private set; }
            public Parsed SecondToCompare { get; private set; }
            public string[]? DebugLog { get; private set; }
            public StatusEnum Status { get; private set; }
            public bool Same { get => Status == StatusEnum.Same; }

            public enum StatusEnum
            {
                Same = 0,
                SwitchedContractParties = 1,
                DifferentPlatce = 2,
                DifferentPrijemce = 3,
                AllDifferent = 4,
                ToReview = 5
            }

            /// <summary>
            /// Both null throws. If exactly one is null, Status is AllDifferent and DebugLog stays
            /// null, because CompareDetail never runs.
            /// </summary>
            public Comparison(Parsed orig, Parsed secondToCompare)
            {
                if (orig == null && secondToCompare == null)
                    throw new ArgumentNullException("Both first and second parameters are null.");

                this.Orig = orig;
                this.SecondToCompare = secondToCompare;
                if (orig == null || (secondToCompare == null && !object.ReferenceEquals(orig, secondToCompare)))
                {
                    Status = StatusEnum.AllDifferent;
                }
                else
                {
                    CompareDetail();
                }


            }

            /// <summary>
            /// Compares normalized buyer IDs first, then the supplier ID sets. Example: buyer 1
            /// against 1, with suppliers [A, B] against [B, A], is Same after sorting.
            /// </summary>
            private void CompareDetail()
            {
                var logs = new List<string>();
                StatusEnum status = StatusEnum.Same;

                // Every branch returns early, and the finally block publishes the status and log
                // lines on each of those paths.
                try
                {
                    // Two readings that both lack a valid buyer ID compare equal here and go on to
                    // the supplier check.
                    if (Orig.objednatel?.GetOnlyIco() != SecondToCompare.objednatel?.GetOnlyIco())
                    {
                        status = StatusEnum.DifferentPlatce;
                        logs.Add(@$"Different platce. first:{Orig.objednatel?.GetOnlyIco()} second:{SecondToCompare.objednatel?.GetOnlyIco()}");
                    }
                    {
                        // Invalid or blank IDs are dropped before the counts are compared, but
                        // duplicates remain and count.
                        var p = Orig.poskytovatele?.Select(m => m.GetOnlyIco()).Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
                        var v = SecondToCompare.poskytovatele?.Select(m => m.GetOnlyIco()).Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
                        // A differing buyer goes on only with one valid supplier on each side,
                        // to look for switched sides.
                        if (status != StatusEnum.Same && (p?.Length != 1 || v?.Length != 1))
                            return;
                        // An array is null only when the poskytovatele list itself is null.
                        if (p == null || v == null)
                        {
                            logs.Add($"Prijemce null. first:{this.Orig.poskytovatele} second:{this.SecondToCompare.poskytovatele}");
                            status = StatusEnum.DifferentPrijemce;
                            return;
                        }
                        else if (p.Length != v.Length)
                        {
                            logs.Add($"Prijemce count different. first:{p.Length} second:{v.Length}");
                            status = StatusEnum.DifferentPrijemce;
                            return;
                        }
                        else
                        {
                            //check if one of the parties is the same
                            if (p.Length == 1 && p.Length == v.Length)
                            {
                                if (status == StatusEnum.Same)
                                {
                                    //check if the same party is in both lists
                                    if (p.First() == v.First())
                                    {
                                        status = StatusEnum.Same;
                                        return;
                                    }
                                    else
                                    {
                                        logs.Add($"Differenct prijemce. First:" + p.First() + "  Second:" + v.First());
                                        status = StatusEnum.DifferentPrijemce;
                                        return;
                                    }
                                }
                                else
                                {
                                    //check if the parties switched sides
                                    if (p.First() == SecondToCompare.objednatel?.GetOnlyIco() && Orig.objednatel?.GetOnlyIco() == v.First())
                                    {
                                        logs.Add($"Switched sides. First:{Orig.objednatel.GetOnlyIco()}->{p.First()}  Second:{SecondToCompare.objednatel.GetOnlyIco()}->{v.First()}");
                                        status = StatusEnum.SwitchedContractParties;
                                        return;
                                    }
                                    // not switched: the buyer difference stands
                                    return;
                                }
                            }


                            // An ordinal sort makes the comparison independent of the order the
                            // model listed suppliers in. The equal lengths checked above keep the
                            // index-wise loop in bounds.
                            var sortedFirstICOs = p.OrderBy(s => s).ToArray();
                            var sortedSecondICOs = v.OrderBy(s => s).ToArray();

                            for (int i = 0; i < sortedFirstICOs.Length; i++)
                            {
                                if (!sortedFirstICOs[i].Equals(sortedSecondICOs[i], StringComparison.Ordinal))
                                {
                                    // Every mismatching position adds its own log line, so
                                    // DebugLog can hold several entries.
                                    logs.Add($"Difference at index {i}. first:{sortedFirstICOs[i]} second:{sortedSecondICOs[i]}");
                                    status = StatusEnum.DifferentPrijemce;
                                }
                            }
                        }

                    }
                }
                finally
                {
                    this.Status = status;
                    this.DebugLog = logs.ToArray();
                }

                return;
            }
        }

        /// <summary>
        /// The properties map the Czech JSON keys zadavatel and dodavatel for both Newtonsoft.Json
        /// and System.Text.Json. Defaults mean a missing key leaves an empty Subjekt or list
        /// instead of null.
        /// </summary>
        public class Parsed
        {


            [JsonProperty("zadavatel")]
            [System.Text.Json.Serialization.JsonPropertyName("zadavatel")]
            public Subjekt objednatel { get; set; } = new Subjekt();
            [JsonProperty("dodavatel")]
            [System.Text.Json.Serialization.JsonPropertyName("dodavatel")]
            public List<Subjekt> poskytovatele { get; set; } = new List<Subjekt>();


            /// <summary>
            /// A reading counts as empty only when the buyer and every supplier have neither a
            /// valid ID nor a non-blank DIČ, or when there are no suppliers.
            /// </summary>
            public bool IsEmpty()
            {
                return objednatel.IsEmpty() && (poskytovatele.All(p => p.IsEmpty()) || !poskytovatele.Any());
            }

            static Parsed? _sample = null;
            /// <summary>
            /// One cached instance, shared by all callers, serves as the JSON template: a buyer and
            /// a single supplier with empty strings. Callers must not modify it.
            /// </summary>
            public static Parsed Sample()
            {
                if (_sample == null)
                {
                    _sample = new Parsed
                    {
                        objednatel = new Parsed.Subjekt(),
                        poskytovatele = new[] { new Parsed.Subjekt() }.ToList()
                    };
                }
                return _sample;
            }
            /// <summary>
            /// The ID can arrive under IČO, under IČ or inside DIČ, so all three are kept and
            /// GetOnlyIco picks one.
            /// </summary>
            public class Subjekt
            {
                [JsonProperty("název")]
                [System.Text.Json.Serialization.JsonPropertyName("název")]
                public string? Nazev { get; set; } = "";

                [JsonProperty("IČO")]
                [System.Text.Json.Serialization.JsonPropertyName("IČO")]
                public string? ICO { get; set; } = "";

                [JsonProperty("IČ")]
                [System.Text.Json.Serialization.JsonPropertyName("IČ")]
                public string? IC { get; set; } = "";

                [JsonProperty("DIČ")]
                [System.Text.Json.Serialization.JsonPropertyName("DIČ")]
                public string? DIC { get; set; } = "";


                /// <summary>
                /// A non-blank DIČ makes the subject non-empty even when it fails the ID check.
                /// </summary>
                public bool IsEmpty()
                {
                    return GetOnlyIco() == null && string.IsNullOrWhiteSpace(DIC);
                }

                /// <summary>
                /// Tries ICO, then IC, then DIČ with every "CZ" removed and then trimmed. Example:
                /// DIČ "CZ12345678" gives "12345678" if that passes CheckCZICO. The ICO and IC
                /// values are returned untrimmed.
                /// </summary>
                public string? GetOnlyIco()
                {
                    if (DataValidators.CheckCZICO(ICO))
                        return ICO;
                    if (DataValidators.CheckCZICO(IC))
                        return IC;
                    if (!string.IsNullOrWhiteSpace(DIC) && DataValidators.CheckCZICO(DIC.Replace("CZ", "").Trim()))
                        return DIC.Replace("CZ", "").Trim();
                    return null;
                }
            }
        }


    }
}

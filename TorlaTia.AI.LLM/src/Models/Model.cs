/*
 * Describes a language model by its name, its context length and whether it uses an OpenAI-style
 * API or produces reasoning output. It also offers predefined models as static properties. Each
 * property builds a new instance on every access, so changing one returned object never alters the
 * predefined values. The summarizers use ContextLenght as the window size, counted in words.
 */
namespace TorlaTia.AI.LLM.Models;

public class Model
{
    /// <summary>
    /// The summarizers' window splitter uses this as a count of whitespace-separated words, not
    /// model tokens.
    /// </summary>
    public int ContextLenght { get; set; }
    public string Name { get; set; }

    public bool OpenAI_API { get; set; } = false;
    public bool Reasoning { get; set; } = false;
    /// <summary>
    /// Meant for Util.RemoveReasoningFromResult, which applies it in Singleline mode.
    /// </summary>
    public string RemoveReasoningRegex { get; set; } = "";

    /// <summary>
    /// Default and Secondary build new instances from the properties they refer to.
    /// </summary>
    public static Model Default => GPT_OSS_120b_VLLM;
    public static Model Secondary => Gemma3n;

    public static Model GPT_OSS_120b_VLLM => new Model() { Name = "openai/gpt-oss-120b", ContextLenght = 32768, Reasoning = true, OpenAI_API = true };
    public static Model GPT_OSS_120b_Ollama => new Model() { Name = "gpt-oss-120b", ContextLenght = 32768, Reasoning = true };
    public static Model MistralSmall3_1_Vision_24b => new Model() { Name = "mistral-small3.1:latest", ContextLenght = 8192 };
    public static Model MistralSmall3_1_TextOnly_24b => new Model() { Name = "hf.co/bartowski/mistralai_Mistral-Small-3.1-24B-Instruct-2503-GGUF:Q4_K_M", ContextLenght = 8192 };
    public static Model MistralSmall3_2 => new Model() { Name = "mistral-small3.2", ContextLenght = 8192 };
    public static Model Magistral => new Model() { Name = "magistral", ContextLenght = 8192 };
    public static Model Gemma3n => new Model() { Name = "gemma3n", ContextLenght = 8192 };
    public static Model Gemma3_27b => new Model() { Name = "gemma3:27b", ContextLenght = 8192 };
    public static Model Gemma3_27b_8b => new Model() { Name = "gemma3:27b-it-qat", ContextLenght = 6144 };
    public static Model Gemma3_12b => new Model() { Name = "gemma3:27b", ContextLenght = 8192 };
    public static Model Falcon3 => new Model() { Name = "falcon3:10b-instruct-q8_0", ContextLenght = 8192 };
    /// <summary>
    /// This model has a window of only 2048 words, so long text splits into many more windows and
    /// gets fewer bullets per window.
    /// </summary>
    public static Model Llama33 => new Model() { Name = "llama3.3:70b-instruct-q4_0", ContextLenght = 2048 };
    public static Model Llama31 => new Model() { Name = "llama3.1:8b-instruct-q8_0", ContextLenght = 8192 };
    public static Model Llama31_128k => new Model() { Name = "llama3.1:8b-instruct-q8_0", ContextLenght = 131072 };
    public static Model Aya_35b => new Model() { Name = "aya:35b", ContextLenght = 8192 };
    public static Model DeepSeekR1_32b => new Model() { Name = "deepseek-r1:32b", ContextLenght = 8192, Reasoning = true, RemoveReasoningRegex = "<think>.*?</think>\\s*" };
    public static Model DeepSeekR1_14b => new Model() { Name = "deepseek-r1:14b", ContextLenght = 8192, Reasoning = true, RemoveReasoningRegex = "<think>.*?</think>\\s*" };
    public static Model Qwen3_30b_a3b => new Model() { Name = "qwen3:30b-a3b", ContextLenght = 8192, Reasoning = true, RemoveReasoningRegex = "<think>.*?</think>\\s*" };
    public static Model Aya_2_32b => new Model() { Name = "aya-expanse:32b", ContextLenght = 8192 };
    public static Model Aya_2_8b => new Model() { Name = "aya-expanse:8b-q8_0", ContextLenght = 8192 };
    public static Model Bespoke_Minicheck => new Model() { Name = "bespoke-minicheck:latest", ContextLenght = 8192 };
}

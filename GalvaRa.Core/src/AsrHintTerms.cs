/*
 * Holds one fixed string of comma-separated technical terms ending in a period, and an enum naming
 * where audio signal regions come from, with zero meaning unavailable.
 */
namespace GalvaRa.Core;

public static class AsrHintTerms
{
    public const string Prompt = "Perplexity, Cloudflare, SEO, Linux, domain, test, backup, script, context window, component, template, cache, release, CLI, UI, extension, plugin, VS Code, PowerShell, Git, GPT, Lovable, Replit, Zapier, n8n, Tailwind, localhost, framework, benchmark, pipeline, API key, chatbot, fine-tuning, vibe coding, Codex, JSON, context, pull request, debug, Python, Copilot, backend, push, Gemini, commit, GitHub, agent, Claude Code, ChatGPT, prompt.";
}

public enum AudioSignalRegionSource
{
    Unavailable = 0,
    PromptedWindows = 1,
    VadSegments = 2
}

/*
 * Declares the contracts for language-model providers and for the factory that builds them from
 * stored ProviderSettings. A provider takes its API key and extra settings through upsert methods.
 * It lists its models, and it asynchronously turns a ScriptContext and a chosen model into a reply
 * ChatMessage, which a CancellationToken can cancel.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System;

namespace Kea.Shared
{
    public interface ILLMProvider
    {
        string Id { get; } // e.g., "openai"
        string DisplayName { get; } // e.g., "OpenAI Chat"
        bool IsUsable { get; }
        bool NeedsApiKey { get; }

        void UpsertApiKey(string apiKey);
        bool UpsertExtraSetting(string key, string value);

        Task<ChatMessage> Generate(
          ScriptContext context,
          string selectedModel, // undefined is default
          CancellationToken token
          );

        Task<List<string>> GetAvailableModels();
    }

    public interface ILLMProviderFactory
    {
        Task<List<ILLMProvider>> GetAllProviders(IEnumerable<ProviderSettings> providerSettings);
        Task<Tuple<bool, string, ProviderSettings>> ValidateProviderSettings(ProviderSettings ps, params string[] specifiers);
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Kea.Shared;
using Xunit;

namespace Kea.Tests
{
    public class ProviderTests
    {
        static Dictionary<string, string> Extra(params string[] kv) => Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]);

        static ProviderSettings Settings(string id, string providerPath = null, string relay = null)
        {
            var url = Llm.Url;
            switch (id)
            {
                case "azure_openai" when relay != null:
                    return new ProviderSettings { ProviderId = id, ExtraSettings = Extra("relay_url", url + "/relay") };
                case "azure_openai":
                    return new ProviderSettings { ProviderId = id, ApiKey = Llm.Key, ExtraSettings = Extra("Endpoint", url + "/azure", "ApiVersion", "2024-10-21", "Deployment_01", "kea-mini", "Deployment_02", "kea-gpt4o") };
                case "google_vertex":
                    var credentials = Llm.VertexCredentials();
                    var extra = Extra("ProjectId", "kea-test", "Location", "us-central1", "CredentialsPath", credentials, "BaseUrl", url + "/vertex");
                    if (relay == "endpoint") extra["EndpointId"] = "openapi";
                    return new ProviderSettings { ProviderId = id, ApiKey = credentials, ExtraSettings = extra };
                default:
                    return new ProviderSettings { ProviderId = id, ApiKey = id == "ollama" ? null : Llm.Key, ExtraSettings = Extra("BaseUrl", url + providerPath) };
            }
        }

        static async Task<ILLMProvider> Provider(ProviderSettings settings, bool relay = false)
        {
            var permitted = new Dictionary<string, List<string>> { ["google_vertex"] = null, ["azure_openai"] = relay ? new List<string> { "https://relay.example" } : null };
            var providers = await new LLMProviderFactory(permitted, null).GetAllProviders(new[] { settings });
            return providers.SingleOrDefault(p => p.Id == settings.ProviderId);
        }

        /// <summary>A new component's context as the chat window holds it while a reply is awaited.</summary>
        static ScriptContext Context(string prompt) => new ScriptContext(ContentFormat.IronPython, null, true)
        {
            Language = "blank8",
            Messages = { ChatMessage.User(prompt), ChatMessage.LocalSystem("thinking ...") }
        };

        [Theory]
        [InlineData("openai", "/openai/v1", null, "gpt-4o", "gpt-4o,gpt-4o-mini,gpt-5")]
        [InlineData("anthropic", "/anthropic/v1", null, "claude-sonnet-4-5", "claude-haiku-4-5,claude-sonnet-4-5")]
        [InlineData("deepseek", "/deepseek/v1", null, "deepseek-chat", "deepseek-chat,deepseek-reasoner")]
        [InlineData("google_studio", "/gemini/v1beta", null, "gemini-2.5-pro", "gemini-2.5-flash,gemini-2.5-pro")]
        [InlineData("ollama", "/ollama", null, "qwen2.5-coder:7b", "llama3.2:latest,qwen2.5-coder:7b")]
        [InlineData("xai", "/xai/v1", null, "grok-4", "grok-3-mini,grok-4")]
        [InlineData("azure_openai", null, null, "kea-gpt4o", "kea-gpt4o,kea-mini")]
        [InlineData("azure_openai", null, "relay", "kea-mini", "kea-gpt4o,kea-mini")]
        [InlineData("google_vertex", null, null, "gemini-2.5-flash", "gemini-2.5-flash,gemini-2.5-pro")]
        [InlineData("google_vertex", null, "endpoint", "gemini-2.5-pro", "gemini-2.5-flash,gemini-2.5-pro")]
        public async Task ProviderListsModelsAndGeneratesAPayload(string id, string? path, string? variant, string model, string models)
        {
            var provider = await Provider(Settings(id, path, variant), variant == "relay");

            Assert.NotNull(provider);
            Assert.Equal(models.Split(','), await provider.GetAvailableModels());

            var reply = await provider.Generate(Context("Make a Python adder with inputs a:double, b:int:list and output total"), model, CancellationToken.None);
            Assert.Empty(reply.Errors ?? new List<string>());
            Assert.Equal("Here is a python3 script for: Make a Python adder with inputs a:double, b:int:list and output total", reply.Content);
            Assert.Equal(("python3", "total = a + b"), (reply.Payload.Language, reply.Payload.Code.Split('\n').Last()));
            Assert.Equal(new[] { "a double item", "b int list" }, reply.Payload.Inputs.Select(i => $"{i.Name} {i.TypeHint} {i.ParamAccessStr}"));
            Assert.Equal("total", reply.Payload.Outputs.Single().Name);
        }

        [Fact]
        public async Task WrongKeyAndUnknownModelComeBackAsReadableErrors()
        {
            var wrongKey = Settings("openai", "/openai/v1");
            wrongKey.ApiKey = "not-the-key";
            var openai = await Provider(wrongKey);
            var denied = await openai.Generate(Context("inputs x"), "gpt-4o", CancellationToken.None);
            Assert.Equal(new[] { "Authentication failed. Verify your API key.", "Details: Incorrect API key provided." }, denied.Errors);

            var vertex = await Provider(Settings("google_vertex"));
            var unknown = await vertex.Generate(Context("inputs x"), "gemini-0", CancellationToken.None);
            Assert.Contains("Details: The model 'gemini-0' does not exist or you do not have access to it.", unknown.Errors);
        }

        [Fact]
        public async Task Gpt5GoesThroughTheResponsesApi()
        {
            var openai = await Provider(Settings("openai", "/openai/v1"));
            var reply = await openai.Generate(Context("Add inputs a and b"), "gpt-5", CancellationToken.None);

            Assert.Equal("a + b", reply.Payload.Code.Split('=').Last().Trim());
            Assert.Equal("openai/v1/responses gpt-5", Llm.Server.Requests.Last());
        }

        [Fact]
        public void ReplyCutOffBeforeItsClosingFenceOrEndingInARawNestedObjectStillGivesThePayload()
        {
            var chat = "Done.\n```json\n{\"code\": \"a = 1\"}".ExtractChatPortion(out var json);
            Assert.Equal(("Done.", "{\"code\": \"a = 1\"}"), (chat, json));
            var raw = "Done. {\"code\": \"if (a) { b(); }\", \"inputs\": [{\"name\": \"a\"}]}";
            Assert.Equal(("Done.", raw.Substring(6)), (raw.ExtractChatPortion(out json), json));
        }

        [Fact]
        public async Task AContextWithoutALanguageStillGetsAReply()
        {
            var context = Context("Add inputs a and b");
            context.Language = null;
            var reply = await (await Provider(Settings("openai", "/openai/v1"))).Generate(context, "gpt-4o", CancellationToken.None);
            Assert.Equal((null, "a + b"), (reply.Errors?.FirstOrDefault(), reply.Payload?.Code.Split('=').Last().Trim()));
            // No context at all: the prompt carries an empty context block.
            Assert.NotNull(await (await Provider(Settings("google_vertex"))).Generate(null, "gemini-2.5-flash", CancellationToken.None));
        }

        [Fact]
        public async Task OllamaIsUnusableWhenNothingListens()
        {
            var closed = new ProviderSettings { ProviderId = "ollama", ExtraSettings = Extra("BaseUrl", $"http://127.0.0.1:{LlmServices.Server.FreePort()}") };
            Assert.Null(await Provider(closed));
        }

        [Fact]
        public async Task AzureSettingsAreValidatedAndNormalised()
        {
            var factory = new LLMProviderFactory(new Dictionary<string, List<string>> { ["azure_openai"] = null }, null);
            Task<Tuple<bool, string, ProviderSettings>> Validate(string endpoint, string apiVersion = null) => factory.ValidateProviderSettings(new ProviderSettings
            {
                ProviderId = "azure_openai",
                ExtraSettings = apiVersion == null ? Extra("Endpoint", endpoint) : Extra("Endpoint", endpoint, "ApiVersion", apiVersion)
            }, "Mini");

            var full = await Validate("https://kea.openai.azure.com/openai/deployments/gpt4o/chat/completions?api-version=2024-10-21");
            Assert.Equal((true, "https://kea.openai.azure.com/", "2024-10-21", "gpt4o"),
                (full.Item1, full.Item3.ExtraSettings["Endpoint"], full.Item3.ExtraSettings["ApiVersion"], full.Item3.ExtraSettings["Deployment"]));

            var host = await Validate("https://kea.openai.azure.com", "2024-06-01");
            Assert.Equal(("2024-06-01", "mini"), (host.Item3.ExtraSettings["ApiVersion"], host.Item3.ExtraSettings["Deployment"]));

            Assert.Equal((false, "Endpoint URL does not match Azure OpenAI domain"), ((await Validate("https://example.com")).Item1, (await Validate("https://example.com")).Item2));
            Assert.False((await Validate("http://kea.openai.azure.com")).Item1);
        }
    }
}

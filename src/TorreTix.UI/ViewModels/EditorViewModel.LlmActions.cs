/*
 * Streams brainstorm text from the active language model service for a given context, yielding
 * each token as it arrives so callers can show partial output.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using TorreTix.Core.Enums;
using TorreTix.Core.Services;
using TorreTix.Core.Interfaces;
using CommunityToolkit.Mvvm.Input;
using TorreTix.UI.Controls;

namespace TorreTix.UI.ViewModels
{
    public partial class EditorViewModel
    {
        private async IAsyncEnumerable<string> ExecuteLlmTaskStreamAsync(string context, [EnumeratorCancellation] CancellationToken ct)
        {
            var activeService = ActiveLlmService;
            // With no active service, the stream ends empty instead of throwing.
            if (activeService == null) yield break;

            var prompt = LlmPromptBuilder.Build(LlmTask.Brainstorm, context, null, null);
            // Passing ct lets cancellation stop generation early.
            var stream = activeService.GenerateStreamingAsync(prompt, ct);
            await foreach (var token in stream)
            {
                yield return token;
            }
        }
    }
}

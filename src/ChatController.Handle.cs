/*
 * Dispatches each JSON message from the chat webview to a controller handler according to its
 * "type" string, reading fields with casts and filling empty-string or null defaults before the
 * call. Types that match no case are ignored. Any exception from a handler is caught and posted
 * back to the webview as an "error" message. Several cases save the conversation id before
 * awaiting and post their result to that saved id, so the answer reaches the conversation that
 * asked even if _convId changes meanwhile.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrariBex.VisualStudio
{
  /// <summary>
  /// Drives one conversation panel's chat view.
  /// </summary>
  public sealed partial class ChatController
  {
    /// <summary>
    /// A null message is dropped; a message without "type" gives a null type, which matches no case
    /// and does nothing.
    /// </summary>
    public async Task Handle(JObject msg)
    {
      if (msg == null) return;
      string type = (string)msg["type"];
      Log.Write("in: " + type);
      try
      {
        switch (type)
        {
          // The webview's first message on each load: restore this panel's transcript
          // and run loop.
          case "ready":
            await EnsureLoadedAsync();
            await SendStateAsync();
            if (_history.Count > 0) Post(new { type = "restore", turns = _history });
            SayStoreLine();
            SyncRunState();
            PickUpRunsAsync();
            break;
          case "send":
            // Missing text becomes empty; "shown" is passed only when it is a JSON string,
            // otherwise null.
            await RunLoopAsync(
              (string)msg["text"] ?? string.Empty,
              (string)msg["approvalMode"],
              AsBool(msg["supervisor"]),
              AsBool(msg["verbose"]),
              AsStringArray(msg["images"]),
              DocTexts(msg["docs"]),
              msg["shown"]?.Type == JTokenType.String ? (string)msg["shown"] : null);
            break;
          case "approve":
          {
            JObject approvals = msg["approvals"] as JObject ?? new JObject();
            string chosen = (string)msg["approvalMode"];
            JArray always = msg["always"] as JArray;
            // Null when "always" is absent or not an array; otherwise only non-empty string
            // entries are kept, so ["a", 3, "", "b"] yields ["a", "b"].
            string[] alwaysIds = always == null ? null
              : always.Where(alwaysTok => alwaysTok.Type == JTokenType.String)
                      .Select(alwaysTok => (string)alwaysTok).Where(alwaysId => !string.IsNullOrEmpty(alwaysId)).ToArray();
            await ApproveAsync(
              (string)msg["approvalId"] ?? string.Empty,
              approvals, chosen, null, alwaysIds);
            break;
          }
          case "setApprovalMode":
            RememberApprovalMode((string)msg["mode"]);
            break;
          case "resumeRun":
            await ResumeOfferedAsync((string)msg["runId"] ?? string.Empty);
            break;
          case "stop":
          {
            // Starts completed, so when there is no run the final wait returns at once.
            Task cancel = Task.CompletedTask;
            RunState run = RunFor(_convId);
            if (run != null)
            {
              // The id is read, then cleared and StopRequested set before any await.
              string runId = run.RunId;
              run.RunId = null;
              run.StopRequested = true;
              if (run.Pending != null || run.Question != null || run.Offer != null)
              {
                // A resting card can answer immediately because stopping is the answer.
                EndRun(_convId);
                Post(new { type = "done" });
              }
              // The server is asked to stop only when the run had an id.
              cancel = string.IsNullOrEmpty(runId)
                ? Task.CompletedTask : _client.StopRunAsync(runId);
              // While streaming, the server stop gets up to 3 seconds to finish before the local
              // token is cancelled.
              if (run.Streaming)
              {
                await Task.WhenAny(cancel, Task.Delay(3000)).ConfigureAwait(false);
              }
              run.Cts.Cancel();
            }
            // Waits up to 10 more seconds on the same stop call; "stopAnswered" is posted whether
            // or not it finished.
            await Task.WhenAny(cancel, Task.Delay(10000)).ConfigureAwait(false);
            Post(new { type = "stopAnswered" });
            break;
          }
          case "inject":
            await InjectMidRunAsync((string)msg["text"] ?? string.Empty);
            break;
          case "runSteps":
          {
            string convAtFetch = _convId;
            // The stored token is applied before any step request is made.
            _client.SetToken(TokenStore.Get());
            JArray items = new JArray();
            // A missing or non-array "runIds" counts as empty.
            IEnumerable<string> requested = (msg["runIds"] as JArray ?? new JArray()).Select(x => Str(x));
            // Nulls are dropped and duplicates removed, and at most 16 ids are fetched one after
            // another; with 20 distinct ids only the first 16 are requested.
            foreach (var runId in requested.Where(x => x != null).Distinct().Take(16))
            {
              JObject got = await _client.RunStepsAsync(runId).ConfigureAwait(false);
              // Runs whose fetch returned null are left out of the reply.
              if (got != null)
                items.Add(new JObject() { ["runId"] = runId, ["steps"] = got["steps"], ["stop_reason"] = got["stop_reason"] });
            }
            PostTo(convAtFetch, new { type = "runSteps", items });
            break;
          }
          case "withdraw":
          {
            string convAtWithdraw = _convId;
            string runAtWithdraw = RunFor(convAtWithdraw)?.RunId;
            string wid = (string)msg["id"];
            JObject result = await _client.WithdrawInjectAsync(runAtWithdraw, wid).ConfigureAwait(false);
            // Has a value only when the reply has ok true, and then it is the "withdrawn" flag;
            // {ok: true, withdrawn: false} gives false, so the item is kept and marked read.
            bool? ok = (result?.Value<bool?>("ok") == true) ? result.Value<bool?>("withdrawn") : null;
            // Looked up again after the await, so a run that ended meanwhile is not touched.
            RunState run = RunFor(convAtWithdraw);
            if (run != null && ok.HasValue)
            {
              // Withdrawn items leave the queued list; landed ones are marked read
              // so a reload does not show a message the model has already received.
              lock (run.Waiting)
              {
                if (ok.Value) run.Waiting.RemoveAll(g => (string)g["id"] == wid);
                else foreach (var item in run.Waiting.Where(g => (string)g["id"] == wid)) item["read"] = true;
              }
            }
            // ok = null is "unknown" (request failed or timed out) — the queued item
            // stays queued rather than being told it was withdrawn.
            PostTo(convAtWithdraw, new { type = "withdrawn", id = wid, ok });
            break;
          }
          case "answer":
            await AnswerAsync(
              (string)msg["requestId"], (string)msg["questionId"],
              msg["choice"] as JArray, (string)msg["other"],
              (string)msg["approvalMode"]);
            break;
          case "openDocument":
            await OpenDocumentAsync((string)msg["href"] ?? string.Empty, (string)msg["name"] ?? string.Empty);
            break;
          case "login":
            await SignInAsync();
            break;
          case "history":
            await OpenHistoryAsync();
            break;
          case "newSession":
            NewChat(true);
            break;
          case "switchModel":
            SwitchModel((string)msg["name"]);
            break;
          case "refreshModels":
            await SendModelsAsync();
            break;
          case "addFile":
            await AddFileAsync();
            break;
          case "pickDoc":
            await PickDocAsync();
            break;
          case "pickRef":
            await PickRefAsync();
            break;
          case "deleteDoc":
            await DeleteDocAsync((string)msg["sid"] ?? string.Empty,
              (string)msg["name"] ?? string.Empty, (string)msg["account"] ?? string.Empty);
            break;
          case "pickImage":
            await PickImageAsync();
            break;
          case "transcribe":
            // A message carrying a non-null "id" goes whole to dictation; otherwise the audio is
            // transcribed once, with the type defaulting to "audio/webm".
            if (msg["id"] != null && msg["id"].Type != JTokenType.Null)
            {
              await DictationAsync(msg);
            }
            else
            {
              await TranscribeAsync(
                (string)msg["audio"] ?? string.Empty,
                (string)msg["mime"] ?? "audio/webm");
            }
            break;
          case "modelActivity":
            await SendModelActivityAsync();
            break;
        }
      }
      catch (Exception error)
      {
        // Only the exception text is sent, and the failure ends handling of this message alone.
        Post(new { type = "error", message = error.Message });
      }
    }
  }
}

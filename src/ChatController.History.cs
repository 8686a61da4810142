using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    // ══════════════════════════════════════════════════════════════════════
    // ChatController — past conversations (History: open, rename, delete),
    // the per-account conversation store under %LOCALAPPDATA%\BrariBex,
    // token renewal, the box's public key, and the confirmation dialogs
    // shown before a file write or a tool runs on this machine.
    // ══════════════════════════════════════════════════════════════════════
    public sealed partial class ChatController
    {
        // ── conversation history (past chats) ────────────────────────────

        private async Task OpenHistoryAsync()
        {
            // Saving first keeps the open chat in the list about to be read, including its latest
            // turns.
            Persist(); // save the current chat first (it stays listed)
            // Every later action compares against this to detect an account change while a dialog
            // was open.
            int epoch = _accountEpoch; // the account the History was opened for
            bool currentReadable;
            string trouble;
            var convs = LoadConversations(out currentReadable, out trouble);
            TellStore(trouble);
            // An unreadable store shows only the trouble, not a partial list that could be acted
            // on.
            if (!currentReadable)
            {
                await NotifyAsync("BrariBex: " + trouble, OLEMSGICON.OLEMSGICON_WARNING);
                return;
            }
            if (convs.Count == 0)
            {
                // An empty list caused by damage reports the damage rather than "no saved
                // conversations".
                if (trouble != null) await NotifyAsync("BrariBex: " + trouble, OLEMSGICON.OLEMSGICON_WARNING);
                else await NotifyAsync("BrariBex: no saved conversations yet", OLEMSGICON.OLEMSGICON_INFO);
                return;
            }
            var items = convs.Select(c =>
                (string.IsNullOrEmpty(c.Title) ? "Chat" : c.Title) + "  ·  " +
                $"{DateTimeOffset.FromUnixTimeMilliseconds(c.UpdatedAt).LocalDateTime}  ·  " +
                $"{c.Turns?.Count ?? 0} turns").ToList();
            var pick = await PromptChoiceAsync("History", "Open a past conversation:",
                items, items.FirstOrDefault());
            if (pick == null) return;
            int idx = items.IndexOf(pick);
            // Identical labels resolve to the first match. The bounds check guards a pick not
            // found in the list.
            if (idx < 0 || idx >= convs.Count) return;
            bool working = RunWorking(convs[idx].Id); // a run still working in this chat
            var options = new List<string> { "Open", "Rename…" };
            // Delete is not offered while a run works in this chat. It is checked again before
            // deleting.
            if (!working) options.Add("Delete");
            var detail = "“" + (string.IsNullOrEmpty(convs[idx].Title) ? "Chat" : convs[idx].Title) + "” — what would you like to do?"
                + (working ? "\n\nA run is still working in this chat — stop it or wait for it to finish, then delete." : "");
            var action = await PromptChoiceAsync("History", detail, options, "Open");
            if (action == null) return;
            if (action == "Rename…")
            {
                var entered = await PromptTextAsync("Rename conversation", "Conversation name",
                    convs[idx].Title ?? "Chat", false);
                var newTitle = entered?.Trim();
                if (string.IsNullOrWhiteSpace(newTitle)) return;
                // The account may have changed while the dialog was open — the
                // list that was read is then another account's. Refuse; the
                // epoch changes with every account change.
                if (epoch != _accountEpoch)
                {
                    await NotifyAsync("BrariBex: the conversation was not renamed — the account "
                        + "changed while History was open (a sign-out, or another sign-in), "
                        + "so it was left as it was.", OLEMSGICON.OLEMSGICON_WARNING);
                    return;
                }
                // Cut to 60 characters, the same limit as automatic titles.
                if (newTitle.Length > 60) newTitle = newTitle.Substring(0, 60);
                string renameId = convs[idx].Id;
                string renameFail = UnderStoreLock(() =>
                {
                    bool renameReadable;
                    string renameTrouble;
                    var list = LoadConversations(out renameReadable, out renameTrouble);
                    TellStore(renameTrouble);
                    // Renaming from an unreadable list could overwrite rows this read could not
                    // see.
                    if (!renameReadable) return renameTrouble ?? SaveFailedLine;
                    var target = list.FirstOrDefault(c => c.Id == renameId);
                    if (target == null) return GoneMeanwhile; // deleted elsewhere meanwhile
                    target.Title = newTitle;
                    // Named makes Persist keep this title even while the chat is still being
                    // auto-titled.
                    target.Named = true; // a user-given title stops first-message naming
                    if (!SaveConversations(list)) return SaveFailedLine;
                    return null;
                }, null);
                if (renameFail != null)
                {
                    await NotifyAsync("BrariBex: the conversation was not renamed — " + renameFail, OLEMSGICON.OLEMSGICON_WARNING);
                    return;
                }
                await NotifyAsync("BrariBex: renamed to “" + newTitle + "”", OLEMSGICON.OLEMSGICON_INFO);
                return;
            }
            if (action == "Delete")
            {
                var doomed = convs[idx];
                if (epoch != _accountEpoch)
                {
                    await NotifyAsync("BrariBex: the conversation was not deleted — the account "
                        + "changed while History was open (a sign-out, or another sign-in), "
                        + "so it was left as it was.", OLEMSGICON.OLEMSGICON_WARNING);
                    return;
                }
                // Re-check: a run may have started in this chat while the dialog was open.
                if (RunWorking(doomed.Id))
                {
                    await NotifyAsync("BrariBex: A run is still working in this chat — stop it or wait for it to finish, then delete.", OLEMSGICON.OLEMSGICON_WARNING);
                    return;
                }
                // Delete BY ID under the store lock, re-reading the list: the one read when
                // History opened is a snapshot, and writing a modified copy of it would
                // silently drop any conversation saved meanwhile.
                string doomedId = doomed.Id;
                string delFail = UnderStoreLock(() =>
                {
                    bool delReadable;
                    string delTrouble;
                    var list = LoadConversations(out delReadable, out delTrouble);
                    TellStore(delTrouble);
                    if (!delReadable) return delTrouble ?? SaveFailedLine;
                    bool willShrink = list.RemoveAll(c => c.Id == doomedId) > 0;
                    // A conversation already removed elsewhere counts as deleted, not as a
                    // failure.
                    if (!willShrink) return null; // already gone — nothing to delete
                    if (!SaveConversations(list)) return SaveFailedLine;
                    return null;
                }, null);
                if (delFail != null)
                {
                    await NotifyAsync("BrariBex: the conversation was not deleted — " + delFail, OLEMSGICON.OLEMSGICON_WARNING);
                    return;
                }
                // The appliance keeps the conversation too — forget it there as well; best effort.
                if (epoch == _accountEpoch) _ = ForgetOnApplianceAsync(doomed.Id);
                // A new chat is started without saving. Persist would otherwise write the deleted
                // chat straight back.
                if (doomed.Id == _convId) NewChat(false);
                await NotifyAsync("BrariBex: conversation deleted", OLEMSGICON.OLEMSGICON_INFO);
                return;
            }
            // The pick was resolved off a list read before the Open/Rename dialog:
            // an account change meanwhile would make the index point at another
            // account's conversation. Same epoch check as Rename/Delete.
            if (epoch != _accountEpoch)
            {
                await NotifyAsync("BrariBex: the conversation was not opened — the account "
                    + "changed while History was open (a sign-out, or another sign-in), "
                    + "so it was left as it was.", OLEMSGICON.OLEMSGICON_WARNING);
                return;
            }
            var chosen = convs[idx];
            // Park the current chat's run (if one is still open) for its return,
            // instead of abandoning its task.
            var leftRun = RunFor(_convId);
            // The run that was open is parked under its chat id so SyncRunState can pick it up on
            // return.
            if (leftRun != null) lock (_leftRuns) _leftRuns[_convId] = leftRun;
            // A stored row without an id gets a fresh one, so Persist has something to key it on.
            _convId = chosen.Id ?? NewId();
            _history = chosen.Turns ?? new List<ConversationTurn>();
            Post("restore", _history);
            SyncRunState();
        }

        // Best-effort: tell the appliance its conversation is gone.
        private async Task ForgetOnApplianceAsync(string conv)
        {
            if (!await _client.DeleteConversationAsync(conv).ConfigureAwait(false))
                Log.Write("history: the appliance did not confirm deleting a conversation");
        }

        private void NewChat(bool saveCurrent = true)
        {
            if (saveCurrent) Persist();
            // A working run belongs to the chat it started in — park it; its task keeps going.
            var leftRun = RunFor(_convId);
            if (leftRun != null) lock (_leftRuns) _leftRuns[_convId] = leftRun;
            _convId = NewId();
            _history = new List<ConversationTurn>();
            Post("clear");
            SyncRunState();
        }
        private void SyncRunState()
        {
            // Per conversation: while its OWN run works, the panel runs (Send →
            // Stop), a choice waiting on THIS conversation is offered — and when
            // there is no run of its own, a remembered interrupted run says so
            // rather than leaving a silent empty transcript.
            var mine = RunFor(_convId);
            // A run waiting on your choice (a pending plan, a question, an offer)
            // is NOT a working send: the panel stays in send mode.
            bool waitingOnChoice = mine != null && (mine.Pending != null
                || mine.Question != null || mine.Offer != null);
            // A run waiting on a choice leaves the panel in send mode, so Stop is not offered for
            // it.
            Post("running", mine != null && !waitingOnChoice);
            bool interrupted;
            // The interrupted notice appears only when the chat has no run of its own, so a live
            // run is never labelled as interrupted.
            lock (_interrupted) interrupted = mine == null && _interrupted.Contains(_convId);
            if (interrupted) Post("interruptedByRestart");
            if (mine != null && mine.Pending != null)
                Post("pending", mine.Pending);
            if (mine != null && mine.Question != null)
                Post("question", mine.Question);
            if (mine != null && mine.Offer != null)
                Post("resumeOffer", mine.Offer);
            if (mine != null && IsWaiting(_convId))
                Post("serverWait", true, ServerWaitText); // the banner, not only the status line
            if (mine != null)
            {
                JArray waiting;
                // Deep-cloned under the run's lock so the posted rows cannot change while the run
                // keeps adding to them.
                lock (mine.Waiting) waiting = new JArray(mine.Waiting.Select(x => (JObject)x.DeepClone()));
                if (waiting.Count > 0) Post("followRows", waiting, mine.StopRequested); // its live follow rows
            }
            RunState leftover = null;
            lock (_leftRuns)
                if (_leftRuns.TryGetValue(_convId, out var back))
                {
                    _leftRuns.Remove(_convId);
                    // If the parked run is the same object as the live one, it is still running
                    // here. Nothing is replayed from it.
                    if (!ReferenceEquals(back, mine)) leftover = back; // else the run is still here
                }
            // Unread rows delivered while this chat was away, replayed into its panel now.
            var handBack = new List<string>();
            if (leftover != null)
                lock (leftover.Waiting)
                {
                    // Only rows not marked read are replayed. A row without a "read" flag counts
                    // as unread.
                    handBack.AddRange(leftover.Waiting.Where(x => !((bool?)x["read"] ?? false)).Select(x => (string)x["text"]));
                    leftover.Waiting.Clear();
                }
            // …and any rows kept with the stored copy of this chat: hand them back
            // once, consuming them as it goes.
            try
            {
                string conv = _convId;
                UnderStoreLock(() =>
                {
                    var convs = LoadConversations(out var readable, out _);
                    // If the list was unreadable, the stored rows are left in place for a later
                    // read.
                    if (!readable) return; // unknown — keep the rows for the next read
                    var row = convs.FirstOrDefault(x => x.Id == conv);
                    if (row?.HandBack == null || row.HandBack.Count == 0) return;
                    var saved = row.HandBack;
                    row.HandBack = null;
                    // Rows are shown only once the cleared list is saved. If the save fails, they
                    // stay stored and come back next time instead of appearing twice.
                    if (SaveConversations(convs)) handBack.AddRange(saved);
                }, null);
            }
            catch { /* unreadable */ }
            if (handBack.Count > 0) Post("handBack", handBack);
        }

        private void RecordAnswer(string answer, JObject final = null, JObject meta = null)
        {
            answer = answer ?? string.Empty;
            // The receipt travels with the turn so a chat reopened later carries
            // the same one an answer that came back in the moment does.
            _history.Add(WithReceipt(new ConversationTurn("assistant", StoredAnswer(answer)), final, meta, _convId));
            // Only the last 16 turns are kept. At 17 turns, the first one is skipped.
            if (_history.Count > 16)
                _history = _history.Skip(_history.Count - 16).ToList();
            Persist();
        }

        /// <summary>
        /// Record an answer into its conversation — into the LIVE history when
        /// that conversation is still the open chat, otherwise straight into its
        /// stored copy.
        /// </summary>
        private void RecordAnswerFor(string conv, string answer, JObject final = null, JObject meta = null)
        {
            // The open chat records through the live list, which Persist then writes. Writing the
            // stored copy directly would be overwritten by the next Persist.
            if (conv == _convId) { RecordAnswer(answer, final, meta); return; }
            try
            {
                // One locked pass over the conversation's stored copy, under its own id.
                UnderStoreLock(() =>
                {
                    answer = answer ?? string.Empty;
                    var convs = LoadConversations(out var readable, out var trouble);
                    TellStore(trouble);
                    if (!readable) return; // nothing read — no list to save
                    var c = convs.FirstOrDefault(x => x.Id == conv); if (c == null) return;
                    var turns = (c.Turns ?? new List<ConversationTurn>()).ToList();
                    turns.Add(WithReceipt(new ConversationTurn("assistant", StoredAnswer(answer)), final, meta, conv));
                    // The same 16-turn bound as the live history, applied to the stored copy.
                    c.Turns = BoundTurns(turns.Count > 16 ? turns.Skip(turns.Count - 16).ToList() : turns);
                    c.UpdatedAt = NowMs();
                    // The stored order is kept here, and the list is capped at 50 like a regular
                    // save.
                    SaveConversations(convs.Take(50).ToList());
                }, null);
            }
            catch { /* unreadable */ }
        }

        private void Persist()
        {
            try
            {
                // The save's contents decided INSIDE the lock: `convs` here is one
                // snapshot of the file that other windows can rewrite between this
                // read and the write; `_history` is this window's own live list.
                UnderStoreLock(() =>
                {
                    // An empty live history is never stored, so a fresh chat with no turns does
                    // not appear in History.
                    if (_history.Count == 0) return;
                    var convs = LoadConversations(out var readable, out var trouble);
                    TellStore(trouble);
                    // Writing after a failed read would replace the whole file with just this
                    // chat.
                    if (!readable) return; // nothing read — nothing to save; the store must survive this save
                    var cur = convs.FirstOrDefault(c => c.Id == _convId);
                    var others = convs.Where(c => c.Id != _convId).ToList();
                    // A named chat keeps its title (a rename mid-run wins over
                    // first-message naming); the fallback skips a "[mode: plan]"
                    // preamble so the chat doesn't land in History under it.
                    bool keepName = cur != null && cur.Named && !string.IsNullOrWhiteSpace(cur.Title);
                    string title;
                    if (keepName) title = cur.Title;
                    else if (cur != null && !string.IsNullOrWhiteSpace(cur.Title)) title = cur.Title;
                    else
                    {
                        title = _history.FirstOrDefault(h => h.Role == "user")?.Text ?? "Chat";
                        if (title.StartsWith("[mode: plan]", StringComparison.Ordinal))
                        {
                            var nl = title.IndexOf("\n\n", StringComparison.Ordinal);
                            // The kept part still begins with the blank line. The whitespace
                            // collapse and trim below remove it. If nothing but whitespace follows
                            // the preamble, the preamble itself stays as the title.
                            if (nl >= 0 && !string.IsNullOrWhiteSpace(title.Substring(nl))) title = title.Substring(nl);
                        }
                        title = Regex.Replace(title, @"\s+", " ").Trim();
                        // Titles are cut to 60 characters, the same limit a rename uses.
                        if (title.Length > 60) title = title.Substring(0, 60);
                    }
                    // The current chat is reinserted at the front, so the list stays ordered by
                    // most recent save.
                    others.Insert(0, new StoredConversation { Id = _convId, Title = title, Turns = BoundTurns(_history), UpdatedAt = NowMs(), Named = keepName });
                    // At most 50 conversations are kept. With the current one at the front, the
                    // oldest beyond 50 are dropped.
                    SaveConversations(others.Take(50).ToList());
                }, null);
            }
            catch { /* unreadable */ }
        }

        // Says a store trouble once — the same line is not repeated until it clears.
        private void TellStore(string trouble)
        {
            // A clear read resets the remembered line, so the same trouble is said again if it
            // returns later.
            if (trouble == null) { _storeLineSaid = null; return; }
            if (trouble == _storeLineSaid) return;
            _storeLineSaid = trouble;
            Post("notice", trouble, false);
        }

        // Delivers the trouble kept for the next moment it can be said.
        private void SayStoreLine()
        {
            string line = _storeLine;
            // Taken and cleared before saying, so a line is delivered at most once.
            _storeLine = null;
            TellStore(line);
        }

        // ── conversation store (%LOCALAPPDATA%\BrariBex\conversations\<key>.json) ──

        private string ConvPath => _storeKey == null ? null : Path.Combine(StoreDir, "conversations", _storeKey + ".json");

        // Reads the stored conversations; `writable` is false when the file could
        // not be read or kept, and `trouble` says what went wrong.
        private List<StoredConversation> LoadConversations(out bool writable, out string trouble, string path = null)
        {
            writable = true;
            trouble = null;
            var result = new List<StoredConversation>();
            string p = path ?? ConvPath;
            // A missing file means no chats yet. It returns empty and stays writable so the first
            // save can create it.
            if (p == null || !File.Exists(p)) return result;
            byte[] raw;
            try { raw = File.ReadAllBytes(p); }
            catch (Exception) // the file exists, so this is not "no chats yet" — it is a held lock (another window mid-save, or antivirus)
            {
                writable = false;
                trouble = "Your saved conversations could not be read just now — another Visual Studio window may be saving them. "
                    + "They are left as they are; this chat is saved once they can be read.";
                return result;
            }
            // `raw` is what gets preserved; the text is decoded once from it
            // (a UTF-8 BOM is dropped).
            string text;
            // detectEncodingFromByteOrderMarks is on, so a BOM written by another tool does not
            // reach the JSON parser.
            using (var reader = new StreamReader(new MemoryStream(raw), Encoding.UTF8, true)) text = reader.ReadToEnd();
            // A blank file reads as an empty list, not as damage.
            if (string.IsNullOrWhiteSpace(text)) return result;
            JArray array = null;
            try
            {
                // Dates stay as strings so a value shaped like a date is not reparsed and
                // reformatted on the way back.
                array = JsonConvert.DeserializeObject<JToken>(text,
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JArray;
            }
            catch (Exception) { }
            int damaged = 0;
            // -1 marks a file that is not a JSON array at all, as opposed to a count of bad rows
            // inside one.
            if (array == null) damaged = -1; // not even an array — the whole file is unusable
            else foreach (var token in array)
                {
                    try
                    {
                        // A token that is not an object, or cannot convert, counts as one damaged
                        // row. The readable rows are still returned.
                        var conv = token.Type == JTokenType.Object ? token.ToObject<StoredConversation>() : null;
                        if (conv != null) result.Add(conv);
                        else damaged++;
                    }
                    catch (Exception) { damaged++; }
                }
            if (damaged == 0) return result;
            // Preserve exactly what was there first, under a name that tells every
            // distinct file apart, before any later save writes the readable rows back.
            var salvage = Path.Combine(Path.GetDirectoryName(p), "salvaged",
                Path.GetFileNameWithoutExtension(p) + "-" + HashKey(Convert.ToBase64String(raw)) + ".json");
            string preserve = null; // written through a sibling + Move: no torn, empty copy
            try
            {
                // An existing salvage copy already holds these exact bytes, so nothing is
                // rewritten.
                if (!File.Exists(salvage))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(salvage));
                    preserve = salvage + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.WriteAllBytes(preserve, raw);
                    File.Move(preserve, salvage);
                    preserve = null;
                }
            }
            catch (Exception) { } // the conversations that could be read still are
            finally { if (preserve != null) try { File.Delete(preserve); } catch { } }
            string lost = damaged < 0 ? "Your saved conversations"
                : damaged == 1 ? "One saved conversation"
                : damaged + " saved conversations";
            // Checked after the attempt, so a copy kept by an earlier read counts as kept. Only
            // when no copy exists is the file refused for writing, because a save would then
            // overwrite the unreadable rows with no backup.
            if (!File.Exists(salvage))
            {
                // The copy could not be kept, so the file is the only one and is left
                // exactly as it is until it can be.
                writable = false;
                trouble = lost + " could not be read, and a copy of the file could not be kept, so it is left as it is; "
                    + "this chat is saved once it can be.";
                return result;
            }
            trouble = damaged < 0
                ? "Your saved conversations could not be read. The file is kept as it was, at " + salvage + "; chats from here on are saved as usual."
                : lost + " could not be read and " + (damaged == 1 ? "is" : "are") + " left out. The file is kept as it was, at " + salvage + ".";
            return result;
        }

        /// <summary>
        /// Write the list through a temp file. A failure is logged and said once
        /// (until a later save succeeds again). Returns whether the write landed.
        /// </summary>
        private bool SaveConversations(List<StoredConversation> convs, string path = null)
        {
            string tmp = null;
            try
            {
                string p = path ?? ConvPath;
                // With no account there is no path. Reporting success keeps callers from treating
                // this as a failed save.
                if (p == null) return true; // no account — nothing is kept anyway
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                tmp = p + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(convs));
                // File.Replace needs an existing destination and File.Move needs an absent one,
                // hence the split. Either way, readers see the old file or the whole new one,
                // never a partial write.
                if (File.Exists(p)) File.Replace(tmp, p, null); else File.Move(tmp, p);
                tmp = null;
                // Cleared on success so the next failure posts its notice again, not only the
                // first ever.
                _saveFailSaid = false; // the next save that fails is worth another line
                return true;
            }
            catch (Exception e)
            {
                Log.Write("store: the conversations could not be saved: " + e.GetType().Name);
                if (!_saveFailSaid) { _saveFailSaid = true; Post("notice", SaveFailedLine, false); }
                return false;
            }
            finally { if (tmp != null) try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// The whole read-modify-write, under a cross-PROCESS lock when there is a
        /// store path, so two Visual Studio windows do not overwrite each other's
        /// saves. The lock is a second file held open with FileShare.None; closing
        /// it is the release. After five seconds of waiting the body runs without it.
        /// </summary>
        private T UnderStoreLock<T>(Func<T> body, string path = null)
        {
            FileStream held = null;
            try
            {
                string key = path ?? ConvPath;
                if (key != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(key));
                    var until = DateTime.UtcNow.AddSeconds(5);
                    while (held == null)
                    {
                        // Only an IOException is retried, and only until the five-second deadline.
                        // After that the filter no longer matches, the exception reaches the outer
                        // catch, and the body runs unlocked.
                        try { held = new FileStream(key + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                        catch (IOException) when (DateTime.UtcNow < until) { Thread.Sleep(20); }
                    }
                }
            }
            catch (Exception) { /* hold without it */ }
            // The body runs whether or not the lock was taken. Disposing the stream is the
            // release.
            try { return body(); }
            finally { held?.Dispose(); }
        }

        private void UnderStoreLock(Action body, string path = null)
        {
            // Adapts an action to the generic form so both share one lock path.
            UnderStoreLock(() => { body(); return true; }, path);
        }

        // Renew the token when it is close to expiry. The call is single-flight:
        // a second refresh of the same rotated token would fail.
        private Task EnsureFreshTokenAsync()
        {
            lock (_renewalGate)
            {
                // A renewal still in flight is shared by every caller. Starting a second one would
                // present the same token twice after the first has rotated it.
                if (_renewal == null || _renewal.IsCompleted)
                    _renewal = RenewIfNearExpiryAsync();
                return _renewal;
            }
        }

        private async Task RenewIfNearExpiryAsync()
        {
            string token = TokenStore.Get();
            if (string.IsNullOrEmpty(token)) return;
            long exp = TokenExpMs(token);
            long now = NowMs();
            // Renews only inside the last two hours before expiry (7200000 ms). If the token
            // expires in 90 minutes, it renews; in 3 hours, it skips. A token already expired, or
            // with no readable expiry (exp <= 0), is left alone rather than sent for refresh.
            if (exp <= 0 || exp <= now || exp - now >= 7200000L) return;
            try
            {
                _client.SetToken(token);
                // The client is pointed at the old token first so the refresh call carries it.
                string fresh = await _client.RefreshAsync(token);
                // Adopt and persist ONLY while `token` is STILL the live token:
                // a store that already moved on (a sign-out, or another sign-in)
                // is left as it is.
                if (!string.IsNullOrEmpty(fresh) && TokenStore.Get() == token)
                {
                    TokenStore.Set(fresh);
                    _client.SetToken(fresh);
                }
            }
            catch { /* keep the (nearly expired) token */ }
        }
        // ── sealed requests ──────────────────────────────────────────────
        // The box's public key, fetched once per backend. A box that does not
        // sign (or returns no key) yields a non-signing key when no key id is pinned;
        // a pinned key id that does not match, or a failed fetch, yields null and
        // the caller refuses.
        private async Task<BoxKey> EnsureBoxKeyAsync()
        {
            // Cached per backend: refetched when the backend changed. On failure
            // the key is null and the caller REFUSES to send.
            string current = _client != null ? _client.BaseUrl : string.Empty;
            // The cache is keyed by the exact base URL. Switching backend forces a refetch.
            if (_boxKey != null && string.Equals(_boxKeyFor, current, StringComparison.Ordinal)) return _boxKey;
            _boxKey = null;
            _boxKeyFor = current;
            try
            {
                var pk = await _client.BoxPubkeyAsync();
                string pin = ((await GetOptionsAsync()).PinnedKeyId ?? string.Empty).Trim();
                // With a pin, a box that does not sign matches no pin either — REFUSE.
                if (pk == null || !pk.Signing || string.IsNullOrEmpty(pk.PublicPem) || string.IsNullOrEmpty(pk.KeyId))
                    return pin.Length > 0 ? null : _boxKey = new BoxKey { Signing = false };
                // A pin mismatch is not cached. The backend stays recorded, but with _boxKey still
                // null the next call fetches again.
                if (pin.Length > 0 && pin != pk.KeyId) return null; // mismatch — REFUSE
                return _boxKey = new BoxKey { Signing = true, KeyId = pk.KeyId, PublicPem = pk.PublicPem };
            }
            catch { return null; /* caller refuses */ }
        }

        private async Task<bool> ConfirmWriteAsync(JObject call)
        {
            string name = (string)call["name"] ?? "write_file";
            JObject args = call["arguments"] as JObject ?? new JObject();
            string rel = (string)args["path"] ?? string.Empty;
            // A write with no path gets the general tool confirmation instead of a diff.
            if (string.IsNullOrEmpty(rel)) return await ConfirmToolAsync(name, args);
            var ws = await SafeWorkspaceAsync();
            string target = ResolvePath(ws?.Root, rel);
            string relLabel = RelativeTo(ws?.Root, target);
            // Whether the target exists decides the wording (Create vs Apply changes) and how the
            // diff opens.
            bool isNew = !File.Exists(target);
            if (name == "apply_patch")
            {
                string patch = (string)args["patch"] ?? string.Empty;
                // The preview is capped at 1500 characters so the message box stays usable.
                string preview = patch.Length > 1500 ? patch.Substring(0, 1500) + "\n…" : patch;
                return await ConfirmModalAsync("Apply patch to " + relLabel + "?",
                    "Ask mode confirms every file write. Review the patch below, then Accept to apply it or Cancel to skip.\n\n" + preview,
                    OLEMSGICON.OLEMSGICON_QUERY);
            }
            // If the diff fails to open, the confirmation still follows. The user can still
            // refuse.
            try { await OpenDiffAsync(target, (string)args["content"] ?? string.Empty, isNew); } catch { }
            string kind = isNew ? "Create" : "Apply changes to";
            return await ConfirmModalAsync(kind + " " + relLabel + "?",
                "Ask mode confirms every file write. The proposed change opened as a diff in the editor — Accept to write it, or Cancel to skip.",
                OLEMSGICON.OLEMSGICON_QUERY);
        }

        private async Task<bool> ConfirmToolAsync(string name, JObject args)
        {
            string detail = name == "run_shell" || name == "run_tests" ? ((string)args?["command"] ?? (name == "run_tests" ? "(auto-detect test command)" : "(no command)"))
                : name == "git_commit" ? ((string)args?["message"] ?? string.Empty)
                : ((string)args?["path"] ?? string.Empty);
            // Unless add_all is explicitly false, the commit stages everything. The porcelain
            // listing shows what that will include.
            if (name == "git_commit" && !(args?["add_all"]?.Type == JTokenType.Boolean && !(bool)args["add_all"]))
            {
                var ws = await SafeWorkspaceAsync();
                string repo = await GitPorcelainAsync(!string.IsNullOrEmpty(ws?.Root) ? ws.Root : Directory.GetCurrentDirectory());
                detail = "\"" + detail + "\"\n\nStages + commits ALL current changes:\n" + (string.IsNullOrEmpty(repo) ? "(nothing to commit?)" : repo);
            }
            return await ConfirmModalAsync("Run " + name + " on your machine?",
                string.IsNullOrEmpty(detail) ? "(no detail)" : detail, OLEMSGICON.OLEMSGICON_WARNING);
        }

        private async Task<bool> ConfirmModalAsync(string question, string detail, OLEMSGICON icon)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            string msg = string.IsNullOrEmpty(detail) ? question : question + "\n\n" + detail;
            // Cancel is the default button, so pressing Enter declines.
            return VsShellUtilities.ShowMessageBox(_pkg, msg, "BrariBex",
                icon, OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_SECOND) == NativeIdOk;
        }

        private async Task NotifyAsync(string text, OLEMSGICON icon)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            VsShellUtilities.ShowMessageBox(_pkg, text, "BrariBex",
                icon, OLEMSGBUTTON.OLEMSGBUTTON_OK, OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

    }
}

/*
 * Implements the editor's annotation, bibliography, backlink and dictation commands, plus
 * disposal. Annotation commands read the current selection through the GetSelectionBounds
 * delegate, build an annotation with _annotationCommands, store it through PersistAnnotationAsync
 * to get its Id, then update the Annotations collection and raise AnnotationsUpdated so the view
 * redraws. Text edits reported by the view shift the stored ranges and write moved or deleted
 * ranges back to _annotationRepo. Backlink loading finds the workspace that contains the active
 * file and remembers its root in _backlinkWorkspaceRoot, which OpenBacklink later uses to resolve
 * relative paths. Dictation results arrive on another thread and are sent to the UI thread before
 * being turned into caret edits.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Entities;
using TorreTix.Data.Services;
using TorreTix.UI.Services;
using TorreTix.UI.Views;

namespace TorreTix.UI.ViewModels
{
    /// <summary>
    /// Main ViewModel for the editor window. Manages tabs, toolbar, and document operations.
    /// </summary>
    public partial class EditorViewModel : ObservableObject, IDisposable
    {


        /// <summary>
        /// Does nothing when there is no selection delegate, no selection or an empty one. The
        /// annotation is stored first, and the record copy with the returned Id is what goes into
        /// the list, so later resolve or delete calls can match it by Id.
        /// </summary>
        [RelayCommand]
        private async Task MarkSelectionAsInsert()
        {
            var sel = GetSelectionBounds?.Invoke();
            if (sel == null || sel.Value.Length <= 0) return;

            var ann = _annotationCommands.MarkSelectionAsInsertion(sel.Value.Start, sel.Value.Length, sel.Value.Text, AnnotationAuthor);
            int id = await PersistAnnotationAsync(ann);
            ann = ann with { Id = id };
            Annotations.Add(ann);
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Follows the same order as the insertion command: check the selection, build, persist,
        /// copy in the Id, add, then notify the view.
        /// </summary>
        [RelayCommand]
        private async Task MarkSelectionAsDelete()
        {
            var sel = GetSelectionBounds?.Invoke();
            if (sel == null || sel.Value.Length <= 0) return;

            var ann = _annotationCommands.MarkSelectionAsDeletion(sel.Value.Start, sel.Value.Length, sel.Value.Text, AnnotationAuthor);
            int id = await PersistAnnotationAsync(ann);
            ann = ann with { Id = id };
            Annotations.Add(ann);
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The text passed to the command wins; if it is blank, the user is prompted. A blank or
        /// cancelled prompt aborts before anything is created or stored.
        /// </summary>
        [RelayCommand]
        private async Task AddCommentToSelection(string commentTextArg)
        {
            var sel = GetSelectionBounds?.Invoke();
            if (sel == null || sel.Value.Length <= 0) return;

            string text = !string.IsNullOrWhiteSpace(commentTextArg)
                ? commentTextArg
                : (PromptForCommentText?.Invoke() ?? string.Empty);
            if (string.IsNullOrWhiteSpace(text)) return;

            var ann = _annotationCommands.AddCommentToSelection(sel.Value.Start, sel.Value.Length, text, AnnotationAuthor);
            int id = await PersistAnnotationAsync(ann);
            ann = ann with { Id = id };
            Annotations.Add(ann);
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Toggles IsResolved, so the same command both resolves and reopens. Annotations are
        /// matched by Id, not by reference, because the list holds record copies.
        /// </summary>
        [RelayCommand]
        private async Task ResolveAnnotation(EditorAnnotation? ann)
        {
            if (ann == null) return;

            // If the annotation is no longer in the list, nothing is toggled or stored.
            int idx = -1;
            for (int i = 0; i < Annotations.Count; i++)
            {
                if (Annotations[i].Id == ann.Id) { idx = i; break; }
            }
            if (idx < 0) return;

            var resolved = ann with { IsResolved = !ann.IsResolved };

            // The repository is updated before the list. If it fails, the error is shown and the
            // return leaves the visible list unchanged, so the view and the stored state stay in
            // step.
            if (_annotationRepo != null)
            {
                try
                {
                    await _annotationRepo.ResolveAsync(ann.Id, resolved.IsResolved);
                }
                catch (Exception ex)
                {
                    _dialogService?.ShowError($"Failed to update annotation: {ex.Message}", "Error");
                    return;
                }
            }

            // When the panel hides resolved annotations, resolving removes the row from view
            // immediately instead of leaving a strikethrough/muted entry. Unresolving (or any
            // resolve action when ShowResolvedAnnotations=true) just updates the flag.
            if (resolved.IsResolved && !ShowResolvedAnnotations)
            {
                Annotations.RemoveAt(idx);
            }
            else
            {
                Annotations[idx] = resolved;
            }
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unlike resolve, the row is removed from the list before the repository call. If deletion
        /// fails, an error is shown but the row stays gone, and the view is notified either way.
        /// Only the first row with a matching Id is removed.
        /// </summary>
        [RelayCommand]
        private async Task DeleteAnnotation(EditorAnnotation? ann)
        {
            if (ann == null) return;
            for (int i = Annotations.Count - 1; i >= 0; i--)
            {
                if (Annotations[i].Id == ann.Id) { Annotations.RemoveAt(i); break; }
            }
            if (_annotationRepo != null)
            {
                try { await _annotationRepo.DeleteAsync(ann.Id); }
                catch (Exception ex) { _dialogService?.ShowError($"Failed to delete annotation: {ex.Message}", "Error"); }
            }
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Zero-length ranges are skipped, since there would be no text to select. The view handles
        /// the event and moves to the range.
        /// </summary>
        [RelayCommand]
        private void JumpToAnnotation(EditorAnnotation? ann)
        {
            if (ann == null || ann.RangeLength <= 0) return;
            JumpToAnnotationRequested?.Invoke(this, (ann.RangeStart, ann.RangeLength));
        }

        [RelayCommand]
        private void ToggleAnnotationsPanel()
        {
            // Closes the side panel when it already shows annotations; otherwise switches it
            // to annotations mode.
            if (SidePanel.IsVisible && SidePanel.Mode == SidePanelMode.Annotations)
                SidePanel.CloseCommand.Execute(null);
            else
                SidePanel.ShowAnnotationsCommand.Execute(null);
        }

        [RelayCommand]
        private void OpenBibliographyManager()
        {
            BibliographyManagerRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Inserts a <c>[@key]</c> Pandoc-style citation at the editor caret.</summary>
        [RelayCommand]
        private void InsertCitation(string? citeKey)
        {
            if (string.IsNullOrWhiteSpace(citeKey))
            {
                // No key supplied - fall back to opening the manager so the user can pick one.
                InsertCitationRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            PendingInsertText = $"[@{citeKey.Trim()}]";
        }

        /// <summary>
        /// Builds a fresh BibliographyManagerViewModel bound to the bibliography repository.
        /// Returns null when no bibliography repository is wired.
        /// </summary>
        public BibliographyManagerViewModel? CreateBibliographyManagerViewModel()
        {
            // Each call builds a new view model over the same repository and file dialog service.
            if (_bibRepo is null) return null;
            return new BibliographyManagerViewModel(_bibRepo, _fileDialogService);
        }

        /// <summary>
        /// Loads the combined bibliography as the in-memory shape used for export.
        /// Returns empty when no repository is wired or loading fails.
        /// </summary>
        public async Task<IReadOnlyList<BibEntry>> LoadBibliographyForExportAsync()
        {
            if (_bibRepo is null) return Array.Empty<BibEntry>();
            try
            {
                var entities = await _bibRepo.GetCombinedForDocumentAsync(default);
                return entities.Select(BibliographyRepository.EntityToBib).ToList();
            }
            catch
            {
                return Array.Empty<BibEntry>();
            }
        }

        /// <summary>
        /// Adjusts annotation ranges in response to a text change in the active document. The view
        /// passes the earliest change offset and the net characters added/removed; this updates
        /// each annotation's range so the margin indicators stay aligned with the right text.
        /// </summary>
        public async Task OnTextChangedAdjustAnnotationsAsync(int changeStart, int charsAdded, int charsRemoved)
        {
            if (Annotations.Count == 0) return;

            // The service works on a copy. Its result is read by position against this snapshot,
            // so the moved check below relies on it keeping the same order and count.
            var snapshot = Annotations.ToList();
            var adjusted = _annotationService.AdjustRangesForTextChange(snapshot, changeStart, charsAdded, charsRemoved);

            // The list is rebuilt from the adjusted results. A negative RangeLength means the
            // service marked the annotation for deletion, so it is dropped from view and queued
            // for removal from storage.
            Annotations.Clear();
            var toDelete = new List<int>();
            var moved = new List<EditorAnnotation>();
            for (int i = 0; i < adjusted.Count; i++)
            {
                var ann = adjusted[i];
                if (ann.RangeLength < 0)
                {
                    toDelete.Add(ann.Id);
                    continue;
                }
                Annotations.Add(ann);
                // Only annotations whose start or length actually changed are written back.
                // Annotations with an Id of zero or less are not written back.
                if (_annotationRepo != null && ann.Id > 0 &&
                    (ann.RangeStart != snapshot[i].RangeStart || ann.RangeLength != snapshot[i].RangeLength))
                {
                    moved.Add(ann);
                }
            }
            // The view is notified before the repository writes, so margin indicators move at once
            // even though storage lags behind.
            AnnotationsUpdated?.Invoke(this, EventArgs.Empty);

            // Each write has its own try, so one failed update or delete is logged and the rest
            // still run.
            if (_annotationRepo != null)
            {
                foreach (var ann in moved)
                {
                    try { await _annotationRepo.UpdateRangeAsync(ann.Id, ann.RangeStart, ann.RangeLength); }
                    catch (Exception ex) { TorreTix.Core.Logging.FileLogger.LogError(ex, "EditorViewModel.OnTextChangedAdjustAnnotationsAsync"); }
                }
                foreach (int id in toDelete)
                {
                    try { await _annotationRepo.DeleteAsync(id); }
                    catch (Exception ex) { TorreTix.Core.Logging.FileLogger.LogError(ex, "EditorViewModel.OnTextChangedAdjustAnnotationsAsync"); }
                }
            }
        }

        /// <summary>Command that opens backlinks panel for the active tab.</summary>
        [RelayCommand]
        private async Task OpenBacklinksPanel()
        {
            // The panel switches to backlinks mode and is shown before loading starts, so it
            // appears even if loading finds nothing.
            SidePanel.Mode = SidePanelMode.Backlinks;
            SidePanel.IsVisible = true;
            await LoadBacklinksForActiveTabAsync();
        }

        /// <summary>
        /// Loads incoming backlinks for the currently-active tab and populates
        /// IncomingBacklinks. Resolves the workspace by walking workspaces for one whose
        /// root contains the active file's full path. Any error leaves the panel empty
        /// rather than surfacing a dialog: the panel's empty state covers that case.
        /// </summary>
        public async Task LoadBacklinksForActiveTabAsync()
        {
            // The list and count are cleared first, so every early return leaves an empty panel.
            // The tab is captured here so the result can be dropped if the user switches tabs
            // while the lookup is awaited.
            IncomingBacklinks.Clear();
            IncomingBacklinkCount = 0;
            var tab = SelectedTab;

            if (_backlinkRepo is null) return;
            var docPath = SelectedTab?.Document?.FilePath;
            if (docPath is null || docPath.Length == 0) return;

            // Backlinks are looked up by the file name without its extension.
            string fileName = Path.GetFileNameWithoutExtension(docPath);
            if (string.IsNullOrEmpty(fileName)) return;

            // A workspace Id of 0 means no workspace was found; the check after the loop relies on
            // this.
            int workspaceId = 0;
            if (_workspaceRepo is not null)
            {
                try
                {
                    var workspaces = await _workspaceRepo.GetAllAsync();
                    foreach (var ws in workspaces)
                    {
                        if (string.IsNullOrEmpty(ws.RootPath)) continue;
                        // Both paths are normalized to forward slashes, and the root loses any
                        // trailing slash. Example: root "C:\Notes\" becomes "C:/Notes" and the
                        // file "C:\Notes\a\b.md" becomes "C:/Notes/a/b.md". Adding "/" before the
                        // prefix test stops "C:/Notes2/x.md" from matching. The comparison ignores
                        // case, and the first workspace that matches wins.
                        var rootNorm = ws.RootPath.Replace('\\', '/').TrimEnd('/');
                        var pathNorm = docPath.Replace('\\', '/');
                        if (pathNorm.StartsWith(rootNorm + "/", StringComparison.OrdinalIgnoreCase))
                        {
                            workspaceId = ws.Id;
                            // Stored for OpenBacklink, whose source paths are relative to this
                            // root.
                            _backlinkWorkspaceRoot = ws.RootPath;
                            break;
                        }
                    }
                }
                catch
                {
                    // Workspace lookup is best-effort; without a workspace no backlinks are loaded.
                }
            }

            if (workspaceId == 0) return;

            try
            {
                var rows = await _backlinkRepo.GetIncomingAsync(workspaceId, fileName);
                // The result is dropped when the selected tab changed during the await, so a slow
                // lookup cannot fill the panel with another file's backlinks.
                if (SelectedTab != tab) return; // another tab was selected meanwhile
                foreach (var b in rows)
                {
                    IncomingBacklinks.Add(b);
                }
                IncomingBacklinkCount = IncomingBacklinks.Count;
            }
            catch
            {
                // Database errors are non-fatal: an empty list is the right failure mode.
            }
        }

        private string? _backlinkWorkspaceRoot;

        /// <summary>Opens the document an incoming backlink comes from; its path is relative to the workspace root.</summary>
        [RelayCommand]
        private async Task OpenBacklink(BacklinkEntity? link)
        {
            // Does nothing until a backlink load has found a workspace root, because the link's
            // path cannot be resolved without one.
            if (link is null || _backlinkWorkspaceRoot is null) return;
            await OpenFileFromPath(Path.Combine(_backlinkWorkspaceRoot, link.SourceFilePath));
        }

        /// <summary>
        /// Acts as a toggle: it stops when listening, and otherwise starts. An unavailable service
        /// only updates the flags and status text.
        /// </summary>
        [RelayCommand]
        private void ToggleDictation()
        {
            if (_dictationService == null)
            {
                return;
            }

            if (!_dictationService.IsAvailable)
            {
                IsDictationAvailable = false;
                DictationStatusText = "Dictation unavailable on this machine.";
                return;
            }

            if (_dictationService.IsListening)
            {
                _dictationService.Stop();
                IsDictating = false;
                DictationStatusText = string.Empty;
                return;
            }

            // The flag makes sure the handlers are added only once, even if dictation is started
            // and stopped many times.
            if (!_dictationHandlerAttached)
            {
                _dictationService.TextRecognized += OnDictationTextRecognized;
                _dictationService.Started += (_, _) => IsDictating = true;
                _dictationService.Stopped += (_, _) =>
                {
                    IsDictating = false;
                    DictationStatusText = string.Empty;
                };
                _dictationHandlerAttached = true;
            }

            _dictationService.Start();
            // Flags are read back from the service after Start rather than set to true, so a start
            // that does not begin listening leaves IsDictating false.
            IsDictating = _dictationService.IsListening;
            IsDictationAvailable = _dictationService.IsAvailable;
            DictationStatusText = IsDictating ? "Listening..." : string.Empty;
        }

        private void OnDictationTextRecognized(object? sender, DictationTextEventArgs e)
        {
            // The recognizer raises results on its own thread; the editor is edited on the UI thread.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // When there is no current Application, dispatcher is null and the handler runs on the
            // calling thread. Otherwise it posts itself to the UI thread and returns, and the
            // second call passes this check.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(() => OnDictationTextRecognized(sender, e));
                return;
            }

            // Interim results only update the status line, for example "... hello wor"; nothing is
            // inserted until the result is final.
            if (!e.IsFinal)
            {
                DictationStatusText = string.IsNullOrWhiteSpace(e.Text)
                    ? "Listening..."
                    : $"... {e.Text}";
                return;
            }

            DictationStatusText = "Listening...";
            // The parser turns the final phrase into either text or a command. Inserted text and
            // punctuation get a trailing space so the next phrase does not join onto the previous
            // word.
            var action = DictationCommandParser.Parse(e.Text);
            switch (action.Kind)
            {
                case DictationActionKind.InsertText:
                    if (!string.IsNullOrEmpty(action.Text))
                    {
                        InsertAtCaret?.Invoke(action.Text + " ");
                    }
                    break;
                case DictationActionKind.NewParagraph:
                    InsertAtCaret?.Invoke(Environment.NewLine + Environment.NewLine);
                    break;
                case DictationActionKind.Backspace:
                    BackspaceAtCaret?.Invoke();
                    break;
                case DictationActionKind.Period:
                    InsertAtCaret?.Invoke(". ");
                    break;
                case DictationActionKind.Comma:
                    InsertAtCaret?.Invoke(", ");
                    break;
                case DictationActionKind.QuestionMark:
                    InsertAtCaret?.Invoke("? ");
                    break;
                case DictationActionKind.Stop:
                    // A spoken stop command acts only while listening, and resets the same state
                    // as the toggle's stop branch.
                    if (_dictationService?.IsListening == true)
                    {
                        _dictationService.Stop();
                        IsDictating = false;
                        DictationStatusText = string.Empty;
                    }
                    break;
            }
        }

        /// <summary>
        /// Refreshes IsDictationAvailable from the service as a side effect; with no service it
        /// returns false and leaves the flag as it is.
        /// </summary>
        public bool TestDictationAvailability()
        {
            if (_dictationService == null)
            {
                return false;
            }

            IsDictationAvailable = _dictationService.IsAvailable;
            return IsDictationAvailable;
        }

        public void Dispose()
        {
            // Makes Dispose safe to call more than once; the flag is set before any cleanup runs.
            if (_disposed) return;
            _disposed = true;

            // Each cleanup group has its own empty catch, so a failure in one step does not skip
            // the later ones.
            try
            {
                _statsTimer?.Stop();
                _spellCheckTimer?.Stop();
                _languageToolTimer?.Stop();
                _sessionTimer?.Stop();
            }
            catch { }

            try
            {
                // The token source is cancelled before it is disposed, so any pending LanguageTool
                // work is signalled to stop.
                _languageToolCts?.Cancel();
                _languageToolCts?.Dispose();
            }
            catch { }

            try
            {
                AnnotationsPanel?.Dispose();
            }
            catch { }

            try
            {
                if (_dictationService is not null)
                {
                    // The recognition handler is removed before the service is disposed, so no
                    // late result reaches this view model.
                    _dictationService.TextRecognized -= OnDictationTextRecognized;
                    _dictationService.Dispose();
                }
            }
            catch { }
        }
    }
}

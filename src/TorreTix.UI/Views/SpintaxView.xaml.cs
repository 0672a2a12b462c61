/*
 * Code-behind for a spintax editor built on AvalonEdit. On the first Loaded it installs the
 * colorizer, bracket highlighter, error marker and folding. It then subscribes to the view model's
 * property and diagnostics changes, and drops those subscriptions again on Unloaded. Typed text
 * flows into SpintaxText and refreshes folds, and changes to the diagnostics repaint the error
 * markers. PendingImportText works as a one-shot slot that is moved into the editor and then
 * cleared. The preview and batch toggles follow IsBatchMode.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TorreTix.Editor.Spintax;
using TorreTix.UI.ViewModels;
using System.Linq;

namespace TorreTix.UI.Views
{
    public partial class SpintaxView : UserControl
    {
        /// <summary>
        /// Declared non-null but assigned only in InitializeEditor; OnDiagnosticsChanged checks it
        /// for null before use.
        /// </summary>
        private SpintaxErrorMarker _errorMarker = null!;
        private ICSharpCode.AvalonEdit.Folding.FoldingManager? _foldingManager;
        private readonly SpintaxFoldingStrategy _foldingStrategy = new();
        /// <summary>
        /// Loaded can fire more than once in WPF, and renderers and the text handler must be added
        /// only once, so this flag guards InitializeEditor.
        /// </summary>
        private bool _editorInitialized;

        public SpintaxView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
            // Removing the view model handlers here means the next Loaded can subscribe again
            // without doubling them; the editor's own handler stays because it was added only
            // once.
            this.Unloaded += (_, _) =>
            {
                if (ViewModel == null) return;
                ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
                ViewModel.Diagnostics.CollectionChanged -= OnDiagnosticsChanged;
            };
        }

        private SpintaxViewModel? ViewModel => DataContext as SpintaxViewModel;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            InitializeEditor();

            if (ViewModel != null)
            {
                ViewModel.PropertyChanged += OnViewModelPropertyChanged;
                ViewModel.Diagnostics.CollectionChanged += OnDiagnosticsChanged;
            }

            // Pull in any text that arrived while the Spintax tab wasn't loaded yet.
            ApplyPendingImport();
            // Called after the import so the toggles match the current IsBatchMode.
            SyncModeToggles();
        }

        // The VM also switches to batch mode itself (variable rows), so the toggles follow IsBatchMode.
        private void SyncModeToggles()
        {
            var batch = ViewModel?.IsBatchMode == true;
            TogglePreview.IsChecked = !batch;
            ToggleBatch.IsChecked = batch;
        }

        private void InitializeEditor()
        {
            if (_editorInitialized) return;
            _editorInitialized = true;

            var textEditor = SpintaxEditor.GetTextEditor();

            // Add spintax colorizer
            textEditor.TextArea.TextView.LineTransformers.Add(new SpintaxColorizer());

            // Add bracket highlighter
            var bracketHighlighter = new SpintaxBracketHighlighter(textEditor);
            textEditor.TextArea.TextView.BackgroundRenderers.Add(bracketHighlighter);

            // Add error marker
            _errorMarker = new SpintaxErrorMarker(textEditor.Document);
            textEditor.TextArea.TextView.BackgroundRenderers.Add(_errorMarker);

            // Install custom folding
            _foldingManager = ICSharpCode.AvalonEdit.Folding.FoldingManager.Install(textEditor.TextArea);

            // Subscribe to text changes
            SpintaxEditor.TextContentChanged += OnSpintaxEditorTextChanged;

            // Configure editor
            textEditor.ShowLineNumbers = true;
            textEditor.WordWrap = true;

            // Focus the editor
            SpintaxEditor.FocusEditor();
        }

        private void OnSpintaxEditorTextChanged(object? sender, EventArgs e)
        {
            // When the user types in the editor, sync the text to the ViewModel
            if (ViewModel == null) return;
            // This is the only place where editor text flows into the view model; text going back
            // the other way is set directly in ApplyPendingImport and
            // ExampleDropdown_SelectionChanged.
            ViewModel.SpintaxText = SpintaxEditor.Text;

            // Update foldings
            if (_foldingManager != null)
            {
                // The folds for the whole document are rebuilt on every text change.
                _foldingStrategy.UpdateFoldings(_foldingManager, SpintaxEditor.GetTextEditor().Document);
            }
        }

        // The VM re-parses after its debounce; redraw the error markers when its diagnostics change.
        private void OnDiagnosticsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Diagnostics may change before the editor is set up, while _errorMarker is still
            // unassigned.
            if (_errorMarker == null || ViewModel == null) return;
            _errorMarker.UpdateDiagnostics(ViewModel.Diagnostics.ToList());
            // The document text hasn't changed, so the Selection layer is invalidated to make
            // renderers drawn on it repaint with the new diagnostics.
            SpintaxEditor.GetTextEditor().TextArea.TextView.InvalidateLayer(ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection);
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(SpintaxViewModel.PendingImportText):
                    ApplyPendingImport();
                    break;
                case nameof(SpintaxViewModel.IsBatchMode):
                    SyncModeToggles();
                    break;
                case nameof(SpintaxViewModel.ErrorCount):
                    // Surface the diagnostics whenever there are errors.
                    if (ViewModel != null && ViewModel.ErrorCount > 0)
                        ViewModel.ShowDiagnostics = true;
                    break;
            }
        }

        /// <summary>
        /// Applies a requested text import to the editor and the ViewModel, then clears the
        /// pending slot. No-op when nothing is pending.
        /// </summary>
        private void ApplyPendingImport()
        {
            var text = ViewModel?.PendingImportText;
            if (text == null) return;
            // The slot is cleared before the editor is written, so the same text isn't applied
            // twice if a PropertyChanged for the cleared slot comes back into this method, which
            // then finds null and returns.
            ViewModel!.PendingImportText = null;
            SpintaxEditor.Text = text;
            SpintaxEditor.FocusEditor();
        }

        private void TogglePreview_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null) ViewModel.IsBatchMode = false;
            // Both toggles are set explicitly, so the pair stays exclusive even when there is no
            // view model.
            TogglePreview.IsChecked = true;
            ToggleBatch.IsChecked = false;
        }

        private void ToggleBatch_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null) ViewModel.IsBatchMode = true;
            TogglePreview.IsChecked = false;
            ToggleBatch.IsChecked = true;
        }

        private void AiGenerateSpintax_Click(object sender, RoutedEventArgs e) => ViewModel?.AiGenerateSpintaxCommand.Execute(null);
        private void AiCancel_Click(object sender, RoutedEventArgs e) => ViewModel?.CancelAiCommand.Execute(null);

        private void ExampleDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only items whose Tag is a non-empty string carry a JSON template; anything else is
            // ignored.
            if (sender is not ComboBox combo) return;
            if (combo.SelectedItem is not ComboBoxItem item) return;
            if (item.Tag is not string jsonTemplate) return;
            if (string.IsNullOrEmpty(jsonTemplate)) return;

            ViewModel?.InsertExampleCommand.Execute(jsonTemplate);
            if (ViewModel != null)
                SpintaxEditor.Text = ViewModel.SpintaxText;

            // Going back to index 0 lets the same example be picked again; the SelectionChanged
            // this causes stops at the Tag checks above when item 0 has no non-empty string Tag.
            combo.SelectedIndex = 0; // Reset dropdown
        }
    }
}

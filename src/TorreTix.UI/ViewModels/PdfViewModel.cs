/*
 * Backs a PDF viewing and editing screen. A file picked or passed in becomes the current document
 * through LoadPdf. Each tool command then reads its inputs from bound properties, asks for an
 * output path, runs an editing, annotation, form or export service against CurrentFilePath, saves
 * the result and reloads that new file as the current document, so later tools work on the edited
 * copy. CurrentFilePath, HasDocument and StatusText are the state all commands share: most of them
 * refuse to run without a document and report the outcome or the exception message in StatusText.
 * The view is driven through three events for navigation, printing and handing text to an editor.
 * OCR and the OCR data download run asynchronously with Progress callbacks updating counters, and
 * opened files are recorded in the recent-files repository without waiting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TorreTix.Core.Enums;
using TorreTix.Core.Interfaces;
using TorreTix.Core.Models;
using TorreTix.Core.Services;
using TorreTix.Data.Services;

namespace TorreTix.UI.ViewModels
{
    public partial class PdfViewModel : ObservableObject
    {
        /// <summary>
        /// Store for the recent-files list; LoadPdf adds entries, and the three recent-file
        /// commands read, delete and clear them.
        /// </summary>
        private readonly PdfRecentFileRepository _repository;
        private readonly IFileDialogService _fileDialogService;
        /// <summary>
        /// Nullable because the parameterless constructor leaves every service unset; each command
        /// that needs a service returns early when its service is null.
        /// </summary>
        private readonly PdfEditingService? _editingService;
        private readonly PdfAnnotationService? _annotationService;
        /// <summary>
        /// Only InsertPageWithContent uses this, to render typed text into PDF bytes before
        /// inserting them as a page.
        /// </summary>
        private readonly PdfExportService? _exportService;
        /// <summary>
        /// Optional; the OCR command reports in StatusText that OCR is unavailable when this is
        /// null, instead of returning silently.
        /// </summary>
        private readonly PdfOcrService? _ocrService;
        private readonly PdfFormService? _formService;
        /// <summary>
        /// Optional; the constructor asks it once whether OCR data is present, and
        /// InstallTessdataAsync asks again after a download.
        /// </summary>
        private readonly TessdataDownloadService? _tessdataService;

        /// <summary>
        /// Full path of the document that tool commands read from; LoadPdf replaces it, including
        /// with each tool's output file.
        /// </summary>
        [ObservableProperty]
        private string _currentFilePath = string.Empty;

        [ObservableProperty]
        private string _currentFileName = string.Empty;

        /// <summary>
        /// Set from the editing service in LoadPdf and reset to 0 when the count cannot be read; it
        /// also sets the default page range.
        /// </summary>
        [ObservableProperty]
        private int _currentPageCount;

        /// <summary>
        /// Becomes true in LoadPdf for any existing file, even when the page count fails; most
        /// commands check it before doing anything.
        /// </summary>
        [ObservableProperty]
        private bool _hasDocument;

        /// <summary>
        /// Zoom value changed in steps of 25 by the zoom commands and set back to 100 on reset.
        /// </summary>
        [ObservableProperty]
        private int _zoomLevel = 100;

        [ObservableProperty]
        private string _statusText = "Ready";

        /// <summary>
        /// Raised only while a service call or repository load runs, and cleared in a finally block
        /// so a failure cannot leave it set.
        /// </summary>
        [ObservableProperty]
        private bool _isBusy;

        // Page Range
        [ObservableProperty]
        private int _pageRangeStart = 1;

        /// <summary>
        /// With PageRangeStart, the inclusive 1-based range ExtractPages copies; LoadPdf resets it
        /// to cover the whole document.
        /// </summary>
        [ObservableProperty]
        private int _pageRangeEnd = 1;

        // Watermark
        [ObservableProperty]
        private string _watermarkText = string.Empty;

        // Rotate
        [ObservableProperty]
        private int _rotationDegrees = 90;

        // Delete / Reorder
        [ObservableProperty]
        private string _deletePagesText = string.Empty;

        /// <summary>
        /// Comma-separated page order, parsed by ParsePageNumbers and passed to ReorderPages in the
        /// order typed.
        /// </summary>
        [ObservableProperty]
        private string _reorderPagesText = string.Empty;

        // Sticky Note
        [ObservableProperty]
        private int _stickyNotePage = 1;

        [ObservableProperty]
        private string _stickyNoteTitle = string.Empty;

        [ObservableProperty]
        private string _stickyNoteContent = string.Empty;

        /// <summary>
        /// Combo box index that AddStickyNote casts straight to StickyNoteIcon, so the list order
        /// in the view must match the enum's values.
        /// </summary>
        [ObservableProperty]
        private int _selectedStickyNoteIconIndex;

        /// <summary>
        /// Cast to AnnotationColor by AddStickyNote the same way, so its list order must follow the
        /// enum.
        /// </summary>
        [ObservableProperty]
        private int _selectedAnnotationColorIndex;

        // Highlight
        [ObservableProperty]
        private string _highlightSearchText = string.Empty;

        /// <summary>
        /// Either a page number or "all" (any case); text that is not a number is also treated as
        /// all pages.
        /// </summary>
        [ObservableProperty]
        private string _highlightPageText = string.Empty;

        [ObservableProperty]
        private int _selectedHighlightColorIndex;

        // Stamp
        [ObservableProperty]
        private int _selectedStampTypeIndex;

        /// <summary>
        /// Same format as the highlight page text: a number targets one page, anything else means
        /// all pages.
        /// </summary>
        [ObservableProperty]
        private string _stampPageText = string.Empty;

        // Find & Replace
        [ObservableProperty]
        private string _findText = string.Empty;

        [ObservableProperty]
        private string _replaceText = string.Empty;

        /// <summary>
        /// Optional page for find and replace, parsed by ParseOptionalPage; blank, "all" or
        /// non-numeric means every page.
        /// </summary>
        [ObservableProperty]
        private string _findReplacePageText = string.Empty;

        // Add Text
        [ObservableProperty]
        private string _addTextContent = string.Empty;

        /// <summary>
        /// Held as text so the field can hold any input; AddTextBlock falls back to page 1 when it
        /// does not parse.
        /// </summary>
        [ObservableProperty]
        private string _addTextPageText = "1";

        /// <summary>
        /// X and Y position defaults of 72, also used as fallbacks when the text does not parse.
        /// </summary>
        [ObservableProperty]
        private string _addTextXText = "72";

        [ObservableProperty]
        private string _addTextYText = "72";

        [ObservableProperty]
        private string _addTextFontSizeText = "12";

        // Redact
        [ObservableProperty]
        private string _redactSearchText = string.Empty;

        /// <summary>
        /// Optional page for redaction, parsed like the find and replace page.
        /// </summary>
        [ObservableProperty]
        private string _redactPageText = string.Empty;

        // Header/Footer
        [ObservableProperty]
        private string _pdfHeaderText = string.Empty;

        [ObservableProperty]
        private string _pdfFooterText = string.Empty;

        // Insert Page
        [ObservableProperty]
        private string _insertPageContent = string.Empty;

        /// <summary>
        /// Page number text for InsertPageWithContent; non-numeric input becomes 1.
        /// </summary>
        [ObservableProperty]
        private string _insertAfterPageText = "1";

        // OCR
        [ObservableProperty]
        private bool _isTessdataInstalled;

        /// <summary>
        /// Guards OcrCurrentPdfAsync against starting a second run while one is in progress.
        /// </summary>
        [ObservableProperty]
        private bool _isOcrRunning;

        /// <summary>
        /// OcrPage and OcrTotalPages are filled only from progress reports during a run and reset
        /// to 0 at its start.
        /// </summary>
        [ObservableProperty]
        private int _ocrPage;

        [ObservableProperty]
        private int _ocrTotalPages;

        [ObservableProperty]
        private string _ocrResultText = string.Empty;

        [ObservableProperty]
        private bool _isTessdataDownloading;

        /// <summary>
        /// Bytes received and expected, copied from the download progress; both are reset to 0 when
        /// a download starts.
        /// </summary>
        [ObservableProperty]
        private long _tessdataDownloadedBytes;

        [ObservableProperty]
        private long _tessdataTotalBytes;

        /// <summary>
        /// Editable copies of the current document's form fields, filled by OpenFormFieldsEditor
        /// and read back by ApplyFormChanges when no values are passed.
        /// </summary>
        public ObservableCollection<PdfFormFieldEditModel> FormFields { get; } = new();
        /// <summary>
        /// Replaced, not appended to, each time ViewAnnotations reads the current file.
        /// </summary>
        public ObservableCollection<PdfAnnotationInfo> Annotations { get; } = new();
        /// <summary>
        /// Filled only by LoadRecentFiles; entries added by LoadPdf appear after the next load.
        /// </summary>
        public ObservableCollection<PdfRecentFile> RecentFiles { get; } = new();

        /// <summary>
        /// Stamp names offered in the view; AddStamp picks by SelectedStampTypeIndex, so the view's
        /// list must use this order.
        /// </summary>
        public static IReadOnlyList<string> StampTypes { get; } = new[]
        {
            "Approved", "AsIs", "Confidential", "Draft", "Expired",
            "Final", "ForComment", "ForPublicRelease", "NotApproved", "NotForPublicRelease",
            "Sold", "TopSecret"
        };

        /// <summary>
        /// Raised by LoadPdf with the path of each document it opens, including tool output files.
        /// </summary>
        public event EventHandler<string>? NavigateToPdfRequested;
        /// <summary>
        /// Only raised here; printing itself happens in whatever handles the event.
        /// </summary>
        public event EventHandler? PrintRequested;
        /// <summary>
        /// Carries plain text from text extraction or OCR to a handler; it is raised only when that
        /// text is not empty.
        /// </summary>
        public event EventHandler<string>? SendToEditorRequested;

        // Pending file to open when PdfView becomes visible
        public string? PendingFilePath { get; set; }

        /// <summary>
        /// Repository, dialog, editing and annotation services are always passed; the export, OCR,
        /// form and tessdata services may be null, and the commands that need them then do nothing
        /// or report the service as unavailable.
        /// </summary>
        public PdfViewModel(PdfRecentFileRepository repository, IFileDialogService fileDialogService,
            PdfEditingService editingService, PdfAnnotationService annotationService,
            PdfExportService? exportService = null, PdfOcrService? ocrService = null,
            PdfFormService? formService = null, TessdataDownloadService? tessdataService = null)
        {
            _repository = repository;
            _fileDialogService = fileDialogService;
            _editingService = editingService;
            _annotationService = annotationService;
            _exportService = exportService;
            _ocrService = ocrService;
            _formService = formService;
            _tessdataService = tessdataService;
            // Checked once at construction so the view can show OCR install state before any
            // download is tried.
            IsTessdataInstalled = _tessdataService?.IsInstalled() ?? false;
        }

        /// <summary>
        /// Leaves every service null and every property at its default, so commands that need a
        /// service return without action.
        /// </summary>
        public PdfViewModel()
        {
        }

        /// <summary>
        /// Shows an open dialog for PDF or any file and loads the choice; cancelling returns an
        /// empty path and leaves the current document as it was.
        /// </summary>
        [RelayCommand]
        private void OpenFile()
        {
            var filter = "PDF Files (*.pdf)|*.pdf|All Files (*.*)|*.*";
            // The null-conditional call means an instance built without a dialog service gets a
            // null path and returns on the next check.
            var filePath = _fileDialogService?.ShowOpenFileDialog(filter);
            if (string.IsNullOrEmpty(filePath)) return;
            LoadPdf(filePath);
        }

        /// <summary>
        /// Makes filePath the current document: records its name, reads its page count, resets the
        /// page range, queues a recent-file entry and asks the view to show it. Tool commands call
        /// this with their output file, so it also replaces their success message with "Opened:
        /// name".
        /// </summary>
        public void LoadPdf(string filePath)
        {
            // A missing file only changes StatusText; the previously loaded document stays
            // current.
            if (!File.Exists(filePath))
            {
                StatusText = "File not found";
                return;
            }

            CurrentFilePath = filePath;
            CurrentFileName = Path.GetFileName(filePath);
            // Set before the page count is read, so a file whose count cannot be read still counts
            // as loaded and tools can be tried on it.
            HasDocument = true;

            // Compute page count via editing service
            try
            {
                if (_editingService != null)
                {
                    CurrentPageCount = _editingService.GetPageCount(filePath);
                }
                PageRangeStart = 1;
                // Covers the whole document, e.g. 12 pages gives 1..12; a count of 0 gives 1..1 so
                // the range never ends below its start.
                PageRangeEnd = CurrentPageCount > 0 ? CurrentPageCount : 1;
            }
            catch (Exception ex)
            {
                // Unreadable page count: drop the previous document's count and range.
                TorreTix.Core.Logging.FileLogger.LogError(ex, "PdfViewModel.LoadPdf");
                CurrentPageCount = 0;
                PageRangeStart = 1;
                PageRangeEnd = 1;
            }

            // Read after the existence check, so the size is the file's size at opening time;
            // OpenedAt uses UTC.
            var fileInfo = new FileInfo(filePath);
            var recentFile = new PdfRecentFile
            {
                FileName = CurrentFileName,
                FilePath = filePath,
                FileSizeBytes = fileInfo.Length,
                OpenedAt = DateTime.UtcNow
            };
            // Started without awaiting, so LoadPdf carries on while the repository write runs;
            // AddToRecentAsync swallows any error from it.
            _ = AddToRecentAsync(recentFile);

            // Recorded together with the navigation event; nothing in this class clears it.
            PendingFilePath = filePath;
            NavigateToPdfRequested?.Invoke(this, filePath);
            StatusText = "Opened: " + CurrentFileName;
        }

        /// <summary>
        /// Adds 25 only while the value is below 500, e.g. 475 goes to 500 and 500 stays at 500.
        /// </summary>
        [RelayCommand]
        private void ZoomIn()
        {
            if (ZoomLevel < 500) ZoomLevel += 25;
        }

        /// <summary>
        /// Subtracts 25 only while the value is above 25, so steps from 100 stop at 25.
        /// </summary>
        [RelayCommand]
        private void ZoomOut()
        {
            if (ZoomLevel > 25) ZoomLevel -= 25;
        }

        [RelayCommand]
        private void ZoomReset()
        {
            ZoomLevel = 100;
        }

        /// <summary>
        /// Only raises PrintRequested; this class does no printing itself.
        /// </summary>
        [RelayCommand]
        private void Print()
        {
            PrintRequested?.Invoke(this, EventArgs.Empty);
        }

        // --------------------------------------------------------------
        // PDF Tools: Merge
        // --------------------------------------------------------------
        [RelayCommand]
        private void MergePdfs()
        {
            // Merges the current document, when it is loaded and still on disk, with one more
            // picked PDF into a file chosen in a save dialog. The service writes the output
            // itself, and the merged file becomes the current document.
            if (_editingService == null || _fileDialogService == null) return;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var otherFile = _fileDialogService.ShowOpenFileDialog(filter);
            if (string.IsNullOrEmpty(otherFile)) return;

            var files = new List<string>();
            // The current file counts only when it still exists on disk, so a deleted or missing
            // current file leaves just the picked file.
            if (HasDocument && File.Exists(CurrentFilePath))
                files.Add(CurrentFilePath);
            files.Add(otherFile);

            // Reached when no usable current document exists, since the picked file alone gives a
            // count of 1.
            if (files.Count < 2)
            {
                StatusText = "Need at least 2 PDFs to merge";
                return;
            }

            var saveFilter = "PDF Files (*.pdf)|*.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(saveFilter, "merged.pdf");
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                _editingService.MergePdfsToFile(files, outputPath);
                StatusText = $"Merged {files.Count} files to {Path.GetFileName(outputPath)}";
                // On success the status becomes "Opened: merged.pdf" from LoadPdf, replacing the
                // merge message just set.
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Merge failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Tools: Split
        // --------------------------------------------------------------
        [RelayCommand]
        private void SplitPdf()
        {
            // Splits the current document without a save dialog; the result goes to a folder named
            // after the file, and the current document does not change.
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }

            // E.g. C:\docs\report.pdf gives the folder C:\docs\report_pages; a path with no
            // directory part gives just report_pages relative to the working directory.
            var outFolder = Path.Combine(
                Path.GetDirectoryName(CurrentFilePath) ?? "",
                Path.GetFileNameWithoutExtension(CurrentFilePath) + "_pages");

            try
            {
                IsBusy = true;
                _editingService.SplitPdfToFiles(CurrentFilePath, outFolder);
                StatusText = "Split into individual pages in: " + Path.GetFileName(outFolder);
            }
            catch (Exception ex)
            {
                StatusText = "Split failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Tools: Extract Pages
        // --------------------------------------------------------------
        [RelayCommand]
        private void ExtractPages()
        {
            // Copies the pages from PageRangeStart to PageRangeEnd into a new file and opens that
            // file.
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }

            var filter = "PDF Files (*.pdf)|*.pdf";
            // E.g. a 12-page report.pdf with the default range suggests report_p1-12.pdf.
            var defaultName = $"{Path.GetFileNameWithoutExtension(CurrentFileName)}_p{PageRangeStart}-{PageRangeEnd}.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // The page bounds are passed to the service as typed, without checks here; an
                // out-of-range value surfaces only as a thrown exception reported in StatusText.
                var bytes = _editingService.ExtractPages(CurrentFilePath, PageRangeStart, PageRangeEnd);
                // The new bytes are fully built from the current file before this write, so
                // choosing the source path itself replaces it with the edited version.
                File.WriteAllBytes(outputPath, bytes);
                StatusText = $"Extracted pages {PageRangeStart}-{PageRangeEnd} to {Path.GetFileName(outputPath)}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Extract failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Tools: Rotate
        // --------------------------------------------------------------
        [RelayCommand]
        private void RotatePages()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_rotated.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // Passes RotationDegrees unchanged (90 unless the view changes it); the service
                // decides which pages turn.
                var bytes = _editingService.RotatePages(CurrentFilePath, RotationDegrees);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = $"Rotated {RotationDegrees}° and saved to {Path.GetFileName(outputPath)}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Rotate failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Tools: Add Watermark
        // --------------------------------------------------------------
        [RelayCommand]
        private void AddWatermark()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            // Blank watermark text returns with no status change and before any save dialog
            // appears.
            if (string.IsNullOrWhiteSpace(WatermarkText)) return;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_watermarked.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                var bytes = _editingService.AddTextWatermark(CurrentFilePath, WatermarkText);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = "Watermark added and saved to " + Path.GetFileName(outputPath);
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Watermark failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Tools: Delete Pages
        // --------------------------------------------------------------
        [RelayCommand]
        private void DeletePages()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(DeletePagesText)) return;

            // Entries that are not positive integers are dropped, so text such as "x, 0" yields an
            // empty list and the message below.
            var pageNumbers = ParsePageNumbers(DeletePagesText);
            if (pageNumbers.Count == 0)
            {
                StatusText = "Enter valid page numbers (e.g. 1, 3, 5)";
                return;
            }

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_trimmed.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // The numbers are not checked against the page count here; the service receives
                // the parsed list as it is.
                var bytes = _editingService.DeletePages(CurrentFilePath, pageNumbers);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = "Deleted page(s) " + DeletePagesText + " → " + Path.GetFileName(outputPath);
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Delete failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Tools: Reorder Pages
        // --------------------------------------------------------------
        [RelayCommand]
        private void ReorderPages()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(ReorderPagesText)) return;

            var pageNumbers = ParsePageNumbers(ReorderPagesText);
            if (pageNumbers.Count == 0)
            {
                StatusText = "Enter valid page order (e.g. 3, 1, 2)";
                return;
            }

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_reordered.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // The parsed order, including any repeated numbers, goes to the service unchanged.
                var bytes = _editingService.ReorderPages(CurrentFilePath, pageNumbers);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = "Reordered pages → " + Path.GetFileName(outputPath);
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Reorder failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Parses a comma-separated string of 1-based page numbers.
        /// </summary>
        private static List<int> ParsePageNumbers(string text)
        {
            // Splits on commas, trims each piece and keeps only positive integers, in typed order
            // with duplicates kept; e.g. "3, 1, x, 0, 3" gives [3, 1, 3]. No upper bound is
            // checked.
            var results = new List<int>();
            // RemoveEmptyEntries drops pieces from doubled or trailing commas, and TrimEntries
            // lets "1, 2" parse like "1,2".
            var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var part in parts)
            {
                if (int.TryParse(part, out var num) && num > 0)
                    results.Add(num);
            }
            return results;
        }

        // --------------------------------------------------------------
        // PDF Annotations: Sticky Note
        // --------------------------------------------------------------
        [RelayCommand]
        private void AddStickyNote()
        {
            // Adds a sticky note to StickyNotePage using the chosen icon and colour, saves to a
            // new file and opens it.
            if (_annotationService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(StickyNoteContent)) return;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_annotated.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // Index-to-enum casts do no range check, so a list index with no matching enum
                // member still reaches the service as a number.
                var icon = (StickyNoteIcon)SelectedStickyNoteIconIndex;
                var color = (AnnotationColor)SelectedAnnotationColorIndex;
                var bytes = _annotationService.AddStickyNote(
                    CurrentFilePath, StickyNotePage,
                    StickyNoteTitle, StickyNoteContent,
                    icon, color);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = $"Sticky note added on page {StickyNotePage}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Sticky note failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Annotations: Highlight
        // --------------------------------------------------------------
        [RelayCommand]
        private void AddHighlight()
        {
            if (_annotationService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(HighlightSearchText)) return;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_highlighted.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // "All" in any case, blank text and non-numeric text all become null (all pages);
                // "3" becomes 3, and "0" or negatives pass through as typed.
                int? targetPage = string.Equals(HighlightPageText.Trim(), "all", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : (int.TryParse(HighlightPageText.Trim(), out var pn) ? pn : null);
                // Uses the separate highlight colour index, not the sticky note colour index.
                var color = (AnnotationColor)SelectedHighlightColorIndex;
                var bytes = _annotationService.AddHighlight(
                    CurrentFilePath, HighlightSearchText, targetPage, color);
                File.WriteAllBytes(outputPath, bytes);
                var pageDesc = targetPage.HasValue ? $"page {targetPage}" : "all pages";
                StatusText = $"Highlighted \"{HighlightSearchText}\" on {pageDesc}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Highlight failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Annotations: Stamp
        // --------------------------------------------------------------
        [RelayCommand]
        private void AddStamp()
        {
            if (_annotationService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_stamped.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // An index outside StampTypes, such as -1 when nothing is selected, falls back to
                // "Draft".
                var stampName = SelectedStampTypeIndex >= 0 && SelectedStampTypeIndex < StampTypes.Count
                    ? StampTypes[SelectedStampTypeIndex]
                    : "Draft";
                // Same page rule as highlighting: only text that parses as an integer picks a
                // single page.
                int? targetPage = string.Equals(StampPageText.Trim(), "all", StringComparison.OrdinalIgnoreCase)
                    ? null
                    : (int.TryParse(StampPageText.Trim(), out var pn) ? pn : null);
                var bytes = _annotationService.AddStamp(
                    CurrentFilePath, stampName, targetPage);
                File.WriteAllBytes(outputPath, bytes);
                var pageDesc = targetPage.HasValue ? $"page {targetPage}" : "all pages";
                StatusText = "Stamp \"" + stampName + "\" added on " + pageDesc;
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Stamp failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Annotations: View
        // --------------------------------------------------------------
        [RelayCommand]
        private void ViewAnnotations()
        {
            // Read-only: lists the current file's annotations into Annotations with no save dialog
            // and no busy flag.
            if (_annotationService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }

            try
            {
                var list = _annotationService.GetAnnotations(CurrentFilePath);
                // Cleared only after the read succeeds, so a failed read leaves the previous list
                // in place.
                Annotations.Clear();
                foreach (var a in list)
                    Annotations.Add(a);
                StatusText = $"Found {list.Count} annotation(s)";
            }
            catch (Exception ex)
            {
                StatusText = "Failed to read annotations: " + ex.Message;
            }
        }

        // --------------------------------------------------------------
        // Tools: Find / Replace
        // --------------------------------------------------------------
        [RelayCommand]
        private void FindAndReplaceText()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(FindText)) return;

            // Parsed before the dialog; a null result means the replacement applies to all pages.
            int? targetPage = ParseOptionalPage(FindReplacePageText);

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_replaced.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // Only FindText must be non-blank, so an empty ReplaceText is passed as is.
                var bytes = _editingService.FindAndReplaceText(CurrentFilePath, FindText, ReplaceText, targetPage);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = $"Replaced \"{FindText}\" → \"{ReplaceText}\"";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Find/Replace failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // Tools: Redact
        // --------------------------------------------------------------
        [RelayCommand]
        private void RedactText()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(RedactSearchText)) return;

            // Same rule as find and replace: blank, "all" or non-numeric text means all pages.
            int? targetPage = ParseOptionalPage(RedactPageText);

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_redacted.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                var bytes = _editingService.RedactText(CurrentFilePath, RedactSearchText, targetPage);
                File.WriteAllBytes(outputPath, bytes);
                var pageDesc = targetPage.HasValue ? $"page {targetPage}" : "all pages";
                StatusText = $"Redacted \"{RedactSearchText}\" on {pageDesc}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Redact failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // Tools: Add Text Block
        // --------------------------------------------------------------
        [RelayCommand]
        private void AddTextBlock()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(AddTextContent)) return;

            // Unparsable fields fall back to page 1, position 72,72 and size 12. The double values
            // are parsed with the current culture, so the decimal separator follows system
            // settings.
            if (!int.TryParse(AddTextPageText, out var page)) page = 1;
            if (!double.TryParse(AddTextXText, out var x)) x = 72;
            if (!double.TryParse(AddTextYText, out var y)) y = 72;
            if (!double.TryParse(AddTextFontSizeText, out var fontSize)) fontSize = 12;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_text_added.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // The font name is fixed here; only the size comes from the view.
                var bytes = _editingService.AddTextBlock(CurrentFilePath, page, x, y, AddTextContent, "Segoe UI", fontSize);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = $"Text added on page {page}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Add text failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // Tools: Header/Footer
        // --------------------------------------------------------------
        [RelayCommand]
        private void AddHeaderFooter()
        {
            if (_editingService == null || _fileDialogService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            // Runs if either header or footer has text; the other is passed as it stands, possibly
            // empty.
            if (string.IsNullOrWhiteSpace(PdfHeaderText) && string.IsNullOrWhiteSpace(PdfFooterText)) return;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_with_headers.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                var bytes = _editingService.AddHeaderFooter(CurrentFilePath, PdfHeaderText, PdfFooterText);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = "Header/footer added → " + Path.GetFileName(outputPath);
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Header/footer failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // Tools: Insert Page with Content
        // --------------------------------------------------------------
        [RelayCommand]
        private void InsertPageWithContent()
        {
            // Needs the export service too, because the new page's content is rendered to PDF
            // before insertion.
            if (_editingService == null || _fileDialogService == null || _exportService == null) return;
            if (!HasDocument)
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (string.IsNullOrWhiteSpace(InsertPageContent)) return;

            // Non-numeric text becomes 1, so by default the rendered page goes after the first
            // page.
            if (!int.TryParse(InsertAfterPageText, out var page)) page = 1;

            var filter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_inserted.pdf";
            var outputPath = _fileDialogService.ShowSaveFileDialog(filter, defaultName);
            if (string.IsNullOrEmpty(outputPath)) return;

            try
            {
                IsBusy = true;
                // Renders the typed text as a standalone PDF in memory, then the editing service
                // merges those bytes into the current file at the given page.
                var pageBytes = _exportService.ExportToPdfBytes(InsertPageContent, ExportFormat.Pdf);
                var bytes = _editingService.InsertPages(CurrentFilePath, page, pageBytes);
                File.WriteAllBytes(outputPath, bytes);
                StatusText = $"Page inserted after page {page}";
                LoadPdf(outputPath);
            }
            catch (Exception ex)
            {
                StatusText = "Insert page failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Returns a page number only for text that parses as an integer; blank, "all" in any case,
        /// and anything else give null, which callers treat as all pages. E.g. " 4 " gives 4, "All"
        /// gives null.
        /// </summary>
        private static int? ParseOptionalPage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (text.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)) return null;
            // Values of 0 or below are returned unchanged; no range check happens here.
            if (int.TryParse(text.Trim(), out var pn)) return pn;
            return null;
        }

        // --------------------------------------------------------------
        // Text Extraction to Editor
        // --------------------------------------------------------------
        [RelayCommand]
        private void ExtractTextToEditor()
        {
            // Pulls the document's text layer and hands it to the editor through
            // SendToEditorRequested; no file is written.
            if (_editingService == null) return;
            if (!HasDocument || string.IsNullOrEmpty(CurrentFilePath))
            {
                StatusText = "Open a PDF first";
                return;
            }

            try
            {
                var text = _editingService.ExtractText(CurrentFilePath);
                // Empty text, for example from a scanned document without a text layer, gives a
                // status message instead of the event.
                if (!string.IsNullOrEmpty(text))
                {
                    SendToEditorRequested?.Invoke(this, text);
                    StatusText = "Text extracted and sent to editor";
                }
                else
                {
                    StatusText = "No text found in PDF";
                }
            }
            catch (Exception ex)
            {
                StatusText = "Text extraction failed: " + ex.Message;
            }
        }

        // --------------------------------------------------------------
        // OCR
        // --------------------------------------------------------------
        [RelayCommand]
        private async Task OcrCurrentPdfAsync()
        {
            // Runs OCR over the whole current document and sends the recognised text to the
            // editor. The toolkit exposes this as OcrCurrentPdfCommand, with the Async suffix
            // dropped.
            if (_ocrService == null) { StatusText = "OCR unavailable in this build"; return; }
            if (!HasDocument || string.IsNullOrEmpty(CurrentFilePath))
            {
                StatusText = "Open a PDF first";
                return;
            }
            if (!_ocrService.IsAvailable)
            {
                StatusText = "OCR data not installed";
                return;
            }
            // Returns silently when a run is already active, so a second click does not start
            // another OCR pass.
            if (IsOcrRunning) return;

            // Counters and earlier output are cleared before the first await, so the view never
            // shows the previous run's numbers.
            IsOcrRunning = true;
            OcrPage = 0;
            OcrTotalPages = 0;
            OcrResultText = string.Empty;
            StatusText = "Running OCR...";

            try
            {
                // Progress<T> posts each report to the synchronization context captured here, so
                // these property updates run on the thread that started the command.
                var progress = new Progress<(int Page, int Total)>(t =>
                {
                    OcrPage = t.Page;
                    OcrTotalPages = t.Total;
                    StatusText = $"OCR page {t.Page}/{t.Total}";
                });

                // The service signals its own failures through IsSuccess and ErrorMessage;
                // exceptions are reported by the catch below.
                var result = await _ocrService.OcrPdfAsync(CurrentFilePath, progress);
                if (result.IsSuccess)
                {
                    OcrResultText = result.FullText;
                    // The page total comes from the last progress report, so it reads 0 if the
                    // service reported no progress.
                    StatusText = $"OCR complete ({OcrTotalPages} pages, {result.ProcessingTimeMs} ms)";
                    // OcrResultText is set even when empty, but the editor is sent only non-empty
                    // text.
                    if (!string.IsNullOrEmpty(result.FullText))
                        SendToEditorRequested?.Invoke(this, result.FullText);
                }
                else
                {
                    StatusText = "OCR failed: " + result.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                StatusText = "OCR failed: " + ex.Message;
            }
            finally
            {
                IsOcrRunning = false;
            }
        }

        // --------------------------------------------------------------
        // Tessdata Download
        // --------------------------------------------------------------
        [RelayCommand]
        private async Task InstallTessdataAsync()
        {
            // Downloads the English OCR data with progress, then asks the service whether the data
            // is now present.
            if (_tessdataService == null) { StatusText = "Tessdata service unavailable"; return; }
            // A download already in progress makes further calls return without action.
            if (IsTessdataDownloading) return;

            IsTessdataDownloading = true;
            TessdataDownloadedBytes = 0;
            TessdataTotalBytes = 0;
            StatusText = "Downloading Tesseract English data...";

            try
            {
                // Progress reports arrive through the context captured here and update the byte
                // counters first, then the percentage text.
                var progress = new Progress<(long Received, long Total)>(t =>
                {
                    TessdataDownloadedBytes = t.Received;
                    TessdataTotalBytes = t.Total;
                    // The check avoids dividing by zero when the size is unknown. Integer division
                    // truncates, e.g. 1,500,000 of 4,000,000 bytes shows 37%.
                    if (t.Total > 0)
                        StatusText = $"Downloading OCR data: {t.Received * 100 / t.Total}%";
                });

                await _tessdataService.DownloadEnglishAsync(progress);
                // Checked again instead of being assumed, so a download that completes without
                // leaving the data behind is reported as such.
                IsTessdataInstalled = _tessdataService.IsInstalled();
                StatusText = IsTessdataInstalled ? "OCR data installed" : "OCR data download finished but file not found";
            }
            catch (Exception ex)
            {
                StatusText = "OCR data download failed: " + ex.Message;
            }
            finally
            {
                IsTessdataDownloading = false;
            }
        }

        // --------------------------------------------------------------
        // PDF Forms
        // --------------------------------------------------------------
        [RelayCommand]
        private void OpenFormFieldsEditor()
        {
            // Loads the current document's form fields into FormFields as editable models for
            // ApplyFormChanges.
            if (_formService == null) { StatusText = "Form service unavailable"; return; }
            if (!HasDocument || string.IsNullOrEmpty(CurrentFilePath))
            {
                StatusText = "Open a PDF first";
                return;
            }

            try
            {
                var fields = _formService.ListFields(CurrentFilePath);
                // Cleared only after ListFields succeeds, so a failed read keeps the earlier list.
                FormFields.Clear();
                foreach (var f in fields)
                    FormFields.Add(new PdfFormFieldEditModel(f.Name, f.FieldType, f.Value));
                StatusText = fields.Count == 0 ? "No form fields found" : $"{fields.Count} form field(s) loaded";
            }
            catch (Exception ex)
            {
                StatusText = "Failed to read form fields: " + ex.Message;
            }
        }

        /// <summary>
        /// Fills the current document's form fields into a new file and opens it. Values come from
        /// the command parameter when given, otherwise from the edited FormFields.
        /// </summary>
        [RelayCommand]
        private void ApplyFormChanges(IReadOnlyDictionary<string, string>? values)
        {
            if (_formService == null || _fileDialogService == null) return;
            if (!HasDocument || string.IsNullOrEmpty(CurrentFilePath))
            {
                StatusText = "Open a PDF first";
                return;
            }

            // DistinctBy keeps the first field of each name, so ToDictionary cannot fail on
            // duplicates. E.g. two fields named "Name" with values "A" and "B" give {"Name": "A"}.
            var map = values ?? new Dictionary<string, string>(FormFields.DistinctBy(f => f.Name).ToDictionary(f => f.Name, f => f.Value));
            // An empty parameter dictionary or no loaded fields both end here, before the save
            // dialog.
            if (map.Count == 0)
            {
                StatusText = "No form fields to save";
                return;
            }

            var saveFilter = "PDF Files (*.pdf)|*.pdf";
            var defaultName = Path.GetFileNameWithoutExtension(CurrentFileName) + "_filled.pdf";
            var saveFile = _fileDialogService.ShowSaveFileDialog(saveFilter, defaultName);
            if (string.IsNullOrEmpty(saveFile)) return;

            try
            {
                IsBusy = true;
                // The form service writes the filled copy straight to saveFile, so no bytes pass
                // through this method.
                _formService.FillFields(CurrentFilePath, saveFile, map);
                StatusText = "Saved filled form → " + Path.GetFileName(saveFile);
                LoadPdf(saveFile);
            }
            catch (Exception ex)
            {
                StatusText = "Save form failed: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // --------------------------------------------------------------
        // Recent Files
        // --------------------------------------------------------------
        [RelayCommand]
        private async Task LoadRecentFiles()
        {
            // Replaces RecentFiles with what the repository returns. Exceptions are not caught
            // here, but IsBusy is still reset.
            if (_repository == null) return;
            IsBusy = true;
            try
            {
                var recent = await _repository.GetRecentAsync();
                // Cleared only after the repository call completes, so a failed load keeps the old
                // list.
                RecentFiles.Clear();
                foreach (var f in recent)
                    RecentFiles.Add(f);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes one entry by Id; a null parameter, as from an empty selection, does nothing.
        /// </summary>
        [RelayCommand]
        private async Task RemoveRecentFile(PdfRecentFile? file)
        {
            if (_repository == null || file == null) return;
            // The repository delete comes first, so if it throws the entry stays in the on-screen
            // list.
            await _repository.DeleteAsync(file.Id);
            RecentFiles.Remove(file);
        }

        /// <summary>
        /// Clears the stored history, then the on-screen list, and reports it in StatusText.
        /// </summary>
        [RelayCommand]
        private async Task ClearRecentFiles()
        {
            if (_repository == null) return;
            await _repository.ClearAsync();
            RecentFiles.Clear();
            StatusText = "Recent files cleared";
        }

        /// <summary>
        /// Called from LoadPdf without awaiting; all errors are swallowed, so a failed write never
        /// reaches LoadPdf or the status text.
        /// </summary>
        private async Task AddToRecentAsync(PdfRecentFile file)
        {
            if (_repository == null) return;
            try
            {
                // Add-or-update, so reopening a file changes its stored entry rather than being
                // rejected.
                await _repository.AddOrUpdateAsync(file);
            }
            catch
            {
                // Non-critical operation, ignore errors
            }
        }
    }
}

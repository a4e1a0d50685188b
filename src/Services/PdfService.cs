/*
 * Turns scanned bitmaps into A4 PDFs, optionally with an invisible OCR text layer, and writes them
 * into a folder named after the ID number under the chosen output directory. StartSession must run
 * first: it sets the ID, the folder and the save mode, and SavePage refuses to work until then. In
 * SeparateFiles mode each SavePage call writes its own PDF at once and advances the page counter.
 * In SingleFile mode SavePage only keeps a copy of the bitmap, pages can be reordered, and
 * EndSession renders them all into one file. Both paths share AddImagePageToDoc for layout and
 * GetFilePath for naming, and a separate temp folder holds PNG previews.
 */
namespace DocumentScanner.Services
{
    using PdfSharp.Drawing;
    using PdfSharp.Pdf;
    using System.IO;

    /// <summary>
    /// Save mode: separate PDF per page or all pages in one file.
    /// </summary>
    public enum SaveMode
    {
        /// <summary>One independent PDF per page</summary>
        SeparateFiles,
        /// <summary>One PDF with all pages inside</summary>
        SingleFile
    }

    /// <summary>
    /// Creates and saves PDFs from scanned images.
    /// Handles single-page and multi-page (merged) PDF generation.
    /// </summary>
    public class PdfService
    {
        /// <summary>
        /// Set by StartSession and cleared by Reset; SavePage and GetSessionFiles treat null here
        /// as no active session.
        /// </summary>
        private string _aadhaar;
        private string _sessionFolder;
        /// <summary>
        /// In SeparateFiles mode this is both the number of PDFs written and the index used for the
        /// next file name; in SingleFile mode it counts buffered pages.
        /// </summary>
        private int _pageCount;

        public SaveMode CurrentMode { get; private set; } = SaveMode.SeparateFiles;
        public string SessionFolder => _sessionFolder;
        public string AadhaarNumber => _aadhaar;
        public int PageCount => _pageCount;
        public string TempDir => _tempDir;

        /// <summary>
        /// Fixed at construction to a .temp_scans folder beside the executable; SaveTempPage writes
        /// there and ClearTemp empties it.
        /// </summary>
        private readonly string _tempDir;

        /// <summary>For multi-page mode: accumulates pages before saving.</summary>
        private PdfSharp.Pdf.PdfDocument? _multiPageDoc;
        /// <summary>
        /// Target of the merged PDF, set by StartSession in SingleFile mode to the same name the
        /// first separate page would get.
        /// </summary>
        private string? _multiPagePath;

        /// <summary>
        /// Holds a scanned page image and its OCR word positions until the session is finished.
        /// </summary>
        private List<(Bitmap image, List<WordLayout>? wordLayouts)> _sessionPages = new();

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists, so constructing the service
        /// again is harmless.
        /// </summary>
        public PdfService()
        {
            _tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".temp_scans");
            Directory.CreateDirectory(_tempDir);
        }

        /// <summary>
        /// Starts a new scanning session — records the Aadhaar number and output folder.
        /// </summary>
        public void StartSession(string aadhaar, string baseOutputDir, SaveMode mode)
        {
            // The counter restarts at 0 so file names begin again at the base name; for ID
            // 234567890123 the folder becomes <baseOutputDir>/234567890123.
            _aadhaar = aadhaar;
            CurrentMode = mode;
            _pageCount = 0;

            // Create session folder: <outputDir>/<aadhaar>/
            _sessionFolder = Path.Combine(baseOutputDir, aadhaar);
            // An existing folder is reused, so a new session for the same ID writes into the same
            // place.
            Directory.CreateDirectory(_sessionFolder);

            if (mode == SaveMode.SingleFile)
            {
                // Pre-create path for multi-page PDF
                _multiPagePath = GetFilePath(0);
                // Pages buffered by an earlier SingleFile session are freed and dropped here so they
                // are not merged into this one.
                _sessionPages.ForEach(page => page.image.Dispose());
                _sessionPages.Clear();
            }
        }

        /// <summary>
        /// Generates the final PDF(s) for SingleFile mode after all pages are scanned.
        /// </summary>
        public void EndSession()
        {
            if (CurrentMode == SaveMode.SingleFile)
            {
                // With nothing buffered no file is written, and GetSessionFiles then returns an
                // empty list because the merged path does not exist.
                if (_sessionPages.Count == 0) return;

                using var doc = new PdfSharp.Pdf.PdfDocument();
                doc.Info.Title = "Aadhaar " + _aadhaar;
                doc.Info.Author = "CONTOSO IMAGING CORP";
                doc.Info.Creator = "AASCAN by CONTOSO IMAGING CORP";

                // Pages are rendered in the current buffer order, so any ReorderPages calls must
                // come before this.
                foreach (var pageData in _sessionPages)
                {
                    AddImagePageToDoc(doc, pageData.image, pageData.wordLayouts);
                }

                doc.Save(_multiPagePath);
            }
        }

        /// <summary>
        /// Resets session state (call when scanning is done).
        /// </summary>
        public void Reset()
        {
            // Session fields, buffered pages and temp files are cleared; CurrentMode keeps its
            // last value until the next StartSession.
            _aadhaar = null;
            _sessionPages.ForEach(page => page.image.Dispose());
            _sessionPages.Clear();
            _sessionFolder = null;
            _pageCount = 0;
            _multiPageDoc?.Dispose();
            _multiPageDoc = null;
            _multiPagePath = null;
            ClearTemp();
        }

        /// <summary>
        /// Clears the temporary preview directory.
        /// </summary>
        public void ClearTemp()
        {
            // Any IO error, such as a locked file, ends the loop and is swallowed, so some files
            // may remain afterwards.
            try
            {
                if (Directory.Exists(_tempDir))
                {
                    foreach (var file in Directory.GetFiles(_tempDir))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch { /* Best effort cleanup */ }
        }

        /// <summary>
        /// Saves a scanned bitmap directly to the temporary directory.
        /// </summary>
        public void SaveTempPage(int index, System.Drawing.Bitmap image, string? aadhaar)
        {
            // Example: index 7 with no ID gives 0007_unknown.png; the D4 padding keeps names
            // sorting in index order up to 9999.
            string safeAadhaar = string.IsNullOrEmpty(aadhaar) ? "unknown" : aadhaar;
            string fileName = $"{index:D4}_{safeAadhaar}.png";
            string path = Path.Combine(_tempDir, fileName);
            image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        /// <summary>
        /// Saves a scanned bitmap as a PDF page.
        /// </summary>
        /// <param name="image">Scanned image (bitmap)</param>
        /// <param name="wordLayouts">Optional list of words with coordinates for searchable text</param>
        /// <returns>Full path of the saved PDF file</returns>
        public string SavePage(System.Drawing.Bitmap image, List<WordLayout>? wordLayouts = null)
        {
            // Either field being null means StartSession has not run or Reset has cleared it
            // since.
            if (_aadhaar == null || _sessionFolder == null)
                throw new InvalidOperationException("Session not started. Call StartSession() first.");

            if (CurrentMode == SaveMode.SeparateFiles)
            {
                return SaveAsSeparatePdf(image, wordLayouts);
            }
            else
            {
                // A copy is stored so the buffered page stays independent of the caller's bitmap
                // until EndSession renders it; the returned path is where EndSession will write,
                // and no file exists there yet.
                _sessionPages.Add((new Bitmap(image), wordLayouts));
                _pageCount++;
                return _multiPagePath!;
            }
        }

        /// <summary>
        /// Moves a page in the final PDF list (used for drag-and-drop reordering).
        /// </summary>
        public void ReorderPages(int sourceIndex, int targetIndex)
        {
            // Out-of-range indexes are ignored. Example: with pages [A, B, C], moving 0 to 2
            // removes A to give [B, C], then inserts at 2 to give [B, C, A].
            if (sourceIndex < 0 || sourceIndex >= _sessionPages.Count || targetIndex < 0 || targetIndex >= _sessionPages.Count)
                return;
    
            var item = _sessionPages[sourceIndex];
            _sessionPages.RemoveAt(sourceIndex);
            _sessionPages.Insert(targetIndex, item);
        }

        /// <summary>
        /// Drops a deleted page from the output: its buffered copy in SingleFile mode, its file in
        /// SeparateFiles mode. The counter stays, so later pages keep new file names.
        /// </summary>
        public void RemovePage(int index, string path)
        {
            if (CurrentMode == SaveMode.SingleFile)
            {
                _sessionPages[index].image.Dispose();
                _sessionPages.RemoveAt(index);
            }
            else
                File.Delete(path);
        }

        // ----------------------------------------------------------------
        // PRIVATE HELPERS
        // ----------------------------------------------------------------

        private string SaveAsSeparatePdf(System.Drawing.Bitmap image, List<WordLayout>? wordLayouts)
        {
            // The path uses the count before it is incremented, so the first page gets index 0 and
            // the base name and the second gets -1. The title uses the count after, so index 0
            // reads Page 1.
            string filePath = GetFilePath(_pageCount);
            _pageCount++;

            using var doc = new PdfSharp.Pdf.PdfDocument();
            doc.Info.Title = $"Aadhaar {_aadhaar} — Page {_pageCount}";
            doc.Info.Creator = "AASCAN by CONTOSO IMAGING CORP";
            doc.Info.Author = "CONTOSO IMAGING CORP";

            AddImagePageToDoc(doc, image, wordLayouts);
            doc.Save(filePath);
            return filePath;
        }

        /// <summary>
        /// Adds one A4 page and draws the bitmap centred and fitted to it. Each OCR word is then
        /// laid over its spot as transparent text, so the PDF can be searched and selected.
        /// </summary>
        private static void AddImagePageToDoc(PdfSharp.Pdf.PdfDocument doc, System.Drawing.Bitmap bitmap, List<WordLayout>? wordLayouts)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromMillimeter(210);   // A4 width
            page.Height = XUnit.FromMillimeter(297);  // A4 height

            using var gfx = XGraphics.FromPdfPage(page);

            // Convert bitmap to XImage via memory stream
            using var ms = new System.IO.MemoryStream();
            // The bitmap reaches PdfSharp as PNG bytes; Position must go back to 0, or XImage
            // would start reading at the end of the stream.
            bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            ms.Position = 0;

            using (var xImage = XImage.FromStream(ms))
            {
                // Scale image to fit the page while maintaining aspect ratio
                double pageW = page.Width.Point;
                double pageH = page.Height.Point;
                double imgW = xImage.PixelWidth;
                double imgH = xImage.PixelHeight;

                // Example: A4 is about 595 by 842 points. A 2480 by 3508 pixel scan gives 0.24 on
                // both axes and fills the page. A 3508 by 2480 scan takes 595/3508 ≈ 0.17, is
                // drawn about 595 by 421, and is centred with offsetY ≈ 211.
                double scale = Math.Min(pageW / imgW, pageH / imgH);
                double drawW = imgW * scale;
                double drawH = imgH * scale;
                double offsetX = (pageW - drawW) / 2;
                double offsetY = (pageH - drawH) / 2;

                gfx.DrawImage(xImage, offsetX, offsetY, drawW, drawH);

                // Overlay invisible text for searchability
                if (wordLayouts != null && wordLayouts.Count > 0)
                {
                    foreach (var word in wordLayouts)
                    {
                        // Map OCR coordinates back to the scaled/fitted PDF page area
                        double x = offsetX + (word.Region.X * scale);
                        double y = offsetY + (word.Region.Y * scale);
                        double w = word.Region.Width * scale;
                        double h = word.Region.Height * scale;

                        // Size font to fit height, making it searchable without visual clutter
                        var font = new XFont("Segoe UI", h > 0 ? h * 0.8 : 10);

                        // Text is anchored at the box's top-left; the transparent brush shows
                        // nothing, but the text stays in the page content for search and
                        // selection.
                        gfx.DrawString(word.Text, font, XBrushes.Transparent,
                            new XRect(x, y, w, h),
                            XStringFormats.TopLeft);
                    }
                }
            }
        }


        /// <summary>
        /// Depends on _aadhaar and _sessionFolder set by StartSession. Index 0 maps to the
        /// unsuffixed name, which is also the merged file name in SingleFile mode.
        /// </summary>
        private string GetFilePath(int index)
        {
            // First page: AADHAAR.pdf, subsequent: AADHAAR-1.pdf, AADHAAR-2.pdf ...
            string fileName = index == 0 ? $"{_aadhaar}.pdf" : $"{_aadhaar}-{index}.pdf";
            return Path.Combine(_sessionFolder, fileName);
        }

        /// <summary>
        /// Lists all PDF files saved in the current session folder.
        /// </summary>
        public List<string> GetSessionFiles()
        {
            var files = new List<string>();
            // Without an active session the result is an empty list, never null.
            if (_sessionFolder == null || _aadhaar == null) return files;

            if (CurrentMode == SaveMode.SingleFile)
            {
                if (_multiPagePath != null && File.Exists(_multiPagePath))
                    files.Add(_multiPagePath);
            }
            else
            {
                // SeparateFiles paths are rebuilt from the counter with the same naming rule and
                // are not checked on disk.
                for (int i = 0; i < _pageCount; i++)
                    files.Add(GetFilePath(i));
            }

            return files;
        }
    }
}

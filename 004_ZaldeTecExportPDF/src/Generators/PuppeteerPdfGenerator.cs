using Microsoft.Extensions.Logging;
using PuppeteerSharp;
using PuppeteerSharp.Media;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Operations;
using ZaldeTec.ExportPDF.Exceptions;
using ZaldeTec.ExportPDF.Extensions;

namespace ZaldeTec.ExportPDF.Generators
{
	/// <summary>
	/// Prints pages of the web client to PDF in headless Chrome, the build Startup downloads with
	/// BrowserFetcher. Registered as a singleton: one browser is shared by all exports and started
	/// again once it has closed. Several pages come back merged into one PDF, in the given order.
	/// Failures come back as an error result: a missing Chrome as BrowserNotInstalledException, a
	/// page that does not finish loading as TimeoutLoadDashboardException, a browser that closed
	/// during the export as BrowserIsClosedException, a cancellation as OperationCanceledException.
	/// </summary>
	public sealed class PuppeteerPdfGenerator : IPdfGenerator, IAsyncDisposable
	{
		private const string PdfContentType = "application/pdf";

		/// <summary>
		/// How long a page may take until the network is idle.
		/// </summary>
		private const int LoadTimeoutMs = 120_000;

		private readonly ILogger<PuppeteerPdfGenerator> _logger;
		private readonly SemaphoreSlim _launchLock = new(1, 1);
		private IBrowser? _browser;

		public PuppeteerPdfGenerator(ILogger<PuppeteerPdfGenerator> logger)
		{
			_logger = logger;
		}

		public Task<IOperationResult<IFileContent>> GetPdfByUrlAsync(
			PdfPageDto page, IPdfGenerateOptions options, ProcessType processType, CancellationToken ctx) =>
			GetPdfByUrlsAsync(new[] { page }, options, processType, ctx);

		public Task<IOperationResult<IFileContent>> GetPdfByUrlsAsync(
			IReadOnlyCollection<PdfPageDto> pages, IPdfGenerateOptions options, ProcessType processType, CancellationToken ctx) =>
			GenerateAsync(pages.Count, processType, async (browser, pdfs) =>
			{
				int i = 0;
				foreach (var page in pages)
					pdfs[i++] = await PrintAsync(browser, page.Url, page.Height, options, ctx);
			}, ctx);

		public Task<IOperationResult<IFileContent>> GetPdfByUrlsParallelAsync(
			IEnumerable<string> list, IPdfGenerateOptions options, int maxDegreeOfParallelism, ProcessType processType,
			CancellationToken ctx)
		{
			var urls = list.ToList();
			return GenerateAsync(urls.Count, processType, (browser, pdfs) =>
				Parallel.ForEachAsync(Enumerable.Range(0, urls.Count),
					new ParallelOptions { MaxDegreeOfParallelism = maxDegreeOfParallelism, CancellationToken = ctx },
					async (i, ct) => pdfs[i] = await PrintAsync(browser, urls[i], null, options, ct)), ctx);
		}

		private async Task<IOperationResult<IFileContent>> GenerateAsync(
			int count, ProcessType processType, Func<IBrowser, byte[][], Task> print, CancellationToken ctx)
		{
			try
			{
				ctx.ThrowIfCancellationRequested();
				var browser = await GetBrowserAsync();
				var pdfs = new byte[count][];
				await print(browser, pdfs);

				var file = pdfs.Length == 1
					? pdfs[0].ToFileContent(PdfContentType)
					: ExportHelper.MergePDFs(pdfs).ToFileContent(PdfContentType);
				return OperationResult.Success(file);
			}
			catch (TargetClosedException e) when (_browser is null || _browser.IsClosed || !_browser.IsConnected)
			{
				_logger.LogError(e, "The browser closed during a {ProcessType} PDF export", processType);
				return OperationResult.Error<IFileContent>(new BrowserIsClosedException(e.Message, e));
			}
			catch (Exception e)
			{
				if (e is not OperationCanceledException)
					_logger.LogError(e, "A {ProcessType} PDF export failed", processType);
				return OperationResult.Error<IFileContent>(e);
			}
		}

		private async Task<byte[]> PrintAsync(IBrowser browser, string url, int? height, IPdfGenerateOptions options,
			CancellationToken ctx)
		{
			await using var page = await browser.NewPageAsync();
			if (!string.IsNullOrEmpty(options.CultureInfo?.Name))
				await page.SetExtraHttpHeadersAsync(new Dictionary<string, string> { ["Accept-Language"] = options.CultureInfo.Name });

			var (width, customHeight) = options.CustomSize;
			var pdfOptions = new PdfOptions { PrintBackground = true };
			if (height is not null)
			{
				// A page with its own height (based on panel size) is printed as one sheet of the
				// dashboard's size, laid out at that size.
				await page.SetViewportAsync(new ViewPortOptions { Width = width, Height = height.Value });
				pdfOptions.Width = $"{width}px";
				pdfOptions.Height = $"{height.Value}px";
			}
			else
			{
				pdfOptions.Landscape = options.Orientation == PdfOrientation.Landscape;
				if (options.Format == PdfPaperFormat.Custom)
				{
					pdfOptions.Width = $"{width}px";
					pdfOptions.Height = $"{customHeight}px";
				}
				else
				{
					pdfOptions.Format = PaperFormat.A4;
				}
			}

			try
			{
				await page.GoToAsync(url, new NavigationOptions
				{
					Timeout = LoadTimeoutMs,
					WaitUntil = new[] { WaitUntilNavigation.Networkidle0 },
					CancellationToken = ctx
				});
			}
			catch (NavigationException e) when (!ctx.IsCancellationRequested && e.InnerException is TimeoutException)
			{
				throw new TimeoutLoadDashboardException(e.Message, e);
			}

			ctx.ThrowIfCancellationRequested();
			return await page.PdfDataAsync(pdfOptions);
		}

		private async Task<IBrowser> GetBrowserAsync()
		{
			if (_browser is { IsClosed: false, IsConnected: true })
				return _browser;

			await _launchLock.WaitAsync();
			try
			{
				if (_browser is { IsClosed: false, IsConnected: true })
					return _browser;

				var chrome = new BrowserFetcher().GetInstalledBrowsers().FirstOrDefault(b => b.Browser == SupportedBrowser.Chrome)
					?? throw new BrowserNotInstalledException("Chrome is not installed");

				if (_browser is not null)
					await _browser.DisposeAsync();

				// Without --no-sandbox Chrome does not start as root (containers).
				_browser = await Puppeteer.LaunchAsync(new LaunchOptions
				{
					Headless = true,
					ExecutablePath = chrome.GetExecutablePath(),
					Args = new[] { "--no-sandbox" }
				});
				return _browser;
			}
			finally
			{
				_launchLock.Release();
			}
		}

		public async ValueTask DisposeAsync()
		{
			if (_browser is not null)
				await _browser.DisposeAsync();
			_launchLock.Dispose();
		}
	}
}

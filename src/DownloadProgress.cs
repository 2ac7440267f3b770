/*
 * Running byte and file totals carried by each throttled progress report from the downloader.
 */
namespace BrameZo;

internal sealed record DownloadProgress(long BytesDownloaded, long TotalBytes, int FilesCompleted, int TotalFiles);

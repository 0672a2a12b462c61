// Stand-in for Google.Apis.Drive.v3 (not served; the Drive server cannot be had): the DriveService surface
// that GoogleDriveProvider calls. Files are kept in a local folder ({AppData}/TorreTix/drive-standin):
// one blob per file id beside an index of their metadata, with Drive's ids, parents, revisions and md5
// checksums. Sign-in stays Google.Apis.Auth's:
// every request asks the initializer's credential for its access token first.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Upload;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Google.Apis.Drive.v3;

public class DriveService
{
    public static class Scope
    {
        public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
    }

    private static readonly object Gate = new();
    private readonly object? _credential;
    internal readonly string Root;

    public DriveService(BaseClientService.Initializer initializer)
    {
        _credential = initializer.HttpClientInitializer;
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorreTix", "drive-standin");
        Directory.CreateDirectory(Root);
        About = new AboutResource(this);
        Files = new FilesResource(this);
    }

    public AboutResource About { get; }
    public FilesResource Files { get; }

    internal async Task<string> AuthorizeAsync(CancellationToken ct)
    {
        if (_credential is not ITokenAccess access)
            throw new UnauthorizedAccessException("Drive requests need a signed-in credential.");
        var token = await access.GetAccessTokenForRequestAsync(null, ct);
        if (string.IsNullOrEmpty(token))
            throw new UnauthorizedAccessException("The credential gave no access token.");
        return token;
    }

    internal string? AccountEmail()
    {
        var parts = (_credential as UserCredential)?.Token?.IdToken?.Split('.');
        if (parts is not { Length: 3 }) return null;
        var payload = parts[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
        return doc.RootElement.TryGetProperty("email", out var email) ? email.GetString() : null;
    }

    internal T WithIndex<T>(Func<List<DriveFile>, T> work, bool save = false)
    {
        lock (Gate)
        {
            var path = Path.Combine(Root, "index.json");
            var files = System.IO.File.Exists(path)
                ? JsonSerializer.Deserialize<List<DriveFile>>(System.IO.File.ReadAllText(path)) ?? []
                : [];
            var result = work(files);
            if (save) System.IO.File.WriteAllText(path, JsonSerializer.Serialize(files));
            return result;
        }
    }

    internal string BlobPath(string id) => Path.Combine(Root, id + ".bin");

    internal DriveFile Write(DriveFile file, byte[] content)
    {
        System.IO.File.WriteAllBytes(BlobPath(file.Id!), content);
        file.Size = content.LongLength;
        file.Md5Checksum = Convert.ToHexStringLower(MD5.HashData(content));
        file.HeadRevisionId = Guid.NewGuid().ToString("N");
        file.ModifiedTimeDateTimeOffset = DateTimeOffset.UtcNow;
        return Copy(file);
    }

    internal static DriveFile Copy(DriveFile f) => new()
    {
        Id = f.Id, Name = f.Name, MimeType = f.MimeType, Size = f.Size,
        ModifiedTimeDateTimeOffset = f.ModifiedTimeDateTimeOffset, HeadRevisionId = f.HeadRevisionId,
        Md5Checksum = f.Md5Checksum, Parents = f.Parents?.ToList(),
    };
}

public class AboutResource(DriveService service)
{
    public GetRequest Get() => new(service);

    public class GetRequest(DriveService service)
    {
        public string? Fields { get; set; }

        /// <summary>
        /// The Fields value is ignored. The address comes from the email claim in the credential's
        /// ID token, and is null when there is no token or claim, where the real about.get returns
        /// the account record the server holds.
        /// </summary>
        public async Task<Data.About> ExecuteAsync(CancellationToken ct = default)
        {
            await service.AuthorizeAsync(ct);
            return new Data.About { User = new Data.User { EmailAddress = service.AccountEmail() } };
        }
    }
}

public class FilesResource(DriveService service)
{
    public ListRequest List() => new(service);
    public GetRequest Get(string fileId) => new(service, fileId);
    public CreateRequest Create(DriveFile body) => new(service, body);
    public CreateMediaUpload Create(DriveFile body, Stream stream, string contentType) => new(service, body, stream, contentType);
    public UpdateMediaUpload Update(DriveFile body, string fileId, Stream stream, string contentType) => new(service, body, fileId, stream);
    public DeleteRequest Delete(string fileId) => new(service, fileId);

    private static DriveFile Insert(DriveService service, DriveFile body, byte[] content, string contentType)
    {
        var file = new DriveFile
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = body.Name,
            MimeType = body.MimeType ?? contentType,
            Parents = body.Parents is { Count: > 0 } ? body.Parents.ToList() : ["root"],
        };
        return service.WithIndex(files => { files.Add(file); return service.Write(file, content); }, save: true);
    }

    public class ListRequest(DriveService service)
    {
        public string? Q { get; set; }
        public string? Fields { get; set; }
        public int? PageSize { get; set; }

        /// <summary>
        /// Only the first name =, 'id' in parents and mimeType = terms of Q are read, and they are
        /// always joined as if by and. Other terms such as trashed, contains, not or or are
        /// ignored, and no next-page token is returned, unlike Drive's query language and paging.
        /// </summary>
        public async Task<Data.FileList> ExecuteAsync(CancellationToken ct = default)
        {
            await service.AuthorizeAsync(ct);
            var q = Q ?? string.Empty;
            var name = Regex.Match(q, @"name\s*=\s*'((?:\\.|[^'\\])*)'");
            var parent = Regex.Match(q, @"'([^']+)'\s+in\s+parents");
            var mime = Regex.Match(q, @"mimeType\s*=\s*'([^']*)'");
            var matches = service.WithIndex(files => files
                .Where(f => !name.Success || f.Name == Regex.Replace(name.Groups[1].Value, @"\\(.)", "$1"))
                .Where(f => !parent.Success || f.Parents?.Contains(parent.Groups[1].Value) == true)
                .Where(f => !mime.Success || f.MimeType == mime.Groups[1].Value)
                .Take(PageSize ?? 100)
                .Select(DriveService.Copy)
                .ToList());
            return new Data.FileList { Files = matches };
        }
    }

    public class GetRequest(DriveService service, string fileId)
    {
        public string? Fields { get; set; }

        public async Task<DriveFile> ExecuteAsync(CancellationToken ct = default)
        {
            await service.AuthorizeAsync(ct);
            // A missing id throws FileNotFoundException here, and so do update and delete, where
            // the real client throws GoogleApiException with a 404 status.
            return service.WithIndex(files => files.FirstOrDefault(f => f.Id == fileId) is { } f
                ? DriveService.Copy(f)
                : throw new FileNotFoundException($"File not found: {fileId}"));
        }

        public async Task<IDownloadProgress> DownloadAsync(Stream stream, CancellationToken ct = default)
        {
            try
            {
                await service.AuthorizeAsync(ct);
                await using var blob = System.IO.File.OpenRead(service.BlobPath(fileId));
                await blob.CopyToAsync(stream, ct);
                return new Progress(DownloadStatus.Completed, blob.Length, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new Progress(DownloadStatus.Failed, 0, ex);
            }
        }

        private sealed record Progress(DownloadStatus Status, long BytesDownloaded, Exception? Exception) : IDownloadProgress;
    }

    public class CreateRequest(DriveService service, DriveFile body)
    {
        public string? Fields { get; set; }

        public async Task<DriveFile> ExecuteAsync(CancellationToken ct = default)
        {
            await service.AuthorizeAsync(ct);
            // A metadata-only create still writes an empty blob, so it reports Size 0 and the MD5
            // of no bytes, while Drive gives folders no size or checksum.
            return Insert(service, body, [], "application/octet-stream");
        }
    }

    public abstract class MediaUpload(DriveService service, Stream stream)
    {
        public string? Fields { get; set; }
        public DriveFile? ResponseBody { get; private set; }

        public async Task<IUploadProgress> UploadAsync(CancellationToken ct = default)
        {
            try
            {
                await service.AuthorizeAsync(ct);
                using var ms = new MemoryStream();
                await stream.CopyToAsync(ms, ct);
                ResponseBody = Store(service, ms.ToArray());
                return new Progress(UploadStatus.Completed, ms.Length, null);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return new Progress(UploadStatus.Failed, 0, ex);
            }
        }

        private protected abstract DriveFile Store(DriveService service, byte[] content);

        private sealed record Progress(UploadStatus Status, long BytesSent, Exception? Exception) : IUploadProgress;
    }

    public class CreateMediaUpload(DriveService service, DriveFile body, Stream stream, string contentType)
        : MediaUpload(service, stream)
    {
        private protected override DriveFile Store(DriveService service, byte[] content)
            => Insert(service, body, content, contentType);
    }

    public class UpdateMediaUpload(DriveService service, DriveFile body, string fileId, Stream stream)
        : MediaUpload(service, stream)
    {
        private protected override DriveFile Store(DriveService service, byte[] content)
            => service.WithIndex(files =>
            {
                var file = files.FirstOrDefault(f => f.Id == fileId) ?? throw new FileNotFoundException($"File not found: {fileId}");
                // Only Name is taken from the body here, and the contentType passed to Update is
                // never used. The real update also writes other fields set on the body, such as
                // Description.
                if (body.Name is not null) file.Name = body.Name;
                return service.Write(file, content);
            }, save: true);
    }

    public class DeleteRequest(DriveService service, string fileId)
    {
        public async Task<string> ExecuteAsync(CancellationToken ct = default)
        {
            await service.AuthorizeAsync(ct);
            service.WithIndex(files =>
            {
                var doomed = new HashSet<string> { fileId };
                for (var grew = true; grew;)
                    grew = files.Where(f => f.Parents?.Any(doomed.Contains) == true).Select(f => doomed.Add(f.Id!)).ToList().Contains(true);
                if (!files.Any(f => f.Id == fileId)) throw new FileNotFoundException($"File not found: {fileId}");
                files.RemoveAll(f => doomed.Contains(f.Id!));
                foreach (var id in doomed) System.IO.File.Delete(service.BlobPath(id));
                return 0;
            }, save: true);
            return string.Empty;
        }
    }
}

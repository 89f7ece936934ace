/*
 * Handles the patch notes JSON: fetches it through the download service, writes it to a local
 * path, and reads or removes that local copy. Services are resolved once in the constructor from
 * the runtime context. Fetch failures are logged and returned as errors, while local read failures
 * are logged and surface as null. The download uses the bare file name, so it resolves against
 * whatever base URL the download service holds.
 */
namespace Launcher.UI.Services;

using Launcher.UI.Models;
using CalviTor.Patch.Core;
using CalviTor.Patch.Core.IO.Downloads;
using CalviTor.Patch.Core.IO.Files;
using CalviTor.Patch.Core.IO.Http;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Loggers;
using CalviTor.Patch.Core.Runtimes;
using CalviTor.Patch.Core.Serialization;
using CalviTor.Patch.Core.Services;
using System.IO;
using System.Threading.Tasks;

class PatchnotesProcessor : BaseService<PatchnotesProcessor>
{

    /// <summary>
    /// Used both as the relative download URL and as the local file name.
    /// </summary>
    public static readonly string PatchnoteFileName = "patchnotes.json";
        
    private IDownloadService _downloadService;
    private IFileService _fileService;
    private IJsonSerializationService _serializationService;

    public PatchnotesProcessor(IRuntimeContext context) : base(context)
    {
        _downloadService = GetService<IDownloadService>();
        _fileService = GetService<IFileService>();
        _serializationService = GetService<IJsonSerializationService>();
    }

    public override void Initialize()
    {
        base.Initialize();
    }

    public async Task<Result<PatchNotes, DownloadErrorPayload>> FetchPatchNotes(CancellationToken cancellationToken)
    {

        // No byte range is set, so the whole file is requested.
        var patchnoteDownloadOptions = new DownloadOptions
        {
            Range = Optional<Range>.None()
        };

        var patchNotesResult = await _downloadService.DownloadJsonAsync<PatchNotes>(
            PatchnoteFileName,
            patchnoteDownloadOptions,
            cancellationToken);

        if (patchNotesResult.IsError)
        {
            Logger.Warning($"The [{PatchnoteFileName}] patch notes cannot be downloaded. Error: [{patchNotesResult.Error.Error.ToString()}] - Status Code: [{patchNotesResult.Error.StatusCode}]");
            // The error payload converts implicitly to the failing Result.
            return patchNotesResult.Error;
        }

        return patchNotesResult.Ok;
    }

    public void StorePatchNotesLocally(PatchNotes patchNotes, AbsolutePath localPatchNotesPath)
    {
        DeleteLocalPatchNotes(localPatchNotesPath);

        var json = _serializationService.Serialize(patchNotes);
        _fileService.WriteContent(localPatchNotesPath, json);
    }

    /// <summary>
    /// Null means either no file or an unreadable one; callers cannot tell which.
    /// </summary>
    public PatchNotes? LoadLocalPatchNotes(AbsolutePath localPatchNotesPath)
    {
        if (!_fileService.Exists(localPatchNotesPath))
        {
            return null;
        }

        try
        {
            // Read straight from disk rather than through the file service; read and
            // deserialization errors are both caught below and become null.
            var json = File.ReadAllText(localPatchNotesPath.ToString());
            return _serializationService.Deserialize<PatchNotes>(json);
        }
        catch (Exception ex)
        {
            Logger.Warning($"Cannot read local patch notes from [{localPatchNotesPath}]: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Does nothing when the file is absent.
    /// </summary>
    public void DeleteLocalPatchNotes(AbsolutePath localPatchNotesPath)
    {
        if (_fileService.Exists(localPatchNotesPath))
        {
            _fileService.Delete(localPatchNotesPath);
        }
    }
}

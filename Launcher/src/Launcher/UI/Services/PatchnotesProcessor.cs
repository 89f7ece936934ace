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

/// <summary>
/// Downloads, caches and reloads patch notes. One file name serves as both the remote relative URL
/// and the local cache name.
/// </summary>
class PatchnotesProcessor : BaseService<PatchnotesProcessor>
{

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

    public async Task<Result<PatchNotes, DownloadErrorPayload>> FetchPatchnodes(CancellationToken cancellationToken)
    {

        // No range, so the whole file is requested.
        var patchnoteDownloadOptions = new DownloadOptions
        {
            Range = Optional<Range>.None()
        };

        var patchnodesResult = await _downloadService.DownloadJsonAsync<PatchNotes>(
            (HttpRelativeUrl) PatchnoteFileName,
            patchnoteDownloadOptions,
            cancellationToken);

        // A failure is logged and returned as the error side of the Result instead of being
        // thrown.
        if (patchnodesResult.IsError)
        {
            Logger.Warning($"The [{PatchnoteFileName}] patchndes cannot be downloaded. Error: [{patchnodesResult.Error.Error.ToString()}] - Status Code: [{patchnodesResult.Error.StatusCode}]");
            return patchnodesResult.Error;
        }

        return patchnodesResult.Ok;
    }

    public void StorePatchNodesLocally(PatchNotes nodes, AbsolutePath localPatchNodePath)
    {
        // The old cache is removed first. If serializing or writing then throws, no cache file is
        // left.
        DeleteLocalPatchNodes(localPatchNodePath);

        var json = _serializationService.Serialize(nodes);
        _fileService.WriteContent(localPatchNodePath, json);
    }

    public PatchNotes? LoadLocalPatchNotes(AbsolutePath localPatchNodePath)
    {
        if (!_fileService.Exists(localPatchNodePath))
        {
            return null;
        }

        // An unreadable or malformed cache is logged and treated like a missing one (null).
        try
        {
            var json = File.ReadAllText(localPatchNodePath.ToString());
            return _serializationService.Deserialize<PatchNotes>(json);
        }
        catch (Exception ex)
        {
            Logger.Warning($"Cannot read local patch notes from [{localPatchNodePath}]: {ex.Message}");
            return null;
        }
    }

    public void DeleteLocalPatchNodes(AbsolutePath localPatchNodePath)
    {
        if (_fileService.Exists(localPatchNodePath))
        {
            _fileService.Delete(localPatchNodePath);
        }
    }
}

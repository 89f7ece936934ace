/*
 * Processing step that prefers online patch notes and falls back to the locally cached copy,
 * announcing whichever it gets through PatchNodeMessage. Online notes are broadcast first and then
 * cached in the app folder, replacing the old file. If neither source yields notes, nothing is
 * broadcast.
 */
namespace Launcher.UI.Steps;

using Launcher.UI.Messages;
using Launcher.UI.Services;
using CalviTor.Patch.Core.IO.Paths;
using CalviTor.Patch.Core.Updater.IO.Paths;
using CalviTor.Patch.Updater.Common;
using CalviTor.Patch.Updater.Common.Steps;
using System.Threading.Tasks;

class GetPatchNotesStep : IProcessingStep
{
	private readonly UpdaterRuntimeContext _context;
    private readonly IUpdaterPathService _pathService;
    private readonly PatchnotesProcessor _patchNoteProcessor;

	public GetPatchNotesStep(UpdaterRuntimeContext context) 
    {
        _context = context;
		_pathService = context.GetService<IUpdaterPathService>();
		_patchNoteProcessor = new PatchnotesProcessor(context);
    }

	public async Task ExecuteAsync(CancellationToken token)
	{

	    await CheckPatchnotes(_context, token);
    
	}


    private async Task CheckPatchnotes(UpdaterRuntimeContext context, CancellationToken token)
    {
        AbsolutePath appFolderPath = _pathService.GetApplicationSubfolderPath(PathConstants.AppFolderName);
        AbsolutePath localPatchNotesPath = appFolderPath.Combine(PatchnotesProcessor.PatchnoteFileName);
        
        var onlinePatchNotes = await _patchNoteProcessor.FetchPatchNotes(token);
        // Checks the Ok value rather than IsError, so a success carrying null also falls through
        // to the local copy.
        if (onlinePatchNotes.Ok is not null)
        {
            MessageBase.Broadcast(new PatchNodeMessage()
            {
                patchNotes = onlinePatchNotes.Ok!,
                onlineAvailable = true
            });

            // Caching follows the broadcast, so a write exception here comes after the UI already
            // has the notes.
            _patchNoteProcessor.StorePatchNotesLocally(onlinePatchNotes.Ok, localPatchNotesPath);

            return;
        }

        // After a failed fetch, the copy saved by an earlier successful run is used and flagged as
        // offline.
        var localPatchNotes = _patchNoteProcessor.LoadLocalPatchNotes(localPatchNotesPath);
        if (localPatchNotes is not null)
        {
            MessageBase.Broadcast(new PatchNodeMessage()
            {
                patchNotes = localPatchNotes,
                onlineAvailable = false
            });
        }
    }
}

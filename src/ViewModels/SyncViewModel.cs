/*
 * Uploads the current user's queued offline mark changes and reports how many remain. SyncAll
 * groups the changes by scope key. For each scope it sets the workflow to DRAFT, saves every
 * queued mark using the OutOf value of the latest change, and clears that scope from the queue. It
 * then refreshes this count and the shell's badge.
 */
using System.Windows.Input;
using RalbeTec.Helpers;
using RalbeTec.Services;

namespace RalbeTec.ViewModels;

public sealed class SyncViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly AsyncRelayCommand _syncAllCommand;
    private bool _isBusy;
    private string? _message;
    private int _marksCount;

    public SyncViewModel(AppServices services)
    {
        _services = services;
        _syncAllCommand = new AsyncRelayCommand(SyncAllAsync, () => !IsBusy);
    }

    public int MarksCount
    {
        get => _marksCount;
        set => SetProperty(ref _marksCount, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            if (!SetProperty(ref _isBusy, value))
            {
                return;
            }

            _syncAllCommand.RaiseCanExecuteChanged();
        }
    }

    public string? Message
    {
        get => _message;
        set => SetProperty(ref _message, value);
    }

    public ICommand SyncAllCommand => _syncAllCommand;

    public async Task RefreshAsync()
    {
        MarksCount = await _services.MarkQueue.CountAsync(_services.Auth.CurrentUserKey);
    }

    private async Task SyncAllAsync()
    {
        Message = null;
        IsBusy = true;
        try
        {
            var userKey = _services.Auth.CurrentUserKey;
            var changes = await _services.MarkQueue.GetAllAsync(userKey);
            if (changes.Count > 0)
            {
                // A failure stops the loop. Scopes already processed stay cleared, and the
                // remaining ones stay queued for the next run.
                foreach (var group in changes.GroupBy(ch => ch.Scope.ScopeKey))
                {
                    var scope = group.First().Scope;
                    // For example, three changes with OutOf 50, 50 and 40, where the 40 is newest,
                    // are all saved as out of 40.
                    var latest = group.OrderByDescending(ch => ch.UpdatedAt).First();
                    await _services.MarksEntryService.SetWorkflowStatusAsync(scope, "DRAFT");
                    await _services.MarksEntryService.SaveMarksAsync(scope, latest.OutOf, group.Select(change => (change.StudentId, change.RawMark)));
                    // The queue is cleared only after the save succeeds, so a failed save keeps
                    // that scope's changes.
                    await _services.MarkQueue.ClearScopeAsync(scope, userKey);
                }
            }

            // This message is also shown when the queue was empty.
            Message = "All pending marks synced.";
            await RefreshAsync();
            await _services.ShellVm.RefreshAsync();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }
}

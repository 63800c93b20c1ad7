using System.Linq;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class TaskCenterWindow
{
    /// <summary>
    /// A workspace can be opened only for a row with a saved checkpoint, while no action of this
    /// window runs and the main queue may change. Resume needs an unfinished checkpoint item and
    /// retry a failed one, once the details are known; logs need a batch id.
    /// </summary>
    public void RefreshActionAvailability()
    {
        var entry = TaskGrid.SelectedItem as TaskCenterEntry;
        var canOpen = !_actionBusy && _openWorkspace is not null && entry?.CheckpointPath is not null && _canChangeWorkspace();
        var current = _selectedDetails?.CurrentCheckpointItems;
        LoadWorkspaceButton.IsEnabled = canOpen;
        ResumeWorkspaceButton.IsEnabled = canOpen && current?.Any(item => item.Status != BatchCheckpointItemStatus.Succeeded) != false;
        RetryWorkspaceFailedButton.IsEnabled = canOpen && current?.Any(item => item.Status == BatchCheckpointItemStatus.Failed) != false;
        TaskLogsButton.IsEnabled = entry?.BatchId is not null;
    }
}

/*
 * Answers a recent-file lookup for one window and runs the loop that refreshes destination lists.
 * Both hold _syncRoot, so a lookup never overlaps a refresh, and the loop stops and clears
 * _updateStarted once IsEnabled is false.
 */
using System;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared;

namespace Plugins.CustomTitle
{
    public partial class JumpListRecentFileRetriever
    {
        public (string Title, string App, DateTimeOffset? DocumentTime) FindRecentFile(int windowHandle, string windowTitle)
        {
            lock (_syncRoot)
            {
                if (!IsEnabled)
                {
                    return default((string, string, DateTimeOffset?));
                }

                var destinationList = FindDestinationListForApplication(windowHandle);
                // The window's own destination list is searched when one is found; otherwise the
                // title alone is searched.
                var recentFile = destinationList != null
                    ? FindTitleForWindowHandle(destinationList, windowTitle)
                    : FindTitleForWindowHandle(windowTitle);
                // A found app id is remembered for the window handle.
                if (recentFile.App != null)
                {
                    _windowAppIds.Set(windowHandle, recentFile.App);
                }
                return recentFile;
            }
        }

        private async Task TryGetRecentDestLists()
        {
            while (true)
            {
                lock (_syncRoot)
                {
                    if (!IsEnabled)
                    {
                        _updateStarted = false;
                        return;
                    }

                    try
                    {
                        UpdateDestinationLists();
                    }
                    catch (Exception exception)
                    {
                        Logger.Exception(exception);
                    }
                }

                // The wait is outside the lock so lookups can run between refreshes; a failed
                // update is logged and the loop goes on.
                await Task.Delay(_refreshInterval);
            }
        }
    }
}

using System;

namespace DarkOrbitLauncher
{
    /// <summary>
    /// Carries the popups that the browsers' life-span handlers cancel to MainForm, which opens
    /// them in its tabs.
    /// </summary>
    public static class PopupService
    {
        public static event Action<string> RequestNewTab;

        public static void RequestTab(string url)
        {
            RequestNewTab?.Invoke(url);
        }
    }
}

using CefSharp;

namespace DarkOrbitLauncher
{
    /// <summary>
    /// Keeps popups inside the launcher: the engine's own popup window is cancelled and the target
    /// url goes to PopupService, so MainForm opens it in a tab.
    /// </summary>
    public sealed class InPlaceLifeSpanHandler : ILifeSpanHandler
    {
        public bool OnBeforePopup(IBrowser browser, string targetUrl)
        {
            PopupService.RequestTab(targetUrl);
            return true;
        }
    }
}

/*
 * Attaches ApplicationVm's handlers to ten Visio application events, and detaches them again.
 * Connect and Disconnect name the same handler for the same event, pair by pair, so a Disconnect
 * after one Connect leaves none of these handlers attached. Removal can use a new delegate object
 * because delegate removal matches by target and method, not by instance. Both methods reach the
 * events through VisioApplication, so it must be set before either is called.
 */
using Microsoft.Office.Interop.Visio;

namespace AldeVio.ViewModel
{
    public partial class ApplicationVm
    {
        // Visio Application events ===============
        private void VisioEvents_Connect()
        {
            // Each call attaches every handler once more, so calling Connect twice makes each
            // event run its handler twice, and one Disconnect then removes only one copy.
            VisioApplication.WindowActivated += new EApplication_WindowActivatedEventHandler(Application_WindowActivatedEventHandler);
            VisioApplication.WindowChanged += new EApplication_WindowChangedEventHandler(Application_WindowChangedEventHandler);
            VisioApplication.WindowTurnedToPage += new EApplication_WindowTurnedToPageEventHandler(Application_WindowTurnedToPageEventHandler);
            VisioApplication.SelectionChanged += new EApplication_SelectionChangedEventHandler(Application_SelectionChanged);
            VisioApplication.DocumentSaved += new EApplication_DocumentSavedEventHandler(Application_DocumentSavedEventHandler);
            VisioApplication.DocumentCreated += new EApplication_DocumentCreatedEventHandler(Application_DocumentCreatedEventHandler);
            VisioApplication.DocumentOpened += new EApplication_DocumentOpenedEventHandler(Application_DocumentOpenedEventHandler);
            VisioApplication.BeforeDocumentClose += new EApplication_BeforeDocumentCloseEventHandler(Application_BeforeDocumentCloseEventHandler);
            VisioApplication.NoEventsPending += new EApplication_NoEventsPendingEventHandler(Application_NoEventsPending);
            VisioApplication.MarkerEvent += new EApplication_MarkerEventEventHandler(Application_MarkerEvent);
        }

        /// <summary>
        /// Mirrors VisioEvents_Connect line for line; an event added there must also be removed
        /// here, or its handler stays attached after Disconnect.
        /// </summary>
        private void VisioEvents_Disconnect()
        {
            VisioApplication.WindowActivated -= new EApplication_WindowActivatedEventHandler(Application_WindowActivatedEventHandler);
            VisioApplication.WindowChanged -= new EApplication_WindowChangedEventHandler(Application_WindowChangedEventHandler);
            VisioApplication.WindowTurnedToPage -= new EApplication_WindowTurnedToPageEventHandler(Application_WindowTurnedToPageEventHandler);
            VisioApplication.SelectionChanged -= new EApplication_SelectionChangedEventHandler(Application_SelectionChanged);
            VisioApplication.DocumentSaved -= new EApplication_DocumentSavedEventHandler(Application_DocumentSavedEventHandler);
            VisioApplication.DocumentCreated -= new EApplication_DocumentCreatedEventHandler(Application_DocumentCreatedEventHandler);
            VisioApplication.DocumentOpened -= new EApplication_DocumentOpenedEventHandler(Application_DocumentOpenedEventHandler);
            VisioApplication.BeforeDocumentClose -= new EApplication_BeforeDocumentCloseEventHandler(Application_BeforeDocumentCloseEventHandler);
            VisioApplication.NoEventsPending -= new EApplication_NoEventsPendingEventHandler(Application_NoEventsPending);
            VisioApplication.MarkerEvent -= new EApplication_MarkerEventEventHandler(Application_MarkerEvent);
        }
    }
}

using System;
using Plugin.NFC;

namespace EldaNex.Interfaces
{
    /// <summary>
    /// What a screen that reads implant tags answers to.
    /// </summary>
    public interface INFCReader
    {
        void OnMessageReceived(ITagInfo tagInfo);
        void OnTagDiscovered(ITagInfo tagInfo, bool format);
        void OnTagConnected(object sender, EventArgs e);
        void OnTagDisconnected(object sender, EventArgs e);
        void StartListening();
        void StopListening();
    }
}

// Stand-in for the Plugin.NFC package, which is not served here: the phone's NFC reader.
// Touch stands for a tag touching the phone; it reaches the app only while it listens.
using System;
using System.Linq;

namespace Plugin.NFC
{
    public interface ITagInfo
    {
        byte[] Identifier { get; }
    }

    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);

    public interface INFC
    {
        bool IsAvailable { get; }
        bool IsEnabled { get; }
        bool IsListening { get; }
        event NdefMessageReceivedEventHandler OnMessageReceived;
        event EventHandler OniOSReadingSessionCancelled;
        void StartListening();
        void StopListening();
        void Touch(byte[] identifier);
    }

    public static class CrossNFC
    {
        public static bool IsSupported => true;

        public static INFC Current { get; } = new Reader();

        private sealed class TagInfo : ITagInfo
        {
            public byte[] Identifier { get; set; }
        }

        private sealed class Reader : INFC
        {
            public bool IsAvailable => true;
            public bool IsEnabled => true;
            public bool IsListening { get; private set; }
            public event NdefMessageReceivedEventHandler OnMessageReceived;
            public event EventHandler OniOSReadingSessionCancelled;

            public void StartListening() => IsListening = true;

            public void StopListening() => IsListening = false;

            public void Touch(byte[] identifier)
            {
                if (IsListening)
                {
                    OnMessageReceived?.Invoke(new TagInfo { Identifier = identifier });
                }
            }
        }
    }

    public static class NFCUtils
    {
        /// <summary>Upper-case hex pairs joined by the separator, e.g. 04-A1-B2.</summary>
        public static string ByteArrayToHexString(byte[] bytes, string separator = null) =>
            bytes == null ? string.Empty : string.Join(separator ?? string.Empty, bytes.Select(b => b.ToString("X2")));
    }
}

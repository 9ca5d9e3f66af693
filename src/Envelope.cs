/*
 * Defines the MessagePack wire contract shared by both ends of a session. An Envelope carries a
 * message type, a session code, permission flags and an opaque byte payload, and the payload
 * classes describe the data for the individual message kinds. The integer Key attributes fix each
 * field's position in the serialized array, so renumbering or reusing a key breaks compatibility
 * with peers built from the other numbering.
 */
using System;
using MessagePack;
using System.Collections.Generic;

namespace BraviNia.Shared
{
    /// <summary>
    /// Members get implicit values from 0 in declaration order, and MessagePack writes enums as
    /// those numbers, so new kinds must be appended to keep existing values stable.
    /// </summary>
    public enum MessageType
    {
        // Connection & Session Handshake
        SessionCodeIssued,
        RequestNewCode,
        RequestJoin,
        ConsentResponse,
        KeyExchange,
        EncryptedPayload,

        // Screen & Input
        MonitorList,
        SelectMonitor,
        ScreenFrame,
        InputEvent,

        // Terminal
        ShellCommand,
        ShellOutput,

        // File Transfer
        FileChunk,

        // Remote File Manager
        ListClientFiles,
        ClientFileList,
        RequestFileDownload,

        // Chat & UX
        ChatMessage,
        TerminateSession
    }

    public enum RemoteInputType
    {
        MouseMove, MouseDown, MouseUp, MouseWheel, KeyDown, KeyUp
    }

    /// <summary>
    /// Values are single bits so they combine; All is 1|2|4|8 = 15, and None (0) grants nothing.
    /// </summary>
    [Flags]
    public enum SessionPermissions
    {
        None = 0,
        ViewScreen = 1,
        ControlInput = 2,
        FileTransfer = 4,
        TerminalAccess = 8,
        All = ViewScreen | ControlInput | FileTransfer | TerminalAccess
    }

    [MessagePackObject]
    public class Envelope
    {
        [Key(0)] public MessageType Type { get; set; }
        [Key(1)] public string SessionCode { get; set; } = string.Empty;
        [Key(2)] public SessionPermissions Permissions { get; set; }
        /// <summary>
        /// Nullable because some message kinds need no body; SessionCrypto stores the nonce, tag
        /// and ciphertext here for EncryptedPayload envelopes.
        /// </summary>
        [Key(3)] public byte[]? Payload { get; set; }
    }

    [MessagePackObject]
    public class ScreenFramePayload
    {
        [Key(0)] public int MonitorIndex { get; set; }
        [Key(1)] public int Width { get; set; }
        [Key(2)] public int Height { get; set; }
        /// <summary>
        /// Defaults to an empty array rather than null, so a frame that was never filled still
        /// serializes.
        /// </summary>
        [Key(3)] public byte[] JpegBytes { get; set; } = Array.Empty<byte>();
    }

    [MessagePackObject]
    public class ShellCommandPayload
    {
        [Key(0)] public string CommandText { get; set; } = string.Empty;
    }

    [MessagePackObject]
    public class ShellOutputPayload
    {
        [Key(0)] public string Text { get; set; } = string.Empty;
        [Key(1)] public bool IsError { get; set; }
    }

    [MessagePackObject]
    public class FileChunkPayload
    {
        [Key(0)] public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Byte position of Data within the file, with IsLastChunk marking the final piece.
        /// </summary>
        [Key(1)] public long Offset { get; set; }
        [Key(2)] public byte[] Data { get; set; } = Array.Empty<byte>();
        [Key(3)] public bool IsLastChunk { get; set; }
    }

    [MessagePackObject]
    public class RemoteFileEntry
    {
        [Key(0)] public string Name { get; set; } = string.Empty;
        [Key(1)] public long SizeBytes { get; set; }
    }

    [MessagePackObject]
    public class ClientFileListPayload
    {
        [Key(0)] public List<RemoteFileEntry> Files { get; set; } = new List<RemoteFileEntry>();
    }

    [MessagePackObject]
    public class ChatMessagePayload
    {
        [Key(0)] public string SenderName { get; set; } = string.Empty;
        [Key(1)] public string Text { get; set; } = string.Empty;
        /// <summary>
        /// The default is the local construction time; deserialization overwrites it with the
        /// sender's value when the key is present.
        /// </summary>
        [Key(2)] public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    }
}

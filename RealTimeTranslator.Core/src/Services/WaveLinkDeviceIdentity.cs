/*
 * Classifies a Core Audio endpoint by walking the Plug and Play device tree upward from the
 * adapter it connects to, looking for nodes whose hardware IDs match two fixed USB identifiers.
 * GetConnectedAdapterInstanceId resolves the endpoint's single topology connector to the adapter's
 * instance ID. cfgmgr32 then locates that devnode and the tree root, and ReadNode turns each node
 * into its hardware IDs and parent. The Classify overload that takes a node reader does the walk
 * and the decision, so it can run with any reader. IsWaveLinkAdapter walks the same way but
 * returns at the first match, and the listed query exceptions become Unavailable or false.
 */
using NAudio.CoreAudioApi;
using System.Runtime.InteropServices;

namespace RealTimeTranslator.Core.Services;

internal sealed record WaveLinkDeviceNode(
    IReadOnlyList<string> HardwareIds,
    uint? Parent);

/// <summary>
/// Evaluates immutable PnP topology facts only.
/// </summary>
internal static partial class WaveLinkDeviceIdentity
{
    private const uint CrSuccess = 0;
    private const uint CrBufferSmall = 0x0000001A;
    private const uint CrNoSuchValue = 0x00000025;
    private const uint HardwareIdProperty = 0x00000002;
    private const uint RegMultiSz = 0x00000007;
    /// <summary>
    /// Caps both walks at 32 nodes, so an unusually deep chain ends as a failure; the visited sets
    /// catch cycles sooner.
    /// </summary>
    private const int MaxDeviceNodes = 32;
    /// <summary>
    /// Upper bound on the reported property size, so a bad length cannot force a large allocation.
    /// </summary>
    private const int MaxHardwareIdBytes = 64 * 1024;

    internal static VoiceAudioDeviceKind Classify(MMDevice device)
    {
        try
        {
            var adapterInstanceId = GetConnectedAdapterInstanceId(device);
            // The root is located with a null ID so ReadNode can recognise the top of the tree and
            // hand back a parentless node that ends the walk.
            if (adapterInstanceId is null ||
                LocateDeviceNode(out var adapterNode, adapterInstanceId) != CrSuccess ||
                LocateDeviceNode(out var rootNode, null) != CrSuccess)
                return VoiceAudioDeviceKind.Unavailable;
            // If the description property is missing, description stays null, and a render
            // endpoint then falls to Unavailable.
            device.Properties.TryGetValue(
                PropertyKeys.PKEY_Device_DeviceDesc,
                out string? description);

            return Classify(device.DataFlow, description, adapterNode, node => ReadNode(node, rootNode));
        }
        catch (Exception exception) when (IsDeviceQueryFailure(exception))
        {
            return VoiceAudioDeviceKind.Unavailable;
        }
    }

    /// <summary>
    /// Wider than the filter in IsWaveLinkAdapter, which also lets ArgumentException and
    /// InvalidCastException escape.
    /// </summary>
    private static bool IsDeviceQueryFailure(Exception exception) =>
        exception is COMException or InvalidOperationException or NotSupportedException or
            NotImplementedException or ArgumentException or InvalidCastException;

    internal static bool IsWaveLinkAdapter(MMDevice device)
    {
        try
        {
            var instanceId = GetConnectedAdapterInstanceId(device);
            if (instanceId is null ||
                LocateDeviceNode(out var node, instanceId) != CrSuccess ||
                LocateDeviceNode(out var rootNode, null) != CrSuccess)
                return false;

            var visited = new HashSet<uint>();
            uint? current = node;
            for (var depth = 0; depth < MaxDeviceNodes && current is { } currentNode; depth++)
            {
                // A node seen twice or one whose IDs or parent cannot be read ends the search with
                // false.
                if (!visited.Add(currentNode) || ReadNode(currentNode, rootNode) is not { } value)
                    return false;
                if (value.HardwareIds.Any(id =>
                    string.Equals(id, "USB\\VID_0FD9&PID_0096", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(id, "TUSBAUDIO_ENUM\\VID_0FD9&PID_0096&KS", StringComparison.OrdinalIgnoreCase)))
                    return true;
                current = value.Parent;
            }

            return false;
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    internal static string? GetConnectedAdapterInstanceId(MMDevice endpoint)
    {
        try
        {
            var topology = endpoint.DeviceTopology;
            // Only endpoints with exactly one connector are followed; any other count gives null.
            if (topology.ConnectorCount != 1)
                return null;
            var connector = topology.GetConnector(0);
            if (!connector.IsConnected)
                return null;
            var adapterEndpointId = connector.ConnectedToDeviceId;
            // A connector that reports the endpoint itself as its peer is rejected, so the adapter
            // is always a different device.
            if (string.IsNullOrWhiteSpace(adapterEndpointId) ||
                string.Equals(adapterEndpointId, endpoint.ID, StringComparison.OrdinalIgnoreCase))
                return null;
            using var enumerator = new MMDeviceEnumerator();
            using var adapter = enumerator.GetDevice(adapterEndpointId);
            return adapter.Properties.TryGetValue(PropertyKeys.PKEY_Device_InstanceId, out string instanceId)
                && !string.IsNullOrWhiteSpace(instanceId)
                    ? instanceId
                    : null;
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// Correlates immutable PnP topology facts; device queries are injected by the caller.
    /// </summary>
    internal static VoiceAudioDeviceKind Classify(
        DataFlow flow,
        string? description,
        uint? adapterNode,
        Func<uint, WaveLinkDeviceNode?> readNode)
    {
        // DataFlow.All and any other value are not classified.
        if (flow != DataFlow.Capture && flow != DataFlow.Render)
            return VoiceAudioDeviceKind.Unavailable;

        var visited = new HashSet<uint>();
        var hasWaveLinkHardware = false;
        for (var depth = 0; depth < MaxDeviceNodes && adapterNode is { } node; depth++)
        {
            if (!visited.Add(node) || readNode(node) is not { } value)
                return VoiceAudioDeviceKind.Unavailable;

            // Accumulated with |= so a match at any ancestor counts, not just the adapter node.
            hasWaveLinkHardware |= value.HardwareIds.Any(id =>
                string.Equals(id, "USB\\VID_0FD9&PID_0096", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(id, "TUSBAUDIO_ENUM\\VID_0FD9&PID_0096&KS", StringComparison.OrdinalIgnoreCase));
            // The decision waits for a parentless node, normally the root from ReadNode. For
            // example, a capture chain with no match gives Microphone, a render chain with a match
            // and description "Game" gives WaveLinkOutput, and a render chain with no match gives
            // Unavailable.
            if (value.Parent is not { } parent)
            {
                if (!hasWaveLinkHardware)
                    return flow == DataFlow.Capture
                        ? VoiceAudioDeviceKind.Microphone
                        : VoiceAudioDeviceKind.Unavailable;
                return flow == DataFlow.Render && description is "System" or "Music" or "Aux 1" or "Aux 2" or
                    "Browser" or "Voice Chat" or "SFX" or "Game"
                    ? VoiceAudioDeviceKind.WaveLinkOutput
                        : VoiceAudioDeviceKind.Unavailable;
            }

            adapterNode = parent;
        }

        // Reached only when 32 steps pass without a parentless node.
        return VoiceAudioDeviceKind.Unavailable;
    }

    private static WaveLinkDeviceNode? ReadNode(uint deviceNode, uint rootNode)
    {
        // The root is answered without querying cfgmgr32, with no IDs and no parent.
        if (deviceNode == rootNode)
            return new WaveLinkDeviceNode(Array.Empty<string>(), null);

        var identifiers = ReadHardwareIds(deviceNode);
        // A failed parent lookup yields null, which both walks treat as failure.
        return identifiers is not null && GetParent(out var parent, deviceNode) == CrSuccess
            ? new WaveLinkDeviceNode(identifiers, parent)
            : null;
    }

    /// <summary>Bounded registry read; no write/control APIs are present.</summary>
    private static unsafe string[]? ReadHardwareIds(uint deviceNode)
    {
        uint length = 0, type = 0;
        // The first call passes a null buffer to learn the required length. A missing property
        // counts as an empty ID list, not an error.
        var result = GetDeviceRegistryProperty(deviceNode, HardwareIdProperty, out type, null, ref length);
        if (result == CrNoSuchValue)
            return Array.Empty<string>();
        if (result is not (CrSuccess or CrBufferSmall))
            return null;

        // Retries while the call reports a small buffer, in case the value grew between calls; the
        // updated length sizes the next buffer.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // UTF-16 data must have an even byte count, and an empty multi-string still needs two
            // null characters, which is 4 bytes.
            if (length is < 4 or > MaxHardwareIdBytes || (length & 1) != 0)
                return null;
            var buffer = new byte[(int)length];
            uint observedType;
            fixed (byte* pointer = buffer)
                result = GetDeviceRegistryProperty(deviceNode, HardwareIdProperty, out observedType, pointer, ref length);
            if (result == CrBufferSmall)
                continue;
            // Only REG_MULTI_SZ data whose returned length fits the buffer is parsed.
            if (result != CrSuccess || observedType != RegMultiSz || length < 4 ||
                length > (uint)buffer.Length || (length & 1) != 0)
                return null;

            var value = System.Text.Encoding.Unicode
                .GetString(buffer, 0, (int)length);
            // A multi-string ends in two nulls; length 2 means an empty list. "A\0B\0\0" becomes
            // ["A","B"], while an embedded empty entry as in "A\0\0B\0\0" rejects the whole value.
            if (!value.EndsWith("\0\0", StringComparison.Ordinal))
                return null;
            if (value.Length == 2)
                return Array.Empty<string>();
            var parsed = value[..^2].Split('\0');
            return parsed.Any(string.IsNullOrEmpty) ? null : parsed;
        }

        // Three small-buffer results in a row give up with null.
        return null;
    }

    /// <summary>CM_LOCATE_DEVNODE_NORMAL=0; optional MMDevice instance ID.</summary>
    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint LocateDeviceNode(out uint deviceNode, string? deviceId, uint flags = 0);
    /// <summary>
    /// Returns a CR_ code; success fills parent with the devnode one level up.
    /// </summary>
    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_Parent")]
    private static partial uint GetParent(out uint parent, uint deviceNode, uint flags = 0);
    /// <summary>
    /// With a null buffer this fills only length; callers check the returned code before trusting
    /// type or length.
    /// </summary>
    [LibraryImport("cfgmgr32.dll", EntryPoint = "CM_Get_DevNode_Registry_PropertyW")]
    private static unsafe partial uint GetDeviceRegistryProperty(
        uint deviceNode, uint property, out uint type, byte* buffer, ref uint length, uint flags = 0);
}

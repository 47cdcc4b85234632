using System.Text.Json;
using System.Text.Json.Serialization;
using WelroRo.Client.Storage;

namespace WelroRo.Client.Groups;

/// <summary>How a group goes to one member's devices (doc §17.2). Letters may be queued because
/// they carry keys: a member who is away still gets the invitation or the change, the same way a
/// one-to-one message waits for someone offline (doc §7.2).</summary>
public interface IGroupTransport
{
    /// <summary>One letter to one device. False when nothing reached it and it was not queued.</summary>
    Task<bool> SendLetterAsync(GroupMember to, string type, string payload, bool queue);

    /// <summary>One sealed group text to one member's device (doc §6.9).</summary>
    Task<bool> SendGroupMessageAsync(GroupMember to, string sealedMsg, long ts);
}

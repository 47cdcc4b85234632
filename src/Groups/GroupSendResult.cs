using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelroRo.Client.Groups;

/// <summary>
/// Result of a group message send operation.
/// </summary>
/// <param name="Delivered">Number of recipients that successfully received the message.</param>
/// <param name="Recipients">Total number of recipients for the message.</param>
/// <param name="Ts">Timestamp of the send operation.</param>
public record GroupSendResult(int Delivered, int Recipients, long Ts)
{
    /// <summary>
    /// Deconstructs the result into its delivery counts.
    /// </summary>
    public void Deconstruct(out int delivered, out int recipients)
    {
        // This two-out overload sits beside the record's generated three-value Deconstruct, so
        // `var (d, r) = result` skips Ts.
        delivered = Delivered;
        recipients = Recipients;
    }
}

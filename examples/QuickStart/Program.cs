// Two clients on one relay: Ann shows a "qr" card, Bob imports it, and Ann writes to Bob.
// Usage: dotnet run --project examples/QuickStart -- http://127.0.0.1:8080
using WelroRo.Client;

var relay = args.Length > 0 ? args[0] : "http://127.0.0.1:8080";
var root = Directory.CreateTempSubdirectory("welroro-example-").FullName;

async Task<WelroRoClient> StartAsync(string name)
{
    var client = new WelroRoClient(new ClientOptions { ProfileDir = Path.Combine(root, name), ServerUrl = relay });
    // Real phrases come from PhraseGenerator; these only have to be long and different.
    string Phrase(int n) => $"{name}'s phrase number {n}, which is only an example and much too easy to guess for real use";
    client.CreateIdentity(Phrase(1), Phrase(2), Phrase(3), name);
    client.Initialize();
    await client.ConnectAsync();
    return client;
}

await using var ann = await StartAsync("ann");
await using var bob = await StartAsync("bob");

var received = new TaskCompletionSource<ChatMessage>();
bob.MessageReceived += m => received.TrySetResult(m);
var confirmed = new TaskCompletionSource();
ann.ContactConfirmed += _ => confirmed.TrySetResult();

await bob.ImportCardAsync(ann.ExportCard("qr"));
await confirmed.Task.WaitAsync(TimeSpan.FromSeconds(30));

var sent = await ann.SendAsync(ann.ContactConversation("bob"), "Hello Bob, this is Ann.");
Console.WriteLine($"ann sent: {sent.Status}");
var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(30));
Console.WriteLine($"bob received from {message.FromName}: {message.Text}");

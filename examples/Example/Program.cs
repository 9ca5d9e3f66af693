// A short use of the library as a caller would: a message on the wire, sealed and opened, and a
// support-event line parsed.
using System.Security.Cryptography;
using System.Text;
using BraviNia.Shared;

var offer = new FileSetOfferMsg { SetId = "set-1", TotalBytes = 42 };
Console.WriteLine(Json.Serialize<Msg>(offer));

var key = RandomNumberGenerator.GetBytes(32);
using var sender = new SessionSeal("session-1");
using var receiver = new SessionSeal("session-1");
sender.UseKey(key, 1);
receiver.UseKey(key, 2);
var frame = sender.SealMessage(offer);
var opened = (FileSetOfferMsg?)receiver.OpenMessage(frame);
Console.WriteLine($"sealed as '{SessionSeal.TagOfFrame(frame)}', opened set {opened?.SetId} of {opened?.TotalBytes} bytes");

var line = Encoding.UTF8.GetBytes("{\"v\":1,\"type\":\"hello\",\"role\":\"server\",\"pid\":4242,\"seq\":1}\n");
foreach (var e in new SupportEventLineParser().Feed(line))
    Console.WriteLine(e);

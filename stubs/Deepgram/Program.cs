// Starts the Deepgram stand-in (stubs/Deepgram) on 127.0.0.1, for tries by hand:
//   DeepgramStandIn --port 5081 --key some-key
// then point the app at it beside its key: IDWB_DEEPGRAM_KEY=some-key IDWB_DEEPGRAM_URL=http://127.0.0.1:5081/
using Stubs.Deepgram;

var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
var key = args.SkipWhile(a => a != "--key").Skip(1).FirstOrDefault() ?? throw new ArgumentException("Give --key <key>.");
using var server = new DeepgramServer(key);
Console.WriteLine("Deepgram stand-in answering at " + server.Start(port));
await Task.Delay(Timeout.Infinite);

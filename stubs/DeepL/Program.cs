// Starts the DeepL stand-in (stubs/DeepL) on 127.0.0.1, for tries by hand:
//   DeepLStandIn --port 5082 --key some-key
// then point the app at it beside its key: IDWB_DEEPL_KEY=some-key IDWB_DEEPL_URL=http://127.0.0.1:5082/
using Stubs.DeepL;

var port = args.SkipWhile(a => a != "--port").Skip(1).Select(int.Parse).FirstOrDefault();
var key = args.SkipWhile(a => a != "--key").Skip(1).FirstOrDefault() ?? throw new ArgumentException("Give --key <key>.");
using var server = new DeepLServer(key);
Console.WriteLine("DeepL stand-in answering at " + server.Start(port));
await Task.Delay(Timeout.Infinite);

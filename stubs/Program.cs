// Starts the stand-ins on 127.0.0.1: the office's Ollama server on 11434 (models from the
// command line, default gemma3:12b) and the callaNor website on 5080.
using TelveDor.Stubs;

var ollama = OllamaServer.Start("http://127.0.0.1:11434", args.Length > 0 ? args : new[] { "gemma3:12b" });
var site = new AccountSite("http://127.0.0.1:5080");
await Task.WhenAll(ollama.WaitForShutdownAsync(), site.App.WaitForShutdownAsync());

using ConsoleExample;
using TorroZo.Common.Hosting;

// Runs until Ctrl+C; settings come from configs/ under the current directory.
await OeConsoleApp.RunAsync<ConsoleExampleAppConfig>(args, "ConsoleExample");

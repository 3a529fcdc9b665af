using System.Text;
using RalroRa.QuataVia;

Console.OutputEncoding = Encoding.UTF8;
Console.InputEncoding = Encoding.UTF8;

var app = new App(new AppEnvironment(
    new ConsoleTerminal(),
    new System.Net.Http.SocketsHttpHandler(),
    System.Environment.GetEnvironmentVariable(ServerAddress.Variable),
    new CredentialStore(CredentialStore.DefaultDirectory),
    System.IO.Directory.GetCurrentDirectory(),
    LoopbackCallbackListener.Start,
    new SystemBrowserLauncher(),
    Ui.For(System.Globalization.CultureInfo.CurrentUICulture),
    Clock: System.TimeProvider.System,
    KeepAwake: KeepAwake.ForThisSystem(System.Environment.ProcessId)));

using var exit = new CancellationTokenSource();

// ctrl+c cancels the turn in flight if there is one; otherwise it cancels the run.
Console.CancelKeyPress += (_, e) =>
{
    if (app.CancelCurrentTurn()) { e.Cancel = true; return; }
    exit.Cancel();
};

try
{
    return await app.RunAsync(args, exit.Token);
}
catch (OperationCanceledException) when (exit.IsCancellationRequested)
{
    return 130;
}

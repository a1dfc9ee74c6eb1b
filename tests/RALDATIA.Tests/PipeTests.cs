/*
 * Checks that arguments sent through a named-pipe IPC client reach a hosted IInterProcessService
 * field for field, and that the boolean from Process returns to the caller. The host starts first
 * on a freshly named pipe, then a client bound to the same name calls Process twice before the
 * host stops.
 */
using JKang.IpcServiceFramework.Client;
using JKang.IpcServiceFramework.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RALDATIA.Shared.InterProcess;

namespace RALDATIA.Tests;

public class PipeTests
{
    /// <summary>
    /// Records what the browser side is handed.
    /// </summary>
    private class BrowserSide : IInterProcessService
    {
        public InterProcesArgs? Received { get; private set; }
        /// <summary>
        /// Stores the arguments before returning, so the test can read them after the call; the
        /// result is true only when Url is not null.
        /// </summary>
        public bool Process(InterProcesArgs interProcesArgs) => (Received = interProcesArgs).Url != null;
        public void Exit() { }
    }

    [Fact]
    public async Task TrayProgramHandsTheBrowserItsPageOverThePipe()
    {
        // The GUID suffix makes the pipe name unique, so repeated or parallel runs never meet an
        // existing pipe.
        var pipeName = $"garlevik-test-{Guid.NewGuid():N}";
        var browserSide = new BrowserSide();
        // Joined as the browser's App joins its endpoint, and as the tray program's App joins its client.
        using var browser = Host.CreateDefaultBuilder()
            .ConfigureServices(services => services.AddSingleton<IInterProcessService>(browserSide))
            .ConfigureIpcHost(builder => builder.AddNamedPipeEndpoint<IInterProcessService>(pipeName))
            .Build();
        await browser.StartAsync();
        var services = new ServiceCollection();
        services.AddNamedPipeIpcClient<IInterProcessService>(name: "client1", pipeName: pipeName);
        // Exposes the named client as the IIpcClient singleton, so the next line can resolve it
        // directly.
        services.AddSingleton(e => e.GetRequiredService<IIpcClientFactory<IInterProcessService>>().CreateClient("client1"));
        var client = services.BuildServiceProvider().GetRequiredService<IIpcClient<IInterProcessService>>();
        var args = new InterProcesArgs { Url = "https://north.example/floor", Title = "North", Width = 1024, Height = 768, Resizable = true, UsernameList = "alice" };

        Assert.True(await client.InvokeAsync(x => x.Process(args)));
        Assert.Equal((args.Url, args.Title, args.Width, args.Height, args.Resizable, args.UsernameList),
            (browserSide.Received.Url, browserSide.Received.Title, browserSide.Received.Width, browserSide.Received.Height,
             browserSide.Received.Resizable, browserSide.Received.UsernameList));
        // An empty argument object has a null Url, so Process returns false, which shows the
        // result travels back over the pipe.
        Assert.False(await client.InvokeAsync(x => x.Process(new InterProcesArgs())));
        await browser.StopAsync();
    }
}

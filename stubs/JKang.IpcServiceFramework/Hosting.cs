// Stand-in for the JKang.IpcServiceFramework hosting side (not served by the package registry):
// serves a service to other processes over a named pipe, in the line format of Client.cs.
using System.IO.Pipes;
using System.Text.Json;
using JKang.IpcServiceFramework.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace JKang.IpcServiceFramework.Hosting;

public interface IIpcHostBuilder
{
    IIpcHostBuilder AddNamedPipeEndpoint<TContract>(string pipeName) where TContract : class;
}

public static class IpcHostBuilderExtensions
{
    public static IHostBuilder ConfigureIpcHost(this IHostBuilder hostBuilder, Action<IIpcHostBuilder> configure) =>
        hostBuilder.ConfigureServices((_, services) => configure(new IpcHostBuilder(services)));

    private class IpcHostBuilder(IServiceCollection services) : IIpcHostBuilder
    {
        public IIpcHostBuilder AddNamedPipeEndpoint<TContract>(string pipeName) where TContract : class
        {
            services.AddSingleton<IHostedService>(provider => new NamedPipeEndpoint<TContract>(provider, pipeName));
            return this;
        }
    }
}

/// <summary>
/// Answers one call per connection, on the service that the host's container gives for TContract.
/// </summary>
internal class NamedPipeEndpoint<TContract>(IServiceProvider provider, string pipeName) : BackgroundService where TContract : class
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }

            _ = Task.Run(() => AnswerAsync(pipe, stoppingToken), stoppingToken);
        }
    }

    private async Task AnswerAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            using var reader = new StreamReader(pipe);
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            IpcResponse response;
            try
            {
                var request = JsonSerializer.Deserialize<IpcRequest>(await reader.ReadLineAsync(cancellationToken) ?? "null")
                              ?? throw new InvalidOperationException("Empty request.");
                var method = typeof(TContract).GetMethods().Single(m => m.Name == request.Method && m.GetParameters().Length == request.Args.Length);
                var args = method.GetParameters().Select((parameter, i) => request.Args[i].Deserialize(parameter.ParameterType)).ToArray();
                using var scope = provider.CreateScope();
                var result = method.Invoke(scope.ServiceProvider.GetRequiredService<TContract>(), args);
                response = new IpcResponse(JsonSerializer.SerializeToElement(result), null);
            }
            catch (Exception ex)
            {
                response = new IpcResponse(null, (ex.InnerException ?? ex).Message);
            }

            await writer.WriteLineAsync(JsonSerializer.Serialize(response).AsMemory(), cancellationToken);
        }
    }
}

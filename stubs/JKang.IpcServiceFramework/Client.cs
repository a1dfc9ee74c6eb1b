// Stand-in for the JKang.IpcServiceFramework client (not served by the package registry): calls a
// method of a service that another process hosts, over a named pipe. The call travels as one JSON
// line, {"Method": name, "Args": [...]}, and the reply as one JSON line, {"Result": ..., "Error": ...}.
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace JKang.IpcServiceFramework.Client;

public interface IIpcClient<TInterface> where TInterface : class
{
    Task<TResult> InvokeAsync<TResult>(Expression<Func<TInterface, TResult>> call, CancellationToken cancellationToken = default);
}

public interface IIpcClientFactory<TInterface> where TInterface : class
{
    IIpcClient<TInterface> CreateClient(string name);
}

public static class NamedPipeIpcClientServiceCollectionExtensions
{
    /// <summary>
    /// Registers a client, known to the factory by name, for the service served on the pipe.
    /// </summary>
    public static IServiceCollection AddNamedPipeIpcClient<TInterface>(this IServiceCollection services, string name, string pipeName)
        where TInterface : class
    {
        services.AddSingleton(new NamedPipeIpcClientOptions<TInterface>(name, pipeName));
        services.AddSingleton<IIpcClientFactory<TInterface>, NamedPipeIpcClientFactory<TInterface>>();
        return services;
    }
}

public record NamedPipeIpcClientOptions<TInterface>(string Name, string PipeName);

internal class NamedPipeIpcClientFactory<TInterface>(IEnumerable<NamedPipeIpcClientOptions<TInterface>> options)
    : IIpcClientFactory<TInterface> where TInterface : class
{
    public IIpcClient<TInterface> CreateClient(string name) =>
        new NamedPipeIpcClient<TInterface>(options.Last(option => option.Name == name).PipeName);
}

internal class NamedPipeIpcClient<TInterface>(string pipeName) : IIpcClient<TInterface> where TInterface : class
{
    private const int ConnectTimeoutMilliseconds = 5000;

    public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TInterface, TResult>> call, CancellationToken cancellationToken = default)
    {
        if (call.Body is not MethodCallExpression method)
        {
            throw new ArgumentException("Only a method call on the service can be sent.", nameof(call));
        }

        // The arguments are evaluated here and sent as values.
        var args = method.Arguments.Select(argument => Expression.Lambda(argument).Compile().DynamicInvoke()).ToArray();
        var request = JsonSerializer.Serialize(new IpcRequest(method.Method.Name, args.Select(arg => JsonSerializer.SerializeToElement(arg)).ToArray()));

        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken);
        using var reader = new StreamReader(pipe);
        await using var writer = new StreamWriter(pipe) { AutoFlush = true };
        await writer.WriteLineAsync(request.AsMemory(), cancellationToken);

        var response = JsonSerializer.Deserialize<IpcResponse>(await reader.ReadLineAsync(cancellationToken)
                                                                ?? throw new IOException("The pipe closed without a reply."))!;
        if (response.Error != null)
        {
            throw new InvalidOperationException(response.Error);
        }

        return response.Result is { } result ? result.Deserialize<TResult>()! : default!;
    }
}

public record IpcRequest(string Method, JsonElement[] Args);

public record IpcResponse(JsonElement? Result, string? Error);

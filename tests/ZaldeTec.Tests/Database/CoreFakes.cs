using System.Reflection;

namespace ZaldeTec.Tests.Database;

/// <summary>
/// A stand-in for any interface of Core's (cache provider, cache, trace logger, request id): it
/// records every call, returns a finished task for async members, and answers the rest with
/// <see cref="Answer"/> or the default value.
/// </summary>
public class RecordingProxy : DispatchProxy
{
    public List<(string Method, object?[] Args)> Calls { get; } = [];

    public Func<MethodInfo, object?[], object?>? Answer { get; set; }

    public static (T Fake, RecordingProxy Recorder) Create<T>(Func<MethodInfo, object?[], object?>? answer = null)
        where T : class
    {
        var fake = DispatchProxy.Create<T, RecordingProxy>();
        var recorder = (RecordingProxy)(object)fake;
        recorder.Answer = answer;
        return (fake, recorder);
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        args ??= [];
        Calls.Add((targetMethod!.Name, args));
        var answer = Answer?.Invoke(targetMethod, args);
        if (answer is not null)
            return answer;

        var type = targetMethod.ReturnType;
        if (type == typeof(void))
            return null;
        if (type == typeof(Task))
            return Task.CompletedTask;
        if (type == typeof(ValueTask))
            return default(ValueTask);
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var result = type.GetGenericArguments()[0];
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ValueTask<>))
            return Activator.CreateInstance(type);
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }
}

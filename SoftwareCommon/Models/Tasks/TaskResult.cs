namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// What <see cref="ITask.Execute"/> returns: success with its data, or failure with a message.
/// </summary>
public class TaskResult
{
    protected TaskResult(object? data, string? errorMessage)
    {
        Data = data;
        ErrorMessage = errorMessage;
    }

    public object? Data { get; }

    /// <summary>
    /// Null on success.
    /// </summary>
    public string? ErrorMessage { get; }

    public bool IsSuccessful => ErrorMessage == null;

    public static TaskResult Success(object? data = null) => new(data, null);

    public static TaskResult Failure(string errorMessage) => new(null, errorMessage);
}

/// <summary>
/// The typed result of <see cref="ITask{T}"/>. It converts both ways with <see cref="TaskResult"/>
/// (so it does not derive from it).
/// </summary>
public class TaskResult<T>
{
    private TaskResult(T? data, string? errorMessage)
    {
        Data = data;
        ErrorMessage = errorMessage;
    }

    public T? Data { get; }
    public string? ErrorMessage { get; }

    public static implicit operator TaskResult<T>(TaskResult result) =>
        new(result.Data is T data ? data : default, result.ErrorMessage);

    public static implicit operator TaskResult(TaskResult<T> result) =>
        result.ErrorMessage == null ? TaskResult.Success(result.Data) : TaskResult.Failure(result.ErrorMessage);
}

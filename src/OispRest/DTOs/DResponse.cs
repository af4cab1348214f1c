namespace OispRest.DTOs;

/// <summary>
/// Carries the one value that a PBS call answers with, an error message and a result alike.
/// </summary>
public class DResponse<T>
{
    public DResponse(T data)
    {
        Data = data;
    }

    public T Data { get; }
}

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Common.Entities;

public class TerminalState
{
    public Guid? Id { get; set; }
    public Guid? TerminalId { get; set; }
    public Guid? TerminalScreenId { get; set; }
    public string? State { get; set; }

    /// <summary>
    /// The screen state stored in <see cref="State"/>, or a new T when nothing is stored yet.
    /// </summary>
    public T GetState<T>() where T : new()
    {
        if (string.IsNullOrEmpty(State))
            return new T();

        return JsonSerializer.Deserialize<T>(State, _jsonOptions) ?? new T();
    }

    public void SetState<T>(T state) => State = JsonSerializer.Serialize(state, _jsonOptions);

    private static readonly JsonSerializerOptions _jsonOptions = new() { ReferenceHandler = ReferenceHandler.IgnoreCycles };
}

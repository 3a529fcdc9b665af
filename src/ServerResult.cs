/*
 * A server call's outcome, holding either a value or a refusal with status, error code, message
 * and reset time.
 */
namespace RalroRa.QuataVia;

/// <summary>
/// Отказ сервера: код статуса, код ошибки, сообщение и время сброса ограничения.
/// </summary>
internal sealed record ServerRefusal(int Status, string? Code, string Message, DateTimeOffset? ResetsAtUtc = null);

/// <summary>
/// Результат запроса к серверу: значение или отказ.
/// </summary>
internal sealed record ServerResult<T>(T? Value, ServerRefusal? Refusal) where T : class
{
	/// <summary>
	/// Ok and Refused each set one side and leave the other null.
	/// </summary>
	public static ServerResult<T> Ok(T value) => new(value, null);
	public static ServerResult<T> Refused(ServerRefusal refusal) => new(null, refusal);
}

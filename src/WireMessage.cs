/*
 * The conversation as the chat request carries it: tools offered to the model, and messages made
 * of blocks — text, a tool call, or a tool's result.
 */
using System.Text.Json;

namespace RalroRa.QuataVia;

/// <summary>A tool the model may call: its name, what it does and its JSON input schema.</summary>
internal sealed record WireTool(string Name, string Description, JsonElement InputSchema);

/// <summary>One message: "user", "assistant" or "tool", and its blocks.</summary>
internal sealed record WireMessage(string Role, IReadOnlyList<WireBlock> Content);

/// <summary>
/// One block of a message: "text" with Text; "tool_use" with Id, Name and Input; "tool_result"
/// with ToolCallId, Text and IsError.
/// </summary>
internal sealed record WireBlock(string Type, string? Text, string? Id, string? Name, JsonElement? Input, string? ToolCallId, bool? IsError);

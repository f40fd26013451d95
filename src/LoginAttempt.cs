/*
 * Immutable records for login, linked-profile and account data; BotUrl alone carries an explicit
 * JSON name, bot_url.
 */
namespace FensaRio.Windows;

using System.Text.Json;
using System.Text.Json.Serialization;

internal sealed record LoginAttempt(string Id, [property: JsonPropertyName("bot_url")] string BotUrl);
internal sealed record LoginStatus(string Status);
internal sealed record LinkedProfile(string Username, int Slots, int Used, long Expires, bool Lifetime);
internal sealed record Account(User User, Subscription Subscription);
internal sealed record User(long Id, string Username);

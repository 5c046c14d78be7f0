/*
 * Lists the six handoff message kinds; Unknown comes first, so it is the enum's default value.
 */
using System.Text.Json.Serialization;
namespace Dramerel.App.Ivy.Services.Updates;
internal enum IvyUpdateHandoffKind { Unknown, Hello, Ready, Fail, Go, Cancel }

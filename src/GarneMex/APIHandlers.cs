/*
 * Callback shape for API events, which receive a parsed JsonValue.
 */
using System.Json;

namespace GarneMex
{

    public delegate void ApiEventDelegate(JsonValue jsonValue);
}

/*
 * Holds the shared JSON settings: web defaults with indented output, and reading fails with
 * InvalidDataException instead of returning null.
 */
using System.Text.Json;
namespace Torterix.Core;
public static class Json
{
public static readonly JsonSerializerOptions Options=new(JsonSerializerDefaults.Web){WriteIndented=true};
public static string Write<T>(T value)=>JsonSerializer.Serialize(value,Options);
public static T Read<T>(string text)=>JsonSerializer.Deserialize<T>(text,Options)??throw new System.IO.InvalidDataException(Localization.T("Empty data."));
}

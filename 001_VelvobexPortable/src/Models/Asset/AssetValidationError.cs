/*
 * JSON model of one validation error, mapping the "field" and "error" keys.
 */
using Newtonsoft.Json;

namespace Velvobex.Portable.Models.Asset
{
  public class AssetValidationError
  {
    [JsonProperty("field")]
    public string Field { get; set; }

    [JsonProperty("error")]
    public string Error { get; set; }
  }
}

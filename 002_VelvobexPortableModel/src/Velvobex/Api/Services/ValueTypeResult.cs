/*
 * Wraps one value of type T in a settable Result property for JSON serialization.
 */
namespace Velvobex.Api.Services;

public class ValueTypeResult<T>
{
    [Newtonsoft.Json.JsonConstructor]
    public ValueTypeResult()
    {
    }

    public ValueTypeResult(T result)
    {
        Result = result;
    }

    public T Result { get; set; }
}

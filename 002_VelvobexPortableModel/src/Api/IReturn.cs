namespace Velvobex.Portable.Model.Api
{
    /// <summary>
    /// Marks a request with the type of its response; ClientService.PostAsync infers it from here.
    /// </summary>
    public interface IReturn<T>
    {
    }

    /// <summary>
    /// Marks a request whose response has no body.
    /// </summary>
    public interface IReturnVoid
    {
    }
}

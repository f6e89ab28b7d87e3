namespace Velvobex.Portable.Models
{
    /// <summary>
    /// A resource with its text or binary contents.
    /// </summary>
    public class Resource : ResourceStub
    {
        public string Contents { get; set; }
        public byte[] BinaryContents { get; set; }
    }
}
